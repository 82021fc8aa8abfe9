using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using BrateLinServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrateLin.Tests
{
    // The backend stand-in and the Rhino stand-in with the plug-in, started once for the tests that need them;
    // the plug-in finds the key that the backend issued in its local config file.
    public static class TestHost
    {
        /// <summary>
        /// Lazy starts the backend and host once for all tests, even when first touched from
        /// several threads.
        /// </summary>
        private static readonly Lazy<BackendServer> Started = new Lazy<BackendServer>(Start);

        public static BackendServer Backend => Started.Value;
        public static string ApiKey { get; private set; }
        public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        private static BackendServer Start()
        {
            var backend = new BackendServer(0);
            backend.Start();
            // The base URL, the key and the config file must all exist before the host loads the
            // plug-in, because the plug-in reads them on load.
            Environment.SetEnvironmentVariable("BRATELIN_API_BASE_URL", backend.BaseUrl);
            ApiKey = backend.SignIn("tests");
            Directory.CreateDirectory(Path.Combine(AppData, "BrateLinRhino"));
            File.WriteAllText(Path.Combine(AppData, "BrateLinRhino", "config.txt"), ApiKey);

            var host = new Thread(() => RhinoHost.Program.Run(typeof(BrateLinPlugin).Assembly.Location, readCommandLine: false)) { IsBackground = true };
            // WinForms UI needs a single-threaded apartment thread.
            host.SetApartmentState(ApartmentState.STA);
            host.Start();
            // The host gets 60 s to report ready, or every dependent test fails with a timeout.
            if (!RhinoHost.Program.Ready.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The Rhino stand-in did not start.");
            return backend;
        }

        // Runs on the host's UI thread, as the plug-in's own code runs.
        public static T Ui<T>(Func<T> func)
        {
            // Touching Backend makes sure the host is running before anything is invoked on it.
            _ = Backend;
            var result = default(T);
            // Invoke blocks until the delegate finishes, so result is set before it is returned.
            Eto.Forms.Application.Instance.Invoke(() => result = func());
            return result;
        }

        // What a command prints, with lines typed on the command line for its prompts.
        public static string Console(Action action, params string[] typed)
        {
            // The lines are queued before the action runs so that its prompts find them waiting.
            foreach (var line in typed) RhinoHost.Program.Type(line);
            var output = new StringWriter();
            var previous = System.Console.Out;
            // Output may come from other threads, so the writer is synchronized. The original
            // writer is always restored.
            System.Console.SetOut(TextWriter.Synchronized(output));
            try { Ui(() => { action(); return 0; }); }
            finally { System.Console.SetOut(previous); }
            return output.ToString();
        }

        public static byte[] Png(int width, int height, Color color)
        {
            // Draws a solid-colour bitmap of the given size and returns it as PNG bytes.
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                g.Clear(color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
