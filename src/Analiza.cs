/*
 * Reads parcel outlines from model space in the active drawing and measures them against route
 * lines and against an object. Parcele turns each curve on the parcel layer into a planar ring of
 * points through Tocke, attaches its attribute values and caches its bounding box. Presecisca and
 * Odmiki first reject parcels with the cheap box test Blizu. For the remaining parcels, Presecisca
 * clips route segments at the parcel edges and tests each piece's midpoint, and Odmiki looks for
 * the closest pair of segments. Presecisca returns rows sorted by length descending, and Odmiki
 * returns them by offset ascending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio;

/// <summary>
/// Katastrska parcela: kontura, stevilka, podatki in ovojni pravokotnik.
/// </summary>
public class Parcela
{
    public ObjectId Id;
    public string Stevilka = "";
    public string Ko = "";
    public string KoId = "";
    /// <summary>
    /// Stays 0 when the POVRSINA value is missing or does not parse.
    /// </summary>
    public double PovrsinaVir;
    /// <summary>
    /// Outline from Tocke; for a closed polyline the first point is repeated at the end, which the
    /// edge loops rely on to include the closing edge.
    /// </summary>
    public Point2d[] Rob = Array.Empty<Point2d>();
    /// <summary>Ovojnica (Min X, Min Y, Max X, Max Y), da se je ne racuna sproti.</summary>
    public double X1;
    public double Y1;
    public double X2;
    public double Y2;

    /// <summary>
    /// For example, number "12/3" with cadastral municipality "Vas" gives "12/3, k.o. Vas"; without
    /// a municipality only the number is shown.
    /// </summary>
    public string Oznaka => string.IsNullOrEmpty(Ko) ? Stevilka : $"{Stevilka}, k.o. {Ko}";

    /// <summary>
    /// Must run after Rob is set, because Blizu reads these four fields; Enumerable.Min and Max
    /// throw on an empty Rob, so callers fill it first.
    /// </summary>
    public void Ovojnica()
    {
        X1 = Rob.Min(p => p.X);
        Y1 = Rob.Min(p => p.Y);
        X2 = Rob.Max(p => p.X);
        Y2 = Rob.Max(p => p.Y);
    }

    /// <summary>Ali se ovojnica parcele prekriva s pravokotnikom (z dopustom).</summary>
    public bool Blizu(double x1, double y1, double x2, double y2, double rob) =>
        X2 >= x1 - rob && X1 <= x2 + rob && Y2 >= y1 - rob && Y1 <= y2 + rob;
}

/// <summary>Ena vrstica tabele v zavihku Trase.</summary>
public class VrsticaTrase
{
    public Parcela Parcela = null!;
    /// <summary>
    /// Length in drawing units inside the parcel; Povrsina is this times the strip width, and Vstop
    /// is measured along all routes laid end to end.
    /// </summary>
    public double Dolzina;
    public double Povrsina;
    public double Vstop;
}

/// <summary>Ena vrstica tabele v zavihku Odmiki.</summary>
public class VrsticaOdmika
{
    public Parcela Parcela = null!;
    /// <summary>
    /// Shortest distance between the object and the parcel edge; Od lies on the object and Do lies
    /// on the parcel edge.
    /// </summary>
    public double Odmik;
    public Point3d Od;
    public Point3d Do;
    public bool Sega;
}

/// <summary>
/// Izracuni: koliko metrov trasa poteka skozi parcelo in koliko je parcela
/// oddaljena od objekta.
/// </summary>
public static class Analiza
{
    /// <summary>Sloj katastrskih parcel.</summary>
    public const string SlojParcel = "KAT-PARCELE";

    /// <summary>Korak zgoscevanja lokov polilinije.</summary>
    private const double KorakLoka = 0.25;

    /// <summary>Parcele v modelnem prostoru (vsi objekti na katastrskem sloju).</summary>
    public static List<Parcela> Parcele()
    {
        var parcele = new List<Parcela>();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // Without an active document an empty list is returned rather than throwing.
        if (doc == null) { return parcele; }
        using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
            foreach (ObjectId id in prostor)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) { continue; }
                // Layer names are compared case-insensitively.
                if (!string.Equals(e.Layer, SlojParcel, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (e is not Curve krivulja) { continue; }
                Point2d[] rob = Tocke(krivulja);
                // Fewer than three distinct points cannot enclose an area, so such curves are
                // skipped, including ones whose reading failed inside Tocke.
                if (rob.Length < 3) { continue; }
                var podatki = Podatki.Slovar(e);
                var p = new Parcela
                {
                    Id = id,
                    Rob = rob,
                    Stevilka = Vzemi(podatki, "ST_PARCELE"),
                    Ko = Vzemi(podatki, "NAZIV"),
                    KoId = Vzemi(podatki, "KO_ID"),
                };
                // Invariant culture, so a decimal point is expected in the stored area value.
                if (double.TryParse(Vzemi(podatki, "POVRSINA"), NumberStyles.Any, CultureInfo.InvariantCulture, out double pv))
                {
                    p.PovrsinaVir = pv;
                }
                // Placeholder so tables never show an empty parcel number.
                if (string.IsNullOrEmpty(p.Stevilka)) { p.Stevilka = "(brez stevilke)"; }
                p.Ovojnica();
                parcele.Add(p);
            }
            tr.Commit();
        }
        return parcele;
    }

    /// <summary>
    /// Returns an empty string for a null dictionary or a missing key, so absent attributes never
    /// throw.
    /// </summary>
    private static string Vzemi(Dictionary<string, string> d, string kljuc) =>
        d != null && d.TryGetValue(kljuc, out string v) ? v : "";

    /// <summary>
    /// Tocke krivulje v ravnini: polilinija po svojih vozliscih (z zgostitvijo
    /// lokov izbocin), ostalo po vzorcenju vzdolz krivulje.
    /// </summary>
    public static Point2d[] Tocke(Curve krivulja)
    {
        var tocke = new List<Point2d>();
        // AutoCAD runtime errors are swallowed, and the points collected up to that moment are
        // still cleaned and returned.
        try
        {
            if (krivulja is Polyline pl)
            {
                int n = pl.NumberOfVertices;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = pl.GetPoint3dAt(i);
                    tocke.Add(new Point2d(p.X, p.Y));
                    // A straight segment needs only its start vertex; the next vertex supplies its
                    // end.
                    if (Math.Abs(pl.GetBulgeAt(i)) < 1e-12) { continue; }
                    bool zadnje = i + 1 >= pl.NumberOfVertices;
                    // The last vertex of an open polyline starts no segment, so its bulge is
                    // ignored.
                    if (zadnje && !pl.Closed) { continue; }
                    Point3d q = zadnje ? p : pl.GetPoint3dAt(i + 1);
                    // On the closing arc the end is passed as null, so Gosti measures up to the
                    // total length; the first vertex has distance 0, which would make the arc look
                    // empty.
                    Gosti(pl, p, zadnje ? (Point3d?)null : q, tocke);
                }
                // Repeats the first point to close the ring for the consecutive-pair edge loops.
                if (pl.Closed && tocke.Count > 0) { tocke.Add(tocke[0]); }
            }
            else
            {
                double d0 = krivulja.GetDistanceAtParameter(krivulja.EndParam);
                // The step aims at 200 samples, clamped to 0.1–1. A length of 50 gives a step of
                // 0.25 and 200 steps; a length of 1000 gives a step of 1 and 1000 steps; a length
                // of 10 gives 0.1 and 100 steps.
                double korak = Math.Min(1.0, Math.Max(0.1, d0 / 200));
                int stKorakov = Math.Max(1, (int)Math.Ceiling(d0 / korak));
                // Inclusive loop, so both curve ends are sampled.
                for (int i = 0; i <= stKorakov; i++)
                {
                    Point3d p = krivulja.GetPointAtDist(d0 * i / stKorakov);
                    tocke.Add(new Point2d(p.X, p.Y));
                }
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        return Ocisti(tocke);
    }

    /// <summary>
    /// Adds only interior points of the arc, because the vertex loop adds the ends. For example, an
    /// arc of length 1.0 gives st = 4 and points at 0.25, 0.5 and 0.75 along it.
    /// </summary>
    private static void Gosti(Polyline pl, Point3d a, Point3d? b, List<Point2d> tocke)
    {
        try
        {
            double da = pl.GetDistAtPoint(a);
            double db = b.HasValue ? pl.GetDistAtPoint(b.Value) : pl.GetDistanceAtParameter(pl.EndParam);
            // A zero-length or reversed span adds nothing.
            if (db <= da) { return; }
            int st = (int)Math.Ceiling((db - da) / KorakLoka);
            for (int i = 1; i < st; i++)
            {
                Point3d p = pl.GetPointAtDist(da + (db - da) * i / st);
                tocke.Add(new Point2d(p.X, p.Y));
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
    }

    /// <summary>
    /// Drops only consecutive points closer than 1e-9, so a closing point equal to the first is
    /// kept.
    /// </summary>
    private static Point2d[] Ocisti(List<Point2d> tocke)
    {
        var cisto = new List<Point2d>();
        foreach (Point2d p in tocke)
        {
            if (cisto.Count == 0 || cisto[cisto.Count - 1].GetDistanceTo(p) > 1e-9)
            {
                cisto.Add(p);
            }
        }
        return cisto.ToArray();
    }

    /// <summary>
    /// Za vsako parcelo, skozi katero poteka trasa: dolzina trase v parceli,
    /// vstopna dolzina (pot vzdolz tras do prvega vstopa v parcelo) in povrsina,
    /// ki jo pokrije sirina pasu.
    /// </summary>
    public static List<VrsticaTrase> Presecisca(IList<Point2d[]> trase, IList<Parcela> parcele, double sirinaPasu = 0)
    {
        // kumulativne dolzine po trasah, da lahko vstop beremo v dolzini od zacetka trase
        var zac = new double[trase.Count];
        // zac[i] is the total length of all earlier routes. With routes of 30 and 20, zac is {0,
        // 30}, and an entry 5 along the second route gives Vstop 35.
        double vse = 0;
        for (int i = 0; i < trase.Count; i++)
        {
            zac[i] = vse;
            Point2d[] crta = trase[i];
            for (int k = 0; k + 1 < crta.Length; k++)
            {
                vse += crta[k].GetDistanceTo(crta[k + 1]);
            }
        }

        var vrstice = new List<VrsticaTrase>();
        foreach (Parcela parcela in parcele)
        {
            double dolzina = 0;
            double prvi = double.MaxValue;
            for (int i = 0; i < trase.Count; i++)
            {
                Point2d[] crta = trase[i];
                // Routes with fewer than two points are skipped here but still count (as 0) in
                // zac.
                if (crta.Length < 2) { continue; }
                // hitri test obsega, drago delo samo ob moznem stiku
                if (!parcela.Blizu(crta.Min(p => p.X), crta.Min(p => p.Y), crta.Max(p => p.X), crta.Max(p => p.Y), 0))
                {
                    continue;
                }
                dolzina += DolzinaVPoligonu(crta, parcela.Rob, out double vstop);
                if (vstop < double.MaxValue)
                {
                    prvi = Math.Min(prvi, zac[i] + vstop);
                }
            }
            // Parcels the routes only graze, with under 1e-6 of length inside, produce no row.
            if (dolzina <= 1e-6) { continue; }
            vrstice.Add(new VrsticaTrase
            {
                Parcela = parcela,
                Dolzina = dolzina,
                Povrsina = dolzina * sirinaPasu,
                Vstop = prvi == double.MaxValue ? 0 : prvi,
            });
        }
        return vrstice.OrderByDescending(v => v.Dolzina).ToList();
    }

    /// <summary>Dolzina lomljene crte (tock trase) znotraj zaprtega poligona (parcele).</summary>
    public static double DolzinaVPoligonu(Point2d[] crta, Point2d[] poligon) =>
        DolzinaVPoligonu(crta, poligon, out double p);

    /// <summary>Ista dolzina, vrne se se dolzino od zacetka crte do prvega vstopa v poligon.</summary>
    public static double DolzinaVPoligonu(Point2d[] crta, Point2d[] poligon, out double prviVstop)
    {
        // Each segment is split at every crossing with a polygon edge, and each piece counts when
        // its midpoint is inside. A segment of length 10 crossed at t = 0.3 and 0.7, with midpoint
        // 0.5 inside, adds 4 and sets the entry to its start distance plus 3.
        double vsota = 0;
        prviVstop = double.MaxValue;
        double pred = 0;
        for (int k = 0; k + 1 < crta.Length; k++)
        {
            Point2d p1 = crta[k], p2 = crta[k + 1];
            double dolz = p1.GetDistanceTo(p2);
            // Zero-length segments are skipped; they would add nothing to pred anyway.
            if (dolz < 1e-12) { continue; }
            double osnova = pred;
            pred += dolz;
            var parametri = new List<double> { 0.0, 1.0 };
            // Only consecutive pairs are used, so the polygon must repeat its first point for the
            // closing edge to count.
            for (int i = 0; i + 1 < poligon.Length; i++)
            {
                if (PresekDaljic(p1, p2, poligon[i], poligon[i + 1], out double t))
                {
                    parametri.Add(t);
                }
            }
            parametri.Sort();
            for (int i = 0; i + 1 < parametri.Count; i++)
            {
                double t0 = parametri[i], t1 = parametri[i + 1];
                // Skips empty pieces, for example a crossing found twice at a vertex shared by two
                // edges.
                if (t1 - t0 < 1e-9) { continue; }
                double m = (t0 + t1) / 2;
                var pm = new Point2d(p1.X + (p2.X - p1.X) * m, p1.Y + (p2.Y - p1.Y) * m);
                if (VPoligonu(pm, poligon))
                {
                    vsota += dolz * (t1 - t0);
                    prviVstop = Math.Min(prviVstop, osnova + dolz * t0);
                }
            }
        }
        return vsota;
    }

    /// <summary>Presecisce daljic ab in cd v notranjosti ab (t je parameter na ab).</summary>
    public static bool PresekDaljic(Point2d a, Point2d b, Point2d c, Point2d d, out double t)
    {
        // Parametric intersection: den is the cross product of the two directions, so parallel or
        // collinear segments return false. Example: a(0,0), b(10,0), c(4,-1), d(4,1) give den =
        // 20, t = 0.4 and u = 0.5.
        t = 0;
        double px = b.X - a.X, py = b.Y - a.Y;
        double rx = d.X - c.X, ry = d.Y - c.Y;
        double den = px * ry - py * rx;
        if (Math.Abs(den) < 1e-12) { return false; }
        double qpx = c.X - a.X, qpy = c.Y - a.Y;
        t = (qpx * ry - qpy * rx) / den;
        double u = (qpx * py - qpy * px) / den;
        // t must lie strictly inside ab, because the callers already hold 0 and 1. u may include
        // the ends of cd.
        return t > 1e-9 && t < 1 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
    }

    /// <summary>
    /// Also tests the edge from the last point back to the first, so it works whether or not the
    /// ring repeats its first point.
    /// </summary>
    public static bool NaRobu(Point2d p, Point2d[] poligon, double dopust)
    {
        for (int i = 0; i + 1 < poligon.Length; i++)
        {
            if (p.GetDistanceTo(NaDaljici(p, poligon[i], poligon[i + 1])) <= dopust) { return true; }
        }
        return poligon.Length > 1 && p.GetDistanceTo(NaDaljici(p, poligon[poligon.Length - 1], poligon[0])) <= dopust;
    }

    /// <summary>
    /// Even-odd test with a ray toward +X. Starting j at n-1 includes the closing edge. The Y
    /// condition rules out division by zero. Points exactly on an edge can land either way, which
    /// is why Odmiki also uses NaRobu.
    /// </summary>
    public static bool VPoligonu(Point2d p, Point2d[] poligon)
    {
        bool v = false;
        int n = poligon.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Point2d a = poligon[i], b = poligon[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                v = !v;
            }
        }
        return v;
    }

    /// <summary>
    /// Zacetne in koncne tocke odsekov crte, ki lezijo znotraj poligona.
    /// </summary>
    public static List<Point2d> TockeVPoligonu(Point2d[] crta, Point2d[] poligon)
    {
        // Same splitting as DolzinaVPoligonu, but each inside piece adds its start and then its
        // end, so the list always has an even count and is read in pairs.
        var tocke = new List<Point2d>();
        for (int k = 0; k + 1 < crta.Length; k++)
        {
            Point2d p1 = crta[k], p2 = crta[k + 1];
            if (p1.GetDistanceTo(p2) < 1e-12) { continue; }
            var parametri = new List<double> { 0.0, 1.0 };
            for (int i = 0; i + 1 < poligon.Length; i++)
            {
                if (PresekDaljic(p1, p2, poligon[i], poligon[i + 1], out double t))
                {
                    parametri.Add(t);
                }
            }
            parametri.Sort();
            for (int i = 0; i + 1 < parametri.Count; i++)
            {
                double t0 = parametri[i], t1 = parametri[i + 1];
                if (t1 - t0 < 1e-9) { continue; }
                double m = (t0 + t1) / 2;
                var pm = new Point2d(p1.X + (p2.X - p1.X) * m, p1.Y + (p2.Y - p1.Y) * m);
                if (VPoligonu(pm, poligon))
                {
                    tocke.Add(new Point2d(p1.X + (p2.X - p1.X) * t0, p1.Y + (p2.Y - p1.Y) * t0));
                    tocke.Add(new Point2d(p1.X + (p2.X - p1.X) * t1, p1.Y + (p2.Y - p1.Y) * t1));
                }
            }
        }
        return tocke;
    }

    /// <summary>
    /// Odmiki parcel od objekta, ki so znotraj dosega. Parcele, v katerih objekt
    /// lezi v celoti, se izpustijo.
    /// </summary>
    public static List<VrsticaOdmika> Odmiki(Point2d[] objekt, IList<Parcela> parcele, double doseg)
    {
        var vrstice = new List<VrsticaOdmika>();
        // An object with fewer than two points has no segments to measure.
        if (objekt.Length < 2) { return vrstice; }
        double l = objekt.Min(p => p.X), b = objekt.Min(p => p.Y);
        double d = objekt.Max(p => p.X), g = objekt.Max(p => p.Y);
        foreach (Parcela parcela in parcele)
        {
            // The box test is widened by the reach so that parcels up to doseg away are kept.
            if (!parcela.Blizu(l, b, d, g, doseg)) { continue; }
            // An object whose points all lie inside the parcel or within 0.01 of its edge is
            // treated as lying in it.
            if (objekt.All(t => VPoligonu(t, parcela.Rob) || NaRobu(t, parcela.Rob, 0.01)))
            {
                continue;
            }
            // Gives 0 when the outlines cross or touch.
            double dist = NajblizjaPara(objekt, parcela.Rob, out Point2d od, out Point2d kam);
            // Overlap is checked both ways so an object enclosing the parcel, or enclosed by it,
            // is caught. Only a closed object, whose last point repeats the first, can enclose one.
            bool seka = objekt.Any(t => VPoligonu(t, parcela.Rob)) || parcela.Rob.Any(t => VPoligonu(t, objekt));
            // When one outline lies wholly inside the other, the edge distance is positive even
            // though they overlap; this sets it to 0.
            if (seka && objekt[0] == objekt[objekt.Length - 1]) { dist = 0; }
            if (dist > doseg) { continue; }
            vrstice.Add(new VrsticaOdmika
            {
                Parcela = parcela,
                Odmik = dist,
                Od = new Point3d(od.X, od.Y, 0),
                Do = new Point3d(kam.X, kam.Y, 0),
                Sega = seka && dist < 1e-6,
            });
        }
        return vrstice.OrderBy(v => v.Odmik).ToList();
    }

    /// <summary>Najkrajsa razdalja med dvema lomljenima crtama in par najblizjih tock.</summary>
    public static double NajblizjaPara(Point2d[] a, Point2d[] b, out Point2d tockaA, out Point2d tockaB)
    {
        // Compares every segment pair. If either line has fewer than two points, the result is 0
        // and the first points (or defaults) are returned.
        double najkrajsa = double.MaxValue;
        tockaA = a.Length == 0 ? default : a[0];
        tockaB = b.Length == 0 ? default : b[0];
        for (int i = 0; i + 1 < a.Length; i++)
        {
            for (int j = 0; j + 1 < b.Length; j++)
            {
                double r = RazdaljaDaljic(a[i], a[i + 1], b[j], b[j + 1], out Point2d p1, out Point2d p2);
                if (r < najkrajsa)
                {
                    najkrajsa = r;
                    tockaA = p1;
                    tockaB = p2;
                    // A touching pair cannot be beaten, so the search stops early.
                    if (najkrajsa < 1e-9) { return 0; }
                }
            }
        }
        return najkrajsa == double.MaxValue ? 0 : najkrajsa;
    }

    /// <summary>
    /// Crossing segments give 0 at the crossing point. Otherwise, for planar segments, the minimum
    /// of the four endpoint-to-segment distances is the segment distance; this also covers touching
    /// at ends and collinear overlap.
    /// </summary>
    public static double RazdaljaDaljic(Point2d a1, Point2d a2, Point2d b1, Point2d b2, out Point2d p1, out Point2d p2)
    {
        if (PresekDaljic(a1, a2, b1, b2, out double t))
        {
            p1 = new Point2d(a1.X + (a2.X - a1.X) * t, a1.Y + (a2.Y - a1.Y) * t);
            p2 = p1;
            return 0;
        }
        var kandidati = new[]
        {
            (a1, NaDaljici(a1, b1, b2)),
            (a2, NaDaljici(a2, b1, b2)),
            (NaDaljici(b1, a1, a2), b1),
            (NaDaljici(b2, a1, a2), b2),
        };
        double najkrajsa = double.MaxValue;
        p1 = a1;
        p2 = b1;
        foreach (var (pp, qq) in kandidati)
        {
            double r = pp.GetDistanceTo(qq);
            if (r < najkrajsa)
            {
                najkrajsa = r;
                p1 = pp;
                p2 = qq;
            }
        }
        return najkrajsa;
    }

    /// <summary>
    /// Projection clamped to the segment. With a(0,0) and b(10,0), p(5,5) gives t = 0.5 and (5,0),
    /// while p(-3,2) gives t = -0.3, clamped to (0,0). A degenerate segment returns a.
    /// </summary>
    public static Point2d NaDaljici(Point2d p, Point2d a, Point2d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l2 = dx * dx + dy * dy;
        if (l2 < 1e-18) { return a; }
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2;
        t = Math.Max(0, Math.Min(1, t));
        return new Point2d(a.X + dx * t, a.Y + dy * t);
    }
}
