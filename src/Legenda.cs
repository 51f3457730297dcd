using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Galtalio;

/// <summary>
/// Legenda: na izbrano mesto v risbi izriše preglednico slojev z vzorci
/// črt in polnil ter njihovimi nazivi. Legenda nastane iz slojev v risbi,
/// ki nosijo objekte; vsak tak sloj dobi svojo vrstico.
///
/// Legenda se izriše na ločenem sloju ZR-LEGENDA.
/// Na ploskvah je vzorec polnila, na črtah odsek črte.
/// </summary>
public static class Legenda
{
    public const string Sloj = "ZR-LEGENDA";

    /// <summary>Pripona sloja šrafure; tak sloj nima svoje vrstice.</summary>
    private const string SufiksSrafure = "-SRAF";

    /// <summary>Predpone slojev in naslovi blokov legende.</summary>
    private static readonly (string Predpona, string Naslov)[] Bloki =
    {
        ("KAT-", "LEGENDA"),
        ("GJI", "LEGENDA INFRASTRUKTURE"),
        ("VODE-", "LEGENDA VODA"),
        ("NRP", "LEGENDA NAMENSKE RABE"),
    };

    /// <summary>Pripone in predpone slojev, ki v legendi nimajo svoje vrstice.</summary>
    private static readonly string[] Pripone = { "-OBJ", "-SRAF", "-ST", "-TEKST", "-IME", "-OZNAKE" };
    private static readonly string[] Predpone = { "ZR-", "DOF" };

    /// <summary>
    /// Slogi v risbi, razporejeni v bloke; vsak blok s svojim naslovom.
    /// Zloži se iz vklopljenih in neza­mrznjenih slojev z objekti v modelnem
    /// prostoru. Vrstica nosi ime, barvo, tip črte in debelino sloja ter
    /// polnilo prve šrafure tega sloja.
    /// </summary>
    public static List<BlokLegende> Zberi()
    {
        // One block per entry of Bloki, in the same order, so the index found below selects the
        // matching block; empty blocks are dropped only at the end.
        var bloki = Bloki.Select(b => new BlokLegende { Naslov = b.Naslov }).ToList();

        var doc = Application.DocumentManager.MdiActiveDocument;
        // With no active drawing the empty blocks are returned, and the caller's filter-free count
        // check still sees them; the final Where filter is skipped here.
        if (doc is null) return bloki;

        var imena = Katalog.ImenaZaLegendo();
        var prikazani = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var sraf = new Dictionary<string, Srafura>(StringComparer.OrdinalIgnoreCase);

        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent is null) continue;

                string layer = ent.Layer;

                if (ent is Hatch h)
                {
                    // Maps "X-SRAF" to "X" so the hatch fill is looked up under the layer that
                    // gets the row.
                    string nadrejeni = Nadrejeni(layer);
                    // Only the first hatch found in model space sets a layer's fill; later hatches
                    // on the same layer or its "-SRAF" layer are ignored, so the sample depends on
                    // drawing order.
                    if (!sraf.ContainsKey(nadrejeni)) sraf[nadrejeni] = Preberi(h);
                    // A "-SRAF" layer only lends its fill to the parent layer; the fill is keyed
                    // under the parent name first, so this skip must come after the store above.
                    if (layer.EndsWith(SufiksSrafure, StringComparison.OrdinalIgnoreCase)) continue; // šrafura ni svoja vrstica
                }

