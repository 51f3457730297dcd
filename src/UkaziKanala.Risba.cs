/*
 * Reads model-space entities whose attached data names this source, turns them into Element
 * records, writes their key/value dictionaries back as XData, and serializes them into a JSON
 * model with "jaski" and "odseki" arrays. Preberi produces the Element list, Model turns it into
 * JSON text, and Zapisi stores each Element's P dictionary back on its entity. Zapisi depends on
 * Registriraj running first inside the same transaction. The remaining helpers erase entities by
 * layer or id, zoom the view onto a set of entities, edit polyline vertices, read typed values at
 * the command line, and handle the exchange folder and its message file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Galtalio;

public static partial class UkaziKanala
{
    /// <summary>
    /// Builds the JSON by hand. Elements whose Vrsta is JASEK go into "jaski" and those whose Vrsta
    /// is ODSEK go into "odseki", each in list order. Text goes through Niz, and numbers go through
    /// StevAliNull, which writes null for empty or unparsable values.
    /// </summary>
    private static string Model(List<Element> elementi, string dodatno)
    {
        var b = new StringBuilder("{\"jaski\":[");
        // The prvi flag puts a comma before every object except the first, so a kind with no
        // elements gives an empty array "[]".
        var prvi = true;
        foreach (var j in elementi.Where(e => e.Vrsta == "JASEK"))
        {
            if (!prvi) b.Append(',');
            prvi = false;
            // The flags ni_jasek and kotiraj are true only for the exact value "1"; anything else,
            // or a missing key, gives false. The nested zadrzevalnik and crpalisce objects are
            // always written, even when every member inside them is null.
            b.Append("{\"id\":").Append(Niz(j.Rocaj))
                .Append(",\"ime\":").Append(Niz(DolgoIme(j)))
                .Append(",\"kratko\":").Append(Niz(Vrednost(j, "IME")))
                .Append(",\"kanal\":").Append(Niz(Vrednost(j, "KANAL")))
                .Append(",\"x\":").Append(Stev(j.X)).Append(",\"y\":").Append(Stev(j.Y))
                .Append(",\"kp\":").Append(StevAliNull(Vrednost(j, "KP")))
                .Append(",\"kd\":").Append(StevAliNull(Vrednost(j, "KD")))
                .Append(",\"kt\":").Append(StevAliNull(Vrednost(j, "KT")))
                .Append(",\"dn_jaska\":").Append(StevAliNull(Vrednost(j, "DN_JASKA")))
                .Append(",\"ni_jasek\":").Append(Vrednost(j, "NI_JASEK") == "1" ? "true" : "false")
                .Append(",\"kotiraj\":").Append(Vrednost(j, "KOTIRAJ") == "1" ? "true" : "false")
                .Append(",\"tip\":").Append(Niz(Vrednost(j, "TIP")))
                .Append(",\"zadrzevalnik\":{\"qdu\":").Append(StevAliNull(Vrednost(j, "Z_QDU")))
                .Append(",\"n\":").Append(StevAliNull(Vrednost(j, "Z_N")))
                .Append(",\"fz\":").Append(StevAliNull(Vrednost(j, "Z_FZ")))
                .Append(",\"vrsta\":").Append(Niz(Vrednost(j, "Z_VRSTA")))
                .Append(",\"a\":").Append(StevAliNull(Vrednost(j, "Z_A")))
                .Append(",\"h\":").Append(StevAliNull(Vrednost(j, "Z_H")))
                .Append(",\"dn\":").Append(StevAliNull(Vrednost(j, "Z_DN")))
                .Append(",\"l\":").Append(StevAliNull(Vrednost(j, "Z_L")))
                .Append(",\"v\":").Append(StevAliNull(Vrednost(j, "Z_V"))).Append('}')
                .Append(",\"crpalisce\":{\"vrsta\":").Append(Niz(Vrednost(j, "C_VRSTA")))
                .Append(",\"q\":").Append(StevAliNull(Vrednost(j, "C_Q")))
                .Append(",\"st\":").Append(StevAliNull(Vrednost(j, "C_ST"))).Append('}')
                .Append(",\"sistem\":").Append(Niz(Vrednost(j, "SISTEM"))).Append('}');
        }

        // Closing the first array and opening the second in one append keeps the JSON valid, and
        // prvi is reset for the second loop.
        b.Append("],\"odseki\":[");
        prvi = true;
        foreach (var o in elementi.Where(e => e.Vrsta == "ODSEK"))
        {
            if (!prvi) b.Append(',');
            prvi = false;
            // Vertices become nested pairs, so (1,2) and (3.5,4) give [[1,2],[3.5,4]]. The ploskve
            // array is parsed from the PLOSKVE value, and each entry's psi is written as null when
            // it has no value.
            b.Append("{\"id\":").Append(Niz(o.Rocaj))
                .Append(",\"tocke\":[").Append(string.Join(",",
                    o.Tocke.Select(t => Tocka(t.X, t.Y)))).Append(']')
                .Append(",\"sistem\":").Append(Niz(Vrednost(o, "SISTEM")))
                .Append(",\"material\":").Append(Niz(Vrednost(o, "MATERIAL")))
                .Append(",\"razred\":").Append(Niz(Vrednost(o, "RAZRED")))
                .Append(",\"dn\":").Append(StevAliNull(Vrednost(o, "DN")))
                .Append(",\"kb\":").Append(StevAliNull(Vrednost(o, "KB")))
                .Append(",\"kanal\":").Append(Niz(Vrednost(o, "KANAL")))
                .Append(",\"pe\":").Append(StevAliNull(Vrednost(o, "PE")))
                .Append(",\"ploskve\":[").Append(string.Join(",",
                    Ploskev.Preberi(Vrednost(o, "PLOSKVE")).Select(pl =>
                        "{\"vrsta\":" + Niz(pl.Vrsta) + ",\"m2\":" + Stev(pl.M2) +
                        ",\"psi\":" + (pl.Psi == null ? "null" : Stev(pl.Psi.Value)) + "}")))
                .Append(']')
                .Append(",\"zaposleni\":").Append(StevAliNull(Vrednost(o, "ZAPOSLENI")))
                .Append(",\"q_dodatni\":").Append(StevAliNull(Vrednost(o, "Q_DODATNI")))
                .Append(",\"povrsina_ha\":").Append(StevAliNull(Vrednost(o, "POVRSINA")))
                .Append(",\"psi\":").Append(StevAliNull(Vrednost(o, "PSI")))
                .Append(",\"naklon\":").Append(StevAliNull(Vrednost(o, "NAKLON")))
                .Append(",\"kd_kon\":").Append(StevAliNull(Vrednost(o, "KD_KON")))
                .Append(",\"omrezje\":").Append(Niz(Vrednost(o, "OMREZJE")))
                .Append(",\"zahtevni\":").Append(Vrednost(o, "ZAHTEVNI") == "1" ? "true" : "false")
                .Append(",\"niveleta\":").Append(Niz(Vrednost(o, "NIVELETA")))
                .Append(",\"globina_temena\":").Append(StevAliNull(Vrednost(o, "GLOBINA_TEMENA"))).Append('}');
        }

        b.Append(']');
        // The dodatno text must be one or more complete "name":value members with no leading
        // comma. For example, "\"x\":1" gives {...,"odseki":[...],"x":1}. Null or empty dodatno
        // adds nothing.
        if (!string.IsNullOrEmpty(dodatno)) b.Append(',').Append(dodatno);
        b.Append('}');
        return b.ToString();
    }

    // branje in pisanje objektov -----------------------------------------------------------

    private static List<Element> Preberi(Database db)
    {
        // Keeps only entities whose data has VIR equal to Vir. A JASEK counts only when it is a
        // block reference, which supplies its insertion X and Y. An ODSEK counts only when it is a
        // Polyline, whose vertex X and Y are kept while Z and bulges are dropped. Anything else is
        // skipped, even when VIR matches.
        var seznam = new List<Element>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity en) continue;
                var p = Podatki.Slovar(en);
                if (!p.TryGetValue("VIR", out var vir) || vir != Vir) continue;
                p.TryGetValue("VRSTA", out var vrsta);
                // The handle's text form becomes Rocaj, which Model writes out as the JSON id.
                var el = new Element { Id = id, Rocaj = id.Handle.ToString(), Vrsta = vrsta ?? "", P = p };
                if (vrsta == "JASEK" && en is BlockReference br)
                {
                    el.X = br.Position.X;
                    el.Y = br.Position.Y;
                }
                else if (vrsta == "ODSEK" && en is Polyline pl)
                {
                    for (var i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var t = pl.GetPoint3dAt(i);
                        el.Tocke.Add(new Point2d(t.X, t.Y));
                    }
                }
                else continue;
                seznam.Add(el);
            }
            tr.Commit();
        }
        return seznam;
    }

    /// <summary>
    /// The document lock is taken from the active document, so db is expected to belong to it. The
    /// registered application name must exist before XData referencing it can be set, so
    /// Registriraj runs first.
    /// </summary>
    private static void Zapisi(Database db, List<Element> elementi)
    {
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            Registriraj(tr, db);
            foreach (var el in elementi)
            {
                // This replaces the entity's XData with the full P dictionary. An entity that
                // cannot be opened for write throws, and the empty catch skips it so the remaining
                // entities are still written.
                try { ((Entity)tr.GetObject(el.Id, OpenMode.ForWrite)).XData = XData(el.P); }
                catch (Exception) { }
            }
            tr.Commit();
        }
    }

    // model <-> XData -------------------------------------------------------------------------

    /// <summary>Slovar brez izračunanih vrednosti (ključi s pripono _IZR).</summary>
    private static Dictionary<string, string> BrezRezultatov(Dictionary<string, string> p) =>
        p.Where(k => !k.Key.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The XData starts with the 1001 application name and a VIR line taken from Vir, not from P.
    /// Every other non-empty key follows as "key=value", sorted ordinally, so the order does not
    /// depend on dictionary order. For example, {KP="312.5", A=""} adds only "KP=312.5".
    /// </summary>
    private static ResultBuffer XData(Dictionary<string, string> p)
    {
        var skroj = new List<TypedValue> { new(1001, Aplikacija), new(1000, "VIR=" + Vir) };
        foreach (var k in p.Keys.Where(k => k != "VIR").OrderBy(k => k, StringComparer.Ordinal))
        {
            var v = p[k];
            if (!string.IsNullOrEmpty(v))
            {
                var vrstica = k + "=" + v;
                // A line longer than 250 characters is cut there, so a long value is stored
                // truncated.
                if (vrstica.Length > 250) vrstica = vrstica[..250];
                skroj.Add(new TypedValue(1000, vrstica));
            }
        }
        return new ResultBuffer(skroj.ToArray());
    }

    /// <summary>
    /// Adds the RegAppTableRecord only when the name is missing, upgrading the table to write only
    /// in that case. The caller's transaction must then be committed for the new record to persist.
    /// </summary>
    private static void Registriraj(Transaction tr, Database db)
    {
        var tabela = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (tabela.Has(Aplikacija)) return;
        tabela.UpgradeOpen();
        var zapis = new RegAppTableRecord { Name = Aplikacija };
        tabela.Add(zapis);
        tr.AddNewlyCreatedDBObject(zapis, true);
    }

    // brisanje ---------------------------------------------------------------------------------

    private static void Pobrisi(Database db, IEnumerable<string> sloji)
    {
        // Layer names are matched case-insensitively. Each model-space entity on one of those
        // layers is erased, and an entity that throws while being upgraded or erased is skipped.
        var skupno = new HashSet<string>(sloji, StringComparer.OrdinalIgnoreCase);
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity en) continue;
                if (!skupno.Contains(en.Layer)) continue;
                try { en.UpgradeOpen(); en.Erase(); }
                catch (Exception) { }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Null ids are skipped, objects that are not entities are ignored through the as cast, and an
    /// error on one id does not stop the rest.
    /// </summary>
    private static void Pobrisi(Database db, IEnumerable<ObjectId> ids)
    {
        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (id.IsNull) continue;
                try { (tr.GetObject(id, OpenMode.ForWrite) as Entity)?.Erase(); }
                catch (Exception) { }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Returns the largest handle value among model-space entities, or 0 when model space is empty.
    /// </summary>
    private static long NajvecjiRocaj(Database db)
    {
        long najvec = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (id.Handle.Value > najvec) najvec = id.Handle.Value;
            tr.Commit();
        }
        return najvec;
    }

    // pogled ---------------------------------------------------------------------------------

    internal static void Pokazi(Editor ed, Database db, List<ObjectId> ids)
    {
        // An empty list leaves both the view and the selection unchanged.
        if (ids.Count == 0) return;
        // The bounds start inverted so the first extents replace them. If no entity yields
        // extents, minX stays above maxX and the check below returns early.
        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                try
                {
                    var e = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    minX = Math.Min(minX, e.MinPoint.X); minY = Math.Min(minY, e.MinPoint.Y);
                    maxX = Math.Max(maxX, e.MaxPoint.X); maxY = Math.Max(maxY, e.MaxPoint.Y);
                }
                catch (Exception) { }
            }
            tr.Commit();
        }
        if (minX > maxX) return;
        // The margin is the larger of 15 units and a quarter of the longer side. Extents of 100 by
        // 40 get 25 on each side, giving a 150 by 90 window. Extents of 20 by 10 get 15, giving a
        // 50 by 40 window.
        var rob = Math.Max(15, 0.25 * Math.Max(maxX - minX, maxY - minY));
        minX -= rob; minY -= rob; maxX += rob; maxY += rob;
        using (var ogled = ed.GetCurrentView())
        {
            // The product maps display coordinates of the current view to WCS. Its inverse maps
            // the WCS corners into the view's own plane, so twisted or non-plan views are handled.
            var wcsUcs = (Matrix3d.Rotation(-ogled.ViewTwist, ogled.ViewDirection, ogled.Target) *
                          Matrix3d.Displacement(ogled.Target - Point3d.Origin) *
                          Matrix3d.PlaneToWorld(ogled.ViewDirection)).Inverse();
            var levo = new Point3d(minX, minY, 0).TransformBy(wcsUcs);
            var desno = new Point3d(maxX, maxY, 0).TransformBy(wcsUcs);
            ogled.CenterPoint = new Point2d((levo.X + desno.X) / 2, (levo.Y + desno.Y) / 2);
            ogled.Width = Math.Abs(desno.X - levo.X);
            ogled.Height = Math.Abs(desno.Y - levo.Y);
            ed.SetCurrentView(ogled);
        }
        // The ids are selected after the zoom so they appear as the implied selection.
        ed.SetImpliedSelection(ids.ToArray());
    }

    /// <summary>
    /// Copies each vertex's X and Y into a Tc and drops Z.
    /// </summary>
    internal static List<Tc> Tocke(Polyline pl)
    {
        var seznam = new List<Tc>();
        for (var i = 0; i < pl.NumberOfVertices; i++) { var t = pl.GetPoint3dAt(i); seznam.Add(new Tc(t.X, t.Y)); }
        return seznam;
    }

    /// <summary>
    /// Surplus vertices are removed from the end first, then existing vertices are overwritten with
    /// a zero bulge so every segment is straight, and any further points are appended with zero
    /// widths. Five vertices with three points removes indices 4 and 3 and then resets 0 to 2. The
    /// polyline must be open for write.
    /// </summary>
    internal static void NastaviTocke(Polyline pl, IList<Tc> t)
    {
        while (pl.NumberOfVertices > t.Count) pl.RemoveVertexAt(pl.NumberOfVertices - 1);
        for (var i = 0; i < t.Count; i++)
        {
            var p = new Point2d(t[i].X, t[i].Y);
            if (i < pl.NumberOfVertices) { pl.SetPointAt(i, p); pl.SetBulgeAt(i, 0); }
            else pl.AddVertexAt(i, p, 0, 0, 0);
        }
    }

    private static Tc Vtc(Point2d p) => new Tc(p.X, p.Y);

    /// <summary>
    /// Applies ucs to the point as given and drops Z. Ucs below applies the inverse, so the two
    /// undo each other for points with zero Z.
    /// </summary>
    private static Tc Wcs(Point3d ucsTocka, Matrix3d ucs)
    {
        var t = ucsTocka.TransformBy(ucs);
        return new Tc(t.X, t.Y);
    }

    private static Point3d Ucs(Tc t, Matrix3d ucs) => new Point3d(t.X, t.Y, 0).TransformBy(ucs.Inverse());

    /// <summary>
    /// Compares the result of Do for the point and the element's X and Y against
    /// KanalJedro.DopustPovezave, inclusive.
    /// </summary>
    private static bool NaJasku(Point2d t, Element j) => Vtc(t).Do(new Tc(j.X, j.Y)) <= KanalJedro.DopustPovezave;
    /// <summary>
    /// True only when NI_JASEK is exactly "1", the same test Model uses for ni_jasek.
    /// </summary>
    private static bool JeLom(Element j) => Vrednost(j, "NI_JASEK") == "1";
    /// <summary>
    /// These static fields live as long as the class is loaded, so their values carry over from one
    /// call to the next.
    /// </summary>
    private static int _merilo = 500;
    private static double _pisavaOznak = 2;
    private static int _meriloH = 1000;
    private static int _meriloV = 100;
    private static NastavitveNovegaKanala _zadnje = new();
    private static string _zavihek = "JASKI";
    private static string _iskanje = "";
    private static long _prejNovi = -1;

    /// <summary>Predpona imena pred prvo števko (A3 → A), sicer predpona sistema.</summary>
    private static string Predpona(string ime, string sistem)
    {
        // Takes the characters before the first digit: "A3" gives "A" and "KAN12B" gives "KAN". A
        // name starting with a digit, or a null name, gives an empty prefix, which falls back to
        // KanalJedro.Predpona for the system.
        var pre = new string((ime ?? "").TakeWhile(c => !char.IsDigit(c)).ToArray());
        return pre != "" ? pre : KanalJedro.Predpona(sistem);
    }

    /// <summary>
    /// These six keys match ODSEK fields that Model writes out.
    /// </summary>
    private static readonly string[] KljuciDotoka =
        ["PE", "ZAPOSLENI", "Q_DODATNI", "POVRSINA", "PSI", "PLOSKVE"];

    /// <summary>
    /// Maps profile layer names to short color numbers, looked up without regard to case.
    /// </summary>
    private static readonly Dictionary<string, short> BarveProfila = new(StringComparer.OrdinalIgnoreCase)
    {
        { "ZR-KAN-PROFIL-JASKI", 1 },
        { "ZR-KAN-PROFIL-ORDINATE", 1 },
        { "ZR-KAN-PROFIL-KOTE", 253 },
        { "ZR-KAN-PROFIL-TEREN", 96 },
        { "ZR-KAN-PROFIL-CEV-F", 25 },
        { "ZR-KAN-PROFIL-CEV-M", 4 },
        { "ZR-KAN-PROFIL-CEV-TLACNI", 1 }
    };

    /// <summary>
    /// A missing key or a null value both give "", so callers can compare to "1" or parse the
    /// result without null checks.
    /// </summary>
    private static string Vrednost(Element e, string kljuc) =>
        e.P.TryGetValue(kljuc, out var v) ? v ?? "" : "";

    // vnos --------------------------------------------------------------------------------

    private static string Beseda(Editor ed, string poziv, string[] besede, string privzeto)
    {
        // Pressing Enter (None) returns privzeto, OK returns the chosen keyword or privzeto if
        // that is null, and cancel or any other status returns null.
        var opt = new PromptKeywordOptions(poziv);
        foreach (var b in besede) opt.Keywords.Add(b);
        opt.Keywords.Default = privzeto;
        opt.AllowNone = true;
        var r = ed.GetKeywords(opt);
        return r.Status == PromptStatus.None ? privzeto : r.Status == PromptStatus.OK ? r.StringResult ?? privzeto : null;
    }

    /// <summary>Pozitivno celo število s privzeto vrednostjo; ob preklicu -1.</summary>
    private static int Celo(Editor ed, string poziv, int privzeto)
    {
        // The prompt rejects zero and negative numbers, so the -1 returned on cancel cannot be
        // mistaken for a valid entry.
        var opt = new PromptIntegerOptions(poziv + " <" + privzeto + ">: ") { AllowNone = true, AllowNegative = false, AllowZero = false };
        var r = ed.GetInteger(opt);
        return r.Status == PromptStatus.None ? privzeto : r.Status == PromptStatus.OK ? r.Value : -1;
    }

    /// <summary>
    /// The default is shown with the "0.0#" format, so 2 appears as "2.0". Enter returns the
    /// default without a range check, cancel returns -1, and a value outside the inclusive range
    /// prints a message and prompts again.
    /// </summary>
    private static double Decimalno(Editor ed, string poziv, double privzeto, double najmanj, double najvec)
    {
        var opt = new PromptDoubleOptions(poziv + " <" +
            privzeto.ToString("0.0#", CultureInfo.InvariantCulture) + ">: ")
            { AllowNone = true, AllowNegative = false, AllowZero = false };
        while (true)
        {
            var r = ed.GetDouble(opt);
            if (r.Status == PromptStatus.None) return privzeto;
            if (r.Status != PromptStatus.OK) return -1;
            if (r.Value >= najmanj && r.Value <= najvec) return r.Value;
            ed.WriteMessage("\nVrednost mora biti med " + najmanj.ToString("0.#", CultureInfo.InvariantCulture) +
                " in " + najvec.ToString("0.#", CultureInfo.InvariantCulture) + " mm.");
        }
    }

    // JSON ---------------------------------------------------------------------------------

    private static double? Stevilo(string s) => KanalJedro.Stevilo(s);
    /// <summary>
    /// Uses invariant culture with at most three decimals and drops trailing zeros: 12.34567 gives
    /// "12.346" and 5 gives "5". The decimal separator is always a point.
    /// </summary>
    private static string Stev(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string StevAliNull(string s) => Stevilo(s) is { } v ? Stev(v) : "null";
    private static string Tocka(double x, double y) => "[" + Stev(x) + "," + Stev(y) + "]";

    private static string Niz(string s)
    {
        var b = new StringBuilder("\"");
        foreach (var ch in s ?? "")
        {
            if (ch == '"' || ch == '\\') b.Append('\\').Append(ch);
            else if (ch < ' ') b.Append("\\u").Append(((int)ch).ToString("x4"));
            else b.Append(ch);
        }
        return b.Append('"').ToString();
    }

    // povratna zanka -------------------------------------------------------------------------

    private static string MapaIzhoda()
    {
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        var m = Galtalio.Profil.MapaIzmenjave(Katalog.Koren());
        Directory.CreateDirectory(m);
        return m;
    }
    /// <summary>
    /// For example, "out/risba.dxf" gives "out/risba_sporocilo.txt". A name with no folder gives
    /// the bare file name.
    /// </summary>
    private static string Sporocilo(string dxf) => Path.Combine(Path.GetDirectoryName(dxf) ?? "",
        Path.GetFileNameWithoutExtension(dxf) + "_sporocilo.txt");
    /// <summary>
    /// Files that are missing are skipped, and I/O or access errors are ignored, so the loop always
    /// reaches the last path.
    /// </summary>
    private static void Pobrisi(params string[] poti)
    {
        foreach (var p in poti)
            try { if (File.Exists(p)) File.Delete(p); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The file is read as UTF-8, each line is printed on a new line, and a final newline is added.
    /// A missing file prints nothing.
    /// </summary>
    private static void Izpisi(Editor ed, string pot)
    {
        if (!File.Exists(pot)) return;
        foreach (var vrstica in File.ReadAllLines(pot, Encoding.UTF8)) ed.WriteMessage("\n" + vrstica);
        ed.WriteMessage("\n");
    }

    /// <summary>
    /// One entity as read by Preberi. X and Y are filled only for JASEK, Tocke only for ODSEK, and
    /// P holds the key/value data that Zapisi writes back.
    /// </summary>
    private sealed class Element
    {
        public ObjectId Id;
        public Dictionary<string, string> P;
        public double X;
        public double Y;
        public string Rocaj = "";
        public string Vrsta = "";
        public List<Point2d> Tocke = new();
    }
}
