// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): the application, the document and its
// settings, with only the members that BrateLin calls. The host program stubs/Rhino drives it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

[assembly: InternalsVisibleTo("Rhino")]

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// A fixed version, not that of a running host.
        /// </summary>
        public static Version Version { get; } = new Version(8, 14, 24345, 15001);

        public static event EventHandler Idle;

        // Lines typed on the command line, read by the host and by point prompts.
        internal static readonly BlockingCollection<string> CommandLine = new BlockingCollection<string>();

        /// <summary>
        /// Writes to standard output, not to Rhino's command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 1.0e-12;
    }

    public class RhinoDoc
    {
        private static uint _nextSerial = 1;

        public static RhinoDoc ActiveDoc { get; internal set; }

        public string Name { get; }
        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public ViewTable Views { get; }
        public ObjectTable Objects { get; } = new ObjectTable();

        internal RhinoDoc()
        {
            Views = new ViewTable(this);
        }
    }

    public class ViewTable
    {
        internal event Action Redrawn;

        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc);
        }

        public RhinoView ActiveView { get; }

        public void Redraw() => Redrawn?.Invoke();
    }

    public class ObjectTable
    {
        internal readonly List<PictureFrame> PictureFrames = new List<PictureFrame>();

        /// <summary>
        /// Ignores asMesh, selfIllumination and embedBitmap, and keeps the frame only for drawing,
        /// not as a document object; an unreadable image file throws here, where Rhino returns
        /// Guid.Empty.
        /// </summary>
        public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
        {
            System.Drawing.Image image;
            using (var source = System.Drawing.Image.FromFile(texturePath))
            {
                image = new System.Drawing.Bitmap(source);
            }

            var frame = new PictureFrame { Id = Guid.NewGuid(), Plane = plane, Width = width, Height = height, Image = image };
            lock (PictureFrames) PictureFrames.Add(frame);
            return frame.Id;
        }
    }

    public class PersistentSettings
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;
        public void SetString(string key, string value) => _values[key] = value ?? string.Empty;
        public bool GetBool(string key, bool defaultValue) => bool.TryParse(GetString(key, null), out var value) ? value : defaultValue;
        public void SetBool(string key, bool value) => SetString(key, value.ToString());
        public int GetInteger(string key, int defaultValue) => int.TryParse(GetString(key, null), out var value) ? value : defaultValue;
        public void SetInteger(string key, int value) => SetString(key, value.ToString());
        public void DeleteItem(string key) => _values.Remove(key);

        // One "key=value" line per setting, both escaped.
        internal void Read(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) _values[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
            }
        }

        internal void Write(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, _values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
    }
}

namespace Rhino.DocObjects
{
    internal class PictureFrame
    {
        public Guid Id;
        public Plane Plane;
        public double Width;
        public double Height;
        public System.Drawing.Image Image;
    }
}
