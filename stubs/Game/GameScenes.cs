// Stand-in for the game's own classes, which can't be had here: the scenes the game is made of.
// There are no scene files, so the game builds each scene in code when it loads. The Treehouse
// lobby has its level select, a stock door per level, the tree, the floor and the characters;
// every level scene is one plain template (the level's markers and bounds, stock art, the
// outside masks, the graph paper, the light gradient, the game control, the party's characters,
// the build cursor and the party box).
using System;
using System.Collections.Generic;
using System.Linq;
using Controller;
using GameplayEntities;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

internal static class GameScenes
{
    internal const string Lobby = "TreeHouseLobby";

    // Layers: 2 is left out of rays and body contact (bounds and zones), 8 is the ground
    // characters stand on, 9 the characters.
    const int IgnoreRaycast = 2, Ground = 8, PlayerLayer = 9;

    // A stock label's colour: dark brown on the door's tablet.
    internal static readonly Color LabelColor = new Color(0.2f, 0.15f, 0.1f, 1f);

    // The template level's rectangles.
    internal static readonly Rect TemplateCamera = Rect.MinMaxRect(-20f, -5f, 20f, 15f);
    internal static readonly Rect TemplateCursor = Rect.MinMaxRect(-18f, -4f, 18f, 14f);

    internal static void Build(Scene scene)
    {
        if (scene.name == Lobby) BuildLobby();
        else if (GameState.TryLevelOfScene(scene.name, out var level)) BuildLevel(level);
        else Debug.LogWarning("[Game] No scene named " + scene.name + ": it stays empty");
    }

    // ---- the Treehouse --------------------------------------------------------------------

    static void BuildLobby()
    {
        var lscGo = new GameObject("LevelSelectController");
        var lsc = lscGo.AddComponent<LevelSelectController>();
        lsc.CountDownStart = Node("CountDownStart", lscGo.transform, Vector3.zero).AddComponent<LevelCountDown>();

        // The floor runs under the stock tree and on under the plug-in's copy 50 to the right.
        var floor = new GameObject("Floor") { layer = Ground, tag = "Solid" };
        floor.transform.position = new Vector3(20f, -0.5f, 0f);
        floor.AddComponent<BoxCollider2D>().size = new Vector2(100f, 1f);
        floor.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Solid;
        floor.AddComponent<SpriteRenderer>().sprite = Block(100f, 1f);
        floor.GetComponent<SpriteRenderer>().sprite.name = "Floor";

        // The stock tree, x -22..22, y -2..14.
        var trunk = Art("Tree_Trunk", null, new Vector3(0f, 6f, 0f), 4f, 16f, new Color(0.45f, 0.3f, 0.15f));
        Art("Branch_L", trunk.transform, new Vector3(-6f, 2f, 0f), 8f, 1f, new Color(0.45f, 0.3f, 0.15f));
        Art("Branch_R", trunk.transform, new Vector3(6f, 5f, 0f), 8f, 1f, new Color(0.45f, 0.3f, 0.15f));
        var canopy = Art("Tree_Canopy", null, new Vector3(0f, 11f, 0f), 44f, 6f, new Color(0.3f, 0.6f, 0.25f));
        Art("Leaves_L", canopy.transform, new Vector3(-14f, -3f, 0f), 10f, 4f, new Color(0.35f, 0.65f, 0.3f));
        Art("Leaves_R", canopy.transform, new Vector3(14f, -3f, 0f), 10f, 4f, new Color(0.35f, 0.65f, 0.3f));

        var portals = new GameObject("Portals").transform;
        var signTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "PortalSign" };
        foreach (GameState.LevelName level in Enum.GetValues(typeof(GameState.LevelName)))
            Door(portals, level, signTexture);

