/*
 * Persists editor sessions as one indented JSON array in the user's application-data folder and
 * serves them through an in-memory dictionary keyed by session Id. Every public method locks that
 * dictionary, loads the file lazily on first use, then reads or upserts. Each write rewrites the
 * whole file, newest UpdatedAtTicks first. A lookup that misses, and every GetAll, merge the file
 * back into memory, so changes made to the file since the last read are picked up. The remaining
 * classes define the serialized shape: a session holds checkpoints, each checkpoint holds an
 * annotation document of layers, and each layer holds objects made of points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace BrateLin
{
    public static class EditorSessionStore
    {
        /// <summary>
        /// Doubles as the lock object for all access, so the dictionary and _loaded are only
        /// touched under that lock; keys use the default case-sensitive string comparer.
        /// </summary>
        private static readonly Dictionary<string, EditorSession> Sessions = new Dictionary<string, EditorSession>();
        private static readonly string StorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateLin", "history");
        private static readonly string StoragePath = Path.Combine(StorageDir, "editor-sessions.json");
        /// <summary>
        /// Clear leaves this set and writes an empty array, so no stale entries come back on a
        /// later load.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Upserts by Id and writes the file at once; a null Id makes the dictionary indexer throw,
        /// and a failed write propagates after the in-memory entry has already changed.
        /// </summary>
        public static void Add(EditorSession session)
        {
            lock (Sessions)
            {
                EnsureLoadedLocked();
                Sessions[session.Id] = session;
                SaveLocked();
            }
        }

        public static EditorSession Get(string sessionId)
        {
            lock (Sessions)
            {
                EnsureLoadedLocked();
                EditorSession session;
                // A null id is looked up as the empty string; a miss triggers one reload before
                // giving up.
                if (!Sessions.TryGetValue(sessionId ?? string.Empty, out session))
                {
                    // Reload from disk in case the file changed since it was last read.
                    LoadFromDiskLocked();
                    // The reload only adds or replaces entries, so a second miss returns null.
                    Sessions.TryGetValue(sessionId ?? string.Empty, out session);
                }
                return session;
            }
        }

        /// <summary>
        /// Same upsert-and-save behaviour as Add.
        /// </summary>
        public static void Update(EditorSession session)
        {
            lock (Sessions)
            {
                EnsureLoadedLocked();
                Sessions[session.Id] = session;
                SaveLocked();
            }
        }

        public static List<EditorSession> GetAll()
        {
            lock (Sessions)
            {
                EnsureLoadedLocked();
                // Merges the file over memory on every call: file entries replace same-Id entries,
                // and entries only in memory stay. The result is a new list, e.g. ticks 300, 100,
                // 200 come back as 300, 200, 100.
                LoadFromDiskLocked();
                return Sessions.Values.OrderByDescending(s => s.UpdatedAtTicks).ToList();
            }
        }

        public static void Clear()
        {
            lock (Sessions)
            {
                // Empties memory and overwrites the file with an empty JSON array rather than
                // deleting it.
                Sessions.Clear();
                SaveLocked();
            }
        }

        /// <summary>
        /// Callers must already hold the lock; the flag is set only after a load that does not
        /// throw, so a malformed file is read again on the next call.
        /// </summary>
        private static void EnsureLoadedLocked()
        {
            if (_loaded) return;
            LoadFromDiskLocked();
            _loaded = true;
        }

        private static void LoadFromDiskLocked()
        {
            // A missing file leaves memory untouched, so a new store starts empty until the first
            // save creates the file.
            if (!File.Exists(StoragePath)) return;
            var json = File.ReadAllText(StoragePath, Encoding.UTF8);
            // A file holding just null deserializes to null and is treated as empty; malformed
            // JSON throws out of the calling public method, and the lock statement releases the
            // lock.
            var items = JsonConvert.DeserializeObject<List<EditorSession>>(json) ?? new List<EditorSession>();
            foreach (var s in items)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Id)) continue;
                // An explicit null in the JSON overrides the property initializer, so it is reset
                // to an empty list here.
                if (s.Checkpoints == null) s.Checkpoints = new List<EditorCheckpoint>();
                Sessions[s.Id] = s;
            }
        }

        private static void SaveLocked()
        {
            // CreateDirectory builds the whole nested path when needed.
            if (!Directory.Exists(StorageDir))
                Directory.CreateDirectory(StorageDir);
            var json = JsonConvert.SerializeObject(
                Sessions.Values.OrderByDescending(s => s.UpdatedAtTicks).ToList(),
                Formatting.Indented);
            // Rewrites the entire file on every save; the order matches what GetAll returns.
            File.WriteAllText(StoragePath, json, Encoding.UTF8);
        }
    }

    public class EditorSession
    {
        [JsonProperty("sessionId")]
        public string Id { get; set; }
        [JsonProperty("createdAt")]
        public long CreatedAtTicks { get; set; }
        [JsonProperty("updatedAt")]
        public long UpdatedAtTicks { get; set; }
        [JsonProperty("prompt")]
        public string Prompt { get; set; }
        [JsonProperty("responseText")]
        public string ResponseText { get; set; }
        [JsonProperty("checkpoints")]
        public List<EditorCheckpoint> Checkpoints { get; set; } = new List<EditorCheckpoint>();
    }

    public class EditorCheckpoint
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("createdAt")]
        public long CreatedAtTicks { get; set; }
        [JsonProperty("prompt")]
        public string Prompt { get; set; }
        [JsonProperty("mimeType")]
        public string MimeType { get; set; }
        [JsonProperty("image")]
        public string ImageBase64 { get; set; }
        [JsonProperty("source")]
        public string Source { get; set; }
        [JsonProperty("sourceCheckpointId")]
        public string SourceCheckpointId { get; set; }
        [JsonProperty("annotations")]
        public EditorAnnotationDocument Annotations { get; set; } = new EditorAnnotationDocument();
    }

    public class EditorAnnotationDocument
    {
        [JsonProperty("version")]
        public int Version { get; set; } = 1;
        /// <summary>
        /// Defaults to local time at construction; a value present in the JSON replaces it during
        /// deserialization.
        /// </summary>
        [JsonProperty("updatedAt")]
        public long UpdatedAtTicks { get; set; } = DateTime.Now.Ticks;
        [JsonProperty("activeTool")]
        public string ActiveTool { get; set; }
        [JsonProperty("zoom")]
        public double Zoom { get; set; } = 1;
        [JsonProperty("panX")]
        public double PanX { get; set; }
        [JsonProperty("panY")]
        public double PanY { get; set; }
        [JsonProperty("layers")]
        public List<EditorAnnotationLayer> Layers { get; set; } = new List<EditorAnnotationLayer>();
    }

    public class EditorAnnotationLayer
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("visible")]
        public bool Visible { get; set; } = true;
        [JsonProperty("locked")]
        public bool Locked { get; set; }
        [JsonProperty("zIndex")]
        public int ZIndex { get; set; }
        [JsonProperty("objects")]
        public List<EditorAnnotationObject> Objects { get; set; } = new List<EditorAnnotationObject>();
    }

    public class EditorAnnotationObject
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("x")]
        public double X { get; set; }
        [JsonProperty("y")]
        public double Y { get; set; }
        [JsonProperty("width")]
        public double Width { get; set; }
        [JsonProperty("height")]
        public double Height { get; set; }
        [JsonProperty("radiusX")]
        public double RadiusX { get; set; }
        [JsonProperty("radiusY")]
        public double RadiusY { get; set; }
        [JsonProperty("points")]
        public List<EditorAnnotationPoint> Points { get; set; } = new List<EditorAnnotationPoint>();
        [JsonProperty("stroke")]
        public string StrokeColor { get; set; }
        [JsonProperty("fill")]
        public string FillColor { get; set; }
        [JsonProperty("strokeWidth")]
        public double StrokeWidth { get; set; } = 2;
        [JsonProperty("fontSize")]
        public double FontSize { get; set; } = 14;
        [JsonProperty("text")]
        public string Text { get; set; }
        /// <summary>
        /// Holds arbitrary extra JSON for the object and stays null unless the JSON provides it.
        /// </summary>
        [JsonProperty("metadata")]
        public Newtonsoft.Json.Linq.JObject Metadata { get; set; }
    }

    public class EditorAnnotationPoint
    {
        [JsonProperty("x")]
        public double X { get; set; }
        [JsonProperty("y")]
        public double Y { get; set; }
    }
}
