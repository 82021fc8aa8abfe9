using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace BrateLin
{
    /// <summary>
    /// Browser-based login for the plugin.
    ///
    /// Flow:
    /// 1. Open the system browser to {ApiBaseUrl}/login?session=&lt;uuid&gt;.
    /// 2. Poll the server's /api/auth/check?session= endpoint until status is
    ///    "completed" (returns apiKey) or 10 minutes elapse.
    /// 3. Persist the key to local storage and the plugin settings.
    /// </summary>
    public class AuthManager
    {
        private const int PollIntervalMs = 3000;
        private const int PollTimeoutMs = 600_000; // 10 minutes

        public string? ApiKey { get; private set; }
        public bool IsAuthenticated => !string.IsNullOrEmpty(ApiKey);

        public AuthManager()
        {
            LoadStoredKey();
        }

        /// <summary>
        /// Opens the browser login page and polls the server until the session
        /// completes with an API key, the timeout elapses, or the token is cancelled.
        /// </summary>
        public async Task<bool> LoginAsync(CancellationToken cancel = default)
        {
            // The "N" format is 32 hex digits with no hyphens, so the id needs no escaping in
            // either URL.
            var sessionId = Guid.NewGuid().ToString("N");
            var baseUrl = Configuration.ApiBaseUrl.TrimEnd('/');
            var version = Uri.EscapeDataString(GetPluginVersion());
            var loginUrl = $"{baseUrl}/login?session={sessionId}&version={version}";

            // UseShellExecute must be true for a URL to open in the default browser instead of
            // being started as a program path.
            Process.Start(new ProcessStartInfo { FileName = loginUrl, UseShellExecute = true });

            var statusUrl = baseUrl + "/api/auth/check?session=" + sessionId;
            var sw = Stopwatch.StartNew();
            // The loop is bounded by elapsed time, not by a count of attempts. With the 3-second
            // delay it makes at most about 200 polls in 10 minutes.
            while (sw.ElapsedMilliseconds < PollTimeoutMs)
            {
                cancel.ThrowIfCancellationRequested();
                // The wait comes before each request, so the first check runs 3 seconds after the
                // browser opens. Cancelling the token ends the wait at once.
                await Task.Delay(PollIntervalMs, cancel).ConfigureAwait(false);
                // Cancellation is rethrown to the caller, and any other failure is logged before
                // the loop polls again. An HttpClient timeout also arrives as
                // TaskCanceledException, so it ends the login rather than retrying.
                try
                {
                    var resp = await Http.GetAsync(statusUrl, cancel).ConfigureAwait(false);
                    // Non-success HTTP codes are not treated as failure; polling simply goes on
                    // until the timeout.
                    if (!resp.IsSuccessStatusCode) continue;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var status = ExtractJsonString(body, "status");
                    RhinoApp.WriteLine("BrateLin ApiClient: " + status + ". Key=" + (string.IsNullOrEmpty(ExtractJsonString(body, "apiKey")) ? "none" : "received"));
                    // "completed" with an empty key keeps polling.
                    if (status == "completed")
                    {
                        var key = ExtractJsonString(body, "apiKey");
                        if (!string.IsNullOrEmpty(key))
                        {
                            ApiKey = key;
                            SaveKey(key);
                            return true;
                        }
                        RhinoApp.WriteLine("BrateLin: Login poll completed but apiKey was empty");
                    }
                }
                catch (TaskCanceledException) { throw; }
                catch (Exception ex)
                {
                    var inner = ex.InnerException?.Message ?? "none";
                    RhinoApp.WriteLine($"BrateLin: Login poll error: {ex.Message} (inner: {inner})");
                }
            }
            // On timeout the stored key is left untouched.
            return false;
        }

        /// <summary>Clear the stored API key.</summary>
        public void Logout()
        {
            ApiKey = null;
            // An empty string is written rather than deleting anything; LoadStoredKey treats a
            // blank value as no key.
            SaveKey(string.Empty);
        }

        /// <summary>
        /// Load key from the plugin settings, falling back to local storage.
        /// </summary>
        private void LoadStoredKey()
        {
            string? key = null;
            var instance = BrateLinPlugin.Instance;
            if (instance != null)
            {
                // A key in the plugin settings takes precedence over the local file.
                key = instance.Settings.GetString("ApiKey", string.Empty);
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                key = ReadLocalKey();
            }

            ApiKey = key;
            // IsAuthenticated checks only for null or empty, so a whitespace-only key has to
            // become null here or it would count as logged in.
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                ApiKey = null;
            }

            // Persist to Rhino settings if we hydrated from local storage
            if (instance != null && !string.IsNullOrWhiteSpace(ApiKey))
            {
                instance.Settings.SetString("ApiKey", ApiKey);
                instance.SaveSettings();
            }
        }

        /// <summary>
        /// Persist key to local storage and Rhino settings.
        /// </summary>
        private void SaveKey(string key)
        {
            var value = key ?? string.Empty;
            WriteLocalKey(value);
            var instance = BrateLinPlugin.Instance;
            // Without a plugin instance only the local file is updated.
            if (instance == null) return;
            instance.Settings.SetString("ApiKey", value);
            instance.SaveSettings();
        }

        // Local config: %APPDATA%\BrateLinRhino\config.txt.
        private static string ReadLocalKey()
        {
            try
            {
                if (!File.Exists(LocalConfigPath)) return null;
                // The file content is used as is, without trimming.
                return File.ReadAllText(LocalConfigPath);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed reading local API key: " + ex.Message);
                return null;
            }
        }

        private static void WriteLocalKey(string key)
        {
            try
            {
                Directory.CreateDirectory(LocalStorageDir);
                File.WriteAllText(LocalConfigPath, key ?? string.Empty);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed writing local API key: " + ex.Message);
            }
        }

        // Minimal JSON string-field extractor — avoids pulling in a JSON library dependency
        // just for this one call. Expects the field to look like "key":"value"; a backslash
        // makes the following character literal.
        private static string ExtractJsonString(string json, string key)
        {
            // This matches the first occurrence of the quoted key anywhere in the text, even
            // inside a nested object or another value. For {"status":"completed","apiKey":"k1"},
            // key "status" gives "completed".
            var needle = "\"" + key + "\"";
            var idx = json.IndexOf(needle, StringComparison.Ordinal);
            if (idx < 0) return null;
            var colon = json.IndexOf(':', idx + needle.Length);
            if (colon < 0) return null;
            var start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            // A value that is not a string, such as a number or null, gives null.
            if (start >= json.Length || json[start] != '"') return null;
            var sb = new StringBuilder();
            var i = start + 1;
            while (i < json.Length)
            {
                if (json[i] == '\\' && i + 1 < json.Length)
                {
                    sb.Append(json[i + 1]);
                    i += 2;
                    continue;
                }
                if (json[i] == '"') break;
                sb.Append(json[i]);
                i++;
            }
            return sb.ToString();
        }

        // Plugin version as "major.minor.build".
        private static string GetPluginVersion()
        {
            var version = typeof(BrateLinPlugin).Assembly.GetName().Version;
            if (version is null) return "0.0.0";
            // Undefined parts of a Version are -1 and are clamped to 0, so a version of "1.2"
            // gives "1.2.0".
            var major = Math.Max(version.Major, 0);
            var minor = Math.Max(version.Minor, 0);
            var build = Math.Max(version.Build, 0);
            return major + "." + minor + "." + build;
        }

        private static readonly HttpClient Http = new HttpClient();
        private static readonly string LocalStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateLinRhino");
        private static readonly string LocalConfigPath = Path.Combine(LocalStorageDir, "config.txt");
    }
}
