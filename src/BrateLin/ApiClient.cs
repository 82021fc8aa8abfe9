/*
 * Sends image-generation requests to the backend and checks a URL for a newer plugin version.
 * SendRequestAsync posts the JSON from PayloadBuilder, adding a Bearer key when one is set. It
 * turns 401, 402 and unverified-email 403 answers into their own exceptions and decodes the base64
 * image of a successful reply. CheckForUpdateAsync reads a JSON version record and sets
 * IsUpdateAvailable by comparing versions. Both use one static HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrateLin
{
    /// <summary>
    /// Talks to the BrateLin backend: image generation and the plugin update check.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Shared by every instance and by the static update check; the five-minute limit allows
        /// for slow generations, and the update check's own token can end sooner.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private readonly string _baseUrl;
        private readonly string? _apiKey;

        public ApiClient(string baseUrl, string? apiKey)
        {
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _apiKey = apiKey;
        }

        public async Task<ApiResponse> SendRequestAsync(ApiRequest request)
        {
            var payload = PayloadBuilder.BuildPayloadJson(request);
            using (var message = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/nano-banana/generate"))
            {
                message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                // With no key the request is sent without an Authorization header.
                if (!string.IsNullOrWhiteSpace(_apiKey))
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                }

                using (var response = await Http.SendAsync(message).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject? json = null;
                    // A body that is not a JSON object leaves json null, so the error text falls
                    // back to the HTTP status below.
                    try { json = JObject.Parse(body); } catch (JsonException) { }

                    var status = (int)response.StatusCode;
                    // The server's "error" field wins; otherwise a 500 with a non-JSON body gives
                    // "Request failed: HTTP 500 Internal Server Error".
                    var error = (string?)json?["error"] ?? $"Request failed: HTTP {status} {response.ReasonPhrase}";
                    // The specific statuses are checked before the generic one; a 403 with any
                    // other code falls through to InvalidOperationException.
                    if (status == 401)
                        throw new UnauthorizedAccessException(error);
                    if (status == 402)
                        throw new PaymentRequiredException(error, (string?)json?["billingUrl"]);
                    if (status == 403 && (string?)json?["code"] == "email_not_verified")
                        throw new EmailVerificationRequiredException(error, (string?)json?["verificationUrl"]);
                    // Even a 2xx answer must carry a JSON object, or it counts as a failure.
                    if (!response.IsSuccessStatusCode || json == null)
                        throw new InvalidOperationException(error);

                    // A missing or empty image gives null ImageData rather than an empty array;
                    // text that is not valid base64 makes Convert throw FormatException.
                    var image = (string?)json["image"];
                    return new ApiResponse
                    {
                        ImageData = string.IsNullOrEmpty(image) ? null : Convert.FromBase64String(image),
                        MimeType = (string?)json["mimeType"],
                        TextResponse = (string?)json["text"]
                    };
                }
            }
        }

        /// <summary>
        /// Reads the latest version from the update URL; null when the server gives no 2xx answer.
        /// </summary>
        public static async Task<UpdateCheckInfo?> CheckForUpdateAsync(string currentVersion, string updateUrl, int timeoutMs)
        {
            // The token cancels after timeoutMs. GetAsync buffers the whole body by default, so
            // the download is covered too, but a timeout or network error comes out as an
            // exception, not null.
            using (var cancel = new CancellationTokenSource(timeoutMs))
            using (var response = await Http.GetAsync(updateUrl, cancel.Token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    return null;

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var info = JsonConvert.DeserializeObject<UpdateCheckInfo>(body);
                if (info == null)
                    return null;

                // Version compares numerically, so latest "1.10.0" against current "1.9.2" gives
                // true; a version that fails to parse, such as "2" or "1.2-beta", gives false.
                info.IsUpdateAvailable = Version.TryParse(info.LatestVersion, out var latest)
                    && Version.TryParse(currentVersion, out var current)
                    && latest > current;
                return info;
            }
        }
    }
}
