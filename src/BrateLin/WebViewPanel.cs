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

namespace BrateLin
{
    public class WebViewCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "AI";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            if (!WebViewPanel.TryCheckWebView2Compatibility(out var webViewFailureReason))
            {
                WebViewPanel.ShowWebView2PrerequisitePrompt(webViewFailureReason);
                return Rhino.Commands.Result.Success;
            }

            var panelId = WebViewPanel.PanelId;
            if (!Panels.IsPanelVisible(panelId))
                Panels.OpenPanel(panelId);

            return Rhino.Commands.Result.Success;
        }
    }
}
