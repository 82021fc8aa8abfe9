using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Drawing;
using System.Net;

namespace BrateLin
{
    public class BrateLinPlugin : PlugIn
    {
        /// <summary>
        /// Set by the constructor, so it is non-null once Rhino creates the plug-in. Auth and
        /// EditorServer stay null until OnLoad runs.
        /// </summary>
        public static BrateLinPlugin? Instance { get; private set; }
        public AuthManager? Auth { get; private set; }
        public EditorServer? EditorServer { get; private set; }

        public BrateLinPlugin()
        {
            // Initialize the singleton instance
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Enable modern TLS before any HTTP calls are made.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Initialize auth once the plugin exists.
            Auth = new AuthManager();

            // Register the WebView panel so Rhino can restore it on startup
            Rhino.UI.Panels.RegisterPanel(this, typeof(WebViewPanel), "BrateLin AI", System.Drawing.SystemIcons.Application);
            Rhino.UI.Panels.RegisterPanel(this, typeof(ResultPanel), "Nano Banana", System.Drawing.SystemIcons.Application);

            EditorServer = new EditorServer();

            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();
        }
    }
}
