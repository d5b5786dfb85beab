// Stand-in for the game engine's UnityWebRequest, over HttpClient. When the setting
// WEB_REQUEST_ROOT is set, a request for https://HOST/PATH goes to $WEB_REQUEST_ROOT/HOST/PATH (a
// server on this machine); unset, the real address is asked.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : System.Text.Encoding.UTF8.GetString(m_Data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task m_Task;
        public override bool isDone => m_Task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request times out after 30 seconds in this stub; Unity's UnityWebRequest has no
        /// timeout unless timeout is set.
        /// </summary>
        static readonly HttpClient s_Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        UnityWebRequest(string url) => this.url = url;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        static string Redirect(string uri)
        {
            var root = Environment.GetEnvironmentVariable("WEB_REQUEST_ROOT");
            if (string.IsNullOrEmpty(root))
                return uri;
            var address = new Uri(uri);
            return root.TrimEnd('/') + "/" + address.Host + address.PathAndQuery;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { m_Task = Task.Run(Send) };
        }

        async Task Send()
        {
            try
            {
                using var response = await s_Client.GetAsync(Redirect(url));
                downloadHandler.m_Data = await response.Content.ReadAsByteArrayAsync();
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
            }
            catch (Exception e)
            {
                error = e.InnerException?.Message ?? e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
