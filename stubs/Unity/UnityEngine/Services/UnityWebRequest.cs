// Stand-in for Unity's UnityEngine.Networking: real HTTP via HttpClient, hosts mapped by UNITY_STANDIN_HOSTS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, whose upload and download handlers release
        /// their native buffers when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data ?? Array.Empty<byte>(); }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public string text => Encoding.UTF8.GetString(received ?? Array.Empty<byte>());
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        /// <summary>The fields url-encoded (application/x-www-form-urlencoded).</summary>
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => UnityWebRequest.EscapeURL(f.Key) + "=" + UnityWebRequest.EscapeURL(f.Value))));
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";

        static readonly HttpClient client = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data));
            r.uploadHandler.contentType = "application/x-www-form-urlencoded";
            return r;
        }

        /// <summary>Form encoding: spaces become '+', reserved characters %XX.</summary>
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Starts the HTTP request; the operation finishes on the first frame after the reply arrived.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call here returns the operation already started, unlike Unity, which throws
            // when a request that was already sent is sent again.
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            var task = Send();
            StandIn.Services.Pending(operation, () => task.IsCompleted);
            return operation;
        }
        public void Dispose() { cancel.Cancel(); uploadHandler?.Dispose(); downloadHandler?.Dispose(); }

        /// <summary>The address with its host replaced by the base URL that UNITY_STANDIN_HOSTS maps it to, if any
        /// (e.g. "id.twitch.tv=http://127.0.0.1:5055;api.twitch.tv=http://127.0.0.1:5055").</summary>
        internal static Uri Route(string url)
        {
            var uri = new Uri(url);
            string map = Environment.GetEnvironmentVariable("UNITY_STANDIN_HOSTS") ?? "";
            foreach (var entry in map.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && string.Equals(entry[..eq].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return new Uri(entry[(eq + 1)..].Trim().TrimEnd('/') + uri.PathAndQuery);
            }
            return uri;
        }

        async Task Send()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), Route(url));
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.payload ?? Array.Empty<byte>());
                    if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in headers)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                    {
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                if (timeout > 0) timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var response = await client.SendAsync(message, timeoutSource.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(timeoutSource.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)));
                if (downloadHandler != null) { downloadHandler.received = body; downloadHandler.isDone = true; }
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else result = Result.Success;
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is UriFormatException || e is InvalidOperationException)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? (cancel.IsCancellationRequested ? "Request aborted" : "Request timeout") : e.Message;
            }
        }
    }
}
