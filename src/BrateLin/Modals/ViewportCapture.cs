using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using BrateLin;

namespace BrateLin
{
    /// <summary>
    /// Handles capturing the current Rhino 3D viewport as an image.
    /// </summary>
    public static class ViewportCapture
    {
        /// <summary>
        /// Captures the active viewport and returns it as an encoded image byte array.
        /// </summary>
        /// <returns>Image data as byte array, or null if capture fails</returns>
        public static byte[] CaptureActiveViewport()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("BrateLin: No active document.");
                return null;
            }

            var activeView = doc.Views.ActiveView;
            if (activeView == null)
            {
                RhinoApp.WriteLine("BrateLin: No active viewport.");
                return null;
            }

            // Capture the viewport to a bitmap
            var bitmap = activeView.CaptureToBitmap();
            if (bitmap == null)
            {
                RhinoApp.WriteLine("BrateLin: Failed to capture viewport bitmap.");
                return null;
            }

            // Encode the bitmap using the configured image format
            try
            {
                using (var stream = new MemoryStream())
                {
                    // The comparison is exact and case-sensitive, so any value other than "jpeg"
                    // (for example "JPEG" or "png") produces PNG.
                    var format = Configuration.ImageFormat == "jpeg"
                        ? System.Drawing.Imaging.ImageFormat.Jpeg
                        : System.Drawing.Imaging.ImageFormat.Png;
                    bitmap.Save(stream, format);
                    return stream.ToArray();
                }
            }
            finally
            {
                // The bitmap is released whether or not encoding succeeds. An exception from Save
                // still reaches the caller, because only the earlier checks return null.
                bitmap.Dispose();
            }
        }
    }
}
