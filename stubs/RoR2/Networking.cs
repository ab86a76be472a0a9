// Stand-in for RoR2's network manager (RoR2.Networking.NetworkManagerSystem): the client's filtered
// round-trip time in seconds, which the host sets, and whether this process hosts.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public sealed class NetworkManagerSystem : MonoBehaviour
    {
        public static NetworkManagerSystem singleton { get; private set; }

        public double filteredClientRttFrame { get; set; }

        public bool IsHost() => NetworkServer.active;

        private void Awake() => singleton = this;
    }
}
