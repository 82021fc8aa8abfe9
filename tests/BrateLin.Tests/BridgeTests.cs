/*
 * Drives BridgeHelpers and HostImport directly. Message parsing is tried on good, doubly encoded
 * and bad input, compatibility on host name and version, and image import with strings that answer
 * the corner picks in order.
 */
using System;
using System.IO;
using Rhino;
using Xunit;

namespace BrateLin.Tests
{
    // The web panel's bridge: parsing the page's messages and importing images into the document.
    public class BridgeTests
    {
        [Fact]
        public void ParsesAnObjectOrAStringHoldingOneAndDropsTheRest()
        {
            Assert.Equal("importImage", (string)BridgeHelpers.ParseIncomingBridgeMessage("{\"type\":\"importImage\"}")["type"]);
            // The literal is a JSON string whose content is the object. The parser unwraps it once
            // and parses the inner text.
            Assert.Equal("importImage", (string)BridgeHelpers.ParseIncomingBridgeMessage("\"{\\\"type\\\":\\\"importImage\\\"}\"")["type"]);
            // Truncated JSON, an array root and whitespace all give null instead of throwing.
            Assert.Null(BridgeHelpers.ParseIncomingBridgeMessage("{\"type\":"));
            Assert.Null(BridgeHelpers.ParseIncomingBridgeMessage("[1,2]"));
            Assert.Null(BridgeHelpers.ParseIncomingBridgeMessage(" "));
        }

        [Fact]
        public void CompatibilityNeedsRhinoSevenOrNewer()
        {
            // True means compatible. A non-Rhino host fails with the 'only supported' text, and
            // 6.35 is too old.
            Assert.False(HostImport.TryGetCompatibilityError("blender", "8.0.0", out var error));
            Assert.Contains("only supported in Rhino", error);
            Assert.False(HostImport.TryGetCompatibilityError("rhino", "6.35.0", out error));
            // Passing the running host's own version makes this pass under any host version of 7
            // or newer.
            Assert.True(HostImport.TryGetCompatibilityError("Rhino", RhinoApp.Version.ToString(), out error));
        }

        private static string Import(string url, string base64, string mimeType, params string[] corners)
        {
            string error = null;
            // The out parameter is read inside the console callback. The placed object id is
            // discarded.
            TestHost.Console(() => HostImport.TryImportImage(RhinoDoc.ActiveDoc, url, base64, "x.png", mimeType, out _, out error), corners);
            return error;
        }

        [Fact]
        public void ImportRefusesBadPayloadsAndCancelledPicksLeavingNoFile()
        {
            var png = Convert.ToBase64String(TestHost.Png(2, 2, System.Drawing.Color.Red));
            var folder = Path.Combine(TestHost.AppData, "BrateLinRhino", "ImportedImages");
            // A folder that doesn't exist yet counts as zero files. The final count proves that no
            // refused import left a file behind.
            var filesBefore = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;

            Assert.Equal("Missing image payload.", Import(null, " ", "image/png"));
            Assert.Equal("Only image files can be imported.", Import(null, png, "application/pdf"));
            Assert.Equal("Image URL must use HTTPS.", Import("http://images.example/a.png", null, "image/png"));
            // An empty data URL body decodes to 0 bytes and 25 * 1024 * 1024 + 1 gives 26,214,401
            // bytes. Both fall outside 1 byte to 25 MB.
            Assert.Equal("Image must be between 1 byte and 25 MB.", Import(null, "data:image/png;base64,", "image/png"));
            Assert.Equal("Image must be between 1 byte and 25 MB.", Import(null, Convert.ToBase64String(new byte[25 * 1024 * 1024 + 1]), "image/png"));
            // These payloads are valid, so they fail only at corner picking: 'Cancel' aborts, and
            // 1,1 with 1,5 differ only in y, which is still refused.
            Assert.Equal("Image import cancelled.", Import(null, png, "image/png", "Cancel"));
            Assert.Equal("Image placement requires two distinct corners.", Import(null, png, "image/png", "1,1", "1,5"));

            Assert.Equal(filesBefore, Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0);
        }
    }
}
