/*
 * Finds where a picked route curve crosses utility and watercourse lines, or building outlines, in
 * model space, and reports the crossings as an AutoCAD command. Najdi walks model space and keeps
 * the open curves whose layer passes Sodi and is not excluded. It intersects each with the route
 * and fills every hit from the curve's XDATA (Podatki), its stationing and its crossing angle. It
 * then sorts the hits and drops near-duplicates through Zdruzi. Stavbe does the same for building
 * outline layers and returns only the crossings of the first layer in SlojiStavb that has any. The
 * ZRKRIZANJA command runs Najdi inside one read-only transaction, prints counts and warnings,
 * writes a spreadsheet and can insert a table into the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    /// <summary>
    /// Samodejno zaznavanje stičišč projektirane trase z vodi iz GJI in z vodotoki.
    /// </summary>
    public static class Krizanja
    {
        public const string SlojKrizanj = "ZR-PROFIL-KRIZANJA";

        /// <summary>
        /// "GJI" carries no hyphen, so any layer beginning with those three letters qualifies,
        /// while Napis strips only "GJI-".
        /// </summary>
        static readonly string[] Predpone = new[] { "GJI", "VODE-" };
        /// <summary>
        /// Sodi checks these suffixes before the prefixes, so "GJI-VODOVOD-OBJ" is rejected even
        /// though its prefix matches.
        /// </summary>
        static readonly string[] Pripone = new[] { "-OBJ", "-SRAF", "-TEKST", "-IME", "-ST" };

        // polja XDATA
        static readonly string[] PoljaVrste = { "GJI_TEMATIKE_NAZIV_SL" };
        /// <summary>
        /// Order matters because Prvo returns the first key with a usable value: the object type
        /// name wins over watercourse names, then the section name, then the generic IME and NAZIV.
        /// </summary>
        static readonly string[] PoljaObjekta = { "GJI_VRSTE_OBJEKTOV_NAZIV_SL", "IME_VODOTOKA", "IMEVODOTOKA", "IME_ODSEKA", "IME", "NAZIV" };
        /// <summary>
        /// Each of these fields is read through Prvo, so whitespace or "None" counts as absent and
        /// the field falls back to an empty string.
        /// </summary>
        static readonly string[] PoljaDimenzije = { "ZUNANJA_TLORISNA_DIMENZIJA" };
        static readonly string[] PoljaUpravljavca = { "ID_UPRAVLJAVCA" };
        static readonly string[] PoljaNatancnosti = { "NATANCNOSTI_DOLOCITVE_POLOZAJA_NAZIV_SL" };

        /// <summary>Sloji obrisov stavb po vrstnem redu prednosti.</summary>
        public static readonly string[] SlojiStavb = { "KAT-STAVBE-TEREN", "KAT-STAVBE" };

        /// <summary>
        /// Ali sloj sodi med vode: začne se s predpono GJI ali VODE- in nima pripone
        /// za objekte, šrafure ali napise.
        /// </summary>
        public static bool Sodi(string sloj)
        {
            // A null or empty layer name never counts as a utility layer.
            if (string.IsNullOrEmpty(sloj)) return false;
            if (Pripone.Any(p => sloj.EndsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
            return Predpone.Any(p => sloj.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Križanja trase z vsemi vodnimi objekti iz GURS GJI.</summary>
        public static List<Krizanje> Najdi(Transaction tr, Database db, Curve trasa, ObjectId idTrase)
        {
            var rezultat = new List<Krizanje>();
            // Legend names supply the Vrsta fallback and the fallback text of Oznaka. Crossing
            // names from the next line decide exclusion and the primary label.
            var napisi = Katalog.ImenaZaLegendo();
            var imena = Katalog.ImenaKrizanj();
            // Only top-level model space entities are scanned; a block reference is not a Curve,
            // so the contents of blocks are never examined.
            var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in prostor)
            {
                // Skipping the route keeps it from being intersected with itself.
                if (id == idTrase) continue;
                Curve vod = tr.GetObject(id, OpenMode.ForRead) as Curve;
                // Closed curves are outlines rather than lines, so they are skipped here, unlike
                // in Stavbe.
                if (vod == null || vod.Closed) continue;
                if (!Sodi(vod.Layer)) continue;
                // Sloj z izrecno praznim imenom križanja je izključen.
                if (Izkljucen(vod.Layer, imena)) continue;

                Point3dCollection t = new Point3dCollection();
                // OnBothOperands keeps only points lying on both curves, without extending either
                // one.
                try { trasa.IntersectWith(vod, Intersect.OnBothOperands, t, IntPtr.Zero, IntPtr.Zero); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (t.Count == 0) continue;

                // XDATA is read once per utility and shared by all its crossing points.
                var p = Podatki(vod);
                foreach (Point3d pt in t)
                {
                    double s;
                    // Stationing is the distance from the route start to the route point nearest
                    // the intersection. Projecting first means the point passed to GetDistAtPoint
                    // lies on the route even when the intersection is off by tolerance.
                    try { s = trasa.GetDistAtPoint(trasa.GetClosestPointTo(pt, false)); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    // Every intersection point becomes its own entry, so a line crossing the route
                    // twice gives two crossings.
                    rezultat.Add(new Krizanje
                    {
                        Stacionaza = s,
                        Tocka = pt,
                        ImeSloja = vod.Layer,
                        Vrsta = Prvo(p, PoljaVrste, Napis(vod.Layer, napisi)),
                        Objekt = Prvo(p, PoljaObjekta, ""),
                        Dimenzija = Prvo(p, PoljaDimenzije, ""),
                        Upravljavec = Prvo(p, PoljaUpravljavca, ""),
                        Natancnost = Prvo(p, PoljaNatancnosti, ""),
                        Kot = Kot(trasa, vod, pt),
                        Napis = Oznaka(vod.Layer, imena, napisi),
                        Barva = BarvaSloja(tr, db, vod),
                    });
                }
            }
            // The list is sorted before merging because Zdruzi keeps the first entry of each
            // cluster, which here is the one with the lowest stationing.
            rezultat.Sort((a, b) => a.Stacionaza.CompareTo(b.Stacionaza));
            // Example: same-layer crossings at 10.00 and 10.03 leave only 10.00, while 10.00 and
            // 10.06 both stay. Crossings on different layers at the same stationing are both kept.
            return Zdruzi(rezultat, 0.05);
        }

        /// <summary>
        /// Prva neprazna vrednost izmed ključev, sicer privzeto. "None" velja za prazen zapis.
        /// </summary>
        static string Prvo(Dictionary<string, string> podatki, IEnumerable<string> kljuci, string privzeto)
        {
            // Keys are tried in the order given, and the lookup ignores case because Podatki
            // builds the dictionary that way.
            foreach (string k in kljuci)
                if (podatki.TryGetValue(k, out string v) && !string.IsNullOrWhiteSpace(v) && v != "None") return v;
            // A null default becomes an empty string, so callers never receive null.
            return privzeto ?? "";
        }

        /// <summary>Ali je sloj v slovarju napisov izrecno prazen (izključen).</summary>
        public static bool Izkljucen(string sloj, Dictionary<string, string> napisi) =>
            napisi != null
            && napisi.TryGetValue(sloj ?? "", out string v)
            && string.IsNullOrWhiteSpace(v);

        /// <summary>Barva voda: izrecna na objektu, sicer sloja, sicer bela.</summary>
        public static short BarvaSloja(Transaction tr, Database db, Entity ent)
        {
            // Any AutoCAD exception while reading colours results in white (7).
            try
            {
                // A colour set ByLayer or ByBlock, or a true colour, fails Aci, so the layer's
                // colour is tried next.
                if (Aci(ent.Color, out short aci)) return aci;
                var plasti = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // If the layer is not in the layer table, the result is white.
                if (!plasti.Has(ent.Layer)) return 7;
                var sl = (LayerTableRecord)tr.GetObject(plasti[ent.Layer], OpenMode.ForRead);
                // A layer with a true colour also gives white.
                return Aci(sl.Color, out short aciSloja) ? aciSloja : (short)7;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return 7; }
        }

        static bool Aci(Autodesk.AutoCAD.Colors.Color barva, out short aci)
        {
            // The out value is preset to 7, so a caller that ignores the result still gets white.
            aci = 7;
            if (barva == null || !barva.IsByAci) return false;
            short v = barva.ColorIndex;
            // Only indices 1 to 255 are accepted; 0 and 256 are the ByBlock and ByLayer indices in
            // ACI.
            if (v <= 0 || v >= 256) return false;
            aci = v;
            return true;
        }

        public static string Napis(string sloj, Dictionary<string, string> imena)
        {
            // A catalog name is used only when it is non-empty.
            if (imena != null && imena.TryGetValue(sloj, out var ime) && ime.Length > 0) return ime;
            var s = sloj ?? "";
            // Only the first matching prefix is removed, and a bare "GJI" without a hyphen stays
            // in the text.
            foreach (string pre in new[] { "GJI-", "VODE-" })
                if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { s = s.Substring(pre.Length); break; }
            // Example: "VODE-STOJECE-VODE" becomes "stojece vode".
            return s.Replace('-', ' ').ToLowerInvariant();
        }

        /// <summary>Izpusti križanja istega sloja, ki so od že sprejetih oddaljena največ za doseg.</summary>
        public static List<Krizanje> Zdruzi(IList<Krizanje> najdena, double doseg = 0.05)
        {
            // Input order is kept, and each candidate is compared only with entries already kept.
            // So same-layer stationings 10.00, 10.04 and 10.08 keep 10.00 and 10.08: 10.04 is
            // dropped, and 10.08 is 0.08 from 10.00.
            var skupaj = new List<Krizanje>();
            foreach (Krizanje k in najdena)
                if (!skupaj.Any(o => Math.Abs(o.Stacionaza - k.Stacionaza) <= doseg
                                     && string.Equals(o.ImeSloja, k.ImeSloja, StringComparison.OrdinalIgnoreCase)))
                    skupaj.Add(k);
            return skupaj;
        }

        /// <summary>Kot, ki ga trasa in križani vod oklepata, v stopinjah med 0 in 90.</summary>
        public static double Kot(Curve trasa, Curve vod, Point3d t)
        {
            // Any AutoCAD exception gives 0, the same value as a degenerate tangent.
            try
            {
                // Both tangents are taken at the points nearest the intersection, so tolerance
                // offsets do not matter.
                Vector3d a = trasa.GetFirstDerivative(trasa.GetClosestPointTo(t, false));
                Vector3d b = vod.GetFirstDerivative(vod.GetClosestPointTo(t, false));
                // A zero result means "unknown" to the command, which then prints no angle and
                // gives no warning.
                if (a.Length < 1e-9 || b.Length < 1e-9) return 0;
                // GetAngleTo returns 0 to 180 degrees. Folding maps 120 to 60, so the direction in
                // which either curve was drawn makes no difference.
                double kot = a.GetAngleTo(b) * 180 / Math.PI;
                return kot > 90 ? 180 - kot : kot;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; }
        }

        // ── XDATA ──────────────────────────────────────────────────────────────

        public static Dictionary<string, string> Podatki(Entity ent)
        {
            // Keys ignore case, so "ime" and "IME" are the same field.
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ResultBuffer rb = null;
            // Only XDATA registered under "GALTALIO" is read; entities without it give an empty
            // dictionary.
            try { rb = ent.GetXDataForApplication("GALTALIO"); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            if (rb == null) return p;
            using (rb)
                foreach (var tv in rb)
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                    {
                        string v = tv.Value as string ?? "";
                        // Entries have the form key=value and are split at the first '=', so the
                        // value may itself contain '='.
                        int i = v.IndexOf('=');
                        // A non-empty key is required and strings without '=' are ignored. The
                        // first occurrence of a key wins. Only the value is trimmed, so "IME=
                        // Sava " gives "Sava".
                        if (i > 0 && !p.ContainsKey(v.Substring(0, i)))
                            p[v.Substring(0, i)] = v.Substring(i + 1).Trim();
                    }
            return p;
        }

        /// <returns>Nov seznam obeh, urejen po stacionaži; izvorna seznama nista spremenjena.</returns>
        public static List<Krizanje> Dodaj(List<Krizanje> prvi, IList<Krizanje> drugi)
        {
            // A null first list is treated as empty. List.Sort is not stable, so entries with
            // equal stationing may change order.
            var skupaj = new List<Krizanje>(prvi ?? new List<Krizanje>());
            if (drugi != null)
                skupaj.AddRange(drugi);
            skupaj.Sort((a, b) => a.Stacionaza.CompareTo(b.Stacionaza));
            return skupaj;
        }

        public static string Oznaka(string sloj, Dictionary<string, string> napisi,
                                    Dictionary<string, string> imena)
        {
            // Example: a catalog name "vodovod" gives "Križanje vodovod". Without a name, the
            // layer-derived text follows a colon instead, as in "Križanje: stojece vode".
            if (napisi != null && napisi.TryGetValue(sloj ?? "", out string n) && !string.IsNullOrWhiteSpace(n))
                return "Križanje " + n;
            return "Križanje: " + Napis(sloj, imena);
        }

        public static List<Krizanje> Stavbe(Transaction tr, Database db, Curve trasa, ObjectId idTrase)
        {
            // Results are grouped per building layer so that one layer can be chosen by priority
            // at the end.
            var sloji = new Dictionary<string, List<Krizanje>>(StringComparer.OrdinalIgnoreCase);
            var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in prostor)
            {
                if (id == idTrase) continue;
                // Closed curves are accepted here, because building outlines are usually closed.
                Curve stavba = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (stavba == null) continue;
                // sloj takes the spelling from SlojiStavb, so grouping works whatever the case of
                // the entity's layer name.
                string sloj = SlojiStavb.FirstOrDefault(s => string.Equals(s, stavba.Layer, StringComparison.OrdinalIgnoreCase));
                if (sloj == null) continue;

                Point3dCollection t = new Point3dCollection();
                try { trasa.IntersectWith(stavba, Intersect.OnBothOperands, t, IntPtr.Zero, IntPtr.Zero); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (t.Count == 0) continue;

                // The building number comes from the ST_STAVBE XDATA field.
                var objekt = Prvo(Podatki(stavba), new[] { "ST_STAVBE" }, "");
                var barva = BarvaSloja(tr, db, stavba);
                var krizanjaStavbe = new List<Krizanje>();
                foreach (Point3d pt in t)
                {
                    double s;
                    try { s = trasa.GetDistAtPoint(trasa.GetClosestPointTo(pt, false)); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    krizanjaStavbe.Add(new Krizanje
                    {
                        Stacionaza = s,
                        Tocka = pt,
                        ImeSloja = stavba.Layer,
                        Objekt = objekt,
                        Barva = barva,
                    });
                }
                // After sorting, index 0 is the crossing nearest the route start.
                krizanjaStavbe.Sort((a, b) => a.Stacionaza.CompareTo(b.Stacionaza));
                if (krizanjaStavbe.Count > 0)
                {
                    // Only that first crossing gets Vrsta and Napis, so an outline the route
                    // enters and leaves is labelled once.
                    krizanjaStavbe[0].Vrsta = "Stavba";
                    krizanjaStavbe[0].Napis = objekt == "" ? "Stavba" : "Stavba " + objekt;
                }
                if (!sloji.TryGetValue(sloj, out var v)) sloji[sloj] = v = new List<Krizanje>();
                v.AddRange(krizanjaStavbe);
            }

            // Priority is strict: if any crossings exist on KAT-STAVBE-TEREN, those on KAT-STAVBE
            // are dropped entirely. No Zdruzi merge is applied here.
            foreach (string sloj in SlojiStavb)
            {
                if (sloji.TryGetValue(sloj, out var stavbe) && stavbe.Count > 0)
                {
                    // The sort is repeated because several outlines were appended in model space
                    // order.
                    stavbe.Sort((a, b) => a.Stacionaza.CompareTo(b.Stacionaza));
                    return stavbe;
                }
            }
            return new List<Krizanje>();
        }
    }

    // ── Ukaz ──────────────────────────────────────────────────────────────────

    public static class UkaziKrizanj
    {
        /// <summary>Pregled zaznanih križanj trase: stacionaža, tip, upravljavec.</summary>
        [CommandMethod("ZRKRIZANJA")]
        public static void Izpisi()
        {
            if (!Prijava.Zahtevaj()) return;
            Document dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null) return;
            Editor ed = dok.Editor;

            var izbira = new PromptEntityOptions("\nIzberi traso (polilinija, crta ali lok): ");
            izbira.SetRejectMessage("\nIzbrati je treba polilinijo, crto, lok ali krivuljo.");
            // Passing false allows every class derived from Curve, not just Curve itself.
            izbira.AddAllowedClass(typeof(Curve), false);
            PromptEntityResult rez = ed.GetEntity(izbira);
            if (rez.Status != PromptStatus.OK) { ed.WriteMessage("\nPreklicano.\n"); return; }

            List<Krizanje> krizanja;
            double dolzina;
            List<Krizanje> preblizu;
            List<string> glava;
            List<IList<string>> podatki;
            List<double> sirine, sirineTabele;
            HashSet<int> stevilcni;
            string izhod;
            // Everything is read inside one open-close transaction. Krizanje carries only values,
            // so the results stay usable after it closes.
            using (OpenCloseTransaction tr = dok.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Curve trasa = tr.GetObject(rez.ObjectId, OpenMode.ForRead) as Curve;
                if (trasa == null) { ed.WriteMessage("\nTo ni krivulja.\n"); return; }
                // The route length is the distance at its end parameter.
                dolzina = trasa.GetDistanceAtParameter(trasa.EndParam);
                krizanja = Krizanja.Najdi(tr, dok.Database, trasa, rez.ObjectId);
                tr.Commit();
            }

            if (krizanja.Count == 0)
            {
                ed.WriteMessage("\nTrasa ne krizza nobenega uvozenega voda. Ce bi jih morala, uvozi GJI na sirsem obmocju.\n");
                return;
            }

            ed.WriteMessage("\nNa trasi ({0} m) je {1} krizanj.\n",
                            Tabela.Stevilka(dolzina), krizanja.Count);

            // Groups are ordered alphabetically by Vrsta, which is never null because both Prvo
            // and Napis return strings.
            foreach (IGrouping<string, Krizanje> skupina in krizanja.GroupBy(k => k.Vrsta).OrderBy(g => g.Key))
                ed.WriteMessage("  {0}: {1}\n", skupina.Key, skupina.Count());

            // Angles of exactly 0 are left out, because Kot returns 0 when it cannot compute the
            // angle. Example: 30 degrees is flagged, 45 is not.
            preblizu = krizanja.Where(k => k.Kot > 0 && k.Kot < 45).ToList();
            if (preblizu.Count > 0)
                ed.WriteMessage("Pozor: {0} krizanj je pod kotom, manjsim od 45 stopinj.\n", preblizu.Count);

            glava = new List<string> { "Zap. st.", "Stacionaza (m)", "Vrsta voda", "Vrsta objekta", "Dimenzija",
                                       "Upravljavec", "Kot (stopinj)", "Natancnost polozaja" };
            podatki = new List<IList<string>>();
            for (int i = 0; i < krizanja.Count; i++)
            {
                Krizanje k = krizanja[i];
                podatki.Add(new List<string>
                {
                    (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Tabela.Stevilka(k.Stacionaza), k.Vrsta, k.Objekt, k.Dimenzija, k.Upravljavec,
                    k.Kot > 0 ? Tabela.Stevilka(k.Kot, 0) : "", k.Natancnost,
                });
            }

            // These are spreadsheet column widths, one per header column; sirineTabele holds the widths
            // for the drawing table, in the same order.
            sirine = new List<double> { 9d, 15d, 18d, 26d, 12d, 14d, 13d, 30d };
            sirineTabele = new List<double> { 14d, 22d, 26d, 34d, 18d, 22d, 18d, 40d };

            // These indices refer to the header order (row number, stationing, angle) and must
            // follow it if columns move.
            stevilcni = new HashSet<int> { 0, 1, 6 };

            // The spreadsheet is written before the table prompt, and its path is printed even if
            // the table is skipped.
            izhod = Preglednica("krizanja", "Krizanja trase z GJI in vodotoki", glava, podatki, sirine, stevilcni, ed);
            Vstavi(ed, "KRIŽANJA TRASE Z GJI IN VODOTOKI", glava, podatki, sirineTabele);
            if (izhod != null) ed.WriteMessage("Preglednica: {0}\n", izhod);
        }

        // ── Urejanje tabel ──

        static string Preglednica(string predpona, string naslov, IList<string> glava,
                                  IList<IList<string>> podatki, IList<double> sirine,
                                  ISet<int> stevilcni, Editor ed)
        {
            try
            {
                var vrstice = new List<IList<Celica>> { glava.Select(g => Celica.Tekst(g, true)).ToList() };
                foreach (IList<string> vrsta in podatki)
                {
                    var celice = new List<Celica>();
                    for (int c = 0; c < vrsta.Count; c++)
                    {
                        string v = vrsta[c] ?? "";
                        // Commas become dots before the invariant parse, so "12,5" reads as 12.5.
                        // Empty or unparsable cells stay as text.
                        if (stevilcni.Contains(c) && v.Length > 0 &&
                            double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out double d))
                            celice.Add(Celica.Stev(d));
                        else
                            celice.Add(Celica.Tekst(v));
                    }
                    vrstice.Add(celice);
                }
                string pot = Tabela.PotIzhoda(predpona);
                Xlsx.Zapisi(pot, naslov, sirine, vrstice);
                return pot;
            }
            catch (System.Exception ex)
            {
                // Any failure is reported, and the null result tells the caller to print no path.
                ed.WriteMessage("\nPreglednice ni bilo mogoce zapisati: {0}\n", ex.Message);
                return null;
            }
        }

        static void Vstavi(Editor ed, string naslov, IList<string> glava, IList<IList<string>> podatki, IList<double> sirine)
        {
            // Pressing ESC returns a status other than OK.
            PromptPointResult rt = ed.GetPoint("\nTocka za vstavitev tabele (ESC = brez tabele): ");
            if (rt.Status != PromptStatus.OK) { ed.WriteMessage("Tabela v risbo ni vstavljena.\n"); return; }
            // A failure while inserting is reported and not passed on, so the command still
            // finishes.
            try { Tabela.Vstavi(naslov, glava, podatki, rt.Value, sirine); }
            catch (System.Exception ex) { ed.WriteMessage("\nTabele ni bilo mogoce vstaviti: {0}\n", ex.Message); }
        }
    }
}
