// Stand-in for UnityEngine.Networking.UnityWebRequest: a web request handed on to HttpClient (file: addresses are read from disk); yield its SendWebRequest to wait for it.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient s_Client = new HttpClient();

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        /// <summary>
        /// Every request here starts with a buffer handler; in Unity the (url, method) constructor
        /// leaves downloadHandler null, and only helpers such as Get attach one.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public Result result { get; internal set; } = Result.InProgress;
        public string error { get; internal set; }
        public long responseCode { get; internal set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.task = Task.Run(Fetch);
            return op;
        }

        async Task Fetch()
        {
            try
            {
                var uri = new Uri(url);
                byte[] bytes;
                if (uri.IsFile)
                {
                    if (!File.Exists(uri.LocalPath)) { error = "Cannot connect to destination host"; result = Result.ConnectionError; return; }
                    bytes = await File.ReadAllBytesAsync(uri.LocalPath);
                    responseCode = 200;
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), uri);
                    using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                    using HttpResponseMessage response = await s_Client.SendAsync(msg, cts.Token);
                    responseCode = (long)response.StatusCode;
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) { error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; downloadHandler.Receive(bytes, url); result = Result.ProtocolError; return; }
                }
                downloadHandler.Receive(bytes, url);
                result = Result.Success;
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is UriFormatException || e is IOException)
            {
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// This does nothing here; in Unity, Dispose frees the native request and, by default, also
        /// disposes its download and upload handlers.
        /// </summary>
        public void Dispose() { }
    }
}
