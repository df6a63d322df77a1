// Stand-in for the game's own classes, which can't be had here: a level and what runs a round in
// it (the game control and its phases, the camera, the build cursor, the party box, the light
// gradient).
using System.Collections.Generic;
using System.Linq;
using Controller;
using GameEvent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Controller
{
    // The camera that follows the round, kept inside its bounds.
    public class ZoomCamera : MonoBehaviour
    {
        internal Bounds bounds;
        internal float topBuffer, bottomBuffer, leftBuffer, rightBuffer;
        internal int shakes;

        public void SetBounds(Bounds b) { bounds = b; }

        public void SetUnitBuffer(Level level)
        {
            if (level == null) return;
            topBuffer = level.LevelUnitTopBuffer;
            bottomBuffer = level.LevelUnitBottomBuffer;
            leftBuffer = level.LevelUnitLeftBuffer;
            rightBuffer = level.LevelUnitRightBuffer;
        }

        // Nothing is drawn, so a shake is only counted.
        public void shakeCamera() { shakes++; }
    }
}

public class Level : MonoBehaviour
{
    public Transform StartPoint, StartPoint2;
    public Transform[] SpectatorStart = new Transform[0];
    public Transform[] SpectatorGoal = new Transform[0];
    public Transform Goal;
    public Collider2D CameraBounds, CursorBounds, ThumbnailBounds;
    // Below this height a character dies.
    public float MinimumCharacterPosition;
    public float TotalArea;
    public float LevelUnitTopBuffer, LevelUnitBottomBuffer, LevelUnitLeftBuffer, LevelUnitRightBuffer;
    public float ExtraCursorBounds;
    public Transform CursorSpawnPoint;
    public Transform[] UnlockSpawnLocations = new Transform[0];

    public Bounds GetCameraBounds()
    {
        return CameraBounds != null ? CameraBounds.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}

public class GameControl : NetworkBehaviour
{
    // One phase may go by several names in the game's code.
    public enum GamePhase
    {
        INTRO = 0,
        PLACE = 1, Place_Blocks = PLACE,
        Playing = 2, Play = Playing, Running = Playing, SIM = Playing,
        SuddenDeath = 3, Sudden_Death = SuddenDeath,
        End = 4, RoundEnd = End,
    }

    public GamePhase Phase { get; private set; }
    public ZoomCamera MainCamera;
    public Queue<GamePlayer> CurrentPlayerQueue = new Queue<GamePlayer>();

    protected virtual void Awake()
    {
        if (LobbyManager.instance != null) LobbyManager.instance.CurrentGameController = this;
    }

    // The level has loaded: the camera and cursor take its bounds, the party stands at the
    // start, the level's music and ambience play, and the round opens with its intro.
    protected virtual void Start()
    {
        Level level = FindObjectsOfType<Level>().FirstOrDefault(l => l.gameObject.scene == gameObject.scene);
        if (level != null)
        {
            if (MainCamera != null)
            {
                MainCamera.SetBounds(level.GetCameraBounds());
                MainCamera.SetUnitBuffer(level);
            }
            if (level.CursorBounds != null)
                foreach (Cursor c in FindObjectsOfType<Cursor>()) c.SetBounds(level.CursorBounds.bounds);
            int i = 0;
            foreach (GamePlayer p in CurrentPlayerQueue)
            {
                if (p == null || p.CharacterInstance == null) continue;
                Transform spot = i >= 1 && level.StartPoint2 != null ? level.StartPoint2 : level.StartPoint;
                // Players past the second stand in a row behind the second start point.
                Vector3 at = spot.position + new Vector3(i > 1 ? (i - 1) * 0.8f : 0f, 0f, 0f);
                p.CharacterInstance.PositionCharacter(at);
                i++;
            }
        }
        if (GameState.TryLevelOfScene(gameObject.scene.name, out var name))
        {
            AkSoundEngine.PostEvent(GameState.GetLevelMusString(name), gameObject);
            AkSoundEngine.PostEvent(GameState.GetLevelAmbienceString(name), gameObject);
            Debug.Log("[Game] Level: " + LevelSelectController.GetLocalizedLevelName(name));
        }
        StartPhase(GamePhase.INTRO);
    }

    protected virtual void OnDestroy()
    {
        if (LobbyManager.instance != null && LobbyManager.instance.CurrentGameController == this)
            LobbyManager.instance.CurrentGameController = null;
    }

    // A phase starts: kept here and told to every listener.
    internal virtual void StartPhase(GamePhase phase)
    {
        Phase = phase;
        Debug.Log("[Game] Phase " + NameOf(phase));
        GameEventManager.SendEvent(new StartPhaseEvent(phase));
    }

    // The name the game's logs use for a phase, whichever alias it was started by.
    internal static string NameOf(GamePhase phase)
    {
        switch (phase)
        {
            case GamePhase.INTRO: return "INTRO";
            case GamePhase.PLACE: return "PLACE";
            case GamePhase.Playing: return "Playing";
            case GamePhase.SuddenDeath: return "SuddenDeath";
            case GamePhase.End: return "End";
            default: return ((int)phase).ToString();
        }
    }

    // The host fades every client out to another scene.
    public void CallRpcStartFadingOut(bool withoutIntro, string scene)
    {
        Debug.Log("[Game] RpcStartFadingOut -> " + scene);
        SceneManager.LoadScene(scene);
    }
}

public class VersusControl : GameControl
{
    // A versus round's run starts with its play phase.
    public bool runStarted;

    internal override void StartPhase(GamePhase phase)
    {
        runStarted = phase == GamePhase.Playing || phase == GamePhase.SuddenDeath;
        base.StartPhase(phase);
    }
}

// The build-mode cursor, kept inside the level's cursor bounds.
public class Cursor : MonoBehaviour
{
    internal Bounds bounds;

    public void SetBounds(Bounds b) { bounds = b; }
}

public class PiecePlacementCursor : MonoBehaviour { }

// The box the pieces to choose from come in.
public class PartyBox : MonoBehaviour { }

// The level's light gradient: a tint running from the top marker to the bottom one.
public class LightGradientControl : MonoBehaviour
{
    public Color lightGradientTint = Color.white;
    public Transform GradientTop, GradientBottom;

    // What the materials were last given; nothing is drawn.
    internal Color appliedTint;
    internal float appliedTop, appliedBottom;

    public void SetAllmaterials()
    {
        appliedTint = lightGradientTint;
        if (GradientTop != null) appliedTop = GradientTop.position.y;
        if (GradientBottom != null) appliedBottom = GradientBottom.position.y;
    }
}
