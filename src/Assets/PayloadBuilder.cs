/*
 * Turns an ApiRequest into a hand-built JSON request body and keeps that body under a byte budget.
 * The body carries a base64 viewport image, optional reference images, an optional mask and the
 * prompt. BuildPayloadJson first serializes the images as given. If the UTF-8 size exceeds the
 * target, it re-encodes every image through a series of smaller, lower-quality presets and
 * rebuilds the whole body with BuildPayloadJsonString each time. The mask travels inside the
 * parameters dictionary, so GetMaskImage pulls it out and NormalizeBase64 strips any data-URL
 * prefix before it is recompressed or sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;

namespace BrateLin
{
    public static class PayloadBuilder
    {
        /// <summary>
        /// This is the ceiling above which the request is refused. A payload between
        /// TargetPayloadBytes and this value is still sent when no preset gets under the target.
        /// </summary>
        private const int NextJsPayloadHardLimitBytes = 4_500_000;
        /// <summary>
        /// This is the size the compression loop aims for, with headroom below the hard limit.
        /// Base64 inflates bytes by 4/3, so a 3,000,000-byte image alone becomes about 4,000,000
        /// characters.
        /// </summary>
        private const int TargetPayloadBytes = 4_200_000;

        public static string BuildPayloadJson(ApiRequest request)
        {
            // Only the main image is mandatory; reference images and the mask are optional.
            if (request.Image == null || request.Image.Length == 0)
            {
                throw new InvalidOperationException("Viewport image is empty.");
            }

            // The main image's MIME type is sniffed from its bytes. The configured format only
            // decides the fallback, used when the header matches none of the known signatures.
            var main = new PreparedImage
            {
                Base64 = Convert.ToBase64String(request.Image),
                MimeType = DetectMimeType(request.Image, Configuration.ImageFormat == "jpeg" ? "image/jpeg" : "image/png")
            };

            var refs = new List<PreparedImage>();
            if (request.ReferenceImages != null)
            {
                foreach (var ri in request.ReferenceImages)
                {
                    if (ri != null && ri.Length > 0)
                    {
                        refs.Add(new PreparedImage
                        {
                            Base64 = Convert.ToBase64String(ri),
                            MimeType = DetectMimeType(ri, "image/png")
                        });
                    }
                }
            }

            // The mask is read once from the parameters and reused by every compression attempt
            // below.
            var mask = GetMaskImage(request.Parameters);

            // In this uncompressed attempt, a body that already fits the target is sent with the
            // images at full quality.
            var payload = BuildPayloadJsonString(request, main, refs, mask.Base64, mask.MimeType, !string.IsNullOrWhiteSpace(mask.Base64));
            if (Encoding.UTF8.GetByteCount(payload) <= TargetPayloadBytes)
            {
                return payload;
            }

            // Presets step dimension and JPEG quality down together and are tried in order, so the
            // first one that fits is the least degraded.
            var presets = new[]
            {
                new CompressionPreset { MaxDimension = 2048, JpegQuality = 86 },
                new CompressionPreset { MaxDimension = 1920, JpegQuality = 80 },
                new CompressionPreset { MaxDimension = 1600, JpegQuality = 74 },
                new CompressionPreset { MaxDimension = 1400, JpegQuality = 68 },
                new CompressionPreset { MaxDimension = 1280, JpegQuality = 62 },
                new CompressionPreset { MaxDimension = 1024, JpegQuality = 56 }
            };

            // Tracks the smallest body seen, starting from the uncompressed one, so the fallback
            // after the loop is the closest any attempt came to the target.
            var best = payload;
            var bestSize = Encoding.UTF8.GetByteCount(payload);
            foreach (var preset in presets)
            {
                // Each preset recompresses the original bytes, not the previous preset's output,
                // so quality loss does not build up across attempts.
                var compressedMainBytes = ImageCompressor.CompressImage(request.Image, preset.MaxDimension, preset.JpegQuality);
                var compressedMain = new PreparedImage
                {
                    Base64 = Convert.ToBase64String(compressedMainBytes),
                    MimeType = "image/jpeg"
                };

                var compressedRefs = new List<PreparedImage>();
                if (request.ReferenceImages != null)
                {
                    foreach (var ri in request.ReferenceImages)
                    {
                        if (ri != null && ri.Length > 0)
                        {
                            var compressedRefBytes = ImageCompressor.CompressImage(ri, preset.MaxDimension, preset.JpegQuality);
                            compressedRefs.Add(new PreparedImage
                            {
                                Base64 = Convert.ToBase64String(compressedRefBytes),
                                MimeType = "image/jpeg"
                            });
                        }
                    }
                }

                // The mask is decoded from base64 and recompressed with the same preset. If
                // decoding or compression throws, the normalized original mask and its MIME type
                // are sent instead, so the request still carries a mask.
                var compressedMaskBase64 = string.Empty;
                var compressedMaskMime = "image/jpeg";
                var hasMask = !string.IsNullOrWhiteSpace(mask.Base64);
                if (hasMask)
                {
                    try
                    {
                        var maskBytes = Convert.FromBase64String(mask.Base64);
                        compressedMaskBase64 = Convert.ToBase64String(ImageCompressor.CompressImage(maskBytes, preset.MaxDimension, preset.JpegQuality));
                    }
                    catch
                    {
                        compressedMaskBase64 = mask.Base64;
                        compressedMaskMime = mask.MimeType;
                    }
                }

                var candidate = BuildPayloadJsonString(request, compressedMain, compressedRefs, compressedMaskBase64, compressedMaskMime, hasMask);
                var candidateSize = Encoding.UTF8.GetByteCount(candidate);
                if (candidateSize < bestSize)
                {
                    bestSize = candidateSize;
                    best = candidate;
                }

                // The first candidate at or below the target is returned at once; for example,
                // sizes of 5.1 MB, 4.6 MB and 4.1 MB stop at the third preset.
                if (candidateSize <= TargetPayloadBytes)
                {
                    return candidate;
                }
            }

            // When every preset misses the target, the smallest body is still accepted up to the
            // hard limit: a best of 4,400,000 bytes is returned, while 4,600,000 throws.
            if (bestSize > NextJsPayloadHardLimitBytes)
            {
                throw new InvalidOperationException("Attached images are too large even after compression. Remove some reference images or reduce viewport/image size.");
            }

            return best;
        }

        /// <summary>
        /// Writes keys in a fixed order: image, mimeType and prompt, then parameters,
        /// referenceImages and model only when present. Base64 strings are appended unescaped
        /// because their alphabet holds no characters JSON must escape, while other text goes
        /// through EscapeJsonString.
        /// </summary>
        private static string BuildPayloadJsonString(ApiRequest request, PreparedImage mainImage, List<PreparedImage> referenceImages, string maskBase64, string maskMimeType, bool includeMask)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"image\":\"").Append(mainImage.Base64).Append("\",");
            sb.Append("\"mimeType\":\"").Append(EscapeJsonString(mainImage.MimeType)).Append("\",");
            sb.Append("\"prompt\":\"").Append(EscapeJsonString(request.Prompt ?? string.Empty)).Append('"');

            // The dictionary is copied so the mask overrides below never change the caller's
            // dictionary, and so each compression attempt starts from the same parameters.
            var outgoingParams = request.Parameters != null ? new Dictionary<string, string>(request.Parameters) : new Dictionary<string, string>();
            // Overwrites the raw maskImage and maskMimeType entries with the normalized or
            // recompressed version; a blank MIME type falls back to image/jpeg.
            if (includeMask)
            {
                outgoingParams["maskImage"] = maskBase64;
                outgoingParams["maskMimeType"] = string.IsNullOrWhiteSpace(maskMimeType) ? "image/jpeg" : maskMimeType;
            }
            // The parameters key is left out entirely when there is nothing to send.
            if (outgoingParams.Count > 0)
            {
                sb.Append(",\"parameters\":").Append(DictionaryToJson(outgoingParams));
            }

            if (referenceImages != null && referenceImages.Count > 0)
            {
                sb.Append(",\"referenceImages\":[");
                var first = true;
                foreach (var ri in referenceImages)
                {
                    if (!first) sb.Append(",");
                    sb.Append("{\"data\":\"").Append(ri.Base64).Append("\",\"mimeType\":\"").Append(EscapeJsonString(ri.MimeType)).Append("\"}");
                    first = false;
                }
                sb.Append("]");
            }

            if (!string.IsNullOrEmpty(request.Model))
            {
                sb.Append(",\"model\":\"").Append(EscapeJsonString(request.Model)).Append("\"");
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty pair when there are no parameters, no maskImage key, or only whitespace
        /// in it; callers treat an empty Base64 as no mask.
        /// </summary>
        private static (string Base64, string MimeType) GetMaskImage(Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return (string.Empty, string.Empty);
            }

            if (!parameters.TryGetValue("maskImage", out var maskValue) || string.IsNullOrWhiteSpace(maskValue))
            {
                return (string.Empty, string.Empty);
            }

            var mimeType = "image/png"; // Default if client doesn't specify
            if (parameters.TryGetValue("maskMimeType", out var mtRaw) && !string.IsNullOrWhiteSpace(mtRaw))
            {
                mimeType = mtRaw.Trim();
            }

            return (NormalizeBase64(maskValue), mimeType);
        }

        /// <summary>
        /// Accepts either plain base64 or a data URL. Whitespace is trimmed, then everything up to
        /// and including the first "base64," (any case) is dropped, so "data:image/png;base64,AAAA"
        /// yields "AAAA".
        /// </summary>
        private static string NormalizeBase64(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var trimmed = raw.Trim();
            const string marker = "base64,";
            var markerIndex = trimmed.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                return trimmed.Substring(markerIndex + marker.Length);
            }

            return trimmed;
        }

        private sealed class PreparedImage
        {
            public string Base64 { get; set; }
            public string MimeType { get; set; }
        }

        /// <summary>
        /// Each instance is one step of the compression ladder, passed to
        /// ImageCompressor.CompressImage.
        /// </summary>
        private sealed class CompressionPreset
        {
            public int MaxDimension { get; set; }
            public long JpegQuality { get; set; }
        }

        /// <summary>
        /// Every value is written as a JSON string, so numeric or boolean parameters reach the
        /// server as text; an empty dictionary yields {}.
        /// </summary>
        private static string DictionaryToJson(Dictionary<string, string> dict)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in dict)
            {
                if (!first) sb.Append(",");
                sb.Append("\"").Append(EscapeJsonString(kv.Key)).Append("\":");
                sb.Append("\"").Append(EscapeJsonString(kv.Value)).Append("\"");
                first = false;
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Backslash is replaced first so the backslashes added for quotes and control characters
        /// are not doubled again; for example, say "hi" becomes say \"hi\". Only these five
        /// characters are escaped.
        /// </summary>
        private static string EscapeJsonString(string s)
        {
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t");
        }

        /// <summary>
        /// Checks the leading signature bytes and returns the first match. Inputs shorter than four
        /// bytes, or with no matching signature, get the fallback.
        /// </summary>
        private static string DetectMimeType(byte[] bytes, string fallback)
        {
            if (bytes == null || bytes.Length < 4)
            {
                return fallback;
            }

            // JPEG: FF D8 FF
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return "image/jpeg";
            }

            // PNG: 89 50 4E 47
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                return "image/png";
            }

            // WebP: RIFF....WEBP
            if (bytes.Length >= 12 &&
                bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            {
                return "image/webp";
            }

            return fallback;
        }
    }
}