        // One character per animal, the picked ones with their players, the rest free.
        var animals = Enum.GetValues(typeof(Character.Animals)).Cast<Character.Animals>()
            .Where(a => a != Character.Animals.NONE).ToList();
        for (int k = 0; k < animals.Count; k++)
        {
            var c = MakeCharacter(animals[k], new Vector3(-24f + k, 0f, 0f));
            var owner = Players().FirstOrDefault(p => p.PickedAnimal == animals[k]);
            if (owner != null) { c.Picked = true; c.Player = owner; }
        }
    }

    // A stock door at x = -18 + 3 * its level's index. Every other door's label is driven by the
    // level tablet (TabletTextLabel); the rest are plain labels.
    static void Door(Transform portals, GameState.LevelName level, Texture2D signTexture)
    {
        int i = (int)level;
        var door = Node("Portal_" + level, portals, new Vector3(-18f + 3f * i, 0f, 0f));
        var lp = door.AddComponent<LevelPortal>();
        lp.TargetLevel = level;
        lp.PortalID = (GameState.PortalID)(i + 1);
        door.AddComponent<NetworkIdentity>().sceneId = new NetworkSceneId((uint)(100 + i));

        var sign = Node("Sign", door.transform, new Vector3(0f, 2.5f, 0f)).AddComponent<SpriteRenderer>();
        sign.sprite = Sprite.Create(signTexture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 64f);
        sign.sprite.name = "PortalSign_" + level;

        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.transform.SetParent(door.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        canvas.transform.localScale = new Vector3(0.01f, 0.01f, 1f);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(200f, 60f);
        canvas.AddComponent<Canvas>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(canvas.transform, false);
        ((RectTransform)label.transform).sizeDelta = new Vector2(200f, 60f);
        var text = label.AddComponent<Text>();
        text.color = LabelColor;
        if (i % 2 == 0) label.AddComponent<TabletTextLabel>();
        label.AddComponent<Localize>();

        lp.NewSign = Node("NewSign", door.transform, new Vector3(0.9f, 3.6f, 0f));
    }

    // ---- a level ----------------------------------------------------------------------------

    static void BuildLevel(GameState.LevelName name)
    {
        var levelGo = new GameObject("Level");
        var level = levelGo.AddComponent<Level>();
        var root = levelGo.transform;

        var starts = Node("StartPoints", root, new Vector3(-15f, 0f, 0f)).transform;
        level.StartPoint = Node("StartPoint", starts, Vector3.zero).transform;
        level.StartPoint2 = Node("StartPoint2", starts, new Vector3(1.2f, 0f, 0f)).transform;
        var zone = Node("StartZone", starts, new Vector3(0.6f, 1f, 0f));
        zone.layer = IgnoreRaycast;
        var zoneBox = zone.AddComponent<BoxCollider2D>();
        zoneBox.size = new Vector2(4f, 2f);
        zoneBox.isTrigger = true;

        var goal = Node("Goal", root, new Vector3(14f, 0f, 0f));
        var goalBox = goal.AddComponent<BoxCollider2D>();
        goalBox.size = new Vector2(2f, 2.9f);
        goalBox.offset = new Vector2(1.24f, 1.73f);
        goalBox.isTrigger = true;
        level.Goal = goal.transform;

        level.CameraBounds = BoundsBox("CameraBounds", root, TemplateCamera);
        level.CursorBounds = BoundsBox("CursorBounds", root, TemplateCursor);
        level.ThumbnailBounds = BoundsBox("ThumbnailBounds", root, TemplateCamera);

        level.SpectatorStart = Row("SpectatorsStart", root, "Spectator", -18.5f, 0f);
        level.SpectatorGoal = Row("SpectatorsGoal", root, "Spectator", 16.5f, 0f);
        level.CursorSpawnPoint = Node("CursorSpawn", root, new Vector3(0f, 6f, 0f)).transform;
        var unlocks = Node("UnlockSpawns", root, Vector3.zero).transform;
        level.UnlockSpawnLocations = new[] { -6f, 0f, 6f }
            .Select((x, k) => Node("UnlockSpawn" + (k + 1), unlocks, new Vector3(x, 3f, 0f)).transform).ToArray();

        level.MinimumCharacterPosition = -8f;
        level.TotalArea = TemplateCursor.width * TemplateCursor.height;
        level.LevelUnitTopBuffer = 2f;
        level.LevelUnitBottomBuffer = 1f;
        level.LevelUnitLeftBuffer = 1f;
        level.LevelUnitRightBuffer = 1f;
        level.ExtraCursorBounds = 1f;

        var light = Node("Light", root, new Vector3(0f, 10f, -10f));
        light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        var bulb = light.AddComponent<Light>();
        bulb.type = LightType.Directional;
        bulb.color = new Color(1f, 0.96f, 0.9f, 1f);
        bulb.intensity = 1f;

        var art = Node("Art", root, Vector3.zero).transform;
        Art("Ground", art, new Vector3(0f, -1.5f, 0f), 40f, 3f, new Color(0.5f, 0.35f, 0.2f));
        Art("Back", art, new Vector3(0f, 5f, 0f), 40f, 20f, new Color(0.55f, 0.75f, 0.95f)).sortingOrder = -10;
        var props = Node("Props", art, Vector3.zero).transform;
        Art("Rock", props, new Vector3(-6f, 0.5f, 0f), 2f, 1f, new Color(0.5f, 0.5f, 0.5f));
        Art("Bush", props, new Vector3(6f, 0.75f, 0f), 3f, 1.5f, new Color(0.2f, 0.5f, 0.2f));
        Art("Cloud", props, new Vector3(0f, 12f, 0f), 4f, 1.5f, Color.white);

        BuildMasks();
        BuildGraphPaper(level);

        var gradient = new GameObject("LightGradientControl").AddComponent<LightGradientControl>();
        gradient.GradientTop = Node("GradientTop", gradient.transform, new Vector3(0f, TemplateCamera.yMax, 0f)).transform;
        gradient.GradientBottom = Node("GradientBottom", gradient.transform, new Vector3(0f, TemplateCamera.yMin, 0f)).transform;

        var camera = new GameObject("MainCamera");
        camera.transform.position = new Vector3(0f, 5f, -10f);
        var zoom = camera.AddComponent<ZoomCamera>();

        // The round's players: each lobby player with a character, standing at the start.
        var control = new GameObject("GameControl").AddComponent<VersusControl>();
        control.MainCamera = zoom;
        foreach (var lobbyPlayer in Players().Where(p => p.PickedAnimal != Character.Animals.NONE))
        {
            var player = Node("GamePlayer" + lobbyPlayer.PlayerNumber, control.transform, Vector3.zero).AddComponent<GamePlayer>();
            player.LobbyPlayer = lobbyPlayer;
            player.CharacterInstance = MakeCharacter(lobbyPlayer.PickedAnimal, level.StartPoint.position);
            player.CharacterInstance.Picked = true;
            player.CharacterInstance.Player = lobbyPlayer;
            control.CurrentPlayerQueue.Enqueue(player);
        }

        var cursor = new GameObject("Cursor");
        cursor.transform.position = level.CursorSpawnPoint.position;
        cursor.AddComponent<Cursor>();
        cursor.AddComponent<PiecePlacementCursor>();
        cursor.AddComponent<SpriteRenderer>().sprite = Block(0.5f, 0.5f);
        cursor.GetComponent<SpriteRenderer>().sprite.name = "Cursor";

        var box = new GameObject("PartyBox");
        box.transform.position = new Vector3(0f, 8f, 0f);
        box.AddComponent<PartyBox>();
        box.AddComponent<SpriteRenderer>().sprite = Block(3f, 2f);
        box.GetComponent<SpriteRenderer>().sprite.name = "PartyBox";
    }

    // Four dark bands, 20 units deep, just outside the template camera.
    static void BuildMasks()
    {
        var masks = new GameObject("HideOutsideWorld").transform;
        Rect cam = TemplateCamera;
        const float d = 20f;
        Mask("Left", masks, Rect.MinMaxRect(cam.xMin - d, cam.yMin - d, cam.xMin, cam.yMax + d));
        Mask("Right", masks, Rect.MinMaxRect(cam.xMax, cam.yMin - d, cam.xMax + d, cam.yMax + d));
        Mask("Top", masks, Rect.MinMaxRect(cam.xMin - d, cam.yMax, cam.xMax + d, cam.yMax + d));
        Mask("Bottom", masks, Rect.MinMaxRect(cam.xMin - d, cam.yMin - d, cam.xMax + d, cam.yMin));
    }

    static void Mask(string name, Transform parent, Rect r)
    {
        var go = Node(name, parent, r.center);
        go.transform.localScale = new Vector3(r.width, r.height, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = White();
        sr.color = Color.black;
        sr.sortingOrder = 100;
    }

    // The build grid: a world-space canvas (0.01 units per canvas unit) over the cursor area
    // plus a unit of padding, its fill of one-unit tiles exactly on the cursor area, and the
    // start and end markers.
    static void BuildGraphPaper(Level level)
    {
        var holder = new GameObject("GraphPaperHolder_Puzzle_Canvas").transform;
        Rect cursor = TemplateCursor;
        const float scale = 0.01f, pad = 1f;

        var canvas = UiNode("Canvas", holder, new Vector2((cursor.width + 2f * pad) / scale, (cursor.height + 2f * pad) / scale));
        canvas.localScale = new Vector3(scale, scale, 1f);
        canvas.position = new Vector3(cursor.center.x, cursor.center.y, 0f);
        canvas.gameObject.AddComponent<Canvas>();
        // The grid stretches over the canvas and the fill over the grid less the padding, so both
        // follow the canvas when it is resized.
        var grid = UiNode("Grid", canvas, Vector2.zero);
        grid.anchorMin = Vector2.zero;
        grid.anchorMax = Vector2.one;

        var fill = UiNode("FillTile", grid, new Vector2(-2f * pad / scale, -2f * pad / scale));
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = Vector2.one;
        var image = fill.gameObject.AddComponent<Image>();
        image.type = Image.Type.Sliced;
        // 100 pixels at 100 ppu, under a canvas of 100 reference ppu: one canvas tile of 100
        // units, one world unit.
        var tile = new Texture2D(100, 100, TextureFormat.RGBA32, false) { name = "GraphPaperTile" };
        image.sprite = Sprite.Create(tile, new Rect(0f, 0f, 100f, 100f), new Vector2(0.5f, 0.5f), 100f);
        image.sprite.name = "GraphPaperTile";
        image.color = new Color(0.8f, 0.9f, 1f, 0.5f);

        Marker("StartZone", grid, new Vector3(-14.4f, 1f, 0f), 4f, 2f, new Color(0.3f, 0.8f, 0.3f, 0.5f));
        Marker("EndZone", grid, new Vector3(15.24f, 1.73f, 0f), 3f, 3f, new Color(0.9f, 0.3f, 0.3f, 0.5f));
    }

    static RectTransform UiNode(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = size;
        rt.pivot = new Vector2(0.5f, 0.5f);
        return rt;
    }

    // A marker on the paper: unscaled in the world, its sprite on a child.
    static void Marker(string name, Transform grid, Vector3 at, float w, float h, Color c)
    {
        var go = new GameObject(name);
        go.transform.SetParent(grid, false);
        Vector3 s = grid.lossyScale;
        go.transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f);
        go.transform.position = at;
        Art("Sprite", go.transform, Vector3.zero, w, h, c);
    }

    // ---- pieces ------------------------------------------------------------------------------

    internal static Character MakeCharacter(Character.Animals animal, Vector3 at)
    {
        var go = new GameObject("Character_" + animal) { layer = PlayerLayer };
        go.transform.position = at;
        var c = go.AddComponent<Character>();
        c.CharacterSprite = animal;
        Art("Sprite", go.transform, new Vector3(0f, 0.8f, 0f), 0.8f, 1.6f, Color.white).gameObject.layer = PlayerLayer;

        // The feet: three rays from 0.1 above the soles, so standing on ground finds it 0.1 away.
        var feet = Node("Feet", go.transform, Vector3.zero);
        feet.layer = PlayerLayer;
        var rays = feet.AddComponent<CharacterRaycaster>();
        rays.raycastStartAnchor = Node("RayStart", feet.transform, new Vector3(-0.25f, 0.1f, 0f)).transform;
        rays.raycastEndAnchor = Node("RayEnd", feet.transform, new Vector3(0.25f, 0.1f, 0f)).transform;
        rays.character = c;
        c.Feet = rays;

        var body = Node("Body", go.transform, Vector3.zero);
        body.layer = PlayerLayer;
        c.BodyContact = body.AddComponent<CheckCollidingPlayer>();
        c.BodyContact.AssociatedCharacter = c;
        c.LowerBodyTrigger = Trigger("LowerBody", body.transform, new Vector2(0.6f, 0.8f), new Vector2(0f, 0.4f));
        c.UpperBodyTrigger = Trigger("UpperBody", body.transform, new Vector2(0.6f, 0.7f), new Vector2(0f, 1.15f));
        return c;
    }

    static BoxCollider2D Trigger(string name, Transform parent, Vector2 size, Vector2 offset)
    {
        var go = Node(name, parent, Vector3.zero);
        go.layer = PlayerLayer;
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.offset = offset;
        box.isTrigger = true;
        return box;
    }

    // ---- helpers -----------------------------------------------------------------------------

    static IEnumerable<LobbyPlayer> Players()
    {
        var lm = LobbyManager.instance;
        return lm != null ? lm.lobbySlots.Where(p => p != null) : Enumerable.Empty<LobbyPlayer>();
    }

    // An empty object at a local position (a root when parent is null).
    static GameObject Node(string name, Transform parent, Vector3 local)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    // A trigger box on "Ignore Raycast" covering a world rectangle.
    static Collider2D BoundsBox(string name, Transform parent, Rect r)
    {
        var go = Node(name, parent, r.center);
        go.layer = IgnoreRaycast;
        var box = go.AddComponent<BoxCollider2D>();
        box.size = r.size;
        box.isTrigger = true;
        return box;
    }

    // A parent with three evenly spaced children.
    static Transform[] Row(string name, Transform parent, string child, float x0, float y)
    {
        var row = Node(name, parent, Vector3.zero).transform;
        return Enumerable.Range(0, 3)
            .Select(k => Node(child + (k + 1), row, new Vector3(x0 + k, y, 0f)).transform).ToArray();
    }

    // A flat-coloured sprite w by h units, centred on its object, which stays unscaled.
    internal static SpriteRenderer Art(string name, Transform parent, Vector3 local, float w, float h, Color c)
    {
        var sr = Node(name, parent, local).AddComponent<SpriteRenderer>();
        sr.sprite = Block(w, h);
        sr.sprite.name = name;
        sr.color = c;
        return sr;
    }

    // A blank texture at 4 pixels per unit, so the sprite has the size asked for.
    internal static Sprite Block(float w, float h)
    {
        int pw = Mathf.Max(1, Mathf.RoundToInt(w * 4f)), ph = Mathf.Max(1, Mathf.RoundToInt(h * 4f));
        var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false) { name = "Block" };
        return Sprite.Create(tex, new Rect(0f, 0f, pw, ph), new Vector2(0.5f, 0.5f), 4f);
    }

    static Sprite white;

    // One white unit square, scaled by its object to the size wanted.
    internal static Sprite White()
    {
        if (white == null) { white = Block(1f, 1f); white.name = "White"; }
        return white;
    }
}
