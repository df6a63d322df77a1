using UnityEngine;

namespace EvenMoreMaps
{
    // Wwise event sounds of custom maps.
    public static class FxSound
    {
        // Sets the emitter's output bus volume towards every default listener.
        public static void SetVolume(GameObject emitter, float volume)
        {
            var id = AkSoundEngine.GetAkGameObjectID(emitter);
            foreach (var listener in AkAudioListener.DefaultListeners.GetListenerIds())
                AkSoundEngine.SetGameObjectOutputBusVolume(id, listener, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// True only when focus is lost, the settings suspend audio on focus loss, and the platform
        /// does not render while unfocused.
        /// </summary>
        static bool Suspended => !Application.isFocused && AkWwiseInitializationSettings.Instance.SuspendAudioDuringFocusLoss
                                 && !AkWwiseInitializationSettings.ActivePlatformSettings.RenderDuringFocusLoss;

        // Returns the playing id, or 0 on refusal. Skipped while audio is suspended unless always is set.
        public static uint Post(string sound, GameObject emitter, bool always = false)
        {
            if (string.IsNullOrEmpty(sound)) return 0;
            if (!always && Suspended) return 0;
            var id = AkSoundEngine.PostEvent(sound, emitter);
            // Each name is added to logged only once, so it gets at most one message, a refusal or
            // a dev-mode success, whichever happens first.
            if (id == 0 && logged.Add(sound))
                Plugin.Log.LogWarning($"Sound '{sound}': Wwise refused it (from {emitter.name})");
            else if (id != 0 && Plugin.DevMode.Value && logged.Add(sound))
                // once per sound name, in dev mode
                Plugin.Log.LogInfo($"Sound '{sound}' playing (from {emitter.name})");
            return id;
        }

        static readonly System.Collections.Generic.HashSet<string> logged = new System.Collections.Generic.HashSet<string>();
    }
}
