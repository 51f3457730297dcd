/*
 * Places text labels so that they avoid one another and a set of obstacles. Razporedi handles
 * point labels first, then the rest. For each label it builds candidate positions with Kandidati
 * and turns each one into a rotated rectangle with Oglisca. It scores that rectangle with
 * separating-axis tests against labels already placed and against the obstacles, and adds a
 * distance term, then keeps the lowest score. Each chosen rectangle joins a shared list that every
 * later label is tested against, so input order affects the result. Only labels that end up away
 * from their own position are returned.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galtalio;

public static class NapisiJedro
{
    /// <summary>
    /// Label: X and Y are its position, and Kot is a rotation in radians fed to Cos and Sin. MinX
    /// to MaxY is its box relative to the position, SidroX and SidroY are the anchor used when
    /// Tocka is set, Za is the key matched against obstacles, and H sets the scale of offsets and
    /// penalties.
    /// </summary>
    public sealed class Napis
    {
        public string Id = "";
        public double X, Y, Kot;
        public double MinX, MinY, MaxX, MaxY, SidroX, SidroY;
        public bool Tocka;
        public string Za = "";
        public double H = 1;
    }
    /// <summary>
    /// Obstacle from A to B. When Pravokotnik is set, A and B are opposite corners of an
    /// axis-aligned rectangle; otherwise they are the ends of a segment.
    /// </summary>
    public sealed class Ovira { public double Ax, Ay, Bx, By; public bool Pravokotnik; public string Za = ""; }

    /// <summary>
    /// Rotates the local box corners by Kot and then shifts them to (x, y). Corners come out in
    /// perimeter order, so consecutive points form edges, as Sekata and OsiMnogokotnika need. With
    /// Kot = 0 the first corner is (x + MinX, y + MinY).
    /// </summary>
    public static double[][] Oglisca(Napis n, double x, double y)
    {
        double c = System.Math.Cos(n.Kot), s = System.Math.Sin(n.Kot);
        var pravokotno = new[] { new[] { n.MinX, n.MinY }, new[] { n.MaxX, n.MinY }, new[] { n.MaxX, n.MaxY }, new[] { n.MinX, n.MaxY } };
        return pravokotno.Select(p => new[] { x + p[0] * c - p[1] * s, y + p[0] * s + p[1] * c }).ToArray();
    }

    /// <summary>
    /// Separating-axis test for convex polygons given in perimeter order. Both shapes are projected
    /// onto every edge normal of both polygons. A gap on any one axis proves they do not intersect,
    /// and mere touching within 1e-9 counts as a gap.
    /// </summary>
    public static bool Sekata(double[][] a, double[][] b)
    {
        foreach (var poli in new[] { a, b })
            for (int i = 0; i < poli.Length; i++)
            {
                var A = poli[i]; var B = poli[(i + 1) % poli.Length];
                double nx = B[1] - A[1], ny = A[0] - B[0];
                double aMin = double.MaxValue, aMax = double.MinValue, bMin = double.MaxValue, bMax = double.MinValue;
                foreach (var p in a) { double t = p[0] * nx + p[1] * ny; aMin = System.Math.Min(aMin, t); aMax = System.Math.Max(aMax, t); }
                foreach (var p in b) { double t = p[0] * nx + p[1] * ny; bMin = System.Math.Min(bMin, t); bMax = System.Math.Max(bMax, t); }
                if (aMax <= bMin + 1e-9 || bMax <= aMin + 1e-9) return false;
            }
        return true;
    }

    public static double Prekrivanje(double[][] a, double[][] b)
    {
        // Overlap area of the two polygons' bounding boxes, not their exact intersection. For x
        // ranges 0–4 and 2–6 and y ranges 0–2 and 1–3, dx = 2 and dy = 1, so the area is 2.
        double dx = System.Math.Min(a.Max(p => p[0]), b.Max(p => p[0])) - System.Math.Max(a.Min(p => p[0]), b.Min(p => p[0]));
        double dy = System.Math.Min(a.Max(p => p[1]), b.Max(p => p[1])) - System.Math.Max(a.Min(p => p[1]), b.Min(p => p[1]));
        return dx > 0 && dy > 0 ? dx * dy : 0;
    }

    /// Ovira, ki ni pravokotnik, je daljica; pravokotnik se zapiše s štirimi oglišči.
    private static double[][] Daljica(Ovira o) => o.Pravokotnik
        ? new[] { new[] { System.Math.Min(o.Ax, o.Bx), System.Math.Min(o.Ay, o.By) }, new[] { System.Math.Max(o.Ax, o.Bx), System.Math.Min(o.Ay, o.By) },
                  new[] { System.Math.Max(o.Ax, o.Bx), System.Math.Max(o.Ay, o.By) }, new[] { System.Math.Min(o.Ax, o.Bx), System.Math.Max(o.Ay, o.By) } }
        : new[] { new[] { o.Ax, o.Ay }, new[] { o.Bx, o.By } };

    /// Ali se daljica (2 točki) in mnogokotnik sekata — SAT test po normalah
    /// mnogokotnika in normali daljice.
    private static bool SekaDaljico(double[][] poli, double[][] d)
    {
        // Four-point rectangle obstacles fall through to the general polygon test.
        if (d.Length != 2) return Sekata(poli, d);
        var A = new[] { d[0][0], d[0][1] }; var B = new[] { d[1][0], d[1][1] };
        // A segment has no area, so its own normal is the only axis it adds to the polygon's edge
        // normals.
        foreach (var os in OsiMnogokotnika(poli).Concat(new[] { new[] { d[1][1] - d[0][1], d[0][0] - d[1][0] } }))
        {
            double pMin = double.MaxValue, pMax = double.MinValue;
            foreach (var p in poli) { double t = p[0] * os[0] + p[1] * os[1]; pMin = System.Math.Min(pMin, t); pMax = System.Math.Max(pMax, t); }
            double a = A[0] * os[0] + A[1] * os[1], b = B[0] * os[0] + B[1] * os[1];
            // The segment projects to the interval between a and b, and lying wholly outside the
            // polygon's interval separates them.
            if (System.Math.Max(a, b) <= pMin + 1e-9 || System.Math.Min(a, b) >= pMax - 1e-9) return false;
        }
        return true;
    }

    private static IEnumerable<double[]> OsiMnogokotnika(double[][] p)
    {
        for (int i = 0; i < p.Length; i++)
        {
            var A = p[i]; var B = p[(i + 1) % p.Length];
            yield return new[] { B[1] - A[1], A[0] - B[0] };
        }
    }

    /// Kandidatni položaji napisa; prvi je izvirni položaj.
    public static List<double[]> Kandidati(Napis n)
    {
        // Candidate zero is the unmoved position; with no collisions it scores 0 and wins.
        var k = new List<double[]> { new[] { n.X, n.Y } };
        double sirina = n.MaxX - n.MinX, visina = n.MaxY - n.MinY;
        // For example, H = 2 gives a gap of 1.2.
        double off = 0.6 * n.H;
        if (n.Tocka)
        {
            // Točkovni napis se postavi okoli sidra: najprej blizu, nato vse dlje.
            foreach (var raven in new[] { 1.0, 2.0, 3.5 })
            {
                double d = off * raven;
                // Eight placements per ring: four diagonals, centred above and below, and centred
                // right and left. Each keeps the box's near edge d from the anchor, and
                // subtracting MinX and MinY turns the box corner into the label origin. Three
                // rings give 24 candidates plus the original.
                foreach (var m in new[] { new[] { d, d }, new[] { d, -d - visina }, new[] { -d - sirina, d }, new[] { -d - sirina, -d - visina },
                    new[] { -sirina / 2, d }, new[] { -sirina / 2, -d - visina }, new[] { d, -visina / 2 }, new[] { -d - sirina, -visina / 2 } })
                    k.Add(new[] { n.SidroX + m[0] - n.MinX, n.SidroY + m[1] - n.MinY });
            }
            return k;
        }
        double c = System.Math.Cos(n.Kot), s = System.Math.Sin(n.Kot);
        // t shifts along the label's direction in multiples of its width, and pod shifts across it
        // by line pitch (height + off). That gives 7×5−1 = 34 shifts; with Kot = 0, t = 0.6 and
        // width 10, dx = 6.
        foreach (double t in new[] { 0.0, 0.6, -0.6, 1.2, -1.2, 2.0, -2.0 })
            foreach (double pod in new[] { 0.0, 1.0, -1.0, 2.0, -2.0 })
            {
                if (t == 0 && pod == 0) continue;
                double dx = t * sirina * c - pod * (visina + off) * s;
                double dy = t * sirina * s + pod * (visina + off) * c;
                k.Add(new[] { n.X + dx, n.Y + dy });
            }
        return k;
    }

    public static Dictionary<string, double[]> Razporedi(IList<Napis> napisi, IList<Ovira> ovire)
    {
        var premiki = new Dictionary<string, double[]>();
        var zasedeno = new List<double[][]>();
        // Obstacle shapes are built once for all labels, and a null list counts as empty.
        var grade = (ovire ?? new List<Ovira>()).Select(o => new { O = o, P = Daljica(o) }).ToList();

        // Točkovni napisi se razporedijo najprej, nato vsi ostali.
        foreach (var n in napisi.OrderBy(x => x.Tocka ? 0 : 1))
        {
            double[]? izbran = null; double izbranaKazen = double.MaxValue; double[][]? izbranOglisca = null;
            foreach (double[] kan in Kandidati(n))
            {
                var o = Oglisca(n, kan[0], kan[1]);
                double kazen = 0;
                foreach (var z in zasedeno)
                    if (Sekata(o, z)) kazen += 100 + 1000 * Prekrivanje(o, z) / System.Math.Max(1e-9, n.H * n.H);
                foreach (var g in grade)
                {
                    // Ovira istega lastnika ne ovira netočkovnega napisa;
                    // točkovni napisi se izogibajo vsem oviram.
                    if (n.Tocka || g.O.Za == "" || g.O.Za != n.Za)
                    {
                        bool sece = g.O.Pravokotnik ? Sekata(o, g.P) : SekaDaljico(o, g.P);
                        // A rectangle hit costs 40 and a segment hit costs 25.
                        if (sece) kazen += g.O.Pravokotnik ? 40 : 25;
                    }
                }
                // Distance moved, counted in text heights: moving 3 units with H = 1.5 adds 2.
                kazen += System.Math.Sqrt((kan[0] - n.X) * (kan[0] - n.X) + (kan[1] - n.Y) * (kan[1] - n.Y)) / System.Math.Max(1e-9, n.H);
                // Strictly lower is required, so ties keep the earlier candidate, which favours
                // the original position.
                if (kazen < izbranaKazen - 1e-9) { izbranaKazen = kazen; izbran = kan; izbranOglisca = o; }
            }
            if (izbran != null)
            {
                // The winner's box is reserved even when the label did not move.
                zasedeno.Add(izbranOglisca!);
                // Labels that stay in place get no entry.
                if (System.Math.Abs(izbran[0] - n.X) > 1e-9 || System.Math.Abs(izbran[1] - n.Y) > 1e-9)
                    premiki[n.Id] = izbran;
            }
        }
        return premiki;
    }
}
