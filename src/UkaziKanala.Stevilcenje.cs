/*
 * Edits and reads the drawing-side data of a drainage network held as tagged polylines (ODSEK) and
 * block references (JASEK). The code can split multi-vertex segments into two-point pieces with a
 * bend block at each inner vertex, renumber manholes per KANAL group, and trace a path from one
 * manhole along segments. That path can be turned into a temporary polyline to query parcels or
 * crossings. Other helpers read label settings from a block in model space, build PostavkaKanala
 * items with connections and names, and run the external calculation through JSON files, returning
 * its parsed result or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio {

    public static partial class UkaziKanala {

        /// <summary>
        /// Each ODSEK with more than two vertices is split so that every piece has two points, and
        /// the handles of the created bend blocks are returned. For example, 4 vertices keep 0-1 on
        /// the original polyline, add pieces 1-2 and 2-3, and put blocks at vertices 1 and 2. An
        /// AutoCAD exception skips the rest of that element, and the transaction is still committed
        /// for the others.
        /// </summary>
        private static System.Collections.Generic.List<string> TockeVLomih(Database db) {
            var noviJaski = new System.Collections.Generic.List<string>();
            var odseki = Preberi(db).Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count > 2).ToList();
            if (odseki.Count == 0) return noviJaski;
            // Writes to model space and XData happen under a lock on the active document.
            using (Application.DocumentManager.MdiActiveDocument.LockDocument()) {
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var tabelaSlojev = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // Runs once before any XData is set in this transaction.
                    Registriraj(tr, db);
                    foreach (var el in odseki)
                        try {
                            var pl = (Polyline)tr.GetObject(el.Id, OpenMode.ForWrite);
                            var tocke = el.Tocke.Select(Vtc).ToList();
                            var podatki = BrezRezultatov(el.P);
                            // The end invert KD_KON is taken out of the original's data because
                            // that polyline now ends at the first bend; it is moved to the last
                            // new piece instead.
                            var kota = Vrednost(el, "KD_KON");
                            podatki.Remove("KD_KON");
                            // Any SISTEM other than "M" is treated as "F", and this value picks
                            // the block layer.
                            var sistem = Vrednost(el, "SISTEM") == "M" ? "M" : "F";
                            NastaviTocke(pl, new List<Tc> { tocke[0], tocke[1] });
                            pl.XData = XData(podatki);
                            var zaVmes = new Dictionary<string, string>(podatki, StringComparer.OrdinalIgnoreCase);
                            // New pieces do not carry the KljuciDotoka keys; only the original
                            // polyline keeps them.
                            foreach (var kljuc in KljuciDotoka) zaVmes.Remove(kljuc);
                            for (int i = 1; i < tocke.Count - 1; i++) {
                                var vmes = new Polyline();
                                vmes.AddVertexAt(0, new Point2d(tocke[i].X, tocke[i].Y), 0, 0, 0);
                                vmes.AddVertexAt(1, new Point2d(tocke[i + 1].X, tocke[i + 1].Y), 0, 0, 0);
                                vmes.Layer = pl.Layer;
                                vmes.Color = pl.Color;
                                prostor.AppendEntity(vmes);
                                tr.AddNewlyCreatedDBObject(vmes, true);
                                var mojiPodatki = new Dictionary<string, string>(zaVmes, StringComparer.OrdinalIgnoreCase);
                                // i equals Count - 2 only for the piece that ends at the last
                                // vertex, and an empty KD_KON is not copied.
                                if (i == tocke.Count - 2 && kota != "") mojiPodatki["KD_KON"] = kota;
                                vmes.XData = XData(mojiPodatki);
                                var jasek = new BlockReference(new Point3d(tocke[i].X, tocke[i].Y, 0), BlokLomaZa(tr, db));
                                var slojJaska = "ZR-KAN-" + sistem + "-JASKI";
                                // If the layer does not exist, the block's layer is not set here.
                                if (tabelaSlojev.Has(slojJaska)) jasek.Layer = slojJaska;
                                // The handle is read after AppendEntity, once the block belongs to
                                // the database.
                                noviJaski.Add(prostor.AppendEntity(jasek).Handle.ToString());
                                tr.AddNewlyCreatedDBObject(jasek, true);
                                // NI_JASEK "1" marks the block as a bend, and the empty IME lets
                                // numbering decide whether it gets a name.
                                jasek.XData = XData(new Dictionary<string, string> {
                                    {"VRSTA", "JASEK"}, {"IME", ""}, {"KANAL", Vrednost(el, "KANAL")}, {"SISTEM", sistem}, {"NI_JASEK", "1"}});
                            }
                        } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    tr.Commit();
                }
            }
            return noviJaski;
        }

        /// <summary>
        /// Renames manholes in each KANAL group from the top down and writes back only changed
        /// elements, returning how many were renamed. Handles in zaGorvodnim force numbering of
        /// unnamed bends.
        /// </summary>
        private static int Prestevilci(Database db, System.Collections.Generic.ICollection<string> zaGorvodnim = null) {
            var elementi = Preberi(db);
            var jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
            var odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
            var gorvodni = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            // A segment links two manholes only if both ends lie on distinct manholes. The first
            // upstream found for a lower manhole is kept.
            foreach (var el in odseki) {
                var zgornji = JasekVTocki(el.Tocke[0], jaski);
                var spodnji = JasekVTocki(el.Tocke[el.Tocke.Count - 1], jaski);
                if (zgornji != null && spodnji != null && !ReferenceEquals(zgornji, spodnji) && !gorvodni.ContainsKey(spodnji.Rocaj))
                    gorvodni[spodnji.Rocaj] = zgornji;
            }
            // A null hint list acts as an empty set.
            var namig = new HashSet<string>(zaGorvodnim ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var spremenjeni = new System.Collections.Generic.List<Element>();
            // Groups ignore case, so "k1" and "K1" share one counter.
            foreach (var skupina in jaski.GroupBy(j => Vrednost(j, "KANAL").ToUpperInvariant())) {
                // The prefix is the most frequent leading non-digit part of names that start with
                // a non-digit and end with a digit, with "L" and bends excluded. For example, K1,
                // K2, K3 and M4 give "K". On a tie the one met first wins. If there is no
                // candidate, the default for the first element's SISTEM is used.
                var predpona = skupina
                    .Where(j => !BrezPredpone(j))
                    .Select(j => Vrednost(j, "IME"))
                    .Where(i => i.Length > 0 && char.IsDigit(i[i.Length - 1]) && !char.IsDigit(i[0]))
                    .Select(i => new string(i.TakeWhile(c => !char.IsDigit(c)).ToArray()))
                    .Where(x => x != "L")
                    .GroupBy(x => x)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault()
                    ?? KanalJedro.Predpona(Vrednost(skupina.First(), "SISTEM"));
                // Bends and manholes share one counter, so a bend between K1 and K3 takes 2.
                int stevec = 0;
                // Highest invert comes first, elements with no invert come last, and equal inverts
                // are ordered by handle.
                foreach (var j in skupina.Where(x => PotrebujeStevilko(x, gorvodni, namig))
                         .OrderBy(KotaJaska)
                         .ThenBy(x => x.Rocaj, StringComparer.Ordinal)) {
                    var stevilka = (++stevec).ToString(CultureInfo.InvariantCulture);
                    var novo = BrezPredpone(j) ? stevilka : predpona + stevilka;
                    // Unchanged names are neither rewritten nor counted.
                    if (Vrednost(j, "IME") == novo) continue;
                    j.P["IME"] = novo;
                    spremenjeni.Add(j);
                }
            }
            if (spremenjeni.Count > 0) Zapisi(db, spremenjeni.Distinct().ToList());
            return spremenjeni.Count;
        }

        /// <summary>Jasek, ki stoji v tocki (znotraj dopusta povezave), ali null.</summary>
        private static Element JasekVTocki(Point2d t, System.Collections.Generic.List<Element> jaski) => jaski.FirstOrDefault(j => NaJasku(t, j));

        /// <summary>A bend without a manhole (NI_JASEK) is numbered without the prefix, so its long
        /// name reads K1.3.</summary>
        private static bool BrezPredpone(Element j) => JeLom(j);

        /// <summary>
        /// Every manhole gets a number. A bend (NI_JASEK) keeps one once it has a name (an old "L"
        /// name included) or is labelled (KOTIRAJ), and gets one when handed over in namig (a bend
        /// just made on an axis); an unnamed bend is skipped. The upstream map is not needed for
        /// this choice.
        /// </summary>
        private static bool PotrebujeStevilko(Element j, Dictionary<string, Element> gorvodni, HashSet<string> namig) =>
            !JeLom(j) || Vrednost(j, "IME") != "" || Vrednost(j, "KOTIRAJ") == "1" || namig.Contains(j.Rocaj);

        /// <summary>
        /// Kljuc razvrscanja po koti jaska: vpisana ali izracunana kota dna, negirana, da pride
        /// najvisji (gorvodni) jasek prvi; jasek brez kote pride na konec.
        /// </summary>
        private static double KotaJaska(Element j) =>
            -(Stevilo(Vrednost(j, "KD")) ?? Stevilo(Vrednost(j, "KD_IZR")) ?? double.NegativeInfinity);

        /// <summary>
        /// Walks downstream from the manhole with handle odRocaj. At each step the first segment
        /// that starts within DopustPovezave of the current point is taken, its vertices are
        /// appended, and the walk jumps to the manhole nearest the segment's end. Where branches
        /// meet, the first segment in list order is followed. The pass limit of segment count plus
        /// one stops endless cycles. An unknown handle gives an empty path.
        /// </summary>
        private static System.Collections.Generic.List<Tc> PotVeje(System.Collections.Generic.List<Element> elementi, string odRocaj) {
            var jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
            var polozaji = jaski.Select(j => new Tc(j.X, j.Y)).ToList();
            var odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
            var rezultat = new System.Collections.Generic.List<Tc>();
            var zacetek = jaski.FirstOrDefault(j => string.Equals(j.Rocaj, odRocaj, System.StringComparison.OrdinalIgnoreCase));
            if (zacetek == null) return rezultat;
            var cur = new Tc(zacetek.X, zacetek.Y);
            for (int pass = 0; pass <= odseki.Count; pass++) {
                var start = odseki.FirstOrDefault(x => Vtc(x.Tocke[0]).Do(cur) <= KanalJedro.DopustPovezave);
                if (start == null) break;
                foreach (var p in start.Tocke.Select(Vtc)) {
                    // A vertex within 1e-6 of the last one is skipped, so the shared point between
                    // consecutive segments appears once.
                    if (rezultat.Count == 0 || rezultat[rezultat.Count - 1].Do(p) > 1e-6) rezultat.Add(p);
                }
                int k = KanalJedro.NajblizjiJasek(polozaji, Vtc(start.Tocke[start.Tocke.Count - 1]), KanalJedro.DopustPovezave);
                // A negative index means no manhole is near the segment end, and the path stops
                // there.
                if (k < 0) break;
                cur = polozaji[k];
            }
            return rezultat;
        }

        /// <summary>
        /// Builds a temporary polyline from the path that is never added to the database and is
        /// disposed after the parcel query. With fewer than two points or no parcels, an empty list
        /// is returned.
        /// </summary>
        internal static System.Collections.Generic.List<OdsekParcele> ParceleVeje(Database db, System.Collections.Generic.List<Tc> pot, System.Collections.Generic.List<Parcela> parcele) {
            if (pot.Count < 2 || parcele.Count == 0) return new System.Collections.Generic.List<OdsekParcele>();
            using (var tr = db.TransactionManager.StartTransaction()) {
                using (var os = new Polyline()) {
                    for (int i = 0; i < pot.Count; i++) os.AddVertexAt(i, new Point2d(pot[i].X, pot[i].Y), 0, 0, 0);
                    var r = Galtalio.Profil.Odseki(tr, os, parcele);
                    tr.Commit();
                    return r;
                }
            }
        }

        /// <summary>
        /// Queries crossings along the path using a temporary polyline that is never added to the
        /// drawing. The null id passed to Krizanja.Najdi is not an entity of the drawing.
        /// </summary>
        internal static System.Collections.Generic.List<Krizanje> KrizanjaVeje(Database db, System.Collections.Generic.List<Tc> pot) {
            if (pot.Count < 2) return new System.Collections.Generic.List<Krizanje>();
            using (var tr = db.TransactionManager.StartTransaction()) {
                using (var os = new Polyline()) {
                    for (int i = 0; i < pot.Count; i++) os.AddVertexAt(i, new Point2d(pot[i].X, pot[i].Y), 0, 0, 0);
                    var r = Krizanja.Najdi(tr, db, os, ObjectId.Null);
                    tr.Commit();
                    return r;
                }
            }
        }

        /// <summary>
        /// Returns scale and text height from the first block with this program's VIR and VRSTA
        /// OZNAKA where either value is positive. Missing or unparsable values count as 0, and the
        /// scale is rounded, so "500.4" gives 500. If no such block exists, (0, 0) is returned.
        /// </summary>
        private static (int Merilo, double Pisava) NastavitveOznak(Database db) {
            using (var tr = db.TransactionManager.StartTransaction()) {
                foreach (var id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)) {
                    var bi = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (bi == null) continue;
                    var d = Podatki.Slovar(bi);
                    if (d.TryGetValue("VIR", out var vir) && vir == Vir
                        && d.TryGetValue("VRSTA", out var vrsta) && vrsta == "OZNAKA") {
                        double merilo = Stevilo(d.TryGetValue("MERILO", out var m) ? m : "") ?? 0;
                        double pisava = Stevilo(d.TryGetValue("PISAVA", out var p) ? p : "") ?? 0;
                        if (merilo > 0 || pisava > 0) {
                            tr.Commit();
                            return ((int)System.Math.Round(merilo), pisava);
                        }
                    }
                }
                tr.Commit();
            }
            return (0, 0);
        }

        private static string DolgoIme(Element e) => KanalJedro.DolgoIme(Vrednost(e, "KANAL"), Vrednost(e, "IME"));

        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> KanalIme(System.Collections.Generic.List<Element> elementi) =>
            elementi.Where(e => e.Vrsta == "JASEK")
                .Select(e => new System.Collections.Generic.KeyValuePair<string, string>(Vrednost(e, "KANAL"), Vrednost(e, "IME")))
                .ToList();

        /// <summary>
        /// Prints the missing-module message and returns false when the "kanal" module is not
        /// licensed.
        /// </summary>
        private static bool Dovoljeno(Editor ed) {
            if (Licenca.ImaModul("kanal")) return true;
            ed.WriteMessage("\n" + Licenca.BrezModula("kanal") + "\n"); return false;
        }

        private static string PotNastavitev() => Path.Combine(Katalog.Koren(), "kanal_nastavitve.json");
        private static string PotKataloga() => Path.Combine(Katalog.Koren(), "kaprostor", "kanal", "cevi.json");

        /// <summary>
        /// Copies each element's data into a new dictionary, so later naming does not change the
        /// element's own data. Lomov counts inner vertices, so 4 vertices give 2. Only JASEK items
        /// are passed to connection building, with positions and segment points keyed by handle
        /// ignoring case; Poimenuj then works on all items.
        /// </summary>
        private static System.Collections.Generic.List<PostavkaKanala> Postavke(System.Collections.Generic.List<Element> elementi) {
            var postavke = elementi.Select(e => new PostavkaKanala {
                Rocaj = e.Rocaj, Vrsta = e.Vrsta, P = new Dictionary<string, string>(e.P, StringComparer.OrdinalIgnoreCase),
                Dolzina = e.Vrsta == "ODSEK" ? KanalJedro.Dolzina(e.Tocke.Select(Vtc).ToList()) : 0,
                Lomov = e.Vrsta == "ODSEK" ? System.Math.Max(0, e.Tocke.Count - 2) : 0
            }).ToList();
            var jaski = elementi.Where(e => e.Vrsta == "JASEK").ToDictionary(e => e.Rocaj, e => new Tc(e.X, e.Y), StringComparer.OrdinalIgnoreCase);
            var odseki = elementi.Where(e => e.Vrsta == "ODSEK").ToDictionary(e => e.Rocaj, e => e.Tocke.Select(Vtc).ToList(), StringComparer.OrdinalIgnoreCase);
            var povz = KanalJedro.Povezave(postavke.Where(p => p.JeJasek).ToList(), jaski, odseki);
            KanalJedro.Poimenuj(postavke, povz);
            return postavke;
        }

        /// <summary>
        /// Deletes the old output first so that output left from an earlier run cannot be read as
        /// the new result. Then the input is written as UTF-8 without a BOM and the external run is
        /// started. A return code of 3, a missing or unparsable output file, or a non-empty
        /// "napaka" field each print a message and return null.
        /// </summary>
        private static Jv Pozeni(Editor ed, System.Collections.Generic.List<Element> elementi, string dodatno, string naslov) {
            var mapa = MapaIzhoda(); var vhod = Path.Combine(mapa, "kanal_vhod.json"); var izhod = Path.Combine(mapa, "kanal_izhod.json");
            Pobrisi(izhod);
            File.WriteAllText(vhod, Model(elementi, dodatno), new System.Text.UTF8Encoding(false));
            if (Zagon.Tece($"--kanal \"{vhod}\" \"{izhod}\" --cakaj-prenos 15", naslov) == 3) { ed.WriteMessage("\nPrekinjeno.\n"); return null; }
            if (!File.Exists(izhod)) { ed.WriteMessage("\nRacun ni uspel; poglej dnevnik\\uvoz.txt.\n"); return null; }
            Jv rezultat; try { rezultat = Json.Razclen(File.ReadAllText(izhod, System.Text.Encoding.UTF8)); }
            catch (JsonNapaka e) { ed.WriteMessage("\nIzhoda racuna ni mogoce prebrati: " + e.Message + "\n"); return null; }
            var napaka = rezultat.NizPri("napaka"); if (napaka != "") { ed.WriteMessage("\n" + napaka + "\n"); return null; }
            return rezultat;
        }
    }
}
