// Stand-in for the engine (UnityEngine.Networking): web requests done for real with HttpClient (never following
// redirects by itself); file:// URIs read the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static HttpMessageHandler _real;

        /// <summary>Driver: the handler every request goes through (null = a real HttpClientHandler without auto redirects).</summary>
        public static HttpMessageHandler Handler { get; set; }

        readonly string _method, _uri;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        internal byte[] Data = new byte[0];

        UnityWebRequest(string method, string uri) { _method = method; _uri = uri; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest("GET", uri);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest("HEAD", uri);

        internal string Url => _uri;
        /// <summary>
        /// This stub ignores the limit and never follows a redirect itself (only a Handler set by
        /// the driver could), while Unity follows up to this many redirects.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public string GetResponseHeader(string name)
        {
            lock (_responseHeaders) return _responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            if (_real == null) _real = new HttpClientHandler { AllowAutoRedirect = false };
            HttpMessageHandler handler = Handler ?? _real;
            int seconds = timeout;
            return _op = new UnityWebRequestAsyncOperation(Task.Run(() => Run(handler, seconds)));
        }

        public void Dispose() => _abort.Cancel();

        async Task Run(HttpMessageHandler handler, int seconds)
        {
            try
            {
                var uri = new Uri(_uri);
                if (uri.IsFile)
                {
                    Data = _method == "HEAD" ? new byte[0] : File.ReadAllBytes(uri.LocalPath);
                    Finish(200, null);
                    return;
                }
                using (var client = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan })
                using (var msg = new HttpRequestMessage(new HttpMethod(_method), uri))
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token))
                {
                    foreach (var h in _headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (seconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(seconds));
                    using (var resp = await client.SendAsync(msg, cts.Token).ConfigureAwait(false))
                    {
                        lock (_responseHeaders)
                        {
                            foreach (var h in resp.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                            if (resp.Content != null)
                                foreach (var h in resp.Content.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                        }
                        if (resp.Content != null) Data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        int code = (int)resp.StatusCode;
                        Finish(code, code < 400 ? null : $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(_abort.IsCancellationRequested ? "Request aborted" : "Request timeout");
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
        }

        void Finish(int code, string err)
        {
            responseCode = code;
            error = err;
            result = code < 400 ? Result.Success : Result.ProtocolError;
        }

        void Fail(string err)
        {
            responseCode = 0;
            error = err;
            result = Result.ConnectionError;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }

        internal override bool isDone => _task.IsCompleted;

        internal override void Wait() => _task.Wait();
    }
}
