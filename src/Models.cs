/*
 * Plain data types passed around the plugin. ClientContextData is the host description that is
 * serialized into the web page's context. ApiRequest and ApiResponse carry image bytes, a prompt
 * and text with string dictionaries. UpdateCheckInfo describes an available update, and the two
 * exceptions carry an optional URL the user can open.
 */
using System;
using System.Collections.Generic;

namespace BrateLin
{
    public class ClientContextData
    {
        public string? PluginVersion { get; set; }
        /// <summary>
        /// Starts as "rhino" unless a caller overwrites it.
        /// </summary>
        public string? AppName { get; set; } = "rhino";
        public string? AppVersion { get; set; }
        public string? OperatingSystem { get; set; }
        public string? OsVersion { get; set; }
        public string? Architecture { get; set; }
        public bool IsInternetConnected { get; set; }
    }

    public class ApiRequest
    {
        public byte[]? Image { get; set; }
        /// <summary>
        /// Both collections start empty rather than null, so callers can add items without creating
        /// them first.
        /// </summary>
        public List<byte[]> ReferenceImages { get; set; } = new();
        public string? Prompt { get; set; }
        public string? Model { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new();
    }

    public class ApiResponse
    {
        public byte[]? ImageData { get; set; }
        public string? MimeType { get; set; }
        public string? TextResponse { get; set; }
        /// <summary>
        /// Starts as an empty dictionary but may be set to null, so readers should check it before
        /// use.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; } = new();
    }

    public class UpdateCheckInfo
    {
        public string? LatestVersion { get; set; }
        public string? UpdateUrl { get; set; }
        public string? CtaTitle { get; set; }
        public string? CtaMessage { get; set; }
        public bool IsRequired { get; set; }
        public bool IsUpdateAvailable { get; set; }
    }

    public class EmailVerificationRequiredException : Exception
    {
        public string? VerificationUrl { get; }

        /// <summary>
        /// The URL is optional and stays null when it is not supplied.
        /// </summary>
        public EmailVerificationRequiredException(string message, string? verificationUrl = null)
            : base(message)
        {
            VerificationUrl = verificationUrl;
        }
    }

    /// <summary>
    /// Exception carrying an optional billing URL.
    /// </summary>
    public class PaymentRequiredException : Exception
    {
        public string? BillingUrl { get; }

        public PaymentRequiredException(string message, string? billingUrl = null)
            : base(message)
        {
            BillingUrl = billingUrl;
        }
    }
}
