/*
 * Builds a MusicState component from the musicState settings, which sets the Wwise state in Start
 * and switches the group to its reset state in OnDestroy, when the Fx child it sits on is
 * destroyed.
 */
using UnityEngine;

namespace EvenMoreMaps
{
    // {"musicState":{"group":"MusicState","state":"Stage11_HeadPhones","reset":"None"}}
    // Sets a Wwise state while the level is up, and sets the group's reset state when it goes.
    public class MusicState : MonoBehaviour
    {
        public string group;
        public string state;
        public string reset;
        void Start() { Set(state); }
        void OnDestroy() { Set(reset); }
        /// <summary>
        /// Skips the call when the group or the chosen state is null or empty, so leaving out
        /// "reset" means nothing is set on destroy.
        /// </summary>
        void Set(string s) { if (!string.IsNullOrEmpty(group) && !string.IsNullOrEmpty(s)) AkSoundEngine.SetState(group, s); }
    }

    public sealed class MusicStateFeature : ObjectFeature
    {
        public override string Key { get { return "musicState"; } }
        protected override void Build(System.Collections.Generic.Dictionary<string, object> d, FeatureContext ctx)
        {
            MusicState m = StageFx.Child(ctx.Fx, "MusicState", Vector2.zero).AddComponent<MusicState>();
            m.group = MiniJson.S(d, "group");
            m.state = MiniJson.S(d, "state");
            m.reset = MiniJson.S(d, "reset");
            Plugin.Log.LogInfo("Music state " + m.group + " = " + m.state + " (back to " + m.reset + " after)");
        }
    }
}
