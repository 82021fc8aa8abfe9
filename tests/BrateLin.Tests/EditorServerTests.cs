/*
 * Exercises the editor server over HTTP on its fixed local port and through EditorSessionStore.
 * NewSession runs the AI command, which PluginTests shows starts the server, and then registers a
 * history item as a session. The tests read and write that session as JSON, post a masked generate
 * request and check the stored checkpoints.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrateLin.Tests
{
    public class EditorServerTests
    {
        /// <summary>
        /// The session id is appended directly, with '/generate' after it for generation.
        /// </summary>
        private const string Url = "http://127.0.0.1:17171/api/sessions/";
        /// <summary>
        /// One HttpClient is shared by every test here, as HttpClient is built for reuse.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private static string NewSession(byte[] image)
        {
            TestHost.Console(() => RhinoHost.Program.Execute("AI"));
            // A new Guid per call keeps each test's session apart, since sessions are reused per
            // history item.
            var item = new ResultHistoryItem { Id = Guid.NewGuid().ToString("N"), Prompt = "a house", ResponseText = "done", ImageData = image, MimeType = "image/png", Timestamp = DateTime.Now };
            return BrateLinPlugin.Instance.EditorServer.CreateOrReuseSession(item);
        }

        [Fact]
        public void OneSessionPerHistoryItem()
        {
            var image = TestHost.Png(4, 4, Color.Blue);
            var item = new ResultHistoryItem { Id = Guid.NewGuid().ToString("N"), Prompt = "a house", ImageData = image, MimeType = "image/png" };
            var server = TestHost.Ui(() => BrateLinPlugin.Instance.EditorServer);

            // A second call with the same item returns the same id, and the store holds exactly
            // one session with it.
            var id = server.CreateOrReuseSession(item);
            Assert.Equal(id, server.CreateOrReuseSession(item));

            var session = Assert.Single(EditorSessionStore.GetAll(), s => s.Id == id);
            var checkpoint = Assert.Single(session.Checkpoints);
            // The first checkpoint copies the item's prompt and image (as base64) and is marked
            // 'history'.
            Assert.Equal(("a house", "history", Convert.ToBase64String(image)), (checkpoint.Prompt, checkpoint.Source, checkpoint.ImageBase64));
        }

        [Fact]
        public async Task AnnotationSavedThroughPutIsThereOnGet()
        {
            var id = NewSession(TestHost.Png(4, 4, Color.Blue));
            // A full round trip: GET the session, replace the first checkpoint's annotation
            // layers, and PUT it back. PUT therefore takes the same shape that GET returns.
            var session = JObject.Parse(await Http.GetStringAsync(Url + id));
            session["checkpoints"][0]["annotations"]["layers"] = JArray.Parse("[{\"id\":\"l\",\"objects\":[{\"id\":\"r\",\"type\":\"rect\",\"x\":1,\"y\":2,\"width\":3,\"height\":4,\"stroke\":\"#ff3b30\"}]}]");
            var put = await Http.PutAsync(Url + id, new StringContent(session.ToString(), Encoding.UTF8, "application/json"));
            Assert.True(put.IsSuccessStatusCode);

            var rect = JObject.Parse(await Http.GetStringAsync(Url + id))["checkpoints"][0]["annotations"]["layers"][0]["objects"][0];
            Assert.Equal(("rect", 3.0, "#ff3b30"), ((string)rect["type"], (double)rect["width"], (string)rect["stroke"]));
            // An unknown id answers 404.
            Assert.Equal(404, (int)(await Http.GetAsync(Url + "missing")).StatusCode);
        }

        [Fact]
        public async Task GenerateAddsACheckpointInvertedInsideTheMask()
        {
            var id = NewSession(TestHost.Png(4, 4, Color.Blue));
            var first = EditorSessionStore.Get(id).Checkpoints[0].Id;
            string mask;
            // A 4x4 black mask whose left half (x 0 and 1) is white, sent as a PNG data URL.
            using (var bitmap = new Bitmap(4, 4))
            using (var g = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.White, 0, 0, 2, 4);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                mask = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }

            var body = new JObject { ["checkpointId"] = first, ["prompt"] = "make it yellow", ["maskImage"] = mask };
            var answer = await Http.PostAsync(Url + id + "/generate", new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            // The reply is the updated session, and the new checkpoint is the last one in it.
            var created = JObject.Parse(await answer.Content.ReadAsStringAsync())["checkpoints"].Last;

            Assert.Equal(("generate", first, "make it yellow"), ((string)created["source"], (string)created["sourceCheckpointId"], (string)created["prompt"]));
            using (var result = new Bitmap(new MemoryStream(Convert.FromBase64String((string)created["image"]))))
            {
                // (0,1) lies in the white half, so blue (0,0,255) became its inverse, yellow
                // (255,255,0). (3,1) is in the black half and stays blue, so only the white part
                // is edited.
                Assert.Equal(Color.Yellow.ToArgb(), result.GetPixel(0, 1).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(3, 1).ToArgb());
            }
            // The original checkpoint plus the generated one.
            Assert.Equal(2, EditorSessionStore.Get(id).Checkpoints.Count);
        }
    }
}
