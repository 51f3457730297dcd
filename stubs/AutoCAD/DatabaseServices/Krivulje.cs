// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): curves with real geometry.
// Every curve is a chain of straight and circular segments (Lok, bulge as in LWPOLYLINE).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal struct Lok
    {
        internal const double Eps = 1e-9;
        internal readonly Point3d A, B;
        internal readonly double Izb;
        internal readonly double Cx, Cy, R, A0, Kot;

        internal Lok(Point3d a, Point3d b, double izb)
        {
            A = a; B = b; Izb = izb; Cx = Cy = R = A0 = Kot = 0;
            double dx = b.X - a.X, dy = b.Y - a.Y, c = Math.Sqrt(dx * dx + dy * dy);
            if (Ravna || c < 1e-12) return;
            Kot = 4 * Math.Atan(izb);
            double h = c / 2 / Math.Tan(Kot / 2);
            Cx = (a.X + b.X) / 2 - dy / c * h; Cy = (a.Y + b.Y) / 2 + dx / c * h;
            R = c / (2 * Math.Abs(Math.Sin(Kot / 2)));
            A0 = Math.Atan2(a.Y - Cy, a.X - Cx);
        }

        internal bool Ravna => Math.Abs(Izb) < 1e-12 || R == 0 && Kot == 0 && A == B;
        internal bool Lokast => R > 0;
        internal double Dolzina => Lokast ? R * Math.Abs(Kot) : A.DistanceTo(B);

        internal Point3d Tocka(double t) => Lokast
            ? new Point3d(Cx + R * Math.Cos(A0 + Kot * t), Cy + R * Math.Sin(A0 + Kot * t), A.Z + (B.Z - A.Z) * t)
            : A + (B - A) * t;

        // Odvod po t (0..1).
        internal Vector3d Smer(double t) => Lokast
            ? new Vector3d(-R * Kot * Math.Sin(A0 + Kot * t), R * Kot * Math.Cos(A0 + Kot * t), B.Z - A.Z)
            : B - A;

        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        // t tocke na kroznici, ce lezi na loku, sicer NaN.
        internal double TNaLoku(double x, double y, double tol)
        {
            double fi = Math.Atan2(y - Cy, x - Cx);
            double d = Kot > 0 ? Norm(fi - A0) : Norm(A0 - fi), k = Math.Abs(Kot), e = tol / R;
            if (d <= k + e) return Math.Min(1, d / k);
            if (d >= 2 * Math.PI - e) return 0;
            return double.NaN;
        }

        internal double Najblizja(Point3d p, bool podaljsaj = false)
        {
            if (!Lokast)
            {
                Vector3d d = B - A; double l = d.Pika(d);
                if (l == 0) return 0;
                double t = (p - A).Pika(d) / l;
                return podaljsaj ? t : Math.Max(0, Math.Min(1, t));
            }
            double tt = TNaLoku(p.X, p.Y, 0);
            if (!double.IsNaN(tt)) return tt;
            return Entity.Xy(A, p) <= Entity.Xy(B, p) ? 0 : 1;
        }

        internal IEnumerable<Point3d> Obseg()
        {
            yield return A; yield return B;
            if (!Lokast) yield break;
            for (int k = 0; k < 4; k++)
            {
                double x = Cx + R * Math.Cos(k * Math.PI / 2), y = Cy + R * Math.Sin(k * Math.PI / 2);
                double t = TNaLoku(x, y, 0);
                if (!double.IsNaN(t)) yield return Tocka(t);
            }
        }

        // Presecisca dveh odsekov v ravnini XY kot pari (t1, t2).
        internal static IEnumerable<(double, double)> Presek(Lok a, Lok b)
        {
            var r = new List<(double, double)>();
            bool V(double t) => t >= -Eps && t <= 1 + Eps;
            double C(double t) => Math.Max(0, Math.Min(1, t));
            if (!a.Lokast && !b.Lokast)
            {
                double d1x = a.B.X - a.A.X, d1y = a.B.Y - a.A.Y, d2x = b.B.X - b.A.X, d2y = b.B.Y - b.A.Y;
                double den = d1x * d2y - d1y * d2x, ex = b.A.X - a.A.X, ey = b.A.Y - a.A.Y;
                double l1 = Math.Sqrt(d1x * d1x + d1y * d1y), l2 = Math.Sqrt(d2x * d2x + d2y * d2y);
                if (l1 == 0 || l2 == 0) return r;
                if (Math.Abs(den) <= 1e-12 * l1 * l2)
                {
                    if (Math.Abs(ex * d1y - ey * d1x) > 1e-9 * l1) return r;
                    foreach (Point3d p in new[] { b.A, b.B }) { double t = a.Najblizja(p, true); if (V(t)) r.Add((C(t), C(b.Najblizja(p)))); }
                    foreach (Point3d p in new[] { a.A, a.B }) { double u = b.Najblizja(p, true); if (V(u)) r.Add((C(a.Najblizja(p)), C(u))); }
                    return r;
                }
                double t1 = (ex * d2y - ey * d2x) / den, u1 = (ex * d1y - ey * d1x) / den;
                if (V(t1) && V(u1)) r.Add((C(t1), C(u1)));
                return r;
            }
            if (a.Lokast && !b.Lokast) return Presek(b, a).Select(p => (p.Item2, p.Item1)).ToList();
            if (!a.Lokast)
            {
                double dx = a.B.X - a.A.X, dy = a.B.Y - a.A.Y, fx = a.A.X - b.Cx, fy = a.A.Y - b.Cy;
                double qa = dx * dx + dy * dy, qb = 2 * (dx * fx + dy * fy), qc = fx * fx + fy * fy - b.R * b.R;
                if (qa == 0) return r;
                double disk = qb * qb - 4 * qa * qc;
                if (disk < -1e-12 * qa * b.R * b.R) return r;
                disk = Math.Sqrt(Math.Max(0, disk));
                foreach (double t in disk == 0 ? new[] { -qb / (2 * qa) } : new[] { (-qb - disk) / (2 * qa), (-qb + disk) / (2 * qa) })
                {
                    if (!V(t)) continue;
                    double u = b.TNaLoku(a.A.X + dx * t, a.A.Y + dy * t, 1e-9);
                    if (!double.IsNaN(u)) r.Add((C(t), u));
                }
                return r;
            }
            double ddx = b.Cx - a.Cx, ddy = b.Cy - a.Cy, dd = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (dd < 1e-12 || dd > a.R + b.R + 1e-9 || dd < Math.Abs(a.R - b.R) - 1e-9) return r;
            double al = (a.R * a.R - b.R * b.R + dd * dd) / (2 * dd), hh = Math.Sqrt(Math.Max(0, a.R * a.R - al * al));
            double mx = a.Cx + al * ddx / dd, my = a.Cy + al * ddy / dd;
            foreach (int s in hh == 0 ? new[] { 1 } : new[] { 1, -1 })
            {
                double x = mx - s * hh * ddy / dd, y = my + s * hh * ddx / dd;
                double t = a.TNaLoku(x, y, 1e-9), u = b.TNaLoku(x, y, 1e-9);
                if (!double.IsNaN(t) && !double.IsNaN(u)) r.Add((t, u));
            }
            return r;
        }

        internal static List<Point3d> Presecisca(List<Lok> a, List<Lok> b)
        {
            var r = new List<Point3d>();
            foreach (Lok x in a)
                foreach (Lok y in b)
                    foreach (var (t, _) in Presek(x, y))
                    {
                        Point3d p = x.Tocka(t);
                        if (!r.Any(q => q.DistanceTo(p) < 1e-8)) r.Add(p);
                    }
            return r;
        }
    }

    public abstract class Curve : Entity
    {
        internal Curve() { }
        internal abstract List<Lok> Loki();
        // Razpon parametra na odseku (poliline 1 na odsek).
        internal virtual double Razpon(Lok l) => 1;
        internal virtual bool JeZaprta => false;

        public bool Closed => JeZaprta;
        public virtual Point3d StartPoint { get => Prvi().A; set => throw new Exception("eNotApplicable"); }
        public virtual Point3d EndPoint { get => Loki().Count == 0 ? Prvi().A : Loki().Last().B; set => throw new Exception("eNotApplicable"); }
        private Lok Prvi() => Loki().Count > 0 ? Loki()[0] : throw new Exception("eDegenerateGeometry");

        private double Dolzina => Loki().Sum(l => l.Dolzina);
        public double EndParam => Loki().Sum(Razpon);

        public double GetDistanceAtParameter(double value)
        {
            if (value < -Lok.Eps || value > EndParam + Lok.Eps) throw new Exception("eInvalidInput");
            double d = 0;
            foreach (Lok l in Loki())
            {
                double r = Razpon(l);
                if (value <= r) return d + l.Dolzina * Math.Max(0, value) / r;
                value -= r; d += l.Dolzina;
            }
            return d;
        }

        public Point3d GetPointAtDist(double value)
        {
            List<Lok> s = Loki();
            if (s.Count == 0 || value < -Lok.Eps || value > Dolzina + Lok.Eps) throw new Exception("eInvalidInput");
            foreach (Lok l in s)
            {
                if (value <= l.Dolzina) return l.Tocka(l.Dolzina == 0 ? 0 : Math.Max(0, value) / l.Dolzina);
                value -= l.Dolzina;
            }
            return s.Last().B;
        }

        private (int I, double T, Point3d P) Najblizje(Point3d p, bool podaljsaj)
        {
            List<Lok> s = Loki();
            if (s.Count == 0) throw new Exception("eDegenerateGeometry");
            (int, double, Point3d) naj = (0, 0, s[0].A);
            double min = double.MaxValue;
            for (int i = 0; i < s.Count; i++)
            {
                double t = s[i].Najblizja(p, podaljsaj && s.Count == 1 && this is Line);
                Point3d q = s[i].Tocka(t);
                double d = q.DistanceTo(p);
                if (d < min - 1e-12) { min = d; naj = (i, t, q); }
            }
            return naj;
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => Najblizje(givenPoint, extend).P;

        public double GetDistAtPoint(Point3d point)
        {
            var (i, t, q) = Najblizje(point, false);
            if (q.DistanceTo(point) > 1e-6) throw new Exception("eInvalidInput");
            List<Lok> s = Loki();
            return s.Take(i).Sum(l => l.Dolzina) + s[i].Dolzina * t;
        }

        public Vector3d GetFirstDerivative(Point3d point)
        {
            var (i, t, q) = Najblizje(point, false);
            if (q.DistanceTo(point) > 1e-6) throw new Exception("eInvalidInput");
            Lok l = Loki()[i];
            return l.Smer(t) * (1 / Razpon(l));
        }

        public virtual double Area
        {
            get
            {
                List<Lok> s = Loki();
                if (s.Count == 0) return 0;
                double a = 0;
                foreach (Lok l in s)
                {
                    a += l.A.X * l.B.Y - l.B.X * l.A.Y;
                    if (l.Lokast) a += l.R * l.R * (l.Kot - Math.Sin(l.Kot));
                }
                Point3d z = s.Last().B, p = s[0].A;
                a += z.X * p.Y - p.X * z.Y;
                return Math.Abs(a / 2);
            }
        }

        /// <summary>
        /// Any curve without its own override throws here, Polyline2d included, although AutoCAD
        /// can offset 2D polylines.
        /// </summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Exception("eNotApplicable");

        internal override IEnumerable<Point3d> Obseg() => Loki().SelectMany(l => l.Obseg()).ToList();

        internal override double RazdaljaDo(Point3d p)
        {
            List<Lok> s = Loki();
            if (s.Count == 0) return double.MaxValue;
            var q = new Point3d(p.X, p.Y, 0);
            return s.Min(l => { var m = new Lok(new Point3d(l.A.X, l.A.Y, 0), new Point3d(l.B.X, l.B.Y, 0), l.Izb); return m.Tocka(m.Najblizja(q)).DistanceTo(q); });
        }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        internal override string DxfIme => "LINE";
        private Point3d _a, _b;
        public override Point3d StartPoint { get => _a; set => _a = value; }
        public override Point3d EndPoint { get => _b; set => _b = value; }
        internal override List<Lok> Loki() => new List<Lok> { new Lok(_a, _b, 0) };
        internal override double Razpon(Lok l) => l.Dolzina;
        public override double Area => 0;

        public override void TransformBy(Matrix3d transform) { _a = _a.TransformBy(transform); _b = _b.TransformBy(transform); }

        // Pozitiven odmik gre na desno od smeri crte.
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            Vector3d d = _b - _a; double l = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            if (l == 0) throw new Exception("eDegenerateGeometry");
            var n = new Vector3d(d.Y / l * offsetDist, -d.X / l * offsetDist, 0);
            var r = new DBObjectCollection();
            r.Add(new Line(_a + n, _b + n) { Layer = Layer, Color = Color });
            return r;
        }
    }

    public class Circle : Curve
    {
        /// <summary>
        /// The normal argument is ignored, and Center and Radius are internal, so callers cannot
        /// read them. AutoCAD keeps the normal and exposes Center, Radius and Normal as public
        /// properties.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        internal override string DxfIme => "CIRCLE";
        internal Point3d Center { get; set; }
        internal double Radius { get; set; }
        internal override bool JeZaprta => true;
        internal override double Razpon(Lok l) => Math.PI;
        internal override List<Lok> Loki()
        {
            Point3d a = Center + new Vector3d(Radius, 0, 0), b = Center + new Vector3d(-Radius, 0, 0);
            return new List<Lok> { new Lok(a, b, 1), new Lok(b, a, 1) };
        }
        public override double Area => Math.PI * Radius * Radius;

        /// <summary>
        /// Only the centre is moved and the radius rescaled. No normal is kept, so a rotation out
        /// of the XY plane leaves the circle parallel to XY here, whereas AutoCAD turns its normal
        /// with the transform.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            Os(transform, 0, out _, out double f);
            Center = Center.TransformBy(transform);
            Radius *= f;
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 0) throw new Exception("eInvalidInput");
            var r = new DBObjectCollection();
            r.Add(new Circle(Center, Vector3d.ZAxis, Radius + offsetDist) { Layer = Layer, Color = Color });
            return r;
        }

        internal override double RazdaljaDo(Point3d p) => Math.Abs(Xy(Center, p) - Radius);
    }

    public class Polyline : Curve
    {
        internal struct Vozel { internal Point2d T; internal double Izb, Sz, Kz; }
        internal List<Vozel> Vozli = new List<Vozel>();
        private bool _zaprta;
        public Polyline() { }
        internal override string DxfIme => "LWPOLYLINE";
        internal override void Razkleni() { base.Razkleni(); Vozli = new List<Vozel>(Vozli); }
        internal override bool JeZaprta => _zaprta;
        public new bool Closed { get => _zaprta; set => _zaprta = value; }
        public double Elevation { get; set; }
        public int NumberOfVertices => Vozli.Count;

        public double ConstantWidth
        {
            get => Vozli.Count > 0 && Vozli.All(v => v.Sz == Vozli[0].Sz && v.Kz == Vozli[0].Sz) ? Vozli[0].Sz : 0;
            set { for (int i = 0; i < Vozli.Count; i++) { Vozel v = Vozli[i]; v.Sz = v.Kz = value; Vozli[i] = v; } }
        }

        private void Indeks(int i, int n) { if (i < 0 || i >= n) throw new Exception("eInvalidIndex"); }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Indeks(index, Vozli.Count + 1);
            Vozli.Insert(index, new Vozel { T = pt, Izb = bulge, Sz = startWidth, Kz = endWidth });
        }
        public void RemoveVertexAt(int index) { Indeks(index, Vozli.Count); Vozli.RemoveAt(index); }
        public void SetPointAt(int index, Point2d pt) { Indeks(index, Vozli.Count); Vozel v = Vozli[index]; v.T = pt; Vozli[index] = v; }
        public void SetBulgeAt(int index, double bulge) { Indeks(index, Vozli.Count); Vozel v = Vozli[index]; v.Izb = bulge; Vozli[index] = v; }
        public Point2d GetPoint2dAt(int index) { Indeks(index, Vozli.Count); return Vozli[index].T; }
        /// <summary>
        /// Vertices are taken as XY plus Elevation with no normal, so this stub only knows
        /// polylines parallel to the WCS XY plane. AutoCAD converts the vertices from the
        /// polyline's own plane.
        /// </summary>
        public Point3d GetPoint3dAt(int value) { Point2d t = GetPoint2dAt(value); return new Point3d(t.X, t.Y, Elevation); }
        public double GetBulgeAt(int index) { Indeks(index, Vozli.Count); return Vozli[index].Izb; }

        public override Point3d StartPoint { get => GetPoint3dAt(0); set => throw new Exception("eNotApplicable"); }
        public override Point3d EndPoint { get => _zaprta ? GetPoint3dAt(0) : GetPoint3dAt(Vozli.Count - 1); set => throw new Exception("eNotApplicable"); }

        internal override List<Lok> Loki()
        {
            var s = new List<Lok>();
            int n = Vozli.Count;
            for (int i = 0; i < (_zaprta && n > 1 ? n : n - 1); i++) s.Add(new Lok(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), Vozli[i].Izb));
            return s;
        }

        /// <summary>
        /// Each vertex keeps only its transformed X and Y, Elevation comes from the first vertex,
        /// and widths stay unchanged. A rotation out of the XY plane therefore flattens the shape
        /// here, and scaling leaves widths as they were. AutoCAD would turn the normal and scale
        /// the widths.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            bool zrcali = transform[0, 0] * transform[1, 1] - transform[0, 1] * transform[1, 0] < 0;
            for (int i = 0; i < Vozli.Count; i++)
            {
                Point3d q = GetPoint3dAt(i).TransformBy(transform);
                Vozel v = Vozli[i]; v.T = new Point2d(q.X, q.Y); if (zrcali) v.Izb = -v.Izb; Vozli[i] = v;
                if (i == 0) Elevation = q.Z;
            }
        }

        // Pozitiven odmik gre na desno od smeri (pri zaprti v nasprotni smeri urinega kazalca navzven).
        // Ravna odseka se stakneta v preseciscu premic, pri lokih se vzame sredina koncev.
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            List<Lok> s = Loki();
            if (s.Count == 0) throw new Exception("eDegenerateGeometry");
            var o = new List<(Point3d A, Point3d B, double Izb, bool Ravna)>();
            foreach (Lok l in s)
            {
                if (l.Lokast)
                {
                    double r = l.R + (l.Kot > 0 ? offsetDist : -offsetDist);
                    if (r <= 0) throw new Exception("eInvalidInput");
                    Point3d c = new Point3d(l.Cx, l.Cy, l.A.Z);
                    o.Add((c + (l.A - c) * (r / l.R), c + (l.B - c) * (r / l.R), l.Izb, false));
                }
                else
                {
                    Vector3d d = l.B - l.A; double dl = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    var n = dl == 0 ? new Vector3d(0, 0, 0) : new Vector3d(d.Y / dl * offsetDist, -d.X / dl * offsetDist, 0);
                    o.Add((l.A + n, l.B + n, 0, true));
                }
            }
            Point3d Stik(int i, int j)
            {
                var a = o[i]; var b = o[j];
                if (a.Ravna && b.Ravna)
                {
                    double d1x = a.B.X - a.A.X, d1y = a.B.Y - a.A.Y, d2x = b.B.X - b.A.X, d2y = b.B.Y - b.A.Y;
                    double den = d1x * d2y - d1y * d2x;
                    if (Math.Abs(den) > 1e-12 * Math.Sqrt((d1x * d1x + d1y * d1y) * (d2x * d2x + d2y * d2y)))
                    {
                        double t = ((b.A.X - a.A.X) * d2y - (b.A.Y - a.A.Y) * d2x) / den;
                        return a.A + (a.B - a.A) * t;
                    }
                }
                return new Point3d((a.B.X + b.A.X) / 2, (a.B.Y + b.A.Y) / 2, a.B.Z);
            }
            var pl = new Polyline { Elevation = Elevation, Closed = _zaprta, Layer = Layer, Color = Color };
            int m = o.Count;
            for (int i = 0; i < m; i++)
            {
                Point3d t = i > 0 ? Stik(i - 1, i) : _zaprta ? Stik(m - 1, 0) : o[0].A;
                pl.AddVertexAt(i, new Point2d(t.X, t.Y), o[i].Izb, 0, 0);
            }
            if (!_zaprta) pl.AddVertexAt(m, new Point2d(o[m - 1].B.X, o[m - 1].B.Y), 0, 0, 0);
            var r2 = new DBObjectCollection();
            r2.Add(pl);
            return r2;
        }
    }

    // Polyline2d, Polyline3d in PolylineVertex3d so le vrste: nic jih ne ustvari.
    public class Polyline2d : Curve
    {
        /// <summary>
        /// There are no vertices here, so Loki is empty: StartPoint and GetPointAtDist throw, and
        /// Area is 0. Closed is a separate stored flag, so seen as a Curve this object always
        /// reports Closed as false. An AutoCAD Polyline2d has real vertices and geometry, and both
        /// views report the same closed state.
        /// </summary>
        internal Polyline2d() { }
        internal override List<Lok> Loki() => new List<Lok>();
        public new bool Closed { get; set; }
    }

    public class Polyline3d : Curve, IEnumerable
    {
        internal Polyline3d() { }
        internal override List<Lok> Loki() => new List<Lok>();
        /// <summary>
        /// Enumeration yields nothing here, while an AutoCAD Polyline3d enumerates the ObjectIds of
        /// its vertices.
        /// </summary>
        public IEnumerator GetEnumerator() => new object[0].GetEnumerator();
    }

    public class PolylineVertex3d : Entity
    {
        internal PolylineVertex3d() { }
        public Point3d Position { get; set; }
    }
}
