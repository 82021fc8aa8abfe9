/*
 * Resolves plugin settings lazily from environment variables and built-in defaults, then caches
 * each value on first read. Later environment changes are therefore ignored. UpdateCheckUrl is
 * derived from ApiBaseUrl when it has no override of its own.
 */
using System;

namespace BrateLin
{
    public static class Configuration
    {
        private static string? _baseUrl;
        private static string? _imageFormat;
        private static string? _updateCheckUrl;

        private const string DefaultApiBaseUrl = "https://plugin.example";
        private const string DefaultSupportUrl = "https://discord.gg/invite-code";

        public static string ApiBaseUrl => _baseUrl ??= BridgeHelpers.GetServerUrl();
        /// <summary>
        /// The value is lowercased, so "JPG" becomes "jpg"; unset or blank falls back to "png".
        /// </summary>
        public static string ImageFormat => _imageFormat ??=
            (Environment.GetEnvironmentVariable("BRATELIN_IMAGE_FORMAT") is string f && !string.IsNullOrWhiteSpace(f) ? f.ToLowerInvariant() : "png");
        public static int MaxReferenceImages { get; set; } = 14;
        public static string SupportUrl => DefaultSupportUrl;

        public static string UpdateCheckUrl => _updateCheckUrl ??=
            (Environment.GetEnvironmentVariable("BRATELIN_UPDATE_CHECK_URL") is string u && !string.IsNullOrWhiteSpace(u)
                ? u.Trim()
                : ApiBaseUrl.TrimEnd('/') + "/api/nano-banana/version");
    }
}
