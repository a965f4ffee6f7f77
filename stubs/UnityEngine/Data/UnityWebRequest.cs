// Stand-in for Unity's UnityWebRequest: an HTTP exchange over HttpClient on the thread pool, completed on the main thread.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(30)
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly object gate = new object();
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource cancel;
        bool sent, finished, disposed;
        int timeoutSeconds;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>
        /// These are internal in this stub, while Unity exposes url, method, error and isDone
        /// publicly.
        /// </summary>
        internal string url { get; }
        internal string method { get; }
        internal string error { get; private set; }
        internal bool isDone => finished;

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        // Seconds; 0 means no limit.
        public int timeout
        {
            get => timeoutSeconds;
            set => timeoutSeconds = Math.Max(0, value);
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed");
            sent = true;
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeoutSeconds > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException)
            {
                Deliver(Result.ConnectionError, 0, "Malformed URL", null);
                return operation;
            }
            CancellationToken token = cancel.Token;
            Task.Run(() => Exchange(message, token));
            return operation;
        }

        public void Abort()
        {
            if (!sent) return;
            lock (gate)
            {
                if (finished) return;
                finished = true;
                result = Result.ConnectionError;
                responseCode = 0;
                error = "Request aborted";
            }
            cancel.Cancel();
            operation.Internal_Complete();
        }

        public void Dispose()
        {
            if (disposed) return;
            Abort();
            disposed = true;
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), new Uri(url, UriKind.Absolute));
            UploadHandler upload = uploadHandler;
            if (upload != null && upload.data != null)
            {
                message.Content = new ByteArrayContent(upload.data);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", upload.contentType);
            }
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                if (message.Content == null) continue;   // a content header without a body goes nowhere
                message.Content.Headers.Remove(header.Key);
                message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return message;
        }

        async Task Exchange(HttpRequestMessage message, CancellationToken token)
        {
            using (message)
            {
                try
                {
                    using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                        long code = (long)response.StatusCode;
                        if (code >= 400)
                            Deliver(Result.ProtocolError, code, "HTTP/1.1 " + code + " " + response.ReasonPhrase, body);
                        else
                            Deliver(Result.Success, code, null, body);
                    }
                }
                catch (OperationCanceledException)
                {
                    Deliver(Result.ConnectionError, 0, "Request timeout", null);   // an Abort has already finished the request
                }
                catch (HttpRequestException e)
                {
                    Deliver(Result.ConnectionError, 0, ConnectionMessage(e), null);
                }
                catch (Exception e)
                {
                    Deliver(Result.DataProcessingError, 0, e.Message, null);
                }
            }
        }

        static string ConnectionMessage(HttpRequestException e)
        {
            if (e.HttpRequestError == HttpRequestError.NameResolutionError) return "Cannot resolve destination host";
            if (e.HttpRequestError == HttpRequestError.ConnectionError) return "Cannot connect to destination host";
            return e.Message;
        }

        // The outcome reaches the game at the start of the next frame, on the main thread, as in Unity.
        void Deliver(Result outcome, long code, string message, byte[] body)
        {
            Engine.Post(() =>
            {
                lock (gate)
                {
                    if (finished) return;
                    finished = true;
                    result = outcome;
                    responseCode = code;
                    error = message;
                    if (downloadHandler != null) downloadHandler.data = body ?? Array.Empty<byte>();
                }
                operation.Internal_Complete();
            });
        }
    }
}
