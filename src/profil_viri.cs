/*
 * Gets terrain heights for profile points by running an external Python calculation through files
 * in the exchange folder, then folds the extra break points it returns into the profile. Visine
 * writes point coordinates, starts the run and reads heights back in the same order; unless it is
 * in DMR mode, it passes the "+" lines to DodajLomne. PripraviDmr runs the DMR mode on a separate
 * list of the measured points, so break points are neither sent nor created, and then prints
 * PovzetekDmr.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    public static partial class Profil
    {
        internal static string MapaIzmenjave(string koren) => Path.Combine(koren, "izhod");

        /// <summary>Lomne tocke (vrstice "+") gredo v profil med tocke profilov.</summary>
        internal static void DodajLomne(IList<TockaProfila> tocke, IEnumerable<string> vrstice)
        {
            var lomne = new List<TockaProfila>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string v in vrstice)
            {
                // The first character, the "+" marker, is dropped; lines without index, fraction
                // and height, or with an index outside the list, are ignored.
                string[] polja = v.Substring(1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (polja.Length < 3 || !int.TryParse(polja[0], NumberStyles.Integer, inv, out int i)
                    || !double.TryParse(polja[1], NumberStyles.Float, inv, out double f)
                    || !double.TryParse(polja[2], NumberStyles.Float, inv, out double visina)
                    || i < 0 || i >= tocke.Count)
                    continue;
                // The break point is interpolated between point i and its successor, and for the
                // last point both ends coincide; for example, i = 2 with fraction 0.25 between
                // stations 40 and 60 gives 45.
                TockaProfila a = tocke[i], b = tocke[Math.Min(i + 1, tocke.Count - 1)];
                lomne.Add(new TockaProfila
                {
                    Stacionaza = a.Stacionaza + f * (b.Stacionaza - a.Stacionaza),
                    Lega = new Point3d(a.Lega.X + f * (b.Lega.X - a.Lega.X), a.Lega.Y + f * (b.Lega.Y - a.Lega.Y), 0),
                    Visina = visina,
                    Lomna = true
                });
            }
            if (lomne.Count == 0) return;
            // Indices refer to the list before insertion, so all break points are built first and
            // merged once; the list is refilled in place so the caller's reference sees the
            // result.
            var novo = tocke.Concat(lomne).OrderBy(x => x.Stacionaza).ToList();
            tocke.Clear();
            foreach (TockaProfila t in novo) tocke.Add(t);
        }

        /// <summary>Visine terena za tocke profila. Vrstice "+ <indeks> <delez> <visina>" v
        /// profil_visine.txt so lomne tocke med sosednjima tockama profila.</summary>
        public static bool Visine(IList<TockaProfila> tocke, out string sporocilo) =>
            Visine(tocke, out sporocilo, false);

        /// <summary>Z dmr = true se visine zapisejo v VisinaDmr, lomne tocke se ne dodajo.</summary>
        public static bool Visine(IList<TockaProfila> tocke, out string sporocilo, bool dmr)
        {
            sporocilo = "";
            string izhod = MapaIzmenjave(Katalog.Koren());
            string vhod = Path.Combine(izhod, "profil_tocke.txt");
            string datotekaVisin = Path.Combine(izhod, "profil_visine.txt");
            string datotekaSporocila = Path.Combine(izhod, "profil_visine_sporocilo.txt");
            try
            {
                Directory.CreateDirectory(izhod);
                // Old result files are deleted first, so any that exist afterwards can only come
                // from this run.
                foreach (string d in new[] { datotekaVisin, datotekaSporocila })
                    if (File.Exists(d)) File.Delete(d);
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Input order defines output order: height line i belongs to point i.
                File.WriteAllLines(vhod, tocke.Select(t => t.Lega.X.ToString("0.###", inv) + " " + t.Lega.Y.ToString("0.###", inv)));
                string python = Katalog.Python();
                if (!File.Exists(python)) { sporocilo = "Ne najdem okolja " + python + " - zazeni namesti.bat v mapi projekta."; return false; }
                int zagon = Zagon.Tece("--visine \"" + vhod + "\" \"" + datotekaVisin + "\" --cakaj-prenos 15",
                    (dmr ? "DMR (CLSS) za primerjavo" : "Visine terena za profil"), !dmr);
                // Exit code 3 means the run was interrupted and -1 means it could not start; any
                // other code falls through to the file checks.
                if (zagon == 3) { sporocilo = "Prekinjeno."; return false; }
                if (zagon == -1) { sporocilo = "Racuna ni bilo mogoce zagnati."; return false; }
                if (!File.Exists(datotekaVisin)) { sporocilo = File.Exists(datotekaSporocila) ? string.Join("\n", File.ReadAllLines(datotekaSporocila)) : "Visin ni bilo mogoce izracunati; poglej dnevnik\\uvoz.txt."; return false; }
                string[] izpis = File.ReadAllLines(datotekaVisin);
                string[] tockeIzpisa = izpis.Where(x => !x.StartsWith("+", StringComparison.Ordinal)).ToArray();
                // Extra height lines are ignored, too few lines fail the whole call, and an
                // unparsable line becomes NaN rather than an error.
                if (tockeIzpisa.Length < tocke.Count)
                {
                    sporocilo = "Racun je vrnil premalo visin (" + tockeIzpisa.Length + " od " + tocke.Count + ").";
                    return false;
                }
                for (int i = 0; i < tocke.Count; i++)
                {
                    double v = double.TryParse(tockeIzpisa[i].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double p)
                        ? p : double.NaN;
                    if (dmr) tocke[i].VisinaDmr = v; else tocke[i].Visina = v;
                }
                // Break points are added only after the heights are assigned, because inserting
                // them would shift the indices used above.
                if (!dmr) DodajLomne(tocke, izpis.Where(x => x.StartsWith("+", StringComparison.Ordinal)));
                if (File.Exists(datotekaSporocila)) sporocilo = string.Join("\n", File.ReadAllLines(datotekaSporocila));
                // Success means at least one point got a usable height; the message file may still
                // carry notes for the caller.
                return dmr ? tocke.Any(t => t.ImaDmr) : tocke.Any(t => t.ImaVisino);
            }
            catch (System.ComponentModel.Win32Exception e) { sporocilo = e.Message; return false; }
            catch (InvalidOperationException e) { sporocilo = e.Message; return false; }
            catch (IOException e) { sporocilo = e.Message; return false; }
            catch (UnauthorizedAccessException e) { sporocilo = e.Message; return false; }
        }

        /// <summary>Primerjalni DMR za merjene tocke profila (brez lomnih) in povzetek razlik
        /// v ukazni vrstici.</summary>
        internal static void PripraviDmr(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db,
            IList<TockaProfila> tocke, bool vklop, bool znova)
        {
            // When the switch is off, or the terrain source is not the surveyor's, every DMR
            // height is cleared; the notice is printed only when the comparison was requested.
            if (!(vklop && UkaziGeodeta.JeGeodet(db)))
            {
                foreach (TockaProfila t in tocke) t.VisinaDmr = double.NaN;
                if (vklop) ed.WriteMessage("\nPrimerjalni DMR: vir terena je CLSS, zato bi bila crta DMR enaka terenu - ni izrisana (vir izberes v ZRGEODET).\n");
                return;
            }
            List<TockaProfila> merjene = tocke.Where(t => !t.Lomna).ToList();
            foreach (TockaProfila t in tocke.Where(t => t.Lomna)) t.VisinaDmr = double.NaN;
            // Cached DMR heights are reused unless a refresh is forced or no measured point has
            // one; heights written through merjene also appear in tocke, because both lists hold
            // the same objects.
            if (znova || !merjene.Any(t => t.ImaDmr))
            {
                foreach (TockaProfila t in merjene) t.VisinaDmr = double.NaN;
                ed.WriteMessage("\nPrimerjalni DMR - berem CLSS ...\n");
                if (!Visine(merjene, out string s, true))
                {
                    ed.WriteMessage("\nPrimerjalni DMR ni izrisan: {0}\n", string.IsNullOrEmpty(s) ? "visin CLSS ni bilo mogoce izracunati." : s);
                    return;
                }
                if (!string.IsNullOrEmpty(s)) ed.WriteMessage("\n{0}\n", s);
            }
            ed.WriteMessage("\n{0}\n", PovzetekDmr(merjene));
        }
    }
}
