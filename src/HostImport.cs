/*
 * Imports an image into the open Rhino document as a picture frame. First it checks the inputs.
 * Next it gets the bytes from an HTTPS URL or from base64 text and stores them under a unique name
 * in the user's ImportedImages folder. It confirms the file decodes as an image and asks the user
 * for a rectangle to place it. A committed flag decides, in finally, whether the stored file is
 * deleted after any failure or kept for the frame that uses it.
 */
using System;
using System.IO;
using System.Net.Http;
using Rhino;
using Rhino.Geometry;

namespace BrateLin
{
    internal static class HostImport
    {
        internal const string CapabilityName = "importImage";
        internal const string SupportedAppName = "rhino";
        /// <summary>
        /// The check uses System.Version ordering, so 7.0.20314.3000 fails while 7.1 or 8.0 passes.
        /// </summary>
        internal static readonly Version MinimumRhinoVersion = new Version(7, 0, 20314, 3001);
        /// <summary>
        /// This is 26,214,400 bytes.
        /// </summary>
        private const int MaxImageBytes = 25 * 1024 * 1024;

        internal static bool TryGetCompatibilityError(string appName, string appVersion, out string error)
        {
            if (!string.Equals(appName, SupportedAppName, StringComparison.OrdinalIgnoreCase))
            {
                error = "Image import is only supported in Rhino. Update the host application to a supported Rhino version.";
                return false;
            }

            // A host version that does not parse, such as "7 SR1", fails the same way as an old
            // one.
            if (!Version.TryParse(appVersion, out var version) || version < MinimumRhinoVersion)
            {
                error = $"Image import requires Rhino {MinimumRhinoVersion} or newer. Please update Rhino and the BrateLin plugin.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns false with a message in error for every failure, including exceptions. On
        /// success error is empty and objectId holds the new frame. The user is prompted for
        /// placement only after the bytes are fetched, checked, saved and decoded.
        /// </summary>
        internal static bool TryImportImage(RhinoDoc document, string? imageUrl, string? imageBase64, string? fileName, string? mimeType, out Guid objectId, out string error)
        {
            objectId = Guid.Empty;
            error = string.Empty;
            string? path = null;
            // Stays false until the frame exists, so the finally block knows to delete the saved
            // file.
            var committed = false;

            try
            {
                if (document is null)
                {
                    error = "No Rhino document is open.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(imageUrl) && string.IsNullOrWhiteSpace(imageBase64))
                {
                    error = "Missing image payload.";
                    return false;
                }

                // A missing MIME type is allowed; a value such as "text/plain" is rejected before
                // any download.
                if (!string.IsNullOrWhiteSpace(mimeType) && !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Only image files can be imported.";
                    return false;
                }

                byte[] bytes;
                // When both are given, the URL is used and the base64 text is ignored.
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    // A relative or invalid URL throws here, and the catch turns it into an import
                    // failure.
                    var uri = new Uri(imageUrl, UriKind.Absolute);
                    // Plain HTTP is allowed only for localhost or 127.0.0.1.
                    if (uri.Scheme != Uri.UriSchemeHttps && !IsLocalDevelopmentUri(uri))
                    {
                        error = "Image URL must use HTTPS.";
                        return false;
                    }

                    using (var client = new HttpClient())
                    {
                        // Blocks until the whole download finishes; network errors are reported by
                        // the catch below.
                        bytes = client.GetByteArrayAsync(uri).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    var raw = imageBase64!;
                    // Removes a data-URL prefix, so "data:image/png;base64,AAAA" becomes "AAAA".
                    // Invalid base64 throws a FormatException that the catch reports.
                    var comma = raw.IndexOf(',');
                    if (comma >= 0)
                    {
                        raw = raw.Substring(comma + 1);
                    }

                    bytes = Convert.FromBase64String(raw);
                }

                // The size limit is checked only after the full download or decode.
                if (bytes.Length == 0 || bytes.Length > MaxImageBytes)
                {
                    error = "Image must be between 1 byte and 25 MB.";
                    return false;
                }

                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BrateLinRhino",
                    "ImportedImages");
                Directory.CreateDirectory(directory);

                // The bytes are written before any checks of the image content, which is why the
                // finally block must remove the file on a later failure.
                path = Path.Combine(directory, BuildPersistentFileName(fileName, mimeType));
                File.WriteAllBytes(path, bytes);

                // Image.FromFile throws when the bytes are not a decodable image, so bad data is
                // rejected before the user is prompted. Disposing it at the end of the using block
                // releases the file before Rhino keeps referring to it.
                using (System.Drawing.Image.FromFile(path))
                {
                    if (!TryGetPictureFramePlacement(document, out var placementPlane, out var placementWidth, out var placementHeight, out error))
                    {
                        return false;
                    }

                    objectId = document.Objects.AddPictureFrame(placementPlane, path, true, placementWidth, placementHeight, true, true);
                }

                // An empty id means Rhino did not add the frame.
                if (objectId == Guid.Empty)
                {
                    error = "Rhino could not add the image to the document.";
                    return false;
                }

                // After this point the file is kept, because the new picture frame references it
                // by path.
                committed = true;
                document.Views.Redraw();
                return true;
            }
            catch (Exception ex)
            {
                error = string.Format("Failed to import image: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (!committed && !string.IsNullOrEmpty(path))
                {
                    // A failed delete is ignored so that the original error message is returned
                    // unchanged.
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Asks the user for a rectangle and derives the frame plane and size from it. For corners
        /// (0,0,0), (4,0,0), (4,3,0) and (0,3,0), the width is 4 and the height is 3. The plane's
        /// origin is the first corner, with its x axis along the first edge.
        /// </summary>
        private static bool TryGetPictureFramePlacement(
            RhinoDoc document,
            out Plane placementPlane,
            out double width,
            out double height,
            out string error)
        {
            placementPlane = Plane.WorldXY;
            width = 0.0;
            height = 0.0;
            error = string.Empty;

            var view = document.Views.ActiveView;
            if (view is null)
            {
                error = "No active Rhino view is available for image placement.";
                return false;
            }

            // Cancelling the prompt or getting fewer than four corners is reported as a cancelled
            // import.
            if (Rhino.Input.RhinoGet.GetRectangle("First corner", out var corners) != Rhino.Commands.Result.Success ||
                corners is null ||
                corners.Length < 4)
            {
                error = "Image import cancelled.";
                return false;
            }

            var origin = corners[0];
            var xVector = corners[1] - origin;
            var yVector = corners[3] - origin;
            width = xVector.Length;
            height = yVector.Length;

            // A rectangle with a zero-length side cannot define a plane, so it is rejected.
            if (width <= RhinoMath.ZeroTolerance || height <= RhinoMath.ZeroTolerance)
            {
                error = "Image placement requires two distinct corners.";
                return false;
            }

            placementPlane = new Plane(origin, xVector, yVector);
            return true;
        }

        /// <summary>
        /// Path.GetFileName drops directory parts, so "../x/photo.jpg" becomes "photo.jpg". Invalid
        /// characters become '_'. A GUID keeps names unique: "photo.jpg" gives "photo-&lt;32
        /// hex&gt;.jpg", and no name with image/webp gives "imported-image-&lt;32 hex&gt;.webp".
        /// </summary>
        private static string BuildPersistentFileName(string? fileName, string? mimeType)
        {
            var safeName = string.IsNullOrWhiteSpace(fileName)
                ? "imported-image"
                : Path.GetFileName(fileName!.Trim());

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '_');
            }

            if (string.IsNullOrWhiteSpace(Path.GetExtension(safeName)))
            {
                safeName += GetExtensionFromMimeType(mimeType);
            }

            return Path.GetFileNameWithoutExtension(safeName) + "-" + Guid.NewGuid().ToString("N")
                + Path.GetExtension(safeName);
        }

        /// <summary>
        /// Only jpeg, webp and gif are mapped. Anything else, including "image/jpg" or a missing
        /// type, gets ".png".
        /// </summary>
        private static string GetExtensionFromMimeType(string? mimeType)
        {
            switch ((mimeType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "image/jpeg": return ".jpg";
                case "image/webp": return ".webp";
                case "image/gif": return ".gif";
                default: return ".png";
            }
        }

        private static bool IsLocalDevelopmentUri(Uri uri) =>
            uri.Scheme == Uri.UriSchemeHttp &&
            (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase));
    }
}
