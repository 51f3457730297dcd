/*
 * Two AutoCAD commands read model-space entities through Preberi into El records, build JSON by
 * hand from them, write it to an exchange folder and run an external step through Zagon.Tece with
 * the input and output paths. ZRKOLIZIJE sends sewer segments, water pipes, GJI- lines and closed
 * KAT-STAVBE outlines. If that step succeeds, it reads the result JSON, erases the ZR-KOLIZIJE
 * layer, prints and counts each reported item by level, and has Lisp insert the produced DXF.
 * ZROMREZJEIZVOZ sends six fixed layer groups of network elements for export and reports how many
 * elements each group has. The small helpers V, N, S, Mm, Tocke and ImePri format values and share
 * the Dopust tolerance for matching endpoints to nodes.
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
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Galtalio;

public static class UkaziOmrezja
{
    /// <summary>
    /// VIR attribute values that mark network elements, and the layer that is cleared before new
    /// collision results are inserted.
    /// </summary>
    private const string VirKanal = "GALTALIO_KANAL", VirVodovod = "GALTALIO_VODOVOD", SlojKolizij = "ZR-KOLIZIJE";
    /// <summary>
    /// Distance tolerance in drawing units for matching a line end to a node: a node 0.03 away
    /// matches, one 0.06 away does not.
    /// </summary>
    private const double Dopust = 0.05;

    /// <summary>
    /// Passes when either module is available; the refusal message names only the kanal module.
    /// </summary>
    private static bool Dovoljeno(Editor ed)
    {
        if (Licenca.ImaModul("kanal") || Licenca.ImaModul("vodovod")) return true;
        ed.WriteMessage("\n" + Licenca.BrezModula("kanal") + "\n");
        return false;
    }

    [CommandMethod("ZRKOLIZIJE")]
    public static void Kolizije()
    {
        if (!Prijava.Zahtevaj()) return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor; if (!Dovoljeno(ed)) return; Database db = doc.Database;
        // Reading with true also returns entities on GJI- and KAT-STAVBE layers, with an empty
        // Vir.
        var vsi = Preberi(db, true);
        // Only kanal elements of kind ODSEK and vodovod elements of kind VOD are checked as lines.
        var vodi = vsi.Where(e => (e.Vir == VirKanal && e.Vrsta == "ODSEK") || (e.Vir == VirVodovod && e.Vrsta == "VOD")).ToList();
        if (vodi.Count == 0) { ed.WriteMessage("\nV risbi ni kanala ali vodovoda GALTALIO.\n"); return; }
        // Elements without any _IZR key are still sent, but their computed values become JSON null
        // through S and Mm.
        if (vodi.Any(e => !e.P.Keys.Any(k => k.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase))))
            ed.WriteMessage("\nNekateri odseki ali vodi nimajo izracuna - visinski odmiki v krizanjih zanje niso preverjeni.");
        var jaski = vsi.Where(e => e.Vir == VirKanal && e.Vrsta == "JASEK").ToList();
        var vozl = vsi.Where(e => e.Vir == VirVodovod && e.Vrsta == "VOZLISCE").ToList();
        var j = new StringBuilder("{\"kanal\":[");
        // The name joins the junctions found at the first and last vertex, with "?" for an end
        // that has no junction within Dopust. SISTEM values other than "M" become "F", and DZ 315
        // is sent as 0.315.
        j.Append(string.Join(",", vodi.Where(e => e.Vir == VirKanal).Select(e => "{\"id\":" + N(e.Rocaj) + ",\"ime\":" + N(ImePri(jaski, e.T[0], j => KanalJedro.DolgoIme(V(j, "KANAL"), V(j, "IME"))) + "-" + ImePri(jaski, e.T[^1], j => KanalJedro.DolgoIme(V(j, "KANAL"), V(j, "IME")))) +
            ",\"sistem\":" + N(V(e, "SISTEM") == "M" ? "M" : "F") + ",\"tocke\":" + Tocke(e.T) + ",\"kd_zac\":" + S(V(e, "KD_ZAC_IZR")) + ",\"kd_kon\":" + S(V(e, "KD_KON_IZR")) +
            ",\"d_zun\":" + Mm(V(e, "DZ_IZR")) + ",\"stena\":" + Mm(V(e, "STENA_IZR")) + "}")));
        j.Append("],\"vodovod\":[");
        j.Append(string.Join(",", vodi.Where(e => e.Vir == VirVodovod).Select(e =>
        {
            // Nodes are matched by their own first point; if several lie within Dopust, the first
            // in model-space order wins.
            var zac = vozl.FirstOrDefault(x => x.T[0].GetDistanceTo(e.T[0]) <= Dopust);
            var konc = vozl.FirstOrDefault(x => x.T[0].GetDistanceTo(e.T[^1]) <= Dopust);
            return "{\"id\":" + N(e.Rocaj) + ",\"ime\":" + N((zac != null ? V(zac, "IME") : "?") + "-" + (konc != null ? V(konc, "IME") : "?")) + ",\"tocke\":" + Tocke(e.T) +
                ",\"z_od\":" + S(zac != null ? V(zac, "Z_IZR") : "") + ",\"z_do\":" + S(konc != null ? V(konc, "Z_IZR") : "") + ",\"d_zun\":" + Mm(V(e, "DZ_IZR")) + "}";
        })));
        j.Append("],\"gji\":[");
        // Lines on GJI- layers with at least two points are kept, except those on layers ending in
        // -OBJ or -POL; the upper-cased layer name is sent as the kind.
        j.Append(string.Join(",", vsi.Where(e => e.Vir == "" && e.Plast.StartsWith("GJI-", StringComparison.OrdinalIgnoreCase) &&
            !e.Plast.EndsWith("-OBJ", StringComparison.OrdinalIgnoreCase) && !e.Plast.EndsWith("-POL", StringComparison.OrdinalIgnoreCase) && e.T.Count >= 2)
            .Select(e => "{\"vrsta\":" + N(e.Plast.ToUpperInvariant()) + ",\"tocke\":" + Tocke(e.T) + "}")));
        j.Append("],\"stavbe\":[");
        // Only Polyline sets Zaprta, so only closed lightweight polylines with three or more
        // vertices qualify. The first point is repeated to close the ring, so four vertices give
        // five points.
        j.Append(string.Join(",", vsi.Where(e => e.Vir == "" && string.Equals(e.Plast, "KAT-STAVBE", StringComparison.OrdinalIgnoreCase) && e.Zaprta && e.T.Count >= 3)
            .Select(e => "{\"tocke\":" + Tocke([.. e.T, e.T[0]]) + "}")));
        // The external step receives the DXF path inside the JSON and writes the DXF there; the
        // spreadsheet goes to the project folder.
        string cilj = Profil.MapaIzmenjave(Katalog.Koren());
        Directory.CreateDirectory(cilj);
        string dxf = Path.Combine(cilj, "kolizije.dxf");
        string ime = Path.GetFileNameWithoutExtension(doc.Name ?? "risba");
        string xlsx = Path.Combine(Tabela.MapaProjekta(), "kolizije_" + ime + ".xlsx");
        j.Append("],\"dxf\":").Append(N(dxf)).Append(",\"xlsx\":").Append(N(xlsx)).Append(",\"merilo\":500}");
        string vhod = Path.Combine(cilj, "kolizije_vhod.json"), izhod = Path.Combine(cilj, "kolizije_izhod.json");
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(vhod, j.ToString(), new UTF8Encoding(false));
        // Old outputs are removed so that the existence checks below reflect only this run.
        try { if (File.Exists(izhod)) File.Delete(izhod); if (File.Exists(dxf)) File.Delete(dxf); } catch (IOException) { }
        // A non-zero exit code or a missing result file ends the command before the drawing is
        // changed.
        if (Zagon.Tece("--kolizije \"" + vhod + "\" \"" + izhod + "\"", "Kolizije in odmiki") != 0 || !File.Exists(izhod))
        { ed.WriteMessage("\nPregled kolizij ni uspel; poglej dnevnik\\uvoz.txt.\n"); return; }
        Jv r = Json.Razclen(File.ReadAllText(izhod, Encoding.UTF8));
        // A non-empty "napaka" string is shown and stops the command, leaving earlier markers in
        // place.
        if (r.NizPri("napaka") != "") { ed.WriteMessage("\n" + r.NizPri("napaka") + "\n"); return; }
        // Previous results are erased only after a successful run, so the new DXF replaces them.
        Pobrisi(db, SlojKolizij);
        var stevci = new Dictionary<string, int>();
        if (r.Dobi("kolizije", out var lst)) foreach (Jv e in lst.Elementi())
        {
            string raven = e.NizPri("raven");
            // Counts items per level: three items with NAPAKA give NAPAKA = 3.
            stevci[raven] = stevci.TryGetValue(raven, out int k) ? k + 1 : 1;
            ed.WriteMessage("\n  {0,-4} {1,-10} {2} [{3}]", e.NizPri("oznaka"), raven, e.NizPri("besedilo"), e.NizPri("clen"));
        }
        // Backslashes become forward slashes so the path is valid inside the Lisp string.
        if (File.Exists(dxf)) Lisp.Poslji(doc, "(zr:vstavi \"" + dxf.Replace("\\", "/") + "\") ");
        // Only the three known levels appear in the summary; items with any other level are listed
        // above but not counted here.
        ed.WriteMessage("\nKolizije: {0} napak, {1} opozoril, {2} obvestil (sloj {3}); preglednica {4}\n",
            stevci.TryGetValue("NAPAKA", out int a) ? a : 0, stevci.TryGetValue("OPOZORILO", out int bb) ? bb : 0, stevci.TryGetValue("OBVESTILO", out int c) ? c : 0,
            SlojKolizij, r.NizPri("xlsx"));
    }

    [CommandMethod("ZROMREZJEIZVOZ")]
    public static void Izvoz()
    {
        if (!Prijava.Zahtevaj()) return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor; if (!Dovoljeno(ed)) return; Database db = doc.Database;
        // Reading with false returns only elements tagged as kanal or vodovod.
        var vse = Preberi(db, false);
        // Each tuple holds the output layer name, the Vir value, the Vrsta value and the geometry
        // type.
        var sloji = new[]
        {
            Tuple.Create("kanal_jaski", VirKanal, "JASEK", "POINT"),
            Tuple.Create("kanal_odseki", VirKanal, "ODSEK", "LINESTRING"),
            Tuple.Create("kanal_prikljucki", VirKanal, "PRIKLJUCEK", "LINESTRING"),
            Tuple.Create("vodovod_vozlisca", VirVodovod, "VOZLISCE", "POINT"),
            Tuple.Create("vodovod_vodi", VirVodovod, "VOD", "LINESTRING"),
            Tuple.Create("vodovod_prikljucki", VirVodovod, "PRIKLJUCEK", "LINESTRING"),
        };
        string ime = Path.GetFileNameWithoutExtension(doc.Name ?? "risba");
        var j = new StringBuilder("{\"ime\":").Append(N(ime)).Append(",\"sloji\":[");
        var stevila = new List<string>();
        j.Append(string.Join(",", sloji.Select(s =>
        {
            var el = vse.Where(e => e.Vir == s.Item2 && e.Vrsta == s.Item3 && e.T.Count >= 1).ToList();
            // string.Join enumerates the Select at once, so stevila is complete before the empty
            // check below; empty groups are still written but not counted.
            if (el.Count > 0) stevila.Add(s.Item1 + " " + el.Count.ToString(CultureInfo.InvariantCulture));
            return "{\"ime\":" + N(s.Item1) + ",\"geom\":" + N(s.Item4) + ",\"elementi\":[" + string.Join(",", el.Select(e =>
                "{\"id\":" + N(e.Rocaj) + ",\"tocke\":" + Tocke(s.Item4 == "POINT" ? [.. e.T.Take(1)] : e.T) + ",\"atributi\":{" +
                string.Join(",", e.P.Where(p => p.Key != "VIR").Select(p => N(p.Key) + ":" + N(p.Value))) + "}}")) + "]}";
        })));
        j.Append("]}");
        // With no element in any group, nothing is written and the external step is not run.
        if (stevila.Count == 0) { ed.WriteMessage("\nV risbi ni kanala ali vodovoda GALTALIO za izvoz.\n"); return; }
        string cilj = Profil.MapaIzmenjave(Katalog.Koren());
        Directory.CreateDirectory(cilj);
        string vhod = Path.Combine(cilj, "izvoz_omrezja.json");
        File.WriteAllText(vhod, j.ToString(), new UTF8Encoding(false));
        string mapa = Path.Combine(Tabela.MapaProjekta(), "GIS");
        // Results go to a GIS folder under the project folder, and the exit code picks the
        // message.
        int rc = Zagon.Tece("--izvoz-omrezja \"" + vhod + "\" \"" + mapa + "\"", "Izvoz SHP in GPKG");
        ed.WriteMessage(rc == 0
            ? "\nIzvozeno ({0}) v {1}: GPKG z vsemi sloji in SHP po slojih, D96/TM (EPSG:3794).\n"
            : "\nIzvoz ni uspel ({0}); poglej dnevnik\\uvoz.txt.\n", string.Join(", ", stevila), mapa);
    }

    /// <summary>
    /// Plain copy of one entity: Vir and Vrsta from its attributes, its handle as text, its layer,
    /// all attributes, its 2D points and whether a polyline is closed.
    /// </summary>
    private sealed class El
    {
        public string Vir = "", Vrsta = "", Rocaj = "", Plast = "";
        /// <summary>
        /// Always assigned in Preberi before the record is used.
        /// </summary>
        public Dictionary<string, string> P = null!;
        public List<Point2d> T = new();
        public bool Zaprta;
    }

    /// <summary>
    /// Reads model space into plain records; with gji false, only GALTALIO network elements are
    /// returned.
    /// </summary>
    private static List<El> Preberi(Database db, bool gji)
    {
        var sez = new List<El>();
        using (Transaction t = db.TransactionManager.StartTransaction())
        {
            var bt = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId oid in bt)
            {
                // Objects that are not entities are skipped.
                if (t.GetObject(oid, OpenMode.ForRead) is not Entity e) continue;
                var p = Podatki.Slovar(e);
                p.TryGetValue("VIR", out string? vir);
                bool omr = vir == VirKanal || vir == VirVodovod;
                if (!omr)
                {
                    if (!gji) continue;
                    string plast = e.Layer ?? "";
                    if (!plast.StartsWith("GJI-", StringComparison.OrdinalIgnoreCase) && !string.Equals(plast, "KAT-STAVBE", StringComparison.OrdinalIgnoreCase)) continue;
                    // An empty Vir marks a background entity, which the commands filter by layer.
                    vir = "";
                }
                var el = new El { Vir = vir ?? "", Rocaj = oid.Handle.ToString(), P = p, Plast = e.Layer ?? "", Vrsta = p.TryGetValue("VRSTA", out string? v) ? v : "" };
                // A block reference contributes only its insertion point.
                if (e is BlockReference br) el.T.Add(new Point2d(br.Position.X, br.Position.Y));
                else if (e is Polyline pl) { for (int i = 0; i < pl.NumberOfVertices; i++) el.T.Add(pl.GetPoint2dAt(i)); el.Zaprta = pl.Closed; }
                else if (e is Line ln) { el.T.Add(new Point2d(ln.StartPoint.X, ln.StartPoint.Y)); el.T.Add(new Point2d(ln.EndPoint.X, ln.EndPoint.Y)); }
                else if (e is Polyline3d pl3)
                {
                    // 3D polyline vertices are read through the transaction and projected to 2D,
                    // dropping Z.
                    foreach (ObjectId vid in pl3)
                        if (t.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d vv) el.T.Add(new Point2d(vv.Position.X, vv.Position.Y));
                }
                else continue;
                // Network elements also need a VRSTA value; entities without points are dropped.
                if (el.T.Count != 0 && (!omr || el.Vrsta != "")) sez.Add(el);
            }
            t.Commit();
        }
        return sez;
    }

    private static void Pobrisi(Database db, string sloj)
    {
        // Erasing needs a document lock and write access, obtained per entity through UpgradeOpen.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        using DocumentLock zl = doc.LockDocument();
        using Transaction t = db.TransactionManager.StartTransaction();
        var bt = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId oid in bt)
        {
            // Layer names are compared case-insensitively. An AutoCAD error on one entity is
            // swallowed so that the rest are still erased.
            if (t.GetObject(oid, OpenMode.ForRead) is Entity e && string.Equals(e.Layer, sloj, StringComparison.OrdinalIgnoreCase))
                try { e.UpgradeOpen(); e.Erase(); } catch (Exception) { }
        }
        t.Commit();
    }

    /// <summary>
    /// Gives "" for a missing key, a null value or a missing dictionary.
    /// </summary>
    private static string V(El e, string k) => e.P != null && e.P.TryGetValue(k, out string? v) ? v ?? "" : "";
    private static string N(string? s) => UkaziPrikljuckov.Json_Niz(s);
    /// <summary>
    /// Numbers are written with at most three decimals in invariant culture, so 245.12345 becomes
    /// 245.123; unparsable text becomes null.
    /// </summary>
    private static string S(string? s) => KanalJedro.Stevilo(s) is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : "null";
    /// <summary>
    /// Converts millimetres to metres: "160" becomes 0.16.
    /// </summary>
    private static string Mm(string? s) => KanalJedro.Stevilo(s) is double d ? (d / 1000.0).ToString("0.#####", CultureInfo.InvariantCulture) : "null";
    /// <summary>
    /// Coordinates are rounded to 0.001 drawing units and written as [x,y] pairs.
    /// </summary>
    private static string Tocke(List<Point2d> t) => "[" + string.Join(",", t.Select(x => "[" + x.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + x.Y.ToString("0.###", CultureInfo.InvariantCulture) + "]")) + "]";
    /// <summary>
    /// Returns the name of the first element whose first point lies within Dopust of t, or "?" when
    /// there is none.
    /// </summary>
    private static string ImePri(List<El> elementi, Point2d t, Func<El, string> ime) => elementi.Where(x => x.T[0].GetDistanceTo(t) <= Dopust).Select(ime).FirstOrDefault() ?? "?";
}
