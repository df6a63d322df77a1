/*
 * Harmony patches that let a custom map run on top of a stock host level. Launching from a portal
 * records that portal's CustomMap in MapSession.Pending. When the next level sent by Rpc is that
 * map's host level, the map id is written into the snapshot. While MapSession.Active holds a map,
 * the host level's shown name, music and ambience are replaced. Other patches move custom doors to
 * the end of the portal array and stop the stock portal Rpc calls on them. While
 * StageBuilder.Active, placements that stick out of StageBuilder.PlaceArea are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    // ---- Phase 2: launching --------------------------------------------------------

    [HarmonyPatch(typeof(GameState), nameof(GameState.GetLevelMusString))]
    static class LevelMusicPatch
    {
        static void Postfix(GameState.LevelName level, ref string __result)
        {
            var cm = MapSession.Active;
            // If TryLevel fails, the stock string stays. Calling GetLevelMusString here runs this
            // postfix again with lvl. TryLevel never returns the host level, so that nested call
            // does not substitute again and cannot recurse.
            if (cm != null && level == cm.HostLevel && TryLevel(cm.Music, cm, out var lvl))
                __result = GameState.GetLevelMusString(lvl);
        }

        internal static bool TryLevel(string name, CustomMap map, out GameState.LevelName level)
        {
            level = default;
            return !string.IsNullOrEmpty(name)
                && Enum.TryParse(name, true, out level)
                && level != map.HostLevel;  // a level always gets its own music
        }
    }

    [HarmonyPatch(typeof(GameState), nameof(GameState.GetLevelAmbienceString))]
    static class LevelAmbiencePatch
    {
        static void Postfix(GameState.LevelName level, ref string __result)
        {
            var cm = MapSession.Active;
            // Uses the same TryLevel, so the same host-level exclusion keeps the nested ambience
            // call from recursing.
            if (cm != null && level == cm.HostLevel && LevelMusicPatch.TryLevel(cm.Ambience, cm, out var lvl))
                __result = GameState.GetLevelAmbienceString(lvl);
        }
    }

    [HarmonyPatch(typeof(LevelSelectController), nameof(LevelSelectController.GetLocalizedLevelName))]
    static class LevelNamePatch
    {
        static void Postfix(GameState.LevelName level, ref string __result)
        {
            var cm = MapSession.Active;
            if (cm != null && level == cm.HostLevel)
                __result = cm.Name;
        }
    }

    [HarmonyPatch(typeof(LevelSelectController), nameof(LevelSelectController.LaunchLevel))]
    static class LaunchLevelPatch
    {
        static void Prefix(LevelPortal lp)
        {
            // Runs on every launch, so a stock portal sets Pending back to null and no earlier
            // custom map carries over.
            MapSession.Pending = lp != null ? lp.GetComponent<CustomMapDoor>()?.Map : null;
            if (MapSession.Pending != null)
                Plugin.Log.LogInfo("Launching custom map " + MapSession.Pending.Id);
        }
    }

    // When the next level is the pending map's host level, stamp the map id in the
    // snapshot payload so the game treats it as our level.
    [HarmonyPatch(typeof(LevelSelectController), nameof(LevelSelectController.CallRpcSetNextLevel))]
    static class NextLevelPatch
    {
        static void Prefix(ref LevelSelectController.PlayedSnapshotInfo nextLevelInfo)
        {
            var cm = MapSession.Pending;
            // For a map whose Id is "cave", the field becomes "EvenMoreMaps:cave".
            if (cm != null && nextLevelInfo.nextLevel == cm.HostLevel)
                nextLevelInfo.authorPlatformID = "EvenMoreMaps:" + cm.Id;
        }
    }

    // Custom doors sort to the end, keeping the built-in portals at their stock indices.
    [HarmonyPatch(typeof(LevelSelectController), "Start")]
    static class PortalOrderPatch
    {
        static void Postfix(LevelSelectController __instance)
        {
            if (__instance.portals != null)
                __instance.portals = __instance.portals.OrderBy(p => p != null && p.GetComponent<CustomMapDoor>() != null ? 1 : 0).ToArray();
        }
    }

    // Skip the game's own portal Rpc calls for custom doors.
    [HarmonyPatch]
    static class DoorRpcPatches
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Each named LevelPortal method gets the same Prefix below.
            foreach (var m in new[] { "CallRpcStartCountDown", "CallRpcExitCountDown",
                "CallRpcHighLightPortal", "CallRpcNeutralLightPortal", "CallRpcLowlightPortal" })
                yield return AccessTools.Method(typeof(LevelPortal), m);
        }

        /// <summary>
        /// Returning false skips the original Rpc call, which happens only for portals that carry a
        /// CustomMapDoor.
        /// </summary>
        static bool Prefix(LevelPortal __instance) => __instance.GetComponent<CustomMapDoor>() == null;
    }

    // ---- Phase 4: build mode --------------------------------------------------------

    // Keeps editor placements inside the play area.
    [HarmonyPatch(typeof(Placeable), nameof(Placeable.CanPlaceCheck))]
    static class PlaceInViewPatch
    {
        /// <summary>
        /// Tolerance in world units: a collider whose min.x lies 0.04 left of view.xMin still
        /// passes, while one 0.06 left fails.
        /// </summary>
        const float Slack = 0.05f;

        static void Postfix(Placeable __instance, ref bool __result)
        {
            // Can only narrow the result: a placement already refused stays refused. Nothing is
            // checked outside build mode or for placeables that ignore bounds or placement rules.
            if (!__result || !StageBuilder.Active || __instance.IgnoreBounds || __instance.IgnorePlacementRules) return;

            var view = StageBuilder.PlaceArea;
            foreach (var c in __instance.PlacementCollidersNew)
            {
                // Required, AntiRequired and disabled placement colliders are skipped; only the
                // rest must fit inside the area.
                if (c == null || !c.Enabled || c.Required || c.AntiRequired) continue;
                var box = c.GetComponent<Collider2D>();
                if (box == null || !box.enabled) continue;
                var b = box.bounds;
                if (b.min.x < view.xMin - Slack || b.max.x > view.xMax + Slack
                    || b.min.y < view.yMin - Slack || b.max.y > view.yMax + Slack)
                { __result = false; return; }
            }
        }
    }
}
