// Stand-in for Unity Netcode (Unity.Netcode): whether this machine is the server and whether it owns
// an object, both set by the host's part.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; set; }

        private void Awake() => Singleton = this;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }
}
