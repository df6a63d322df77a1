/*
 * Checks the timing and contact rules beneath the stage features, using the Level, Fx, Start, Z,
 * Mods and Sounds helpers and stage snippets that the static using brings in from FeatureTests.
 * Escapement is called directly; every other test builds a level, sets the phase, places players
 * and steps the engine, then reads collider states, rotations, physics modifiers, sounds or the
 * log. The frame ranges asserted imply 0.02 s steps, so frame 50 is t 1.0.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static EvenMoreMaps.Tests.FeatureTests;
using Phase = GameControl.GamePhase;

namespace EvenMoreMaps.Tests
{
    // The rules the features rest on: the escapement, the round clock, pauses, and each
    // feature's own window or contact rule.
    public class FeatureRuleTests
    {
        [Fact]
        public void Escapement_StepsWholePeriodsEasedOverTheMove_AndPassesTimeThroughWithoutAValidTick()
        {
            // Period 2 and move 0.5 at t 4.25: two whole periods give 4, and 0.25 into the 0.5
            // move is halfway, so 4 + 2 × 0.5 = 5. The rate 6 is 2 / 0.5 times an ease slope of
            // 1.5 at halfway.
            Assert.Equal(5f, Escapement.At(4.25f, new[] { 2f, 0.5f }, out float rate), 4);
            Assert.Equal(6f, rate, 4);
            Assert.Equal(2f, Escapement.At(1.5f, new[] { 2f, 0.5f }, out rate), 4);   // held
            Assert.Equal(0f, rate);
            // A move of 4 is cut to the period 2, so t 1 is halfway: 0 + 2 × 0.5 = 1, with rate
            // 1.5 × 2 / 2.
            Assert.Equal(1f, Escapement.At(1f, new[] { 2f, 4f }, out rate), 4);       // move capped at the period
            Assert.Equal(1.5f, rate, 4);
            // No params, a single value, a zero period or a zero move make At return t itself with
            // rate 1.
            foreach (var bad in new[] { null, new[] { 2f }, new[] { 0f, 1f }, new[] { 2f, 0f } })
            {
                Assert.Equal(3.3f, Escapement.At(3.3f, bad, out rate));
                Assert.Equal(1f, rate);
            }
        }

        // Spin's round clock: counted while playing, kept into End, reset out of play, and not
        // reset when sudden death carries the round on.
        [Fact]
        public void RoundClock_ResetsOnlyWhenThePhaseMovesIntoOrOutOfPlay()
        {
            using var w = Level(SpinFx, sprites: Art("fan", 26, 12));
            var spin = Fx(w, "Fx/Spin_fan");
            Start(Phase.Playing);
            w.Run(0.6f);
            Start(Phase.End);
            w.Run(1f);
            Assert.Equal(-90f, Z(spin), 1);
            // PLACE is out of play, so the clock and the fan's angle go back to 0.
            Start(Phase.PLACE);
            w.Run(0.2f);
            Assert.Equal(0f, Z(spin), 3);
            Start(Phase.Playing);
            w.Run(0.2f);
            Assert.Equal(-45f, Z(spin), 1);
            // Playing again while already playing is no move into play: the clock runs on to 0.4 s
            // and -90.
            Start(Phase.Playing);
            w.Run(0.2f);
            Assert.Equal(-90f, Z(spin), 1);
            Start(Phase.SuddenDeath);
            w.Run(0.2f);
            Assert.Equal(-90f, Z(spin), 1);
        }

        [Fact]
        public void PauseAndScoreboard_FreezePhaseTimeAndTheRoundClock()
        {
            // The beam's zap is 1 s idle, 0.5 s charge and 0.5 s fire. Only 0.2 + 1.4 = 1.6 s of
            // unfrozen play pass, within the 1.5 to 2.0 fire span, so the beam is on only once
            // both freezes end.
            using var w = Level(SpinFx.TrimEnd('}') + ", \"zap\": { \"collider\": \"beam\", \"idleTime\": 1, \"chargeTime\": 0.5, \"fireTime\": 0.5 } }",
                ", { \"id\": \"beam\", \"rect\": [20, 1, 21, 10] }");
            var beam = Fx(w, "Colliders/beam").GetComponent<BoxCollider2D>();
            var spin = Fx(w, "Fx/Spin_fan");
            Start(Phase.Playing);
            w.Run(0.2f);
            GameHost.Pause(true);
            w.Run(1.4f);
            Assert.False(beam.enabled);
            Assert.Equal(-45f, Z(spin), 1);
            GameHost.Pause(false);
            GameHost.Scoreboard(true);
            w.Run(1.4f);
            Assert.False(beam.enabled);
            GameHost.Scoreboard(false);
            w.Run(1.4f);
            Assert.True(beam.enabled);
            Assert.Equal(180f, Mathf.Abs(Z(spin)), 1);
        }

        [Fact]
        public void PressKillBox_IsOnOnlyThroughTheSlamAndTheFirstOfTheHold_WhilePlayingAndNotPaused()
        {
            using var w = Level(PressFx);
            var hit = Fx(w, "Press/PressHit").GetComponent<BoxCollider2D>();
            var ram = Fx(w, "Press/PressRam").transform;
            Start(Phase.PLACE);
            for (int k = 0; k < 200; k++) { EngineLoop.Step(); Assert.False(hit.enabled); }

            Start(Phase.Playing);
            var on = new List<int>();
            for (int k = 1; k <= 200; k++) { EngineLoop.Step(); if (hit.enabled) on.Add(k); }
            Assert.Equal(Enumerable.Range(on[0], on.Count), on);    // t 1.0 to 1.56
            // One frame of slack on either side allows for where step boundaries fall against t
            // 1.0 and 1.56.
            Assert.InRange(on[0], 49, 51);
            Assert.InRange(on.Last(), 76, 78);

            Start(Phase.Playing);
            w.Run(1.1f);
            Assert.True(hit.enabled);
            // Pausing turns the box off and holds the ram still. 0.1 s after unpausing the box is
            // on again, so the paused second did not advance the press.
            GameHost.Pause(true);
            w.Run(1f);
            float y = ram.position.y;
            Assert.False(hit.enabled);
            w.Run(0.2f);
            Assert.Equal(y, ram.position.y);
            GameHost.Pause(false);
            w.Run(0.1f);
            Assert.True(hit.enabled);
        }

        // A band crosses from x0 to x1 (here right to left, the default dir -1, 0) at its speed,
        // first after `first`, again every period, catching only players between y0 and y1.
        [Fact]
        public void SweepBands_CrossFromX0ToX1EveryPeriod_CatchingPlayersInsideThem()
        {
            using var w = Level("{ \"sweep\": { \"x0\": 30, \"x1\": 0, \"y0\": 0, \"y1\": 5, \"width\": 2, \"speed\": 10, \"period\": 5,"
                + " \"first\": 1, \"power\": 3 } }");
            // Player 1 at y 1 is inside the band's 0 to 5 height; player 2 at y 8 is above y1 and
            // must never get a modifier.
            GameHost.PutPlayer(1, 115f, 1f);
            GameHost.PutPlayer(2, 115f, 8f);
            Start(Phase.Playing);
            var caught = new List<int>();
            for (int k = 1; k <= 400; k++)
            {
                EngineLoop.Step();
                var tank = Mods(1).FirstOrDefault(m => m.type == PhysicsModifier.ModType.Tank);
                // A catch shows as a Tank modifier on player 1 pushing along x -1, the default
                // direction.
                if (tank != null) { caught.Add(k); Assert.Equal(-1f, tank.vector.x); }
                Assert.Empty(Mods(2));
            }
            // Band x = 130 - 10 (t - 1) is within 1 of 115 for t 2.4..2.6 and, a period later, 7.4..7.6.
            Assert.Contains(caught, k => k < 200);
            Assert.Contains(caught, k => k > 200);
            // Frames 120 to 132 and 370 to 382 are t 2.4 to 2.64 and 7.4 to 7.64: the two
            // crossings, with a frame or so of slack.
            Assert.All(caught, k => Assert.True(k is >= 120 and <= 132 || k is >= 370 and <= 382, "caught at frame " + k));
        }

        const string Square = "[-1, -1, 1, -1, 1, 1, -1, 1]";

        [Fact]
        public void Gears_CarryAPlayerTouchingOne_AndSqueezeOutOneTouchingTwo()
        {
            // With the ±1 square outline, gear a spans x 9 to 11 and gear b 11.2 to 13.2, leaving
            // a 0.2 gap (111 to 111.2 in the world). Gear b turns counter-clockwise.
            using var w = Level("{ \"gears\": [ { \"art\": \"a\", \"center\": [10, 5], \"outline\": " + Square + ", \"speed\": 90, \"carry\": 0.2 },"
                + " { \"art\": \"b\", \"center\": [12.2, 5], \"outline\": " + Square + ", \"speed\": 90, \"carry\": 0.2, \"clockwise\": false } ] }");
            var a = Fx(w, "Fx/Gears/Gear_a");
            Start(Phase.Playing);
            w.Run(0.1f);
            GameHost.PutPlayer(1, 110f, a.GetComponent<PolygonCollider2D>().bounds.max.y + 0.1f);
            EngineLoop.Step();
            // Standing on top of gear a gives one RotationSpeedSet of -90 about the gear's centre
            // (110, 5), with Gear_a as source.
            var carry = Assert.Single(Mods(1));
            Assert.Equal((PhysicsModifier.ModType.RotationSpeedSet, -90f, 110f, 5f, "Gear_a"),
                (carry.type, carry.value, carry.vector.x, carry.vector.y, carry.source.name));
            Assert.Empty(Mods(2));

            // Between the two, both surfaces run down: he is pushed down, at least 0.12 a step.
            GameHost.PutPlayer(1, 111.1f, 5f);
            EngineLoop.Step();
            var at = GameHost.PlayerCharacter(1).transform.position;
            Assert.Equal(111.1f, at.x, 3);
            // 0.119 rather than 0.12 leaves float slack under the least push.
            Assert.InRange(at.y, 4f, 5f - 0.119f);
            Assert.Empty(Mods(1));
            Assert.Contains("Gears squeeze a player out at 111.1, 5.0", w.Log);
        }

        [Fact]
        public void Splash_OnlyOnADownwardCrossingInsideX0ToX1()
        {
            using var w = Level(SplashFx, Pool);
            // Feet places player 1 and lets 0.1 s pass, so each pair of calls makes one move to
            // test for a crossing.
            void Feet(float x, float y) { GameHost.PutPlayer(1, x, y); w.Run(0.1f); }
            Feet(125f, 2.5f);
            Feet(125f, 5f);     // upward
            Feet(121f, 5f);
            Feet(121f, 2.5f);   // downward, left of x0
            Feet(129f, 5f);
            Feet(129f, 2.5f);   // downward, right of x1
            Assert.Empty(Sounds("splash"));
            Feet(128f, 5f);
            Feet(128f, 3f);     // down to the surface, at x1
            Assert.Single(Sounds("splash"));
            // Standing at the surface for another second adds no splash; each splash needs a new
            // downward crossing.
            w.Run(1f);
            Assert.Single(Sounds("splash"));
        }
    }
}
