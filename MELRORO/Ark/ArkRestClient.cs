using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>Result of one REST call: HTTP status + body, or a transport-level failure.</summary>
    internal sealed class ArkApiResponse
    {
        internal HttpStatusCode? StatusCode { get; init; }
        internal string Body { get; init; }
        internal bool Failed { get; init; }
        internal string Error { get; init; }

        private JObject _json;
        private bool _parsed;

        /// <summary>Body parsed once, on first use; null when the body is not a JSON object.</summary>
        internal JObject Json
        {
            get
            {
                // The result is cached, even a null from a failed parse; this is not synchronized,
                // so concurrent first reads may parse twice.
                if (!_parsed)
                {
                    _parsed = true;
                    try { _json = string.IsNullOrWhiteSpace(Body) ? null : ArkJson.ParseObject(Body); }
                    catch { _json = null; }
                }
                return _json;
            }
        }

        /// <summary>ARK DTO: true when json.success is the boolean true.</summary>
        internal bool Success => Json?["success"]?.Type == JTokenType.Boolean && (bool)Json["success"];

        /// <summary>ARK DTO "message".</summary>
        internal string Message => Json?["message"]?.ToString();

        /// <summary>ARK DTO "data".</summary>
        internal JToken Data => Json?["data"];

        /// <summary>
        /// True when the broker says the bearer is gone: HTTP 401, or a body "httpStatus" of
        /// "Unauthorized" or 401.
        /// </summary>
        internal bool IsUnauthorized
        {
            get
            {
                if (StatusCode == HttpStatusCode.Unauthorized)
                    return true;
                var status = Json?["httpStatus"];
                if (status == null)
                    return false;
                if (status.Type == JTokenType.Integer)
                    return status.Value<int>() == 401;
                var s = status.ToString();
                return string.Equals(s, "Unauthorized", StringComparison.OrdinalIgnoreCase) || s == "401";
            }
        }

        public override string ToString() => Failed ? $"failed ({Error})" : $"HTTP {(int?)StatusCode} success={Success} message={Message}";
    }

    /// <summary>
    /// REST client for the ARK gateway. Every caller receives the raw body and applies the
    /// resulting behaviour (retry, re-login, reject..), so this class never decides policy.
    /// </summary>
    internal sealed class ArkRestClient
    {
        /// <summary>Attempts per request before giving up.</summary>
        internal const int MaxAttempts = 3;

        /// <summary>
        /// One shared client for the whole process, so connections are pooled across all brokers.
        /// </summary>
        private static readonly Lazy<HttpClient> SharedClient = new Lazy<HttpClient>(() => new HttpClient { Timeout = TimeSpan.FromMinutes(5) }, LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly HttpClient _http;
        private readonly BrokerModel _broker;
        private readonly Func<string> _tokenSource;

        /// <param name="httpClient">null uses one shared HttpClient.</param>
        internal ArkRestClient(BrokerModel broker, Func<string> tokenSource, HttpClient httpClient = null)
        {
            _broker = broker ?? throw new ArgumentNullException(nameof(broker));
            _tokenSource = tokenSource ?? (() => null);
            _http = httpClient ?? SharedClient.Value;
        }

        /// <summary>The broker's security level.</summary>
        internal bool IsSecure => _broker.IsSecure;

        /// <summary>v2 on a secure broker, v1 otherwise.</summary>
        internal string ApiVersion => _broker.IsSecure ? "v2" : "v1";

        /// <summary>Server base + /apigateway/{service}/api/{v} + path (a ?query travels in the path).</summary>
        internal string BuildUrl(string service, string path)
        {
            var baseUrl = _broker.ServerURL.EndsWith("/") ? _broker.ServerURL : _broker.ServerURL + "/";
            var url = $"{baseUrl}apigateway/{service}/api/{ApiVersion}";
            return string.IsNullOrEmpty(path) ? url : url + "/" + path.TrimStart('/');
        }

        internal Task<ArkApiResponse> GetAsync(string service, string path, CancellationToken ct = default)
            => SendAsync(HttpMethod.Get, service, path, null, ct);

        internal Task<ArkApiResponse> PostAsync(string service, string path, string json, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, service, path, json, ct);

        internal async Task<ArkApiResponse> SendAsync(HttpMethod method, string service, string path, string json, CancellationToken ct = default)
        {
            var url = BuildUrl(service, path);
            // The loop ends only by return: a reply at any HTTP status returns at once, and only
            // transport exceptions retry, with no delay, up to MaxAttempts.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // The token is read on every attempt, so a token refreshed between attempts is
                    // picked up; the request is rebuilt because an HttpRequestMessage cannot be
                    // sent twice.
                    using var request = BuildRequest(method, url, _tokenSource(), json, _broker.IsSecure);
                    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    return new ArkApiResponse { StatusCode = response.StatusCode, Body = body };
                }
                catch (OperationCanceledException e)
                {
                    return new ArkApiResponse { Failed = true, Error = e.GetType().Name };
                }
                catch (Exception e) when (attempt < MaxAttempts)
                {
                    // Only the path without its query is logged, so query values stay out of the
                    // log.
                    ArkLog.Warn($"{method} {service}/{StripQuery(path)} attempt {attempt} failed: {e.Message}");
                }
                catch (Exception e)
                {
                    ArkLog.Error($"{method} {service}/{StripQuery(path)} failed after {attempt} attempts: {e.Message}");
                    return new ArkApiResponse { Failed = true, Error = e.Message };
                }
            }
        }

        /// <summary>
        /// One request: Bearer when a token exists, no Content-Type on bodyless requests.
        /// The body is prepared according to <paramref name="isSecure"/>.
        /// </summary>
        internal static HttpRequestMessage BuildRequest(HttpMethod method, string url, string token, string json, bool isSecure)
        {
            var request = new HttpRequestMessage { Method = method, RequestUri = new Uri(url) };
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (!string.IsNullOrEmpty(json))
                request.Content = new StringContent(Encryption.PrepareBody(json, isSecure), Encoding.UTF8, "application/json");
            return request;
        }

        private static string StripQuery(string path)
        {
            if (path == null)
                return string.Empty;
            var q = path.IndexOf('?');
            return q < 0 ? path : path.Substring(0, q);
        }
    }

    /// <summary>
    /// Login request body. Key order follows the properties' Order.
    /// </summary>
    internal sealed class ArkLoginRequest
    {
        [JsonProperty("userName", Order = 1)] internal string UserName { get; set; }
        [JsonProperty("password", Order = 2)] internal string Password { get; set; }
        [JsonProperty("companyName", Order = 3)] internal string CompanyName { get; set; }
        [JsonProperty("deviceType", Order = 4)] internal string DeviceType { get; set; }
    }

    /// <summary>
    /// Decoded login response.
    /// </summary>
    internal sealed class ArkLoginInfo
    {
        internal long UserId { get; init; }
        internal int UserTypeId { get; init; }
        internal string UserName { get; init; }

        /// <summary>The user's GMT offset.</summary>
        internal string GmtOffset { get; init; }

        /// <summary>The server's GMT offset.</summary>
        internal string ServerGmtOffset { get; init; }

        internal bool IsMultiSession { get; init; }
        internal bool TermsAccepted { get; init; }
        internal bool Demo { get; init; }
        internal long UserCurrencyId { get; init; }

        /// <summary>
        /// Default of 2 until set; it is mutable, unlike the init-only fields.
        /// </summary>
        internal int AmountScale { get; set; } = 2;
    }
}
