/*
 * Runs the curve number (CN) workflow on closed lightweight polylines, which come from the
 * preselection or from a prompt. It reads each polyline's vertices, together with the texts inside
 * their shared bounding box, and writes them to a JSON exchange file. After the settings dialog it
 * hands that file to `Zagon.Tece`, shows the result in `HidroRezultatiOkno`, and then sends a
 * second JSON request that names the products to write. Output files are deleted before each run,
 * so only a fresh result is ever read. Finally it erases earlier CN objects of the recomputed
 * catchments, found by XData, and inserts the new DXF through Lisp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    public static class UkaziHidra
    {
        /// <summary>
        /// XData application name read by `Xdata`. Entities without data under this name count as
        /// not belonging to the CN workflow.
        /// </summary>
        const string Aplikacija = "GALTALIO";

        /// <summary>
        /// One accepted polyline: its handle, its area as AutoCAD reports it, and each vertex as
        /// [x, y, bulge].
        /// </summary>
        sealed class Lik
        {
            public string Rocaj = "";
            public double Povrsina;
            public List<double[]> Oglisca = new List<double[]>();
        }

        /// <summary>
        /// A non-blank text or mtext, trimmed, with its insertion point.
        /// </summary>
        sealed class Napis
        {
            public string Besedilo = "";
            public double X;
            public double Y;
        }

        /// <summary>
        /// Only entities on these layers are considered for erasure in `PobrisiStare`. Layer names
        /// are matched case-insensitively.
        /// </summary>
        static readonly string[] Sloji = new[] { "GALTALIO_HIDRO_CN_RABA", "GALTALIO_HIDRO_CN_HSG", "GALTALIO_HIDRO_CN_TABELA" };

        [CommandMethod("GALTALIO_HIDRO_CN", CommandFlags.Modal)]
        public static void Cn()
        {
            if (!Prijava.Zahtevaj()) return;

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (!Licenca.ImaModul("hidro"))
            {
                ed.WriteMessage("\n" + Licenca.BrezModula("hidro") + "\n");
                return;
            }

            // An empty or cancelled selection ends the command without a message.
            var ids = Izberi(ed);
            if (ids.Count == 0) return;

            // Open or degenerate polylines are counted and reported, not treated as errors. The
            // command stops only when none are left.
            var liki = Preberi(doc.Database, ids, out var besedila, out int preskoceno);
            if (preskoceno > 0)
                ed.WriteMessage("\nPreskocenih odprtih polilinij: " + preskoceno + " (CN rabi zaprte like).");
            if (liki.Count == 0)
            {
                ed.WriteMessage("\nMed izbranimi ni zaprtih polilinij.\n");
                return;
            }

            // The settings are saved only after the dialog returns true, so cancelling leaves the
            // stored file as it was.
            var n = NaloziNastavitve();
            var okno = new HidroCnOkno(n, liki.Count);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }
            ShraniNastavitve(n);

            var mapa = MapaIzmenjave();
            var pot_vhod = System.IO.Path.Combine(mapa, "hidro_cn_vhod.json");
            var pot_racun = System.IO.Path.Combine(mapa, "hidro_cn_osnova.json");
            // The old result is deleted first, because `Pozeni` judges success by whether the
            // output file exists. A leftover file from an earlier run would otherwise be read as
            // this run's result.
            Pobrisi(pot_racun);
            System.IO.File.WriteAllText(pot_vhod, Vhod(liki, besedila, n), new UTF8Encoding(false));

            // `Pozeni` returns null on interruption, missing output, unreadable JSON or a reported
            // error, and has already printed the reason.
            var cn = Pozeni(ed, pot_vhod, pot_racun, "Število CN - prenos rabe in tal");
            if (cn == null) return;

            var tabela = HidroJedro.Tabela(cn);
            var povodja = HidroJedro.Povodja(cn);
            var opozorila = Nizi(cn, "opozorila");

            // From here on `rezultati.Amc` is used instead of `n.Amc`, so the AMC chosen in the
            // results window is what goes into the second request.
            var rezultati = new HidroRezultatiOkno(povodja, tabela, opozorila, n.Amc);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(rezultati) != true)
            {
                ed.WriteMessage("\nIzdelki niso zapisani (rezultat je v " + pot_racun + ").\n");
                return;
            }

            // The table origin stays null when no table is wanted or the user presses Enter. Only
            // Cancel aborts the whole command.
            double[] izhodisce = null;
            if (n.Tabela)
            {
                var po = ed.GetPoint(new PromptPointOptions("\nLevi zgornji vogal tabele CN (Enter = brez tabele): ") { AllowNone = true });
                if (po.Status == PromptStatus.OK)
                    izhodisce = new[] { po.Value.X, po.Value.Y };
                else if (po.Status == PromptStatus.Cancel)
                {
                    ed.WriteMessage("\nPreklicano.\n");
                    return;
                }
            }

            // Izdelki gredo v mapo projekta.
            var mapa_izd = Tabela.MapaProjekta();
            // The invariant culture and fixed pattern give the same file names in every locale.
            // Two runs within the same minute produce the same stem.
            var stem = "CN_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);
            // The DXF goes to the exchange folder, not the project folder, because it serves only
            // for insertion and is not reported as a product.
            var pot_dxf = System.IO.Path.Combine(mapa, "hidro_cn.dxf");
            var pot_xlsx = n.Xlsx ? System.IO.Path.Combine(mapa_izd, stem + ".xlsx") : "";
            var pot_besedilo = n.Besedilo ? System.IO.Path.Combine(mapa_izd, stem + "_porocilo.txt") : "";
            var pot_json = System.IO.Path.Combine(mapa_izd, stem + ".json");

            // A DXF is requested only when hatches are wanted or a table origin was picked.
            // Otherwise "dxf" is sent as null and nothing is inserted.
            bool dxf = n.Srafure || izhodisce != null;
            Pobrisi(pot_dxf);

            // Second request: "deli_iz" points to the first run's result, and "popravki" carries
            // the corrections from the catchments shown in the results window. Note that
            // "brez_srafur" is the negation of `n.Srafure`.
            var sb = new StringBuilder("{");
            sb.Append("\"deli_iz\":").Append(HidroJedro.Niz(pot_racun)).Append(',');
            sb.Append("\"amc\":").Append(HidroJedro.Niz(rezultati.Amc)).Append(',');
            sb.Append("\"popravki\":").Append(HidroJedro.Popravki(povodja)).Append(',');
            sb.Append("\"izdelki\":{");
            sb.Append("\"dxf\":").Append(dxf ? HidroJedro.Niz(pot_dxf) : "null").Append(',');
            sb.Append("\"brez_srafur\":").Append(n.Srafure ? "false" : "true").Append(',');
            sb.Append("\"xlsx\":").Append(pot_xlsx == "" ? "null" : HidroJedro.Niz(pot_xlsx)).Append(',');
            sb.Append("\"besedilo\":").Append(pot_besedilo == "" ? "null" : HidroJedro.Niz(pot_besedilo)).Append(',');
            sb.Append("\"json\":").Append(HidroJedro.Niz(pot_json)).Append(',');
            sb.Append("\"izhodisce_tabele\":").Append(izhodisce == null ? "null" : "[" + HidroJedro.Stev(izhodisce[0]) + "," + HidroJedro.Stev(izhodisce[1]) + "]").Append(',');
            sb.Append("\"visina_pisave\":").Append(HidroJedro.Stev(n.Pisava));
            // Closes both the "izdelki" object and the root object.
            sb.Append("}}");

            var vhod2 = System.IO.Path.Combine(mapa, "hidro_cn_vhod2.json");
            var izhod = System.IO.Path.Combine(mapa, "hidro_cn_izhod.json");
            // Deleted for the same reason as the first result file: a stale output must not pass
            // the existence check in `Pozeni`.
            Pobrisi(izhod);
            System.IO.File.WriteAllText(vhod2, sb.ToString(), new UTF8Encoding(false));

            var spis = Pozeni(ed, vhod2, izhod, "Število CN - izdelki");
            if (spis == null) return;

            // A missing "povodja" array prints nothing. A missing area or `cn_ii` is passed to
            // `HidroJedro.Lepo` as null.
            foreach (var p in (spis.Dobi("povodja", out var pv) ? pv.Elementi() : new List<Jv>()))
                ed.WriteMessage("\n" + p.NizPri("ime") + ": A = " + HidroJedro.Lepo(p.Dobi("povrsina", out var a) ? a.Stevilo() : null, 1) +
                                " m2, CN (AMC II) = " + HidroJedro.Lepo(p.Dobi("cn_ii", out var cn2) ? cn2.Stevilo() : null, 1));
            foreach (var d in Nizi(spis, "dnevnik")) ed.WriteMessage("\nPopravek: " + d);
            // The DXF is skipped here because it is inserted into the drawing rather than left as
            // a file for the user.
            foreach (var z in Nizi(spis, "izdelki"))
                if (!z.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) ed.WriteMessage("\nZapisano: " + z);
            ed.WriteMessage("\n");

            // Vstavi se znova. Ponovitev najprej pobrise lastne CN objekte (po
            // XData), da se na risbi ne nabirajo skupine in tabele.
            if (dxf && System.IO.File.Exists(pot_dxf))
            {
                // Erasing happens before insertion and only for the names shown in the results
                // window, so objects of other catchments stay.
                PobrisiStare(doc, povodja.Select(r => r.Ime));
                // The path is written with forward slashes because a backslash inside an AutoLISP
                // string literal starts an escape sequence.
                Lisp.Poslji(doc, "(zr:vstavi \"" + pot_dxf.Replace("\\", "/") + "\") ");
            }
        }

        // Skrajsano ime ukaza.
        [CommandMethod("ZRCN", CommandFlags.Modal)]
        public static void CnKratko() { Cn(); }

        /// <summary>
        /// The filter applies only to the prompt. A preselection is taken as-is and may hold other
        /// entity types, which `Preberi` then skips without counting.
        /// </summary>
        static List<ObjectId> Izberi(Editor ed)
        {
            var f = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
            var predizbor = ed.SelectImplied();
            if (predizbor.Status == PromptStatus.OK && predizbor.Value != null && predizbor.Value.Count > 0)
                return predizbor.Value.GetObjectIds().ToList();
            var r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nIzberi zaprte polilinije prispevnih površin: " }, f);
            return r.Status == PromptStatus.OK ? r.Value.GetObjectIds().ToList() : new List<ObjectId>();
        }

        // Besedila se vzamejo samo iz okvira povodij.
        static List<Lik> Preberi(Database db, List<ObjectId> ids, out List<Napis> besedila, out int preskoceno)
        {
            var liki = new List<Lik>();
            besedila = new List<Napis>();
            preskoceno = 0;

            // Running bounding box over the vertices of all accepted polylines. It starts inverted
            // so the first vertex sets it.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Non-polyline entities are skipped silently and are not added to
                    // `preskoceno`.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl) continue;
                    int n = pl.NumberOfVertices;
                    // Odprte se preskocijo: CN rabi zaprte like.
                    if (!pl.Closed && (n <= 2 || pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(n - 1)) >= 1e-6) || n < 3) { preskoceno++; continue; }

                    var lik = new Lik { Rocaj = pl.Handle.ToString(), Povrsina = pl.Area };
                    for (int i = 0; i < n; i++)
                    {
                        var p = pl.GetPoint2dAt(i);
                        // The bulge goes with each vertex so arc segments reach the calculation
                        // too.
                        lik.Oglisca.Add(new[] { p.X, p.Y, pl.GetBulgeAt(i) });
                        x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                        x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                    }
                    liki.Add(lik);
                }

                // Texts are gathered only when a polyline was kept; otherwise the box would still
                // be inverted.
                if (liki.Count > 0)
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (var id in ms)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                        string t = null; Point3d at = Point3d.Origin;
                        if (e is DBText dt) { t = dt.TextString; at = dt.Position; }
                        else if (e is MText mt) { t = mt.Text; at = mt.Location; }
                        else continue;
                        if (string.IsNullOrWhiteSpace(t)) continue;
                        // The test uses the shared box of all polylines, not each polygon. A text
                        // lying between two distant catchments is therefore still sent, and
                        // assigning it is left to the calculation.
                        if (at.X < x0 || at.X > x1 || at.Y < y0 || at.Y > y1) continue;
                        besedila.Add(new Napis { Besedilo = t.Trim(), X = at.X, Y = at.Y });
                    }
                }

                tr.Commit();
            }
            return liki;
        }

        /// <summary>
        /// JSON is built by hand. Each catchment is sent with an empty name and "zaprta" set to
        /// true, since `Preberi` only passes closed shapes.
        /// </summary>
        static string Vhod(List<Lik> liki, List<Napis> besedila, NastavitveCn n)
        {
            var sb = new StringBuilder("{\"povodja\":[");
            sb.Append(string.Join(",", liki.Select(l =>
                "{\"ime\":\"\",\"zaprta\":true,\"rocica\":" + HidroJedro.Niz(l.Rocaj) +
                ",\"povrsina_cad\":" + HidroJedro.Stev(l.Povrsina) +
                ",\"oglisca\":[" + string.Join(",", l.Oglisca.Select(o =>
                    "[" + HidroJedro.Stev(o[0]) + "," + HidroJedro.Stev(o[1]) + "," + HidroJedro.Stev(o[2]) + "]")) + "]}")));
            sb.Append("],\"besedila\":[");
            sb.Append(string.Join(",", besedila.Select(b =>
                "{\"besedilo\":" + HidroJedro.Niz(b.Besedilo) + ",\"x\":" + HidroJedro.Stev(b.X) +
                ",\"y\":" + HidroJedro.Stev(b.Y) + "}")));
            sb.Append("],\"natancneje_pozidano\":").Append(n.NatancnejePozidano ? "true" : "false");
            sb.Append(",\"amc\":").Append(HidroJedro.Niz(n.Amc));

            //   viri_tal - kateri viri tal so v igri (po vrsti)
            //   uvoz_tal - uporabnikov uvoz, če ga sploh je
            var viri = new List<string>();
            // Order of sources: an import first, then pedo25, dpk250 and iah. When none is enabled
            // the array is empty.
            if (!string.IsNullOrWhiteSpace(n.UvozTal)) viri.Add("\"uvoz\"");
            if (n.Pedo25) viri.Add("\"pedo25\"");
            if (n.Dpk250) viri.Add("\"dpk250\"");
            if (n.Iah) viri.Add("\"iah\"");
            sb.Append(",\"viri_tal\":[").Append(string.Join(",", viri)).Append(']');

            sb.Append(",\"uvoz_tal\":");
            // The import field name is sent only together with a non-blank path; otherwise
            // "uvoz_tal" is null.
            if (string.IsNullOrWhiteSpace(n.UvozTal)) sb.Append("null");
            else sb.Append("{\"pot\":").Append(HidroJedro.Niz(n.UvozTal)).Append(",\"polje\":").Append(HidroJedro.Niz(n.PoljeUvoza)).Append('}');
            return sb.Append('}').ToString();
        }

        // Pobrise samo lastne CN objekte tistih povodij, ki se ponovno izracunajo (in le na slojih ZARISa).
        static void PobrisiStare(Document doc, IEnumerable<string> imena)
        {
            // Catchment names are compared case-sensitively, layer names not.
            var zahtevano = new HashSet<string>(imena, StringComparer.Ordinal);
            var sloji = new HashSet<string>(Sloji, StringComparer.OrdinalIgnoreCase);
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !sloji.Contains(e.Layer)) continue;
                    var xd = Xdata(e);
                    xd.TryGetValue("MODUL", out var modul);
                    bool stari = false;
                    // A plain object is stale when its POVODJE is requested. A table is stale when
                    // any name in POVODJA is requested: for example, "P1|P2" with P2 requested
                    // erases the table.
                    if (modul == "HIDRO_CN" && xd.TryGetValue("POVODJE", out var ime))
                        stari = zahtevano.Contains(ime);
                    // Tabela drzi imena povodij v enem polju, ločenih z |, da
                    // zadene vsako tabelo, na kateri se posodobljeno povodje
                    // še pojavi.
                    else if (modul == "HIDRO_CN_TABELA" && xd.TryGetValue("POVODJA", out var povodja))
                        stari = povodja.Split('|').Any(zahtevano.Contains);
                    if (!stari) continue;
                    // An entity that cannot be opened for write or erased is left in place, and
                    // the loop continues.
                    try { e.UpgradeOpen(); e.Erase(); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Reads only ASCII string entries of the form key=value. Keys are case-insensitive and a
        /// later duplicate overwrites an earlier one. For example, "POVODJE=P1" gives POVODJE → P1,
        /// while "=P1" or a string without '=' is ignored.
        /// </summary>
        static Dictionary<string, string> Xdata(Entity e)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ResultBuffer rb = null;
            // Failure to read the XData yields an empty dictionary, so the entity counts as
            // foreign.
            try { rb = e.GetXDataForApplication(Aplikacija); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            if (rb == null) return r;
            using (rb)
                foreach (var tv in rb)
                {
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                    var niz = (tv.Value as string) ?? "";
                    int ek = niz.IndexOf('=');
                    if (ek > 0) r[niz.Substring(0, ek)] = niz.Substring(ek + 1);
                }
            return r;
        }

        /// <summary>
        /// Both runs use the same "--hidro-cn" argument form and differ only in the files they
        /// pass. A return code of 3 is treated as an interruption by the user.
        /// </summary>
        static Jv Pozeni(Editor ed, string vhod, string izhod, string naslov)
        {
            if (Zagon.Tece("--hidro-cn \"" + vhod + "\" \"" + izhod + "\"", naslov) == 3)
            {
                ed.WriteMessage("\nPrekinjeno.\n");
                return null;
            }
            if (!System.IO.File.Exists(izhod))
            {
                ed.WriteMessage("\nIzracun CN ni uspel; poglej dnevnik\\uvoz.txt.\n");
                return null;
            }
            Jv o;
            try { o = Json.Razclen(System.IO.File.ReadAllText(izhod, Encoding.UTF8)); }
            catch (JsonNapaka ex)
            {
                ed.WriteMessage("\nIzhoda racuna ni mogoce prebrati: " + ex.Message + "\n");
                return null;
            }
            // A non-empty "napaka" in otherwise valid output is shown to the user and counts as
            // failure.
            var napaka = o.NizPri("napaka");
            if (napaka != "")
            {
                ed.WriteMessage("\n" + napaka + "\n");
                return null;
            }
            return o;
        }

        /// <summary>
        /// Missing keys give an empty list, and non-string elements are dropped.
        /// </summary>
        static List<string> Nizi(Jv o, string kljuc)
        {
            return o.Dobi(kljuc, out var tab)
                ? tab.Elementi().Select(e => e.Niz()).Where(s => s != null).ToList()
                : new List<string>();
        }

        /// <summary>
        /// The folder is created on every call, so callers can write into it at once.
        /// </summary>
        static string MapaIzmenjave()
        {
            var mapa = Profil.MapaIzmenjave(Katalog.Koren());
            System.IO.Directory.CreateDirectory(mapa);
            return mapa;
        }
        static string PotNastavitev() { return System.IO.Path.Combine(MapaIzmenjave(), "hidro_cn_nastavitve.json"); }

        /// <summary>
        /// A missing file, a read error, invalid JSON or a null result all fall back to defaults
        /// without a message.
        /// </summary>
        static NastavitveCn NaloziNastavitve()
        {
            try
            {
                var pot = PotNastavitev();
                if (System.IO.File.Exists(pot))
                    return Json.Beri<NastavitveCn>(System.IO.File.ReadAllText(pot, Encoding.UTF8)) ?? new NastavitveCn();
            }
            catch (System.IO.IOException) { }
            catch (JsonNapaka) { }
            return new NastavitveCn();
        }

        /// <summary>
        /// Write failures are ignored; the next run then starts from the previous file or from
        /// defaults.
        /// </summary>
        static void ShraniNastavitve(NastavitveCn n)
        {
            try { System.IO.File.WriteAllText(PotNastavitev(), Json.Zapisi(n, true), new UTF8Encoding(false)); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Missing files and failed deletions are both ignored, so callers can use this before
        /// every run.
        /// </summary>
        static void Pobrisi(params string[] poti)
        {
            foreach (var p in poti)
                try { if (System.IO.File.Exists(p)) System.IO.File.Delete(p); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Persisted CN settings, edited in `HidroCnOkno` and saved as indented JSON.
    /// </summary>
    public sealed class NastavitveCn
    {
        public string Amc { get; set; } = "II";
        public bool Pedo25 { get; set; } = true;
        public bool Dpk250 { get; set; } = true;
        public bool Iah { get; set; } = true;
        // Uvožena tabela in njen stolpec.
        public string UvozTal { get; set; } = "";
        public string PoljeUvoza { get; set; } = "HSG";
        public bool Srafure { get; set; } = true;
        public bool Tabela { get; set; } = true;
        public bool Xlsx { get; set; } = true;
        public bool Besedilo { get; set; } = true;
        /// <summary>
        /// Text height, sent as "visina_pisave" in the second request.
        /// </summary>
        public double Pisava { get; set; } = 2.5;
        public bool NatancnejePozidano { get; set; }
    }
}
