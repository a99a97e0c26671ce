// Stands in for the engine's UnityWebRequest: HttpClient underneath; with STUB_SERVER set every request goes to that server, Host kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly string Stub = Environment.GetEnvironmentVariable("STUB_SERVER");
        static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = string.IsNullOrEmpty(Stub),   // a redirect must not leave the stand-in server
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        Task _task;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; }
        public string method { get; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public float uploadProgress { get; private set; }
        /// <summary>
        /// Internal in this stub; Unity exposes isDone publicly on the request.
        /// </summary>
        internal bool isDone => _task != null && _task.IsCompleted;

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" },
            downloadHandler = new DownloadHandlerBuffer()
        };

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (var s in multipartFormSections)
            {
                var part = new ByteArrayContent(s.sectionData);
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(s.contentType);
                if (s.fileName == null) form.Add(part, s.sectionName); else form.Add(part, s.sectionName, s.fileName);
            }
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(form.ReadAsByteArrayAsync().Result) { contentType = form.Headers.ContentType.ToString() },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// A second call starts another run over the same request state; Unity refuses to send a
        /// request twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.InProgress;
            _task = Run();
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Run()
        {
            byte[] body = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    body = File.ReadAllBytes(uri.LocalPath);
                    responseCode = 200;
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), Route(uri));
                    if (!string.IsNullOrEmpty(Stub)) msg.Headers.Host = uri.Authority;
                    foreach (var h in _headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        if (uploadHandler.contentType != null) msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                    }
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
                    if (timeout > 0) cts.CancelAfter(timeout * 1000);
                    using var res = await Http.SendAsync(msg, cts.Token).ConfigureAwait(false);
                    // Progress stays 0 until response headers arrive and then jumps to 1; Unity
                    // reports intermediate upload progress.
                    uploadProgress = 1f;
                    responseCode = (int)res.StatusCode;
                    body = await res.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                    if (responseCode >= 400) { error = "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase; result = Result.ProtocolError; }
                }
            }
            catch (OperationCanceledException) { error = _abort.IsCancellationRequested ? "Request aborted" : "Request timeout"; result = Result.ConnectionError; }
            catch (Exception) { error = "Cannot connect to destination host"; result = Result.ConnectionError; }
            downloadHandler?.Receive(body);
            if (result == Result.InProgress) result = Result.Success;
        }

        // With STUB_SERVER every request goes to that server; path and query stay as written.
        static Uri Route(Uri uri)
        {
            if (string.IsNullOrEmpty(Stub)) return uri;
            var s = new Uri(Stub);
            return new UriBuilder(uri) { Scheme = s.Scheme, Host = s.Host, Port = s.Port }.Uri;
        }

        public void Dispose() => _abort.Cancel();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }
}
