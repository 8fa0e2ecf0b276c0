// Stand-in for the Unity engine (UnityEngine.Networking.UnityWebRequest, UnityWebRequestAsyncOperation): a web request that serves file:// URLs from disk and http(s)://localhost or 127.0.0.1 URLs through System.Net.Http; other hosts are not reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        internal void Finish()
        {
            Complete();
        }
    }

    /// <summary>
    /// A file request completes within SendWebRequest, with response code 0 as local loads have;
    /// an http request completes on a worker thread when the answer arrives.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// The shared client keeps HttpClient's default 100-second timeout, and a timeout lands in
        /// the cancel handler as "Request aborted"; Unity's default timeout of 0 means no timeout.
        /// </summary>
        private static readonly HttpClient s_HttpClient = new HttpClient();

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object m_Lock = new object();
        private Dictionary<string, string> m_ResponseHeaders;
        private UnityWebRequestAsyncOperation m_Operation;
        private CancellationTokenSource m_Cancel;

        public string method { get; set; } = "GET";

        public Uri uri { get; set; }

        public string url
        {
            get => uri?.AbsoluteUri;
            set => uri = string.IsNullOrEmpty(value) ? null : new Uri(value);
        }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public bool isDone { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public ulong downloadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            // Unity throws InvalidOperationException once the request has been sent; this stub
            // stores the header at any time, and a header set after sending is never used.
            m_RequestHeaders[name] = value;
        }

        /// <summary>
        /// Null until a response with headers arrived.
        /// </summary>
        public Dictionary<string, string> GetResponseHeaders()
        {
            return m_ResponseHeaders;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its parameters cannot be changed");
            m_Operation = new UnityWebRequestAsyncOperation(this);

            // Unity sends to any host, but this stub never touches the network for other hosts: a
            // remote http(s) host completes at once with a resolve error, and any other scheme
            // completes as unsupported.
            if (uri == null)
                Complete(0, "Cannot resolve destination host", null, null);
            else if (uri.IsFile)
                SendFile();
            else if ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.IsLoopback)
                SendHttp();
            else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                Complete(0, "Cannot resolve destination host", null, null);
            else
                Complete(0, "Unsupported Protocol", null, null);
            return m_Operation;
        }

        private void SendFile()
        {
            // "file:////root/a" reads as a network path to .NET; on a POSIX system it names "/root/a".
            string path = uri.IsUnc && Path.DirectorySeparatorChar == '/'
                ? "//" + uri.Host + Uri.UnescapeDataString(uri.AbsolutePath)
                : uri.LocalPath;
            try
            {
                Complete(0, null, File.ReadAllBytes(path), null);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Complete(0, "Cannot connect to destination host", null, null);
            }
        }

        private void SendHttp()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler?.data != null)
                message.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in m_RequestHeaders)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            m_Cancel = new CancellationTokenSource();
            Task.Run(() => SendHttpAsync(message, m_Cancel.Token));
        }

        private async Task SendHttpAsync(HttpRequestMessage message, CancellationToken cancel)
        {
            try
            {
                using (message)
                using (var response = await s_HttpClient.SendAsync(message, cancel).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in response.Headers)
                        headers[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers)
                        headers[header.Key] = string.Join(", ", header.Value);
                    int code = (int)response.StatusCode;
                    string httpError = code >= 400 ? $"HTTP/1.1 {code} {response.ReasonPhrase}" : null;
                    Complete(code, httpError, body, headers);
                }
            }
            catch (OperationCanceledException)
            {
                Complete(0, "Request aborted", null, null);
            }
            catch (HttpRequestException)
            {
                Complete(0, "Cannot connect to destination host", null, null);
            }
        }

        // Only the first completion counts (an abort may race the answer).
        private void Complete(long code, string errorMessage, byte[] body, Dictionary<string, string> headers)
        {
            lock (m_Lock)
            {
                if (isDone)
                    return;
                responseCode = code;
                error = errorMessage;
                m_ResponseHeaders = headers;
                if (body != null)
                {
                    downloadedBytes = (ulong)body.Length;
                    downloadHandler?.ReceiveData(body);
                }
                isDone = true;
            }
            m_Operation?.Finish();
        }

        public void Abort()
        {
            m_Cancel?.Cancel();
            Complete(0, "Request aborted", null, null);
        }

        public void Dispose()
        {
            if (!isDone && m_Operation != null)
                Abort();
        }

        /// <summary>
        /// Decodes %XX escapes (as UTF-8) and '+' as a space.
        /// </summary>
        public static string UnEscapeURL(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }
}
