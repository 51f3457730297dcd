/*
 * Moves label blocks made for the sewer and water networks so they stop overlapping each other and
 * the drawing geometry. RazporediVRisbi walks model space in one locked transaction and keeps only
 * entities whose VIR is listed in Viri. It sorts them by VRSTA into labels, with their measured
 * text boxes, and obstacles, which are straight segments or rectangles. NapisiJedro.Razporedi
 * returns target positions keyed by handle, and each returned block is displaced there before the
 * commit. The ZRNAPISI command wraps this with the sign-in and module checks and reports the
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    public static class Napisi
    {
        /// <summary>
        /// Entities whose VIR is not one of these values are skipped entirely.
        /// </summary>
        private static readonly string[] Viri = new[] { "GALTALIO_KANAL", "GALTALIO_VODOVOD" };

        /// <summary>
        /// Naknadno razporedi oznake kanala in vodovoda v risbi, da ne prekrivajo
        /// druga druge, odsekov, vodov, robov cevi, jaškov in vozlišč.
        /// </summary>
        [CommandMethod("ZRNAPISI", CommandFlags.Modal)]
        public static void Razporedi()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // The command runs if either module is licensed; the refusal message names only
            // "kanal".
            if (!Licenca.ImaModul("kanal") && !Licenca.ImaModul("vodovod"))
            {
                ed.WriteMessage("\n" + Licenca.BrezModula("kanal") + "\n");
                return;
            }
            // Exceptions, including a failed commit, are reported on the command line instead of
            // being passed on.
            try
            {
                int vseh;
                int premaknjenih = RazporediVRisbi(doc.Database, out vseh);
                ed.WriteMessage(vseh == 0
                    ? "\nV risbi ni oznak kanala ali vodovoda (najprej Izracunaj).\n"
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "\nOznak: {0}, premaknjenih: {1}. Premik ostane tudi ob naslednjem racunu; privzeto lego vrne Izracunaj po brisanju oznake.\n",
                        vseh, premaknjenih));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nRazporeditev oznak ni uspela: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Ista razporeditev oznak kot ukaz ZRNAPISI. Vrne število premaknjenih oznak.
        /// </summary>
        internal static int RazporediVRisbi(Database db, out int vseh)
        {
            List<NapisiJedro.Napis> napisi = new List<NapisiJedro.Napis>();
            List<NapisiJedro.Ovira> ovire = new List<NapisiJedro.Ovira>();
            // Maps the handle string used as Napis.Id back to the ObjectId, so the positions
            // returned by NapisiJedro can be applied.
            Dictionary<string, ObjectId> idji = new Dictionary<string, ObjectId>();

            // One transaction covers reading and moving, so all moves are committed together at
            // the end.
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Oznake so napisi; odseki, vodi in robovi cevi so daljice; jaški,
                // vozlišča in oznake priključkov so pravokotne ovire.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    Dictionary<string, string> info = Podatki.Slovar(ent);
                    // V returns "" for a missing key or a null value, so the comparisons below
                    // never see null.
                    string V(string d) { return info.TryGetValue(d, out string z) ? z ?? "" : ""; }
                    if (!Viri.Contains(V("VIR"))) continue;
                    string vrsta = V("VRSTA");

                    if (vrsta == "OZNAKA")
                    {
                        BlockReference b = ent as BlockReference;
                        if (b == null) continue;
                        NapisiJedro.Napis n = Napis(tr, b, V("KAJ"), V("ZA"), V("SX"), V("SY"));
                        if (n == null) continue;
                        n.Id = id.Handle.ToString();
                        napisi.Add(n);
                        idji[n.Id] = id;
                    }
                    else if (vrsta == "ODSEK" || vrsta == "VOD" || vrsta == "ROB_CEVI")
                    {
                        Curve kri = ent as Curve;
                        if (kri == null) continue;
                        // Robovi iste cevi imajo skupnega lastnika (ZA).
                        string lastnik = vrsta == "ROB_CEVI" ? V("ZA") : id.Handle.ToString();
                        DodajDaljice(kri, lastnik, ovire);
                    }
                    else if (vrsta == "JASEK" || vrsta == "VOZLISCE" || vrsta == "OZNAKA_PRIKLJUCKA")
                    {
                        // GeometricExtents can throw for entities without valid extents, and such
                        // obstacles are skipped.
                        try
                        {
                            Extents3d e = ent.GeometricExtents;
                            ovire.Add(new NapisiJedro.Ovira {
                                Ax = e.MinPoint.X, Ay = e.MinPoint.Y, Bx = e.MaxPoint.X, By = e.MaxPoint.Y,
                                Pravokotnik = true, Za = id.Handle.ToString() });
                        }
                        catch (System.Exception) { }
                    }
                }

                // vseh counts every collected label, including those that end up not moved.
                vseh = napisi.Count;
                Dictionary<string, double[]> premiki = NapisiJedro.Razporedi(napisi, ovire);
                foreach (KeyValuePair<string, double[]> p in premiki)
                {
                    BlockReference b = (BlockReference)tr.GetObject(idji[p.Key], OpenMode.ForWrite);
                    // The displacement is target minus current position, so the insertion point
                    // lands on the target and Z is unchanged. Position (10,5) and target (12,4)
                    // give vector (2,-1,0).
                    b.TransformBy(Matrix3d.Displacement(new Vector3d(
                        p.Value[0] - b.Position.X, p.Value[1] - b.Position.Y, 0)));
                }
                tr.Commit();
                return premiki.Count;
            }
        }

        private static NapisiJedro.Napis Napis(Transaction tr, BlockReference b, string kaj, string za,
            string sx, string sy)
        {
            // The bounds start inverted so the first corner replaces them. If no visible,
            // non-empty attribute exists, minX stays above maxX and null is returned.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // Rotating by minus the block rotation about the insertion point measures the text
            // boxes in the block's unrotated frame.
            Matrix3d nazaj = Matrix3d.Rotation(-b.Rotation, Vector3d.ZAxis, b.Position);
            // The height starts from the Y scale, or 1 if that is near zero. Each drawn attribute
            // then overwrites it, so the last one wins, kept at 1e-6 or more.
            double visina = Math.Abs(b.ScaleFactors.Y) > 1e-9 ? Math.Abs(b.ScaleFactors.Y) : 1;
            foreach (ObjectId idA in b.AttributeCollection)
            {
                AttributeReference ar = tr.GetObject(idA, OpenMode.ForRead) as AttributeReference;
                if (ar == null || ar.Invisible || string.IsNullOrWhiteSpace(ar.TextString)) continue;
                visina = Math.Max(1e-6, ar.Height);
                foreach (Point3d q in ObsegNapisa(ar, nazaj, b.Position))
                {
                    if (q.X < minX) minX = q.X; if (q.Y < minY) minY = q.Y;
                    if (q.X > maxX) maxX = q.X; if (q.Y > maxY) maxY = q.Y;
                }
            }
            if (minX > maxX) return null;
            bool tocka = kaj == "JASEK" || kaj == "VOZLISCE";
            return new NapisiJedro.Napis {
                Za = za, X = b.Position.X, Y = b.Position.Y, Kot = b.Rotation,
                MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY,
                SidroX = KanalJedro.Stevilo(sx) ?? b.Position.X,
                SidroY = KanalJedro.Stevilo(sy) ?? b.Position.Y,
                Tocka = tocka, H = visina };
        }

        /// <summary>
        /// Štirje koti napisa v koordinatah bloka brez zasuka, glede na vstavišče.
        /// Če obsega ni mogoče dobiti, se oceni iz višine in dolžine besedila.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Point3d> ObsegNapisa(AttributeReference ar, Matrix3d nazaj, Point3d vstavek)
        {
            // First try: an unrotated clone of the attribute gives a tight box. The using block
            // disposes the clone.
            try
            {
                using (DBText lupina = (DBText)ar.Clone())
                {
                    lupina.TransformBy(nazaj);
                    Extents3d e = lupina.GeometricExtents;
                    return Kote(e.MinPoint.X - vstavek.X, e.MinPoint.Y - vstavek.Y, e.MaxPoint.X - vstavek.X, e.MaxPoint.Y - vstavek.Y);
                }
            }
            catch (System.Exception) { }
            // Second try: the four world-extent corners are rotated back. For rotated text this
            // box is looser than the first.
            try
            {
                Extents3d e = ar.GeometricExtents;
                return Kote(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y)
                    .Select(t => t.TransformBy(nazaj))
                    .Select(t => new Point3d(t.X - vstavek.X, t.Y - vstavek.Y, 0)).ToList();
            }
            catch (System.Exception) { }
            // Last resort estimates width as 0.7 × height per character. Height 2.5 and 4
            // characters give a box 10 × 2.5 from the text position.
            Point3d p = ar.Position.TransformBy(nazaj);
            double x = p.X - vstavek.X, y = p.Y - vstavek.Y;
            double dolz = 0.7 * ar.Height * ar.TextString.Length;
            return Kote(x, y, x + dolz, y + ar.Height);
        }

        private static List<Point3d> Kote(double x0, double y0, double x1, double y1)
        {
            // Corners go counter-clockwise from (x0,y0).
            return new List<Point3d> {
                new Point3d(x0, y0, 0), new Point3d(x1, y0, 0),
                new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) };
        }

        private static void DodajDaljice(Curve c, string lastnik, List<NapisiJedro.Ovira> ovire)
        {
            List<Point3d> tocke = new List<Point3d>();
            // Each pair of consecutive vertices becomes one straight segment. Curves that are
            // neither Polyline nor Line add nothing.
            if (c is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++) tocke.Add(pl.GetPoint3dAt(i));
            }
            else if (c is Line l)
            {
                tocke.Add(l.StartPoint);
                tocke.Add(l.EndPoint);
            }
            else return;
            // n points give n-1 segments, so a Line gives exactly one.
            for (int i = 1; i < tocke.Count; i++)
                ovire.Add(new NapisiJedro.Ovira { Ax = tocke[i - 1].X, Ay = tocke[i - 1].Y,
                    Bx = tocke[i].X, By = tocke[i].Y, Za = lastnik });
        }
    }
}
