/*
 * Decodes an image from bytes and scales it to fit maxDimension on its longer side, keeping the
 * aspect ratio and never enlarging. It redraws the image with high-quality resampling and returns
 * it as JPEG at a clamped quality. Images already within the limit keep their size but are still
 * re-encoded. Any exception, including undecodable input, returns the source array itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace BrateLin
{
    /// <summary>
    /// Downsizes an image to a maximum dimension and re-encodes it as JPEG.
    /// </summary>
    public static class ImageCompressor
    {
        public static byte[] CompressImage(byte[] source, int maxDimension, long jpegQuality)
        {
            try
            {
                using (var inputStream = new MemoryStream(source, writable: false))
                using (var image = System.Drawing.Image.FromStream(inputStream, useEmbeddedColorManagement: true, validateImageData: true))
                {
                    // Capping the scale at 1 prevents enlarging: 4000x3000 with maxDimension 1024
                    // gives scale 0.256 and a 1024x768 target, while 800x600 stays 800x600.
                    var scale = Math.Min(1.0, (double)maxDimension / Math.Max(image.Width, image.Height));
                    // Math.Max keeps each side at least one pixel, so a maxDimension of 0 or less
                    // yields a 1x1 image.
                    var targetW = Math.Max(1, (int)Math.Round(image.Width * scale));
                    var targetH = Math.Max(1, (int)Math.Round(image.Height * scale));

                    using (var resized = new Bitmap(targetW, targetH))
                    {
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(image, 0, 0, targetW, targetH);
                        }

                        using (var outputStream = new MemoryStream())
                        {
                            var jpeg = GetJpegEncoder();
                            // Without a registered JPEG encoder the format's default quality is
                            // used, and jpegQuality is ignored.
                            if (jpeg == null)
                            {
                                resized.Save(outputStream, ImageFormat.Jpeg);
                            }
                            else
                            {
                                // Clamped to the range 10 to 95: a requested 100 becomes 95, and 5
                                // becomes 10.
                                var q = Math.Max(10L, Math.Min(95L, jpegQuality));
                                using (var parameters = new EncoderParameters(1))
                                {
                                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, q);
                                    resized.Save(outputStream, jpeg, parameters);
                                }
                            }
                            // ToArray copies the written bytes, so the result stays valid after
                            // the stream is disposed.
                            return outputStream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                // On any failure, fall back to the original bytes untouched.
                return source;
            }
        }

        /// <summary>
        /// Scans the installed encoders for the JPEG format GUID and returns null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            var encoders = ImageCodecInfo.GetImageEncoders();
            foreach (var enc in encoders)
            {
                if (enc.FormatID == ImageFormat.Jpeg.Guid)
                    return enc;
            }
            return null;
        }
    }
}
