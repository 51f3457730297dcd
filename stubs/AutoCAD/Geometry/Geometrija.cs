// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): points, vectors and matrices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        internal const double Tol = 1e-10;
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
        public static bool operator ==(Point2d a, Point2d b) => a.GetDistanceTo(b) <= Tol;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point2d p && p == this;
        public override int GetHashCode() => 0;
        public override string ToString() => FormattableString.Invariant($"({X},{Y})");
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(Point3d point) => (this - point).Length;
        public Point3d TransformBy(Matrix3d leftSide) => leftSide.Tocka(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.DistanceTo(b) <= Point2d.Tol;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => 0;
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        /// <summary>
        /// These components are internal here, while AutoCAD's Vector3d exposes X, Y and Z
        /// publicly.
        /// </summary>
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double d = Length; return d == 0 ? this : this * (1 / d); }
        public double GetAngleTo(Vector3d v)
        {
            double d = Length * v.Length;
            return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, Pika(v) / d)));
        }
        internal double Pika(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Vector3d Krat(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public static Vector3d operator *(Vector3d v, double val) => new Vector3d(v.X * val, v.Y * val, v.Z * val);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Scale3d
    {
        public Scale3d(double factor) { X = Y = Z = factor; }
        internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        internal double Z { get; }
    }

    public struct Matrix3d
    {
        private readonly double[] _m; // 4x4, po vrsticah; null = enotska
        private Matrix3d(double[] m) { _m = m; }
        internal double this[int i, int j] => _m == null ? (i == j ? 1 : 0) : _m[i * 4 + j];

        internal static Matrix3d Iz(Vector3d x, Vector3d y, Vector3d z, Point3d o) => new Matrix3d(new[] {
            x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });

        public static Matrix3d Identity => default;

        public static Matrix3d Displacement(Vector3d vector) => Iz(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1), Point3d.Origin + vector);

        public static Matrix3d Scaling(double scaleAll, Point3d center) => Iz(new Vector3d(scaleAll, 0, 0), new Vector3d(0, scaleAll, 0),
            new Vector3d(0, 0, scaleAll), new Point3d(center.X * (1 - scaleAll), center.Y * (1 - scaleAll), center.Z * (1 - scaleAll)));

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Iz(new Vector3d(t * k.X * k.X + c, t * k.X * k.Y + s * k.Z, t * k.X * k.Z - s * k.Y),
                new Vector3d(t * k.X * k.Y - s * k.Z, t * k.Y * k.Y + c, t * k.Y * k.Z + s * k.X),
                new Vector3d(t * k.X * k.Z + s * k.Y, t * k.Y * k.Z - s * k.X, t * k.Z * k.Z + c), Point3d.Origin);
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d n = normal.GetNormal();
            Vector3d ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : Vector3d.ZAxis).Krat(n).GetNormal();
            return Iz(ax, n.Krat(ax).GetNormal(), n, Point3d.Origin);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) m[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(m);
        }

        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, 4 + i] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) throw new Runtime.Exception("eSingularMatrix");
                for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            var m = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i * 4 + j] = a[i, 4 + j];
            return new Matrix3d(m);
        }

        internal Point3d Tocka(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

        internal Vector3d Vektor(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
    }

    public sealed class Point2dCollection : IEnumerable
    {
        internal readonly List<Point2d> Seznam = new List<Point2d>();
        public Point2dCollection() { }
        public int Add(Point2d value) { Seznam.Add(value); return Seznam.Count - 1; }
        IEnumerator IEnumerable.GetEnumerator() => Seznam.GetEnumerator();
    }

    public sealed class Point3dCollection : IEnumerable
    {
        internal readonly List<Point3d> Seznam = new List<Point3d>();
        public Point3dCollection() { }
        public int Count => Seznam.Count;
        /// <summary>
        /// Add is internal here, while AutoCAD's Point3dCollection lets any caller add points.
        /// </summary>
        internal int Add(Point3d value) { Seznam.Add(value); return Seznam.Count - 1; }
        public IEnumerator GetEnumerator() => Seznam.GetEnumerator();
    }

    public sealed class DoubleCollection
    {
        /// <summary>
        /// The values are discarded, unlike AutoCAD's DoubleCollection, which keeps them.
        /// </summary>
        public DoubleCollection(double[] values) { }
    }
}
