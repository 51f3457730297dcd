/*
 * Implements two AutoCAD commands that draw a lidar height profile along a route curve and keep it
 * up to date. ZRPROFIL runs in this order: pick a curve, choose stations, open the settings
 * dialog, sample the curve, read heights, optionally find crossings, buildings and parcels, ask
 * for the origin, draw, mark the route and save a record. ZRPROFILI loads the saved records and
 * lets the user delete a profile, swap its route or edit its stations. It re-reads heights only
 * when the route, stations, spacing or terrain source changed, then erases the old drawing and
 * redraws it. Both commands share the records in Profili, keyed by profile name, which hold the
 * route handle and fingerprints of the curve and terrain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ACadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio
{
    /// <summary>Ukaz ZRPROFIL - lidarski profil trase.</summary>
    public static class UkaziProfila
    {
        /// <summary>
        /// Handles the ZRPROFIL command. Any cancel or failure before drawing returns early, so
        /// nothing is drawn or saved.
        /// </summary>
        [CommandMethod("ZRPROFIL")]
        public static void Izrisi()
        {
            // Ends silently when Prijava.Zahtevaj returns false, before any prompt.
            if (!Prijava.Zahtevaj())
                return;

            Document doc = ACadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;

            // 1) Trasa: polilinija, crta ali lok
            PromptEntityOptions peo = new PromptEntityOptions("\nIzberi traso (polilinija, crta ali lok): ");
            peo.SetRejectMessage("\nIzbrati je treba polilinijo, crto, lok ali krivuljo.");
            // Passing false allows classes derived from Curve, so polylines, lines, arcs and other
            // curve types all pass the filter.
            peo.AddAllowedClass(typeof(Curve), false);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }

            List<TockaProfila> tocke;
            List<Krizanje> krizanja = null;
            List<OdsekParcele> odseki = null;
            NastavitveProfila nast;
            double dolzina;
            string terenOdtis, sporocilo;
            int brezVisin;
            // The curve is read, stations are picked and the dialog is shown inside this one
            // transaction, so the curve object stays open for every step that measures along it.
            // An early return disposes the transaction without Commit, which is harmless because
            // nothing is opened for write.
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var krivulja = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Curve;
                if (krivulja == null)
                {
                    ed.WriteMessage("\nTo ni krivulja.\n");
                    return;
                }
                // The route length is the distance at the end parameter. A curve shorter than one
                // drawing unit, for example a 0.6 line, is rejected.
                dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
                if (dolzina < 1.0)
                {
                    ed.WriteMessage("\nTrasa je prekratka.\n");
                    return;
                }

                // 2) Opcijske stacionaze na trasi, potem pogovorno okno
                List<double> stacionaze = Pokazi(ed, krivulja);
                // A null list means the user cancelled the picking. An empty list means Enter was
                // pressed at the first prompt.
                if (stacionaze == null)
                {
                    ed.WriteMessage("\nPreklicano.\n");
                    return;
                }
                if (stacionaze.Count == 0)
                {
                    // With no clicked stations, the curve's vertices from Profil.Ogljisca become
                    // the stations.
                    stacionaze = Profil.Ogljisca(krivulja);
                    ed.WriteMessage("\nStacionaze so ogljisca trase ({0}).\n", stacionaze.Count);
                }
                // The dialog receives the length and station count. A null result means it was
                // cancelled or could not be opened.
                nast = Vprasaj(ed, dolzina, stacionaze.Count);
                if (nast == null)
                {
                    ed.WriteMessage("\nPreklicano.\n");
                    return;
                }

                // 3) Vzorcenje trase
                tocke = Profil.Vzorci(krivulja, stacionaze, nast.Razmik, nast.Predpona, nast.Visina);

                // 3b) Krizanja in stavbe
                if (nast.OznaciKrizanja)
                    krizanja = Krizanja.Najdi(tr, doc.Database, krivulja, per.ObjectId);
                // Crossings stays null when crossings were not requested, so Krizanja.Dodaj may
                // receive null as its first list.
                if (nast.OznaciStavbe)
                    krizanja = Krizanja.Dodaj(krizanja, Krizanja.Stavbe(tr, doc.Database, krivulja, per.ObjectId));

                // 3c) Parcele
                if (nast.OznaciParcele)
                    odseki = Profil.Odseki(tr, krivulja, Analiza.Parcele());

                // Commit is reached only when the curve was valid and the dialog was accepted.
                tr.Commit();
            }

            ed.WriteMessage("\nTrasa {0} m, {1} kot - berem lidarske podatke ...\n", Tabela.Stevilka(dolzina, 2), tocke.Count);
            // The terrain fingerprint is taken before heights are read and stored with the record,
            // so ZRPROFILI can later tell whether the terrain source changed.
            terenOdtis = UkaziGeodeta.OdtisTerena(doc.Database);
            // A false result aborts, using a fallback text when the message is empty. A true
            // result with a message only prints it as a notice.
            if (!Profil.Visine(tocke, out sporocilo))
            {
                ed.WriteMessage("\n{0}\n", string.IsNullOrEmpty(sporocilo) ? "Visin ni bilo mogoce izracunati." : sporocilo);
                return;
            }
            if (!string.IsNullOrEmpty(sporocilo))
                ed.WriteMessage("\n{0}\n", sporocilo);
            // Points where the tile data gives no height still go into the drawing. They are only
            // counted and reported here.
            brezVisin = tocke.Count(t => !t.ImaVisino);
            if (brezVisin > 0)
                ed.WriteMessage("\nOpozorilo: {0} tock je brez visine - tam ploscica ne sega.\n", brezVisin);

            // The final true asks PripraviDmr to treat the heights as freshly read. ZRPROFILI
            // passes whether it actually re-read them.
            Profil.PripraviDmr(ed, doc.Database, tocke, nast.Dmr, true);

            // 4) Izhodisce - spodnji levi vogal ploscice
            PromptPointResult por = ed.GetPoint("\nSpodnji levi vogal profila (izhodisce): ");
            if (por.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }

            List<string> opo = new List<string>();
            // Izrisi returns the number of drawn entities and collects warnings in opo, which are
            // printed afterwards.
            int n = ProfilRis.Izrisi(tocke, por.Value, nast, krizanja, odseki, opo);
            foreach (string o in opo) ed.WriteMessage("\nOpozorilo: {0}", o);
            ed.WriteMessage("\nProfil {0} narisan: {1} kot, {2} stacionaz.\n",
                nast.Naziv, n, tocke.Count(t => t.JeStacionaza));
            if (odseki != null && odseki.Count > 0)
                ed.WriteMessage("Trasa tece po {0} parcelah.\n",
                    odseki.Select(o => o.Parcela).Distinct().Count());
            if (krizanja != null && krizanja.Count > 0)
                ed.WriteMessage("V profilu je oznacenih {0} krizanj; preglednico naredi ukaz ZRKRIZANJA.\n", krizanja.Count);

            // trasa se oznaci
            if (ProfilRis.OznaciTraso(per.ObjectId, nast, null))
                ed.WriteMessage("Trasa je oznacena kot {0} (sloj {1}).\n", nast.Naziv, "ZR-PROFIL-TRASA");

            double odtis;
            // A second short transaction reopens the route after drawing to take its fingerprint.
            // ZRPROFILI later compares it with Profil.Spremenjena to detect edits to the route.
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                odtis = Profil.Odtis(tr.GetObject(per.ObjectId, OpenMode.ForRead) as Curve);
                tr.Commit();
            }
            // The handle is saved as its string form, which is hexadecimal. Rocaj parses it back
            // in base 16.
            Profili.Shrani(ZapisProfila.IzNastavitev(nast, por.Value, per.ObjectId.Handle.ToString(), odtis, tocke, terenOdtis));
        }

        /// <summary>ZRPROFILI - izbira shranjenega profila, premik, preimenovanje, nova trasa ali izbris.</summary>
        [CommandMethod("ZRPROFILI")]
        public static void Uredi()
        {
            // Handles the ZRPROFILI command: the user chooses a saved profile and one action in
            // the dialog, and the profile is redrawn unless it was deleted.
            if (!Prijava.Zahtevaj())
                return;

            Document doc = ACadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // shranjeni profili risbe
            var vrstice = new List<VrsticaProfila>();
            // Names whose record cannot be read are skipped without a message. For each remaining
            // record the code notes whether it is drawn and whether its route handle still
            // resolves.
            foreach (string ime in Profili.Imena())
            {
                ZapisProfila z = Profili.Preberi(ime);
                if (z != null)
                    vrstice.Add(new VrsticaProfila
                    {
                        Zapis = z,
                        Narisan = Profili.VRisbi(ime),
                        ImaTraso = Uporabna(db, z.Trasa)
                    });
            }
            if (vrstice.Count == 0)
            {
                ed.WriteMessage("\nV risbi ni shranjenih profilov. Najprej naredi profil z ukazom ZRPROFIL.\n");
                return;
            }
            // Spacing and prefix are copied before the dialog, which may edit the record in place.
            // Later lookups by StariNaziv compare against these originals.
            Dictionary<string, double> razmik = vrstice.ToDictionary(v => v.Naziv, v => v.Zapis.Razmik);
            Dictionary<string, string> predpona = vrstice.ToDictionary(v => v.Naziv, v => v.Zapis.Predpona);

            UrediProfilOkno uredi;
            try
            {
                uredi = new UrediProfilOkno(vrstice);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nOkna ni bilo mogoce odpreti ({0}).\n", ex.Message);
                return;
            }
            // ShowModalWindow returns a nullable bool, so false and null are both treated as
            // cancel.
            if (ACadApp.ShowModalWindow(uredi) != true)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }

            ZapisProfila nastavitve = uredi.Izbrano;
            // The handle becomes ObjectId.Null when it is empty, unparsable or points to an erased
            // object. Every later branch tests for that.
            ObjectId trasa = Rocaj(db, nastavitve.Trasa);

            // brisanje profila
            if (uredi.Dejanje == DejanjeProfila.Izbrisi)
            {
                bool brisiTraso = false;
                if (!trasa.IsNull)
                {
                    // The user is asked about deleting the route only when it still exists. Enter
                    // gives status None and keeps the route, while Esc cancels the whole deletion.
                    var vprasanje = new PromptKeywordOptions("\nIzbrisem tudi traso profila (polilinijo v situaciji)? [Da/Ne] <Ne>: ");
                    vprasanje.Keywords.Add("Da");
                    vprasanje.Keywords.Add("Ne");
                    vprasanje.Keywords.Default = "Ne";
                    vprasanje.AllowNone = true;
                    PromptResult dp = ed.GetKeywords(vprasanje);
                    if (dp.Status != PromptStatus.OK && dp.Status != PromptStatus.None)
                    {
                        ed.WriteMessage("\nPreklicano.\n");
                        return;
                    }
                    brisiTraso = dp.Status == PromptStatus.OK && dp.StringResult == "Da";
                }
                // The drawn entities go first, then the route marking (and optionally the route),
                // and the record is removed last. The message reports the entity count and what
                // happened to the route.
                int izbrisanih = Profili.Pobrisi(uredi.StariNaziv);
                bool napisi = ProfilRis.OdstraniTraso(trasa, uredi.StariNaziv, brisiTraso);
                Profili.Odstrani(uredi.StariNaziv);
                ed.WriteMessage("\nProfil {0} je izbrisan: {1} entitet izrisa{2}.\n", uredi.StariNaziv,
                    izbrisanih, brisiTraso ? ", trasa in njeni napisi" : (napisi ? "; trasa ostane v risbi, napisa ob njej sta odstranjena" : ""));
                return;
            }

            // Stations start from the saved record and are replaced only by the station-editing
            // action.
            List<double> stacionaze = nastavitve.Stacionaze();
            string razlog = "";

            // nova trasa - uporabnik izbere drugo krivuljo
            if (uredi.Dejanje == DejanjeProfila.ZamenjajTraso)
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nIzberi novo traso profila (polilinija, crta ali lok): ");
                peo.SetRejectMessage("\nIzbrati je treba polilinijo, crto, lok ali krivuljo.");
                peo.AddAllowedClass(typeof(Curve), false);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nPreklicano.\n");
                    return;
                }
                // The previous route is never erased here. The user is only told where it remains.
                if (!trasa.IsNull && per.ObjectId != trasa)
                    ed.WriteMessage("\nStara trasa ostane v risbi na sloju {0}; ce je ne potrebujes vec, jo izbrisi.\n",
                        "ZR-PROFIL-TRASA");
                trasa = per.ObjectId;
                // The record now points to the new curve's handle. The non-empty reason forces the
                // heights to be read again below.
                nastavitve.Trasa = trasa.Handle.ToString();
                razlog = "nova trasa";
            }

            // nove stacionaze na obstojeci trasi
            if (uredi.Dejanje == DejanjeProfila.Stacionaze)
            {
                // Station editing needs a resolvable route. Without one the command ends with a
                // message.
                if (trasa.IsNull)
                {
                    ed.WriteMessage("\nStacionaz ni mogoce urejati brez trase.\n");
                    return;
                }
                List<double> nove;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Curve krivulja = tr.GetObject(trasa, OpenMode.ForRead) as Curve;
                    // A handle that no longer opens as a Curve yields null, which the next check
                    // reports as a cancel.
                    nove = krivulja == null ? null : UrediStacionaze(ed, krivulja, stacionaze);
                    tr.Commit();
                }
                if (nove == null)
                {
                    ed.WriteMessage("\nPreklicano.\n");
                    return;
                }
                stacionaze = nove;
                razlog = "spremenjene stacionaze";
            }

            // treba je ponovno brati visine - nova trasa, stacionaze, razmik ali spremenjena trasa
            bool ponovno = !trasa.IsNull && razlog.Length > 0;
            if (!trasa.IsNull && !ponovno)
            {
                // Spacing counts as changed when it differs from the original by more than 1e-9,
                // for example 5 against 2.5.
                if (Math.Abs(nastavitve.Razmik - razmik[uredi.StariNaziv]) > 1e-9)
                {
                    ponovno = true;
                    razlog = "spremenjen razmik kot";
                }
                else
                {
                    using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        Curve krivulja = tr.GetObject(trasa, OpenMode.ForRead) as Curve;
                        // The saved curve fingerprint is compared with the current geometry to
                        // catch routes edited since the last save.
                        if (krivulja != null && Profil.Spremenjena(nastavitve.Odtis, krivulja))
                        {
                            ponovno = true;
                            razlog = "trasa je spremenjena";
                        }
                        tr.Commit();
                    }
                }
            }

            // tudi ce se trasa ni spremenjena: vir terena se je lahko spremenil
            string terenOdtis = UkaziGeodeta.OdtisTerena(db);
            // A null stored fingerprint counts as empty. An empty current fingerprint yields the
            // reason text for CLSS, and an empty stored one yields the text for a geodetic survey.
            // This is the only check that can set ponovno while the route handle is null.
            if (!ponovno && !string.Equals(terenOdtis, nastavitve.OdtisTerena ?? "", StringComparison.Ordinal))
            {
                ponovno = true;
                razlog = terenOdtis.Length == 0 ? "vir terena je zdaj CLSS"
                    : (nastavitve.OdtisTerena ?? "").Length == 0 ? "vir terena je zdaj geodetski posnetek"
                    : "spremenjen geodetski posnetek ali nacin interpolacije";
            }

            if (ponovno)
            {
                List<TockaProfila> tocke;
                string sporocilo;
                // With no route, only a terrain change gets here. The saved points without breaks
                // are copied with their station, position and name only, and their heights are
                // read again.
                if (trasa.IsNull)
                {
                    // Brez trase geometrija ni znana - uporabijo se shranjene tocke brez lomov.
                    tocke = nastavitve.Tocke.Where(t => !t.Lomna)
                        .Select(t => new TockaProfila { Stacionaza = t.Stacionaza, Lega = t.Lega, Naziv = t.Naziv })
                        .ToList();
                }
                else
                {
                    using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        Curve krivulja = tr.GetObject(trasa, OpenMode.ForRead) as Curve;
                        tocke = krivulja == null ? null : Profil.Vzorci(krivulja, stacionaze,
                            nastavitve.Razmik, nastavitve.Predpona, nastavitve.VisinaPisave);
                        // The fingerprint is refreshed together with the resampling, so the next
                        // run compares against the current geometry.
                        if (krivulja != null) nastavitve.Odtis = Profil.Odtis(krivulja);
                        tr.Commit();
                    }
                }
                // At least two points are needed. Returning here leaves the saved record and the
                // drawing untouched.
                if (tocke == null || tocke.Count < 2)
                {
                    ed.WriteMessage("\nTrase ni bilo mogoce vzorciti znova.\n");
                    return;
                }
                ed.WriteMessage("\n{0} - berem lidarske podatke ...\n", razlog);
                if (!Profil.Visine(tocke, out sporocilo))
                {
                    ed.WriteMessage("\n{0}\n", string.IsNullOrEmpty(sporocilo) ? "Visin ni bilo mogoce izracunati." : sporocilo);
                    return;
                }
                if (!string.IsNullOrEmpty(sporocilo))
                    ed.WriteMessage("\n{0}\n", sporocilo);
                // Points and terrain fingerprint are replaced only after heights were read
                // successfully.
                nastavitve.Tocke = tocke;
                nastavitve.OdtisTerena = terenOdtis;
            }
            else if (!string.Equals(nastavitve.Predpona, predpona[uredi.StariNaziv], StringComparison.Ordinal))
            {
                // Samo spremenjena predpona stacionaz: prestevilce shranjene tocke,
                // visine se ne berejo znova.
                Prestevilci(nastavitve.Tocke, nastavitve.Predpona);
            }

            // The ponovno flag tells PripraviDmr whether the points carry newly read heights.
            Profil.PripraviDmr(ed, db, nastavitve.Tocke, nastavitve.Dmr, ponovno);

            List<Krizanje> krizanja = null;
            List<OdsekParcele> odseki = null;
            // Crossings, buildings and parcels need the route geometry. Without a route the
            // profile is redrawn without those marks.
            if (!trasa.IsNull && (nastavitve.Krizanja || nastavitve.Parcele || nastavitve.Stavbe))
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Curve krivulja = tr.GetObject(trasa, OpenMode.ForRead) as Curve;
                    if (krivulja != null)
                    {
                        if (nastavitve.Krizanja)
                            krizanja = Krizanja.Najdi(tr, db, krivulja, trasa);
                        if (nastavitve.Stavbe)
                            krizanja = Krizanja.Dodaj(krizanja, Krizanja.Stavbe(tr, db, krivulja, trasa));
                        if (nastavitve.Parcele)
                            odseki = Profil.Odseki(tr, krivulja, Analiza.Parcele());
                    }
                    tr.Commit();
                }
            }

            if (uredi.Premakni)
            {
                PromptPointResult por = ed.GetPoint("\nNovo izhodisce profila (spodnji levi vogal): ");
                // If the new origin prompt is cancelled, the stored origin is kept and the profile
                // is redrawn in place.
                if (por.Status == PromptStatus.OK)
                {
                    nastavitve.X = por.Value.X;
                    nastavitve.Y = por.Value.Y;
                }
            }

            // staro ploscico zbrisemo
            int stare = Profili.Pobrisi(uredi.StariNaziv);

            NastavitveProfila izris = nastavitve.Nastavitve();
            var opo = new List<string>();
            int n = ProfilRis.Izrisi(nastavitve.Tocke, nastavitve.Izhodisce, izris, krizanja, odseki, opo);
            foreach (string o in opo) ed.WriteMessage("\nOpozorilo: {0}", o);
            // When nothing was drawn, the command returns before the route marking and the record
            // are updated.
            if (n == 0)
            {
                ed.WriteMessage("\nProfila ni bilo mogoce narisati (premalo kot).\n");
                return;
            }
            if (!trasa.IsNull)
                ProfilRis.OznaciTraso(trasa, izris, uredi.StariNaziv);

            // ob preimenovanju se stari zapis odstrani
            if (!string.Equals(uredi.StariNaziv, nastavitve.Naziv, StringComparison.Ordinal))
                Profili.Odstrani(uredi.StariNaziv);

            Profili.Shrani(nastavitve);
            ed.WriteMessage("\nProfil {0} osvezen: {1} starih entitet zamenjanih, {2} kot.\n",
                nastavitve.Naziv, stare, n);
        }

        /// <summary>Klik ob trasi doda stacionazo, klik blizu obstojece jo odstrani.</summary>
        public static List<double> UrediStacionaze(Editor ed, Curve krivulja, IList<double> zacetne)
        {
            // Works on a copy, so the caller's list changes only through the returned value. A
            // null start list counts as empty.
            var mere = new List<double>(zacetne ?? new List<double>());
            double dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
            // The toggle distance is 0.5% of the route length but at least 1. A 400 route gives 2,
            // and a 100 route gives 1.
            double doseg = Math.Max(1.0, dolzina * 0.005);

            ed.WriteMessage("\nKlik ob trasi doda stacionazo, klik blizu obstojece jo odstrani. Enter konca.\n");
            while (true)
            {
                PromptPointOptions ppo = new PromptPointOptions(
                    string.Format(CultureInfo.CurrentCulture, "\nStacionaza ({0} na trasi, Enter = konec): ", mere.Count)) { AllowNone = true };
                PromptPointResult klik = ed.GetPoint(ppo);
                // Enter finishes editing. Any other non-OK status, such as Esc, returns null and
                // discards all clicks.
                if (klik.Status == PromptStatus.None)
                    break;
                if (klik.Status != PromptStatus.OK)
                    return null;
                double? mera = Profil.Stacionaza(krivulja, klik.Value);
                if (!mera.HasValue)
                {
                    ed.WriteMessage("\nTocke ne znam preslikati na traso.\n");
                    continue;
                }
                // A click within the toggle distance of an existing station removes the first such
                // station. Otherwise the click becomes a new station.
                int najblizja = mere.FindIndex(m => Math.Abs(m - mera.Value) <= doseg);
                if (najblizja >= 0)
                {
                    ed.WriteMessage("\n  odstranjena stacionaza {0} m\n", Tabela.Stevilka(mere[najblizja], 2));
                    mere.RemoveAt(najblizja);
                }
                else
                {
                    mere.Add(mera.Value);
                    ed.WriteMessage("\n  dodana stacionaza {0} m\n", Tabela.Stevilka(mera.Value, 2));
                }
            }
            // Fewer than two stations returns null, which the caller treats as a cancel, so the
            // previous stations stay.
            if (mere.Count < 2)
            {
                ed.WriteMessage("\nProfil potrebuje vsaj dve stacionazi - ostale so prejsnje.\n");
                return null;
            }
            // The result is sorted ascending, whatever order the clicks came in.
            mere.Sort();
            return mere;
        }

        /// <summary>Stacionaze dobijo novo predpono; ogljisca in lome ne.</summary>
        public static void Prestevilci(IList<TockaProfila> tocke, string predpona)
        {
            // Numbering starts at 1 and counts only station points in list order. With prefix P
            // the stations become P1, P2 and so on, while other points keep their names.
            int st = 0;
            foreach (TockaProfila t in tocke)
                if (t.JeStacionaza)
                    t.Naziv = predpona + (++st).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>ObjectId po rocaju; ObjectId.Null, ce ga ni vec.</summary>
        private static ObjectId Rocaj(Database db, string besedilo)
        {
            // Null, empty or whitespace text returns ObjectId.Null without a lookup.
            if (string.IsNullOrWhiteSpace(besedilo))
                return ObjectId.Null;
            try
            {
                // The text is parsed as a hexadecimal 64-bit handle. The false argument means a
                // missing handle is not created in the database.
                ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(besedilo, 16)), 0);
                return id.IsErased ? ObjectId.Null : id;
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                || ex is FormatException || ex is OverflowException)
            {
                // A lookup failure or bad or overflowing hex text gives ObjectId.Null instead of
                // throwing.
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// True only when the handle resolves to an object that is not erased.
        /// </summary>
        private static bool Uporabna(Database db, string rocaj)
        {
            return !Rocaj(db, rocaj).IsNull;
        }

        /// <summary>Stacionaze trase, ki jih uporabnik klikne; prazno je na ogljiscih.</summary>
        private static List<double> Pokazi(Editor ed, Curve krivulja)
        {
            // Returns stations in click order without sorting, null on cancel, or an empty list
            // when Enter is pressed at the first prompt.
            var skupaj = new List<double>();
            while (true)
            {
                PromptPointOptions ppo = new PromptPointOptions(
                    skupaj.Count == 0 ? "\nStacionaza na trasi (Enter = ogljisca trase): "
                                      : "\nNaslednja stacionaza (Enter = konec): ") { AllowNone = true };
                PromptPointResult por = ed.GetPoint(ppo);
                if (por.Status == PromptStatus.None)
                    return skupaj;
                if (por.Status != PromptStatus.OK)
                    return null;
                double? mera = Profil.Stacionaza(krivulja, por.Value);
                if (!mera.HasValue)
                {
                    ed.WriteMessage("\nTocke ne znam preslikati na traso.\n");
                    continue;
                }
                // A click within 0.01 of an existing station is rejected as a duplicate rather
                // than toggled off.
                if (skupaj.Any(m => Math.Abs(m - mera.Value) < 0.01))
                {
                    ed.WriteMessage("\nTa stacionaza je ze na seznamu.\n");
                    continue;
                }
                skupaj.Add(mera.Value);
                ed.WriteMessage("\n  stacionaza {0} m\n", Tabela.Stevilka(mera.Value, 2));
            }
        }

        /// <summary>
        /// Returns the dialog's settings only when it closes with true. An exception while creating
        /// the window is reported and also returns null.
        /// </summary>
        private static NastavitveProfila Vprasaj(Editor ed, double dolzina, int stacionaz)
        {
            try
            {
                var okno = new ProfilOkno(dolzina, stacionaz);
                return ACadApp.ShowModalWindow(okno) == true ? okno.Izbrano : null;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nOkna ni bilo mogoce odpreti ({0}).\n", ex.Message);
                return null;
            }
        }
    }
}
