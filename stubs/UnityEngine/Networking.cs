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

    public sealed class NetworkIdentity : Behaviour
    {
        public bool hasAuthority { get; set; }
        public bool localPlayerAuthority { get; set; }
        public NetworkInstanceId netId { get; set; }
    }

    public sealed class NetworkClient
    {
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
