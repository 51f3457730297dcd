/*
 * Provides helpers and one command for sewer data kept on drawing entities: TemenaNaGlobino and
 * MinimalniNakloni change level fields on elements read by Preberi, write them back through
 * Zapisi, and return a message string. The ZRKANALOSVEZI command first moves loose ODSEK endpoints
 * onto unused JASEK positions through PripniOdseke, then reads the elements again and runs
 * Izracunaj. Other helpers read, update or delete profile data stored as XData on model-space
 * entities, set layer colours from layer names, and create block definitions when the block table
 * lacks them. ZapisiProfil, PripniOdseke and UrediSloje lock the active document around their
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace Galtalio
{
public static partial class UkaziKanala
{
    // --- helpers ---------------------------------------------------------

    private static string TemenaNaGlobino(Database db, ProfilKanala pr, double g)
    {
        // Elements are read afresh; only ODSEK elements with at least two points are kept, so the
        // last-point index used below is always valid.
        List<Element> elementi = Preberi(db);
        List<Element> jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
        List<Element> odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
        // The profile holds its start manhole by handle.
        Element tu = jaski.FirstOrDefault(j => string.Equals(j.Rocaj, pr.Od, StringComparison.OrdinalIgnoreCase));
        // Failures are returned as message text, and nothing is written before the walk has
        // changed at least one ODSEK.
        if (tu == null) return "Zacetnega jaska profila ni vec v risbi.";
        // Positions match only when both coordinates agree after F3 formatting, e.g. 10.0004 and
        // 10.0001 both give "10.000", but 10.0006 gives "10.001".
        Element JasekNa(Point2d t) => jaski.FirstOrDefault(j => Kljuc(Pika(j)) == Kljuc(t));
        // The KANAL of the start element bounds the walk; an empty value turns the boundary check
        // off.
        string kanal = Vrednost(tu, "KANAL");
        List<Element> spremenjeni = new List<Element>();
        // Add returns false for a handle already visited, which ends the loop, so a closed ring of
        // segments cannot loop forever.
        HashSet<string> obisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int stevec = 0;
        while (tu != null && obisk.Add(tu.Rocaj))
        {
            // Kota dna jaska, ki ni fiksna, se izbrise, da se uposteva globina.
            if (Vrednost(tu, "KD") != "" && Vrednost(tu, "KD_FIKSNA") != "1")
            {
                tu.P.Remove("KD");
                spremenjeni.Add(tu);
            }
            // Only the first ODSEK whose first point sits at the current element's X and Y is
            // followed; other branches leaving the same JASEK are not visited.
            Element odsek = odseki.FirstOrDefault(o => Kljuc(Pika(o)) == Kljuc(Tocka2d(tu)));
            if (odsek == null) break;
            odsek.P["NIVELETA"] = "GLOBINA";
            odsek.P["GLOBINA_TEMENA"] = KanalJedro.Zapis(g);
            // Vpisan naklon in kota krajisca se izbriseta.
            odsek.P.Remove("NAKLON");
            odsek.P.Remove("KD_KON");
            spremenjeni.Add(odsek);
            stevec++;
            // The next JASEK is the one at the segment's last point; when none is found, tu
            // becomes null and the loop ends at its condition.
            tu = JasekNa(odsek.Tocke[odsek.Tocke.Count - 1]);
            // The walk stops before touching a JASEK whose non-empty KANAL differs from the start
            // one according to EnakKanal; the segment leading to it has already been changed.
            if (tu != null && kanal != "" && Vrednost(tu, "KANAL") != "" && !EnakKanal(Vrednost(tu, "KANAL"), kanal)) break;
        }
        // Zero means no ODSEK left the start element; the start element may then have lost KD in
        // memory, but that change is not written.
        if (stevec == 0) return "Iz zacetnega jaska profila ne odteka noben odsek.";
        // All changed JASEK and ODSEK elements are written in one call after the walk.
        Zapisi(db, spremenjeni);
        return "Temena na globino " + KanalJedro.Lepo(g, 2) + " m: " + stevec.ToString(CultureInfo.InvariantCulture) + " odsekov.";
    }

    /// <summary>Kljuc polozaja za natancno ujemanje: koordinati, zaokrozeni na mm.</summary>
    private static string Kljuc(Point2d t) =>
        t.X.ToString("F3", CultureInfo.InvariantCulture) + ";" + t.Y.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>Zacetna tocka elementa: polozaj jaska ali prva tocka odseka.</summary>
    private static Point2d Pika(Element e) => e.Vrsta == "ODSEK" && e.Tocke.Count > 0 ? e.Tocke[0] : Tocka2d(e);

    /// <summary>
    /// Uses the element's own X and Y, which for an ODSEK need not equal Tocke[0] as Pika would
    /// return.
    /// </summary>
    private static Point2d Tocka2d(Element e) => new Point2d(e.X, e.Y);

    // Vrne null, ko izracun ne vrne sporocila.
    private static string MinimalniNakloni(Autodesk.AutoCAD.ApplicationServices.Document doc, List<Element> izbrani)
    {
        Database db = doc.Database;
        List<Element> elementi = Preberi(db);
        // The set is empty only when izbrani is empty, which selects every element; selected
        // elements with an empty KANAL add "" and so pull in every element with no KANAL.
        HashSet<string> kanali = new HashSet<string>(izbrani.Select(e => Vrednost(e, "KANAL")), StringComparer.OrdinalIgnoreCase);
        List<Element> del = elementi.Where(e => kanali.Count == 0 || kanali.Contains(Vrednost(e, "KANAL"))).ToList();
        int odseki = 0, rocno = 0;
        foreach (Element e in del)
        {
            if (e.Vrsta == "ODSEK")
            {
                // Manual values are only counted for the message; unlike TemenaNaGlobino, this
                // method leaves NAKLON, KD_KON and KD in place.
                if (Vrednost(e, "NAKLON") != "" || Vrednost(e, "KD_KON") != "") rocno++;
                e.P["NIVELETA"] = "MIN"; odseki++;
            }
            else if (e.Vrsta == "JASEK" && Vrednost(e, "KD") != "") rocno++;
        }
        // Returns before writing anything, so a scope with only JASEK elements leaves the drawing
        // unchanged.
        if (odseki == 0) return "Med izbranimi ni odsekov kanala.";
        // The whole scope is passed to Zapisi, including JASEK elements that were not changed.
        Zapisi(db, del);
        // Elements are read again so that Izracunaj sees the values just written.
        string izracun = Izracunaj(doc, Preberi(db), false, null);
        if (izracun == null) return null;
        // Example: with 5 segments and 2 manual values the text is "Minimalni nakloni: 5 odsekov,
        // rocno vpisanih kot in naklonov ostane 2. " followed by the Izracunaj message.
        return "Minimalni nakloni: " + odseki.ToString(CultureInfo.InvariantCulture) + " odsekov"
            + (rocno > 0 ? ", rocno vpisanih kot in naklonov ostane " + rocno.ToString(CultureInfo.InvariantCulture) : "") + ". " + izracun;
    }


    /// <summary>
    /// Every matching entity gets the same values, so a profile whose data sits on several entities
    /// stays consistent; the PROFIL comparison is case-sensitive.
    /// </summary>
    private static void ZapisiProfil(Database db, ProfilKanala pr)
    {
        using (Acad.DocumentManager.MdiActiveDocument.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null || !ent.Layer.StartsWith("ZR-KAN-PROFIL", StringComparison.OrdinalIgnoreCase)) continue;
                Dictionary<string, string> p = Podatki.Slovar(ent);
                string v, o;
                if (!p.TryGetValue("VRSTA", out v) || v != "PROFIL") continue;
                if (!p.TryGetValue("PROFIL", out o) || o != pr.Oznaka) continue;
                p["MH"] = Stev(pr.Mh);
                p["MV"] = Stev(pr.Mv);
                p["PISAVA"] = Stev(pr.Pisava);
                p["PISAVA_N"] = Stev(pr.PisavaNaslova);
                // A null Vrstice is stored as "", which ProfiliVRisbi reads back as null.
                p["VRSTICE"] = pr.Vrstice == null ? "" : string.Join(",", pr.Vrstice);
                // Missing optional values are stored as "" and are read back as null by
                // ProfiliVRisbi.
                p["Z_OD"] = pr.ZOd.HasValue ? Stev(pr.ZOd.Value) : "";
                p["PISAVA_K"] = pr.PisavaKot.HasValue ? Stev(pr.PisavaKot.Value) : "";
                p["Z_DO"] = pr.ZDo.HasValue ? Stev(pr.ZDo.Value) : "";
                // A non-null but empty list is stored as "-", which ProfiliVRisbi splits into an
                // empty list instead of null, so the two cases survive a round trip.
                if (pr.Vrstice != null && p["VRSTICE"] == "") p["VRSTICE"] = "-";
                // The entity was opened for read during the scan and must be upgraded before XData
                // can be set.
                ent.UpgradeOpen();
                ent.XData = XData(p);
            }
            tr.Commit();
        }
    }


    [CommandMethod("ZRKANALOSVEZI")]
    public static void Osvezi()
    {
        // These checks run before the active document is touched, and each one can end the
        // command.
        if (!Prijava.Zahtevaj()) return;
        Autodesk.AutoCAD.ApplicationServices.Document doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        if (!Dovoljeno(ed)) return;
        Database db = doc.Database;
        // Odseke najprej pripni na premaknjene jaske, nato elemente preberi znova.
        int premicki = PripniOdseke(db, Preberi(db));
        if (premicki > 0) ed.WriteMessage("\nKrajisca " + premicki.ToString(CultureInfo.InvariantCulture) + " odsekov so pripeta na premaknjene jaske.");
        string s = Izracunaj(doc, Preberi(db), false, null);
        // The message is reworded for command-line output.
        if (s != null) ed.WriteMessage("\n" + s.Replace(" ko zapres okno", " ob koncu ukaza") + "\n");
    }

    // Krajisca odsekov, ki niso vec na nobenem jasku, pripne na najblizji
    // prosti jasek. Vrne stevilo popravkov.
    private static int PripniOdseke(Database db, List<Element> elementi)
    {
        List<Element> jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
        // Indexes in tocke line up with jaski, so a returned index names the same JASEK in both
        // lists.
        List<Tc> tocke = jaski.Select(j => new Tc(j.X, j.Y)).ToList();
        HashSet<int> zasedeni = new HashSet<int>();
        List<Element> odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
        // First pass marks every JASEK that lies within DopustPovezave of any ODSEK endpoint as
        // taken.
        foreach (Element o in odseki)
            foreach (Tc t in new[] { Vtc(o.Tocke[0]), Vtc(o.Tocke[o.Tocke.Count - 1]) })
            {
                int i = KanalJedro.NajblizjiJasek(tocke, t, KanalJedro.DopustPovezave);
                if (i >= 0) zasedeni.Add(i);
            }
        List<int> prost = Enumerable.Range(0, jaski.Count).Where(i => !zasedeni.Contains(i)).ToList();
        // With no free JASEK there is nothing to attach to, and the transaction is never started.
        if (prost.Count == 0) return 0;
        int n = 0;
        using (Acad.DocumentManager.MdiActiveDocument.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (Element o in odseki)
                for (int k = 0; k < 2; k++)
                {
                    int i = k == 0 ? 0 : o.Tocke.Count - 1;
                    Tc t = Vtc(o.Tocke[i]);
                    // Endpoints that are already within tolerance of a JASEK stay as they are.
                    if (KanalJedro.NajblizjiJasek(tocke, t, KanalJedro.DopustPovezave) >= 0) continue;
                    // The chosen JASEK is not removed from prost, so two loose endpoints can both
                    // move to the same nearest free JASEK; prost is non-empty here because of the
                    // earlier return.
                    int najblizji = prost.OrderBy(j => tocke[j].Do(t)).First();
                    ((Polyline)tr.GetObject(o.Id, OpenMode.ForWrite)).SetPointAt(i, new Autodesk.AutoCAD.Geometry.Point2d(tocke[najblizji].X, tocke[najblizji].Y));
                    // The in-memory point is kept equal to the polyline vertex just set.
                    o.Tocke[i] = new Autodesk.AutoCAD.Geometry.Point2d(tocke[najblizji].X, tocke[najblizji].Y);
                    n++;
                }
            tr.Commit();
        }
        return n;
    }


    /// <summary>
    /// Maps each ZA value to {X, Y, SX, SY, SKOT} from block references whose VIR equals Vir and
    /// whose VRSTA is OZNAKA; keys ignore case, and a later duplicate overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, double[]> OdmikiOznak(Database db)
    {
        Dictionary<string, double[]> znaki = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                BlockReference b = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (b == null) continue;
                Dictionary<string, string> p = Podatki.Slovar(b);
                string v, vr, z;
                if (!p.TryGetValue("VIR", out v) || v != Vir) continue;
                if (!p.TryGetValue("VRSTA", out vr) || vr != "OZNAKA") continue;
                if (!p.TryGetValue("ZA", out z) || z == "") continue;
                double? sx = Stevilo(p.TryGetValue("SX", out string sxTekst) ? sxTekst : "");
                double? sy = Stevilo(p.TryGetValue("SY", out string syTekst) ? syTekst : "");
                // References lacking a numeric SX or SY are skipped, while a missing SKOT defaults
                // to 0.
                if (sx == null || sy == null) continue;
                double kot = Stevilo(p.TryGetValue("SKOT", out string kotTekst) ? kotTekst : "") ?? 0.0;
                znaki[z] = new[] { b.Position.X, b.Position.Y, sx.Value, sy.Value, kot };
            }
            tr.Commit();
        }
        return znaki;
    }


    /// <summary>
    /// Builds one ProfilKanala per distinct PROFIL value found on entities whose VIR equals Vir and
    /// whose VRSTA is PROFIL.
    /// </summary>
    private static List<ProfilKanala> ProfiliVRisbi(Database db)
    {
        List<ProfilKanala> sez = new List<ProfilKanala>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                Dictionary<string, string> p = Podatki.Slovar(ent);
                string v, vr;
                if (!p.TryGetValue("VIR", out v) || v != Vir) continue;
                if (!p.TryGetValue("VRSTA", out vr) || vr != "PROFIL") continue;
                string Polje(string kljuc) => p.TryGetValue(kljuc, out string vrednost) ? vrednost : "";
                string oznaka = Polje("PROFIL");
                // Empty labels are skipped, and for labels that differ only in case the first
                // entity found wins.
                if (oznaka == "" || sez.Any(x => x.Oznaka.Equals(oznaka, StringComparison.OrdinalIgnoreCase))) continue;
                sez.Add(new ProfilKanala
                {
                    Oznaka = oznaka, Od = Polje("OD"),
                    X = Stevilo(Polje("X")) ?? 0.0, Y = Stevilo(Polje("Y")) ?? 0.0,
                    Mh = Stevilo(Polje("MH")) ?? 1000.0, Mv = Stevilo(Polje("MV")) ?? 100.0,
                    Pisava = Stevilo(Polje("PISAVA")) ?? 2.5, PisavaNaslova = Stevilo(Polje("PISAVA_N")) ?? 3.5,
                    ZOd = Polje("Z_OD") == "" ? null : Stevilo(Polje("Z_OD")),
                    PisavaKot = Polje("PISAVA_K") == "" ? null : Stevilo(Polje("PISAVA_K")),
                    ZDo = Polje("Z_DO") == "" ? null : Stevilo(Polje("Z_DO")),
                    Vrstice = Polje("VRSTICE") == "" ? null : Polje("VRSTICE").Split(new[] { ',', '-' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                });
            }
            tr.Commit();
        }
        return sez;
    }


    /// <summary>
    /// Ids are collected in a read-only transaction and deleted afterwards by Pobrisi; any entity
    /// on a ZR-KAN-PROFIL layer with an exactly equal PROFIL value is included, whatever its VRSTA.
    /// </summary>
    private static void PobrisiProfil(Database db, string oznaka)
    {
        List<ObjectId> ids = new List<ObjectId>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                string v;
                if (!ent.Layer.StartsWith("ZR-KAN-PROFIL", StringComparison.OrdinalIgnoreCase)) continue;
                if (!Podatki.Slovar(ent).TryGetValue("PROFIL", out v) || v != oznaka) continue;
                ids.Add(id);
            }
            tr.Commit();
        }
        Pobrisi(db, ids);
    }


    private static PrivzetoDotoka Nastavitve() { return PrivzetoDotoka.Preberi(PotNastavitev()); }



    private static void UrediSloje(Database db)
    {
        using (Acad.DocumentManager.MdiActiveDocument.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                LayerTableRecord lr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                short zelena = BarvaSloja(lr.Name);
                // Slojev brez predpisane barve se ne dotikamo.
                if (zelena == 0 || lr.Color.ColorIndex == zelena) continue;
                lr.UpgradeOpen();
                lr.Color = Color.FromColorIndex(ColorMethod.ByAci, zelena);
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Rules are checked in order, so an entry in BarveProfila wins first, and "-TLACNI" wins over
    /// the F and M prefixes, e.g. "ZR-KAN-F-TLACNI" gets 1, not 25; 0 means no rule.
    /// </summary>
    private static short BarvaSloja(string ime)
    {
        if (BarveProfila.TryGetValue(ime, out short barva)) return barva;
        if (ime.StartsWith("ZR-KAN-", StringComparison.OrdinalIgnoreCase) && ime.IndexOf("-TLACNI", StringComparison.OrdinalIgnoreCase) >= 0) return 1;       // rdeca: tlacni kanal
        if (ime.StartsWith("ZR-KAN-F-", StringComparison.OrdinalIgnoreCase)) return 25;              // fekalni kanal
        if (ime.StartsWith("ZR-KAN-M-", StringComparison.OrdinalIgnoreCase)) return 4;               // ciana: meteorni kanal
        return 0;
    }

    // ---- blok jaska ----------------------------------

    private static ObjectId BlokJaskaZa(Transaction tr, Database db, double dn, double stena)
    {
        // The name uses the rounded dn, so 399.6 and 400.4 both map to "ZR_KAN_JASEK_400"; once
        // the block exists, the stena of later calls is ignored.
        string ime = "ZR_KAN_JASEK_" + ((int)Math.Round(dn)).ToString(CultureInfo.InvariantCulture);
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(ime)) return bt[ime];
        // The table may already be open for write in this transaction, so it is upgraded only when
        // needed.
        if (!bt.IsWriteEnabled) bt.UpgradeOpen();
        BlockTableRecord blok = new BlockTableRecord { Name = ime };
        ObjectId id = bt.Add(blok);
        tr.AddNewlyCreatedDBObject(blok, true);
        // Example: dn 1000 gives an inner radius of 0.5, and with stena 0.2 the outer circle has
        // radius 0.7.
        double notr = dn / 2000.0;                 // notranji polmer v m
        foreach (double r in new[] { notr, notr + stena })
        {
            // Layer "0" and colour index 0 (ByBlock) let each insert show the layer and colour of
            // its block reference.
            Circle krog = new Circle(Point3d.Origin, Vector3d.ZAxis, r) { Layer = "0", ColorIndex = 0 };
            blok.AppendEntity(krog); tr.AddNewlyCreatedDBObject(krog, true);
        }
        return id;
    }

    /// <summary>
    /// Works like BlokJaskaZa, but with a fixed name and fixed geometry: a circle of radius 0.15
    /// plus a point at the origin.
    /// </summary>
    private static ObjectId BlokLomaZa(Transaction tr, Database db)
    {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(BlokLoma)) return bt[BlokLoma];
        if (!bt.IsWriteEnabled) bt.UpgradeOpen();
        BlockTableRecord blok = new BlockTableRecord { Name = BlokLoma };
        ObjectId id = bt.Add(blok);
        tr.AddNewlyCreatedDBObject(blok, true);
        Circle krog = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.15) { Layer = "0", ColorIndex = 0 };
        blok.AppendEntity(krog); tr.AddNewlyCreatedDBObject(krog, true);
        DBPoint piko = new DBPoint(Point3d.Origin) { Layer = "0", ColorIndex = 0 };
        blok.AppendEntity(piko); tr.AddNewlyCreatedDBObject(piko, true);
        return id;
    }
}
}
