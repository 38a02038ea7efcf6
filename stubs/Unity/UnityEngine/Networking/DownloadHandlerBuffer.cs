// Stand-in for UnityEngine.Networking.DownloadHandlerBuffer: received bytes kept in memory.
namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
