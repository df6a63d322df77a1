// Stand-in for the game's own classes, which can't be had here: its event bus. Game code sends
// events (a phase starting, the pause menu, the scoreboard) and listeners registered for an
// event's type receive it.
using System;
using System.Collections.Generic;

namespace GameEvent
{
    public abstract class GameEvent { }

    // Sent by GameControl whenever a phase starts.
    public class StartPhaseEvent : GameEvent
    {
        public GameControl.GamePhase Phase;
        public StartPhaseEvent(GameControl.GamePhase phase) { Phase = phase; }
    }

    public class PauseEvent : GameEvent
    {
        public bool Paused;
        public PauseEvent(bool paused) { Paused = paused; }
    }

    public class ScoreboardEvent : GameEvent
    {
        public bool Showing;
        public ScoreboardEvent(bool showing) { Showing = showing; }
    }
}

public interface IGameEventListener
{
    void handleEvent(GameEvent.GameEvent e);
}

public static class GameEventManager
{
    static readonly Dictionary<Type, List<IGameEventListener>> listeners = new Dictionary<Type, List<IGameEventListener>>();

    // A listener is kept once per event type, however often it registers.
    public static void ChangeListener<T>(IGameEventListener listener, bool add = true) where T : GameEvent.GameEvent
    {
        if (listener == null) return;
        if (!listeners.TryGetValue(typeof(T), out var list)) listeners[typeof(T)] = list = new List<IGameEventListener>();
        if (add) { if (!list.Contains(listener)) list.Add(listener); }
        else list.Remove(listener);
    }

    // Delivered to a copy of the list, since a listener may unregister (or register another)
    // while handling the event.
    public static void SendEvent(GameEvent.GameEvent e)
    {
        if (e == null || !listeners.TryGetValue(e.GetType(), out var list)) return;
        foreach (var l in list.ToArray())
        {
            // A destroyed component still in the list is passed over, as it can't handle anything.
            if (l is UnityEngine.Object o && o == null) continue;
            l.handleEvent(e);
        }
    }

    // Boot starts the bus afresh (tests boot more than once in one process).
    internal static void Reset() { listeners.Clear(); }
}
