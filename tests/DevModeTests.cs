/*
 * Drives the developer tools that the [Dev] config section turns on and checks them through the
 * log, the dev folder and the scene: dumps, screenshots, the collider overlay, hot reload, quick
 * launch, the scene tour, memory reports and the jump meter, and, with DevMode off, that none of
 * them act. Each test boots its own World in a using, enters a map through its door when it needs
 * the level, and moves time with single engine steps or with Run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class DevModeTests
    {
        /// <summary>
        /// DumpScenes names Iceberg and Farm and TourScenes Iceberg and Pier; QuickLaunchMap stays
        /// empty unless given, so Dev(quick: "b") writes "QuickLaunchMap = b".
        /// </summary>
        static string Dev(string on = "true", string quick = "") =>
            "[Dev]\nDevMode = " + on + "\nDumpScenes = Iceberg, Farm\nQuickLaunchMap = " + quick + "\nTourScenes = Iceberg, Pier\n";

        /// <summary>
        /// Registers one map "m" with the given stage, and DevMode is set from `on`; tests that
        /// need the level then call Door.
        /// </summary>
        static World Boot(string stage, string on = "true") =>
            new World().Map("m", stage).Config(Dev(on)).Boot();

        /// <summary>
        /// Each key press is followed by exactly one engine step, so the assertion after Key sees
        /// that frame's response.
        /// </summary>
        static void Key(KeyCode k) { Input.Press(k); EngineLoop.Step(); }

        /// <summary>
        /// Regex.Escape makes the text match literally; unescaped, "memory (" would be an unclosed
        /// group.
        /// </summary>
        static int Count(World w, string s) => Regex.Matches(w.Log, Regex.Escape(s)).Count;

        static Dictionary<string, object> Obj(object o) => (Dictionary<string, object>)o;

        static Bounds BoundsOf(Object o) =>
            (Bounds)o.GetType().GetField("bounds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void F9DumpsTheSceneAndF10TakesAScreenshot()
        {
            using var w = Boot(World.Stage("m")).Door("m");
            Assert.Equal(0, Count(w, "Dumped scene Farm"));
            Key(KeyCode.F9);
            Assert.Equal(1, Count(w, "Dumped scene Farm"));

            var dump = Obj(MiniJson.Parse(File.ReadAllText(Path.Combine(w.DevDir, "dump_Farm.json"))));
            Assert.Equal("Default", Obj(dump["layers"])["0"]);
            Assert.Contains(((List<object>)dump["sortingLayers"]).Select(Obj), l => (string)l["name"] == "Default");
            var objects = ((List<object>)dump["objects"]).Select(Obj).ToList();
            var floor = objects.Single(o => (string)o["path"] == "Level/EvenMoreMaps/Colliders/floor");
            Assert.Contains("BoxCollider2D", (List<object>)floor["comps"]);
            var col = Obj(((List<object>)floor["colliders"])[0]);
            // The stage floor rect [0, 0, 30, 1] lands at x 100 to 130, so the map sits 100 units
            // right of its stage coordinates; JSON numbers parse as double, hence 100.0.
            Assert.Equal(new object[] { 100.0, 0.0 }, (List<object>)col["min"]);
            Assert.Equal(new object[] { 130.0, 1.0 }, (List<object>)col["max"]);
            var box = objects.Single(o => (string)o["path"] == "PartyBox");
            Assert.Equal("SpriteRenderer", Obj(((List<object>)box["renderers"])[0])["type"]);
            var level = Obj(((List<object>)dump["levels"]).Single());
            Assert.Equal("Level", level["type"]);
            Assert.Equal(-5.0, Obj(level["fields"])["MinimumCharacterPosition"]);

            Key(KeyCode.F10);
            string shot = File.ReadAllText(Path.Combine(w.DevDir, "last_screenshot.txt"));
            // last_screenshot.txt holds only the file name, shot_<scene>_key_ plus six digits,
            // which is joined to the dev folder to find the image.
            Assert.Matches(@"^shot_Farm_key_\d{6}\.png$", shot);
            Assert.True(File.Exists(Path.Combine(w.DevDir, shot)));

            // DumpScenes names Farm: its own dump comes 2 s after the load.
            w.Run(1.7f);
            Assert.Equal(1, Count(w, "Dumped scene Farm"));
            // The 1.7 s run stays short of the 2 s mark, and this further 0.4 s passes it.
            w.Run(0.4f);
            Assert.Equal(2, Count(w, "Dumped scene Farm"));
        }

        [Fact]
        public void F8TogglesAnOutlinePerTaggedColliderColouredByTag()
        {
            // Three colliders with masks 1, 4 and 16 are inserted after the stage's "128 }" text;
            // together with the floor they make the four colliders the overlay reports.
            string more = ", { \"id\": \"plat\", \"rect\": [5, 5, 9, 6], \"mask\": 1 }"
                + ", { \"id\": \"ladder\", \"rect\": [12, 1, 13, 8], \"mask\": 4 }"
                + ", { \"id\": \"spikes\", \"rect\": [20, 1, 22, 2], \"mask\": 16 }";
            using var w = Boot(World.Stage("m").Replace("128 }", "128 }" + more)).Door("m");
            Key(KeyCode.F8);
            Assert.Contains("Collider overlay on (4 colliders)", w.Log);
            var lines = w.Find("CS_ColliderOverlay").GetComponentsInChildren<LineRenderer>();
            // At picks the line whose bounds centre is at (x, y). Floor (115, 0.5) is orange; plat
            // [5, 5, 9, 6], mask 1, is red at (107, 5.5); ladder, mask 4, is green; spikes, mask
            // 16, is white.
            Color At(float x, float y) => lines.Single(l => (l.bounds.center - new Vector3(x, y)).magnitude < 0.01f).startColor;
            Assert.Equal(new Color(1f, 0.5f, 0f), At(115f, 0.5f));
            Assert.Equal(Color.red, At(107f, 5.5f));
            Assert.Equal(Color.green, At(112.5f, 4.5f));
            Assert.Equal(Color.white, At(121f, 1.5f));

            Key(KeyCode.F8);
            EngineLoop.Step();
            Assert.Null(w.Find("CS_ColliderOverlay"));
        }

        [Fact]
        public void EditingStageJsonOrF6RebuildsTheStageInPlace()
        {
            using var w = Boot(World.Stage("m")).Door("m").Run(1f);
            string edited = World.Stage("m").Replace("[0, 0, 30, 1]", "[0, 2, 30, 3]")
                .Replace("\"camera\": [0, 0, 30, 20]", "\"camera\": [0, 0, 40, 24]")
                .Replace("\"cursor\": [1, 1, 29, 19]", "\"cursor\": [2, 2, 38, 22]");
            string file = Path.Combine(w.MapsDir, "m", "stage.json");
            File.WriteAllText(file, edited);
            // The write time is set a minute ahead so the file reads as newer than at load,
            // whatever the clock resolution.
            File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddMinutes(1));
            w.Run(1f);

            Assert.Equal(1, Count(w, "m rebuilt (hot reload)"));
            var floors = Object.FindObjectsOfType<BoxCollider2D>().Where(c => c.name == "floor").ToList();
            // A single floor means the old one was replaced; [0, 2, 30, 3] shifted by 100 centres
            // at (115, 2.5).
            Assert.Equal(new Vector3(115f, 2.5f), Assert.Single(floors).bounds.center);
            Assert.Single(w.Find("Level").GetComponentsInChildren<Transform>(), t => t.name == "EvenMoreMaps");
            var camera = LobbyManager.instance.CurrentGameController.MainCamera;
            // Camera rect [0, 0, 40, 24] becomes x 100 to 140, y 0 to 24: centre (120, 12), size
            // 40 by 24. The cursor area [2, 2, 38, 22] gives the same centre at 36 by 20.
            Assert.Equal(new Bounds(new Vector3(120f, 12f), new Vector3(40f, 24f)), BoundsOf(camera));
            Assert.Equal(new Bounds(new Vector3(120f, 12f), new Vector3(36f, 20f, 10f)), BoundsOf(Object.FindObjectOfType<Cursor>()));

            Key(KeyCode.F6);
            Assert.Equal(2, Count(w, "m rebuilt (hot reload)"));
        }

        [Fact]
        public void F7PicksFreeCharactersAndLaunchesTheQuickLaunchMap()
        {
            // Two maps with QuickLaunchMap b; F7 is pressed from the lobby without going through
            // any door.
            using var w = new World().Map("a", World.Stage("a")).Map("b", World.Stage("b")).Config(Dev(quick: "b")).Boot();
            Key(KeyCode.F7);
            w.Run(0.5f);
            var slots = LobbyManager.instance.lobbySlots;
            Assert.Equal(new[] { Character.Animals.CHICKEN, Character.Animals.RACCOON, Character.Animals.HORSE, Character.Animals.SHEEP },
                slots.Select(p => p.PickedAnimal));
            Assert.Contains("F7: launching b via its door", w.Log);
            // The quick-launch map is entered through its door, so the host scene is Farm and the
            // session is b.
            Assert.Equal("Farm", SceneManager.GetActiveScene().name);
            Assert.Equal("b", MapSession.Current.Id);

            GameHost.Lobby();
            foreach (var p in slots) p.PickedAnimal = Character.Animals.NONE;
            // With every slot emptied and every character taken, F7 has nobody to launch with: it
            // logs that and stays in the lobby.
            foreach (var c in Character.AllCharacters) c.Picked = true;
            Key(KeyCode.F7);
            w.Run(0.5f);
            Assert.Contains("F7: no player with a character", w.Log);
            Assert.Equal("TreeHouseLobby", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void F5ToursTheTourScenesThenTheHostSceneHidingBoxesAndCursorsForEachShot()
        {
            using var w = Boot(World.Stage("m")).Door("m").Run(1f);
            Key(KeyCode.F5);
            int shots = 0;
            // Steps up to 2500 frames, until the Farm tour shot appears in the log, since the host
            // scene comes last.
            for (int i = 0; i < 2500 && !w.Log.Contains("Screenshot -> " + Path.Combine(w.DevDir, "shot_Farm_tour_")); i++)
            {
                EngineLoop.Step();
                // The PartyBox and cursor sprites are checked only when a new Screenshot line
                // appears, so each shot is checked once, and all of them must be hidden.
                if (Count(w, "Screenshot ->") == shots) continue;
                shots++;
                Assert.All(Object.FindObjectsOfType<PartyBox>().Concat<Component>(Object.FindObjectsOfType<PiecePlacementCursor>()),
                    c => Assert.False(c.GetComponent<SpriteRenderer>().enabled));
            }
            w.Run(20f);
            // The TourScenes come first, Iceberg then Pier, then the host scene Farm, and each
            // gets three shots.
            Assert.Equal(new[] { "Iceberg", "Pier", "Farm" },
                Regex.Matches(w.Log, @"Tour: -> (\w+)").Select(m => m.Groups[1].Value));
            foreach (var scene in new[] { "Iceberg", "Pier", "Farm" })
                Assert.Equal(3, Count(w, "shot_" + scene + "_tour_"));
            Assert.Equal("Farm", SceneManager.GetActiveScene().name);
            Assert.NotNull(w.Find("Level/EvenMoreMaps"));
            Assert.True(w.Find("PartyBox").GetComponent<SpriteRenderer>().enabled);
            Assert.True(w.Find("Cursor").GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void MemoryIsReported3SecondsAfterABuildAndARelease()
        {
            // The map has one 64 by 64 sprite. 2.7 s after entering there is no report yet, and
            // 0.4 s more brings it, about 3 s after the build.
            using var w = new World().Map("m", World.Stage("m", extra: ", \"sprites\": [ { \"file\": \"a.png\", \"pos\": [5, 5] } ]"))
                .Png("m", "a.png", 64, 64).Config(Dev()).Boot().Door("m").Run(2.7f);
            Assert.DoesNotContain("memory (", w.Log);
            w.Run(0.4f);
            Assert.Contains("memory (m built): 1 map images held", w.Log);
            GameHost.Lobby();
            w.Run(2.9f);
            Assert.DoesNotContain("memory (no custom map", w.Log);
            w.Run(0.2f);
            Assert.Contains("memory (no custom map in TreeHouseLobby): 0 map images held (0 MiB decoded), 1 freed", w.Log);
        }

        [Fact]
        public void JumpMeterShootsThePhasesAndLogsAJump()
        {
            using var w = Boot(World.Stage("m")).Door("m");
            Assert.NotNull(Object.FindObjectOfType<JumpMeter>());
            // The PLACE shot comes between 1.9 and 2.1 s into the phase.
            GameHost.StartPhase(GameControl.GamePhase.PLACE);
            w.Run(1.9f);
            Assert.Equal(0, Count(w, "shot_Farm_place_"));
            w.Run(0.2f);
            Assert.Equal(1, Count(w, "shot_Farm_place_"));

            GameHost.StartPhase(GameControl.GamePhase.Playing);
            w.Run(1.1f);
            Assert.Equal(1, Count(w, "shot_Farm_play_"));
            // Player 1 is placed at points 0.06 s apart. The log uses map-local coordinates, 100
            // less in x, and reports a take-off at (102, 1.5) and a landing at (106, 1). That
            // gives rise 4 − 1.5 = 2.50 and dist 106 − 102 = 4.00.
            foreach (var (x, y) in new[] { (102f, 1f), (102f, 1.5f), (103f, 3f), (104f, 4f), (105f, 3f), (106f, 1f) })
            {
                GameHost.PutPlayer(1, x, y);
                w.Run(0.06f);
            }
            Assert.Contains("JUMP CHICKEN: from (2.0,1.5) to (6.0,1.0) rise=2.50 dist=4.00", w.Log);
            w.Run(4f);
            Assert.Equal(2, Count(w, "shot_Farm_play_"));
        }

        [Fact]
        public void WithoutDevModeNoKeyDoesAnythingAndNoDevFolderIsMade()
        {
            using var w = Boot(World.Stage("m"), on: "false");
            Assert.Null(Object.FindObjectOfType<JumpMeter>());
            Key(KeyCode.F7);
            w.Run(1f);
            Assert.Equal("TreeHouseLobby", SceneManager.GetActiveScene().name);
            w.Door("m").Run(1f);
            // Every dev key, a stage.json edit and a PLACE phase run for 4 s must change nothing
            // that the asserts below look for.
            foreach (var k in new[] { KeyCode.F5, KeyCode.F6, KeyCode.F8, KeyCode.F9, KeyCode.F10 }) Key(k);
            File.WriteAllText(Path.Combine(w.MapsDir, "m", "stage.json"), World.Stage("m").Replace("[0, 0, 30, 1]", "[0, 2, 30, 3]"));
            GameHost.StartPhase(GameControl.GamePhase.PLACE);
            w.Run(4f);
            Assert.Equal("Farm", SceneManager.GetActiveScene().name);
            Assert.Null(w.Find("CS_ColliderOverlay"));
            foreach (var s in new[] { "Tour", "F7", "rebuilt", "Dumped", "Screenshot", "memory (" }) Assert.DoesNotContain(s, w.Log);
            Assert.False(Directory.Exists(w.DevDir));
        }
    }
}
