/*
 * Builds a plain-text diagnostic report in a resizable WinForms dialog by running a fixed sequence
 * of checks, each appending a titled section to one shared StringBuilder. RunDiagnosticsAsync
 * drives the sequence when the dialog loads and when Run is clicked. It writes environment and
 * configuration lines, runs DNS, TLS and proxy checks against the configured base URL, probes two
 * backend endpoints over HTTP, then checks the local editor server port, the active Rhino viewport
 * and AppData storage. Each check catches its own failures and writes them into the report, so a
 * failing probe does not stop the ones after it. The finished text is shown in the report box and,
 * when an API key exists, posted to the backend.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrateLin
{
    public class BackendDebuggerDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// One static client with a 15-second timeout serves every HTTP request here: both backend
        /// probes, the upload and the editor server GET. A request that runs past the timeout
        /// surfaces as TaskCanceledException, which AppendProbeAsync reports as a timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly System.Windows.Forms.Label _summaryLabel;
        /// <summary>
        /// Holds either the finished report or the unexpected-error message. The Copy button reads
        /// its text, and the Copy button's enabled state is derived from it.
        /// </summary>
        private readonly System.Windows.Forms.TextBox _reportBox;
        private readonly System.Windows.Forms.Button _runButton;
        private readonly System.Windows.Forms.Button _copyButton;
        private readonly System.Windows.Forms.Button _closeButton;

        /// <summary>
        /// Places every control at a fixed pixel position sized for the 760 x 620 form. The anchors
        /// then decide which controls stretch or move when the user resizes the form.
        /// </summary>
        public BackendDebuggerDialog()
        {
            Text = "Backend Debugger";
            Width = 760;
            Height = 620;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimizeBox = false;

            _summaryLabel = new System.Windows.Forms.Label
            {
                Text = "Run diagnostics to test backend access, auth state, and key endpoints.",
                Left = 12,
                Top = 12,
                Width = 720,
                Height = 22
            };

            // Word wrap is off and the font is monospaced so the padded label columns in the
            // report stay aligned. Anchoring to all four edges lets this box take up any extra
            // size when the form is resized.
            _reportBox = new System.Windows.Forms.TextBox
            {
                Left = 12,
                Top = 40,
                Width = 720,
                Height = 490,
                Multiline = true,
                ScrollBars = System.Windows.Forms.ScrollBars.Both,
                WordWrap = false,
                ReadOnly = true,
                Font = new Font("Consolas", 9F),
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom |
                         System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
            };

            _runButton = new System.Windows.Forms.Button
            {
                Text = "Run Diagnostics",
                Left = 12,
                Top = 540,
                Width = 130,
                Height = 30,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
            };
            // The run disables this button before its first await, so clicking again while a run
            // is in progress cannot start a second, overlapping run.
            _runButton.Click += async (_, __) => await RunDiagnosticsAsync();

            _copyButton = new System.Windows.Forms.Button
            {
                Text = "Copy Report",
                Left = 148,
                Top = 540,
                Width = 100,
                Height = 30,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
            };
            _copyButton.Click += (_, __) =>
            {
                // Nothing is copied while the box is empty or holds only whitespace.
                if (!string.IsNullOrWhiteSpace(_reportBox.Text))
                {
                    Clipboard.SetText(_reportBox.Text);
                }
            };

            // Left 657 plus width 75 gives a right edge of 732, matching the report box's right
            // edge (12 + 720).
            _closeButton = new System.Windows.Forms.Button
            {
                Text = "Close",
                Left = 657,
                Top = 540,
                Width = 75,
                Height = 30,
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right
            };

            // Enter and Escape both map to Close, so either key dismisses the dialog with
            // DialogResult.OK.
            AcceptButton = _closeButton;
            CancelButton = _closeButton;

            Controls.Add(_summaryLabel);
            Controls.Add(_reportBox);
            Controls.Add(_runButton);
            Controls.Add(_copyButton);
            Controls.Add(_closeButton);

            // The first run starts automatically when the form loads. It uses the same method as
            // the Run button, so both paths produce identical reports.
            Load += async (_, __) => await RunDiagnosticsAsync();
        }

        /// <summary>
        /// Collects every section into a local StringBuilder and assigns it to the report box only
        /// once, after all checks finish, so a partial report is never shown. An exception that
        /// escapes the checks discards the collected text and shows only the error message. The
        /// finally block re-enables the buttons on both paths.
        /// </summary>
        private async Task RunDiagnosticsAsync()
        {
            _runButton.Enabled = false;
            _copyButton.Enabled = false;
            _summaryLabel.Text = "Running diagnostics...";

            try
            {
                // When the plugin instance or its auth manager is missing, apiKey ends up null.
                // hasApiKey is then false, so the authenticated probe and the upload are both
                // skipped.
                var auth = BrateLinPlugin.Instance?.Auth;
                string baseUrl = Configuration.ApiBaseUrl?.TrimEnd('/') ?? string.Empty;
                string apiKey = auth?.ApiKey;
                bool hasApiKey = !string.IsNullOrWhiteSpace(apiKey);

                var sb = new StringBuilder();
                sb.AppendLine("BrateLin Backend Debugger");
                // The "u" format writes the UTC time in a sortable universal layout.
                sb.AppendLine($"Timestamp: {DateTime.UtcNow:u}");
                sb.AppendLine();

                // --- Environment ---
                AppendSection(sb, "Runtime Environment");
                sb.AppendLine($"CLR version:        {Environment.Version}");
                sb.AppendLine($"OS:                 {Environment.OSVersion}");
                sb.AppendLine($"64-bit OS:          {Environment.Is64BitOperatingSystem}");
                sb.AppendLine($"64-bit process:     {Environment.Is64BitProcess}");
                // Records which Newtonsoft.Json assembly is loaded, since the upload payload and
                // the JSON checks below depend on it.
                sb.AppendLine($"Newtonsoft.Json:    {typeof(Newtonsoft.Json.JsonConvert).Assembly.GetName().Version}");
                sb.AppendLine($"Plugin instance:    {(BrateLinPlugin.Instance != null ? "yes" : "NO")}");
                sb.AppendLine($"Image format:       {Configuration.ImageFormat}");
                sb.AppendLine();

                AppendSection(sb, "Configuration");
                sb.AppendLine($"Base URL:           {baseUrl}");
                sb.AppendLine($"Auth manager:       {(auth != null ? "yes" : "NO")}");
                sb.AppendLine($"API key present:    {(hasApiKey ? "yes" : "no")}");
                sb.AppendLine();

                // These values are used only if parsing succeeds. Otherwise host stays null, and
                // the DNS and TLS checks skip themselves, so the default port of 443 is never
                // actually dialled.
                string host = null;
                int port = 443;
                Uri parsedUri;
                // On success, Uri.Port holds either the explicit port or the scheme default, for
                // example 443 for https or 80 for http. On failure parsedUri is null, and the TLS
                // and proxy checks receive null.
                if (Uri.TryCreate(baseUrl, UriKind.Absolute, out parsedUri))
                {
                    host = parsedUri.Host;
                    port = parsedUri.Port;
                }

                // --- Network probes ---
                await AppendDnsCheckAsync(sb, host);
                await AppendTlsCheckAsync(sb, host, port, parsedUri?.Scheme);
                AppendProxyCheck(sb, parsedUri);

                // Sent without a key, so this shows whether the server is reachable independently
                // of authentication.
                await AppendProbeAsync(sb, "Server status (version endpoint)",
                    baseUrl + "/api/nano-banana/version", null);

                // The skipped branch still writes the section header, so the report keeps the same
                // section list whether or not a key exists.
                if (hasApiKey)
                {
                    await AppendProbeAsync(sb, "Auth status (with API key)",
                        baseUrl + "/api/auth/me", apiKey);
                }
                else
                {
                    AppendSection(sb, "Auth status (with API key)");
                    sb.AppendLine("Skipped: no local API key available.");
                    sb.AppendLine();
                }

                // --- Local checks ---
                await AppendEditorServerCheckAsync(sb);
                AppendViewportCheck(sb);
                AppendStorageCheck(sb);

                // The report is shown before the upload starts, so a slow or failing upload never
                // delays or changes what the user sees.
                _reportBox.Text = sb.ToString();
                _summaryLabel.Text = "Diagnostics complete. Uploading report...";

                // Uploads exactly the text already displayed in the report box.
                await UploadReportAsync(sb.ToString(), baseUrl, apiKey);

                _summaryLabel.Text = "Diagnostics complete.";
            }
            catch (Exception ex)
            {
                // Any sections gathered before the failure are discarded; only the exception
                // message is kept.
                _summaryLabel.Text = "Diagnostics failed.";
                _reportBox.Text = $"Unexpected error:\r\n{ex.Message}";
            }
            finally
            {
                _runButton.Enabled = true;
                _copyButton.Enabled = !string.IsNullOrWhiteSpace(_reportBox.Text);
            }
        }

        /// <summary>
        /// Posts the report as JSON with the key as a bearer token, and returns without sending
        /// when there is no key. The response status is not inspected, and every exception is
        /// swallowed, so the caller always goes on to show "Diagnostics complete."
        /// </summary>
        private async Task UploadReportAsync(string report, string baseUrl, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey)) return;
            try
            {
                // An undefined build component is -1, so Math.Max clamps it; for example, an
                // assembly version of 1.2 becomes "1.2.0". A null version falls back to "0.0.0".
                var version = typeof(BrateLinPlugin).Assembly.GetName().Version;
                string pluginVersion = version != null
                    ? $"{Math.Max(version.Major, 0)}.{Math.Max(version.Minor, 0)}.{Math.Max(version.Build, 0)}"
                    : "0.0.0";

                // The JSON object is assembled by hand, but each value goes through
                // SerializeObject, which produces a quoted, escaped string literal. Quotes or line
                // breaks inside the report therefore cannot break the object's structure.
                var payload = $"{{\"report\":{Newtonsoft.Json.JsonConvert.SerializeObject(report)},\"pluginVersion\":{Newtonsoft.Json.JsonConvert.SerializeObject(pluginVersion)}}}";
                using (var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/nano-banana/diagnostics"))
                {
                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    // Continuing on the captured context keeps the caller on the UI thread, which
                    // it needs because it updates controls after this await.
                    await Http.SendAsync(request).ConfigureAwait(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves the parsed host and lists every returned address, comma-separated.
        /// SocketException is the usual failure for a name that cannot be resolved, and it gets a
        /// network hint; any other exception type is reported with its type name.
        /// </summary>
        private static async Task AppendDnsCheckAsync(StringBuilder sb, string host)
        {
            AppendSection(sb, "DNS Resolution");
            if (string.IsNullOrWhiteSpace(host))
            {
                sb.AppendLine("Skipped: could not parse host from base URL.");
                sb.AppendLine();
                return;
            }
            sb.AppendLine($"Host: {host}");
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(true);
                sb.AppendLine($"Resolved: {string.Join(", ", System.Linq.Enumerable.Select(addresses, a => a.ToString()))}");
                sb.AppendLine("Insight: DNS resolution OK.");
            }
            catch (SocketException ex)
            {
                sb.AppendLine($"FAILED: {ex.Message}");
                sb.AppendLine("Insight: DNS lookup failed. Check network connection, VPN, or DNS settings.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"FAILED: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Opens its own raw TCP connection and performs a TLS handshake outside HttpClient. This
        /// separates a reachability failure (SocketException) from a certificate failure
        /// (AuthenticationException). On success it reports the negotiated protocol, the cipher and
        /// the server certificate.
        /// </summary>
        private static async Task AppendTlsCheckAsync(StringBuilder sb, string host, int port, string scheme)
        {
            AppendSection(sb, "TLS / SSL Handshake");
            if (string.IsNullOrWhiteSpace(host))
            {
                sb.AppendLine("Skipped: no host available.");
                sb.AppendLine();
                return;
            }
            // Only the http scheme is skipped; every other scheme, including https, gets the
            // handshake attempt.
            if (scheme != null && scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Skipped: base URL uses plain HTTP (no TLS).");
                sb.AppendLine();
                return;
            }
            try
            {
                using (var tcp = new TcpClient())
                {
                    await tcp.ConnectAsync(host, port).ConfigureAwait(true);
                    // Passing false means the inner network stream is closed together with the
                    // SslStream.
                    using (var ssl = new SslStream(tcp.GetStream(), false))
                    {
                        // The host name is the target name for the default certificate validation,
                        // so a certificate for a different name or an untrusted chain throws
                        // AuthenticationException, which is caught below.
                        await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(true);
                        sb.AppendLine($"Protocol:    {ssl.SslProtocol}");
                        sb.AppendLine($"Cipher:      {ssl.CipherAlgorithm} {ssl.CipherStrength}-bit");
                        if (ssl.RemoteCertificate != null)
                        {
                            sb.AppendLine($"Cert subject: {ssl.RemoteCertificate.Subject}");
                            sb.AppendLine($"Cert issuer:  {ssl.RemoteCertificate.Issuer}");
                            sb.AppendLine($"Cert expires:  {ssl.RemoteCertificate.GetExpirationDateString()}");
                        }
                        sb.AppendLine("Insight: TLS handshake OK.");
                    }
                }
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                sb.AppendLine($"FAILED: {ex.Message}");
                sb.AppendLine("Insight: TLS certificate validation failed. Corporate proxy / MITM / expired cert?");
            }
            catch (SocketException ex)
            {
                sb.AppendLine($"FAILED: TCP connect to {host}:{port} failed.");
                sb.AppendLine($"Detail: {ex.Message}");
                sb.AppendLine("Insight: Cannot reach server. Firewall, antivirus, or network issue.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"FAILED: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Reports only whether HTTP_PROXY and HTTPS_PROXY are set, but prints NO_PROXY in full. It
        /// then asks the Windows system proxy settings which proxy the target URL would use.
        /// </summary>
        private static void AppendProxyCheck(StringBuilder sb, Uri targetUri)
        {
            AppendSection(sb, "Proxy Detection");
            try
            {
                string httpProxy = Environment.GetEnvironmentVariable("HTTP_PROXY");
                string httpsProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY");
                string noProxy = Environment.GetEnvironmentVariable("NO_PROXY");
                sb.AppendLine($"HTTP_PROXY:  {(string.IsNullOrWhiteSpace(httpProxy) ? "(not set)" : "(set)")}");
                sb.AppendLine($"HTTPS_PROXY: {(string.IsNullOrWhiteSpace(httpsProxy) ? "(not set)" : "(set)")}");
                sb.AppendLine($"NO_PROXY:    {(string.IsNullOrWhiteSpace(noProxy) ? "(not set)" : noProxy)}");

                var systemProxy = WebRequest.GetSystemWebProxy();
                // Without a parsed target URL, only the environment variables are listed.
                if (targetUri != null && systemProxy != null)
                {
                    var proxyUri = systemProxy.GetProxy(targetUri);
                    // GetProxy returns the target itself when no proxy applies, so either that
                    // result or an explicit bypass counts as a direct connection.
                    if (systemProxy.IsBypassed(targetUri) || proxyUri == targetUri)
                    {
                        sb.AppendLine("System proxy: direct (no proxy for target URL)");
                    }
                    else
                    {
                        sb.AppendLine($"System proxy: {proxyUri}");
                        sb.AppendLine("Insight: traffic will route through a system proxy.");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Sends one GET, adding a bearer header only when a key is given. It records the status,
        /// adds a hint per status class and appends the trimmed body. The body is read before
        /// classification so a 401 body can be inspected for an error code.
        /// </summary>
        private static async Task AppendProbeAsync(StringBuilder sb, string title, string url, string apiKey)
        {
            AppendSection(sb, title);
            sb.AppendLine($"Request: GET {url}");
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                    }
                    using var response = await Http.SendAsync(request).ConfigureAwait(true);
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    // Writes both the numeric code and the enum name, for example "HTTP: 404
                    // NotFound".
                    sb.AppendLine($"HTTP: {(int)response.StatusCode} {response.StatusCode}");
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        sb.AppendLine("Insight: endpoint reachable.");
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        sb.AppendLine("Insight: unauthorized (login/API key likely needed or invalid).");
                        AppendAuthErrorDetail(sb, body);
                    }
                    else if ((int)response.StatusCode >= 500)
                    {
                        sb.AppendLine("Insight: server error.");
                    }
                    else
                    {
                        sb.AppendLine("Insight: non-success response.");
                    }
                    sb.AppendLine("Response:");
                    sb.AppendLine(TrimResponse(body));
                }
            }
            catch (TaskCanceledException)
            {
                sb.AppendLine("HTTP: timeout");
                sb.AppendLine("Insight: request timed out (network/server latency).");
            }
            catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
            {
                sb.AppendLine("HTTP: TLS failure");
                sb.AppendLine("Insight: certificate validation failed — corporate proxy or MITM?");
                sb.AppendLine($"Detail: {ex.InnerException.Message}");
            }
            catch (Exception ex)
            {
                sb.AppendLine("HTTP: request failed");
                sb.AppendLine($"Insight: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Parses the body as a JSON object and reports "code", falling back to "error"; for
        /// example, {"error":"expired"} appends "Auth error code: expired". A body that is not a
        /// JSON object throws during parsing or the cast, and the exception is ignored, so nothing
        /// is appended.
        /// </summary>
        private static void AppendAuthErrorDetail(StringBuilder sb, string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return;
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                var code = (string)json["code"] ?? (string)json["error"];
                if (!string.IsNullOrWhiteSpace(code))
                    sb.AppendLine($"Auth error code: {code}");
            }
            catch { }
        }

        /// <summary>
        /// Reports whether the plugin holds an EditorServer object, then tests the local port
        /// independently. It makes a TCP connect to loopback port 17171 capped at 3 seconds, and if
        /// that succeeds, sends an HTTP GET to the root path.
        /// </summary>
        private static async Task AppendEditorServerCheckAsync(StringBuilder sb)
        {
            AppendSection(sb, "Editor Server (port 17171)");
            var server = BrateLinPlugin.Instance?.EditorServer;
            sb.AppendLine($"EditorServer instance: {(server != null ? "yes" : "NO")}");

            try
            {
                using (var tcp = new TcpClient())
                {
                    var connectTask = tcp.ConnectAsync(IPAddress.Loopback, 17171);
                    // Races the connect against a 3000 ms delay. A refused connection completes
                    // the connect task with a fault that is not awaited here, so it leads to the
                    // else branch below rather than to the SocketException handler.
                    var completed = await Task.WhenAny(connectTask, Task.Delay(3000)).ConfigureAwait(true);
                    if (completed == connectTask && tcp.Connected)
                    {
                        sb.AppendLine("TCP connect to 127.0.0.1:17171: OK");
                        try
                        {
                            // Any HTTP status counts as responding, because only the status line
                            // is reported.
                            using var response = await Http.GetAsync("http://127.0.0.1:17171/").ConfigureAwait(true);
                            sb.AppendLine($"HTTP GET /: {(int)response.StatusCode} {response.StatusCode}");
                            sb.AppendLine("Insight: editor server is running and responding.");
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine($"HTTP GET /: FAILED - {ex.Message}");
                            sb.AppendLine("Insight: port is open but HTTP response failed.");
                        }
                    }
                    else
                    {
                        sb.AppendLine("TCP connect to 127.0.0.1:17171: FAILED (timeout or refused)");
                        sb.AppendLine("Insight: editor server not listening. May need URL ACL or port is blocked.");
                    }
                }
            }
            catch (SocketException ex)
            {
                sb.AppendLine($"TCP connect: FAILED - {ex.Message}");
                sb.AppendLine("Insight: port 17171 refused. Server may not be started or blocked by security software.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Walks from the active RhinoDoc to its active view, then tries a bitmap capture. The
        /// section ends early at the first missing step, with a hint naming what is absent.
        /// </summary>
        private static void AppendViewportCheck(StringBuilder sb)
        {
            AppendSection(sb, "Viewport Capture");
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                sb.AppendLine($"Active document: {(doc == null ? "NONE" : doc.Name ?? "(untitled)")}");
                if (doc == null)
                {
                    sb.AppendLine("Insight: no active document. Open a file before generating.");
                    sb.AppendLine();
                    return;
                }

                var view = doc.Views.ActiveView;
                sb.AppendLine($"Active view:     {(view != null ? view.ActiveViewport.Name : "NONE")}");
                if (view == null)
                {
                    sb.AppendLine("Insight: no active viewport.");
                    sb.AppendLine();
                    return;
                }

                // The captured bitmap is used only for its size and is disposed right away.
                var bmp = view.CaptureToBitmap();
                if (bmp != null)
                {
                    sb.AppendLine($"Capture test:    OK ({bmp.Width} x {bmp.Height})");
                    sb.AppendLine("Insight: viewport capture working.");
                    bmp.Dispose();
                }
                else
                {
                    sb.AppendLine("Capture test:    FAILED (null bitmap)");
                    sb.AppendLine("Insight: CaptureToBitmap returned null. GPU driver issue or remote desktop?");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error: {ex.GetType().Name} - {ex.Message}");
                sb.AppendLine("Insight: viewport capture threw an exception.");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Checks the BrateLin folder under the roaming AppData folder. It runs a write test,
        /// measures free space on that drive, validates the history and template JSON files, totals
        /// the stored images and round-trips a plugin setting. Each step catches its own errors, so
        /// later steps still run.
        /// </summary>
        private static void AppendStorageCheck(StringBuilder sb)
        {
            AppendSection(sb, "Disk & Storage");
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrateLin");
            string historyDir = Path.Combine(appDataDir, "history");
            string imagesDir = Path.Combine(historyDir, "images");
            string historyFile = Path.Combine(historyDir, "history.json");
            string templatesFile = Path.Combine(appDataDir, "templates.json");

            sb.AppendLine($"AppData dir: {appDataDir}");
            // Existence is reported before the write test, which creates the folder if it is
            // missing, so a later run can report true where this one reported false.
            sb.AppendLine($"Dir exists:  {Directory.Exists(appDataDir)}");

            try
            {
                if (!Directory.Exists(appDataDir))
                    Directory.CreateDirectory(appDataDir);
                string testFile = Path.Combine(appDataDir, ".diag_write_test");
                // The test file is written and then deleted at once. A failure of either step is
                // reported as a write-test failure.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                sb.AppendLine("Write test:  OK");
            }
            catch (UnauthorizedAccessException)
            {
                sb.AppendLine("Write test:  FAILED (access denied)");
                sb.AppendLine("Insight: cannot write to AppData. Check permissions or OneDrive sync.");
            }
            catch (IOException ex)
            {
                sb.AppendLine($"Write test:  FAILED ({ex.Message})");
            }

            try
            {
                string root = Path.GetPathRoot(appDataDir);
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    // Converts bytes to gigabytes using 1024^3; for example, 5368709120 bytes
                    // gives 5.0, and anything under 1.0 adds a low-space hint.
                    double freeGb = drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                    // A drive name such as "C:\" is shown as "C:".
                    sb.AppendLine($"Free space ({drive.Name.TrimEnd('\\')}): {freeGb:F1} GB");
                    if (freeGb < 1.0)
                        sb.AppendLine("Insight: very low disk space.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Disk space:  {ex.GetType().Name} - {ex.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("-- history.json --");
            AppendJsonFileCheck(sb, historyFile);
            sb.AppendLine("-- templates.json --");
            AppendJsonFileCheck(sb, templatesFile);

            sb.AppendLine("-- Image storage --");
            if (Directory.Exists(imagesDir))
            {
                try
                {
                    var files = Directory.GetFiles(imagesDir);
                    long totalBytes = 0;
                    foreach (var f in files)
                    {
                        // A file whose length cannot be read is left out of the size total but
                        // still counted in the image count.
                        try { totalBytes += new FileInfo(f).Length; } catch { }
                    }
                    // For example, 3145728 bytes gives 3.0 MB.
                    double totalMb = totalBytes / (1024.0 * 1024.0);
                    sb.AppendLine($"Image count: {files.Length}");
                    sb.AppendLine($"Total size:  {totalMb:F1} MB");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Error reading images dir: {ex.Message}");
                }
            }
            else
            {
                sb.AppendLine("Images dir does not exist yet (no history saved).");
            }
            sb.AppendLine();

            sb.AppendLine("-- Plugin settings --");
            try
            {
                var inst = BrateLinPlugin.Instance;
                if (inst != null)
                {
                    // Writes a test key, reads it back with an empty default and deletes it. On a
                    // mismatch the report shows whatever value was read, which is empty if the
                    // write did not stick.
                    const string testKey = "__diag_test__";
                    inst.Settings.SetString(testKey, "ok");
                    string val = inst.Settings.GetString(testKey, string.Empty);
                    inst.Settings.DeleteItem(testKey);
                    sb.AppendLine($"Settings round-trip: {(val == "ok" ? "OK" : "MISMATCH (got '" + val + "')")}");
                }
                else
                {
                    sb.AppendLine("Settings round-trip: SKIPPED (no plugin instance)");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Settings round-trip: FAILED - {ex.Message}");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Treats a missing file as normal. For an existing file, it reports the size, then parses
        /// the whole text as any JSON token. A JsonReaderException means a syntax error, while
        /// other exceptions are reported as read errors.
        /// </summary>
        private static void AppendJsonFileCheck(StringBuilder sb, string path)
        {
            if (!File.Exists(path))
            {
                sb.AppendLine("  File: does not exist (OK if first run).");
                sb.AppendLine();
                return;
            }
            try
            {
                var info = new FileInfo(path);
                sb.AppendLine($"  File: {path}");
                // Bytes are divided by 1024; for example, 2048 bytes shows as 2.0 KB.
                sb.AppendLine($"  Size: {info.Length / 1024.0:F1} KB");
                string raw = File.ReadAllText(path, Encoding.UTF8);
                // The parsed token is discarded, because the parse serves only to validate the
                // file.
                Newtonsoft.Json.Linq.JToken.Parse(raw);
                sb.AppendLine("  JSON: valid");
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                sb.AppendLine($"  JSON: INVALID - {ex.Message}");
                sb.AppendLine("  Insight: file is corrupt. History/templates may reset to defaults.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Read error: {ex.GetType().Name} - {ex.Message}");
            }
            sb.AppendLine();
        }

        private static void AppendSection(StringBuilder sb, string title)
        {
            sb.AppendLine($"=== {title} ===");
        }

        /// <summary>
        /// A null or whitespace-only body becomes "(empty)". Otherwise the body is trimmed and
        /// capped at 2000 characters; for example, a 2500-character body keeps its first 2000
        /// characters followed by a truncation marker.
        /// </summary>
        private static string TrimResponse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "(empty)";
            string normalized = value.Trim();
            const int maxLen = 2000;
            return normalized.Length > maxLen ? normalized.Substring(0, maxLen) + "\r\n... (truncated)" : normalized;
        }
    }
}
