/*
 * Boots the plug-in against a temporary maps folder and checks what loading yields: which folders
 * become maps and in what order, what is logged for broken, duplicate or stage-less folders, and
 * the per-map config sections written on first boot and read back on the next. It also checks that
 * the lobby still loads when the maps folder is missing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EvenMoreMaps.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Boot_loads_maps_in_ordinal_folder_order_skips_broken_and_duplicate_and_binds_config()
        {
            using var w = new World()
                .Map("alpha", World.Stage("one", "One"))
                .Map("Zed", World.Stage("two", "Two"))
                .Map("empty", null)
                .Map("m_broken", "{ \"map\": ")
                .Map("zz_dup", World.Stage("two", "Dup"))
                .Boot();

            // Folders are taken in ordinal order, where uppercase sorts before lowercase, so "Zed"
            // comes before "alpha" and its map "two" gets index 0. "zz_dup" reuses id "two" and is
            // dropped.
            Assert.Equal(new[] { "two", "one" }, MapRegistry.Maps.Select(m => m.Id));
            Assert.Equal(new[] { 0, 1 }, MapRegistry.Maps.Select(m => m.Index));
            Assert.Contains("loaded: 2 map(s)", w.Log);
            Assert.Contains("Could not load map in " + Path.Combine(w.MapsDir, "m_broken"), w.Log);
            Assert.Contains("Duplicate map id two in " + Path.Combine(w.MapsDir, "zz_dup") + ", skipped", w.Log);
            Assert.DoesNotContain("empty", w.Log);
            Assert.Contains("Scene loaded: TreeHouseLobby", w.Log);

            var cfg = File.ReadAllText(w.ConfigFile);
            foreach (var name in new[] { "One", "Two" })
            {
                var section = cfg.Substring(cfg.IndexOf("[Map: " + name + "]"));
                // Each [^\[]* span stops at the next '[', so Enabled, Music and Ambience must all
                // sit inside this map's own section.
                Assert.Matches(@"^\[Map: " + name + @"\][^\[]*\nEnabled = true\n[^\[]*\nMusic = \n[^\[]*\nAmbience = ", section);
            }
            Assert.DoesNotContain("[Map: Dup]", cfg);

            var two = cfg.IndexOf("[Map: Two]");
            // Only the first "Enabled = true" after the [Map: Two] header is replaced, so map
            // One's section stays as written.
            File.WriteAllText(w.ConfigFile, cfg.Substring(0, two) + new Regex("Enabled = true").Replace(cfg.Substring(two), "Enabled = false", 1));
            w.Boot();

            // A disabled map keeps its place and index in the full list and drops out only of
            // Enabled.
            Assert.Equal(new[] { "two", "one" }, MapRegistry.Maps.Select(m => m.Id));
            Assert.False(MapRegistry.Get("two").IsEnabled);
            Assert.True(MapRegistry.Get("one").IsEnabled);
            Assert.Equal(new[] { "one" }, MapRegistry.Enabled.Select(m => m.Id));
        }

        [Fact]
        public void Without_a_maps_folder_the_load_warns_and_the_lobby_still_loads()
        {
            using var w = new World(withMaps: false).Boot();

            Assert.Contains("[Warning:EvenMoreMaps] No maps folder at " + w.MapsDir, w.Log);
            Assert.Contains("loaded: 0 map(s)", w.Log);
            Assert.Contains("Scene loaded: TreeHouseLobby", w.Log);
            w.Run(0.1f);
            Assert.NotNull(Object.FindObjectOfType<LevelSelectController>());
            Assert.Null(w.Find("EvenMoreMaps_Tree_Tree_Trunk"));
        }
    }
}
