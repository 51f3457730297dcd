using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcEditor = Autodesk.AutoCAD.EditorInput.Editor;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Čista matematika pasu in postaj z izbjem - brez dostopa do risbe, da jo lahko skupaj s programom skrippt
    /// požene samostojno in primerja z lastnimi izračuni.
    /// </summary>
    public static class PrecniJedro
    {
        // Vmesne točke pasu: na vsakih razmik metrov po dolžini, zadnja pade na konec cevi.
        public static List<double> Postaje(double dolzina, double razmik)
        {
            var postaje = new List<double>();
            // Zero or negative spacing, or a negative length, gives an empty list. Any other input
            // always yields at least station 0, so the last-element read below has something to
            // read.
            if (razmik <= 0.0 || dolzina < 0.0) return postaje;
            // The 1e-6 slack keeps a station that sits on the length itself when summing the
            // spacing drifts slightly above it.
            for (double s = 0.0; s <= dolzina + 1e-6; s += razmik) postaje.Add(s);
            // Če bi zadnja vmesna točka utekla pred koncem, dolžina ne bi bila enaka - dodaj konec.
            if (dolzina - postaje[postaje.Count - 1] > 0.5) postaje.Add(dolzina);
            // Length 105 with spacing 20 gives 0, 20, 40, 60, 80, 100, 105. Length 100.3 stops at
            // 100, because an end gap of 0.5 or less is not added.
            return postaje;
        }

        // Število za lisp: vedno s piko, največ štiri decimalke.
        public static string Lisp(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);

        // Klic lisp funkcije za izbrani profil: oznaka, nove mere in dejanje.
        public static string Klic(ZapisPrecnih z, string dejanje)
            => "(zr:precni-uredi \"" + z.Oznaka + "\" " + Lisp(z.Levo) + " " + Lisp(z.Desno) + " "
               + Lisp(z.MeriloH) + " " + Lisp(z.MeriloV) + " " + Lisp(z.RazmikKot) + " " + Lisp(z.Razmik)
               + " \"" + dejanje + "\") ";

        // Razlog, zakaj okno ne sprejema mer, ali prazen niz, kadar je vse v obsegu.
        public static string Preveri(double levo, double desno, double mh, double mv, double kot, double razmik)
        {
            // Both widths must be strictly above 0 and at most 200. The negated form also turns
            // away NaN, since every comparison with it is false.
            if (!(levo > 0 && levo <= 200 && desno > 0 && desno <= 200)) return "Širina levo in desno naj bo med 0 in 200 m.";
            if (!(mh >= 50 && mh <= 1000)) return "Vodoravno merilo naj bo med 1:50 in 1:1000.";
            if (!(mv >= 10 && mv <= 1000)) return "Navpično merilo naj bo med 1:10 in 1:1000.";
            // The angle spacing must lie in 0.5 to 50 and be a whole number of half metres, within
            // 1e-6. For example, 2.5 is 5 halves and passes, while 0.75 is 1.5 halves and fails.
            if (kot < 0.5 || kot > 50 || Math.Abs(kot / 0.5 - Math.Round(kot / 0.5)) > 1e-6)
                return "Razmik kot naj bo večkratnik 0,5 m (0,5, 1, 2, 5 …).";
            if (!(razmik >= 1 && razmik <= 500)) return "Razmik profilov naj bo med 1 in 500 m.";
            // An empty string means every value is in range.
            return "";
        }
    }

    /// <summary>Ukaz ZRPRECNIUREDI - okno za urejanje posameznega profila, ki ga je vstavil ukaz ZRPRECNI.</summary>
    public static class UkaziPrecnih
    {
        /// <summary>
        /// Key in the drawing's named objects dictionary. Preberi finds nothing unless this matches
        /// the key the records were written under.
        /// </summary>
        public const string ImeSlovarja = "GALTALIO_PRECNI";

        [CommandMethod("ZRPRECNIUREDI")]
        public static void Uredi()
        {
            // Without a login nothing is read or shown.
            if (!Prijava.Zahtevaj()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            AcEditor ed = doc.Editor;

            List<ZapisPrecnih> seznam;
            // A read failure ends the command with the reason instead of opening an empty window.
            try { seznam = Preberi(doc.Database); }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nZapisov precnih profilov ni bilo mogoce prebrati ({0}).\n", ex.Message);
                return;
            }
            if (seznam.Count == 0)
            {
                ed.WriteMessage("\nV risbi ni precnih profilov, ki bi jih bilo mogoce urejati. " +
                    "Naredi jih z ukazom ZRPRECNI (listi, narisani pred 27. 10. 2026, niso shranjeni - naredi jih znova).\n");
                return;
            }

            UrediPrecneOkno okno;
            try { okno = new UrediPrecneOkno(seznam); }
            catch (System.Exception ex) { ed.WriteMessage("\nOkna ni bilo mogoce odpreti ({0}).\n", ex.Message); return; }

            // ShowModalWindow returns a nullable bool, so a window closed without a result counts
            // as cancel. So does confirming with no profile selected.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true || okno.Izbrano == null) { ed.WriteMessage("\nPreklicano.\n"); return; }
            // The chosen action is passed unchanged as the last string argument of the Lisp call.
            Lisp.Poslji(doc, PrecniJedro.Klic(okno.Izbrano, okno.Dejanje));
        }

        // Vsi zapisi v risbi, urejeni kot le-ti nastajajo: P0 , P1 .. P9, P10 , P11 .. P99, P100 ..
        public static List<ZapisPrecnih> Preberi(Database db)
        {
            var seznam = new List<ZapisPrecnih>();
            // Objects are only opened for read, so the commit changes nothing in the drawing.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var imeniki = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // No dictionary means no profiles yet. The empty list makes Uredi print its
                // message.
                if (!imeniki.Contains(ImeSlovarja)) { tr.Commit(); return seznam; }

                var slovar = (DBDictionary)tr.GetObject(imeniki.GetAt(ImeSlovarja), OpenMode.ForRead);
                foreach (DBDictionaryEntry par in slovar)
                {
                    // Entries that are not Xrecords, or that carry no data, are skipped.
                    var zapis = tr.GetObject(par.Value, OpenMode.ForRead) as Xrecord;
                    if (zapis == null || zapis.Data == null) continue;

                    // The dictionary key becomes the label that is passed to Lisp and used for
                    // sorting.
                    var r = new ZapisPrecnih { Oznaka = par.Key };
                    foreach (TypedValue pod in zapis.Data)
                    {
                        // Group codes are 1 for the name, 40 to 45 for the six measures, 140 for
                        // stations and 340 for the axis. Other codes are ignored, and a repeated
                        // single-value code keeps its last value.
                        switch (pod.TypeCode)
                        {
                            case (int)DxfCode.Text:       r.Naziv = Convert.ToString(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real:       r.Levo = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real + 1:   r.Desno = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real + 2:   r.MeriloH = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real + 3:   r.MeriloV = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real + 4:   r.RazmikKot = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            case (int)DxfCode.Real + 5:   r.Razmik = Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture); break;
                            // Mnogokratne vrednosti (140): izrisane postaje so shranjene vse.
                            case (int)DxfCode.Real + 100: r.Stacionaze.Add(Convert.ToDouble(pod.Value, CultureInfo.InvariantCulture)); break;
                            case (int)DxfCode.HardPointerId:
                                // Pot osi pove, ali je os na voljo in kolikšna je njena dolžina.
                                var idOsi = (ObjectId)pod.Value;
                                // An erased or invalid id, or an object that is not a curve,
                                // leaves ImaOs false instead of failing the whole read. The
                                // distance at the end parameter is the full curve length.
                                if (!idOsi.IsNull && idOsi.IsValid && !idOsi.IsErased
                                    && tr.GetObject(idOsi, OpenMode.ForRead) is Curve pot)
                                { r.ImaOs = true; r.DolzinaOsi = pot.GetDistanceAtParameter(pot.EndParam); }
                                break;
                        }
                    }
                    // A missing name falls back to the label, so the list never shows an empty
                    // entry.
                    if (string.IsNullOrEmpty(r.Naziv)) r.Naziv = r.Oznaka;
                    seznam.Add(r);
                }
                tr.Commit();
            }
            // Shorter labels come first, then ordinal order, so P2 comes before P10, which plain
            // ordinal order would reverse.
            return seznam.OrderBy(z => z.Oznaka.Length).ThenBy(z => z.Oznaka, StringComparer.Ordinal).ToList();
        }
    }
}
