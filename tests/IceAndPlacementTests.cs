/*
 * Builds stages with ice colliders or a placement mode, enters them, and checks the slickness
 * modifiers ice gives a character and where GameHost.CanPlace and a placeable's own check allow
 * pieces. Slick moves player 1, runs 0.2 s and reads the ForceSlickness modifiers of the last
 * step, so each call sees only the spot it moved to. One test strips the Ice prefabs from the
 * block list to reach the fallback source.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameplayEntities;
using UnityEngine;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class IceAndPlacementTests
    {
        // A 4-wide ice slab on the floor at x 110..114 (top y 2), and an ice wall at x 120..121.
        static string IceStage(string id) => World.Stage(id).Replace("\"mask\": 128 } ]",
            "\"mask\": 128 }, { \"id\": \"slab\", \"rect\": [10, 1, 14, 2], \"mask\": 128, \"ice\": true },"
            + " { \"id\": \"wall\", \"rect\": [20, 1, 21, 5], \"mask\": 128, \"ice\": true } ]");

        /// <summary>
        /// The door must be entered before Playing can start; player 1 is then used for every
        /// slickness probe.
        /// </summary>
        static Character PlayOnIce(World w)
        {
            w.Door("ice");
            Assert.True(GameHost.StartPhase(GameControl.GamePhase.Playing));
            return GameHost.PlayerCharacter(1);
        }

        static PhysicsModifier[] Slick(Character c, float x, float y)
        {
            Assert.True(GameHost.PutPlayer(1, x, y));
            // 0.2 s lets the character settle on the spot before its last step's modifiers are
            // read.
            EngineLoop.Run(0.2f);
            return c.LastStepModifiers.Where(m => m.type == PhysicsModifier.ModType.ForceSlickness).ToArray();
        }

        [Fact]
        public void IceMakesCharactersSlippery()
        {
            using var w = new World().Map("ice", IceStage("ice")).Boot();
            // Single fails unless exactly one block prefab carries Ice.
            var prefab = PlaceableMetadataList.Instance.allBlockPrefabs.Single(p => p.GetComponent<Ice>() != null);
            var c = PlayOnIce(w);
            var mods = Slick(c, 112, 2);
            Assert.NotEmpty(mods);
            // Each modifier's value is minus the prefab's Slickness and its source is the prefab;
            // plain floor at x 105 gives none.
            Assert.All(mods, m => Assert.Equal((-prefab.GetComponent<Ice>().Slickness, prefab), (m.value, m.source)));
            Assert.Empty(Slick(c, 105, 1));
        }

        [Fact]
        public void WithoutAnIcePrefabTheFallbackIsUsedAndWarnedOnce()
        {
            using var w = new World().Map("ice", IceStage("ice")).Boot();
            var list = PlaceableMetadataList.Instance;
            // Removing every Ice prefab forces the fallback source.
            list.allBlockPrefabs = list.allBlockPrefabs.Where(p => p.GetComponent<Ice>() == null).ToArray();
            var c = PlayOnIce(w);
            Slick(c, 105, 1);
            // Slab and wall both give the fallback value -0.95 from a source named EMM_IceSource,
            // yet the warning appears only once across the probes.
            var mods = Slick(c, 112, 2).Concat(Slick(c, 119.7f, 1)).ToArray();
            Assert.NotEmpty(mods);
            Assert.All(mods, m => Assert.Equal((-0.95f, "EMM_IceSource"), (m.value, m.source.name)));
            Assert.Single(Regex.Matches(w.Log, "no Ice block prefab found"));
        }

        [Fact]
        public void IceReachesCharactersThroughRaysAndThroughContact()
        {
            using var w = new World().Map("ice", IceStage("ice")).Boot();
            var c = PlayOnIce(w);
            // 0.05 above the slab: the feet rays find it, the body does not touch it.
            Assert.NotEmpty(Slick(c, 112, 2.05f));
            // With ray modifiers turned off while grounded, the slab goes unseen even though the
            // character is on ground.
            c.Feet.NoPhysicsModifiersIfOnGround = true;
            Assert.Empty(Slick(c, 112, 2.05f));
            Assert.True(c.OnGround);
            // On the floor against the wall: the rays find plain floor, the body touches ice.
            Assert.NotEmpty(Slick(c, 119.7f, 1));
        }

        [Fact]
        public void PlacementsStayInsideTheCursorArea()
        {
            using var w = new World().Map("cur", World.Stage("cur", extra: ", \"placement\": \"cursor\"")).Boot();
            w.Door("cur");
            // Cursor [1, 1, 29, 19] at origin (100, 0): x 101..129, y 1..19; the camera reaches 130.
            Assert.True(GameHost.CanPlace(110, 5, 2, 2));
            // Taking the point as the lower-left corner, a 2-wide piece at 127.04 ends at 129.04
            // and passes while 127.06 ends at 129.06 and fails, so about 0.05 past the cursor edge
            // is allowed; 0.96 and 0.94 show the same at the bottom.
            Assert.True(GameHost.CanPlace(127.04f, 5, 2, 2));
            Assert.False(GameHost.CanPlace(127.06f, 5, 2, 2));
            Assert.True(GameHost.CanPlace(110, 0.96f, 1, 1));
            Assert.False(GameHost.CanPlace(110, 0.94f, 1, 1));
            // Inside the camera but past the cursor, so this fails in cursor mode.
            Assert.False(GameHost.CanPlace(129.5f, 5, 0.4f, 0.4f));
        }

        [Fact]
        public void CameraAreaExemptCollidersAndStockLevels()
        {
            using var w = new World().Map("cam", World.Stage("cam")).Boot();
            w.Door("cam");
            // Without cursor placement the camera's edge at 130 is the bound.
            Assert.True(GameHost.CanPlace(129.5f, 5, 0.4f, 0.4f));
            Assert.False(GameHost.CanPlace(130.5f, 5, 1, 1));
            // A plain collider past the camera's edge blocks the piece; one marked Required or
            // AntiRequired does not.
            Assert.False(Piece(false, false));
            Assert.True(Piece(true, false));
            Assert.True(Piece(false, true));

            GameHost.Lobby();
            // The stock level sets no such bound, even at (300, 300).
            w.Door("FARM");
            Assert.True(GameHost.CanPlace(300, 300, 1, 1));
        }

        // A piece with a plain collider inside the camera and a second one past its right edge.
        static bool Piece(bool required, bool antiRequired)
        {
            var piece = new GameObject("Piece");
            try
            {
                var placeable = piece.AddComponent<Placeable>();
                foreach (var x in new[] { 110f, 131f })
                {
                    var part = new GameObject("Part");
                    part.transform.SetParent(piece.transform, false);
                    part.transform.position = new Vector3(x, 5f, 0f);
                    var pc = part.AddComponent<PlacementCollider>();
                    // Only the part at x 131, past the camera edge, takes the flags; the one at
                    // 110 stays plain.
                    pc.Required = x > 120f && required;
                    pc.AntiRequired = x > 120f && antiRequired;
                    part.AddComponent<BoxCollider2D>().isTrigger = true;
                    placeable.PlacementCollidersNew.Add(pc);
                }
                // The piece is destroyed in finally even if the check throws.
                return placeable.CanPlaceCheck();
            }
            finally { Object.DestroyImmediate(piece); }
        }
    }
}
