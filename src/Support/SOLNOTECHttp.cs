using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// How the last request ended.
    /// </summary>
    public enum HttpOutcome
    {
        /// <summary>a 2xx reply</summary>
        Ok,
        /// <summary>no reply at all</summary>
        NoAnswer,
        /// <summary>429 or 5xx: try again later</summary>
        Later,
        /// <summary>401 or 403</summary>
        Refused,
        /// <summary>any other reply</summary>
        Failed
    }

    /// <summary>
    /// A small synchronous HTTP client: a base address, default headers, optional cookies, and the
    /// status of the last reply (whose body is returned whatever its status).
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        /// <summary>
        /// Host setting: a fixed service host ("cognito-idp.us-east-1.amazonaws.com") mapped to the base
        /// address that serves it instead ("http://127.0.0.1:5005"). Only tests and examples set it.
        /// </summary>
        public static readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient client;
        private readonly bool followRedirects;
        private string baseUrl = string.Empty;
        private string name = string.Empty;
        private int timeOut = 30;

        public bool Answered { get; private set; }
        public int Status { get; private set; }
        public bool Succeeded { get { return Status >= 200 && Status < 300; } }
        public string NoAnswerReason { get; private set; }
        public HttpResponseMessage Response { get; private set; }
        /// <summary>The Location header of the last reply, or null.</summary>
        public Uri Location { get; private set; }

        public HttpOutcome Outcome
        {
            get
            {
                if (!Answered) return HttpOutcome.NoAnswer;
                if (Succeeded) return HttpOutcome.Ok;
                if (Status == 429 || Status >= 500) return HttpOutcome.Later;
                if (Status == 401 || Status == 403) return HttpOutcome.Refused;
                return HttpOutcome.Failed;
            }
        }

        /// <summary>Seconds a request may take.</summary>
        public int TimeOut
        {
            get { return timeOut; }
            set { timeOut = value > 0 ? value : 30; }   // per request: HttpClient.Timeout is fixed once a request was sent
        }

        /// <param name="keepCookies">keep the cookies that replies set across calls</param>
        /// <param name="followRedirects">follow 3xx replies by itself</param>
        public SOLNOTECHttp(bool keepCookies, bool followRedirects)
        {
            this.followRedirects = followRedirects;
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = followRedirects,
                UseCookies = keepCookies,
                CookieContainer = new CookieContainer(),
                AutomaticDecompression = DecompressionMethods.All
            };
            client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>Sets the base address that relative paths go to, the time-out in seconds (0: default) and a label for the log.</summary>
        public void Link(string baseUrl, int timeoutSeconds, string name)
        {
            this.baseUrl = baseUrl ?? string.Empty;
            this.name = name ?? string.Empty;
            TimeOut = timeoutSeconds;
        }

        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.Remove(name);
            client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        /// <summary>n1=v1&amp;n2=v2, URL-encoded, from name, value pairs.</summary>
        public static string form(params string[] nameValuePairs)
        {
            var parts = new List<string>();
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                parts.Add(Uri.EscapeDataString(nameValuePairs[i]) + "=" + Uri.EscapeDataString(nameValuePairs[i + 1] ?? string.Empty));
            return string.Join("&", parts);
        }

        /// <summary>The address a request goes to, with the host setting applied.</summary>
        public static Uri local(string url)
        {
            var uri = new Uri(url);
            string target;
            bool mapped;
            lock (hosts) mapped = hosts.TryGetValue(uri.Authority, out target) || hosts.TryGetValue(uri.Host, out target);
            if (mapped)
                return new Uri(target.TrimEnd('/') + uri.PathAndQuery);
            return uri;
        }

        private Uri resolve(string url)
        {
            url = url ?? string.Empty;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new Uri(url);
            if (string.IsNullOrEmpty(baseUrl))
                throw new InvalidOperationException("SOLNOTECHttp has no base address for " + url);
            return new Uri(baseUrl.TrimEnd('/') + "/" + url.TrimStart('/'));
        }

        /// <summary>GETs a page; the body is returned whatever the status, null when nothing answered.</summary>
        public string getString(string url, int attempts)
        {
            string body = null;
            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                body = send(HttpMethod.Get, url, null, null, null);
                if (Answered && Outcome != HttpOutcome.Later)
                    break;
            }
            return body;
        }

        /// <summary>POSTs a body with its content type ("" for none) and extra headers (null for none).</summary>
        public string postString(string url, string body, Dictionary<string, string> headers, string contentType)
        {
            return send(HttpMethod.Post, url, body ?? string.Empty, headers, contentType);
        }

        /// <summary>
        /// Follows the Location of 3xx replies with GET, up to maxHops, keeping cookies. The body is replaced by
        /// the page reached, whose address is returned.
        /// </summary>
        public Uri landed(ref string body, int maxHops)
        {
            Uri at = Response?.RequestMessage?.RequestUri;
            for (int hop = 0; hop < maxHops && Location != null && Status >= 300 && Status < 400; hop++)
            {
                at = Location;
                body = send(HttpMethod.Get, at.ToString(), null, null, null);
                at = Response?.RequestMessage?.RequestUri ?? at;
            }
            return at;
        }

        private string send(HttpMethod method, string url, string body, Dictionary<string, string> headers, string contentType)
        {
            Answered = false;
            Status = 0;
            NoAnswerReason = null;
            Location = null;
            Response?.Dispose();
            Response = null;
            try
            {
                var asked = resolve(url);
                var uri = local(asked.AbsoluteUri);
                onConsole?.Invoke($"{name} {method} {uri}");
                using (var request = new HttpRequestMessage(method, uri))
                using (var timer = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeOut)))
                {
                    if (uri.Authority != asked.Authority)
                        request.Headers.Host = asked.Authority;   // a mapped host still names the service it stands for
                    if (body != null)
                    {
                        request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
                        if (!string.IsNullOrEmpty(contentType))
                            request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    if (headers != null)
                        foreach (var header in headers)
                            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                                request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    Response = client.SendAsync(request, timer.Token).GetAwaiter().GetResult();
                    Answered = true;
                    Status = (int)Response.StatusCode;
                    var location = Response.Headers.Location;
                    if (location != null)
                        Location = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    string text = Response.Content.ReadAsStringAsync(timer.Token).GetAwaiter().GetResult();
                    onConsole?.Invoke($"{name} {method} {uri} -> {Status}");
                    return text;
                }
            }
            catch (Exception ex)
            {
                NoAnswerReason = ex.GetBaseException().Message;
                onConsole?.Invoke($"{name} {method} {url} no answer: {NoAnswerReason}");
                return null;
            }
        }

        public void Dispose()
        {
            Response?.Dispose();
            client.Dispose();
        }
    }
}
