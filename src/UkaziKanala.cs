/*
 * Provides the AutoCAD commands that create and edit a GALTALIO channel network kept in the
 * drawing as JASEK and ODSEK elements. ZRKANAL takes settings from a modal window and gets an axis
 * either drawn point by point or picked. It writes the axis and existing JASEK elements to JSON,
 * runs an external process that writes a DXF, and sends a Lisp call to insert that DXF.
 * ZRKANALUREDI loops: it rereads the elements, shows the edit window, saves changed properties,
 * then runs the chosen action and reopens the window until an action ends the command. Static
 * fields carry state between commands, such as the last settings, the last tab and search text,
 * and the highest handle before an insertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    public static partial class UkaziKanala
    {
        private const string Aplikacija = "GALTALIO";
        private const string Vir = "GALTALIO_KANAL";
        private const string BlokJaska = "ZR_KAN_JASEK";
        private const string BlokLoma = "ZR_KAN_TOCKA";
        private const string BlokCrpalisca = "ZR_KAN_CRPALISCE";
        private const string BlokZadrzevalnika = "ZR_KAN_ZADRZEVALNIK";
        private const string VrstaRoba = "ROB_CEVI";

        /// <summary>
        /// Set to true in UrediZanka when the edit window returns a label height that differs from
        /// the current one by more than 1e-6, together with _pisavaOznak.
        /// </summary>
        private static bool _pisavaIzOkna;

        // --- nov kanal ---

        [CommandMethod("ZRKANAL")]
        public static void Nova()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;

            // The window is seeded with the pipe catalog, KanalIme over the drawing's elements,
            // and _zadnje, so it opens with the previous run's choices.
            var okno = new KanalNovOkno(KatalogCevi.Preberi(PotKataloga()), KanalIme(Preberi(doc.Database)), _zadnje);
            // ShowModalWindow returns a nullable bool, so false and null both count as cancel, as
            // does a confirmed window with no Izbrano.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true || okno.Izbrano == null)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }
            _zadnje = okno.Izbrano;
            NovaVeja(doc, _zadnje, null);
            // Only the channel name is cleared on the remembered settings, so the next ZRKANAL
            // keeps every other choice but starts with an empty Kanal.
            _zadnje.Kanal = "";
        }

        // --- urejanje ---

        [CommandMethod("ZRKANALUREDI", CommandFlags.UsePickSet)]
        public static void Uredi()
        {
            if (!Prijava.Zahtevaj()) return;
            // KoncajZbiranje sits in finally so it runs on every return from the loop and also
            // when an exception escapes it.
            Lisp.ZacniZbiranje();
            try { UrediZanka(); }
            finally { Lisp.KoncajZbiranje(AcadApp.DocumentManager.MdiActiveDocument); }
        }

        private static void UrediZanka()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            Database db = doc.Database;

            List<string> izbrani = new List<string>();
            PromptSelectionResult preth = ed.SelectImplied();
            // An implied selection takes priority. Otherwise, after a new branch, every ODSEK
            // whose handle value exceeds _prejNovi is preselected. For example, with _prejNovi at
            // 0x2A0, segments 0x2A5 and 0x2A6 are selected.
            if (preth.Status == PromptStatus.OK && preth.Value != null)
                izbrani.AddRange(preth.Value.GetObjectIds().Select(i => i.Handle.ToString()));
            else if (_prejNovi >= 0)
                izbrani.AddRange(Preberi(db).Where(e => e.Id.Handle.Value > _prejNovi && e.Vrsta == "ODSEK").Select(e => e.Rocaj));
            // Reset so the after-insertion preselection applies only to the first edit following
            // NovaVeja.
            _prejNovi = -1;

            KatalogCevi katalog = KatalogCevi.Preberi(PotKataloga());
            string opozorilo = "";
            // Removed copies are reported through the first window's message instead of the
            // command line.
            int pobrisane = PocistiKopijeOdsekov(db);
            if (pobrisane > 0)
                opozorilo = "Pobrisanih " + pobrisane.ToString(CultureInfo.InvariantCulture) + " odvecnih kopij odsekov (robovi cevi iz prejsnje razlicice).";
            List<string> lomi = TockeVLomih(db);
            // When TockeVLomih finds elements, only those handles are renumbered. Otherwise all
            // elements are renumbered when any JASEK has an IME starting with L and NI_JASEK equal
            // to "1".
            if (lomi.Count > 0)
            {
                Prestevilci(db, lomi);
                opozorilo = (opozorilo + " " + lomi.Count.ToString(CultureInfo.InvariantCulture) + " lomov osi je dobilo tocko kanala; klikni Izracunaj.").Trim();
            }
            else if (Preberi(db).Any(e => e.Vrsta == "JASEK" && Vrednost(e, "IME").StartsWith("L", StringComparison.Ordinal) && Vrednost(e, "NI_JASEK") == "1"))
                Prestevilci(db, null);

            // Each pass rereads the drawing so the window shows the result of the previous action.
            // The loop ends only through a return.
            while (true)
            {
                List<Element> els = Preberi(db);
                if (els.Count == 0)
                {
                    ed.WriteMessage("\nV risbi ni kanala GALTALIO. Najprej ZRKANAL.\n");
                    return;
                }
                List<PostavkaKanala> ponudba = Postavke(els);
                bool debelina = DebelinaCevi(db);
                double nastavljena = NastavitveOznak(db).Item2;
                // A positive drawing setting wins; zero or negative falls back to the height
                // remembered in _pisavaOznak.
                double pisava = nastavljena > 0 ? nastavljena : _pisavaOznak;
                var okno = new KanalUrediOkno(ponudba, katalog, PrivzetoDotoka.Preberi(PotNastavitev()), izbrani, _zavihek, _iskanje, opozorilo, debelina, pisava);
                OznakeSituacije.Preberi(db, "KANAL", out string[] oznP, out string[] oznC);
                okno.NastaviOznake(oznP, oznC);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno);
                // The pipe-width setting is applied even if the window returned another action,
                // but not when the window is cancelled.
                if (okno.Dejanje != DejanjeKanala.Preklici && okno.DebelinaCevi != debelina) NastaviSirinoCevi(db, okno.DebelinaCevi);
                // Cleared so a message is shown in one window only, unless an action below sets a
                // new one.
                opozorilo = "";
                _zavihek = okno.Zavihek;
                _iskanje = okno.Iskanje;

                // Cancel leaves without saving; Zapri goes on, so its edits are saved below first.
                if (okno.Dejanje == DejanjeKanala.Preklici) return;
                izbrani = okno.IzbraniRocaji;
                // ToDictionary would throw if two elements shared a handle. The comparer makes
                // handle lookup case-insensitive.
                var poRocaju = els.ToDictionary(e => e.Rocaj, StringComparer.OrdinalIgnoreCase);
                var zapisi = new List<Element>();
                var spremeniLome = new List<string>();
                int nLomov = 0;
                // Changed rows whose handle is no longer among this pass's elements are skipped
                // silently.
                foreach (PostavkaKanala p in ponudba.Where(p => p.Spremenjeno))
                {
                    if (!poRocaju.TryGetValue(p.Rocaj, out Element stari))
                        continue;
                    bool prejLom = Vrednost(stari, "NI_JASEK") == "1";
                    // The whole property set is replaced by a case-insensitive copy of the
                    // window's values, so removed keys disappear from the element too.
                    stari.P = new Dictionary<string, string>(p.P, StringComparer.OrdinalIgnoreCase);
                    zapisi.Add(stari);
                    bool zdajLom = Vrednost(stari, "NI_JASEK") == "1";
                    // For example, if two JASEK rows are toggled, one to lom and one back to
                    // jasek, nLomov is 2 but only the second handle goes into spremeniLome.
                    if (stari.Vrsta == "JASEK" && prejLom != zdajLom) // toggle lom/jasek: blok se zamenja
                    {
                        nLomov++;
                        if (!zdajLom) spremeniLome.Add(stari.Rocaj);
                    }
                }
                // All changed elements are written in one call before any action runs, so the
                // actions see the saved values.
                if (zapisi.Count > 0)
                {
                    Zapisi(db, zapisi);
                    ed.WriteMessage("\nShranjeno: {0} {1}.\n", zapisi.Count, zapisi.Count == 1 ? "element" : "elementov");
                }
                bool preracunaj = false;
                // After a toggle, renumbering and UrediJaske work on a fresh read, because the
                // blocks have been replaced.
                if (nLomov > 0)
                {
                    Prestevilci(db, spremeniLome);
                    UrediJaske(db, Preberi(db), Nastavitve().StenaJaska);
                    preracunaj = true;
                }
                // The pattern match skips a null height, and the 1e-6 tolerance ignores
                // rounding-only differences.
                if (okno.PisavaOznak is double nova && Math.Abs(nova - pisava) > 1e-6) { _pisavaOznak = nova; _pisavaIzOkna = true; preracunaj = true; }
                // The recalculation runs here only for actions that do not recalculate themselves.
                // For Zapri the resulting message is dropped, since that case returns at once.
                if (preracunaj && (okno.Dejanje == DejanjeKanala.Zapri || okno.Dejanje == DejanjeKanala.Izberi || okno.Dejanje == DejanjeKanala.Pokazi || okno.Dejanje == DejanjeKanala.Nadaljuj || okno.Dejanje == DejanjeKanala.Profil || okno.Dejanje == DejanjeKanala.Napisi))
                    opozorilo = Izracunaj(doc, Preberi(db), false) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                // The selection keeps the order of izbrani and drops handles that are not in this
                // pass's elements.
                List<Element> izbraniEls = izbrani.Where(poRocaju.ContainsKey).Select(r => poRocaju[r]).ToList();
                // Move, remove, continue and profile act on exactly one manhole. With any other
                // selection izbranJasek is null and those cases do nothing.
                Element izbranJasek = izbraniEls.Count == 1 && izbraniEls[0].Vrsta == "JASEK" ? izbraniEls[0] : null;

                // Cases that return end the command. Cases that break reopen the window with
                // opozorilo.
                switch (okno.Dejanje)
                {
                    case DejanjeKanala.Zapri:
                        return;
                    case DejanjeKanala.Izberi:
                        PromptSelectionResult izbira = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nIzberi jaske ali odseke kanala: " });
                        // A cancelled pick keeps the previous selection. Picked objects that are
                        // not channel elements are filtered out.
                        if (izbira.Status != PromptStatus.OK) break;
                        HashSet<ObjectId> ids = new HashSet<ObjectId>(izbira.Value.GetObjectIds());
                        izbrani = els.Where(e => ids.Contains(e.Id)).Select(e => e.Rocaj).ToList();
                        if (izbrani.Count == 0) opozorilo = "Med izbranimi ni jaskov ali odsekov kanala.";
                        break;
                    case DejanjeKanala.Pokazi:
                        Pokazi(ed, db, izbraniEls.Select(e => e.Id).ToList());
                        break;
                    case DejanjeKanala.Vrini:
                        {
                            // A null handle means nothing was inserted, and opozorilo already
                            // holds the reason from the out parameter. Otherwise the new JASEK
                            // becomes the selection and is renumbered before the geometry pass.
                            string novRocaj = VriniJasek(ed, db, els, out opozorilo);
                            if (novRocaj != null) izbrani = new List<string> { novRocaj };
                            if (novRocaj != null) Prestevilci(db, new[] { novRocaj });
                            if (novRocaj == null) break;
                            opozorilo = PoGeometriji(doc, opozorilo);
                            break;
                        }
                    case DejanjeKanala.Premakni:
                        if (izbranJasek == null) break;
                        opozorilo = PoGeometriji(doc, PremakniJasek(ed, db, els, izbranJasek));
                        break;
                    case DejanjeKanala.Odstrani:
                        if (izbranJasek == null) break;
                        string odstranjen = OdstraniJasek(ed, db, els, izbranJasek);
                        // Renumbering runs only when a message came back, and the selection is
                        // cleared because the removed element no longer exists.
                        if (!string.IsNullOrEmpty(odstranjen)) Prestevilci(db, null);
                        opozorilo = PoGeometriji(doc, odstranjen);
                        izbrani = new List<string>();
                        break;
                    case DejanjeKanala.Obrni:
                        // Only the selected ODSEK elements are reversed. With none selected, an
                        // empty list is passed.
                        opozorilo = PoGeometriji(doc, ObrniOdseke(db, izbraniEls.Where(e => e.Vrsta == "ODSEK").ToList()));
                        break;
                    case DejanjeKanala.Nadaljuj:
                        if (izbranJasek == null) break;
                        // The command ends only when Nadaljuj reports true; otherwise the window
                        // reopens.
                        if (!Nadaljuj(doc, els, izbranJasek)) break;
                        return;
                    case DejanjeKanala.Profili:
                        opozorilo = UrediProfile(doc) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        break;
                    case DejanjeKanala.Oznake:
                        // Labels are saved only when the window supplied point labels, but the
                        // recalculation runs either way.
                        if (okno.OznakeTocke != null) OznakeSituacije.Shrani(db, "KANAL", okno.OznakeTocke, okno.OznakeCevi);
                        opozorilo = Izracunaj(doc, Preberi(db), false) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        break;
                    case DejanjeKanala.Napisi:
                        // The command text ends with a space, which AutoCAD takes as Enter. The
                        // loop ends so the queued command can run once this one finishes.
                        Lisp.Poslji(doc, "_ZRNAPISI ");
                        return;
                    case DejanjeKanala.IzvozGis:
                        Lisp.Poslji(doc, "_ZROMREZJEIZVOZ ");
                        return;
                    case DejanjeKanala.Osvezi:
                        // Endpoints are snapped first, so the recalculation sees the moved
                        // segments. The snap count is shown before the result message.
                        int pripeti = PripniOdseke(db, Preberi(db));
                        opozorilo = (pripeti > 0 ? "Krajisca " + pripeti.ToString(CultureInfo.InvariantCulture) + " odsekov so pripeta na premaknjene jaske. " : "")
                            + (Izracunaj(doc, Preberi(db), false) ?? "Racun ni uspel; razlog je v ukazni vrstici.");
                        break;
                    case DejanjeKanala.Racun:
                        opozorilo = Izracunaj(doc, Preberi(db), false) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        break;
                    case DejanjeKanala.MinNakloni:
                        opozorilo = MinimalniNakloni(doc, izbraniEls) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        break;
                    case DejanjeKanala.Profil:
                        if (izbranJasek == null) break;
                        if (!ProfilVeje(doc, Preberi(db), izbranJasek)) break;
                        return;
                    case DejanjeKanala.IzbrisiKanal:
                        // A null channel name becomes empty. Returning when nothing remains avoids
                        // the next pass reporting an empty drawing.
                        opozorilo = IzbrisiKanal(db, okno.KanalZaBrisanje ?? "", okno.BrisiProfile);
                        izbrani = new List<string>();
                        if (!Preberi(db).Any()) return;
                        break;
                    case DejanjeKanala.Prikljuci:
                    case DejanjeKanala.Odklopi:
                        {
                            // Connecting and disconnecting share one path. Renumbering and the
                            // geometry pass run only when the out flag reports success; on failure
                            // the raw message is shown.
                            string kanal = okno.KanalZaDejanje ?? "";
                            bool slo = false;
                            string msg = okno.Dejanje == DejanjeKanala.Prikljuci ? PrikljuciKanal(ed, db, Preberi(db), kanal, out slo)
                                                                                 : OdklopiKanal(db, Preberi(db), kanal, out slo);
                            if (slo) Prestevilci(db, null);
                            opozorilo = slo ? PoGeometriji(doc, msg) : msg;
                            izbrani = new List<string>();
                            break;
                        }
                    case DejanjeKanala.ObrniOs:
                        {
                            string izid = ObrniKanal(db, okno.KanalZaDejanje ?? "");
                            // A result starting with "!" is an error message that has the marker
                            // stripped and is shown without renumbering. For example, "!x" shows
                            // "x".
                            if (izid.StartsWith("!", StringComparison.Ordinal)) opozorilo = izid.Substring(1);
                            else
                            {
                                Prestevilci(db, null);
                                opozorilo = PoGeometriji(doc, izid);
                            }
                            break;
                        }
                }
            }
        }

        // --- prikljuci / odklopi iz risbe ---

        [CommandMethod("ZRKANALPOVEZI", CommandFlags.Modal)]
        public static void Povezi() { PrikljuciIzRisbe(true); }

        [CommandMethod("ZRKANALODKLOPI", CommandFlags.Modal)]
        public static void Odklopi() { PrikljuciIzRisbe(false); }

        /// <summary>
        /// Command-line version of connecting and disconnecting. The channel comes from the KANAL
        /// property of the picked element, and the result is printed instead of shown in a window.
        /// </summary>
        private static void PrikljuciIzRisbe(bool prikljuci)
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            Database db = doc.Database;

            PromptEntityResult pe = ed.GetEntity(new PromptEntityOptions(prikljuci
                ? "\nIzberi jasek ali odsek kanala, ki ga prikljucis v drug kanal: "
                : "\nIzberi jasek ali odsek kanala, ki ga odklopis: "));
            if (pe.Status != PromptStatus.OK) return;
            // Either a JASEK or an ODSEK matches; anything else picked is rejected.
            Element izbran = Preberi(db).FirstOrDefault(e => e.Id == pe.ObjectId);
            if (izbran == null)
            {
                ed.WriteMessage("\nIzbrani objekt ni jasek ali odsek kanala.\n");
                return;
            }
            string kanal = Vrednost(izbran, "KANAL");
            bool slo;
            string msg = prikljuci ? PrikljuciKanal(ed, db, Preberi(db), kanal, out slo)
                                   : OdklopiKanal(db, Preberi(db), kanal, out slo);
            if (slo)
            {
                Prestevilci(db, null);
                msg = PoGeometriji(doc, msg);
            }
            if (!string.IsNullOrEmpty(msg)) ed.WriteMessage("\n" + msg + "\n");
        }

        [CommandMethod("ZRKANALRACUN", CommandFlags.Modal)]
        public static void Racun()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Dovoljeno(doc.Editor)) return;
            // The returned message is not used here.
            Izracunaj(doc, Preberi(doc.Database), true);
        }

        [CommandMethod("ZRKANALPROFIL", CommandFlags.Modal)]
        public static void Profil()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;

            var peo = new PromptEntityOptions("\nIzberi zacetni jasek veje: ");
            peo.SetRejectMessage("\nIzbrati je treba jasek (blok).");
            peo.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult pe = ed.GetEntity(peo);
            if (pe.Status != PromptStatus.OK) return;

            List<Element> els = Preberi(doc.Database);
            Element izbran = els.FirstOrDefault(e => e.Id == pe.ObjectId && e.Vrsta == "JASEK");
            if (izbran == null)
            {
                ed.WriteMessage("\nTo ni jasek kanala GALTALIO.\n");
                return;
            }
            ProfilVeje(doc, els, izbran);
        }

        // =====================================================================
        // nova veja
        // =====================================================================

        private static bool NovaVeja(Document doc, NastavitveNovegaKanala n, Element zacetek)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Existing JASEK elements serve both as snap targets while drawing and as the
            // obstojeci list in the JSON.
            List<Element> obstojeci = Preberi(db).Where(e => e.Vrsta == "JASEK").ToList();

            ObjectId izbranaOs = ObjectId.Null;
            List<Tc> os;
            var lomi = new List<int>();
            // A given start element forces drawing, so the branch continues from that JASEK.
            // Otherwise the Narisi setting chooses between drawing and picking an existing axis
            // object.
            if (n.Narisi || zacetek != null)
                os = NarisiOs(ed, db, obstojeci, zacetek, n.Sistem, lomi);
            else
                os = IzberiOs(ed, db, out izbranaOs);
            // Fewer than two points give no segment, and nothing is written or run.
            if (os == null || os.Count < 2) return false;

            // The JSON is built by hand. "obrni" is the negation of STokom, and "lomi" holds the
            // indices of interior points without a JASEK.
            var sb = new StringBuilder("{");
            sb.Append("\"os\":[").Append(string.Join(",", os.Select(t => Tocka(t.X, t.Y)))).Append("],");
            sb.Append("\"sistem\":").Append(Niz(n.Sistem)).Append(',');
            sb.Append("\"dn\":").Append(Stev(n.Dn)).Append(',');
            sb.Append("\"material\":").Append(Niz(n.Material)).Append(',');
            sb.Append("\"razred\":").Append(Niz(n.Razred)).Append(',');
            sb.Append("\"dn_jaska\":").Append(Stev(n.DnJaska)).Append(',');
            sb.Append("\"predpona\":").Append(Niz(n.Predpona)).Append(',');
            sb.Append("\"kanal\":").Append(Niz(n.Kanal)).Append(',');
            sb.Append("\"sirina_cevi\":").Append(DebelinaCevi(db) ? "true" : "false").Append(',');
            sb.Append("\"lomi\":[").Append(string.Join(",", lomi.Select(i => i.ToString(CultureInfo.InvariantCulture)))).Append("],");
            sb.Append("\"obrni\":").Append(n.STokom ? "false" : "true").Append(',');
            sb.Append("\"obstojeci\":[").Append(string.Join(",", obstojeci.Select(j =>
                "{\"ime\":" + Niz(Vrednost(j, "IME")) + ",\"kanal\":" + Niz(Vrednost(j, "KANAL")) +
                ",\"x\":" + Stev(j.X) + ",\"y\":" + Stev(j.Y) + "}"))).Append("]}");

            string dir = MapaIzhoda();
            string izvoz = Path.Combine(dir, "kanal_veja.json");
            string dxf = Path.Combine(dir, "kanal_veja.dxf");
            // The old DXF is deleted first, so the File.Exists check below cannot pick up output
            // from an earlier run.
            Pobrisi(dxf, Sporocilo(dxf));
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(izvoz, sb.ToString(), new UTF8Encoding(false));
            Zagon.Tece("--kanal-mreza \"" + izvoz + "\" \"" + dxf + "\"", "Nova veja kanala");

            Izpisi(ed, Sporocilo(dxf));
            // The picked axis is deleted only when the external run produced a DXF and the axis
            // came from a pick, since izbranaOs stays null when the axis was drawn.
            if (!File.Exists(dxf)) return false;
            if (n.PobrisiOs && !izbranaOs.IsNull)
                Pobrisi(db, new[] { izbranaOs });
            // Recorded before the Lisp insert runs, so every handle created by the insert is
            // larger. UrediZanka uses this to preselect the new ODSEK elements.
            _prejNovi = NajvecjiRocaj(db);

            // Backslashes become forward slashes because backslash is the escape character in
            // AutoLISP strings. The edit command is chained when asked for or when continuing from
            // an existing JASEK.
            string lsp = "(zr:vstavi \"" + dxf.Replace("\\", "/") + "\") ";
            if (n.OdpriUrejanje || zacetek != null)
                lsp += "_ZRKANALUREDI ";
            Lisp.Poslji(doc, lsp);
            return true;
        }

        private static List<Tc> NarisiOs(Editor ed, Database db, List<Element> obstojeci, Element zacetek, string sistem, List<int> lomi)
        {
            // tocke holds the axis in WCS, and brezJaska runs parallel to it, marking each point
            // placed as a bend without a JASEK.
            List<Tc> jaski = obstojeci.Select(j => new Tc(j.X, j.Y)).ToList();
            var tocke = new List<Tc>();
            var brezJaska = new List<bool>();
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            ObjectId zacasna = ObjectId.Null;
            bool lom = false;
            try
            {
                // When continuing, the first point is the start element's own position and is
                // never a bend.
                if (zacetek != null)
                {
                    tocke.Add(new Tc(zacetek.X, zacetek.Y));
                    brezJaska.Add(false);
                    ed.WriteMessage("\nOs se zacne v jasku {0}.", DolgoIme(zacetek));
                }
                else
                {
                    PromptPointResult prva = ed.GetPoint(new PromptPointOptions("\nPrvi jasek osi (klik na obstojeci jasek se nanj prikljuci): "));
                    if (prva.Status != PromptStatus.OK) return null;
                    tocke.Add(Pripni(ed, Wcs(prva.Value, ucs), jaski, obstojeci));
                    brezJaska.Add(false);
                }

                while (true)
                {
                    // The previous temporary axis is replaced on every pass. The finally block
                    // deletes the last one, even on cancel.
                    zacasna = ZacasnaOs(db, zacasna, tocke, sistem);
                    var ppo = new PromptPointOptions((lom ? "\nLom brez jaska" : "\nNaslednji jasek (Lom = brez jaska), Enter konca")
                        + " (dolzina " + KanalJedro.Lepo(KanalJedro.Dolzina(tocke), 1) + " m)")
                    {
                        // The base point is converted back to the UCS because the prompt works in
                        // UCS while tocke is kept in WCS.
                        UseBasePoint = true,
                        BasePoint = Ucs(tocke[tocke.Count - 1], ucs),
                        AllowNone = true
                    };
                    ppo.Keywords.Add("Lom");
                    ppo.Keywords.Add("Razveljavi");
                    PromptPointResult ppr = ed.GetPoint(ppo);
                    if (ppr.Status == PromptStatus.Keyword)
                    {
                        // Lom only flags the next point. Razveljavi removes the last point but
                        // never the first.
                        if (ppr.StringResult == "Lom")
                            lom = true;
                        else if (tocke.Count > 1)
                        {
                            tocke.RemoveAt(tocke.Count - 1);
                            brezJaska.RemoveAt(brezJaska.Count - 1);
                        }
                        continue;
                    }
                    // Enter ends drawing normally, while any other non-OK status abandons the axis
                    // and returns null.
                    if (ppr.Status == PromptStatus.None) break;
                    if (ppr.Status != PromptStatus.OK) return null;

                    Tc t = Wcs(ppr.Value, ucs);
                    // The nearest JASEK is found on the raw click before snapping. A click that
                    // lands on the previous point adds nothing.
                    int najblizji = KanalJedro.NajblizjiJasek(jaski, t, KanalJedro.DopustKlika);
                    t = Pripni(ed, t, jaski, obstojeci);
                    if (t.Do(tocke[tocke.Count - 1]) <= 1e-6) continue;
                    tocke.Add(t);
                    // The Lom flag counts only when the click was not near an existing JASEK, and
                    // it is reset after every point.
                    brezJaska.Add(lom && najblizji < 0);
                    lom = false;
                    // Reaching an existing JASEK ends the axis there, connecting the branch to it.
                    if (najblizji >= 0 && tocke.Count >= 2)
                    {
                        ed.WriteMessage("\nOs se konca v obstojecem jasku {0}.", DolgoIme(obstojeci[najblizji]));
                        break;
                    }
                }
            }
            finally
            {
                if (!zacasna.IsNull) Pobrisi(db, new[] { zacasna });
            }

            // This catches an Enter pressed right after the first point.
            if (tocke.Count < 2)
            {
                ed.WriteMessage("\nOs mora imeti vsaj dve tocki.\n");
                return null;
            }
            // Only interior indices are reported, since the ends always get a JASEK. For example,
            // with four points marked [F,T,F,T], lomi is [1].
            for (int i = 1; i < tocke.Count - 1; i++)
                if (brezJaska[i]) lomi.Add(i);
            return tocke;
        }
    }
}
