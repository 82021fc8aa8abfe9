using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Geometry;
using System.Net.Http;

namespace BrateLin
{
    /// <summary>
    /// NanoBananaCommand registers the command that opens the Nano Banana chat panel.
    /// </summary>
    public class NanoBananaCommand : Command
    {
        // The English name of the command.
        public override string EnglishName => "NanoBanana";

        /// <summary>
        /// Runs when the command is executed from Rhino. Checks WebView2 availability, then opens the panel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When WebView2 is unusable, the command shows the prerequisite prompt instead of the
            // panel. It still returns Success, so Rhino does not report the command as failed.
            if (!WebViewPanel.TryCheckWebView2Compatibility(out var webView2Error))
            {
                WebViewPanel.ShowWebView2PrerequisitePrompt(webView2Error);
                return Result.Success;
            }

            Rhino.UI.Panels.OpenPanel(WebViewPanel.PanelId);
            return Result.Success;
        }
    }
}
