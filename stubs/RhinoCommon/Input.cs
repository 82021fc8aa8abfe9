// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): point prompts on the command line.
using System;
using System.Globalization;
using System.Threading;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public static class RhinoGet
    {
        // Two opposite corners typed as "x,y" or "x,y,z"; the four corners of the rectangle in the world XY plane.
        public static Result GetRectangle(string firstPrompt, out Point3d[] corners)
        {
            corners = null;
            if (!GetPoint.Get(firstPrompt, out var a) || !GetPoint.Get("Other corner", out var b))
            {
                return Result.Cancel;
            }

            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            corners = new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) };
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    internal static class GetPoint
    {
        // Set while a prompt waits, so the host hands the next typed line to it instead of running it as a command.
        internal static bool IsWaiting { get; private set; }

        internal static bool Get(string prompt, out Point3d point)
        {
            point = default;
            while (true)
            {
                RhinoApp.WriteLine(prompt + " (x,y or x,y,z; blank or Cancel to cancel):");
                var line = ReadLine().Trim();
                if (line.Length == 0 || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var parts = line.Split(',');
                var values = new double[3];
                var ok = parts.Length == 2 || parts.Length == 3;
                for (var i = 0; ok && i < parts.Length; i++)
                {
                    ok = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
                }

                if (ok)
                {
                    point = new Point3d(values[0], values[1], values[2]);
                    return true;
                }
                RhinoApp.WriteLine("Invalid point: " + line);
            }
        }

        // Waits for a typed line and keeps the UI responsive meanwhile.
        private static string ReadLine()
        {
            IsWaiting = true;
            try
            {
                string line;
                while (!RhinoApp.CommandLine.TryTake(out line))
                {
                    if (System.Windows.Forms.Application.MessageLoop) System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(20);
                }
                return line;
            }
            finally
            {
                IsWaiting = false;
            }
        }
    }
}
