// Stand-in for the game's own classes, which can't be had here: the game's boot, and the party at
// the controls. The host (example/ or a test) boots the game once, then acts through these calls
// and steps time with EngineLoop.Step/Run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameEvent;
using GameplayEntities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameHost
{
    // The game's start: its singletons and block prefabs, then the mod loader, then the
    // Treehouse.
    public static void Boot(string bepinexDir)
    {
        // Statics of an earlier boot in the same process (tests) are let go.
        Character.AllCharacters.Clear();
        GameEventManager.Reset();
        CollisionTag.Reset();

        Singleton<GameState>("GameState");
        Singleton<GameSettings>("GameSettings");
        Singleton<Modifiers>("Modifiers");
        var lobby = Singleton<LobbyManager>("LobbyManager");
        lobby.lobbySlots = Enumerable.Range(1, 4).Select(n =>
        {
            var go = new GameObject("LobbyPlayer" + n);
            go.transform.SetParent(lobby.transform, false);
            var p = go.AddComponent<LobbyPlayer>();
            p.PlayerNumber = n;
            return p;
        }).ToArray();
        // Two players have joined and picked; the other two slots are open.
        lobby.lobbySlots[0].PickedAnimal = Character.Animals.CHICKEN;
        lobby.lobbySlots[1].PickedAnimal = Character.Animals.RACCOON;
        MakePrefabs(Singleton<PlaceableMetadataList>("PlaceableMetadataList"));

        SceneManager.Builder = GameScenes.Build;
        BepInEx.Bootstrap.Chainloader.Start(bepinexDir);
        EngineLoop.LoadSceneNow(GameScenes.Lobby);
    }

    static T Singleton<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    // The teleporter (frame, grid and portal animator) and the Ice block, as prefabs.
    static void MakePrefabs(PlaceableMetadataList list)
    {
        var tele = new GameObject("Teleporter");
        var teleMeta = tele.AddComponent<PlaceableMetadata>();
        teleMeta.blockSerializeIndex = 0;
        var tp = tele.AddComponent<Teleporter>();
        tp.portalAnimator = tele.AddComponent<Animator>();
        tp.portalAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "TeleporterPortal" };
        var frame = GameScenes.Art("Sprite", tele.transform, new Vector3(0f, 0.5f, 0f), 1.2f, 2f, new Color(0.6f, 0.4f, 0.9f));
        frame.sortingOrder = 1;
        var grid = GameScenes.Art("TeleporterGrid", tele.transform, new Vector3(0f, 0.5f, 0f), 1f, 1.8f, new Color(0.4f, 0.9f, 1f, 0.6f));
        grid.sortingOrder = 2;
        EngineLoop.MakePrefab(tele);

        var ice = new GameObject("Ice") { layer = 8, tag = "Solid" };
        ice.AddComponent<PlaceableMetadata>().blockSerializeIndex = 1;
        ice.AddComponent<Placeable>();
        ice.AddComponent<Ice>().Slickness = 0.9f;
        ice.AddComponent<BoxCollider2D>().size = Vector2.one;
        ice.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Solid;
        var sr = ice.AddComponent<SpriteRenderer>();
        sr.sprite = GameScenes.White();
        sr.color = new Color(0.75f, 0.9f, 1f);
        EngineLoop.MakePrefab(ice);

        list.teleporterPrefabMetadata = teleMeta;
        list.allBlockPrefabs = new[] { tele, ice };
        list.extraBlocks = new GameObject[0];
    }

    // Back to the Treehouse at once.
    public static void Lobby() { EngineLoop.LoadSceneNow(GameScenes.Lobby); }

    // The party walks through a door: a custom map's (by map id) or a stock level's (by LEVEL
    // name, any case). The level loads at the next frame. False when there is no such door.
    public static bool WalkThrough(string mapIdOrLevel)
    {
        var lsc = UnityEngine.Object.FindObjectOfType<LevelSelectController>();
        if (lsc == null || string.IsNullOrEmpty(mapIdOrLevel)) return false;
        var doors = UnityEngine.Object.FindObjectsOfType<LevelPortal>();
        LevelPortal door = doors.FirstOrDefault(d => IsCustom(d) && CustomId(d) == mapIdOrLevel);
        if (door == null && Enum.TryParse(mapIdOrLevel, true, out GameState.LevelName level)
            && Enum.IsDefined(typeof(GameState.LevelName), level))
            door = doors.FirstOrDefault(d => !IsCustom(d) && !(d is CustomLevelPortal) && d.TargetLevel == level);
        if (door == null) return false;
        lsc.LaunchLevel(door);
        return true;
    }

    // The plug-in's doors carry its CustomMapDoor component and are named after their map.
    static bool IsCustom(LevelPortal d)
    {
        return d.GetComponents<MonoBehaviour>().Any(c => c.GetType().Name == "CustomMapDoor");
    }

    static string CustomId(LevelPortal d)
    {
        const string prefix = "EvenMoreMaps_Door_";
        if (d.name.StartsWith(prefix, StringComparison.Ordinal)) return d.name.Substring(prefix.Length);
        var door = d.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "CustomMapDoor");
        var map = door.GetType().GetField("Map")?.GetValue(door);
        return map?.GetType().GetField("Id")?.GetValue(map) as string;
    }

    // A phase starts in the current level. False outside a level.
    public static bool StartPhase(GameControl.GamePhase phase)
    {
        var gc = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
        if (gc == null) return false;
        gc.StartPhase(phase);
        return true;
    }

    // The pause menu, offline.
    public static void Pause(bool paused)
    {
        if (GameState.instance != null) GameState.instance.Paused = paused;
        GameEventManager.SendEvent(new PauseEvent(paused));
    }

    // The tab scoreboard.
    public static void Scoreboard(bool showing) { GameEventManager.SendEvent(new ScoreboardEvent(showing)); }

    // Player n's (1 to 4) character in the current scene, or null.
    public static Character PlayerCharacter(int n)
    {
        var lm = LobbyManager.instance;
        var player = lm != null ? lm.lobbySlots.FirstOrDefault(p => p != null && p.PlayerNumber == n) : null;
        if (player == null) return null;
        Scene scene = SceneManager.GetActiveScene();
        return Character.AllCharacters.FirstOrDefault(c => c != null && c.Player == player && c.gameObject.scene == scene);
    }

    // Puts player n's character with its feet at (x, y). False when it has none here.
    public static bool PutPlayer(int n, float x, float y)
    {
        var c = PlayerCharacter(n);
        if (c == null) return false;
        c.PositionCharacter(new Vector3(x, y, c.transform.position.z));
        return true;
    }

    // Whether the game lets a piece be placed over the rectangle from (x, y) to (x + w, y + h):
    // a test piece with one plain placement collider covering it asks Placeable.CanPlaceCheck.
    public static bool CanPlace(float x, float y, float w, float h)
    {
        var piece = new GameObject("PlacementTest");
        try
        {
            var placeable = piece.AddComponent<Placeable>();
            var part = new GameObject("PlacementCollider");
            part.transform.SetParent(piece.transform, false);
            part.transform.position = new Vector3(x + w / 2f, y + h / 2f, 0f);
            var pc = part.AddComponent<PlacementCollider>();
            var box = part.AddComponent<BoxCollider2D>();
            box.size = new Vector2(w, h);
            box.isTrigger = true;
            placeable.PlacementCollidersNew = new List<PlacementCollider> { pc };
            return placeable.CanPlaceCheck();
        }
        finally { UnityEngine.Object.DestroyImmediate(piece); }
    }

    // What the object at a path (a root's name, then children, e.g. "Level/Goal") is and holds:
    // position, rotation, activity, sprite colours, label, colliders, tags, and for a character
    // (or a part of one) the modifiers of the last physics step.
    public static List<string> Describe(string path)
    {
        var lines = new List<string>();
        var go = Find(path);
        if (go == null) { lines.Add("no object at " + path); return lines; }
        var t = go.transform;
        lines.Add(string.Format("{0}: position {1} rotation z {2} scale {3}", path, V(t.position), F(t.eulerAngles.z), V(t.lossyScale)));
        lines.Add(string.Format("  active self {0}, in hierarchy {1}, layer {2}", go.activeSelf, go.activeInHierarchy, go.layer));
        foreach (var sr in go.GetComponents<SpriteRenderer>())
            lines.Add(string.Format("  sprite {0} colour {1} enabled {2} bounds {3}..{4}",
                sr.sprite != null ? sr.sprite.name : "none", C(sr.color), sr.enabled, V(sr.bounds.min), V(sr.bounds.max)));
        if (t is RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            lines.Add(string.Format("  rect size {0} pivot {1} world {2}..{3}", V(rt.sizeDelta), V(rt.pivot), V(corners[0]), V(corners[2])));
        }
        foreach (var image in go.GetComponents<Image>())
            lines.Add(string.Format("  image {0} {1} colour {2}", image.type, image.sprite != null ? image.sprite.name : "none", C(image.color)));
        foreach (var text in go.GetComponents<Text>())
            lines.Add(string.Format("  text \"{0}\" colour {1}", text.text, C(text.color)));
        foreach (var mb in go.GetComponents<MonoBehaviour>().Where(m => m.GetType().Name == "Localize"))
            lines.Add("  localize " + (mb.enabled ? "on" : "off"));
        var light = go.GetComponent<Light>();
        if (light != null) lines.Add(string.Format("  light {0} colour {1} intensity {2}", light.type, C(light.color), F(light.intensity)));
        foreach (var col in go.GetComponents<Collider2D>())
            lines.Add(string.Format("  collider {0} {1}..{2} enabled {3} trigger {4}",
                col.GetType().Name, V(col.bounds.min), V(col.bounds.max), col.enabled, col.isTrigger));
        var tag = go.GetComponent<CollisionTag>();
        if (tag != null) lines.Add("  collision tag " + tag.bitMask + " (" + (int)tag.bitMask + ")");
        var portal = go.GetComponent<LevelPortal>();
        if (portal != null) lines.Add(string.Format("  portal to {0}, id {1}", portal.TargetLevel, (int)portal.PortalID));
        var c = go.GetComponentInParent<Character>();
        if (c != null)
        {
            lines.Add(string.Format("  character {0} picked {1} on ground {2}", c.CharacterSprite, c.Picked, c.OnGround));
            var mods = c.LastStepModifiers;
            lines.Add("  modifiers: " + (mods.Count == 0 ? "none" : string.Join("; ", mods.Select(m => m.ToString()))));
        }
        return lines;
    }

    // A root of the active scene (else of any loaded scene, such as the objects kept across
    // loads) by the path's first name, then its descendants, inactive ones too.
    static GameObject Find(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var parts = path.Split(new[] { '/' }, 2);
        Scene active = SceneManager.GetActiveScene();
        var roots = GameObject.All.Where(g => !g.destroyed && g.transform.parent == null && g.InLoadedScene && g.name == parts[0])
            .OrderBy(g => g.scene == active ? 0 : 1).ToList();
        foreach (var root in roots)
        {
            if (parts.Length == 1) return root;
            var t = root.transform.Find(parts[1]);
            if (t != null) return t.gameObject;
        }
        return null;
    }

    static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }
    static string C(Color c) { return "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")"; }
}
