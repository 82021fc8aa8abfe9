/*
 * Runs a small HTTP server on a fixed loopback address for the AI editor page. Start opens the
 * listener once and starts a background accept loop, which hands each request to its own task.
 * HandleAsync routes GET / to the embedded page, and /api/sessions, /api/sessions/{id} (GET, PUT)
 * and /api/sessions/{id}/generate (POST) to EditorSessionStore. CreateOrReuseSession turns a
 * history item into a session whose first checkpoint is the item's image, keyed by the item's id.
 * Generation sends a chosen checkpoint and prompt through ApiClient and appends the result as a
 * new checkpoint linked to its source. Every failure reaches the page as a JSON "error".
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace BrateLin
{
    /// <summary>
    /// Local HTTP server for the AI editor page: serves the page and the editor sessions
    /// (EditorSessionStore), and generates new checkpoints through the backend.
    /// </summary>
    public class EditorServer
    {
        /// <summary>
        /// The fixed port is used both for listening and by GetEditorUrl; only the loopback address
        /// is bound.
        /// </summary>
        private const string Prefix = "http://127.0.0.1:17171/";
        private HttpListener? _listener;

        public void Start()
        {
            // The lock makes concurrent Start calls create at most one listener. _listener is set
            // only after Start succeeds, so if Start throws (for example, when the port is taken),
            // a later call tries again.
            lock (this)
            {
                if (_listener != null) return;
                var listener = new HttpListener();
                listener.Prefixes.Add(Prefix);
                listener.Start();
                _listener = listener;
            }

            RhinoApp.WriteLine("BrateLin: Editor server listening on " + Prefix);
            // The accept loop is not awaited, so Start returns at once.
            Task.Run(ListenAsync);
        }

        public string GetEditorUrl(string sessionId)
        {
            return string.IsNullOrEmpty(sessionId) ? Prefix : Prefix + "?session=" + Uri.EscapeDataString(sessionId);
        }

        /// <summary>
        /// The editor session of a history item (its id is the item's id), made on first use.
        /// </summary>
        public string CreateOrReuseSession(ResultHistoryItem item)
        {
            // An item without an id gets a 32-character GUID written back onto it, so later calls
            // find the same session.
            if (string.IsNullOrWhiteSpace(item.Id))
                item.Id = Guid.NewGuid().ToString("N");

            // An existing session is returned as it is and is not refreshed from the item.
            if (EditorSessionStore.Get(item.Id) != null)
                return item.Id;

            var now = DateTime.Now.Ticks;
            var session = new EditorSession
            {
                Id = item.Id,
                CreatedAtTicks = now,
                UpdatedAtTicks = now,
                Prompt = item.Prompt,
                ResponseText = item.ResponseText
            };
            // The item's image is stored as the first checkpoint. Missing data becomes an empty
            // base64 string, and a missing MIME type becomes image/png.
            session.Checkpoints.Add(new EditorCheckpoint
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedAtTicks = now,
                Prompt = item.Prompt,
                MimeType = item.MimeType ?? "image/png",
                ImageBase64 = Convert.ToBase64String(item.ImageData ?? new byte[0]),
                Source = "history"
            });
            EditorSessionStore.Add(session);
            return session.Id;
        }

        private async Task ListenAsync()
        {
            // Stopping the listener ends the loop: IsListening turns false, or GetContextAsync
            // throws, which is logged below.
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("BrateLin: Editor server stopped: " + ex.Message);
                    return;
                }
                // Not awaited, so requests run concurrently; HandleAsync catches its own
                // exceptions.
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            // "/api/sessions/abc/generate" splits into ["api","sessions","abc","generate"], and
            // "/" gives [""].
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            try
            {
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/")
                {
                    // The name must match the embedded resource; if it is missing, the stream is
                    // null, StreamReader throws, and the general catch answers with a 500.
                    using (var page = typeof(EditorServer).Assembly.GetManifestResourceStream("BrateLin.EditorPage.html"))
                    using (var reader = new StreamReader(page))
                        Write(context, 200, "text/html; charset=utf-8", reader.ReadToEnd());
                    return;
                }

                if (parts.Length < 2 || parts[0] != "api" || parts[1] != "sessions")
                {
                    WriteJson(context, 404, new { error = "Not found" });
                    return;
                }

                // Only a GET lists all sessions; any other method on /api/sessions reaches the
                // lookup below with no id and gets "Session not found".
                if (parts.Length == 2 && request.HttpMethod == "GET")
                {
                    WriteJson(context, 200, EditorSessionStore.GetAll());
                    return;
                }

                // The id segment is unescaped because AbsolutePath keeps percent escapes.
                var session = parts.Length >= 3 ? EditorSessionStore.Get(Uri.UnescapeDataString(parts[2])) : null;
                if (session == null)
                {
                    WriteJson(context, 404, new { error = "Session not found" });
                    return;
                }

                if (parts.Length == 3 && request.HttpMethod == "GET")
                {
                    WriteJson(context, 200, session);
                }
                else if (parts.Length == 3 && request.HttpMethod == "PUT")
                {
                    // A PUT replaces the stored session with the body. The id is taken from the
                    // URL, not the body, and the update time is set by the server.
                    var updated = JsonConvert.DeserializeObject<EditorSession>(ReadBody(request));
                    updated.Id = session.Id;
                    updated.UpdatedAtTicks = DateTime.Now.Ticks;
                    EditorSessionStore.Update(updated);
                    WriteJson(context, 200, updated);
                }
                else if (parts.Length == 4 && parts[3] == "generate" && request.HttpMethod == "POST")
                {
                    // The reply is the whole session, including the new checkpoint.
                    WriteJson(context, 200, await GenerateAsync(session, JObject.Parse(ReadBody(request))).ConfigureAwait(false));
                }
                else
                {
                    WriteJson(context, 404, new { error = "Not found" });
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // A backend 401 from ApiClient is passed on as 401; every other exception becomes
                // a 500 carrying its message.
                WriteJson(context, 401, new { error = ex.Message });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Editor request failed: " + ex.Message);
                WriteJson(context, 500, new { error = ex.Message });
            }
        }

        // A new checkpoint from the chosen one, the prompt and the optional mask (white = the area to change).
        private static async Task<EditorSession> GenerateAsync(EditorSession session, JObject body)
        {
            var checkpointId = (string?)body["checkpointId"];
            // An unknown checkpoint id ends as a 500 with "Checkpoint not found.".
            var source = session.Checkpoints.FirstOrDefault(c => c.Id == checkpointId)
                ?? throw new InvalidOperationException("Checkpoint not found.");

            var request = new ApiRequest
            {
                Image = Convert.FromBase64String(source.ImageBase64 ?? string.Empty),
                Prompt = (string?)body["prompt"] ?? string.Empty
            };
            var mask = (string?)body["maskImage"];
            if (!string.IsNullOrWhiteSpace(mask))
            {
                // The mask string is passed on as received, with its type always set to image/png.
                request.Parameters["maskImage"] = mask!;
                request.Parameters["maskMimeType"] = "image/png";
            }

            // The key is read on every generation, so a later sign-in takes effect. A missing
            // plugin or auth object gives a null key, and ApiClient then sends no Authorization
            // header.
            var apiKey = BrateLinPlugin.Instance?.Auth?.ApiKey;
            var response = await new ApiClient(Configuration.ApiBaseUrl, apiKey).SendRequestAsync(request).ConfigureAwait(false);

            var now = DateTime.Now.Ticks;
            // SourceCheckpointId links the new checkpoint to the one it was made from. A reply
            // without an image is stored as an empty base64 string.
            session.Checkpoints.Add(new EditorCheckpoint
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedAtTicks = now,
                Prompt = request.Prompt,
                MimeType = response.MimeType ?? "image/png",
                ImageBase64 = Convert.ToBase64String(response.ImageData ?? new byte[0]),
                Source = "generate",
                SourceCheckpointId = source.Id
            });
            session.UpdatedAtTicks = now;
            // This is the session object read from the store, now with the new checkpoint, and it
            // is saved back.
            EditorSessionStore.Update(session);
            return session;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            // The body is always decoded as UTF-8, whatever charset the request declares.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void WriteJson(HttpListenerContext context, int status, object value)
        {
            // Serialized with Newtonsoft's default settings, so JSON names match the C# property
            // names.
            Write(context, status, "application/json", JsonConvert.SerializeObject(value));
        }

        private static void Write(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            // The length counts bytes, not characters: "é" is one character but two UTF-8 bytes.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Close finishes the response; each route writes once and then returns.
            context.Response.Close();
        }
    }
}
