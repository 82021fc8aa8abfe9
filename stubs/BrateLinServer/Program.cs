// BrateLinServer: a stand-in for the BrateLin backend (sign-in service and image model; no billing),
// serving on http://127.0.0.1:{port}/ so the plug-in can be run and tested without the real service.
// The "image model" inverts the colours of the image (only where the mask is white, if a mask is given).
// Usage: mono BrateLinServer.exe [port] [--latest X.Y.Z] [--required] [--unverified]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrateLinServer
{
    /// <summary>A diagnostics report received on POST /api/nano-banana/diagnostics.</summary>
    public sealed class DiagnosticsReport
    {
        public string Report { get; set; }
        public string PluginVersion { get; set; }
    }

    /// <summary>The backend stand-in; usable in-process (tests) or from Main.</summary>
    public class BackendServer
    {
        const string Email = "designer@example.com", Name = "BrateLin Designer";
        readonly object _gate = new object();
        readonly Dictionary<string, string> _sessions = new Dictionary<string, string>(); // session -> key
        readonly HashSet<string> _keys = new HashSet<string>();
        readonly List<DiagnosticsReport> _reports = new List<DiagnosticsReport>();
        HttpListener _listener;

        /// <param name="port">Loopback port; 0 picks a free one.</param>
        public BackendServer(int port = 5199, string latestVersion = "1.2.10", bool required = false, bool unverified = false)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port; LatestVersion = latestVersion ?? "1.2.10"; Required = required; Unverified = unverified;
        }

        public int Port { get; }
        public string LatestVersion { get; }
        public bool Required { get; }
        public bool Unverified { get; }
        /// <summary>Base URL without trailing slash, e.g. http://127.0.0.1:5199</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Diagnostics reports received so far (a snapshot).</summary>
        public IReadOnlyList<DiagnosticsReport> DiagnosticsReports { get { lock (_gate) return _reports.ToArray(); } }

        /// <summary>Signs a person in for the session (as GET /login?session=S does) and returns the issued key.</summary>
        public string SignIn(string session)
        {
            var key = "bl_" + Guid.NewGuid().ToString("N");
            lock (_gate) { _keys.Add(key); if (session != null) _sessions[session] = key; }
            return key;
        }

        bool IsIssuedKey(string key) { lock (_gate) return key != null && _keys.Contains(key); }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true, Name = "BrateLinServer" }.Start();
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 500;
            try { status = Route(ctx); }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling {req.HttpMethod} {req.Url.AbsolutePath}: {ex.Message}");
                try { status = Json(ctx.Response, 500, new { error = ex.Message }); } catch { }
            }
            finally { try { ctx.Response.Close(); } catch { } }
            Console.WriteLine($"{req.HttpMethod} {req.Url.AbsolutePath} {status}");
        }

        int Route(HttpListenerContext ctx)
        {
            var req = ctx.Request; var res = ctx.Response;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var get = req.HttpMethod == "GET"; var post = req.HttpMethod == "POST";
            var q = req.QueryString;
            if (get && path == "/login")
            {
                if (!string.IsNullOrEmpty(q["session"]))
                {
                    SignIn(q["session"]);
                    return Html(res, "Signed in", $"<p>Signed in as {Email}. The BrateLin plug-in will pick the key up; you can close this page.</p>");
                }
                if (!string.IsNullOrEmpty(q["token"]))
                {
                    var who = IsIssuedKey(q["token"]) ? "Signed in as " + Email : "Unknown key";
                    return Html(res, "BrateLin", $"<p>{Enc(who)}</p><p>callbackUrl: {Enc(q["callbackUrl"])}</p>"
                        + $"<p>appName: {Enc(q["appName"])}, version: {Enc(q["version"])}, operatingSystem: {Enc(q["operatingSystem"])}</p>");
                }
                return Html(res, "Sign in required", "<p>Sign in required.</p>");
            }
            if (get && path == "/api/auth/check")
            {
                string key = null;
                lock (_gate) _sessions.TryGetValue(q["session"] ?? "", out key);
                return key == null ? Json(res, 200, new { status = "pending" }) : Json(res, 200, new { status = "completed", apiKey = key });
            }
            if (get && path == "/api/nano-banana/version")
                return Json(res, 200, new { latestVersion = LatestVersion, isRequired = Required, updateUrl = BaseUrl + "/download", ctaTitle = (string)null, ctaMessage = (string)null });

            var isMe = get && path == "/api/auth/me";
            var isGenerate = post && path == "/api/nano-banana/generate";
            var isDiagnostics = post && path == "/api/nano-banana/diagnostics";
            if (!isMe && !isGenerate && !isDiagnostics) return Json(res, 404, new { error = "Not found" });

            var auth = req.Headers["Authorization"] ?? "";
            var apiKey = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            if (!IsIssuedKey(apiKey)) return Json(res, 401, new { code = "invalid_api_key", error = "Invalid API key" });
            if (isMe) return Json(res, 200, new { email = Email, name = Name, emailVerified = !Unverified });
            if (isGenerate && Unverified)
                return Json(res, 403, new { code = "email_not_verified", error = "Please verify your email address before generating.", verificationUrl = BaseUrl + "/verify-email" });

            JObject body;
            try
            {
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = JObject.Parse(reader.ReadToEnd());
            }
            catch (Exception) { return Json(res, 400, new { error = "Body is not valid JSON." }); }

            if (isDiagnostics)
            {
                var report = new DiagnosticsReport { Report = (string)body["report"], PluginVersion = (string)body["pluginVersion"] };
                lock (_gate) _reports.Add(report);
                Console.WriteLine($"--- Diagnostics report (plug-in {report.PluginVersion}) ---\n{report.Report}\n--- end of report ---");
                return Json(res, 200, new { ok = true });
            }

            var image = (string)body["image"];
            if (string.IsNullOrEmpty(image)) return Json(res, 400, new { error = "No image in the request." });
            var mask = (string)body["parameters"]?["maskImage"];
            var prompt = (string)body["prompt"] ?? "";
            var model = (string)body["model"] ?? "unknown";
            var refs = (body["referenceImages"] as JArray)?.Count ?? 0;
            string output;
            try { output = Convert.ToBase64String(Invert(Convert.FromBase64String(image), string.IsNullOrEmpty(mask) ? null : Convert.FromBase64String(mask))); }
            catch (Exception ex) { return Json(res, 400, new { error = "Could not read the image or mask: " + ex.Message }); }
            return Json(res, 200, new { image = output, mimeType = "image/png", text = $"Model {model}: inverted the image for \"{prompt}\" with {refs} reference image(s)." });
        }

        /// <summary>Inverts RGB (alpha kept); with a mask, only where the mask brightness is above 127.</summary>
        static byte[] Invert(byte[] imageBytes, byte[] maskBytes)
        {
            int w, h; int[] px, mask = null;
            using (var ms = new MemoryStream(imageBytes))
            using (var src = new Bitmap(ms)) { w = src.Width; h = src.Height; px = ReadArgb(src); }
            if (maskBytes != null)
            {
                using (var ms = new MemoryStream(maskBytes))
                using (var m = new Bitmap(ms))
                using (var scaled = m.Width == w && m.Height == h ? null : new Bitmap(m, w, h))
                    mask = ReadArgb(scaled ?? m);
            }
            for (int i = 0; i < px.Length; i++)
            {
                if (mask != null && (((mask[i] >> 16) & 255) + ((mask[i] >> 8) & 255) + (mask[i] & 255)) / 3 <= 127) continue;
                px[i] ^= 0x00FFFFFF; // 255 - R, G, B; alpha kept
            }
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
                bmp.UnlockBits(data);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static int[] ReadArgb(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height; var px = new int[w * h];
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w); }
            finally { bmp.UnlockBits(data); }
            return px;
        }

        static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");

        static int Json(HttpListenerResponse res, int status, object value)
            => Write(res, status, "application/json", JsonConvert.SerializeObject(value));

        static int Html(HttpListenerResponse res, string title, string body)
            => Write(res, 200, "text/html; charset=utf-8",
                $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Enc(title)}</title></head><body><h1>{Enc(title)}</h1>{body}</body></html>");

        static int Write(HttpListenerResponse res, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            return status;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5199; string latest = "1.2.10"; bool required = false, unverified = false;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (a == "--latest" && i + 1 < args.Length) latest = args[++i];
                else if (a == "--required") required = true;
                else if (a == "--unverified") unverified = true;
                else if (int.TryParse(a, out var p)) port = p;
                else
                {
                    Console.Error.WriteLine("Usage: BrateLinServer.exe [port] [--latest X.Y.Z] [--required] [--unverified]");
                    return 2;
                }
            }
            var server = new BackendServer(port, latest, required, unverified);
            server.Start();
            Console.WriteLine($"BrateLin backend stand-in listening on {server.BaseUrl}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
