/*
 * Two AutoCAD commands draw two-vertex polylines as kanal or vodovod connections. Novi checks
 * Prijava and Licenca, asks for material and DN, then loops over point pairs. Pripni snaps the
 * second point to a nearby model-space object whose Podatki.Slovar dictionary has the same VIR,
 * and Narisi appends the polyline with XData records. Preberi reads such polylines back by VIR and
 * VRSTA PRIKLJUCEK, Json serialises them, and ZapisiRezultate merges values from a Jv result into
 * their XData, matched by handle.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>Priključki - DN, material in razred, vezani na odsek ali jašek.</summary>
    public static class UkaziPrikljuckov
    {
        /// <summary>
        /// Values of the VIR key; Pripni and Preberi compare against them exactly, so objects of
        /// the two systems are never mixed.
        /// </summary>
        public const string VirKanal = "GALTALIO_KANAL";
        public const string VirVodovod = "GALTALIO_VODOVOD";
        /// <summary>
        /// Written as the first XData entry on every connection and added to the RegAppTable by
        /// Narisi when missing.
        /// </summary>
        const string Aplikacija = "GALTALIO";

        /// <summary>
        /// Static, so the last valid material and DN become the prompt defaults for later runs
        /// while the module stays loaded; vodovod keeps no material because it only offers PE.
        /// </summary>
        static string _matKanal = "PVC";
        static int _dnKanal = 160;
        static int _dnVod = 32;

        [CommandMethod("ZRKANALPRIKLJUCEK")]
        public static void Kanal() { Novi(VirKanal); }

        [CommandMethod("ZRVODOVODPRIKLJUCEK")]
        public static void Vodovod() { Novi(VirVodovod); }

        /// <summary>
        /// Shared body of both commands; it returns early when Prijava fails, no document is active
        /// or the license module is missing.
        /// </summary>
        static void Novi(string vir)
        {
            if (!Prijava.Zahtevaj()) return;
            Document dok = AcadApp.DocumentManager.MdiActiveDocument;
            if (dok == null) return;
            Editor ed = dok.Editor;
            string mod = vir == VirKanal ? "kanal" : "vodovod";
            if (!Licenca.ImaModul(mod)) { ed.WriteMessage("\n" + Licenca.BrezModula(mod) + "\n"); return; }
            Database db = dok.Database;
            bool jeKanal = vir == VirKanal;

            // Kanal offers three materials defaulting to the last one used, vodovod only PE;
            // Beseda returns null on cancel, which aborts the command.
            string mat = Beseda(ed, "\nMaterial prikljucka",
                jeKanal ? new[] { "PVC", "PP", "PE" } : new[] { "PE" }, jeKanal ? _matKanal : "PE");
            if (mat == null) return;
            // Celo rejects zero and negatives at the prompt and returns -1 on cancel, so dn <= 0
            // means the user cancelled.
            int dn = Celo(ed, jeKanal ? "\nDN prikljucka (mm)" : "\nZunanji premer d (mm)", jeKanal ? _dnKanal : _dnVod);
            if (dn <= 0) return;
            // Defaults are stored only after both answers are valid.
            if (jeKanal) { _matKanal = mat; _dnKanal = dn; } else { _dnVod = dn; }

            // Picked points are in UCS; this matrix converts them to WCS before snapping and
            // drawing.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            int narisano = 0;
            while (true)
            {
                // Enter or cancel at the first point ends the loop; the second prompt rubber-bands
                // from the first point.
                PromptPointResult rp = ed.GetPoint(new PromptPointOptions("\nTocka na objektu (zacetek prikljucka), Enter = konec: ") { AllowNone = true });
                if (rp.Status != PromptStatus.OK) break;
                PromptPointOptions o2 = new PromptPointOptions(jeKanal
                        ? "\nTocka na kanalu (odsek ali jasek): "
                        : "\nTocka na vodu: ") { UseBasePoint = true, BasePoint = rp.Value };
                PromptPointResult rk = ed.GetPoint(o2);
                if (rk.Status != PromptStatus.OK) break;

                // obe tocki iz UCS v WCS
                Point3d q = rp.Value.TransformBy(ucs);
                Point3d r = rk.Value.TransformBy(ucs);

                string opis;
                // Only X and Y are passed on, so snapping and the drawn polyline are in plan and
                // the picked Z is dropped.
                Point2d? na = Pripni(db, vir, new Point2d(r.X, r.Y), out opis);
                // A miss does not end the command; the loop asks for a new pair.
                if (na == null)
                {
                    ed.WriteMessage("\nNa tem mestu ni {0} (do 1 m).\n", jeKanal ? "odseka ali jaska kanala" : "voda");
                    continue;
                }
                // IME is computed per connection; since each Narisi call commits, the next NovoIme
                // already sees the previous connection and numbering advances.
                var p = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["VRSTA"] = "PRIKLJUCEK",
                    ["IME"] = NovoIme(db, vir),
                    ["MATERIAL"] = mat,
                    ["DN"] = dn.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                if (jeKanal)
                {
                    // kanal: se vprasa se kota dna prikljucka ob objektu
                    PromptResult rKota = ed.GetString(new PromptStringOptions(
                        "\nKota dna prikljucka ob objektu (m n.m., Enter = predlog iz terena): ") { AllowSpaces = false });
                    // Cancelling here ends the whole loop without drawing this connection;
                    // connections already drawn stay.
                    if (rKota.Status != PromptStatus.OK) break;
                    // Only input that KanalJedro.Stevilo turns into a number is stored; otherwise
                    // KOTA_OBJEKT stays out of the XData.
                    double? kota = KanalJedro.Stevilo((rKota.StringResult ?? "").Trim());
                    if (kota != null) p["KOTA_OBJEKT"] = KanalJedro.Zapis(kota.Value);
                }
                else
                {
                    PromptResult rPE = ed.GetString(new PromptStringOptions(
                        "\nStevilo prebivalcev / PE na prikljucku <0>: ") { AllowSpaces = false });
                    if (rPE.Status != PromptStatus.OK) break;
                    double? pe = KanalJedro.Stevilo((rPE.StringResult ?? "").Trim());
                    // PE is kept only when positive, so 0 or a negative entry leaves the key
                    // absent.
                    if (pe != null && pe.Value > 0) p["PE"] = KanalJedro.Zapis(pe.Value);
                }
                // Vertex 0 is the picked point on the object and vertex 1 the snapped network
                // point.
                Narisi(db, vir, new Point2d(q.X, q.Y), na.Value, p);
                narisano++;
                ed.WriteMessage("\n{0} narisan ({1}).", p["IME"], opis);
            }
            // The closing hint is shown only when at least one connection was drawn.
            if (narisano > 0)
            {
                ed.WriteMessage("\nPrikljuckov: {0}. Kote, padec, tlak in popis dobis z racunom ({1}).\n",
                    narisano, jeKanal ? "ZRKANALRACUN" : "ZRVODOVODRACUN");
            }
        }

        /// <summary>Priklop na najbližji odsek ali vod (do 1 m od tocke) ali jašek (do 0,6 m).
        /// Mreža se najde na celi risbi, ne glede na layer.</summary>
        static Point2d? Pripni(Database db, string vir, Point2d p, out string opis)
        {
            // One read transaction scans model space and keeps the nearest candidate: polmer
            // starts at 1 and shrinks to each accepted distance, so each later candidate must be
            // strictly closer.
            opis = "";
            Point2d? najdena = null;
            double polmer = 1.0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (en == null) continue;
                    var p2 = Podatki.Slovar(en);
                    string v;
                    if (!p2.TryGetValue("VIR", out v) || v != vir) continue;
                    string vr;
                    p2.TryGetValue("VRSTA", out vr);

                    BlockReference br = en as BlockReference;
                    // VOZLISCE blocks are skipped without becoming candidates. A JASEK counts only
                    // within the smaller of the current radius and 0.6, e.g. after a line at 0.3 a
                    // jasek at 0.5 is rejected because min(0.3, 0.6) is 0.3.
                    if (br != null && (vr == "JASEK" || vr == "VOZLISCE"))
                    {
                        double d = new Point2d(br.Position.X, br.Position.Y).GetDistanceTo(p);
                        if (d < Math.Min(polmer, 0.6) && vr == "JASEK")
                        { polmer = d; najdena = new Point2d(br.Position.X, br.Position.Y);
                          string nm; opis = "jasek " + (p2.TryGetValue("IME", out nm) ? nm : ""); }
                        continue;
                    }
                    Polyline pl = en as Polyline;
                    if (pl != null && (vr == "ODSEK" || vr == "VOD"))
                    {
                        // The query point is placed at the polyline's own elevation and the
                        // distance is measured in plan; false keeps the closest point on the
                        // polyline rather than its extension.
                        Point3d blizu3 = pl.GetClosestPointTo(new Point3d(p.X, p.Y, pl.Elevation), false);
                        double d = new Point2d(blizu3.X, blizu3.Y).GetDistanceTo(p);
                        if (d < polmer)
                        { polmer = d; najdena = new Point2d(blizu3.X, blizu3.Y); opis = vr == "ODSEK" ? "odsek" : "vod"; }
                    }
                }
                tr.Commit();
            }
            return najdena;
        }

        /// <summary>Naslednje prosto ime PR1, VP2, ... po obstoječih imenih.</summary>
        static string NovoIme(Database db, string vir)
        {
            // Takes the largest purely numeric suffix after PR or VP among connections of this VIR
            // and adds one, so gaps are not reused, e.g. PR1, PR7 and PRX give PR8, and none gives
            // PR1.
            string pred = vir == VirKanal ? "PR" : "VP";
            int naj = Preberi(db, vir).Select(e => e.Ime)
                .Where(i => i.StartsWith(pred, StringComparison.Ordinal) && i.Length > pred.Length
                            && i.Substring(pred.Length).All(char.IsDigit))
                .Select(i => int.Parse(i.Substring(pred.Length), System.Globalization.CultureInfo.InvariantCulture))
                .DefaultIfEmpty(0).Max();
            return pred + (naj + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        static void Narisi(Database db, string vir, Point2d a, Point2d b, System.Collections.Generic.Dictionary<string, string> p)
        {
            // The document lock and one transaction cover the layer, the registered application
            // and the polyline, so nothing is kept unless Commit is reached.
            Document dok = AcadApp.DocumentManager.MdiActiveDocument;
            string layer = vir == VirKanal ? "ZR-KAN-PRIKLJUCKI" : "ZR-VOD-PRIKLJUCKI";
            using (dok.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(layer))
                {
                    lt.UpgradeOpen();
                    // A missing layer is created with ACI colour 25 for kanal and 5 for vodovod.
                    var sloj = new LayerTableRecord { Name = layer, Color = Barva(vir == VirKanal ? (short)25 : (short)5) };
                    lt.Add(sloj); tr.AddNewlyCreatedDBObject(sloj, true);
                }
                RegAppTable rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The application name must be registered before XData naming it is assigned to an
                // entity.
                if (!rt.Has(Aplikacija))
                {
                    rt.UpgradeOpen();
                    var ra = new RegAppTableRecord { Name = Aplikacija };
                    rt.Add(ra); tr.AddNewlyCreatedDBObject(ra, true);
                }
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Polyline pl = new Polyline { Layer = layer };
                pl.AddVertexAt(0, a, 0, 0, 0);
                pl.AddVertexAt(1, b, 0, 0, 0);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // XData is assigned only after the polyline is in model space and the transaction.
                pl.XData = XData(vir, p);
                tr.Commit();
            }
        }

        static Color Barva(short aci) { return Color.FromColorIndex(ColorMethod.ByAci, aci); }

        /// <summary>Priključek, prebran iz risbe.</summary>
        public sealed class Prikljucek
        {
            /// <summary>
            /// Rocaj holds the handle as text and is the key ZapisiRezultate uses to match results;
            /// P holds the whole dictionary read from the entity.
            /// </summary>
            public string Rocaj = "";
            public ObjectId Id;
            public string Ime = "";
            public System.Collections.Generic.List<Point2d> Tocke =
                new System.Collections.Generic.List<Point2d>();
            public System.Collections.Generic.Dictionary<string, string> P;
        }

        /// <summary>
        /// Only model-space polylines with a matching VIR and VRSTA PRIKLJUCEK are returned, with
        /// all vertices in order; with none the list is empty.
        /// </summary>
        public static System.Collections.Generic.List<Prikljucek> Preberi(Database db, string vir)
        {
            var izid = new System.Collections.Generic.List<Prikljucek>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Polyline en = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (en == null) continue;
                    var p = Podatki.Slovar(en);
                    string v, vr;
                    if (!p.TryGetValue("VIR", out v) || v != vir) continue;
                    if (!p.TryGetValue("VRSTA", out vr) || vr != "PRIKLJUCEK") continue;
                    var pr = new Prikljucek { Id = id, Rocaj = id.Handle.ToString(), P = p,
                        Ime = p.TryGetValue("IME", out var nm) ? nm : "" };
                    for (int i = 0; i < en.NumberOfVertices; i++) pr.Tocke.Add(en.GetPoint2dAt(i));
                    izid.Add(pr);
                }
                tr.Commit();
            }
            return izid;
        }

        /// <summary>
        /// Builds the JSON array by hand: strings pass through Niz, and numeric fields through
        /// StevAliNull, so a missing or unparsable value becomes null. Coordinates and numbers use
        /// invariant culture with up to three decimals, e.g. 12.34567 becomes 12.346 and 5.0
        /// becomes 5.
        /// </summary>
        public static string Json(Database db, string vir)
        {
            return "[" + string.Join(",", Preberi(db, vir).Select(e =>
                "{\"id\":" + Niz(e.Rocaj) + ",\"ime\":" + Niz(e.Ime) +
                ",\"tocke\":[" + string.Join(",", e.Tocke.Select(t =>
                    "[" + t.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," +
                    t.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "]")) + "]" +
                ",\"material\":" + Niz(e.P.TryGetValue("MATERIAL", out var m) ? m : "") +
                ",\"dn\":" + StevAliNull(e.P, "DN") + ",\"razred\":" + Niz(e.P.TryGetValue("RAZRED", out var rz) ? rz : "") +
                ",\"kota_objekt\":" + StevAliNull(e.P, "KOTA_OBJEKT") +
                ",\"kt_objekt\":" + StevAliNull(e.P, "KT_OBJEKT") +
                ",\"pe\":" + StevAliNull(e.P, "PE") +
                ",\"q_dodatni\":" + StevAliNull(e.P, "Q_DODATNI") + "}")) + "]";
        }

        internal static string Niz(string s) { return Json_Niz(s); }
        /// <summary>
        /// Emits a number only when the key exists and KanalJedro.Stevilo yields a double,
        /// otherwise the literal null.
        /// </summary>
        internal static string StevAliNull(System.Collections.Generic.Dictionary<string, string> p, string k)
        {
            return p.TryGetValue(k, out var s) && KanalJedro.Stevilo(s) is double d
                ? d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "null";
        }

        public static void ZapisiRezultate(Database db, string vir, Jv izid)
        {
            Jv tab;
            // Without a zapisi entry nothing is changed.
            if (!izid.Dobi("zapisi", out tab)) return;
            // Handles are matched case-insensitively; entries whose rocaj matches no connection
            // are skipped.
            var map = Preberi(db, vir).ToDictionary(e => e.Rocaj, StringComparer.OrdinalIgnoreCase);
            using (AcadApp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Jv r in tab.Elementi())
                {
                    Prikljucek p;
                    if (!map.TryGetValue(r.NizPri("rocaj"), out p)) continue;
                    // Existing keys ending in _IZR are dropped first, so any not sent again in
                    // podatki disappear, while podatki values overwrite keys of the same name.
                    var slo = p.P.Where(k => !k.Key.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);
                    Jv pod;
                    // A null value becomes empty, and XData skips empty values, so that key is
                    // removed from the entity.
                    if (r.Dobi("podatki", out pod)) foreach (var k in pod.Pari()) slo[k.Key] = k.Value.Niz() ?? "";
                    try
                    {
                        Entity en = (Entity)tr.GetObject(p.Id, OpenMode.ForWrite);
                        en.XData = XData(vir, slo);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                tr.Commit();
            }
        }

        internal static string Json_Niz(string s)
        {
            var sb = new System.Text.StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static ResultBuffer XData(string vir, System.Collections.Generic.Dictionary<string, string> p)
        {
            // The buffer starts with the application name and VIR=vir, the VIR value coming from
            // the argument rather than the dictionary.
            var vnos = new System.Collections.Generic.List<TypedValue>
            {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, Aplikacija),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "VIR=" + vir)
            };
            // Other keys follow in ordinal order, skipping the key VIR and empty values, so the
            // record layout is stable between writes.
            foreach (var k in p.Keys.Where(k => k != "VIR").OrderBy(k => k, StringComparer.Ordinal))
                if (!string.IsNullOrEmpty(p[k]))
                {
                    // Each key=value record is cut to 250 characters, e.g. a 300-character record
                    // keeps its first 250.
                    string d = k + "=" + p[k];
                    vnos.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                        d.Length > 250 ? d.Substring(0, 250) : d));
                }
            return new ResultBuffer(vnos.ToArray());
        }

        static string Beseda(Editor ed, string poziv, string[] besede, string privzeto)
        {
            var o = new PromptKeywordOptions(poziv);
            foreach (var b in besede) o.Keywords.Add(b);
            // The default is privzeto when it is among the keywords, else the first keyword; Enter
            // returns it and cancel returns null.
            string p = besede.Contains(privzeto) ? privzeto : besede[0];
            o.Keywords.Default = p; o.AllowNone = true;
            PromptResult r = ed.GetKeywords(o);
            if (r.Status == PromptStatus.None) return p;
            if (r.Status != PromptStatus.OK) return null;
            return r.StringResult;
        }

        static int Celo(Editor ed, string poziv, int privzeto)
        {
            // Enter returns privzeto, shown in angle brackets in the prompt; cancel returns -1.
            PromptIntegerResult r = ed.GetInteger(new PromptIntegerOptions(
                poziv + " <" + privzeto + ">: ") { AllowNone = true, AllowNegative = false, AllowZero = false });
            if (r.Status == PromptStatus.None) return privzeto;
            if (r.Status != PromptStatus.OK) return -1;
            return r.Value;
        }
    }
}
