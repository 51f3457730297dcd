using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

namespace Galtalio
{
    /// <summary>
    /// Odpre lokacijo edine tocke ali sredisca izbranega obmocja v spletnem
    /// pregledovalniku zemljevidov. Risba mora biti v metrih v EPSG:3794 (D96/TM).
    /// </summary>
    public static class UkaziZemljevida
    {
        /// <summary>Pregledovalnik: kljuc v pozivu ukaza, opis za izpis in povezava iz lege.</summary>
        internal sealed class Pregledovalnik
        {
            public string Kljuc;
            public string Opis;
            public Func<Lega, string> Povezava;
        }

        /// <summary>Lega v WGS84 stopinjah za povezavo: "Sirina,Dolzina" (7 decimalk).</summary>
        private static string Ll(Lega l)
        {
            // The comma between the coordinates is URL-encoded, and the invariant culture keeps a
            // dot as the decimal separator.
            return l.Sirina.ToString("0.0000000", V) + "%2C" + l.Dolzina.ToString("0.0000000", V);
        }

        private static readonly CultureInfo V = CultureInfo.InvariantCulture;

        /// <summary>
        /// Razpolozljivi pregledovalniki: kljuc v pozivu ukaza, izpis in povezava
        /// (WGS84 stopinje). Google Maps je privzeti.
        /// </summary>
        internal static readonly Pregledovalnik[] Pregledovalniki =
        {
            new Pregledovalnik
            {
                Kljuc = "Google",
                Opis = "Google Maps (satelit)",
                Povezava = l => "https://www.google.com/maps/@?api=1&map_action=map&center="
                    + Ll(l) + "&zoom=" + D96Wgs.PovecavaGoogle(l.SirinaM, l.VisinaM, l.Sirina)
                        .ToString(V) + "&basemap=satellite",
            },
            new Pregledovalnik
            {
                Kljuc = "StreetView",
                Opis = "Google Street View (najblizja panorama)",
                Povezava = l => "https://www.google.com/maps/@?api=1&map_action=pano&viewpoint="
                    + Ll(l),
            },
        };
        /// <summary>
        /// ZRZEMLJEVID - pokazi tocko ali sredisce obmocja v izbranem pregledovalniku;
        /// koordinate D96/TM gredo v odlozisce.
        /// </summary>
        [CommandMethod("ZRZEMLJEVID", CommandFlags.Modal)]
        public static void Zemljevid()
        {
            if (!Prijava.Zahtevaj()) return;
            Document dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null) return;
            Editor ed = dok.Editor;

            PromptPointResult prvi = ed.GetPoint("\nPokazi tocko ali prvi vogal obmocja: ");
            if (prvi.Status != PromptStatus.OK) return;
            // The rubber-band rectangle is drawn from the first point.
            var cOpt = new PromptCornerOptions("\nDrugi vogal obmocja <Enter = samo tocka>: ", prvi.Value)
            {
                AllowNone = true,  // Enter = samo tocka (edina tocka, ne obmocje)
            };
            PromptPointResult drugi = ed.GetCorner(cOpt);
            // None means Enter was pressed, so a single point is used.
            if (drugi.Status != PromptStatus.OK && drugi.Status != PromptStatus.None) return;

            // Picked points are in the UCS; D96/TM coordinates are the WCS values, so they are
            // transformed first.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Point3d p1 = prvi.Value.TransformBy(ucs);
            // For a single point both corners are equal, so the size is 0 by 0 and Tocka is true.
            Point3d p2 = (drugi.Status == PromptStatus.OK) ? drugi.Value.TransformBy(ucs) : p1;

            // Example: corners (100,200) and (300,260) give E 200, N 230, SirinaM 200 and VisinaM
            // 60.
            var lega = new Lega
            {
                E = (p1.X + p2.X) / 2.0,
                N = (p1.Y + p2.Y) / 2.0,
                SirinaM = Math.Abs(p1.X - p2.X),
                VisinaM = Math.Abs(p1.Y - p2.Y),
            };
            // zunaj Slovenije koordinate niso v D96/TM
            if (!D96Wgs.VSloveniji(lega.E, lega.N))
            {
                ed.WriteMessage("\nKoordinate " + lega.E.ToString("0.00", V) + " " + lega.N.ToString("0.00", V)
                    + " niso v D96/TM za Slovenijo - risba mora biti v EPSG:3794"
                    + " (D48/GK pretvoris z ZRD48).\n");
                return;
            }
            D96Wgs.VWgs(lega.E, lega.N, out lega.Sirina, out lega.Dolzina);

            // izbor pregledovalnika; Enter vzame privzetega
            var kwOpt = new PromptKeywordOptions("\nPregledovalnik [Google/StreetView] <Google>: ")
            {
                AllowNone = true,
            };
            foreach (Pregledovalnik pr in Pregledovalniki) kwOpt.Keywords.Add(pr.Kljuc);
            kwOpt.Keywords.Default = "Google";
            PromptResult kw = ed.GetKeywords(kwOpt);
            if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.None) return;
            // Enter or an empty answer falls back to Google.
            string kljuc = (kw.Status == PromptStatus.OK && !string.IsNullOrEmpty(kw.StringResult))
                ? kw.StringResult : "Google";

            // Matching ignores case; if nothing matches, nothing is opened, though the coordinates
            // are still printed.
            List<Pregledovalnik> izbrani = Pregledovalniki
                .Where(x => string.Equals(x.Kljuc, kljuc, StringComparison.OrdinalIgnoreCase)).ToList();

            // D96/TM koordinati v odlozisce; pri zaklenjenem odloziscu se le izpiseta
            string d96 = lega.E.ToString("0.00", V) + " " + lega.N.ToString("0.00", V);
            bool kopirano = false;
            // Setting the clipboard throws when another program holds it locked, so a failure only
            // leaves out the note in the message.
            try { System.Windows.Clipboard.SetText(d96); kopirano = true; }
            catch (Exception) { }

            ed.WriteMessage("\n" + (lega.Tocka ? "Tocka" : "Sredisce obmocja")
                + ": E " + lega.E.ToString("0.00", V) + " N " + lega.N.ToString("0.00", V)
                + " (D96/TM) = " + lega.Sirina.ToString("0.000000", V) + ", " + lega.Dolzina.ToString("0.000000", V)
                + " (WGS84)" + (kopirano ? "; koordinate D96/TM so v odloziscu" : "") + "\n");
            foreach (Pregledovalnik pr in izbrani)
            {
                string povezava = pr.Povezava(lega);
                try
                {
                    // The shell opens the URL in the default browser.
                    Process.Start(new ProcessStartInfo(povezava) { UseShellExecute = true });
                    ed.WriteMessage("Odprto: " + pr.Opis + "\n");
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("{0} se ni odprl ({1}): {2}\n", pr.Opis, ex.Message, povezava);
                }
            }
        }

        /// <summary>Lega tocke ali obmocja: sredisce v D96/TM in stranici v metrih.</summary>
        internal sealed class Lega
        {
            public double E, N, SirinaM, VisinaM;
            public double Sirina, Dolzina;  // WGS84 stopinje (izpeljano)
            /// <summary>
            /// An area smaller than 1 m on both sides counts as a single point.
            /// </summary>
            public bool Tocka { get { return SirinaM < 1.0 && VisinaM < 1.0; } }
        }
    }
}
