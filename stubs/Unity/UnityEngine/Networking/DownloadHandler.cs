// Stand-in for UnityEngine.Networking.DownloadHandler: what a web request received.
namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        public byte[] data { get; protected set; }
        public string text => data != null ? System.Text.Encoding.UTF8.GetString(data) : "";
        internal virtual void Receive(byte[] bytes, string url) => data = bytes;
    }
}
