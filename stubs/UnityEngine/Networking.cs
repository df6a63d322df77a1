// Stand-in for the Unity engine's networking (UnityEngine.Networking), which can't be had here:
// there is no network. This machine is the host, so it is both server and client and has
// authority over every object; a scene object's id is kept only so it can be read and cleared.
namespace UnityEngine.Networking
{
    public struct NetworkSceneId
    {
        public NetworkSceneId(uint value) { Value = value; }

        public uint Value { get; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        // Private as in the engine: the plug-in clears it by reflection on copied doors. The
        // stand-in game numbers its scene objects through the internal setter.
        NetworkSceneId m_SceneId;

        public NetworkSceneId sceneId
        {
            get { return m_SceneId; }
            internal set { m_SceneId = value; }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => true;
        public bool hasAuthority => true;
    }
}
