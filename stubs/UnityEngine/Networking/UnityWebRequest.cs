// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Real HTTP through one shared HttpClient, sent off the main thread; the caller polls isDone.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly string _url, _method;
        private volatile bool _isDone;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }
        public bool isDone => _isDone;
        /// <summary>0 until a reply arrives.</summary>
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var message = new HttpRequestMessage(new HttpMethod(_method), _url);
            if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var h in _headers)
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(() => SendAsync(message));
            return new UnityWebRequestAsyncOperation();
        }

        private async Task SendAsync(HttpRequestMessage message)
        {
            try
            {
                using (var response = await _http.SendAsync(message, _cancel.Token))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(_cancel.Token);
                    if (downloadHandler != null) downloadHandler.data = body;
                    responseCode = (long)response.StatusCode;
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
            }
            catch (Exception)
            {
                // No reply: refused, unreachable, name not found, or the timeout passed.
                responseCode = 0;
                result = Result.ConnectionError;
            }
            finally
            {
                message.Dispose();
                _isDone = true;
            }
        }

        /// <summary>Space becomes '+', other reserved and non-ASCII characters %XX over UTF-8.</summary>
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void Dispose() => _cancel.Cancel();
    }

    /// <summary>
    /// The body is empty here. Unity's operation reports isDone and progress and raises a completed
    /// event, so callers of this stub can only poll the request's own isDone.
    /// </summary>
    public class UnityWebRequestAsyncOperation
    {
    }

    public class DownloadHandler
    {
        internal byte[] data { get; set; }

        /// <summary>The body as UTF-8 text.</summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal byte[] data { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
