/*
 * Runs the loaded plug-in end to end through TestHost: registration at load, the AI and web panel
 * commands, bridge messages delivered by navigating the web view, a full generation from the
 * result panel, and the backend debugger dialog. Console returns the text a command or navigation
 * printed, which several asserts search. Viewport captures are compared pixel by pixel against
 * imported or generated images.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rhino;
using Rhino.UI;
using RhinoHost;
using Xunit;

namespace BrateLin.Tests
{
    // The plug-in as the Rhino stand-in loads it: its panels, commands and the jobs they start.
    public class PluginTests
    {
        /// <summary>
        /// Captures the active view as a bitmap for pixel comparisons.
        /// </summary>
        private static Bitmap Viewport() => TestHost.Ui(() => RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap());

        [Fact]
        public void LoadRegistersPanelsEditorServerAndStoredKey()
        {
            var plugin = TestHost.Ui(() => BrateLinPlugin.Instance);
            // The key loaded here is the one AuthManagerTests restores after its run.
            Assert.Equal(TestHost.ApiKey, plugin.Auth.ApiKey);
            Assert.NotNull(plugin.EditorServer);
            // Each panel name opens a panel of the expected type.
            Assert.IsType<ResultPanel>(TestHost.Ui(() => Program.OpenPanel("Nano Banana")));
            Assert.IsType<WebViewPanel>(TestHost.Ui(() => Program.OpenPanel("BrateLin AI")));
        }

        [Fact]
        public async Task AICommandStartsTheEditorServer()
        {
            // After the AI command, the editor page is served at the server root.
            TestHost.Console(() => Program.Execute("AI"));
            using (var http = new HttpClient())
                Assert.Contains("BrateLin AI Editor", await http.GetStringAsync("http://127.0.0.1:17171/"));
        }

        [Fact]
        public void NanoBananaOpensTheWebPanelSignedIn()
        {
            TestHost.Console(() => Program.Execute("NanoBanana"));
            // The panel is visible, and its URL carries the API key as a token parameter, so the
            // page opens signed in.
            Assert.True(TestHost.Ui(() => Panels.IsPanelVisible(WebViewPanel.PanelId)));
            var webView = TestHost.Ui(() => (Eto.Forms.WebView)((WebViewPanel)Program.OpenPanel("BrateLin AI")).Content);
            Assert.Contains("token=" + TestHost.ApiKey, webView.Url.ToString());
            // WebView is also accepted as a command name.
            Assert.DoesNotContain("Unknown command", TestHost.Console(() => Program.Execute("WebView")));
        }

        /// <summary>
        /// The JSON is URL-escaped into the data parameter of a custom-scheme URL. Setting Url
        /// inside Console delivers the message and captures the reply printed for it, and corners
        /// answer the placement picks.
        /// </summary>
        private static string SendBridgeMessage(object message, params string[] corners)
        {
            var webView = TestHost.Ui(() => (Eto.Forms.WebView)((WebViewPanel)Program.OpenPanel("BrateLin AI")).Content);
            var data = Uri.EscapeDataString(JsonConvert.SerializeObject(message));
            return TestHost.Console(() => webView.Url = new Uri("bratelin://message?data=" + data), corners);
        }

        [Fact]
        public void ImportImageMessageAddsPictureFrameAndReplies()
        {
            var output = SendBridgeMessage(new
            {
                type = "importImage",
                requestId = "r1",
                imageBase64 = "data:image/png;base64," + Convert.ToBase64String(TestHost.Png(8, 8, Color.Red)),
                fileName = "red.png",
                mimeType = "image/png"
            }, "-30,-20", "-20,-10");

            // The reply echoes requestId, reports success and gives a 36-character GUID for the
            // new object.
            Assert.Matches("\"requestId\":\"r1\",\"success\":true,\"objectId\":\"[0-9a-f-]{36}\"", output);
            using (var view = Viewport())
                Assert.Equal(Color.Red.ToArgb(), view.GetPixel(400 - 250, 300 + 150).ToArgb()); // world (-25, -15)
        }

        [Fact]
        public void ImportOfNonImageRepliesErrorAndAddsNothing()
        {
            string before;
            // The whole capture is serialized, so any added object would change the comparison.
            using (var view = Viewport()) before = Convert.ToBase64String((byte[])new ImageConverter().ConvertTo(view, typeof(byte[])));

            var output = SendBridgeMessage(new { type = "importImage", requestId = "r2", imageBase64 = "aGVsbG8=", fileName = "a.txt", mimeType = "text/plain" });

            // A refused import still replies, with success false, a null objectId and the error
            // text.
            Assert.Contains("\"requestId\":\"r2\",\"success\":false,\"objectId\":null,\"error\":\"Only image files can be imported.\"", output);
            using (var view = Viewport())
                Assert.Equal(before, Convert.ToBase64String((byte[])new ImageConverter().ConvertTo(view, typeof(byte[]))));
        }

        [Fact]
        public void GenerateShowsTheInvertedViewportAndPersistsHistory()
        {
            var panel = (ResultPanel)TestHost.Ui(() => Program.OpenPanel("Nano Banana"));
            // Counting first makes the check independent of history saved by earlier tests.
            var before = ResultHistoryStorage.Load().Count;
            var run = TestHost.Ui(() =>
            {
                // The generation task is handed out of the callback so the test can wait on it.
                var running = panel.RunPromptAsync("turn the lights off");
                // Ctrl+Enter while the generation runs starts no second one.
                var prompt = HistorySectionTests.All(panel.NativeControl).OfType<System.Windows.Forms.TextBox>().Single(t => t.Multiline);
                // OnKeyDown is protected, so reflection raises Ctrl+Enter as if it were typed into
                // the multiline prompt box.
                typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(prompt, new object[] { new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Enter) });
                return running;
            });
            // Waits up to 60 seconds. The extra second gives the history write after the task time
            // to finish, and before + 1 then shows only one generation ran.
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
            Thread.Sleep(1000);
            Assert.Equal(before + 1, ResultHistoryStorage.Load().Count);

            // First() is the newest item, since history loads newest first.
            var item = ResultHistoryStorage.Load().First();
            Assert.Equal("turn the lights off", item.Prompt);
            Assert.Contains("turn the lights off", item.ResponseText);
            using (var view = Viewport())
            using (var result = new Bitmap(new MemoryStream(item.ImageData)))
            {
                var original = view.GetPixel(5, 5);
                // Each channel is inverted, e.g. (40,50,60) becomes (215,205,195), which ties the
                // result to the captured viewport.
                Assert.Equal(Color.FromArgb(255 - original.R, 255 - original.G, 255 - original.B).ToArgb(), result.GetPixel(5, 5).ToArgb());
            }
        }

        [Fact]
        public void DebuggerReportProbesTheServersAndUploads()
        {
            TestHost.Console(() => Program.Execute("AI"));
            // Counted first, so exactly one new upload is required.
            var uploads = TestHost.Backend.DiagnosticsReports.Count;
            var dialog = TestHost.Ui(() => { var d = new BackendDebuggerDialog(); d.Show(); return d; });
            var summary = dialog.Controls.OfType<System.Windows.Forms.Label>().Single();
            // Polls every 100 ms for up to 300 tries, about 30 seconds. If the label never reads
            // 'Diagnostics complete.', the asserts below run on partial text.
            for (var i = 0; i < 300 && TestHost.Ui(() => summary.Text) != "Diagnostics complete."; i++) Thread.Sleep(100);
            // The report is read and the dialog closed in the same callback.
            var report = TestHost.Ui(() => { var text = dialog.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text; dialog.Close(); return text; });

            // The report lists the base URL, the HTTP probe results and a write test, and the
            // uploaded copy also carries the editor server section.
            Assert.Contains("Base URL:           " + TestHost.Backend.BaseUrl, report);
            Assert.Contains("HTTP: 200 OK", report);
            Assert.Contains("HTTP GET /: 200 OK", report);
            Assert.Contains("Write test:  OK", report);
            Assert.Equal(uploads + 1, TestHost.Backend.DiagnosticsReports.Count);
            Assert.Contains("=== Editor Server (port 17171) ===", TestHost.Backend.DiagnosticsReports.Last().Report);
        }
    }
}
