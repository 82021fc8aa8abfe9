/*
 * Hosts the BrateLin web app in a Rhino panel and carries import requests from the page into the
 * active document. On Windows it uses WebView2, adds the bridge script for every new document and
 * receives messages as web messages. Elsewhere it uses an Eto WebView, runs the script after each
 * load and reads messages from cancelled navigations to a custom scheme. Both paths end in
 * HandleBridgeMessage, which imports on the UI thread and sends a result back to the page.
 * WebViewCommand checks for the WebView2 runtime before opening the panel.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Forms;

namespace BrateLin
{
    /// <summary>
    /// The "BrateLin AI" panel: the BrateLin web app, signed in, with a bridge through which the page imports
    /// images into the Rhino document.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3F6B1C2E-7A4D-4E8B-9C05-2D7E1A9B4F60")]
    public class WebViewPanel : Panel
    {
        private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

        public static Guid PanelId => typeof(WebViewPanel).GUID;

        /// <summary>
        /// Created once per panel and used both by the injected scripts and by the compatibility
        /// check on each import.
        /// </summary>
        private readonly ClientContextData _context = BridgeHelpers.CreateContextData();
        /// <summary>
        /// Only one of these two fields is set, depending on the platform; HandleBridgeMessage uses
        /// this to choose how to reply.
        /// </summary>
        private WebView2? _webView2;
        private WebView? _webView;

        public WebViewPanel()
        {
            var url = BridgeHelpers.GetLoginUrl(BrateLinPlugin.Instance?.Auth?.ApiKey);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Content = CreateWindowsWebView(url);
                return;
            }

            // macOS and elsewhere: messages arrive as navigations to bratelin://message?data=...
            _webView = new WebView();
            _webView.DocumentLoading += (_, e) =>
            {
                // Only the custom scheme is intercepted; cancelling stops the view from trying to
                // load it, and all other navigations go ahead.
                if (e.Uri == null || e.Uri.Scheme != "bratelin") return;
                e.Cancel = true;
                var raw = e.Uri.OriginalString;
                var start = raw.IndexOf("data=", StringComparison.Ordinal);
                if (start >= 0) HandleBridgeMessage(Uri.UnescapeDataString(raw.Substring(start + 5)));
            };
            // Runs after every load, so the bridge is added again after a reload or navigation.
            _webView.DocumentLoaded += (_, __) => _webView.ExecuteScript(BridgeHelpers.BuildMacBridgeInjectionScript(_context));
            Content = _webView;
            _webView.Url = new Uri(url);
        }

        private Control CreateWindowsWebView(string url)
        {
            _webView2 = new WebView2();
            // The handler is attached before EnsureCoreWebView2Async is called so the completion
            // event cannot be missed.
            _webView2.CoreWebView2InitializationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    RhinoApp.WriteLine("BrateLin: WebView2 failed to start: " + e.InitializationException?.Message);
                    return;
                }
                // Awaited before Source is set so the script is registered before the first page
                // is created.
                await _webView2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeHelpers.BuildWindowsBridgeInjectionScript(_context));
                _webView2.CoreWebView2.WebMessageReceived += (s, args) => HandleBridgeMessage(args.WebMessageAsJson);
                _webView2.Source = new Uri(url);
            };
            // Not awaited; a failure is reported through the completion event with IsSuccess
            // false.
            _ = _webView2.EnsureCoreWebView2Async();
            return new NativeControlHost(_webView2);
        }

        private void HandleBridgeMessage(string raw)
        {
            var message = BridgeHelpers.ParseIncomingBridgeMessage(raw);
            // Any message that is not an import request is ignored.
            if (message == null || (string?)message["type"] != HostImport.CapabilityName) return;

            // Runs on the UI thread, because it uses the Rhino document and the web views.
            Application.Instance.Invoke(() =>
            {
                var objectId = Guid.Empty;
                // The import runs only if the compatibility check returns true; otherwise the
                // error from the check is the one sent back.
                var success = HostImport.TryGetCompatibilityError(_context.AppName, _context.AppVersion, out var error)
                    && HostImport.TryImportImage(RhinoDoc.ActiveDoc, (string?)message["imageUrl"], (string?)message["imageBase64"],
                        (string?)message["fileName"], (string?)message["mimeType"], out objectId, out error);

                // Echoes requestId so the page can match the reply to its request; objectId is
                // filled only on success and error only on failure.
                var script = BridgeHelpers.BuildBridgeReceiveScript(new
                {
                    type = "importImageResult",
                    requestId = (string?)message["requestId"],
                    success,
                    objectId = success ? objectId.ToString() : null,
                    error = success ? null : error
                });
                if (_webView2 != null) _ = _webView2.ExecuteScriptAsync(script);
                else _webView?.ExecuteScript(script);
            });
        }

        /// <summary>
        /// Always true off Windows; on Windows, an empty runtime version or an exception gives
        /// false with a reason.
        /// </summary>
        public static bool TryCheckWebView2Compatibility(out string reason)
        {
            reason = string.Empty;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return true;

            try
            {
                if (!string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) return true;
                reason = "The Microsoft Edge WebView2 Runtime is not installed.";
            }
            catch (Exception ex)
            {
                reason = "The Microsoft Edge WebView2 Runtime is not available: " + ex.Message;
            }
            return false;
        }

        public static void ShowWebView2PrerequisitePrompt(string reason)
        {
            var result = MessageBox.Show(
                reason + "\n\nBrateLin AI needs the WebView2 Runtime. Open its download page?",
                "WebView2 Runtime required",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning);
            if (result == DialogResult.Yes)
            {
                // UseShellExecute lets the shell open the URL in the default browser.
                Process.Start(new ProcessStartInfo { FileName = WebView2DownloadUrl, UseShellExecute = true });
            }
        }
    }

    public class WebViewCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "WebView";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            if (!WebViewPanel.TryCheckWebView2Compatibility(out var webViewFailureReason))
            {
                WebViewPanel.ShowWebView2PrerequisitePrompt(webViewFailureReason);
                // Returns Success even after prompting, so the missing runtime is not reported as
                // a command failure.
                return Rhino.Commands.Result.Success;
            }

            var panelId = WebViewPanel.PanelId;
            // A panel that is already visible is left as it is.
            if (!Panels.IsPanelVisible(panelId))
                Panels.OpenPanel(panelId);

            return Rhino.Commands.Result.Success;
        }
    }
}
