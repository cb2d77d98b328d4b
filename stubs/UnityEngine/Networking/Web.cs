// Stand-in for the Unity engine's web transport (behind UnityWebRequest, and WWW's URL escaping): one shared HttpClient that honours http_proxy.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal sealed class WebResult
    {
        public long code;
        public string reason = string.Empty;
        public string version = "1.1";
        public byte[] data = new byte[0];
        public string error;   // transport failure only
    }

    internal static class Web
    {
        static readonly object s_Lock = new object();
        static HttpClient s_Client;
        static string s_ProxyEnv;

        // Rebuilt only when http_proxy changes, so a host that sets it late is still honoured.
        static HttpClient Client
        {
            get
            {
                string proxy = Environment.GetEnvironmentVariable("http_proxy") ?? Environment.GetEnvironmentVariable("HTTP_PROXY");
                if (string.IsNullOrEmpty(proxy)) proxy = null;
                lock (s_Lock)
                {
                    if (s_Client == null || proxy != s_ProxyEnv)
                    {
                        s_ProxyEnv = proxy;
                        var handler = new HttpClientHandler { UseProxy = true };
                        if (proxy != null) handler.Proxy = new WebProxy(proxy.Contains("://") ? proxy : "http://" + proxy, true);
                        s_Client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                    }
                    return s_Client;
                }
            }
        }

        internal static async Task<WebResult> Send(string url, string method, byte[] body, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken abort)
        {
            var r = new WebResult();
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(abort))
                {
                    if (body != null) req.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                    {
                        if (req.Headers.TryAddWithoutValidation(h.Key, h.Value) || req.Content == null) continue;
                        req.Content.Headers.Remove(h.Key);
                        req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    using (HttpResponseMessage resp = await Client.SendAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        r.data = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                        r.code = (int)resp.StatusCode;
                        r.reason = resp.ReasonPhrase ?? string.Empty;
                        r.version = resp.Version.ToString(2);
                    }
                }
            }
            catch (OperationCanceledException) { r.error = abort.IsCancellationRequested ? "Request aborted" : "Request timeout"; }
            catch (Exception) { r.error = "Cannot connect to destination host"; }
            return r;
        }

        // URL-encoding as Unity's: letters, digits and -_.~*() stay, a space becomes '+', the rest is %xx in lower-case hex of the UTF-8 bytes.
        internal static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if (c == ' ') sb.Append('+');
                else if (char.IsAsciiLetterOrDigit(c) || "-_.~*()".IndexOf(c) >= 0) sb.Append(c);
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
