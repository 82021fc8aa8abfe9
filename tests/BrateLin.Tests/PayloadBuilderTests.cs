/*
 * Checks PayloadBuilder.BuildPayloadJson, which turns an ApiRequest into the request's JSON body.
 * Small requests keep the original bytes as base64. An oversized one is re-encoded as JPEG at full
 * width, mask included, until the JSON fits in 4,200,000 bytes. Empty or undecodable input throws
 * InvalidOperationException. Noise supplies the oversized image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrateLin.Tests
{
    public class PayloadBuilderTests
    {
        /// <summary>
        /// A fixed seed fills every pixel, so the image is the same on each run yet barely
        /// compressible as PNG. At 1100 px that is 1100 * 1100 * 3 = 3,630,000 raw bytes.
        /// </summary>
        private static byte[] Noise(int size)
        {
            var bytes = new byte[size * size * 3];
            new Random(7).NextBytes(bytes);
            using (var bitmap = new Bitmap(size, size, PixelFormat.Format24bppRgb))
            using (var stream = new MemoryStream())
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // Rows are copied one at a time because Stride may include padding beyond size * 3
                // bytes.
                for (var y = 0; y < size; y++) Marshal.Copy(bytes, y * size * 3, data.Scan0 + y * data.Stride, size * 3);
                bitmap.UnlockBits(data);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SmallRequestGoesOutAsItIs()
        {
            var image = TestHost.Png(3, 3, Color.Red);
            // A JPEG reference, used to check that reference mime types are reported as
            // image/jpeg.
            var reference = ImageCompressor.CompressImage(image, 3, 90);
            var json = JObject.Parse(PayloadBuilder.BuildPayloadJson(new ApiRequest
            {
                Image = image,
                Prompt = "a \"quoted\"\nprompt",
                Model = "gpt-image-2",
                Parameters = new Dictionary<string, string> { ["aspectRatio"] = "16:9" },
                ReferenceImages = { reference }
            }));

            // Nothing is recompressed: the image is the exact base64 of the input, and the
            // prompt's quotes and newline survive JSON escaping.
            Assert.Equal(Convert.ToBase64String(image), (string)json["image"]);
            Assert.Equal(("image/png", "a \"quoted\"\nprompt", "gpt-image-2"), ((string)json["mimeType"], (string)json["prompt"], (string)json["model"]));
            Assert.Equal("16:9", (string)json["parameters"]["aspectRatio"]);
            // Each reference becomes an object with data and mimeType.
            Assert.Equal(Convert.ToBase64String(reference), (string)json["referenceImages"][0]["data"]);
            Assert.Equal("image/jpeg", (string)json["referenceImages"][0]["mimeType"]);
        }

        [Fact]
        public void LargeRequestIsCompressedToFitAndKeepsItsMask()
        {
            var image = Noise(1100);
            // Base64 grows data by 4/3, so this confirms that the PNG alone would already push the
            // body past 4,200,000 bytes.
            Assert.True(image.Length * 4 / 3 > 4_200_000);
            var mask = Convert.ToBase64String(TestHost.Png(4, 4, Color.White));
            var payload = PayloadBuilder.BuildPayloadJson(new ApiRequest
            {
                Image = image,
                Prompt = "p",
                Parameters = new Dictionary<string, string> { ["maskImage"] = "data:image/png;base64," + mask }
            });

            // The whole serialized body, counted in UTF-8 bytes, must fit the limit.
            Assert.True(Encoding.UTF8.GetByteCount(payload) <= 4_200_000);
            var json = JObject.Parse(payload);
            Assert.Equal("image/jpeg", (string)json["mimeType"]);
            using (var sent = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)json["image"]))))
                Assert.Equal(1100, sent.Width);
            Assert.Equal("image/jpeg", (string)json["parameters"]["maskMimeType"]);
            // The mask is converted to JPEG too. '/9j/' is the base64 form of the JPEG start bytes
            // FF D8 FF.
            Assert.StartsWith("/9j/", (string)json["parameters"]["maskImage"]);
        }

        [Fact]
        public void MaskIsCarriedWithoutItsDataPrefix()
        {
            var json = JObject.Parse(PayloadBuilder.BuildPayloadJson(new ApiRequest
            {
                Image = TestHost.Png(2, 2, Color.Red),
                Parameters = new Dictionary<string, string> { ["maskImage"] = "data:image/png;base64,AAAA" }
            }));
            // The data URL is split: the text after the comma becomes maskImage and the declared
            // type becomes maskMimeType.
            Assert.Equal(("AAAA", "image/png"), ((string)json["parameters"]["maskImage"], (string)json["parameters"]["maskMimeType"]));
        }

        [Fact]
        public void EmptyOrIncompressibleImagesAreRefused()
        {
            // A zero-length image is refused outright.
            Assert.Throws<InvalidOperationException>(() => PayloadBuilder.BuildPayloadJson(new ApiRequest { Image = new byte[0] }));
            // 4,000,000 random bytes encode to 5,333,336 base64 characters, over the limit. They
            // are not an image, so no re-encoding can shrink them, and the builder throws.
            var notAnImage = new byte[4_000_000];
            new Random(1).NextBytes(notAnImage);
            Assert.Contains("too large even after compression",
                Assert.Throws<InvalidOperationException>(() => PayloadBuilder.BuildPayloadJson(new ApiRequest { Image = notAnImage })).Message);
        }
    }
}
