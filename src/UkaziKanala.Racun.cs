/*
 * Edits and recalculates a channel network stored in the drawing as JASEK block references and
 * ODSEK polylines, whose attributes live in XData. The editing routines (detaching a channel's
 * ends from another channel's JASEK, reversing a whole channel axis or chosen segments) each
 * change geometry inside one locked transaction and return a message. PoGeometriji then rereads
 * the drawing and runs Izracunaj. Izracunaj builds a JSON request, passes it to Pozeni, writes the
 * returned values back into XData and queues DXF inserts of labels and profiles through Lisp.
 * Static fields such as _merilo, _pisavaOznak, _meriloH and _meriloV carry label and profile
 * settings between runs.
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
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    public static partial class UkaziKanala
    {
        /// <summary>Konec odsekov kanala, ki se stekajo v jasek drugega kanala, se umakne 1 m nazaj,
        /// tam pa se postavi nov koncni jasek.</summary>
        private static string OdklopiKanal(Database db, List<Element> elementi, string kanal, out bool spremenjeno)
        {
            // Set first so that every early return reports that nothing was changed.
            spremenjeno = false;
            // JASEK elements whose KANAL differs from the requested channel under EnakKanal; only
            // these count as foreign connection points.
            List<Element> jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
            List<Element> tuji = jaski.Where(j => !EnakKanal(Vrednost(j, "KANAL"), kanal)).ToList();
            // Keeps this channel's segments that have at least two vertices and whose last vertex
            // lies within DopustPovezave of a foreign JASEK.
            List<Element> odseki = elementi
                .Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2 && EnakKanal(Vrednost(e, "KANAL"), kanal))
                .Where(o => tuji.Any(j => Vtc(o.Tocke[o.Tocke.Count - 1]).Do(new Tc(j.X, j.Y)) <= KanalJedro.DopustPovezave))
                .ToList();
            if (odseki.Count == 0)
                return "Kanal " + kanal + " ni prikljucen v drug kanal.";

            // The document lock is taken before the transaction because the database is written
            // here and the call may not come from a modal command.
            using (AcApp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Model space is opened for write because a new block reference is appended for
                // each moved segment end.
                var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Called once per transaction, before any XData is assigned below.
                Registriraj(tr, db);
                foreach (Element odsek in odseki)
                {
                    // Only the last edge, between the second-to-last and last vertex, is
                    // shortened; earlier vertices stay where they are.
                    int stevilo = odsek.Tocke.Count;
                    Tc pred = Vtc(odsek.Tocke[stevilo - 2]);
                    Tc konec = Vtc(odsek.Tocke[stevilo - 1]);
                    double dolzina = pred.Do(konec);
                    // A zero-length last edge is skipped because dolzina is the divisor of the
                    // direction vector below.
                    if (dolzina < 1e-06)
                        continue;
                    // The end moves back along the edge by at most 1 m and by at most half the
                    // edge, so it never passes the previous vertex. Example: pred (5,0), konec
                    // (10,0) gives dolzina 5, odmik 1 and nova (9,0); a 1.2 m edge gives odmik
                    // 0.6.
                    double odmik = Math.Min(1.0, dolzina / 2.0);
                    var nova = new Tc(konec.X + (pred.X - konec.X) / dolzina * odmik, konec.Y + (pred.Y - konec.Y) / dolzina * odmik);

                    var crta = (Polyline)tr.GetObject(odsek.Id, OpenMode.ForWrite);
                    // Replaces the last vertex of the polyline with the shortened end point.
                    crta.SetPointAt(stevilo - 1, new Point2d(nova.X, nova.Y));
                    // The segment's stored attributes are rewritten after passing through
                    // BrezRezultatov.
                    crta.XData = XData(BrezRezultatov(odsek.P));

                    // Any SISTEM value other than "M" is treated as "F".
                    string sistem = Vrednost(odsek, "SISTEM") == "M" ? "M" : "F";
                    // The new JASEK takes its diameter from the JASEK at the segment's first
                    // vertex; if none is found or DN_JASKA does not parse, 1000 is used.
                    Element zacetni = jaski.FirstOrDefault(j => Vtc(odsek.Tocke[0]).Do(new Tc(j.X, j.Y)) <= KanalJedro.DopustPovezave);
                    double premer = (zacetni == null ? null : Stevilo(Vrednost(zacetni, "DN_JASKA"))).GetValueOrDefault(1000.0);

                    // The block definition is chosen by BlokJaskaZa from the diameter and the wall
                    // setting.
                    var jasek = new BlockReference(new Point3d(nova.X, nova.Y, 0.0), BlokJaskaZa(tr, db, premer, Nastavitve().StenaJaska));
                    string sloj = "ZR-KAN-" + sistem + "-JASKI";
                    var sloji = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // The layer is assigned only when it already exists; otherwise the block
                    // reference keeps its default layer.
                    if (sloji.Has(sloj))
                        jasek.Layer = sloj;
                    // XData is set after the entity is added to model space and to the
                    // transaction.
                    prostor.AppendEntity(jasek);
                    tr.AddNewlyCreatedDBObject(jasek, true);
                    // The new JASEK gets an empty IME and the segment's KANAL, so it belongs to
                    // the detached channel.
                    jasek.XData = XData(new Dictionary<string, string>
                    {
                        { "VRSTA", "JASEK" },
                        { "IME", "" },
                        { "KANAL", Vrednost(odsek, "KANAL") },
                        { "SISTEM", sistem },
                        { "DN_JASKA", Stev(premer) }
                    });
                }
                // One commit covers all segments; an exception before it disposes the transaction
                // and discards every change.
                tr.Commit();
            }
            spremenjeno = true;
            return "Kanal " + kanal + " je odklopljen: nov koncni jasek je 1 m pred jaskom drugega kanala.";
        }

        /// <summary>Obrne os nerazvejanega kanala: odseki dobijo obratno smer, jaski pa obratni vrstni red imen.</summary>
        private static string ObrniKanal(Database db, string kanal)
        {
            // Reads the drawing afresh instead of taking a list from the caller.
            List<Element> vsi = Preberi(db);
            List<Element> jaski = vsi.Where(e => e.Vrsta == "JASEK").ToList();
            // Matching here is a plain case-insensitive comparison of KANAL, not EnakKanal.
            List<Element> odseki = vsi
                .Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2 && string.Equals(Vrednost(e, "KANAL"), kanal, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The substitute text for an empty channel name is used only in messages.
            string ime = kanal == "" ? "brez oznake" : kanal;
            if (odseki.Count == 0)
                return "!Kanal " + ime + " nima odsekov.";

            // naslednji maps the handle of a segment's start JASEK to the segment and its end
            // JASEK; vstopi counts incoming segments per end JASEK handle.
            var naslednji = new Dictionary<string, Tuple<Element, Element>>(StringComparer.OrdinalIgnoreCase);
            var vstopi = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Element odsek in odseki)
            {
                // Both ends must lie within DopustPovezave of a JASEK, and the two must differ;
                // the first match in the list is used.
                Element od = jaski.FirstOrDefault(j => Vtc(odsek.Tocke[0]).Do(new Tc(j.X, j.Y)) <= KanalJedro.DopustPovezave);
                Element doJaska = jaski.FirstOrDefault(j => Vtc(odsek.Tocke[odsek.Tocke.Count - 1]).Do(new Tc(j.X, j.Y)) <= KanalJedro.DopustPovezave);
                if (od == null || doJaska == null || ReferenceEquals(od, doJaska))
                    return "!Odsek kanala " + ime + " ni povezan z jaskoma - najprej Osvezi.";
                // A second outgoing segment from the same JASEK means the channel branches.
                if (naslednji.ContainsKey(od.Rocaj))
                    return "!Kanal " + ime + " se razveja - obrni posamezne odseke (Obrni smer).";
                naslednji[od.Rocaj] = Tuple.Create(odsek, doJaska);
                // Counts incoming segments; more than one into the same JASEK also rules out a
                // single chain.
                vstopi[doJaska.Rocaj] = (vstopi.TryGetValue(doJaska.Rocaj, out int n) ? n : 0) + 1;
                if (vstopi[doJaska.Rocaj] > 1)
                    return "!V kanal " + ime + " se steka vec odsekov istega kanala - os ni ena sama veja.";
            }

            // Starts are JASEK handles with an outgoing segment but no incoming one. With at most
            // one in and one out per node, zero starts means every node has an incoming segment,
            // and more than one means separate pieces.
            List<string> zacetki = naslednji.Keys.Where(k => !vstopi.ContainsKey(k)).ToList();
            if (zacetki.Count != 1)
                return "!Kanal " + ime + " nima enega samega zacetka (zanka?).";

            // Walks from the start through naslednji. Example: segments A→B and B→C give naslednji
            // {A, B}, vstopi {B:1, C:1}, start A and path [A, B, C].
            var pot = new List<Element> { jaski.First(j => string.Equals(j.Rocaj, zacetki[0], StringComparison.OrdinalIgnoreCase)) };
            while (naslednji.TryGetValue(pot[pot.Count - 1].Rocaj, out Tuple<Element, Element> korak))
            {
                pot.Add(korak.Item2);
                // A simple chain over n segments has at most n+1 nodes, so a longer path can only
                // come from revisiting nodes.
                if (pot.Count > odseki.Count + 1)
                    return "!Kanal " + ime + " je zanka.";
            }
            // The last JASEK on the path must belong to this channel; a foreign end JASEK must
            // first be detached with OdklopiKanal.
            if (!string.Equals(Vrednost(pot[pot.Count - 1], "KANAL"), kanal, StringComparison.OrdinalIgnoreCase))
                return "!Kanal " + ime + " se konca v jasku drugega kanala - najprej Odklopi od drugega kanala.";

            // Names are read in path order and reversed. For path [A, B, C] named N1, N2, N3, A
            // receives N3 and C receives N1, so numbering follows the new flow direction.
            List<string> imena = pot.Select(j => Vrednost(j, "IME")).ToList();
            imena.Reverse();

            using (AcApp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Every segment of the channel has its vertex order reversed and its XData passed
                // through BrezRezultatov.
                foreach (Element odsek in odseki)
                {
                    var crta = (Polyline)tr.GetObject(odsek.Id, OpenMode.ForWrite);
                    List<Tc> tocke = Tocke(crta);
                    tocke.Reverse();
                    NastaviTocke(crta, tocke);
                    crta.XData = XData(BrezRezultatov(odsek.P));
                }
                // Each JASEK on the path receives its new IME in a copy of its attributes passed
                // through BrezRezultatov.
                for (int i = 0; i < pot.Count; i++)
                {
                    Dictionary<string, string> podatki = BrezRezultatov(pot[i].P);
                    podatki["IME"] = imena[i];
                    ((Entity)tr.GetObject(pot[i].Id, OpenMode.ForWrite)).XData = XData(podatki);
                }
                tr.Commit();
            }
            return "Os kanala " + ime + " je obrnjena: " + odseki.Count.ToString(CultureInfo.InvariantCulture)
                   + " odsekov, " + imena[0] + " je zdaj prvi jasek.";
        }

        private static string ObrniOdseke(Database db, List<Element> odseki)
        {
            // An empty string is returned for no segments; PoGeometriji passes empty text through
            // without recalculating.
            if (odseki.Count == 0)
                return "";
            using (AcApp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Same per-segment reversal as in ObrniKanal, but with no checks of connectivity
                // and no renaming of JASEK elements.
                foreach (Element odsek in odseki)
                {
                    var crta = (Polyline)tr.GetObject(odsek.Id, OpenMode.ForWrite);
                    List<Tc> tocke = Tocke(crta);
                    tocke.Reverse();
                    NastaviTocke(crta, tocke);
                    crta.XData = XData(BrezRezultatov(odsek.P));
                }
                tr.Commit();
            }
            return "Smer toka je obrnjena na " + odseki.Count.ToString(CultureInfo.InvariantCulture) + " odsekih.";
        }

        private static string PoGeometriji(Document doc, string sporocilo)
        {
            // A null or empty message means nothing changed, so no recalculation runs.
            if (string.IsNullOrEmpty(sporocilo))
                return sporocilo;
            // The drawing is read again because the edit just changed geometry; no prompts are
            // shown. Izracunaj returns null after writing its reason to the command line.
            string izracun = Izracunaj(doc, Preberi(doc.Database), false, null);
            return sporocilo + " " + (izracun ?? "Osvezitev ni uspela; razlog je v ukazni vrstici.");
        }

        private static string Izracunaj(Document doc, List<Element> elementi, bool vprasaj, ProfilKanala nov = null)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Returns null with no request sent when the drawing has no segments.
            if (!elementi.Any(e => e.Vrsta == "ODSEK"))
            {
                ed.WriteMessage("\nV risbi ni odsekov kanala. Najprej ZRKANAL.\n");
                return null;
            }

            // Positive values stored in the drawing override the static scale and text height. The
            // text height is kept when _pisavaIzOkna is set, and the flag is then cleared, so a
            // value from the window wins for one run only.
            var (meriloRisbe, pisavaRisbe) = NastavitveOznak(db);
            if (meriloRisbe > 0)
                _merilo = meriloRisbe;
            if (pisavaRisbe > 0.0 && !_pisavaIzOkna)
                _pisavaOznak = pisavaRisbe;
            _pisavaIzOkna = false;

            // Prompted values of zero or less cancel the calculation.
            if (vprasaj)
            {
                int merilo = Celo(ed, "\nMerilo situacije za oznake 1:", _merilo);
                if (merilo <= 0)
                    return null;
                _merilo = merilo;
                double pisava = Decimalno(ed, "\nVisina pisave oznak v situaciji (mm na papirju)", _pisavaOznak, 1.0, 10.0);
                if (pisava <= 0.0)
                    return null;
                _pisavaOznak = pisava;
            }

            string mapa = MapaIzhoda();
            // A document without a name falls back to "risba" for output file names.
            string imeRisbe = Path.GetFileNameWithoutExtension(doc.Name ?? "risba");
            string dxfOznak = Path.Combine(mapa, "kanal_oznake.dxf");
            string preglednica = Path.Combine(Tabela.MapaProjekta(), "kanal_" + imeRisbe + ".xlsx");
            // A new, not yet saved profile from ProfilVeje is added to the profiles already stored
            // in the drawing.
            List<ProfilKanala> profili = ProfiliVRisbi(db);
            if (nov != null)
                profili.Add(nov);

            // The text is a comma-separated list of key-value pairs without enclosing braces,
            // handed to Pozeni.
            var json = new StringBuilder();
            // Each label offset is written from array positions 0 to 4 as x, y, sx, sy and skot.
            string odmiki = string.Join(",", OdmikiOznak(db).Select(o =>
                Niz(o.Key) + ":{\"x\":" + Stev(o.Value[0]) + ",\"y\":" + Stev(o.Value[1])
                + ",\"sx\":" + Stev(o.Value[2]) + ",\"sy\":" + Stev(o.Value[3]) + ",\"skot\":" + Stev(o.Value[4]) + "}"));
            json.Append("\"oznake\":{\"dxf\":").Append(Niz(dxfOznak))
                .Append(",\"merilo\":").Append(Stev(_merilo))
                .Append(",\"pisava_mm\":").Append(Stev(_pisavaOznak))
                .Append(",\"odmiki\":{").Append(odmiki).Append("}")
                .Append(OznakeSituacije.Json(db, "KANAL"))
                .Append("},");
            json.Append("\"xlsx\":").Append(Niz(preglednica));
            json.Append(",\"prikljucki\":").Append(UkaziPrikljuckov.Json(db, Vir))
                .Append(",\"popis\":{\"xlsx\":").Append(Niz(Path.Combine(Tabela.MapaProjekta(), "popis_kanal_" + imeRisbe + ".xlsx")))
                .Append("},\"porocilo\":{\"docx\":").Append(Niz(Path.Combine(Tabela.MapaProjekta(), "porocilo_kanal_" + imeRisbe + ".docx")))
                .Append("},\"ime_risbe\":").Append(Niz(imeRisbe));

            if (profili.Count > 0)
            {
                // Parcels are loaded only when at least one profile asks for PARCELE.
                List<Parcela> parcele = profili.Any(pr => pr.Ima("PARCELE")) ? Analiza.Parcele() : new List<Parcela>();
                json.Append(",\"profili\":[").Append(string.Join(",", profili.Select(pr =>
                {
                    var p = new StringBuilder();
                    p.Append("{\"id\":").Append(Niz(pr.Oznaka))
                     .Append(",\"od\":").Append(Niz(pr.Od))
                     .Append(",\"dxf\":").Append(Niz(Path.Combine(mapa, "kanal_profil_" + pr.Oznaka + ".dxf")))
                     .Append(",\"izhodisce\":").Append(Tocka(pr.X, pr.Y))
                     .Append(",\"merilo_h\":").Append(Stev(pr.Mh))
                     .Append(",\"merilo_v\":").Append(Stev(pr.Mv))
                     .Append(",\"pisava_mm\":").Append(Stev(pr.Pisava))
                     .Append(",\"pisava_naslov_mm\":").Append(Stev(pr.PisavaNaslova))
                     .Append(",\"z_od\":").Append(pr.ZOd.HasValue ? Stev(pr.ZOd.Value) : "null")
                     .Append(",\"pisava_kote_mm\":").Append(pr.PisavaKot.HasValue ? Stev(pr.PisavaKot.Value) : "null")
                     .Append(",\"z_do\":").Append(pr.ZDo.HasValue ? Stev(pr.ZDo.Value) : "null");
                    if (pr.Ima("KRIZANJA"))
                    {
                        // Crossings are taken along the branch path that starts at the profile's
                        // starting JASEK; an empty label falls back to the crossing type.
                        p.Append(",\"krizanja\":[").Append(string.Join(",", KrizanjaVeje(db, PotVeje(elementi, pr.Od)).Select(k =>
                            "{\"s\":" + Stev(k.Stacionaza)
                            + ",\"napis\":" + Niz(string.IsNullOrWhiteSpace(k.Napis) ? k.Vrsta : k.Napis)
                            + ",\"barva\":" + k.Barva.ToString(CultureInfo.InvariantCulture)
                            + ",\"kot\":" + Stev(k.Kot) + "}"))).Append("]");
                    }
                    if (pr.Vrstice != null)
                        p.Append(",\"vrstice\":[").Append(string.Join(",", pr.Vrstice.Select(v => Niz(v)))).Append("]");
                    // The parcele array is always written and stays empty when the profile does
                    // not ask for parcels.
                    p.Append(",\"parcele\":[");
                    if (pr.Ima("PARCELE"))
                    {
                        // The cadastral code prefers the matched parcel's KoId and otherwise uses
                        // the code found along the branch.
                        p.Append(string.Join(",", ParceleVeje(db, PotVeje(elementi, pr.Od), parcele).Select(pc =>
                            "{\"od\":" + Stev(pc.Od) + ",\"do\":" + Stev(pc.Do)
                            + ",\"stevilka\":" + Niz(pc.Stevilka)
                            + ",\"ko\":" + Niz(!string.IsNullOrEmpty(pc.Parcela?.KoId) ? pc.Parcela.KoId : pc.Ko) + "}")));
                    }
                    p.Append("]}");
                    return p.ToString();
                }))).Append(']');

                // Old profile DXF files are deleted before the run, so the File.Exists check after
                // the calculation only finds freshly written output.
                foreach (ProfilKanala pr in profili)
                    Pobrisi(new string[] { Path.Combine(mapa, "kanal_profil_" + pr.Oznaka + ".dxf") });
            }

            // A null result means the calculation failed; nothing is written back.
            Jv rezultat = Pozeni(ed, elementi, json.ToString(), "Racun kanala");
            if (rezultat == null)
                return null;

            // ToDictionary throws if two elements share a handle, compared case-insensitively.
            Dictionary<string, Element> poRocaju = elementi.ToDictionary(e => e.Rocaj, StringComparer.OrdinalIgnoreCase);
            if (rezultat.Dobi("zapisi", out Jv zapisi))
            {
                foreach (Jv zapis in zapisi.Elementi())
                {
                    // Records whose handle is not in the drawing are skipped.
                    if (!poRocaju.TryGetValue(zapis.NizPri("rocaj"), out Element element))
                        continue;
                    // Keys ending in _IZR are removed before the new values are copied, so results
                    // missing from the reply do not linger; null values become empty strings.
                    foreach (string kljuc in element.P.Keys.Where(k => k.EndsWith("_IZR")).ToList())
                        element.P.Remove(kljuc);
                    if (zapis.Dobi("podatki", out Jv podatki))
                    {
                        foreach (KeyValuePair<string, Jv> par in podatki.Pari())
                            element.P[par.Key] = par.Value.Niz() ?? "";
                    }
                }
            }

            // Element XData is written first, then connection results; UrediJaske reads the
            // drawing again so it sees the data just written.
            Zapisi(db, elementi);
            UkaziPrikljuckov.ZapisiRezultate(db, Vir, rezultat);
            UrediSloje(db);
            UrediTlacne(db);
            UrediJaske(db, Preberi(db), Nastavitve().StenaJaska);
            if (DebelinaCevi(db))
                NastaviSirinoCevi(db, true);

            // Only the NAPAKA and OPOZORILO levels are counted; checks at other levels are printed
            // but not counted.
            int napake = 0;
            int opozorila = 0;
            if (rezultat.Dobi("rezultat", out Jv racun) && racun.Dobi("kontrole", out Jv kontrole))
            {
                List<Jv> seznam = kontrole.Elementi().ToList();
                ed.WriteMessage("\nKontrole ({0}):", seznam.Count);
                foreach (Jv kontrola in seznam)
                {
                    string clen = kontrola.NizPri("clen");
                    if (kontrola.NizPri("raven") == "NAPAKA")
                        napake++;
                    if (kontrola.NizPri("raven") == "OPOZORILO")
                        opozorila++;
                    ed.WriteMessage("\n  {0,-10} {1,-10} {2}{3}", kontrola.NizPri("raven"), kontrola.NizPri("ime"),
                                    kontrola.NizPri("besedilo"), clen == "" ? "" : " [" + clen + "]");
                }
            }

            string xlsx = rezultat.NizPri("xlsx");
            if (xlsx != "")
                ed.WriteMessage("\nPreglednica: {0}\n", xlsx);
            if (rezultat.NizPri("popis") != "")
                ed.WriteMessage("Popis del: {0}\n", rezultat.NizPri("popis"));
            if (rezultat.NizPri("porocilo") != "")
                ed.WriteMessage("Tehnicno porocilo: {0}\n", rezultat.NizPri("porocilo"));

            var vstavi = new StringBuilder();
            // Existing label layers are cleared before the new label DXF is queued, so labels do
            // not double up.
            Pobrisi(db, new string[] { "ZR-KAN-F-OZNAKE", "ZR-KAN-M-OZNAKE", "ZR-KAN-F-TLACNI-OZNAKE", "ZR-KAN-M-TLACNI-OZNAKE" });
            if (File.Exists(dxfOznak))
                vstavi.Append("(zr:vstavi \"").Append(dxfOznak.Replace("\\", "/")).Append("\") ");

            int osvezeni = 0;
            if (rezultat.Dobi("profili", out Jv izracunaniProfili))
            {
                foreach (Jv profil in izracunaniProfili.Elementi())
                {
                    string napaka = profil.NizPri("napaka");
                    string dxf = profil.NizPri("dxf");
                    // A profile is refreshed only when the reply reports no error and its DXF
                    // exists; the old profile entities are deleted just before its insert is
                    // queued.
                    if (napaka != "" || !File.Exists(dxf))
                    {
                        ed.WriteMessage("\nProfil {0} ni osvezen: {1}\n", profil.NizPri("id"), napaka);
                    }
                    else
                    {
                        PobrisiProfil(db, profil.NizPri("id"));
                        vstavi.Append("(zr:vstavi \"").Append(dxf.Replace("\\", "/")).Append("\") ");
                        osvezeni++;
                    }
                }
            }
            // All queued inserts are sent to the document in one Lisp call.
            if (vstavi.Length > 0)
                Lisp.Poslji(doc, vstavi.ToString());

            // Summary text returned to the caller; the profile count appears only when at least
            // one profile was refreshed.
            return "Izracunano: " + napake.ToString(CultureInfo.InvariantCulture) + " napak, "
                   + opozorila.ToString(CultureInfo.InvariantCulture) + " opozoril"
                   + (osvezeni > 0 ? ", " + osvezeni.ToString(CultureInfo.InvariantCulture) + " profilov" : "")
                   + (xlsx != "" ? "; preglednica " + Path.GetFileName(xlsx) : "")
                   + ". Oznake in profili se v risbi osvezijo, ko zapres okno.";
        }

        private static bool ProfilVeje(Document doc, List<Element> elementi, Element jasek)
        {
            Editor ed = doc.Editor;
            // The picked point becomes the profile origin.
            PromptPointResult tocka = ed.GetPoint("\nZacetek profila (stacionaza 0 na vrhu tabele): ");
            if (tocka.Status != PromptStatus.OK)
                return false;
            // Both scales are stored in the static fields only after both prompts succeed.
            int meriloH = Celo(ed, "\nVodoravno merilo 1:", _meriloH);
            if (meriloH <= 0)
                return false;
            int meriloV = Celo(ed, "\nNavpicno merilo 1:", _meriloV);
            if (meriloV <= 0)
                return false;
            _meriloH = meriloH;
            _meriloV = meriloV;
            // The picked point is in the current UCS and is converted to world coordinates.
            Tc izhodisce = Wcs(tocka.Value, ed.CurrentUserCoordinateSystem);
            var profil = new ProfilKanala
            {
                Oznaka = "P" + DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture),
                Od = jasek.Rocaj,
                X = izhodisce.X,
                Y = izhodisce.Y,
                Mh = meriloH,
                Mv = meriloV
            };
            // The profile is not saved here; it goes to Izracunaj as the extra profile, and true
            // means the calculation returned a result.
            return Izracunaj(doc, elementi, false, profil) != null;
        }

        [CommandMethod("ZRKANALPROFILUREDI", CommandFlags.Modal)]
        public static void ProfiliUredi()
        {
            // The command stops silently when login fails, when there is no active document, or
            // when Dovoljeno refuses.
            if (!Prijava.Zahtevaj())
                return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed))
                return;
            string sporocilo = UrediProfile(doc);
            if (!string.IsNullOrEmpty(sporocilo))
                ed.WriteMessage("\n" + sporocilo + "\n");
        }

        private static string UrediProfile(Document doc)
        {
            Database db = doc.Database;
            List<ProfilKanala> profili = ProfiliVRisbi(db);
            if (profili.Count == 0)
                return "V risbi ni profila kanala. Naredi ga z ZRKANALPROFIL.";

            List<Element> elementi = Preberi(db);
            foreach (ProfilKanala pr in profili)
            {
                // OdIme is filled for display in the window and stays empty when the profile's
                // starting JASEK is no longer in the drawing.
                Element jasek = elementi.FirstOrDefault(e => e.Vrsta == "JASEK" && string.Equals(e.Rocaj, pr.Od, StringComparison.OrdinalIgnoreCase));
                pr.OdIme = jasek != null ? DolgoIme(jasek) : "";
            }

            var okno = new KanalProfilOkno(profili, null);
            // Cancelling the window returns empty text, so the command prints nothing.
            if (!Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno).GetValueOrDefault())
                return "";

            // The vertex-depth adjustment runs only when the window chose a profile for it; its
            // message is non-null only in that case.
            string temena = null;
            if (okno.TemenaProfil != null)
                temena = TemenaNaGlobino(db, okno.TemenaProfil, okno.TemenaGlobina);

            int odstranjeni = 0;
            // Removed profiles are deleted from the drawing; changed ones are written back, and
            // unchanged ones are left alone.
            foreach (ProfilKanala pr in okno.Profili)
            {
                if (pr.Odstrani)
                {
                    PobrisiProfil(db, pr.Oznaka);
                    odstranjeni++;
                }
                else if (pr.Spremenjen)
                {
                    ZapisiProfil(db, pr);
                }
            }

            // No recalculation runs when nothing remains changed and no depth adjustment ran; only
            // removals are reported.
            if (temena == null && !okno.Profili.Any(p => p.Spremenjen && !p.Odstrani))
            {
                if (odstranjeni <= 0)
                    return "";
                return "Odstranjenih profilov: " + odstranjeni.ToString(CultureInfo.InvariantCulture) + ".";
            }

            // The drawing is read again so the recalculation sees the rewritten profiles and
            // depths.
            string izracun = Izracunaj(doc, Preberi(db), false, null);
            if (temena != null && izracun != null)
                return temena + " " + izracun;
            return izracun;
        }
    }
}
