/*
 * Builds a one-map world whose fx.json turns on one feature, enters it through its door, then
 * steps the engine and checks positions, collider states, sprite alpha, physics modifiers and
 * posted sound events against timings worked out from the JSON numbers. Level is shared by every
 * test; Art's trailing commas let sprite entries be chained, and Level trims the last one. Where a
 * test switches phase, its timings count from that switch. The step-counting checks assume 0.02 s
 * engine steps, which their ranges bear out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Phase = GameControl.GamePhase;

namespace EvenMoreMaps.Tests
{
    // Each feature as a map's fx.json builds it in the host scene and runs it over the phases.
    public class FeatureTests
    {
        // Map "fx" (World.Stage: origin (100, 0), a floor up to y 1) with more colliders beside the
        // floor, sprites, and fx.json, entered through its door. Every *.png named gets a file.
        internal static World Level(string fx, string colliders = "", string sprites = "")
        {
            // The floor collider always comes first with mask 128, so extra colliders must begin
            // with a comma to join the list; sprites arrive with Art's trailing comma, which
            // TrimEnd removes so the array stays valid JSON.
            var extra = ", \"colliders\": [ { \"id\": \"floor\", \"rect\": [0, 0, 30, 1], \"mask\": 128 }" + colliders + " ],"
                + " \"sprites\": [ " + sprites.TrimEnd(',') + " ]";
            var w = new World().Map("fx", World.Stage("fx", extra: extra), fx);
            // Scanning both the stage extras and fx.json means every png named anywhere, in sprite
            // entries, frame lists or leaf lists, gets a 64 by 64 file; Distinct writes a name
            // used twice, like f1 in two frame lists, only once.
            foreach (var png in Regex.Matches(extra + fx, @"\w+\.png").Select(m => m.Value).Distinct())
                w.Png("fx", png, 64, 64);
            // Boot comes before Door so the map is loaded when its door is entered; each test
            // disposes the world through its using.
            return w.Boot().Door("fx");
        }

        internal static string Art(string name, float x, float y, string more = "")
        {
            // Invariant formatting keeps the decimal point a dot whatever the culture, so 0.5 is
            // never written 0,5; more is spliced before the closing brace, for example an fps and
            // frames list.
            return FormattableString.Invariant($"{{ \"file\": \"{name}.png\", \"pos\": [{x}, {y}]{more} }},");
        }

        internal static GameObject Fx(World w, string path) { return w.Find("Level/EvenMoreMaps/" + path); }
        /// <summary>
        /// Art is found by its file name with .png added; First throws if no sprite of that file
        /// was built.
        /// </summary>
        internal static GameObject ArtOf(string file) { return StageBuilder.ArtObjects.First(kv => kv.Key == file + ".png").Value; }
        /// <summary>
        /// Euler angles come back in 0..360, so 270 becomes -90 and clockwise turns compare as
        /// negative numbers.
        /// </summary>
        internal static float Z(GameObject g) { float z = g.transform.eulerAngles.z; return z > 180f ? z - 360f : z; }
        /// <summary>
        /// Keeps posting order and duplicates, so exact sequences such as two ticks can be
        /// asserted.
        /// </summary>
        internal static List<string> Sounds(string on) { return AkSoundEngine.Posts.Where(p => p.ObjectName == on).Select(p => p.EventName).ToList(); }
        /// <summary>
        /// Only the modifiers of the character's last physics step, so they are read straight after
        /// a run.
        /// </summary>
        internal static IEnumerable<PhysicsModifier> Mods(int player) { return GameHost.PlayerCharacter(player).LastStepModifiers; }
        /// <summary>
        /// A refused phase change fails at once rather than showing up later as a wrong timing.
        /// </summary>
        internal static void Start(Phase p) { Assert.True(GameHost.StartPhase(p)); }

        /// <summary>
        /// Read from the checks below: warn covers 0..1 s after Playing starts, slam 1..1.5, hold
        /// 1.5..2, rise 2..3 and rest after that, with the ram moving between open 6 and closed 2.
        /// </summary>
        internal const string PressFx = "{ \"press\": { \"x\": [10, 14], \"open\": 6, \"closed\": 2, \"top\": 8, \"period\": 4, \"first\": 1,"
            + " \"warn\": 1, \"slam\": 0.5, \"hold\": 0.5, \"rise\": 1, \"dustFps\": 10, \"warnSound\": \"p_warn\", \"slamSound\": \"p_slam\","
            + " \"impactSound\": \"p_impact\", \"hitSound\": \"p_hit\", \"riseSound\": \"p_rise\", \"restSound\": \"p_rest\","
            + " \"art\": { \"ram\": \"ram\", \"lampOn\": \"on\", \"lampOff\": \"off\", \"steam\": \"steam\", \"dust\": \"dust\" } } }";

        [Fact]
        public void Press_CyclesWarnSlamHoldRise_WithItsKillBoxArtAndSounds()
        {
            // The ram art starts at the open height 6; dust1 and dust2 are the two dust frames
            // played at dustFps 10.
            using var w = Level(PressFx, sprites: Art("ram", 10, 6) + Art("on", 1, 18) + Art("off", 2, 18) + Art("steam", 11, 2)
                + Art("dust1", 12, 2) + Art("dust2", 12, 2));
            var ram = Fx(w, "Press/PressRam").transform;
            var hit = Fx(w, "Press/PressHit").GetComponent<BoxCollider2D>();
            SpriteRenderer R(string f) => ArtOf(f).GetComponent<SpriteRenderer>();
            Start(Phase.Playing);

            w.Run(0.5f);    // warn
            Assert.Equal(6f, ram.position.y, 3);
            w.Run(0.7f);    // slam: 6 - 4 * (0.2 / 0.5)^2
            Assert.Equal(5.36f, ram.position.y, 2);
            // The ram art moves with the ram, and the kill box is on and spans the ram's height
            // while it slams.
            Assert.Equal(ram.position.y, ArtOf("ram").transform.position.y, 3);
            Assert.True(hit.enabled);
            Assert.InRange(ram.position.y, hit.bounds.min.y, hit.bounds.max.y);
            // Lamp on shows fully and lamp off is hidden during the slam.
            Assert.Equal((1f, 0f), (R("on").color.a, R("off").color.a));
            w.Run(0.45f);   // hold, 0.15 s after the landing
            Assert.Equal(2f, ram.position.y, 3);
            Assert.False(hit.enabled);
            // Steam fades in after the landing and climbs above its placed y 2; 0.15 s at 10 fps
            // is frame index 1, so only dust2 shows.
            Assert.InRange(R("steam").color.a, 0.5f, 1f);
            Assert.True(R("steam").transform.position.y > 2.05f);
            Assert.Equal((0f, 1f), (R("dust1").color.a, R("dust2").color.a));
            w.Run(0.85f);   // rise, half way
            // Half of the 1 s rise from 2 back to 6 gives 2 + 4 * 0.5 = 4.
            Assert.Equal(4f, ram.position.y, 2);
            w.Run(1f);      // rest
            Assert.Equal(6f, ram.position.y, 3);
            Assert.Equal((0f, 1f), (R("on").color.a, R("off").color.a));
            // One cycle posts each sound once, in phase order, on the object named Press.
            Assert.Equal(new[] { "p_warn", "p_slam", "p_impact", "p_hit", "p_rise", "p_rest" }, Sounds("Press"));
        }

        [Fact]
        public void SyncFrames_ListedAnimationsShowOneSharedFrame()
        {
            const string frames = ", \"fps\": 10, \"frames\": [ { \"file\": \"f1.png\" }, { \"file\": \"f2.png\" }, { \"file\": \"f3.png\" },"
                + " { \"file\": \"f4.png\" }, { \"file\": \"f5.png\" } ]";
            using var w = Level("{ \"syncFrames\": [\"bird\"] }", sprites: Art("bird", 5, 15, frames) + Art("bird2", 8, 15, frames));
            var anims = new[] { "bird", "bird2" }.Select(f => ArtOf(f).GetComponent<FrameAnim>()).ToArray();
            for (int i = 0; i < 20; i++)
            {
                // Time is read before the step, so the expected frame belongs to the step's start
                // time: at t 0.73, 7 % 5 gives index 2, f3; bird2 must match too, though only
                // "bird" is listed.
                float t = Time.time;
                EngineLoop.Step();
                foreach (var a in anims)
                    Assert.Equal((int)(t * 10f) % 5, Array.IndexOf(a.frames, a.GetComponent<SpriteRenderer>().sprite));
            }
        }

        [Fact]
        public void Sway_RocksTheRigByAngleOverPeriod()
        {
            using var w = Level("{ \"sway\": [ { \"prefix\": \"vine\", \"pivot\": [20, 15], \"angle\": 10, \"period\": 2 } ] }",
                sprites: Art("vine", 20, 12));
            // The rig turns about the pivot at world (120, 15), and the vine placed 3 below the
            // pivot hangs from it.
            var rig = Fx(w, "Fx/Sway_vine");
            var angles = new List<float>();
            // A hundred 0.02 s steps span one 2 s period, so both extremes of plus and minus 10
            // degrees must be reached within a small tolerance.
            for (int i = 0; i < 100; i++) { EngineLoop.Step(); angles.Add(Z(rig)); }
            Assert.InRange(angles.Max(), 9.9f, 10.001f);
            Assert.InRange(angles.Min(), -10.001f, -9.9f);
            // A whole period later the angle repeats to one decimal.
            w.Run(2f);
            Assert.Equal(angles[99], Z(rig), 1);
            // Rotating the offset (0, -3) by a gives x = 120 + 3 sin a and y = 15 - 3 cos a; at a
            // = 10 degrees that is about (120.52, 12.05).
            float a = Z(rig) * Mathf.Deg2Rad;
            var vine = ArtOf("vine").transform.position;
            Assert.Equal(120f + 3f * Mathf.Sin(a), vine.x, 3);
            Assert.Equal(15f - 3f * Mathf.Cos(a), vine.y, 3);
        }

        [Fact]
        public void Vessels_BubblesRiseFromBottomToTopInsideThePolySpan()
        {
            using var w = Level("{ \"bubbleSprite\": \"bub.png\", \"vessels\": [ { \"name\": \"tank\", \"poly\": [4, 2, 8, 2, 8, 9, 4, 9],"
                + " \"bottom\": 2, \"top\": 9, \"rate\": 20, \"size\": [0.2, 0.3], \"speed\": [2, 3] } ] }");
            // One second at rate 20 fills the column before the per-bubble checks.
            w.Run(1f);
            var bubbles = Fx(w, "Fx/Bubbles_tank").GetComponentsInChildren<SpriteRenderer>().ToList();
            // Each bubble's height is kept before one more step so its rise can be measured.
            var before = bubbles.ToDictionary(b => b, b => b.transform.position.y);
            EngineLoop.Step();
            var live = bubbles.Where(b => b.gameObject.activeSelf).ToList();
            Assert.True(live.Count > 20);
            // The poly spans x 4..8 and y 2..9 at origin x 100, so live bubbles stay within
            // 104..108 and 2..9, and some sit near each end of the column.
            Assert.All(live, b => Assert.InRange(b.transform.position.x, 104f, 108f));
            Assert.All(live, b => Assert.InRange(b.transform.position.y, 2f, 9f));
            Assert.True(live.Min(b => b.transform.position.y) < 3f && live.Max(b => b.transform.position.y) > 8f);
            // Speeds 2..3 over a 0.02 s step rise 0.04..0.06, with 0.001 slack either side; a
            // bubble that reached the top is back at the bottom y 2 instead.
            Assert.All(live, b => Assert.True(b.transform.position.y - before[b] is >= 0.039f and <= 0.061f
                || Math.Abs(b.transform.position.y - 2f) < 1e-3f, "neither rose nor started at the bottom"));
        }

        [Fact]
        public void Zap_IdlesChargesAndFires_TheBeamHurtsOnlyWhileFiringInPlay_LampsFlicker()
        {
            using var w = Level("{ \"lampPrefix\": \"lamp\", \"zap\": { \"collider\": \"beam\", \"idleTime\": 1, \"chargeTime\": 0.5,"
                + " \"fireTime\": 0.5, \"lampFlicker\": 0.2, \"chargeSound\": \"z_charge\", \"chargeStopSound\": \"z_stop\","
                + " \"fireSound\": \"z_fire\", \"beam\": \"beamart\" } }",
                ", { \"id\": \"beam\", \"rect\": [20, 1, 21, 10] }", Art("lamp", 1, 18) + Art("beamart", 20, 1));
            var beam = Fx(w, "Colliders/beam").GetComponent<BoxCollider2D>();
            var lamp = ArtOf("lamp").GetComponent<SpriteRenderer>();
            // In the placing phase the cycle runs as a preview: 1.7 s is past idle 1 and charge
            // 0.5, inside the 0.5 s firing, so the beam art shows but its collider stays off.
            Start(Phase.PLACE);
            w.Run(1.7f);    // firing, as a preview
            Assert.False(beam.enabled);
            Assert.True(ArtOf("beamart").GetComponent<SpriteRenderer>().color.a > 0.5f);

            Start(Phase.Playing);
            var on = new List<int>();
            var dim = new List<int>();
            // Counted in 0.02 s steps from Playing, firing starts after 1.5 s, step 75, and ends
            // at 2 s, step 100, allowing one step either way; dim lamp steps must fall within
            // 64..101.
            for (int k = 1; k <= 110; k++)
            {
                EngineLoop.Step();
                if (beam.enabled) on.Add(k);
                if (lamp.color.a < 0.99f) dim.Add(k);
            }
            // The beam must be on for one unbroken run of steps.
            Assert.Equal(Enumerable.Range(on[0], on.Count), on);
            Assert.InRange(on[0], 74, 76);
            Assert.InRange(on.Last(), 98, 100);
            Assert.NotEmpty(dim);
            Assert.All(dim, k => Assert.InRange(k, 64, 101));
            // The last charge event is stopped by its playing id, and the stop and fire events
            // follow in that order.
            var charge = AkSoundEngine.Posts.Last(p => p.EventName == "z_charge");
            Assert.Equal("StopPlayingID", charge.StoppedBy);
            Assert.Equal(new[] { "z_charge", "z_stop", "z_fire" }, Sounds("Zap").Skip(Sounds("Zap").Count - 3));
        }

        [Fact]
        public void Conveyors_DragAGroundedPlayerOnTheBeltAlongIt_AndTurnTheRollers()
        {
            using var w = Level("{ \"conveyors\": [ { \"collider\": \"belt\", \"speed\": 3, \"direction\": -1, \"rollers\": [\"roller\"],"
                + " \"rollerRadius\": 0.5 } ] }", ", { \"id\": \"belt\", \"rect\": [5, 3, 10, 4] }", Art("roller", 5, 3));
            float z0 = ArtOf("roller").transform.eulerAngles.z;
            // Player 1 stands on the belt top y 4 within x 105..110; player 2 is 2 above it and
            // not grounded, so only player 1 is dragged.
            Assert.True(GameHost.PutPlayer(1, 107f, 4f));
            Assert.True(GameHost.PutPlayer(2, 108f, 6f));
            w.Run(0.5f);
            var drag = Assert.Single(Mods(1), m => m.type == PhysicsModifier.ModType.MovementSpeedSet);
            // The drag sets movement speed 3 along direction -1 on x, named after the belt.
            Assert.Equal((3f, -1f, 0f, "Conveyor_belt"), (drag.value, drag.vector.x, drag.vector.y, drag.source.name));
            Assert.DoesNotContain(Mods(2), m => m.type == PhysicsModifier.ModType.MovementSpeedSet);
            // Rollers turn at speed / radius = 6 rad/s, so 0.5 s gives 3 rad, about 171.9 degrees;
            // Repeat folds the difference into 0..360, and the positive value shows a leftward
            // belt turns them counterclockwise.
            Assert.Equal(3f / 0.5f * Mathf.Rad2Deg * 0.5f, Mathf.Repeat(ArtOf("roller").transform.eulerAngles.z - z0, 360f), 1);
        }

        [Fact]
        public void Rising_WaterTurnsDeadlyRisesAfterItsDelayToMaxRise_DrainsOutsidePlay_ArtFollows()
        {
            using var w = Level("{ \"rising\": { \"collider\": \"water\", \"delay\": 1, \"speed\": 1, \"maxRise\": 2, \"drainSpeed\": 1,"
                + " \"art\": \"wave\", \"sound\": \"flood\", \"soundEvery\": 0.5 } }",
                ", { \"id\": \"water\", \"rect\": [15, 1, 30, 3], \"trigger\": true }", Art("wave", 15, 3));
            var water = Fx(w, "Colliders/water");
            var wave = ArtOf("wave").transform;
            // A trigger collider used as rising water gets a drowning component.
            Assert.NotNull(water.GetComponent<DrownComponent>());
            Start(Phase.Playing);
            // The water starts at y 2, the middle of its rect 1..3, and stays there through the 1
            // s delay.
            w.Run(0.9f);
            Assert.Equal(2f, water.transform.position.y, 3);
            // One second of rise at speed 1 gives y 3.
            w.Run(1.1f);
            Assert.Equal(3f, water.transform.position.y, 1);
            // By 4 s the rise is capped at maxRise 2, y 4, and the wave art placed at the rect's
            // top y 3 follows by the same 2.
            w.Run(2f);
            Assert.Equal((4f, 5f), (water.transform.position.y, wave.position.y));
            Assert.Contains("flood", Sounds("RisingWater"));
            // Outside play the water drains at 1 per second, 3 after 1 s, and stops at its start
            // height 2.
            Start(Phase.End);
            w.Run(1f);
            Assert.Equal(3f, water.transform.position.y, 1);
            Assert.Equal(4f, wave.position.y, 1);
            w.Run(1.5f);
            Assert.Equal(2f, water.transform.position.y, 3);
        }

        [Fact]
        public void Ambient_PostsItsEventAtItsPointAndVolume_AndStopsWhenTheLevelGoes()
        {
            using var w = Level("{ \"ambient\": [ { \"name\": \"birds\", \"x\": 5, \"y\": 10, \"sound\": \"amb_birds\", \"volume\": 0.4 },"
                + " { \"name\": \"river\", \"x\": 20, \"y\": 2, \"sound\": \"amb_river\", \"stopSound\": \"amb_river_stop\" } ] }");
            var birds = Fx(w, "Fx/Sound_birds");
            // The emitter sits at the map point (5, 10) shifted by the origin x 100.
            Assert.Equal(new Vector3(105f, 10f, 0f), birds.transform.position);
            var post = Assert.Single(AkSoundEngine.Posts, p => p.EventName == "amb_birds");
            Assert.Equal("Sound_birds", post.ObjectName);
            Assert.Equal(0.4f, AkSoundEngine.VolumeOf(birds), 3);
            // An entry without a volume plays at 1.
            Assert.Equal(1f, AkSoundEngine.VolumeOf(Fx(w, "Fx/Sound_river")));
            // Going to the lobby stops the posted event with StopAll and posts the river's
            // stopSound on its own emitter.
            GameHost.Lobby();
            Assert.Equal("StopAll", post.StoppedBy);
            Assert.Contains("amb_river_stop", Sounds("Sound_river"));
        }

        /// <summary>
        /// Surface 3 and x 22..28 match the pool's top edge and span, so the splash line is world y
        /// 3 from x 122 to 128; two frames at 10 fps last 0.2 s.
        /// </summary>
        internal const string SplashFx = "{ \"splash\": { \"collider\": \"pool\", \"surface\": 3, \"x0\": 22, \"x1\": 28,"
            + " \"frames\": [\"s1.png\", \"s2.png\"], \"ppu\": 64, \"fps\": 10, \"sound\": \"plop\", \"drown\": true } }";
        internal const string Pool = ", { \"id\": \"pool\", \"rect\": [22, 1, 28, 3], \"trigger\": true }";

        [Fact]
        public void Splash_FeetFallingThroughTheSurfacePlayASplashAndItsSound()
        {
            using var w = Level(SplashFx, Pool);
            Assert.NotNull(Fx(w, "Colliders/pool").GetComponent<DrownComponent>());
            // Moving the player from y 5 to 2.5 between two runs takes its feet down through the
            // surface at 3.
            GameHost.PutPlayer(1, 125f, 5f);
            w.Run(0.1f);
            GameHost.PutPlayer(1, 125f, 2.5f);
            w.Run(0.1f);
            var splash = Fx(w, "Fx/Splash_pool/splash");
            // The splash appears where the feet crossed: the player's x, on the surface.
            Assert.Equal(new Vector3(125f, 3f, 0f), splash.transform.position);
            // Without a scale the splash keeps its size, mirrored or not.
            Assert.Equal((1f, 1f), (Mathf.Abs(splash.transform.localScale.x), splash.transform.localScale.y));
            Assert.True(splash.GetComponent<SpriteRenderer>().enabled);
            // The sound is posted once, on the splash object.
            Assert.Equal(new[] { "plop" }, Sounds("splash"));
            // 0.3 s outlasts the 0.2 s of frames, so the splash is hidden again.
            w.Run(0.3f);
            Assert.False(splash.GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void Shapes_BuildAPolygonColliderWithItsTagAndMask()
        {
            using var w = Level("{ \"shapes\": [ { \"name\": \"ramp\", \"outline\": [0, 1, 6, 1, 6, 4], \"tag\": \"Solid\", \"mask\": 129 } ] }");
            var ramp = Fx(w, "Colliders/Shape_ramp");
            var poly = ramp.GetComponent<PolygonCollider2D>();
            // The outline points (0, 1), (6, 1), (6, 4) at origin x 100 are bounded by (100, 1)
            // and (106, 4).
            Assert.Equal((new Vector3(100f, 1f, 0f), new Vector3(106f, 4f, 0f)), (poly.bounds.min, poly.bounds.max));
            // The tag and mask 129 are kept as given, and the collider goes on layer 8.
            Assert.Equal(("Solid", 8, 129), (ramp.tag, ramp.layer, (int)ramp.GetComponent<CollisionTag>().bitMask));
            // The ramp's slope at x 105.5 is at y = 1 + 3 * 5.5 / 6 = 3.75, so the player starts
            // 0.05 above it and lands.
            GameHost.PutPlayer(1, 105.5f, 3.8f);
            w.Run(0.1f);
            Assert.True(GameHost.PlayerCharacter(1).OnGround);
        }

        [Fact]
        public void Gears_TurnOnTheRoundClockInBeats_Tick_AndCarryTheirArt()
        {
            // The cog art at (10, 6) sits 1 above the centre (10, 5), so a -90 degree turn carries
            // it to (11, 5), world (111, 5).
            using var w = Level("{ \"gears\": [ { \"art\": \"cog\", \"center\": [10, 5], \"outline\": [-1, -1, 1, -1, 1, 1, -1, 1],"
                + " \"speed\": 90, \"carry\": 0.1, \"tick\": [1, 0.25], \"tickSound\": \"tick\" } ] }", sprites: Art("cog", 10, 6));
            var gear = Fx(w, "Fx/Gears/Gear_cog");
            // The placing phase leaves the gear at rest.
            Start(Phase.PLACE);
            w.Run(0.5f);
            Assert.Equal(0f, Z(gear), 3);
            Start(Phase.Playing);
            w.Run(0.5f);    // one beat turned, then held
            // With tick [1, 0.25] each 1 s beat turns the gear 90 degrees clockwise within its
            // first 0.25 s and posts one tick.
            Assert.Equal(-90f, Z(gear), 1);
            Assert.Equal(111f, ArtOf("cog").transform.position.x, 3);
            Assert.Equal(5f, ArtOf("cog").transform.position.y, 3);
            Assert.Equal(new[] { "tick" }, Sounds("Gear_cog"));
            // At 1.1 s the second beat has begun, adding a second tick.
            w.Run(0.6f);
            Assert.Equal(new[] { "tick", "tick" }, Sounds("Gear_cog"));
        }

        /// <summary>
        /// Speed -90 with tick [1, 0.4] turns the fan -90 degrees over the first 0.4 s of each 1 s
        /// beat.
        /// </summary>
        internal const string SpinFx = "{ \"spin\": [ { \"art\": \"fan\", \"pivot\": [25, 12], \"speed\": -90, \"tick\": [1, 0.4] } ] }";

        [Fact]
        public void Spin_TurnsArtAboutItsPivotInBeats()
        {
            using var w = Level(SpinFx, sprites: Art("fan", 26, 12));
            var spin = Fx(w, "Fx/Spin_fan");
            // Before Playing the spin stays at 0.
            w.Run(0.5f);
            Assert.Equal(0f, Z(spin), 3);
            Start(Phase.Playing);
            w.Run(0.2f);    // half way through the beat's move
            Assert.Equal(-45f, Z(spin), 1);
            w.Run(0.4f);    // held
            Assert.Equal(-90f, Z(spin), 1);
            // The fan, 1 right of the pivot (125, 12), ends 1 below it after -90 degrees.
            Assert.Equal(125f, ArtOf("fan").transform.position.x, 3);
            Assert.Equal(11f, ArtOf("fan").transform.position.y, 3);
            w.Run(0.6f);
            // At 1.2 s the second beat is 0.2 s into its move: -90 - 45 = -135.
            Assert.Equal(-135f, Z(spin), 1);
        }

        [Fact]
        public void MusicState_IsSetAtStartAndResetWhenTheLevelGoes()
        {
            using var w = Level("{ \"musicState\": { \"group\": \"MusicState\", \"state\": \"Stage_Fx\", \"reset\": \"None\" } }");
            // The state is set on entering the level and set to the reset value on the way back to
            // the lobby.
            Assert.Equal("Stage_Fx", AkSoundEngine.States["MusicState"]);
            GameHost.Lobby();
            Assert.Equal("None", AkSoundEngine.States["MusicState"]);
        }

        [Fact]
        public void Sweep_BandsPushPlayersInside_WithLeavesAndEnterExitSounds()
        {
            // x0..x1 spans world 100..130; moving at 10 per second from the first sweep at 1 s,
            // the 2-wide band covers 109..111 at 2 s and 112..114 at 2.3 s, so the player at x 110
            // is inside, then outside.
            using var w = Level("{ \"sweep\": { \"x0\": 0, \"x1\": 30, \"y0\": 0, \"y1\": 20, \"width\": 2, \"speed\": 10, \"period\": 5,"
                + " \"first\": 1, \"power\": 3, \"push\": 2, \"dir\": [1, 0], \"leaves\": [\"leaf.png\"], \"leafPpu\": 64, \"leafRate\": 20,"
                + " \"leafScale\": 1, \"enterSound\": \"gust_in\", \"exitSound\": \"gust_out\" } }");
            GameHost.PutPlayer(1, 110f, 1f);
            Start(Phase.Playing);
            w.Run(2f);      // the band's middle reaches x 110
            // Inside the band the player gets one Tank modifier along dir (1, 0) with a value
            // between 2.5 and power 3, plus a separate SweepPush force.
            var tank = Assert.Single(Mods(1), m => m.type == PhysicsModifier.ModType.Tank);
            Assert.Equal((1f, 0f, "Sweep"), (tank.vector.x, tank.vector.y, tank.source.name));
            Assert.InRange(tank.value, 2.5f, 3f);
            Assert.Contains(Mods(1), m => m.type == PhysicsModifier.ModType.Force && m.source.name == "SweepPush");
            // Gust sounds post on the player's character object, not on the sweep.
            Assert.Equal(new[] { "gust_in" }, Sounds("Character_CHICKEN"));
            var leaves = Fx(w, "Fx/Sweep").GetComponentsInChildren<SpriteRenderer>().Where(r => r.enabled).ToList();
            Assert.NotEmpty(leaves);
            var x = leaves.ToDictionary(l => l, l => l.transform.position.x);
            EngineLoop.Step();
            // At least one enabled leaf moves further along x in one step.
            Assert.Contains(leaves, l => l.transform.position.x > x[l]);
            w.Run(0.3f);
            Assert.Equal(new[] { "gust_in", "gust_out" }, Sounds("Character_CHICKEN"));
        }

        [Fact]
        public void ABrokenListEntryIsLogged_AndTheOthersStillBuild()
        {
            // The bad outline has three numbers, fewer than three points; it alone is skipped and
            // logged.
            using var w = Level("{ \"shapes\": [ { \"name\": \"bad\", \"outline\": [0, 0, 1] }, { \"name\": \"ok\", \"outline\": [0, 1, 2, 1, 2, 2] } ] }");
            Assert.Contains("fx.json shape 'bad': needs an outline of at least 3 points", w.Log);
            Assert.Null(Fx(w, "Colliders/Shape_bad"));
            Assert.NotNull(Fx(w, "Colliders/Shape_ok"));
        }
    }
}
