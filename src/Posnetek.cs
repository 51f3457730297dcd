/*
 * Helpers for a PNG snapshot of a parcel view. OknoPosega and Okno compute the drawing window,
 * either around the trace points inside the parcel or around the parcel itself. Poudari draws a
 * temporary outline, the traces and the parcel number on one layer and returns their ids; Pobrisi
 * erases them. Zajemi runs a plot through Izrisovalnik, which relies on the helpers for system
 * variables, layer lineweights, medium choice and window stretching. The medium is chosen by
 * reading sizes out of medium names and preferring a landscape width closest to CiljnaSirina.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    // ------------------------------------------------------------------
    // Posnetek.cs - posnetek pogleda parcele v PNG datoteko.
    //
    // Sliko izrise AutoCAD sam z izrisovalnikom PublishToWeb PNG.pc3.
    // ------------------------------------------------------------------

    public static class Posnetek
    {
        /// <summary>
        /// Plot device selected by Izrisovalnik and named in its error messages.
        /// </summary>
        public const string Naprava = "PublishToWeb PNG.pc3";

        // Sloj, na katerega se narisejo zacasni poudarki.
        public const string SlojPoudarka = "ZR-POSNETEK";
        private const short Rumena = 2;
        private const short Modra = 5;

        // Sloj mej parcel, ki se mu za cas posnetka poveca debelina crt.
        public const string SlojMej = "KAT-PARCELE";
        /// <summary>
        /// LineWeight030 is 0.30 mm; Odebeli applies it to SlojMej during a snapshot.
        /// </summary>
        private const LineWeight DebelinaMej = LineWeight.LineWeight030;

        // Razmerje stranic slike, ce primernega medija ni mogoce najti.
        private const double PrivzetoRazmerje = 1.3333333333333333; // 4:3

        // Najmanjsi izrez v risnih enotah.
        public const double NajmanjsiIzsek = 40.0;

        // Ciljna sirina slike.
        public const double CiljnaSirina = 1200.0;

        /// <summary>
        /// Pravokotnik posnetka v risnih koordinatah okrog delov tras, ki
        /// lezijo v parceli; brez njih okno parcele.
        /// </summary>
        /// <param name="parcela">Glavna parcela.</param>
        /// <param name="trase">Trase.</param>
        /// <param name="sredina">Sredina okna v risnih enotah.</param>
        public static Autodesk.AutoCAD.DatabaseServices.Extents2d OknoPosega(Parcela parcela, IList<Autodesk.AutoCAD.Geometry.Point2d[]> trase,
            out Autodesk.AutoCAD.Geometry.Point2d sredina)
        {
            var rob = new List<Autodesk.AutoCAD.Geometry.Point2d>();
            // When either argument is null, no points are collected and the parcel window is used.
            if (trase != null && parcela != null)
            {
                foreach (var trasa in trase)
                {
                    // Each trace contributes the points that Analiza.TockeVPoligonu returns for it
                    // against the parcel edge.
                    rob.AddRange(Analiza.TockeVPoligonu(trasa, parcela.Rob));
                }
            }

            if (rob.Count == 0)
            {
                var o0 = Okno(parcela);
                sredina = new Autodesk.AutoCAD.Geometry.Point2d((o0.MinPoint.X + o0.MaxPoint.X) / 2.0,
                    (o0.MinPoint.Y + o0.MaxPoint.Y) / 2.0);
                return o0;
            }
            // Bounding box of all collected points.
            double minx = rob[0].X, miny = rob[0].Y, maxx = minx, maxy = miny;
            foreach (var t in rob)
            {
                if (t.X < minx) minx = t.X;
                if (t.Y < miny) miny = t.Y;
                if (t.X > maxx) maxx = t.X;
                if (t.Y > maxy) maxy = t.Y;
            }
            sredina = new Autodesk.AutoCAD.Geometry.Point2d((minx + maxx) / 2.0, (miny + maxy) / 2.0);
            // Margin is 35% of the larger side, at least 10. Example: points spanning 60 x 20 give
            // ro = 21 and a 102 x 62 window.
            var ro = System.Math.Max(10.0, 0.35 * System.Math.Max(maxx - minx, maxy - miny));
            var okno = new Autodesk.AutoCAD.DatabaseServices.Extents2d(
                new Autodesk.AutoCAD.Geometry.Point2d(minx - ro, miny - ro),
                new Autodesk.AutoCAD.Geometry.Point2d(maxx + ro, maxy + ro));
            // Only when both sides are under 40 is the window replaced by a 40 x 40 square on the
            // centre; a single point gives a 20 x 20 box (margin 10) and is replaced.
            if (okno.MaxPoint.X - okno.MinPoint.X < NajmanjsiIzsek && okno.MaxPoint.Y - okno.MinPoint.Y < NajmanjsiIzsek)
            {
                okno = new Autodesk.AutoCAD.DatabaseServices.Extents2d(
                    new Autodesk.AutoCAD.Geometry.Point2d(sredina.X - 20, sredina.Y - 20),
                    new Autodesk.AutoCAD.Geometry.Point2d(sredina.X + 20, sredina.Y + 20));
            }
            return okno;
        }

        /// <summary>
        /// Nanese poudarke v modelski prostor. Vrne vse narisane objekte -
        /// obrobo, trase in napis - da se po izrisu pobrisejo s Pobrisi.
        /// </summary>
        public static List<ObjectId> Poudari(Document doc, Parcela parcela, IList<Autodesk.AutoCAD.Geometry.Point2d[]> trase,
            Autodesk.AutoCAD.DatabaseServices.Extents2d okno, Autodesk.AutoCAD.Geometry.Point2d mestoNapisa)
        {
            var objekti = new List<ObjectId>();
            // Without at least three boundary vertices nothing is drawn and an empty list is
            // returned.
            if (doc == null || parcela == null || parcela.Rob.Length < 3) return objekti;

            // Text height is 1/18 of the window height, at least 0.30; a 90-unit-high window gives
            // 5.
            double visinaTex = System.Math.Max(0.30, (okno.MaxPoint.Y - okno.MinPoint.Y) / 18.0);

            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var prostor = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    // Layer name comes from Tabela.Sloj for SlojPoudarka with the yellow colour
                    // index.
                    string sloj = Tabela.Sloj(tr, doc.Database, SlojPoudarka, Rumena);
                    var rum = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, Rumena);

                    var rob = new Polyline();
                    for (int i = 0; i < parcela.Rob.Length; i++)
                        rob.AddVertexAt(i, parcela.Rob[i], 0, 0, 0);
                    rob.Closed = true;
                    rob.Layer = sloj; rob.Color = rum; rob.LineWeight = LineWeight.LineWeight070;
                    prostor.AppendEntity(rob);
                    tr.AddNewlyCreatedDBObject(rob, true);
                    objekti.Add(rob.ObjectId);

                    if (trase != null)
                    {
                        foreach (var trasa in trase)
                        {
                            // Traces with fewer than two points cannot form a polyline and are
                            // skipped.
                            if (trasa == null || trasa.Length < 2) continue;
                            var crta = new Polyline();
                            for (int i = 0; i < trasa.Length; i++)
                                crta.AddVertexAt(i, trasa[i], 0, 0, 0);
                            crta.Layer = sloj;
                            crta.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, Modra);
                            crta.LineWeight = LineWeight.LineWeight050;
                            prostor.AppendEntity(crta);
                            tr.AddNewlyCreatedDBObject(crta, true);
                            objekti.Add(crta.ObjectId);
                        }
                    }

                    // A null parcel number gives empty text.
                    var napis = new DBText { TextString = parcela.Stevilka ?? "", Height = visinaTex };
                    napis.Layer = sloj; napis.Color = rum;
                    napis.HorizontalMode = TextHorizontalMode.TextCenter;
                    napis.VerticalMode = TextVerticalMode.TextVerticalMid;
                    // The label sits one fifth of the window height above mestoNapisa; for a
                    // 90-unit window that is 18 units higher.
                    var tockaNapisa = new Autodesk.AutoCAD.Geometry.Point3d(
                        mestoNapisa.X, mestoNapisa.Y + (okno.MaxPoint.Y - okno.MinPoint.Y) / 5.0, 0);
                    napis.Position = tockaNapisa;
                    // With centre/middle alignment AutoCAD places text by AlignmentPoint, so both
                    // points are set to the same spot.
                    napis.AlignmentPoint = tockaNapisa;
                    prostor.AppendEntity(napis);
                    tr.AddNewlyCreatedDBObject(napis, true);
                    objekti.Add(napis.ObjectId);

                    // Everything is added in one transaction; if an exception escapes first, none
                    // of the objects remain.
                    tr.Commit();
                }
            }
            return objekti;
        }

        /// <summary>
        /// Pobrise objekte, ki jih je narisal Poudari.
        /// </summary>
        public static void Pobrisi(Document doc, IList<ObjectId> entitete)
        {
            if (doc == null || entitete == null || entitete.Count == 0) return;
            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var id in entitete)
                        {
                            // Null or already erased ids are skipped, so the same list can be
                            // passed more than once.
                            if (id.IsNull || id.IsErased) continue;
                            var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (e != null && !e.IsErased) e.Erase();
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        /// <summary>
        /// Izrise pogled risbe v PNG datoteko. Vrne true, ko je datoteka
        /// narejena.
        /// </summary>
        public static bool Zajemi(Document doc, Autodesk.AutoCAD.DatabaseServices.Extents2d okno, string pot, out string napaka)
        {
            // On failure napaka already holds the reason from Pripravi.
            var i = Izrisovalnik.Pripravi(doc, out napaka);
            if (i == null) return false;
            // The using block restores variables and lineweights after the plot, whether it
            // succeeded or not.
            using (i) { return i.Zajemi(okno, pot, out napaka); }
        }

        /// <summary>
        /// Izvede korak; ob napaki doda opis koraka v besedilo napake.
        /// </summary>
        public static void Korak(string opis, Action dejanje)
        {
            // Nested calls prefix each step's description, so a message reads from the outer step
            // to the inner one.
            try { dejanje(); }
            catch (Exception e) { throw new InvalidOperationException(opis + ": " + e.Message, e); }
        }

        /// <summary>
        /// Imena prvih najvec sestih izrisovalnikov, locena z vejico.
        /// </summary>
        public static string Naprave(PlotSettingsValidator preverjalnik)
        {
            try
            {
                var imena = new List<string>();
                foreach (var ime in preverjalnik.GetPlotDeviceList())
                {
                    imena.Add(ime);
                    // The list is cut at six names to keep the error message short.
                    if (imena.Count >= 6) break;
                }
                return string.Join(", ", imena);
            }
            catch (Exception) { return "seznama ni bilo mogoce prebrati"; }
        }

        /// <summary>
        /// Nastavi sistemsko spremenljivko in vrne njeno staro vrednost
        /// (null, ce ni uspelo).
        /// </summary>
        public static object Spremenljivka(string ime, object vrednost)
        {
            try
            {
                // If either get or set throws, null is returned, which Vrni treats as nothing to
                // restore.
                object staro = AcApp.GetSystemVariable(ime);
                AcApp.SetSystemVariable(ime, vrednost);
                return staro;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes back a value returned by Spremenljivka; null is ignored and a failed write is
        /// swallowed.
        /// </summary>
        public static void Vrni(string ime, object staro)
        {
            if (staro == null) return;
            try { AcApp.SetSystemVariable(ime, staro); }
            catch (Exception) { }
        }

        /// <summary>
        /// Odebeli crte sloja mej in vrne stare debeline slojev.
        /// </summary>
        public static Dictionary<string, LineWeight> Odebeli(Document doc)
        {
            // Layer names are compared case-insensitively, as in the layer table.
            var staro = new Dictionary<string, LineWeight>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return staro;
            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ps = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        // Only SlojMej is changed; if that layer does not exist, the dictionary
                        // stays empty and VrniDebeline does nothing.
                        foreach (var ime in new[] { SlojMej })
                        {
                            if (!ps.Has(ime)) continue;
                            var ls = (LayerTableRecord)tr.GetObject(ps[ime], OpenMode.ForWrite);
                            staro[ime] = ls.LineWeight;
                            ls.LineWeight = DebelinaMej;
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception) { }
            return staro;
        }

        /// <summary>
        /// Sets each recorded layer back to its old lineweight; layers deleted since then are
        /// skipped and errors are swallowed.
        /// </summary>
        public static void VrniDebeline(Document doc, Dictionary<string, LineWeight> staro)
        {
            if (doc == null || staro == null || staro.Count == 0) return;
            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ps = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        foreach (var par in staro)
                        {
                            if (!ps.Has(par.Key)) continue;
                            var ls = (LayerTableRecord)tr.GetObject(ps[par.Key], OpenMode.ForWrite);
                            ls.LineWeight = par.Value;
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Izbere lezeci medij izrisovalnika, katerega sirina je najblizja
        /// CiljnaSirina, in vrne njegovo razmerje stranic.
        /// </summary>
        public static string PrimerenMedij(PlotSettingsValidator preverjalnik, Autodesk.AutoCAD.DatabaseServices.PlotSettings nastavitve, out double razmerje)
        {
            razmerje = PrivzetoRazmerje;
            try
            {
                string najboljsi = null;
                double najsiri = 0;
                // Dimensions are read from the localized display name, falling back to the
                // canonical name when it cannot be read.
                foreach (var canon in preverjalnik.GetCanonicalMediaNameList(nastavitve))
                {
                    string opis;
                    try { opis = preverjalnik.GetLocaleMediaName(nastavitve, canon); }
                    catch (Exception) { opis = canon; }
                    double sirina, visina;
                    if (!Dimenzije(opis, out sirina, out visina)) continue;
                    // Portrait media are skipped; square ones are allowed.
                    if (visina > sirina) continue;
                    if (!Boljsi(sirina, najsiri)) continue;
                    najsiri = sirina;
                    najboljsi = canon;
                    // Ratio of the best medium so far; on a later exception null is returned but
                    // razmerje keeps this value.
                    razmerje = sirina / visina;
                }
                return najboljsi;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Do CiljnaSirina je boljsa sirsa slika, nad njo ozja.
        /// </summary>
        public static bool Boljsi(double nova, double dosedanja)
        {
            // A non-positive current width means no candidate yet, so the first usable one always
            // wins.
            if (dosedanja <= 0) return true;
            bool jeNova = nova <= CiljnaSirina;
            bool jeDosedanja = dosedanja <= CiljnaSirina;
            // Example: with 800 chosen, 1600 loses (only 800 fits the target), while 1024 then
            // wins as the wider of two fitting widths.
            if (jeNova != jeDosedanja) return jeNova;
            return jeNova ? (nova > dosedanja) : (nova < dosedanja);
        }

        /// <summary>
        /// Prebere prvi dve stevili (vsaj 100) iz imena medija kot sirino in
        /// visino.
        /// </summary>
        public static bool Dimenzije(string ime, out double sirina, out double visina)
        {
            sirina = visina = 0;
            if (string.IsNullOrEmpty(ime)) return false;
            var stevila = new List<double>();
            var sb = new System.Text.StringBuilder();
            foreach (char c in ime)
            {
                // Digits and dots form a number; any other character ends it, and reading stops
                // once two numbers are kept.
                if (char.IsDigit(c) || c == '.') sb.Append(c);
                else
                {
                    // Example: in "Sheet 2, 800.00 x 600.00" the 2 is dropped by Dodaj, giving
                    // width 800 and height 600.
                    Dodaj(stevila, sb);
                    if (stevila.Count >= 2) break;
                }
            }
            Dodaj(stevila, sb);
            if (stevila.Count < 2) return false;
            sirina = stevila[0];
            visina = stevila[1];
            return sirina > 0 && visina > 0;
        }

        /// <summary>
        /// Keeps a parsed value only when it is at least 100, which drops small numbers such as
        /// paper-size digits; text that does not parse, such as "1.2.3", is discarded too. The
        /// buffer is always cleared.
        /// </summary>
        private static void Dodaj(List<double> stevila, System.Text.StringBuilder sb)
        {
            if (sb.Length == 0) return;
            double v;
            if (double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 100)
                stevila.Add(v);
            sb.Clear();
        }

        /// <summary>
        /// Razsiri okno okrog njegove sredine na dano razmerje stranic.
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.Extents2d Raztegni(Autodesk.AutoCAD.DatabaseServices.Extents2d okno, double razmerje)
        {
            // A zero or negative ratio leaves the window unchanged.
            if (razmerje <= 0.000001) return okno;
            // Zero-sized sides are clamped to a tiny positive value so the division below cannot
            // be by zero.
            double w = System.Math.Max(0.000001, okno.MaxPoint.X - okno.MinPoint.X);
            double h = System.Math.Max(0.000001, okno.MaxPoint.Y - okno.MinPoint.Y);
            double cx = (okno.MinPoint.X + okno.MaxPoint.X) / 2.0;
            double cy = (okno.MinPoint.Y + okno.MaxPoint.Y) / 2.0;
            // Only the side that is too short grows, so the window never shrinks and its centre
            // stays fixed.
            if (w / h < razmerje) w = h * razmerje;
            else h = w / razmerje;
            return new Autodesk.AutoCAD.DatabaseServices.Extents2d(
                new Autodesk.AutoCAD.Geometry.Point2d(cx - w / 2.0, cy - h / 2.0),
                new Autodesk.AutoCAD.Geometry.Point2d(cx + w / 2.0, cy + h / 2.0));
        }

        /// <summary>
        /// Okno parcele z robom okrog nje.
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.Extents2d Okno(Parcela parcela, double delezRoba = 0.15, double najmanjRoba = 5.0)
        {
            // Sides are at least 1; the margin is 15% of the larger side, at least 5. Example: a
            // 40 x 20 parcel gets a margin of 6 and a 52 x 32 window.
            double w = System.Math.Max(1, parcela.X2 - parcela.X1);
            double h = System.Math.Max(1, parcela.Y2 - parcela.Y1);
            double rob = System.Math.Max(najmanjRoba, delezRoba * System.Math.Max(w, h));
            return new Autodesk.AutoCAD.DatabaseServices.Extents2d(
                new Autodesk.AutoCAD.Geometry.Point2d(parcela.X1 - rob, parcela.Y1 - rob),
                new Autodesk.AutoCAD.Geometry.Point2d(parcela.X2 + rob, parcela.Y2 + rob));
        }
    }
}
