// Stand-in for the Rhino host program (Rhino, a CAD host, is not served here): loads a plug-in, runs the
// commands typed on standard input, shows panels through the "Panels" command and a viewport window.
// Usage: mono Rhino.exe <path of the plug-in dll>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    public static class Program
    {
        private static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        private static bool _runningCommand;

        // Set once the plug-in is loaded and the viewport shows.
        public static readonly ManualResetEventSlim Ready = new ManualResetEventSlim();

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono Rhino.exe <path of the plug-in dll>");
                return 2;
            }
            Run(args[0], readCommandLine: true);
            return 0;
        }

        // Runs the host on the calling thread until Exit; tests call it on a thread of their own without the command line.
        public static void Run(string pluginPath, bool readCommandLine)
        {
            new Eto.Forms.Application();
            var doc = new RhinoDoc();
            RhinoDoc.ActiveDoc = doc;
            var plugin = LoadPlugIn(pluginPath);

            var viewport = new Form { Text = "Perspective", ClientSize = new System.Drawing.Size(800, 600) };
            var picture = new PictureBox { Dock = DockStyle.Fill };
            viewport.Controls.Add(picture);
            Action redraw = () =>
            {
                var old = picture.Image;
                picture.Image = doc.Views.ActiveView.CaptureToBitmap();
                old?.Dispose();
            };
            doc.Views.Redrawn += () => { if (viewport.InvokeRequired) viewport.BeginInvoke(redraw); else redraw(); };
            redraw();

            var idle = new System.Windows.Forms.Timer { Interval = 500 };
            idle.Tick += (_, __) => RhinoApp.RaiseIdle();
            idle.Start();

            if (readCommandLine)
            {
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null) Type(line);
                    Type("Exit");
                }) { IsBackground = true }.Start();

                // Typed lines become commands, except while a command runs or a prompt waits for a point.
                var dispatcher = new System.Windows.Forms.Timer { Interval = 50 };
                dispatcher.Tick += (_, __) =>
                {
                    if (!_runningCommand && !GetPoint.IsWaiting && RhinoApp.CommandLine.TryTake(out var typed)) Execute(typed);
                };
                dispatcher.Start();
                Console.WriteLine("Type a command (" + string.Join(", ", Commands.Keys.Concat(new[] { "Panels", "Exit" })) + ").");
            }

            viewport.Shown += (_, __) => Ready.Set();
            Application.Run(viewport);
            plugin?.Shutdown();
        }

        private static PlugIn LoadPlugIn(string path)
        {
            try
            {
                var assembly = Assembly.LoadFrom(path);
                var types = assembly.GetTypes().Where(t => !t.IsAbstract).OrderBy(t => t.FullName).ToList();
                var plugin = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
                var error = string.Empty;
                if (plugin.Load(ref error) != LoadReturnCode.Success)
                {
                    Console.WriteLine("Unable to load " + path + ": " + error);
                    return null;
                }

                foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
                {
                    var command = (Command)Activator.CreateInstance(type);
                    if (Commands.TryGetValue(command.EnglishName, out var taken))
                    {
                        Console.WriteLine($"Command \"{command.EnglishName}\" of {type.FullName} not registered: the name is taken by {taken.GetType().FullName}.");
                        continue;
                    }
                    Commands.Add(command.EnglishName, command);
                }
                Console.WriteLine($"Loaded {assembly.GetName().Name} {assembly.GetName().Version}: commands {string.Join(", ", Commands.Keys)}.");
                return plugin;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to load " + path + ": " + ex.GetBaseException());
                return null;
            }
        }

        // Runs one typed command line on the UI thread: a command name, "Panels [caption]" or "Exit".
        public static void Execute(string line)
        {
            var text = line.Trim().TrimStart('_', '-');
            var space = text.IndexOf(' ');
            var name = space < 0 ? text : text.Substring(0, space);
            var rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            if (name.Length == 0) return;

            _runningCommand = true;
            try
            {
                if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                {
                    Application.Exit();
                }
                else if (name.Equals("Panels", StringComparison.OrdinalIgnoreCase))
                {
                    if (rest.Length == 0) Console.WriteLine("Panels: " + string.Join(", ", Panels.Registered.Select(r => r.Caption)));
                    else if (OpenPanel(rest) == null) Console.WriteLine("Unknown panel: " + rest);
                }
                else if (Commands.TryGetValue(name, out var command))
                {
                    var result = command.Run(RhinoDoc.ActiveDoc);
                    if (result != Result.Success) Console.WriteLine($"Command {command.EnglishName}: {result}");
                }
                else
                {
                    Console.WriteLine("Unknown command: " + name);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Command {name} failed: {ex.GetBaseException().Message}");
            }
            finally
            {
                _runningCommand = false;
            }
        }

        // A line typed on the command line: the next command, or the answer to a waiting prompt.
        public static void Type(string line) => RhinoApp.CommandLine.Add(line);

        // Opens the registered panel with this caption and returns it (null when there is none).
        public static object OpenPanel(string caption) =>
            Panels.Open(Panels.Registered.FirstOrDefault(r => r.Caption.Equals(caption, StringComparison.OrdinalIgnoreCase)));
    }
}
