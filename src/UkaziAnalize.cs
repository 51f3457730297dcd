/*
 * Runs two AutoCAD commands that measure the selected geometry against the parcels already in the
 * drawing. ZRTRASA measures the length of a route inside each parcel, with an optional easement
 * band. ZRODMIKI measures the distance from one object to nearby parcel boundaries and draws those
 * distances as dimensions. Both commands follow the same path: a login check, reading the parcels,
 * asking for a selection and a number, flattening the curves to 2D points, and computing the rows.
 * The rows then go to an XLSX file through Preglednica and, if the user picks a point, into a
 * drawing table through Vstavi.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    /// <summary>Parcelne analize v AutoCAD-u: trasa in odmiki.</summary>
    public static class UkaziAnalize
    {
        // Višina besedila v enotah risbe.
        private const double VisinaTeksta = 1.0;

        /// <summary>
        /// These keep the last accepted band width and search range for as long as the class stays
        /// loaded. Vprasaj offers them as defaults, and they are overwritten only after an answer
        /// that was not cancelled.
        /// </summary>
        private static double _sirinaPasu = 4.0;
        private static double _doseg = 30.0;

        /// <summary>Presečišča izbrane trase s parcelami, po želji s služnostnim pasom.</summary>
        [CommandMethod("ZRTRASA", CommandFlags.Modal)]
        public static void Trasa()
        {
            // The login check comes first, so a failed check stops the command before any prompt
            // appears.
            if (!Prijava.Zahtevaj()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // The parcels are read before any selection prompt, so the user is not asked for input
            // when there is nothing to intersect.
            List<Parcela> parcele = Analiza.Parcele();
            if (parcele.Count == 0)
            {
                ed.WriteMessage("\nV risbi ni parcel na sloju KAT-PARCELE. Najprej jih uvozi z ukazom GALTALIO.\n");
                return;
            }

            ObjectId[] izbrani = Izberi(ed, "\nIzberi traso (polilinije, crte, loki): ");
            if (izbrani == null) return;

            // Zero is allowed here and means no band. A cancel comes back as -1, which the next
            // line turns into an exit, so _sirinaPasu is updated only with a real answer.
            double pas = Vprasaj(ed, "\nSirina sluznostnega pasu v metrih (0 = brez pasu)", _sirinaPasu, true);
            if (pas < 0) return;
            _sirinaPasu = pas;
            // This flag sets the header, every row, the total row and both width lists below. That
            // keeps them all at 5 columns with a band and 4 without.
            bool sPasom = pas > 1e-9;

            var trase = new List<Point2d[]>();
            double skupaj = 0;
            // Objects that are not curves, and curves with fewer than two points, are skipped. The
            // total adds up the point-to-point distances, so points (0,0), (3,4), (3,10) give 5 +
            // 6 = 11 m.
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in izbrani)
                {
                    var krivulja = tr.GetObject(id, OpenMode.ForRead) as Curve;
                    if (krivulja == null) continue;
                    Point2d[] tocke = Analiza.Tocke(krivulja);
                    if (tocke.Length < 2) continue;
                    trase.Add(tocke);
                    for (int i = 0; i + 1 < tocke.Length; i++)
                        skupaj += tocke[i].GetDistanceTo(tocke[i + 1]);
                }
                tr.Commit();
            }

            if (trase.Count == 0)
            {
                ed.WriteMessage("\nIzbrano ni uporabna trasa.\n");
                return;
            }

            // The band width goes on as entered, including 0.
            List<VrsticaTrase> presecisca = Analiza.Presecisca(trase, parcele, pas);
            if (presecisca.Count == 0)
            {
                ed.WriteMessage("\nTrasa ne poteka po nobeni uvozeni parceli.\n");
                return;
            }

            // Any gap of more than 0.5 m between the full route and its length inside parcels is
            // reported. For example, 120 m total against 119.2 m inside parcels prints 0,80 m as
            // running outside them.
            double poParcelah = presecisca.Sum(v => v.Dolzina);
            ed.WriteMessage("\nTrasa seka {0} parcel. Dolzina po parcelah: {1} m od skupnih {2} m.\n",
                presecisca.Count, Tabela.Stevilka(poParcelah), Tabela.Stevilka(skupaj));
            if (skupaj - poParcelah > 0.5)
                ed.WriteMessage("Razlika {0} m tece izven uvozenih parcel - ce to ni pravilno, uvozi parcele na sirsem obmocju.\n",
                    Tabela.Stevilka(skupaj - poParcelah));

            var glava = new List<string> { "Parcela", "K.o.", "Dolzina (m)" };
            if (sPasom) glava.Add("Povrsina sluznosti (m2)");
            glava.Add("Povrsina parcele (m2)");

            var vrstice = new List<IList<string>>();
            foreach (VrsticaTrase t in presecisca)
            {
                var vrstica = new List<string> { t.Parcela.Stevilka, t.Parcela.Ko, Tabela.Stevilka(t.Dolzina) };
                if (sPasom) vrstica.Add(Tabela.Stevilka(t.Povrsina));
                // The source area is rounded to whole square metres. It is left blank when it is
                // not positive.
                vrstica.Add(t.Parcela.PovrsinaVir > 0 ? Tabela.Stevilka(t.Parcela.PovrsinaVir, 0) : "");
                vrstice.Add(vrstica);
            }

            // The total must be the last row, and its first cell must be exactly "SKUPAJ".
            // Preglednica uses both facts to turn its numeric cells into SUM formulas, and it
            // leaves the blank parcel-area cell as text.
            var vsota = new List<string> { "SKUPAJ", "", Tabela.Stevilka(poParcelah) };
            if (sPasom) vsota.Add(Tabela.Stevilka(presecisca.Sum(v => v.Povrsina)));
            vsota.Add("");
            vrstice.Add(vsota);

            // The spreadsheet widths and the drawing-table widths are kept separately. Each list
            // must match the column count of the header.
            List<double> sirinePreglednice = sPasom
                ? new List<double> { 14, 26, 14, 24, 22 }
                : new List<double> { 14, 26, 14, 22 };
            List<double> sirineTabele = sPasom
                ? new List<double> { 22, 34, 20, 30, 28 }
                : new List<double> { 22, 34, 20, 28 };

            // The number of data rows is passed separately from vrstice, which also holds the
            // total row. That count sets the SUM range so it leaves out both the header and the
            // total itself.
            string pot = Preglednica("trasa", "Presecisca trase s parcelami", glava, presecisca.Count, vrstice, sirinePreglednice, ed);
            // The band width is shown with one decimal, so 4 becomes "4,0".
            Vstavi(ed, sPasom
                    ? "PRESEČIŠČA TRASE S PARCELAMI  (pas " + Tabela.Stevilka(pas, 1) + " m)"
                    : "PRESEČIŠČA TRASE S PARCELAMI",
                glava, vrstice, sirineTabele);
            // The path is printed only when the file was written. On failure Preglednica has
            // already printed the error.
            if (pot != null) ed.WriteMessage("Preglednica: {0}\n", pot);
        }

        /// <summary>Odmiki izbranega objekta od bližnjih parcelnih mej.</summary>
        [CommandMethod("ZRODMIKI", CommandFlags.Modal)]
        public static void Odmiki()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            List<Parcela> parcele = Analiza.Parcele();
            if (parcele.Count == 0)
            {
                ed.WriteMessage("\nV risbi ni parcel na sloju KAT-PARCELE. Najprej jih uvozi z ukazom GALTALIO.\n");
                return;
            }

            // Any entity can be picked here. A pick that is not a curve is rejected inside the
            // transaction.
            PromptEntityResult izbor = ed.GetEntity("\nIzberi objekt (obris stavbe, prizidek, traso): ");
            if (izbor.Status != PromptStatus.OK) return;

            // Zero is refused by the prompt, so the check on the next line only has to catch the
            // -1 from a cancel.
            double doseg = Vprasaj(ed, "\nDoseg iskanja parcel v metrih", _doseg, false);
            if (doseg <= 0) return;
            _doseg = doseg;

            Point2d[] tocke;
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var krivulja = tr.GetObject(izbor.ObjectId, OpenMode.ForRead) as Curve;
                if (krivulja == null)
                {
                    // The read-only transaction is committed before the early return, just as it
                    // is on the normal path.
                    tr.Commit();
                    ed.WriteMessage("\nIzbrani objekt ni krivulja.\n");
                    return;
                }
                tocke = Analiza.Tocke(krivulja);
                tr.Commit();
            }

            if (tocke.Length < 2)
            {
                ed.WriteMessage("\nIz objekta ni bilo mogoce dobiti geometrije.\n");
                return;
            }

            // The summary message treats the first row as the smallest offset, so it depends on
            // the order in which Analiza.Odmiki returns its rows.
            List<VrsticaOdmika> odmiki = Analiza.Odmiki(tocke, parcele, doseg);
            if (odmiki.Count == 0)
            {
                ed.WriteMessage("\nV dosegu {0} m ni nobene uvozene parcele.\n", Tabela.Stevilka(doseg, 1));
                return;
            }

            // Dimensions are drawn before the table prompt. IzrisiOdmike skips offsets below 1e-6,
            // so the count in the message can be larger than the number of dimensions drawn.
            Tabela.IzrisiOdmike(odmiki, VisinaTeksta);
            ed.WriteMessage("\nIzmerjenih odmikov: {0}. Najmanjsi je {1} m ({2}).\n",
                odmiki.Count, Tabela.Stevilka(odmiki[0].Odmik), odmiki[0].Parcela.Oznaka);

            var glava = new List<string> { "Parcela", "K.o.", "Odmik (m)", "Opomba" };
            var vrstice = new List<IList<string>>();
            foreach (VrsticaOdmika o in odmiki)
                vrstice.Add(new List<string>
                {
                    o.Parcela.Stevilka, o.Parcela.Ko, Tabela.Stevilka(o.Odmik),
                    o.Sega ? "objekt sega v parcelo" : ""
                });

            string pot = Preglednica("odmiki", "Odmiki od parcelnih mej", glava, odmiki.Count, vrstice,
                new List<double> { 14, 26, 14, 28 }, ed);
            Vstavi(ed, "ODMIKI OD PARCELNIH MEJ", glava, vrstice, new List<double> { 22, 34, 20, 40 });
            if (pot != null) ed.WriteMessage("Preglednica: {0}\n", pot);
        }

        /// <summary>Izbor krivulj; null, če uporabnik prekliče.</summary>
        private static ObjectId[] Izberi(Editor ed, string poziv)
        {
            // The OR group limits the selection to lines, arcs, both polyline types and splines.
            // Other entities cannot be picked.
            var moznosti = new PromptSelectionOptions { MessageForAdding = poziv };
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Operator, "<OR"),
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                new TypedValue((int)DxfCode.Start, "POLYLINE"),
                new TypedValue((int)DxfCode.Start, "LINE"),
                new TypedValue((int)DxfCode.Start, "ARC"),
                new TypedValue((int)DxfCode.Start, "SPLINE"),
                new TypedValue((int)DxfCode.Operator, "OR>")
            });
            PromptSelectionResult rezultat = ed.GetSelection(moznosti, filter);
            // Any status other than OK, including a cancel, returns null, and the caller then ends
            // the command.
            if (rezultat.Status != PromptStatus.OK) return null;
            return rezultat.Value.GetObjectIds();
        }

        /// <summary>Pozitivno število; -1, če uporabnik prekliče.</summary>
        private static double Vprasaj(Editor ed, string poziv, double privzeto, bool dovoliNic = false)
        {
            var moznosti = new PromptDoubleOptions(poziv)
            {
                DefaultValue = privzeto,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = dovoliNic
            };
            PromptDoubleResult rezultat = ed.GetDouble(moznosti);
            // Because negative input is refused, a valid answer is never below zero. That is why
            // -1 can safely mark a cancel.
            if (rezultat.Status != PromptStatus.OK) return -1;
            return rezultat.Value;
        }

        /// <summary>Zapiše preglednico XLSX; zadnja vrstica SKUPAJ dobi formule vsot.</summary>
        private static string Preglednica(string predpona, string naslov, IList<string> glava, int stPodatkov,
            IList<IList<string>> podatki, IList<double> sirine, Editor ed)
        {
            try
            {
                var celice = new List<IList<Celica>>();
                celice.Add(glava.Select(g => Celica.Tekst(g, true)).ToList());

                for (int v = 0; v < podatki.Count; v++)
                {
                    var vrstica = new List<Celica>();
                    // Only the last row can become a sum row, and only if its first cell is
                    // "SKUPAJ". A parcel with that label in an earlier row stays ordinary text.
                    bool vsota = v == podatki.Count - 1 && podatki[v].Count > 0 && podatki[v][0] == "SKUPAJ";
                    for (int s = 0; s < podatki[v].Count; s++)
                    {
                        string besedilo = podatki[v][s] ?? "";
                        double stevilo;
                        // Only columns from the third one onward are parsed as numbers, so parcel
                        // numbers stay text. The decimal comma is swapped for a dot before the
                        // invariant parse, so "12,50" becomes 12.5.
                        if (s >= 2 && besedilo.Length > 0 &&
                            double.TryParse(besedilo.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out stevilo))
                        {
                            if (vsota)
                            {
                                string stolpec = Xlsx.Stolpec(s);
                                // Row 1 holds the header, so with 3 data rows the formula covers
                                // rows 2 to 4 of the column letter from Xlsx.Stolpec. The parsed
                                // total is stored with the formula as its value.
                                vrstica.Add(Celica.Sesteto(string.Format("SUM({0}2:{0}{1})", stolpec, stPodatkov + 1), stevilo));
                            }
                            else vrstica.Add(Celica.Stev(stevilo, false));
                        }
                        else vrstica.Add(Celica.Tekst(besedilo, vsota));
                    }
                    // The header row is added first, so the data rows end up one below their index
                    // in vrstice.
                    celice.Add(vrstica);
                }

                string pot = Tabela.PotIzhoda(predpona);
                Xlsx.Zapisi(pot, naslov, sirine, celice, null, null);
                return pot;
            }
            catch (System.Exception ex)
            {
                // Any failure is reported and turned into null, so the command still goes on to
                // offer the drawing table.
                ed.WriteMessage("\nPreglednice ni bilo mogoce zapisati: {0}\n", ex.Message);
                return null;
            }
        }

        /// <summary>Vstavi tabelo v risbo na točko, ki jo izbere uporabnik.</summary>
        private static void Vstavi(Editor ed, string naslov, IList<string> glava, IList<IList<string>> podatki, IList<double> sirine)
        {
            // Pressing Escape skips only the drawing table. The spreadsheet has already been
            // written by this point.
            PromptPointResult tocka = ed.GetPoint("\nTocka za vstavitev tabele (ESC = brez tabele): ");
            if (tocka.Status != PromptStatus.OK)
            {
                ed.WriteMessage("Tabela v risbo ni vstavljena.\n");
                return;
            }
            try
            {
                Tabela.Vstavi(naslov, glava, podatki, tocka.Value, sirine, VisinaTeksta);
            }
            catch (System.Exception ex)
            {
                // Insertion errors are printed instead of being thrown, so the command still goes
                // on to print the spreadsheet path.
                ed.WriteMessage("\nTabele ni bilo mogoce vstaviti: {0}\n", ex.Message);
            }
        }
    }
}
