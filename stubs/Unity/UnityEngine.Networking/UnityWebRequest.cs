// Stands in for Unity (UnityEngine.Networking: UnityWebRequest over System.Net.Http).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// An HTTP request. SendWebRequest runs it on a worker thread through HttpClient; what the
    /// game sees (handler calls, completion, the completed event) happens on the main thread when
    /// the player loop pumps requests (WebRequestPump), so a coroutine can wait on the operation.
    /// A status of 400 or more is a ProtocolError whose body is still delivered to the handler.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>How a request ended.</summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentQueue<Action> mainThreadWork = new ConcurrentQueue<Action>();
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource cancel;
        long queuedBytes;
        long contentLength = -1;
        long received;
        long status;
        bool finished;
        bool aborted;

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url) : this(url, "GET")
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>A GET whose body is kept in a DownloadHandlerBuffer.</summary>
        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        }

        /// <summary>A POST of <paramref name="postData"/> as UTF-8 with the given Content-Type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? string.Empty)) { contentType = contentType };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), upload);
        }

        public string url { get; set; }

        public string method { get; set; } = "GET";

        /// <summary>Seconds before the request fails with "Request timeout"; 0 waits forever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>Whether Dispose also disposes the download handler (default true).</summary>
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        /// <summary>Whether Dispose also disposes the upload handler (default true).</summary>
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        /// <summary>The HTTP status, 0 until the response headers arrived.</summary>
        public long responseCode => Interlocked.Read(ref status);

        /// <summary>InProgress until done.</summary>
        public Result result { get; private set; } = Result.InProgress;

        /// <summary>Null on success; "HTTP/1.1 404 Not Found" for a protocol error; otherwise what went wrong.</summary>
        public string error { get; private set; }

        /// <summary>True once finished, failed or aborted.</summary>
        public bool isDone => finished;

        /// <summary>Body bytes received so far (counted as they arrive).</summary>
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        /// <summary>0..1 of the body (0 while the length is unknown), 1 when done.</summary>
        public float downloadProgress
        {
            get
            {
                if (finished) return 1f;
                long length = Interlocked.Read(ref contentLength);
                return length > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / length) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            requestHeaders[name] = value;
        }

        /// <summary>A response header (case does not matter), or null.</summary>
        public string GetResponseHeader(string name)
        {
            lock (responseHeaders)
            {
                return responseHeaders.TryGetValue(name, out string value) ? value : null;
            }
        }

        /// <summary>Starts the request (once) and returns its operation.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            WebRequestPump.Add(this);
            CancellationToken token = cancel.Token;
            Task.Run(() => Run(token));
            return operation;
        }

        /// <summary>Stops the request now: done, ConnectionError "Request aborted".</summary>
        public void Abort()
        {
            if (finished || operation == null) return;
            aborted = true;
            try { cancel?.Cancel(); } catch (ObjectDisposedException) { }
            Finish(Result.ConnectionError, "Request aborted", true);
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        // ---- Worker thread ----

        async Task Run(CancellationToken token)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (KeyValuePair<string, string> header in requestHeaders)
                {
                    if (message.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                    if (message.Content == null) message.Content = new ByteArrayContent(Array.Empty<byte>());
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                lock (responseHeaders)
                {
                    foreach (var header in response.Headers) responseHeaders[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers) responseHeaders[header.Key] = string.Join(", ", header.Value);
                }
                long? length = response.Content.Headers.ContentLength;
                if (length.HasValue)
                {
                    Interlocked.Exchange(ref contentLength, length.Value);
                    Post(() => downloadHandler?.DeliverContentLength((ulong)length.Value));
                }
                Interlocked.Exchange(ref status, (long)response.StatusCode);
                int chunkSize = downloadHandler?.ChunkSize ?? 64 * 1024;
                using (var body = await response.Content.ReadAsStreamAsync(token))
                {
                    while (true)
                    {
                        var chunk = new byte[chunkSize];
                        int read = await body.ReadAsync(chunk, 0, chunk.Length, token);
                        if (read <= 0) break;
                        Interlocked.Add(ref received, read);
                        Interlocked.Add(ref queuedBytes, read);
                        Post(() =>
                        {
                            Interlocked.Add(ref queuedBytes, -read);
                            if (downloadHandler != null && !downloadHandler.DeliverData(chunk, read))
                                Finish(Result.DataProcessingError, "Failed to receive data", true);
                        });
                        // Back-pressure: the worker waits while the main thread has much left to hand over.
                        while (Interlocked.Read(ref queuedBytes) > 4 * 1024 * 1024 && !finished)
                            await Task.Delay(5, token);
                    }
                }
                int code = (int)response.StatusCode;
                string reason = $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}";
                Post(() =>
                {
                    downloadHandler?.DeliverComplete();
                    if (code >= 400) Finish(Result.ProtocolError, reason, false);
                    else Finish(Result.Success, null, false);
                });
            }
            catch (Exception e)
            {
                if (aborted) return;
                string why = e is OperationCanceledException ? "Request timeout"
                    : e is HttpRequestException h && h.InnerException != null ? h.InnerException.Message
                    : e.Message;
                Post(() => Finish(Result.ConnectionError, why, true));
            }
        }

        void Post(Action work)
        {
            mainThreadWork.Enqueue(work);
        }

        // ---- Main thread ----

        /// <summary>Runs the handler calls queued by the worker; false once the request is finished.</summary>
        internal bool RunMainThreadWork()
        {
            while (!finished && mainThreadWork.TryDequeue(out Action work))
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(Result.DataProcessingError, e.Message, true);
                }
            }
            return !finished;
        }

        void Finish(Result how, string message, bool failed)
        {
            if (finished) return;
            finished = true;
            result = how;
            error = message;
            if (failed) downloadHandler?.OnAbort();
            mainThreadWork.Clear();
            try { cancel?.Dispose(); } catch (Exception) { }
            operation.Finish();
        }
    }

    /// <summary>The operation SendWebRequest returns; done when the request is.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        /// <summary>The request this operation belongs to.</summary>
        public UnityWebRequest webRequest { get; }
    }

    /// <summary>
    /// The requests in flight; Pump (called once a frame by the player loop, on the main thread)
    /// hands their received data to the handlers and finishes them.
    /// </summary>
    internal static class WebRequestPump
    {
        static readonly List<UnityWebRequest> active = new List<UnityWebRequest>();
        static bool hooked;

        /// <summary>Tracks a started request; the first one hooks Pump into the player loop's Initialization phase.</summary>
        internal static void Add(UnityWebRequest request)
        {
            if (!hooked)
            {
                hooked = true;
                EngineHost.AddPhaseCallback(EngineHost.Phase.Initialization, Pump);
                EngineHost.AddShutdownCallback(OnShutdown);
            }
            active.Add(request);
        }

        /// <summary>The engine is shutting down: requests in flight are aborted and the hook is gone.</summary>
        static void OnShutdown()
        {
            hooked = false;
            foreach (UnityWebRequest request in active.ToArray()) request.Abort();
            active.Clear();
        }

        internal static void Pump()
        {
            for (int i = 0; i < active.Count; i++)
            {
                if (!active[i].RunMainThreadWork())
                {
                    active.RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