                bool ploskev = JePloskev(ent);
                // Once any object on a layer is an area, the layer stays an area: false can turn
                // into true but never back, so one closed polyline among many lines gives a fill
                // sample.
                if (!prikazani.TryGetValue(layer, out bool staroPloskev) || (!staroPloskev && ploskev))
                    prikazani[layer] = ploskev;
            }

            var tabela = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);

            foreach (var par in prikazani)
            {
                string ime = par.Key;
                if (!Sodi(ime, imena)) continue;

                int blok = -1;
                // The first matching prefix wins, so the order of Bloki decides between
                // overlapping prefixes.
                for (int i = 0; i < Bloki.Length; i++)
                    if (ime.StartsWith(Bloki[i].Predpona, StringComparison.OrdinalIgnoreCase)) { blok = i; break; }
                if (blok < 0) continue;

                var blokSloja = bloki[blok];
                // Layers seen on entities but absent from the layer table are skipped rather than
                // throwing on the indexer.
                if (!tabela.Has(ime)) continue;

                var zapis = (LayerTableRecord)tr.GetObject(tabela[ime], OpenMode.ForRead);
                // Off or frozen layers give no row even though their objects were counted above.
                if (zapis.IsOff || zapis.IsFrozen) continue;

                sraf.TryGetValue(ime, out Srafura polnilo);
                blokSloja.Vrstice.Add(new VrsticaLegende
                {
                    Sloj = ime,
                    Naziv = Napis(ime, imena),
                    Barva = Aci(zapis.Color),
                    TipCrte = ImeTipaCrte(tr, zapis),
                    Debelina = zapis.LineWeight,
                    Ploskev = par.Value,
                    Polnilo = polnilo,
                });
            }
            tr.Commit();
        }

        // Vrstni red blokov drži Bloki (KAT, GJI, VODE, NRP), abecedno
        // razvrstene vrstice v vsakem bloku.
        foreach (var blok in bloki)
        {
            // Sorting by the label shown, not the layer name, with the current culture so local
            // letters order as users expect.
            var urejene = blok.Vrstice.OrderBy(v => v.Naziv, StringComparer.CurrentCultureIgnoreCase).ToList();
            blok.Vrstice.Clear(); blok.Vrstice.AddRange(urejene);
        }
        // Blocks with no rows are removed, so an empty result means nothing to draw.
        return bloki.Where(b => b.Vrstice.Count > 0).ToList();
    }

    /// <summary>Ploskev je objekt, ki mu v legendi pripada polnilo:
    /// šrafura, regija, krog ali zaprta polilinija.</summary>
    private static bool JePloskev(Entity ent) =>
        ent is Hatch or Region or Circle ||
        ent is Polyline pl && pl.Closed ||
        ent is Polyline2d p2 && p2.Closed;

    private static bool Sodi(string ime, Dictionary<string, string> imena)
    {
        // A catalogue entry decides outright: a non-empty label admits the layer, an empty label
        // excludes it even if its prefix would match a block.
        if (imena.TryGetValue(ime, out string napis)) return napis.Length > 0;
        foreach (string p in Predpone) if (ime.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (string u in Pripone) if (ime.EndsWith(u, StringComparison.OrdinalIgnoreCase)) return false;
        // Without a catalogue entry, a layer is admitted only if no excluded prefix or suffix
        // applies and it starts with one of the block prefixes.
        return Bloki.Any(b => ime.StartsWith(b.Predpona, StringComparison.OrdinalIgnoreCase));
    }

    private static string Napis(string ime, Dictionary<string, string> imena)
    {
        if (imena.TryGetValue(ime, out string napis) && napis.Length > 0) return napis;
        string os = ime;
        // Only the first matching prefix is stripped; for example "KAT-MEJA-PARCELE" gives "meja
        // parcele".
        foreach (string p in new[] { "KAT-", "GJI-", "VODE-", "NRP-" })
            if (os.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { os = os[p.Length..]; break; }
        return os.Replace('-', ' ').ToLowerInvariant();
    }

    private static short Aci(Color barva)
    {
        // Colours not set by index (by layer, by block, true colour) fall back to index 7.
        try { return barva.IsByAci ? barva.ColorIndex : (short)7; }
        catch { return 7; }
    }

    private static string ImeTipaCrte(Transaction tr, LayerTableRecord zapis)
    {
        try { return ((LinetypeTableRecord)tr.GetObject(zapis.LinetypeObjectId, OpenMode.ForRead)).Name; }
        catch (Exception) { return "Continuous"; }
    }

    /// <summary>Šrafura sloja da sliko polnila:
    /// vzorec, kot, merilo, barvo, prosojnost in debelino.</summary>
    private static Srafura Preberi(Hatch srafura)
    {
        var p = new Srafura
        {
            Barva = srafura.Color,
            Prosojnost = srafura.Transparency,
        };
        try
        {
            p.Vzorec = srafura.PatternName;
            p.Vrsta = srafura.PatternType;
            // A zero or negative scale is replaced by 1 so the redrawn sample keeps a usable
            // pattern scale.
            p.Merilo = srafura.PatternScale > 0 ? srafura.PatternScale : 1;
            p.Kot = srafura.PatternAngle;
            p.Debelina = srafura.LineWeight;
        }
        catch (Exception) { }
        return p;
    }

    /// <summary>Izriše legendo v modelni prostor in vrne število vrstic.</summary>
    public static int Izrisi(IList<BlokLegende> bloki, Point3d tocka, double h)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null || bloki.Count == 0) return 0;

        double visinaVrstice = 2.8 * h;          // višina vrstice
        double vzorecX = 0.9 * h;     // odmik od levega roba do odseka črte
        double vzorecDo = 7.6 * h;    // konec odseka črte
        double besedaX = 9.2 * h;     // odmik od levega roba do besedila
        double odmikBloka = 3.2 * h;  // razmak med bloki
        // Label width estimate drives the frame width; with no rows at all the length defaults to
        // 20.
        int najdaljse = bloki.SelectMany(b => b.Vrstice).Select(v => v.Naziv.Length).DefaultIfEmpty(20).Max();
        // Example with h = 1 and a longest label of 30 characters: 9.2 + 18.6 + 1.2 = 29.0, wider
        // than the minimum 26.
        double sirina = Math.Max(26 * h, besedaX + najdaljse * 0.62 * h + 1.2 * h);

        int narejeno = 0;
        double y;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var prostor = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
            string sloj = Tabela.Sloj(tr, doc.Database, Sloj, 7);
            var pisava = SlogBesedila(tr, doc.Database);
            y = tocka.Y;

            foreach (var blok in bloki)
            {
                // Vsak blok ima naslov in svojo tabelo vrstic.
                Besedilo(tr, prostor, sloj, pisava, blok.Naslov, new Point3d(tocka.X, y - 1.45 * h, 0), h * 1.45);
                // The title takes 2.4 h of height above the first row.
                y -= 2.4 * h;

                double vrhVrstic = y;
                double dnoVrstic = y - blok.Vrstice.Count * visinaVrstice;

                foreach (var v in blok.Vrstice)
                {
                    double sredina = y - visinaVrstice / 2;
                    Vzorec(tr, prostor, sloj, v, tocka.X + vzorecX, tocka.X + vzorecDo, sredina, h);
                    Besedilo(tr, prostor, sloj, pisava, v.Naziv, new Point3d(tocka.X + besedaX, sredina - 0.36 * h, 0), h);

                    y -= visinaVrstice;
                    // ločilna črta med vrsticami
                    if (y > dnoVrstic + 1e-9)
                        Crta(tr, prostor, sloj, new Point3d(tocka.X, y, 0), new Point3d(tocka.X + sirina, y, 0));
                    narejeno++;
                }

                // okvir okrog vrstic bloka
                Okvir(tr, prostor, sloj, tocka.X, dnoVrstic, tocka.X + sirina, vrhVrstic);
                // The next block starts one block gap below this frame's bottom.
                y = dnoVrstic - odmikBloka;
            }

            tr.Commit();
        }
        // Regen makes the new entities show at once in the editor.
        doc.Editor.Regen();
        return narejeno;
    }

    private static ObjectId SlogBesedila(Transaction tr, Database db)
    {
        try
        {
            var slogi = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // A "GALTALIO" text style is used when present; otherwise the drawing's current style.
            if (slogi.Has("GALTALIO")) return slogi["GALTALIO"];
        }
        catch (Exception) { }
        return db.Textstyle;
    }

    /// <summary>Vzorec v vrstici: črta dobi odsek črte, ploskev
    /// pravokotnik s svojo šrafuro.</summary>
    private static void Vzorec(Transaction tr, BlockTableRecord prostor, string sloj, VrsticaLegende v,
        double x1, double x2, double y, double h)
    {
        if (!v.Ploskev)
        {
            var crta = new Line(new Point3d(x1, y, 0), new Point3d(x2, y, 0));
            Obleci(crta, sloj, v);
            Dodaj(tr, prostor, crta);
            return;
        }

        double r = 0.78 * h;
        var lik = new Polyline();
        lik.AddVertexAt(0, new Point2d(x1, y - r), 0, 0, 0);
        lik.AddVertexAt(1, new Point2d(x2, y - r), 0, 0, 0);
        lik.AddVertexAt(2, new Point2d(x2, y + r), 0, 0, 0);
        lik.AddVertexAt(3, new Point2d(x1, y + r), 0, 0, 0);
        lik.Closed = true;

        // The hatch goes in before the outline, and a row without a stored fill keeps only the
        // outline.
        if (v.Polnilo is not null) Napolni(tr, prostor, sloj, v, x1, x2, y - r, y + r);
        Obleci(lik, sloj, v);
        Dodaj(tr, prostor, lik);
    }

    /// <summary>Šrafura vrstice se izriše v istem vzorcu, kotu, merilu,
    /// barvi, prosojnosti in debelini kot šrafura njenega sloja,
    /// znotraj pravokotnika vrstice.</summary>
    private static void Napolni(Transaction tr, BlockTableRecord prostor, string sloj, VrsticaLegende v,
        double x1, double x2, double y1, double y2)
    {
        try
        {
            var h2 = new Hatch { Layer = sloj, Associative = false };
            h2.SetHatchPattern(v.Polnilo.Vrsta, v.Polnilo.Vzorec);
            // The hatch is added to the database before scale and angle are set, and the pattern
            // is set again afterwards so the new scale and angle take effect.
            Dodaj(tr, prostor, h2);
            h2.PatternScale = v.Polnilo.Merilo;
            h2.PatternAngle = v.Polnilo.Kot;
            h2.SetHatchPattern(v.Polnilo.Vrsta, v.Polnilo.Vzorec);
            if (v.Polnilo.Barva is not null) h2.Color = v.Polnilo.Barva;
            h2.Transparency = v.Polnilo.Prosojnost;
            h2.LineWeight = v.Polnilo.Debelina;

            var zanka = new Point2dCollection();
            zanka.Add(new Point2d(x1, y1)); zanka.Add(new Point2d(x2, y1));
            zanka.Add(new Point2d(x2, y2)); zanka.Add(new Point2d(x1, y2));
            var odmiki = new DoubleCollection(new double[] { 0, 0, 0, 0 });
            // One outer loop of four straight edges; the zero bulges keep every edge straight.
            h2.AppendLoop(HatchLoopTypes.Default, zanka, odmiki);
            // Any failure while building the sample hatch leaves the row with only its outline
            // rather than aborting the legend.
            h2.EvaluateHatch(true);
        }
        catch (Exception) { }
    }

    /// <summary>Lastnosti vrstice: sloj legende, barva, debelina in tip črte.</summary>
    private static void Obleci(Entity ent, string sloj, VrsticaLegende v)
    {
        ent.Layer = sloj;
        ent.Color = Color.FromColorIndex(ColorMethod.ByAci, v.Barva);
        ent.LineWeight = v.Debelina;
        // tip črte morda ni naložen v risbi
        try { ent.Linetype = v.TipCrte; } catch (Exception) { }
    }

    private static void Crta(Transaction tr, BlockTableRecord prostor, string sloj, Point3d a, Point3d b)
    {
        var crta = new Line(a, b) { Layer = sloj };
        Dodaj(tr, prostor, crta);
    }

    private static void Okvir(Transaction tr, BlockTableRecord prostor, string sloj, double x1, double y1, double x2, double y2)
    {
        var r = new Polyline { Layer = sloj, Closed = true };
        r.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
        r.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
        r.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
        r.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
        Dodaj(tr, prostor, r);
    }

    private static void Besedilo(Transaction tr, BlockTableRecord prostor, string sloj, ObjectId slog, string niz, Point3d kje, double visina)
    {
        var t = new DBText { Layer = sloj, TextString = niz ?? "", Height = visina, Position = kje };
        if (!slog.IsNull) t.TextStyleId = slog;
        Dodaj(tr, prostor, t);
    }

    private static void Dodaj(Transaction tr, BlockTableRecord prostor, Entity ent)
    {
        prostor.AppendEntity(ent);
        tr.AddNewlyCreatedDBObject(ent, true);
    }

    /// <summary>Nadrejeni sloj šrafure (sam sloj šrafure nima svoje vrstice v legendi).</summary>
    private static string Nadrejeni(string sloj) =>
        sloj.EndsWith(SufiksSrafure, StringComparison.OrdinalIgnoreCase)
            ? sloj[..^SufiksSrafure.Length]
            : sloj;
}
