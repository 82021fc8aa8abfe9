/*
 * Defines the Rhino "AI" command, which opens the plugin's editor server address in the system
 * browser.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrateLin
{
    public class AICommand : Command
    {
        public override string EnglishName => "AI";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Start (or reuse) the local editor server, then open the editor in the default browser.
            var server = BrateLin.BrateLinPlugin.Instance?.EditorServer;
            // The null-conditional gives null when either the plugin instance or its server is
            // missing, which leads to the message branch.
            if (server != null)
            {
                server.Start();
                var url = server.GetEditorUrl("");
                // UseShellExecute makes the OS open the URL with its default handler rather than
                // run it as an executable.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                RhinoApp.WriteLine($"BrateLin: AI Editor opened in browser ({url}).");
            }
            else
            {
                RhinoApp.WriteLine("BrateLin: Editor server is not available.");
            }
            // Success is returned even when the server is unavailable.
            return Rhino.Commands.Result.Success;
        }
    }
}
