/*
 * Builds maps from stage.json files in the host scene Farm and checks the result in world units:
 * colliders, art sprites, start, goal and spectator points, the level's bounds, the outside masks,
 * the graph paper, the light, the gradient and the hidden host objects. Most expected values are a
 * stage coordinate plus the stage origin. Other tests cover a stage that fails to build, masks
 * placed by the host scene, the reuse and release of art textures across maps and rebuilds, and
 * feature keys from stage.json and fx.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class StageTests
    {
        /// <summary>
        /// Origin here is (100, 10), so a stage point (x, y) lands at (100 + x, 10 + y) in the
        /// checks below.
        /// </summary>
        const string Full = @"{ ""map"": { ""id"": ""full"", ""name"": ""Full"", ""version"": ""1.0"" },
  ""host"": { ""level"": ""FARM"", ""scene"": ""Farm"", ""hideRoots"": [""PartyBox""], ""hide"": [""Art/Ground""],
    ""hideChildren"": [ { ""path"": ""Art/Props"", ""keep"": [""Cloud""] } ], ""light"": ""Light"" },
  ""version"": 1, ""name"": ""Full"", ""ppu"": 16, ""origin"": [100, 10],
  ""camera"": [0, 0, 30, 20], ""cursor"": [1, 1, 29, 19], ""thumbnail"": [2, 2, 28, 18],
  ""start1"": [2, 1], ""start2"": [4, 1], ""startZone"": [1, 1, 7, 4], ""goal"": [26, 1], ""killY"": -5,
  ""cursorSpawn"": [15, 12], ""unlockSpawns"": [5, 3, 25, 3], ""placement"": ""cursor"", ""outside"": [2, 3], ""graybox"": true,
  ""colliders"": [
    { ""id"": ""floor"", ""rect"": [0, 0, 30, 1], ""mask"": 128, ""debugColor"": [0.5, 0.5, 0.5, 1] },
    { ""id"": ""ice"", ""rect"": [10, 1, 14, 2], ""mask"": 128, ""ice"": true },
    { ""id"": ""lava"", ""rect"": [16, 0, 20, 1], ""mask"": 16, ""layer"": 4, ""tag"": ""Water"", ""trigger"": true, ""drown"": ""lava"" } ],
  ""sprites"": [
    { ""file"": ""tree.png"", ""pos"": [5, 1], ""pivot"": [0.5, 0], ""ppu"": 32, ""pad"": 2, ""rot"": 90, ""scale"": [2, 1],
      ""color"": [1, 0, 0, 0.5], ""layer"": ""Background"", ""order"": 3, ""anim"": ""pulse:3"" },
    { ""file"": ""bird1.png"", ""pos"": [20, 15], ""pivot"": [0.5, 0.5], ""fps"": 8, ""play"": ""flapglide"",
      ""frames"": [ { ""file"": ""bird1.png"" }, { ""file"": ""bird2.png"", ""pivot"": [0, 0] } ] } ],
  ""light"": { ""color"": [0.2, 0.3, 0.4], ""intensity"": 0.5 },
  ""gradient"": { ""tint"": [0.1, 0.2, 0.3, 1], ""top"": 25, ""bottom"": -2 } }";

        /// <summary>
        /// Rounds both sides to three decimals so float error in the engine's transforms does not
        /// fail an exact comparison.
        /// </summary>
        static void Box(Bounds b, float x0, float y0, float x1, float y1)
        {
            Assert.Equal(new[] { x0, y0, x1, y1 }.Select(v => Math.Round(v, 3)),
                new[] { b.min.x, b.min.y, b.max.x, b.max.y }.Select(v => Math.Round(v, 3)));
        }

        static void At(Transform t, float x, float y)
        {
            Assert.Equal((Math.Round(x, 3), Math.Round(y, 3)), (Math.Round(t.position.x, 3), Math.Round(t.position.y, 3)));
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        /// span the whole rect.
        /// </summary>
        static Bounds Corners(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            var b = new Bounds(c[0], Vector3.zero);
            b.Encapsulate(c[2]);
            return b;
        }

        [Fact]
        public void StageIsBuiltInItsHostScene()
        {
            using var w = new World().Map("Map1", Full).Png("Map1", "tree.png", 64, 128)
                .Png("Map1", "bird1.png", 32, 32).Png("Map1", "bird2.png", 32, 32).Boot();
            w.Door("full").Run(1f);
            Assert.Contains("Full built in scene Farm", w.Log);

            var cols = w.Find("Level/EvenMoreMaps/Colliders").transform;
            var floor = cols.Find("floor").gameObject;
            // Floor rect [0, 0, 30, 1] plus origin (100, 10) gives 100, 10 to 130, 11.
            Box(floor.GetComponent<BoxCollider2D>().bounds, 100, 10, 130, 11);
            // Mask 128 with no layer or tag given yields layer 8, tag Solid and the Solid bit on a
            // solid collider. Lava's explicit layer 4 and tag Water are kept, mask 16 gives DEATH,
            // and trigger and drown "lava" set isTrigger and isLava.
            Assert.Equal((8, "Solid", TagComparer.Tag.Solid, false), (floor.layer, floor.tag, floor.GetComponent<CollisionTag>().bitMask, floor.GetComponent<BoxCollider2D>().isTrigger));
            var gb = floor.transform.Find("gb").GetComponent<SpriteRenderer>();
            // With graybox on, the floor gets a "gb" child covering the collider in its
            // debugColor. The ice collider gives no debugColor and is expected to have no such
            // child.
            Box(gb.bounds, 100, 10, 130, 11);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1f), gb.color);
            Assert.NotNull(cols.Find("ice").GetComponent<IceSurface>());
            Assert.Null(cols.Find("ice/gb"));
            var lava = cols.Find("lava").gameObject;
            Assert.Equal((4, "Water", TagComparer.Tag.DEATH, true, true), (lava.layer, lava.tag, lava.GetComponent<CollisionTag>().bitMask,
                lava.GetComponent<BoxCollider2D>().isTrigger, lava.GetComponent<DrownComponent>().isLava));

            var tree = w.Find("Level/EvenMoreMaps/Art/tree_0").GetComponent<SpriteRenderer>();
            // The 64 by 128 pixel image, less 2 pixels of pad on each side, at 32 per unit is
            // 1.875 by 3.875 units. Scale (2, 1) makes it 3.75 wide. Turned 90 degrees about its
            // bottom-centre pivot at (105, 11), it spans x 101.125 to 105 and y 9.125 to 12.875.
            Box(tree.bounds, 101.125f, 9.125f, 105, 12.875f);
            Assert.Equal((1f, 0f, 0f, "Background", 3), (tree.color.r, tree.color.g, tree.color.b, tree.sortingLayerName, tree.sortingOrder));
            var pulse = tree.GetComponent<Ambience>();
            // anim "pulse:3" is split at the colon into kind and a numeric param.
            Assert.Equal(("pulse", 3f), (pulse.kind, pulse.param));
            var bird = w.Find("Level/EvenMoreMaps/Art/bird1_1").GetComponent<FrameAnim>();
            Assert.Equal((2, 8f, true), (bird.frames.Length, bird.fps, bird.flapGlide));
            // Pivot fractions (0.5, 0.5) of a 32 pixel frame give (16, 16) in pixels. The second
            // frame's own pivot [0, 0] replaces the sprite's.
            Assert.Equal(new Vector2(16, 16), bird.frames[0].pivot);
            Assert.Equal(Vector2.zero, bird.frames[1].pivot);
            // The bird gives no ppu, so the stage's 16 applies: 32 pixels / 16 = 2 units.
            Assert.Equal(2f, bird.frames[0].bounds.size.x, 3);
            // Art objects are keyed by file in the order of the sprites list and named by file
            // stem plus list index, as in tree_0 and bird1_1.
            Assert.Equal(new[] { "tree.png", "bird1.png" }, StageBuilder.ArtObjects.Select(kv => kv.Key));

            var level = UnityEngine.Object.FindObjectOfType<Level>();
            At(level.StartPoint, 102, 11);
            At(level.StartPoint2, 104, 11);
            // startZone [1, 1, 7, 4] plus origin gives 101, 11 to 107, 14.
            Box(w.Find("Level/StartPoints/StartZone").GetComponent<BoxCollider2D>().bounds, 101, 11, 107, 14);
            // Spectator starts sit 0.5 in from each end of the start zone and at its middle
            // (101.5, 104, 106.5). Spectator goals sit at goal x 126 and 1.5 to either side.
            Assert.Equal(new[] { 101.5, 104, 106.5, 124.5, 126, 127.5 },
                level.SpectatorStart.Concat(level.SpectatorGoal).Select(t => Math.Round(t.position.x, 3)));
            At(level.SpectatorStart[0], 101.5f, 11.05f);
            At(level.SpectatorGoal[0], 124.5f, 11.1f);
            var goal = level.Goal.GetComponent<BoxCollider2D>().bounds;
            // The goal is centred on x 100 + 26 = 126.
            Assert.Equal((126.0, 11.05), (Math.Round(goal.center.x, 3), Math.Round(goal.min.y, 3)));
            Box(level.CameraBounds.bounds, 100, 10, 130, 30);
            Box(level.CursorBounds.bounds, 101, 11, 129, 29);
            Box(level.ThumbnailBounds.bounds, 102, 12, 128, 28);
            // MinimumCharacterPosition is killY -5 plus origin y 10 = 5. TotalArea is the cursor
            // rect's 28 by 18 = 504. The buffers and extra cursor bounds are all zero.
            Assert.Equal((5f, 504f, 0f, 0f, 0f, 0f, 0f), (level.MinimumCharacterPosition, level.TotalArea, level.LevelUnitTopBuffer,
                level.LevelUnitBottomBuffer, level.LevelUnitLeftBuffer, level.LevelUnitRightBuffer, level.ExtraCursorBounds));
            At(level.CursorSpawnPoint, 115, 22);
            // unlockSpawns holds the pairs (5, 3) and (25, 3), and the third slot is expected to
            // repeat the first pair.
            At(level.UnlockSpawnLocations[0], 105, 13);
            At(level.UnlockSpawnLocations[1], 125, 13);
            At(level.UnlockSpawnLocations[2], 105, 13);

            // outside [2, 3] puts the side masks 2 beyond camera x 100 and 130, and the top and
            // bottom masks 3 beyond camera y 30 and 10.
            Assert.Equal(98f, w.Find("HideOutsideWorld/Left").GetComponent<SpriteRenderer>().bounds.max.x, 3);
            Assert.Equal(132f, w.Find("HideOutsideWorld/Right").GetComponent<SpriteRenderer>().bounds.min.x, 3);
            Assert.Equal(33f, w.Find("HideOutsideWorld/Top").GetComponent<SpriteRenderer>().bounds.min.y, 3);
            Assert.Equal(7f, w.Find("HideOutsideWorld/Bottom").GetComponent<SpriteRenderer>().bounds.max.y, 3);

            // The canvas spans the camera rect and FillTile the cursor rect. The start zone sprite
            // matches startZone, and the end zone spans the spectator goal ends 124.5 to 127.5.
            Box(Corners((RectTransform)w.Find("GraphPaperHolder_Puzzle_Canvas/Canvas").transform), 100, 10, 130, 30);
            Box(Corners((RectTransform)w.Find("GraphPaperHolder_Puzzle_Canvas/Canvas/Grid/FillTile").transform), 101, 11, 129, 29);
            Box(w.Find("GraphPaperHolder_Puzzle_Canvas/Canvas/Grid/StartZone/Sprite").GetComponent<SpriteRenderer>().bounds, 101, 11, 107, 14);
            Box(w.Find("GraphPaperHolder_Puzzle_Canvas/Canvas/Grid/EndZone/Sprite").GetComponent<SpriteRenderer>().bounds, 124.5f, 11, 127.5f, 14);

            var light = w.Find("Level/Light").GetComponent<Light>();
            Assert.Equal((new Color(0.2f, 0.3f, 0.4f, 1f), 0.5f), (light.color, light.intensity));
            var gradient = UnityEngine.Object.FindObjectOfType<LightGradientControl>();
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 1f), gradient.lightGradientTint);
            // Gradient top 25 and bottom -2 are shifted by origin y 10 to 35 and 8.
            Assert.Equal((35f, 8f), (gradient.GradientTop.position.y, gradient.GradientBottom.position.y));

            // hideRoots hides the PartyBox root and hide hides Level/Art/Ground. hideChildren
            // hides every child of Art/Props except the kept Cloud, and Level/Art/Back, named in
            // no list, stays active.
            Assert.Equal(new[] { false, false, false, false, true, true },
                new[] { "PartyBox", "Level/Art/Ground", "Level/Art/Props/Rock", "Level/Art/Props/Bush", "Level/Art/Props/Cloud", "Level/Art/Back" }
                    .Select(p => w.Find(p).activeSelf));
        }

        [Fact]
        public void BrokenStageFailsAndTheRunGoesOn()
        {
            // Dropping the origin entry makes the stage fail to build. "list" starts as a folder
            // with no stage.json.
            using var w = new World().Map("bad", World.Stage("bad").Replace("\"origin\": [100, 0],", ""))
                .Map("good", World.Stage("good")).Map("list", null).Boot();
            // Written after boot, so the loader saw no stage there, and the file is used only for
            // the direct Load call below.
            File.WriteAllText(Path.Combine(w.MapsDir, "list", "stage.json"), "[1]");
            w.Door("bad").Run(0.5f);
            Assert.Contains("Failed to build bad", w.Log);
            Assert.Contains("stage.json: missing origin", w.Log);
            // A failed build leaves Active false, and a later valid map still builds from the
            // lobby.
            Assert.False(StageBuilder.Active);
            GameHost.Lobby();
            w.Door("good");
            Assert.Contains("good built in scene Farm", w.Log);
            Assert.True(StageBuilder.Active);

            var e = Assert.Throws<Exception>(() => StageData.Load(Path.Combine(w.MapsDir, "list")));
            Assert.Equal("stage.json: not an object", e.Message);
            // WorldRect adds the origin to both corners: (-10 + 1, 5 - 2) to (-10 + 3, 5 + 4) is
            // (-9, 3) to (-7, 9).
            var r = new StageData { origin = new[] { -10f, 5f } }.WorldRect(new[] { 1f, -2f, 3f, 4f });
            Assert.Equal((-9f, 3f, -7f, 9f), (r.xMin, r.yMin, r.xMax, r.yMax));
        }

        [Fact]
        public void OutsideMasksMoveToTheSideTheyWereOn()
        {
            using var w = new World().Map("m", World.Stage("m")).Boot();
            var build = SceneManager.Builder;
            // Wraps scene building so that two extra masks are added under HideOutsideWorld each
            // time a scene with that root is built.
            SceneManager.Builder = s =>
            {
                build(s);
                var masks = w.Find("HideOutsideWorld");
                if (masks == null) return;
                Mask(masks.transform, "Corner", Rect.MinMaxRect(-30, -15, -20, -5));
                Mask(masks.transform, "Middle", Rect.MinMaxRect(-5, 0, 5, 5));
            };
            w.Door("m").Run(0.5f);
            // Camera [0, 0, 30, 20] at origin (100, 0); without "outside" the masks stand 1.5 off.
            Bounds Of(string n) => w.Find("HideOutsideWorld/" + n).GetComponent<SpriteRenderer>().bounds;
            Assert.Equal(98.5f, Of("Left").max.x, 3);
            Assert.Equal(131.5f, Of("Right").min.x, 3);
            Assert.Equal(21.5f, Of("Top").min.y, 3);
            Assert.Equal(-1.5f, Of("Bottom").max.y, 3);
            // Corner lies wholly below the camera and is moved up to end at the bottom mask's
            // -1.5, keeping its height of 10. Middle is left where it was put.
            Box(Of("Corner"), -30, -11.5f, -20, -1.5f);
            Box(Of("Middle"), -5, 0, 5, 5);
        }

        /// <summary>
        /// A 4 by 4 pixel texture at 4 pixels per unit is one unit square, so localScale equals the
        /// rect's size and the position is its centre.
        /// </summary>
        static void Mask(Transform parent, string name, Rect r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = r.center;
            go.transform.localScale = new Vector3(r.width, r.height, 1f);
            go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
        }

        [Fact]
        public void ArtIsKeptForItsOwnFolderOnlyAndReloadedWhenChanged()
        {
            // Map1 and Map10 each hold their own a.png under the same file name.
            const string art = ", \"sprites\": [ { \"file\": \"a.png\", \"pos\": [5, 5] } ]";
            using var w = new World().Map("Map1", World.Stage("one", extra: art)).Png("Map1", "a.png", 64, 64)
                .Map("Map10", World.Stage("ten", extra: art)).Png("Map10", "a.png", 64, 64).Boot();
            Texture2D Tex() => w.Find("Level/EvenMoreMaps/Art/a_0").GetComponent<SpriteRenderer>().sprite.texture;
            w.Door("ten").Run(0.2f);
            var ten = Tex();

            // An authorPlatformID of MapSession.Marker plus a map id, followed by a direct load of
            // Farm, builds map "one" with no door.
            GameState.instance.currentSnapshotInfo.authorPlatformID = MapSession.Marker + "one";
            EngineLoop.LoadSceneNow("Farm");
            w.Run(0.2f);
            var one = Tex();
            // Unity's == reports a destroyed object as null, so this checks that Map10's texture
            // was destroyed when Map1 was built.
            Assert.True(ten == null, "Map10's texture outlived a build of Map1");
            Assert.False(one == null);
            StageBuilder.Rebuild();
            w.Run(0.2f);
            // A rebuild with the file unchanged reuses the very same texture.
            Assert.Same(one, Tex());
            Assert.False(one == null);

            var png = Path.Combine(w.MapsDir, "Map1", "a.png");
            w.Png("Map1", "a.png", 32, 16);
            // Moves the file's write time past the one the texture was loaded with, so the rebuild
            // sees a change.
            File.SetLastWriteTimeUtc(png, DateTime.UtcNow.AddMinutes(1));
            StageBuilder.Rebuild();
            w.Run(0.2f);
            var changed = Tex();
            // The new header says 32 by 16, so the texture was read again from the changed file.
            Assert.Equal((32, 16), (changed.width, changed.height));
            Assert.True(one == null, "the stale texture was kept");

            GameHost.Lobby();
            w.Run(0.2f);
            Assert.True(changed == null, "the lobby did not release the map's textures");
        }

        [Fact]
        public void FeatureKeysOfStageJsonComeBeforeFxJson()
        {
            // {0} is replaced with "stage" for the stage.json copy and "fx" for the fx.json copy.
            // Each file also carries one key that is not a feature.
            const string shape = "\"shapes\": [ { \"name\": \"{0}\", \"outline\": [0, 1, 4, 1, 4, 3] } ]";
            using var w = new World().Map("f", World.Stage("f", extra: ", " + shape.Replace("{0}", "stage") + ", \"bogus\": 1"),
                "{ " + shape.Replace("{0}", "fx") + ", \"lampPrefix\": \"lamp\", \"nope\": 2 }").Boot();
            w.Door("f").Run(0.2f);
            var cols = w.Find("Level/EvenMoreMaps/Colliders").transform;
            // Both files give shapes, and stage.json's wins, so only Shape_stage is built.
            Assert.NotNull(cols.Find("Shape_stage"));
            Assert.Null(cols.Find("Shape_fx"));
            Assert.Contains("stage.json 'bogus': not a feature", w.Log);
            Assert.Contains("fx.json 'nope': not a feature", w.Log);
            // lampPrefix is a known feature and is taken without a log line.
            Assert.DoesNotContain("'lampPrefix'", w.Log);

            // features.json gives no defaults, so what is given passes through as it is.
            var list = new List<object> { new Dictionary<string, object> { ["x"] = 1L } };
            var obj = new Dictionary<string, object> { ["lampPrefix"] = "lamp" };
            // With no defaults to merge in, Merged returns the given instance itself.
            Assert.Same(list, Features.Merged("shapes", list));
            Assert.Same(obj, Features.Merged("zap", obj));
        }
    }
}
