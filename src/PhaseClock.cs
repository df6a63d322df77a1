/*
 * Abstract base for map behaviors that track the game phase and how long it has lasted. Start
 * reads the current phase and pause state, then registers for phase-start, pause and scoreboard
 * events, and OnDestroy unregisters them. A phase-start event stores the new phase and zeroes
 * PhaseTime before calling OnPhase, so subclasses already see the reset clock there. Update adds
 * frame time only while neither pause flag is set, and both flags stay false in online games.
 */
using GameEvent;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreMaps
{
    // Behaviors on custom maps listen for phases and keep the time spent in the current one.
    public abstract class PhaseClock : MonoBehaviour, IGameEventListener
    {
        protected GameControl.GamePhase Phase;
        protected float PhaseTime;

        bool gamePaused, scoreboard;  // offline pause and the tab scoreboard freeze dramatic time
        protected bool Playing => Phase == GameControl.GamePhase.Playing || Phase == GameControl.GamePhase.SuddenDeath;
        protected bool Paused => gamePaused || scoreboard;

        static bool Online => LobbyManager.instance != null && LobbyManager.instance.IsInOnlineGame;

        /// <summary>
        /// Subclasses that override Start or OnDestroy must call the base method, or the three
        /// listeners are never added or never removed.
        /// </summary>
        protected virtual void Start()
        {
            // With no lobby or game controller, Phase keeps the enum's default value until the
            // first phase-start event arrives.
            var game = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
            if (game != null) Phase = game.Phase;
            gamePaused = GameState.instance != null && GameState.instance.Paused && !Online;
            GameEventManager.ChangeListener<StartPhaseEvent>(this, true);
            GameEventManager.ChangeListener<PauseEvent>(this, true);
            GameEventManager.ChangeListener<ScoreboardEvent>(this, true);
        }

        protected virtual void OnDestroy()
        {
            GameEventManager.ChangeListener<StartPhaseEvent>(this, false);
            GameEventManager.ChangeListener<PauseEvent>(this, false);
            GameEventManager.ChangeListener<ScoreboardEvent>(this, false);
        }

        public void handleEvent(GameEvent.GameEvent e)
        {
            // Each branch returns at once, so only phase-start events reach the phase change and
            // the clock reset below.
            if (e is PauseEvent pause) { gamePaused = pause.Paused && !Online; return; }
            if (e is ScoreboardEvent sb) { scoreboard = sb.Showing && !Online; return; }
            if (!(e is StartPhaseEvent phase)) return;
            var previous = Phase;
            Phase = phase.Phase;
            PhaseTime = 0;
            OnPhase(previous, phase.Phase);
        }

        protected virtual void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to) { }

        protected virtual void Update()
        {
            if (!Paused) PhaseTime += Time.deltaTime;
        }
    }
}
