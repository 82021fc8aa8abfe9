// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): the active view, drawn as a plain top view
// of the document: a background, a grid and each picture frame's image in its rectangle.
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        private const int PixelWidth = 800, PixelHeight = 600;
        private const float PixelsPerUnit = 10f;
        private readonly RhinoDoc _doc;

        internal RhinoView(RhinoDoc doc)
        {
            _doc = doc;
        }

        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        /// <summary>
        /// Always gives an 800 by 600 flat top view at ten pixels per unit, unlike Rhino, which
        /// renders the view with its own size and camera.
        /// </summary>
        public Bitmap CaptureToBitmap()
        {
            var bitmap = new Bitmap(PixelWidth, PixelHeight);
            using (var g = Graphics.FromImage(bitmap))
            using (var gridPen = new Pen(Color.FromArgb(140, 140, 140)))
            {
                g.Clear(Color.FromArgb(190, 190, 190));
                for (var x = PixelWidth / 2 % 50; x < PixelWidth; x += 50) g.DrawLine(gridPen, x, 0, x, PixelHeight);
                for (var y = PixelHeight / 2 % 50; y < PixelHeight; y += 50) g.DrawLine(gridPen, 0, y, PixelWidth, y);
                g.DrawLine(Pens.DarkRed, PixelWidth / 2, PixelHeight / 2, PixelWidth, PixelHeight / 2);
                g.DrawLine(Pens.DarkGreen, PixelWidth / 2, PixelHeight / 2, PixelWidth / 2, 0);

                lock (_doc.Objects.PictureFrames)
                {
                    foreach (var frame in _doc.Objects.PictureFrames.ToList())
                    {
                        var p = frame.Plane;
                        var upperLeft = p.Origin.Add(p.YAxis, frame.Height);
                        g.DrawImage(frame.Image, new[]
                        {
                            ToPixel(upperLeft),
                            ToPixel(upperLeft.Add(p.XAxis, frame.Width)),
                            ToPixel(p.Origin)
                        });
                    }
                }
            }
            return bitmap;
        }

        private static PointF ToPixel(Point3d point) =>
            new PointF(PixelWidth / 2f + (float)point.X * PixelsPerUnit, PixelHeight / 2f - (float)point.Y * PixelsPerUnit);
    }

    public class RhinoViewport
    {
        /// <summary>
        /// The name here is fixed, whatever the view shows.
        /// </summary>
        public string Name => "Perspective";
    }
}
