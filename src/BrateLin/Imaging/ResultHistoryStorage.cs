/*
 * Keeps a result history on disk as one JSON file under the user's application data folder, with
 * each item's image bytes stored as a separate file in an images subfolder. SaveAll writes each
 * image through EnsureImageFile, records only its file name, and wraps the items in an object
 * carrying a schema version. Load reads that object, or a bare array, back through ParseFile,
 * reattaches image bytes from files that still exist, and returns the items newest first. Saving
 * changes the caller's items in place by filling in missing Ids and PersistedImagePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BrateLin
{
    public static class ResultHistoryStorage
    {
        /// <summary>
        /// Root folder for all history data; ImagesDir and StoragePath are both built from it.
        /// </summary>
        private static readonly string StorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateLin",
            "history");

        private static readonly string ImagesDir = Path.Combine(StorageDir, "images");

        private static readonly string StoragePath = Path.Combine(StorageDir, "history.json");

        public static string ImageDirectory => ImagesDir;

        /// <summary>
        /// Written as schemaVersion on save; ParseFile only checks that the key is present, not its
        /// value.
        /// </summary>
        private const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Shared by save and load so property names match both ways: camelCase keys such as
        /// "imageFileName", with null properties omitted, which reads back as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// On-disk shape of one item: it keeps the image file name instead of the bytes so the JSON
        /// stays small.
        /// </summary>
        private sealed class StoredHistoryItem
        {
            public string Id { get; set; }
            public DateTime Timestamp { get; set; }
            public string Prompt { get; set; }
            public string ResponseText { get; set; }
            public string MimeType { get; set; }
            public string ErrorMessage { get; set; }
            public bool IsStarred { get; set; }
            public string ImageFileName { get; set; }
        }

        public static List<ResultHistoryItem> Load()
        {
            // No file yet means an empty history; a file that is not valid JSON makes JToken.Parse
            // in ParseFile throw, and nothing here catches it.
            if (!File.Exists(StoragePath))
                return new List<ResultHistoryItem>();

            var json = File.ReadAllText(StoragePath, System.Text.Encoding.UTF8);
            var stored = ParseFile(json);

            var results = new List<ResultHistoryItem>();
            foreach (var storedItem in stored)
            {
                byte[] imageData = null;
                string persistedImagePath = null;
                // If the named image file is gone, the item is still loaded, with null ImageData
                // and null PersistedImagePath.
                if (!string.IsNullOrWhiteSpace(storedItem.ImageFileName))
                {
                    string imagePath = Path.Combine(ImagesDir, storedItem.ImageFileName);
                    if (File.Exists(imagePath))
                    {
                        imageData = File.ReadAllBytes(imagePath);
                        persistedImagePath = imagePath;
                    }
                }

                results.Add(new ResultHistoryItem
                {
                    Id = string.IsNullOrWhiteSpace(storedItem.Id) ? Guid.NewGuid().ToString("N") : storedItem.Id,
                    Timestamp = storedItem.Timestamp,
                    Prompt = storedItem.Prompt ?? string.Empty,
                    ResponseText = storedItem.ResponseText ?? string.Empty,
                    MimeType = storedItem.MimeType,
                    ErrorMessage = storedItem.ErrorMessage,
                    IsStarred = storedItem.IsStarred,
                    ImageData = imageData,
                    PersistedImagePath = persistedImagePath
                });
            }

            // OrderByDescending is stable, so items with equal timestamps keep their file order.
            return results.OrderByDescending(i => i.Timestamp).ToList();
        }

        public static void SaveAll(IEnumerable<ResultHistoryItem> items)
        {
            // A null argument is treated as empty and writes an empty history.
            var list = (items ?? Enumerable.Empty<ResultHistoryItem>()).ToList();
            if (!Directory.Exists(StorageDir))
                Directory.CreateDirectory(StorageDir);
            if (!Directory.Exists(ImagesDir))
                Directory.CreateDirectory(ImagesDir);

            var storedItems = new List<StoredHistoryItem>();
            foreach (var item in list)
            {
                // The Id must be set before the image is saved, because EnsureImageFile names the
                // image file after it.
                if (string.IsNullOrWhiteSpace(item.Id))
                    item.Id = Guid.NewGuid().ToString("N");

                // Null when the item has no image data, so no file name is stored.
                string imageFileName = PersistImageIfPresent(item);
                storedItems.Add(new StoredHistoryItem
                {
                    Id = item.Id,
                    Timestamp = item.Timestamp,
                    Prompt = item.Prompt,
                    ResponseText = item.ResponseText,
                    MimeType = item.MimeType,
                    ErrorMessage = item.ErrorMessage,
                    IsStarred = item.IsStarred,
                    ImageFileName = imageFileName
                });
            }

            var wrapper = new JObject
            {
                ["schemaVersion"] = CurrentSchemaVersion,
                ["history"] = JArray.FromObject(storedItems, JsonSerializer.Create(JsonSettings))
            };

            // The JArray already uses camelCase names from JsonSettings, so plain indented
            // serialization keeps them.
            var json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
            File.WriteAllText(StoragePath, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Returns null when there are no image bytes, and reuses PersistedImagePath while that
        /// file still exists; otherwise it writes item-{Id}{extension}, e.g. Id "abc" with
        /// "image/jpeg" gives item-abc.jpg, overwriting any file of that name.
        /// </summary>
        public static string EnsureImageFile(ResultHistoryItem item)
        {
            if (item == null || item.ImageData == null || item.ImageData.Length == 0)
                return null;

            if (!string.IsNullOrWhiteSpace(item.PersistedImagePath) && File.Exists(item.PersistedImagePath))
                return item.PersistedImagePath;

            if (!Directory.Exists(ImagesDir))
                Directory.CreateDirectory(ImagesDir);

            if (string.IsNullOrWhiteSpace(item.Id))
                item.Id = Guid.NewGuid().ToString("N");

            string extension = GetImageExtension(item.MimeType);
            string imagePath = Path.Combine(ImagesDir, $"item-{item.Id}{extension}");
            File.WriteAllBytes(imagePath, item.ImageData);
            item.PersistedImagePath = imagePath;
            return imagePath;
        }

        private static string PersistImageIfPresent(ResultHistoryItem item)
        {
            string imagePath = EnsureImageFile(item);
            // Only the bare file name is stored; Load joins it back onto ImagesDir.
            return string.IsNullOrWhiteSpace(imagePath) ? null : Path.GetFileName(imagePath);
        }

        /// <summary>
        /// Matches substrings of the lowercased type, checked in order, e.g. "IMAGE/JPEG " gives
        /// ".jpg". A missing or unrecognised type, such as "image/tiff", falls back to ".png".
        /// </summary>
        private static string GetImageExtension(string mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
                return ".png";

            string normalized = mimeType.Trim().ToLowerInvariant();
            if (normalized.Contains("jpeg") || normalized.Contains("jpg")) return ".jpg";
            if (normalized.Contains("webp")) return ".webp";
            if (normalized.Contains("bmp")) return ".bmp";
            if (normalized.Contains("gif")) return ".gif";
            return ".png";
        }

        private static List<StoredHistoryItem> ParseFile(string json)
        {
            var root = JToken.Parse(json);

            // Current format: { "schemaVersion": 1, "history": [ ... ] }
            if (root is JObject obj && obj["schemaVersion"] != null)
            {
                // A missing or non-array history value yields an empty list.
                return (obj["history"] as JArray)?.ToObject<List<StoredHistoryItem>>(JsonSerializer.Create(JsonSettings))
                    ?? new List<StoredHistoryItem>();
            }

            // Legacy format: plain array.
            if (root is JArray legacyArray)
            {
                return legacyArray.ToObject<List<StoredHistoryItem>>(JsonSerializer.Create(JsonSettings))
                    ?? new List<StoredHistoryItem>();
            }

            // Any other JSON shape, such as an object without schemaVersion, loads as an empty
            // history.
            return new List<StoredHistoryItem>();
        }
    }
}
