// Stand-in for the engine's UnityWebRequest: sends the request with System.Net.Http.HttpClient on a worker
// thread and hands the outcome back on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// The engine's enum also has DataProcessingError. Here a failure while reading the body is
        /// reported as ConnectionError.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url;
        readonly string method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string contentType;
        CancellationTokenSource cancel;

        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;

        /// <summary>Seconds before the request is given up; 0 waits without limit.</summary>
        public int timeout;

        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                contentType = value;
                return;
            }
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data);
                if (contentType != null)
                {
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                }
            }

            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            Task.Run(async () =>
            {
                long code = 0;
                byte[] body = null;
                Result outcome;
                try
                {
                    using HttpResponseMessage response = await client.SendAsync(request, token);
                    code = (long)response.StatusCode;
                    body = await response.Content.ReadAsByteArrayAsync(token);
                    outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                }
                catch (Exception)
                {
                    // Refused connections, unknown hosts and timeouts alike.
                    outcome = Result.ConnectionError;
                }
                finally
                {
                    request.Dispose();
                }

                Player.Post(() =>
                {
                    responseCode = code;
                    result = outcome;
                    if (downloadHandler != null)
                    {
                        downloadHandler.data = body ?? Array.Empty<byte>();
                    }
                    operation.done = true;
                    operation.progressValue = 1f;
                });
            });
            return operation;
        }

        public void Dispose()
        {
            if (cancel != null)
            {
                cancel.Cancel();
                cancel.Dispose();
                cancel = null;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}
