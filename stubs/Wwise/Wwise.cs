// Stand-in for the Wwise sound engine and its Unity integration (Ak*), which can't be had here.
// Audio is not rebuilt: a post gets a fresh playing id and prints one line, and what was posted,
// stopped, set as state or given a volume is kept in public static state a host or test can read.
// No end-of-event callback is ever called, so a looping sound that re-posts itself on its end
// event is posted once.
using System;
using System.Collections.Generic;
using UnityEngine;

/// One PostEvent that was accepted.
public sealed class AkPost
{
    public string EventName;
    public string ObjectName;
    public ulong GameObjectId;
    public uint PlayingId;
    /// Null while playing; else what stopped it ("StopAll" or "StopPlayingID").
    public string StoppedBy;

    public bool Playing { get { return StoppedBy == null; } }

    public override string ToString()
    {
        return EventName + " on " + ObjectName + " -> id " + PlayingId + (StoppedBy == null ? "" : " (stopped by " + StoppedBy + ")");
    }
}

public static class AkSoundEngine
{
    /// Every accepted post in order (refused ones are not listed).
    public static readonly List<AkPost> Posts = new List<AkPost>();
    /// The current state of each state group.
    public static readonly Dictionary<string, string> States = new Dictionary<string, string>();
    /// Output bus volume per emitter id (GetAkGameObjectID), as last set towards any listener.
    public static readonly Dictionary<ulong, float> Volumes = new Dictionary<ulong, float>();

    /// Wwise's "no game object".
    public const ulong InvalidGameObjectId = ulong.MaxValue;

    static uint nextPlayingId = 1;

    /// Forgets everything (tests); playing ids start at 1 again.
    public static void Reset()
    {
        Posts.Clear();
        States.Clear();
        Volumes.Clear();
        nextPlayingId = 1;
    }

    /// The emitter's volume (1 when never set).
    public static float VolumeOf(GameObject go)
    {
        float v;
        return Volumes.TryGetValue(GetAkGameObjectID(go), out v) ? v : 1f;
    }

    /// Posts still playing on the object (all of them for null).
    public static List<AkPost> PlayingOn(GameObject go)
    {
        var id = ReferenceEquals(go, null) ? (ulong?)null : GetAkGameObjectID(go);
        return Posts.FindAll(p => p.Playing && (id == null || p.GameObjectId == id.Value));
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        return Post(in_pszEventName, in_gameObjectID);
    }

    /// The callback is kept by nobody: no end-of-event (or any) callback is ever raised.
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags,
        AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        return Post(in_pszEventName, in_gameObjectID);
    }

    static uint Post(string eventName, GameObject go)
    {
        // ReferenceEquals rather than ==: a stop event posted from OnDestroy comes from an object
        // that is already being destroyed, and real Wwise still takes it.
        var objectName = ReferenceEquals(go, null) ? "<null>" : go.name;
        if (string.IsNullOrEmpty(eventName) || ReferenceEquals(go, null))
        {
            Say("PostEvent " + (string.IsNullOrEmpty(eventName) ? "<empty>" : eventName) + " on " + objectName + " -> refused");
            return 0;
        }
        var post = new AkPost { EventName = eventName, ObjectName = objectName, GameObjectId = GetAkGameObjectID(go), PlayingId = nextPlayingId++ };
        Posts.Add(post);
        Say("PostEvent " + eventName + " on " + objectName + " -> id " + post.PlayingId);
        return post.PlayingId;
    }

    public static void StopAll(GameObject in_gameObjectID)
    {
        if (ReferenceEquals(in_gameObjectID, null)) return;
        var stopped = 0;
        foreach (var p in PlayingOn(in_gameObjectID)) { p.StoppedBy = "StopAll"; stopped++; }
        Say("StopAll on " + in_gameObjectID.name + " (" + stopped + " playing)");
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve)
    {
        var p = Posts.Find(x => x.PlayingId == in_playingID);
        if (p != null && p.Playing) p.StoppedBy = "StopPlayingID";
        Say("StopPlayingID " + in_playingID + " (fade " + in_uTransitionDuration + " ms, " + in_eFadeCurve + ")"
            + (p == null ? " - unknown id" : ""));
    }

    public static void SetState(string in_pszStateGroup, string in_pszState)
    {
        States[in_pszStateGroup] = in_pszState;
        Say("SetState " + in_pszStateGroup + " = " + in_pszState);
    }

    /// Wwise names a Unity object by its instance id.
    public static ulong GetAkGameObjectID(GameObject gameObject)
    {
        return ReferenceEquals(gameObject, null) ? InvalidGameObjectId : unchecked((ulong)(long)gameObject.GetInstanceID());
    }

    public static void SetGameObjectOutputBusVolume(ulong in_emitterID, ulong in_listenerID, float in_fControlValue)
    {
        Volumes[in_emitterID] = in_fControlValue;
    }

    static void Say(string line)
    {
        Console.Out.WriteLine("[Wwise] " + line);
    }
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

[Flags]
public enum AkCallbackType : uint
{
    AK_EndOfEvent = 0x1,
}

/// What a callback would be told; never made here, as no callback is raised.
public class AkCallbackInfo
{
}

public enum AkCurveInterpolation
{
    AkCurveInterpolation_Linear = 4,
}

/// The component that makes a GameObject a Wwise emitter; posting needs nothing from it here.
public class AkGameObj : MonoBehaviour
{
}

/// The listener; there is one default listener, with no object of its own.
public class AkAudioListener : MonoBehaviour
{
    public const ulong DefaultListenerId = ulong.MaxValue - 1;

    public static readonly DefaultAudioListeners DefaultListeners = new DefaultAudioListeners();

    public sealed class DefaultAudioListeners
    {
        readonly List<ulong> ids = new List<ulong> { DefaultListenerId };

        public IList<ulong> GetListenerIds() { return ids.AsReadOnly(); }
    }
}

/// The integration's settings: only the two the plug-in reads to know whether audio is suspended
/// while the game window has no focus.
public class AkWwiseInitializationSettings
{
    public static AkWwiseInitializationSettings Instance { get; } = new AkWwiseInitializationSettings();
    public static PlatformSettings ActivePlatformSettings { get; } = new PlatformSettings();

    public bool SuspendAudioDuringFocusLoss = true;

    public class PlatformSettings
    {
        public bool RenderDuringFocusLoss;
    }
}
