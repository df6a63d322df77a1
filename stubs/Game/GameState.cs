// Stand-in for the game's own classes, which can't be had here: the game's state (the levels and
// the snapshot of the next one), the Treehouse's level select and its doors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class GameState : MonoBehaviour
{
    public enum LevelName
    {
        FARM, ICEBERG, JUNGLETEMPLE, WATERFALL, WINDMILL, CRUMBLINGBRIDGE, VOLCANO,
        PIER, RAFT, METRO, METALPLANT, NUCLEARPLANT, WATERTOWER, SPACESTATION,
    }

    // One stock door per level; the plug-in numbers its doors from 1000 up, past these.
    public enum PortalID
    {
        NONE = 0,
        FARM = 1, ICEBERG, JUNGLETEMPLE, WATERFALL, WINDMILL, CRUMBLINGBRIDGE, VOLCANO,
        PIER, RAFT, METRO, METALPLANT, NUCLEARPLANT, WATERTOWER, SPACESTATION,
    }

    public static GameState instance;

    // What the level select chose; a field, since callers edit its members in place.
    public LevelSelectController.PlayedSnapshotInfo currentSnapshotInfo;
    public bool Paused;

    // The scene each level is built in, in LevelName order.
    static readonly string[] scenes =
    {
        "Farm", "Iceberg", "JungleTemple", "Waterfall", "WindMill", "CrumblingBridge", "Volcano",
        "Pier", "Raft", "Metro", "MetalPlant", "NuclearPlant", "WaterTower", "SpaceStation",
    };

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    internal static string SceneOf(LevelName level) { return scenes[(int)level]; }

    internal static bool TryLevelOfScene(string scene, out LevelName level)
    {
        int i = Array.IndexOf(scenes, scene);
        level = i >= 0 ? (LevelName)i : default;
        return i >= 0;
    }

    // The Wwise events of a level's music and ambience are named after the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLevelMusString(LevelName level) { return "Mus_" + level; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLevelAmbienceString(LevelName level) { return "Amb_" + level; }
}

// The countdown shown over the Treehouse once a party has chosen a door.
public class LevelCountDown : MonoBehaviour
{
    public bool Visible;
}

public class LevelSelectController : NetworkBehaviour
{
    // What travels to every client when the next level is set.
    public struct PlayedSnapshotInfo
    {
        public string authorPlatformID;
        public GameState.LevelName nextLevel;
    }

    public LevelPortal[] portals;
    public bool levelChosen;
    public bool castingVotes;
    public LevelCountDown CountDownStart;
    public bool HostIsLoaded;

    static readonly Dictionary<GameState.LevelName, string> names = new Dictionary<GameState.LevelName, string>
    {
        { GameState.LevelName.FARM, "Farm" }, { GameState.LevelName.ICEBERG, "Iceberg" },
        { GameState.LevelName.JUNGLETEMPLE, "Jungle Temple" }, { GameState.LevelName.WATERFALL, "Waterfall" },
        { GameState.LevelName.WINDMILL, "Windmill" }, { GameState.LevelName.CRUMBLINGBRIDGE, "Crumbling Bridge" },
        { GameState.LevelName.VOLCANO, "Volcano" }, { GameState.LevelName.PIER, "Pier" },
        { GameState.LevelName.RAFT, "Raft" }, { GameState.LevelName.METRO, "Metro" },
        { GameState.LevelName.METALPLANT, "Metal Plant" }, { GameState.LevelName.NUCLEARPLANT, "Nuclear Plant" },
        { GameState.LevelName.WATERTOWER, "Water Tower" }, { GameState.LevelName.SPACESTATION, "Space Station" },
    };

    // The doors of this scene in hierarchy order, gathered once the scene has started, so doors
    // added while it loaded are among them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        portals = gameObject.scene.GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<LevelPortal>(true)).ToArray();
        HostIsLoaded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalizedLevelName(GameState.LevelName level)
    {
        return names.TryGetValue(level, out var n) ? n : level.ToString();
    }

    // The party walked through a door: its portal lights up and counts down, the others dim,
    // and the next level is set for everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchLevel(LevelPortal lp)
    {
        if (lp == null) return;
        if (levelChosen)
        {
            Debug.Log("[Game] LaunchLevel " + lp.name + " ignored: a level is already chosen");
            return;
        }
        levelChosen = true;
        if (CountDownStart != null) CountDownStart.Visible = true;
        lp.CallRpcStartCountDown();
        lp.CallRpcHighLightPortal();
        foreach (var other in portals ?? new LevelPortal[0])
            if (other != null && other != lp) other.CallRpcLowlightPortal();
        lp.CallRpcExitCountDown();
        CallRpcSetNextLevel(new PlayedSnapshotInfo { nextLevel = lp.TargetLevel });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcSetNextLevel(PlayedSnapshotInfo nextLevelInfo)
    {
        GameState.instance.currentSnapshotInfo = nextLevelInfo;
        string scene = GameState.SceneOf(nextLevelInfo.nextLevel);
        Debug.Log("[Game] Next level " + nextLevelInfo.nextLevel + " (scene " + scene + ")");
        SceneManager.LoadScene(scene);
    }
}

public class LevelPortal : NetworkBehaviour
{
    public GameState.LevelName TargetLevel;
    public GameState.PortalID PortalID;
    public bool neverNew;
    public GameObject NewSign;

    // The networked calls only say that they ran: nothing here draws a highlight or a clock.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcStartCountDown() { Say("RpcStartCountDown"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcExitCountDown() { Say("RpcExitCountDown"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcHighLightPortal() { Say("RpcHighLightPortal"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcNeutralLightPortal() { Say("RpcNeutralLightPortal"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallRpcLowlightPortal() { Say("RpcLowlightPortal"); }

    void Say(string rpc) { Debug.Log("[Game] " + name + ": " + rpc); }
}

// A door to a user-made level; the Treehouse built here has none, but the plug-in tells them apart.
public class CustomLevelPortal : LevelPortal { }

// Marks a door label driven by the level tablet; a plain label has none.
public class TabletTextLabel : MonoBehaviour { }

// Writes the door's level name into the label's Text when the scene starts.
public class Localize : MonoBehaviour
{
    void Start()
    {
        var text = GetComponent<UnityEngine.UI.Text>();
        var portal = GetComponentInParent<LevelPortal>();
        if (text != null && portal != null)
            text.text = LevelSelectController.GetLocalizedLevelName(portal.TargetLevel);
    }
}
