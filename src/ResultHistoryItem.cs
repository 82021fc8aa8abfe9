/*
 * Holds one generation result for the history list. ToString formats it as a single list row
 * showing the star, time, status and a prompt cut to fit.
 */
using System;

namespace BrateLin
{
    public class ResultHistoryItem
    {
        public string? Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string? Prompt { get; set; }
        public string? ResponseText { get; set; }
        public byte[]? ImageData { get; set; }
        public string? MimeType { get; set; }
        public string? PersistedImagePath { get; set; }
        public string? ErrorMessage { get; set; }
        public bool IsStarred { get; set; }
        /// <summary>
        /// A whitespace-only message counts as no error.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

        public override string ToString()
        {
            var star = IsStarred ? "★ " : "  ";
            var status = HasError ? "Error" : "Done";
            var compact = (Prompt ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks are made into spaces before the length check. Prompts over 38 characters
            // become their first 35 characters plus "...", which is 38 in total.
            if (compact.Length > 38)
            {
                compact = compact.Substring(0, 35) + "...";
            }

            // For example, "★ 14:05:09 | Done | draw a chair".
            return $"{star}{Timestamp:HH:mm:ss} | {status} | {compact}";
        }
    }
}
