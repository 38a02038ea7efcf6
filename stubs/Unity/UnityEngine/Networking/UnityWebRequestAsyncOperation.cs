// Stand-in for UnityEngine.Networking.UnityWebRequestAsyncOperation: a sent web request to wait for.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal System.Threading.Tasks.Task task;
        public UnityWebRequest webRequest { get; internal set; }
        internal override void Poll() { if (task != null && task.IsCompleted) Complete(); }
    }
}
