/*
 * Drives the lobby doors through World and checks what a launch leaves behind: the active scene,
 * the map session, the snapshot's author marker, log lines, RPC traces and music and ambience
 * events. Events lists every posted event name in posting order, so a second launch is preceded by
 * AkSoundEngine.Reset to see only its own events.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class LaunchTests
    {
        static string[] Events() => AkSoundEngine.Posts.Select(p => p.EventName).ToArray();

        [Fact]
        public void A_custom_door_launches_its_map_in_the_host_scene_without_its_own_rpcs()
        {
            using var w = new World().Map("a", World.Stage("alpha", "Alpha Map")).Boot().Run(0.1f).Door("alpha");

            Assert.Contains("Launching custom map alpha", w.Log);
            // A custom map runs in the Farm scene, marked on the snapshot with its id and titled
            // by its display name.
            Assert.Equal("EvenMoreMaps:alpha", GameState.instance.currentSnapshotInfo.authorPlatformID);
            Assert.Equal("Farm", SceneManager.GetActiveScene().name);
            Assert.Equal("alpha", MapSession.Current.Id);
            Assert.Contains("[Game] Level: Alpha Map", w.Log);
            // With no config the host level's music and ambience play.
            Assert.Contains("Mus_FARM", Events());
            Assert.Contains("Amb_FARM", Events());
            // The custom door sends no RPCs of its own, while the ICEBERG portal still gets its
            // lowlight RPC.
            Assert.DoesNotContain("EvenMoreMaps_Door_alpha: Rpc", w.Log);
            Assert.Contains("[Game] Portal_ICEBERG: RpcLowlightPortal", w.Log);
        }

        [Fact]
        public void Config_music_and_ambience_take_another_level_and_keep_the_stock_ones_for_the_host_or_an_unknown_name()
        {
            using var w = new World()
                .Map("1", World.Stage("m1"))
                .Map("2", World.Stage("m2"))
                .Config("[Map: m1]\nMusic = metro\nAmbience = Farm\n[Map: m2]\nMusic = Nowhere\nAmbience = WATERFALL\n")
                .Boot().Door("m1");
            // "metro" is matched regardless of case and becomes Mus_METRO.
            Assert.Equal(new[] { "Mus_METRO", "Amb_FARM" }, Events());

            GameHost.Lobby();
            AkSoundEngine.Reset();
            w.Door("m2");
            // The unknown name Nowhere falls back to the host's Mus_FARM.
            Assert.Equal(new[] { "Mus_FARM", "Amb_WATERFALL" }, Events());
        }

        [Fact]
        public void Custom_doors_sort_after_the_stock_portals_each_group_in_its_own_order()
        {
            using var w = new World().Map("a", World.Stage("a")).Map("b", World.Stage("b")).Boot();
            // Door b is moved under Floor, keeping its world position, and must then come before
            // door a in the custom group.
            w.Find("EvenMoreMaps_Door_b").transform.SetParent(w.Find("Floor").transform, true);
            w.Run(0.1f);

            var names = Object.FindObjectOfType<LevelSelectController>().portals.Select(p => p.name).ToArray();
            var stock = System.Enum.GetNames(typeof(GameState.LevelName)).Select(l => "Portal_" + l);
            Assert.Equal(stock.Concat(new[] { "EvenMoreMaps_Door_b", "EvenMoreMaps_Door_a" }), names);
        }

        [Fact]
        public void A_stock_door_after_a_custom_map_launches_its_stock_level_with_no_marker_and_its_rpcs()
        {
            using var w = new World().Map("a", World.Stage("alpha", "Alpha Map")).Boot().Door("alpha");
            GameHost.Lobby();
            // Returning to the lobby clears the marker.
            Assert.Null(GameState.instance.currentSnapshotInfo.authorPlatformID);
            AkSoundEngine.Reset();
            w.Run(0.1f).Door("ICEBERG");

            Assert.Equal("Iceberg", SceneManager.GetActiveScene().name);
            // A stock door leaves no pending or current session and plays its own level's sounds
            // and countdown RPC.
            Assert.Null(MapSession.Pending);
            Assert.Null(MapSession.Current);
            Assert.Null(GameState.instance.currentSnapshotInfo.authorPlatformID);
            Assert.Contains("[Game] Level: Iceberg", w.Log);
            Assert.Equal(new[] { "Mus_ICEBERG", "Amb_ICEBERG" }, Events());
            Assert.Contains("[Game] Portal_ICEBERG: RpcStartCountDown", w.Log);
            Assert.DoesNotContain("EvenMoreMaps_Door_alpha: Rpc", w.Log);
        }
    }
}
