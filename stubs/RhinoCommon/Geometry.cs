// Stand-in for RhinoCommon (Rhino, a CAD host, is not served here): the geometry types BrateLin uses.
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        internal Point3d Add(Vector3d v, double scale) => new Point3d(X + v.X * scale, Y + v.Y * scale, Z + v.Z * scale);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal Vector3d Unit() => Length > 0 ? new Vector3d(X / Length, Y / Length, Z / Length) : this;
    }

    public struct Plane
    {
        /// <summary>
        /// Only scales each axis to unit length; RhinoCommon's constructor also makes the y axis
        /// perpendicular to the x axis.
        /// </summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection.Unit();
            YAxis = yDirection.Unit();
        }

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        internal Point3d Origin { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }
}
