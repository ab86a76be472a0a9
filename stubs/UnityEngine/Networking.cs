// Stand-in for UnityEngine.Networking (UNET): the identity flags the plug-in reads, and whether
// this process runs the server. There is no transport.
namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    // Each identity, copies included, gets its own net id.
    public sealed class NetworkIdentity : Behaviour
    {
        private static uint lastNetId;

        public NetworkIdentity()
        {
            ResetLife();
        }

        public bool hasAuthority { get; set; }
        public bool localPlayerAuthority { get; set; }
        public NetworkInstanceId netId { get; private set; }

        internal override void ResetLife() => netId = new NetworkInstanceId(++lastNetId);
    }

    public sealed class NetworkClient
    {
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
