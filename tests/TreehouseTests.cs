/*
 * Checks the lobby the plug-in builds from the loaded maps: a copy of the tree, one door per
 * enabled map with its own portal id, label and sign, and a pair of linked teleport pads. Also
 * checks when a pad sends a character. A character is sent only after it has been seen off the
 * pad, and only while no level is chosen, no votes are being cast and no countdown is showing.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class TreehouseTests
    {
        /// <summary>
        /// Map a gives a red labelColor and a sign image. Map b is disabled by a config section
        /// written before boot. Map c gives neither.
        /// </summary>
        static World Three() => new World()
            .Map("a", World.Stage("a", "Alpha", map: ", \"labelColor\": [1, 0, 0]"))
            .Map("b", World.Stage("b", "Beta"))
            .Map("c", World.Stage("c", "Gamma"))
            .Png("a", "portal_sign.png", 256, 128)
            .Config("[Map: Beta]\nEnabled = false\n");

        [Fact]
        public void Lobby_gets_the_tree_copy_a_door_per_enabled_map_and_the_pads()
        {
            using var w = Three().Boot().Run(0.06f);

            Assert.Null(w.Find("EvenMoreMaps_Door_b"));
            Assert.Equal(new Vector3(50f, 6f, 0f), w.Find("EvenMoreMaps_Tree_Tree_Trunk").transform.position);
            Assert.Equal(new Vector3(50f, 11f, 0f), w.Find("EvenMoreMaps_Tree_Tree_Canopy").transform.position);

            var a = w.Find("EvenMoreMaps_Door_a");
            var c = w.Find("EvenMoreMaps_Door_c");
            // Doors stand 3 apart, and c takes the slot right after a because b gets none.
            Assert.Equal(new Vector3(38f, 6f, 0f), a.transform.position);
            Assert.Equal(new Vector3(41f, 6f, 0f), c.transform.position);
            // The portal id is 1000 plus the map's index, so c is 1002 even with b skipped. c,
            // with no labelColor, gets the colour (0.2, 0.15, 0.1).
            foreach (var (door, id, name, colour) in new[] { (a, 1000, "Alpha", Color.red), (c, 1002, "Gamma", new Color(0.2f, 0.15f, 0.1f, 1f)) })
            {
                var lp = door.GetComponent<LevelPortal>();
                Assert.Equal((GameState.PortalID)id, lp.PortalID);
                Assert.Equal(GameState.LevelName.FARM, lp.TargetLevel);
                Assert.True(lp.neverNew);
                Assert.False(lp.NewSign.activeSelf);
                // The door copies carry sceneId 0, while the FARM portal they are made beside
                // keeps 100.
                Assert.Equal(0u, door.GetComponent<NetworkIdentity>().sceneId.Value);
                Assert.Empty(door.GetComponentsInChildren<TabletTextLabel>(true));
                var label = door.transform.Find("Canvas/Text");
                Assert.Equal(name, label.GetComponent<Text>().text);
                Assert.Equal(colour, label.GetComponent<Text>().color);
                // The TabletTextLabel is removed and Localize is disabled, so the plain Text keeps
                // the map's name.
                Assert.False(label.GetComponent<Localize>().enabled);
            }
            Assert.Equal(100u, w.Find("Portals/Portal_FARM").GetComponent<NetworkIdentity>().sceneId.Value);

            var sign = a.transform.Find("Sign").GetComponent<SpriteRenderer>();
            Assert.Equal(256, sign.sprite.texture.width);
            // The 256 by 128 pixel sign is drawn 2 by 1 units. c, with no sign file, shows the
            // PortalSign_FARM sprite.
            Assert.Equal(new Vector3(2f, 1f, 0f), sign.bounds.size);
            Assert.Equal("PortalSign_FARM", c.transform.Find("Sign").GetComponent<SpriteRenderer>().sprite.name);

            var home = w.Find("EvenMoreMaps_Pad_Treehouse").GetComponent<TreehousePad>();
            var away = w.Find("EvenMoreMaps_Pad_Maps").GetComponent<TreehousePad>();
            Assert.Same(away, home.Partner);
            Assert.Same(home, away.Partner);
            Assert.Equal(new Vector3(68f, 0.5f, 0f), away.transform.position);
            Assert.NotNull(away.transform.Find("Sprite").GetComponent<SpriteRenderer>().sprite);
            Assert.NotNull(away.transform.Find("TeleporterGrid").GetComponent<SpriteRenderer>().sprite);
        }

        [Fact]
        public void A_pad_sends_an_armed_character_but_not_one_first_seen_on_it_nor_while_the_room_is_locked()
        {
            using var w = Three().Boot();
            // Player 2 first appears standing on the home pad at x 18, so it is never armed.
            GameHost.PutPlayer(2, 18f, 0f);
            w.Run(0.2f);
            Assert.Equal(new Vector3(18f, 0f, 0f), GameHost.PlayerCharacter(2).transform.position);

            var lsc = Object.FindObjectOfType<LevelSelectController>();
            // In each round player 1 is put on the pad while one lock is set and must stay put. It
            // is then moved off for 0.6 s with the lock cleared. From the second round on it has
            // already stepped off once, so only the lock holds it.
            foreach (var lockIt in new System.Action<bool>[] { v => lsc.levelChosen = v, v => lsc.castingVotes = v, v => lsc.CountDownStart.Visible = v })
            {
                lockIt(true);
                GameHost.PutPlayer(1, 18f, 0f);
                w.Run(0.2f);
                Assert.Equal(new Vector3(18f, 0f, 0f), GameHost.PlayerCharacter(1).transform.position);
                lockIt(false);
                GameHost.PutPlayer(1, 0f, 0f);
                w.Run(0.6f);
            }
            // No teleporter sound has been posted through all the locked rounds.
            Assert.DoesNotContain(AkSoundEngine.Posts, p => p.EventName.StartsWith("SFX_Pieces_Teleporter_S"));

            GameHost.PutPlayer(1, 18f, 0f);
            w.Run(0.1f);
            // Player 1 is armed and nothing is locked, so it is sent to (69.5, 0) beside the far
            // pad at (68, 0.5). The send and arrive sounds come from the matching pads.
            Assert.Equal(new Vector3(69.5f, 0f, 0f), GameHost.PlayerCharacter(1).transform.position);
            Assert.Contains(AkSoundEngine.Posts, p => p.EventName == "SFX_Pieces_Teleporter_Send" && p.ObjectName == "EvenMoreMaps_Pad_Treehouse");
            Assert.Contains(AkSoundEngine.Posts, p => p.EventName == "SFX_Pieces_Teleporter_Arrive" && p.ObjectName == "EvenMoreMaps_Pad_Maps");
            // Player 2 is still on the home pad where it first appeared and was never sent.
            Assert.Equal(new Vector3(18f, 0f, 0f), GameHost.PlayerCharacter(2).transform.position);
        }
    }
}
