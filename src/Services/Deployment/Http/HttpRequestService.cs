/*
 * Runs one outbound HTTP request described by an agent request and turns the outcome into a
 * response object that is returned, not thrown. ExecuteAsync checks the URL first (present,
 * absolute, allowed scheme, and a host outside the blocked ranges unless the configuration flag
 * lifts that), then builds the message with body, headers and auth, sends it under a timeout, and
 * judges the status with ClassifySuccess. Every failure, including invalid header JSON, becomes a
 * response with Success false and a fixed error text.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace lorneZa.Services.Deployment.Http
{
    /// <summary>
    /// Executes a single outbound HTTP request on the agent. Classifies the HTTP status
    /// code against the configured <see cref="AgentService.ExecuteHttpRequestRequest.ExpectedStatusCodes"/>
    /// list (empty list → 2xx only). Applies <see cref="UrlSafetyValidator"/> unless the dev
    /// escape-hatch is on. Never logs the request URL or the response body.
    /// </summary>
    public class HttpRequestService
    {
        /// <summary>
        /// Counted in characters, not bytes: a 10000-character body is cut to its first 8192
        /// characters plus "...(truncated)".
        /// </summary>
        private const int ResponseBodyLogCap = 8192;
        /// <summary>
        /// The factory hands out the client under this name.
        /// </summary>
        private const string HttpClientName = "pelvaRiaHttpStep";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<HttpRequestService> _logger;
        private readonly bool _allowInternalTargets;

        public HttpRequestService(IHttpClientFactory httpClientFactory, ILogger<HttpRequestService> logger, IConfiguration configuration)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            // Dev escape hatch — disables the private/loopback/metadata blocklist for environments
            // that legitimately target a local host. Defaults to false; never expose to clients.
            _allowInternalTargets = configuration.GetValue<bool>("HttpStep:AllowInternalTargets", false);
        }

        public async Task<AgentService.ExecuteHttpRequestResponse> ExecuteAsync(AgentService.ExecuteHttpRequestRequest request)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Early rejections report zero elapsed time because nothing was sent.
                if (string.IsNullOrWhiteSpace(request.Url))
                {
                    return new AgentService.ExecuteHttpRequestResponse
                    {
                        Success = false,
                        ErrorMessage = "HTTP request URL is empty.",
                        ElapsedMilliseconds = 0,
                    };
                }

                if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri))
                {
                    return new AgentService.ExecuteHttpRequestResponse
                    {
                        Success = false,
                        ErrorMessage = "HTTP request URL is not a valid absolute URL.",
                        ElapsedMilliseconds = 0,
                    };
                }

                if (!UrlSafetyValidator.ValidateScheme(uri, out var schemeError))
                {
                    return new AgentService.ExecuteHttpRequestResponse
                    {
                        Success = false,
                        ErrorMessage = schemeError,
                        ElapsedMilliseconds = 0,
                    };
                }

                // The blocked-range check looks only at literal IP hosts; when the flag is true it
                // is skipped entirely, while the scheme check above still applies.
                if (!_allowInternalTargets && !UrlSafetyValidator.ValidateLiteralHost(uri, out var hostError))
                {
                    return new AgentService.ExecuteHttpRequestResponse
                    {
                        Success = false,
                        ErrorMessage = hostError,
                        ElapsedMilliseconds = 0,
                    };
                }

                var method = ParseMethod(request.Method);
                using var httpRequest = new HttpRequestMessage(method, uri);

                // A body is dropped for GET and HEAD even when one is supplied; every other
                // method, DELETE included, sends it.
                if (!string.IsNullOrEmpty(request.Body) &&
                    method != HttpMethod.Get &&
                    method != HttpMethod.Head)
                {
                    httpRequest.Content = new StringContent(request.Body, Encoding.UTF8);
                    // StringContent sets a text/plain Content-Type by default; clearing it means
                    // the request carries no Content-Type unless HeadersJson supplies one.
                    httpRequest.Content.Headers.ContentType = null;
                }

                if (!string.IsNullOrWhiteSpace(request.HeadersJson))
                {
                    ApplyHeaders(httpRequest, request.HeadersJson);
                }

                // Auth runs after the headers, so a Basic or Bearer value replaces any
                // Authorization entry taken from HeadersJson.
                ApplyAuth(httpRequest, request.AuthType, request.AuthUsername, request.AuthSecret);

                var client = _httpClientFactory.CreateClient(HttpClientName);
                // A zero or negative timeout falls back to 30 seconds. The same token also bounds
                // the body read below.
                var timeoutSeconds = request.TimeoutSeconds <= 0 ? 30 : request.TimeoutSeconds;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

                // ResponseHeadersRead returns once headers arrive, so the body is only downloaded
                // when it is captured, and the stopwatch stops before that read.
                using var response = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                stopwatch.Stop();

                var statusCode = (int)response.StatusCode;
                // The verdict depends only on the status code; a body read failure below does not
                // change it.
                var success = ClassifySuccess(statusCode, request.ExpectedStatusCodes);

                string? capturedBody = null;
                if (request.CaptureResponseBody)
                {
                    try
                    {
                        var body = await response.Content.ReadAsStringAsync(cts.Token);
                        capturedBody = body.Length > ResponseBodyLogCap
                            ? body.Substring(0, ResponseBodyLogCap) + "...(truncated)"
                            : body;
                    }
                    catch (Exception)
                    {
                        capturedBody = "(failed to read response body)";
                    }
                }

                // Produces text such as "HTTP POST 201 Created body: {...}", and it is returned
                // only on success. Failed requests get just the status number, never the body.
                var summary = new StringBuilder();
                summary.Append("HTTP ")
                       .Append(method.Method)
                       .Append(' ')
                       .Append(statusCode)
                       .Append(' ')
                       .Append(response.ReasonPhrase);

                if (capturedBody != null)
                {
                    summary.Append(" body: ").Append(capturedBody);
                }

                return new AgentService.ExecuteHttpRequestResponse
                {
                    Success = success,
                    StatusCode = statusCode,
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                    SuccessMessage = success ? summary.ToString() : string.Empty,
                    ErrorMessage = success ? string.Empty : $"Request returned status {statusCode}.",
                };
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                return new AgentService.ExecuteHttpRequestResponse
                {
                    Success = false,
                    ErrorMessage = "HTTP request timed out.",
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                };
            }
            catch (Exception)
            {
                stopwatch.Stop();
                return new AgentService.ExecuteHttpRequestResponse
                {
                    Success = false,
                    ErrorMessage = "HTTP request failed with an unexpected error. Check the target machine event log for details.",
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                };
            }
        }

        private static HttpMethod ParseMethod(string? method)
        {
            // Trimmed and case-insensitive, so " post " gives POST. Null, empty or unlisted verbs
            // such as OPTIONS fall back to GET.
            switch ((method ?? "").Trim().ToUpperInvariant())
            {
                case "POST": return HttpMethod.Post;
                case "PUT": return HttpMethod.Put;
                case "PATCH": return HttpMethod.Patch;
                case "DELETE": return HttpMethod.Delete;
                case "HEAD": return HttpMethod.Head;
                default: return HttpMethod.Get;
            }
        }

        private static void ApplyHeaders(HttpRequestMessage httpRequest, string headersJson)
        {
            using var doc = JsonDocument.Parse(headersJson);
            // A root that is not an array is ignored silently, so no headers are added. Malformed
            // JSON instead throws from Parse.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Items without both a "name" and a "value" property are skipped. GetString throws
                // when either holds a number or another non-string value, and that ends in the
                // generic error.
                if (!item.TryGetProperty("name", out var nameEl) ||
                    !item.TryGetProperty("value", out var valueEl))
                {
                    continue;
                }

                var name = nameEl.GetString();
                var value = valueEl.GetString();
                // An empty string value is kept; only a null value or a blank name is skipped.
                if (string.IsNullOrWhiteSpace(name) || value is null)
                {
                    continue;
                }

                // Content-* headers go to the body's headers collection.
                if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    // Content headers can only live on a content object, so a GET with a
                    // Content-Type header gets an empty body just to carry it.
                    if (httpRequest.Content is null)
                    {
                        httpRequest.Content = new StringContent(string.Empty, Encoding.UTF8);
                        httpRequest.Content.Headers.ContentType = null;
                    }

                    httpRequest.Content.Headers.TryAddWithoutValidation(name, value);
                }
                else
                {
                    httpRequest.Headers.TryAddWithoutValidation(name, value);
                }
            }
        }

        private static void ApplyAuth(HttpRequestMessage httpRequest, string? authType, string? username, string? secret)
        {
            // Matching is trimmed but case-sensitive: "basic" or "bearer" falls to default and
            // adds no Authorization header.
            switch ((authType ?? "").Trim())
            {
                case "Basic":
                    // Null parts interpolate as empty strings, so a missing username still sends
                    // ":secret". For example, "a" and "b" encode to "YTpi".
                    var combined = $"{username}:{secret}";
                    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64);
                    break;

                case "Bearer":
                    // An empty secret leaves Authorization unset, so any value from HeadersJson
                    // stays in place.
                    if (!string.IsNullOrEmpty(secret))
                    {
                        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                    }
                    break;

                case "None":
                default:
                    break;
            }
        }

        /// <summary>
        /// Brings the on-the-wire status code into a Success / Failed verdict. Empty list →
        /// treat 2xx as success. Otherwise the code must appear in the comma-delimited list.
        /// </summary>
        public static bool ClassifySuccess(int statusCode, string expectedStatusCodes)
        {
            // Blank or whitespace-only means 2xx only, so 200 and 299 pass while 302 fails.
            if (string.IsNullOrWhiteSpace(expectedStatusCodes))
            {
                return statusCode >= 200 && statusCode < 300;
            }

            // For "200, 204" the trimmed tokens are 200 and 204, and a 204 status matches. Tokens
            // that do not parse are skipped, so a list like "x" rejects every status, even 200.
            foreach (var token in expectedStatusCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(token, out var expected) && expected == statusCode)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
