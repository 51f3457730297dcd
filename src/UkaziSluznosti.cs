/*
 * Runs two AutoCAD commands. ZRSLUZNOST reads the imported parcels and the curves the user selects
 * as a trace, then intersects them. It groups the crossings per trace for a Word document and per
 * municipality for an Excel sheet, and asks for one municipality name per cadastral key. Both
 * files go to the project folder under a name built from the channel label and a timestamp, and
 * the document can be rewritten with optional parcel snapshots. ZRPOSNETEK makes one test snapshot
 * for one picked parcel with the same windowing and highlighting. The channel label is kept in a
 * static field, so it carries over between command runs in the same session.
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
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio;

/// <summary>
/// ZRSLUZNOST: služnost za traso - parcele, ki jih prečka,
/// z dolžino v vsaki in po občinah; Excel in Word, na željo pa še posnetki.
/// ZRPOSNETEK: posnetek ene parcele skupaj s trasami (za preizkus).
/// </summary>
public static class UkaziSluznosti
{
    /// <summary>
    /// Default channel label shown in the prompt; a non-blank answer replaces it for this and later
    /// runs.
    /// </summary>
    private static string _kanal = "K1";

    [CommandMethod("ZRSLUZNOST")]
    public static void Popis()
    {
        if (!Prijava.Zahtevaj())
            return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        Editor ed = doc.Editor;

        List<Parcela> parcele = Analiza.Parcele();
        if (parcele.Count == 0)
        {
            ed.WriteMessage("\nV risbi ni parcel na sloju KAT-PARCELE. Najprej jih uvozi z ukazom GALTALIO.\n");
            return;
        }
        // Izberi returns null on cancel or an empty selection, which ends the command silently.
        ObjectId[]? izbrani = Izberi(ed);
        if (izbrani == null)
            return;

        PromptStringOptions pso = new("\nOznaka kanala <" + _kanal + ">: ") { AllowSpaces = true };
        PromptResult imeRez = ed.GetString(pso);
        if (imeRez.Status != PromptStatus.OK)
            return;
        if (!string.IsNullOrWhiteSpace(imeRez.StringResult))
            _kanal = imeRez.StringResult.Trim();

        List<Point2d[]> trase = new();
        // Only reads entities. Selected objects that are not curves are skipped, as are curves
        // yielding fewer than two points.
        using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in izbrani)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve krivulja)
                    continue;
                Point2d[] tocke = Analiza.Tocke(krivulja);
                if (tocke.Length >= 2)
                    trase.Add(tocke);
            }
            tr.Commit();
        }
        if (trase.Count == 0)
        {
            ed.WriteMessage("\nIzbrano ni uporabna trasa.\n");
            return;
        }

        // Both groupings below are built from this one crossing list, so the sheet and the
        // document show the same lengths.
        List<VrsticaTrase> presecisca = Analiza.Presecisca(trase, parcele);
        if (presecisca.Count == 0)
        {
            ed.WriteMessage("\nTrasa ne poteka po nobeni uvozeni parceli.\n");
            return;
        }
        List<VrsticaTrase> poTrasi = Sluznost.PoTrasi(presecisca);
        List<VrsticaTrase> poObcinah = Sluznost.PoObcinah(presecisca);

        Dictionary<string, string> obcine = new();
        // Asks once per municipality key. Cancelling any prompt ends the command before any file
        // is written.
        foreach (string kljuc in Sluznost.Obcine(poTrasi))
        {
            // First cannot fail here, because each key was derived from poTrasi itself.
            Parcela vzorec = poTrasi.First(v => Sluznost.Kljuc(v.Parcela) == kljuc).Parcela;
            string zapomnjena = Sluznost.Zapomnjena(kljuc);
            string kadastrsko = Sluznost.ImeKo(vzorec);
            string poziv = "\nIme občine za k.o. " + (string.IsNullOrEmpty(kadastrsko) ? kljuc : kadastrsko) +
                           " (za naslov v Wordu, npr. ŠENTJUR" +
                           (string.IsNullOrEmpty(zapomnjena) ? "" : "; Enter = " + zapomnjena) + "): ";
            PromptResult rez = ed.GetString(new PromptStringOptions(poziv) { AllowSpaces = true });
            if (rez.Status != PromptStatus.OK)
                return;
            // A blank answer falls back to the remembered name. A typed one is trimmed,
            // upper-cased and remembered, so " Šentjur " becomes "ŠENTJUR".
            string ime = string.IsNullOrWhiteSpace(rez.StringResult) ? zapomnjena : rez.StringResult.Trim().ToUpperInvariant();
            obcine[kljuc] = ime ?? "";
            if (!string.IsNullOrEmpty(ime))
                Sluznost.Zapomni(kljuc, ime);
        }

        string cas = DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);
        // The base name is "sluznost_", the sanitized label, "_" and the yyyy-MM-dd_HHmm stamp.
        // Runs in different minutes therefore never collide.
        string osnova = "sluznost_" + Varno(_kanal) + "_" + cas;
        string mapa = Tabela.MapaProjekta();
        string potXlsx = Path.Combine(mapa, osnova + ".xlsx");
        string potDocx = Path.Combine(mapa, osnova + ".docx");

        // A failed write nulls the path so the summary skips it. A null document path also stops
        // snapshots from being added later.
        if (!ZapisiPreglednico(ed, potXlsx, poObcinah))
            potXlsx = null!;
        if (!ZapisiDokument(ed, potDocx, poTrasi, obcine, null))
            potDocx = null!;

        ed.WriteMessage("\nPopis parcel za kanal {0}: {1} parcel, skupaj {2} m.\n",
            _kanal, poTrasi.Count, Tabela.Stevilka(poTrasi.Sum(v => v.Dolzina), 1));
        if (potXlsx != null)
            ed.WriteMessage("Preglednica: {0}\n", potXlsx);
        if (potDocx != null)
            ed.WriteMessage("Dokument: {0}\n", potDocx);
        ed.WriteMessage("Stolpec Lastnik je prazen - lastnike dopolni sam.\n");

        // Snapshots go to a folder named like the output files without extension. The document is
        // then rewritten in place, this time with images.
        Dictionary<string, string> slike = Posnetki(doc, ed, poTrasi, trase, Path.Combine(mapa, osnova));
        if (slike.Count > 0 && potDocx != null)
        {
            ZapisiDokument(ed, potDocx, poTrasi, obcine, slike);
            ed.WriteMessage("Dokument dopolnjen s posnetki.\n");
        }
    }

    /// <summary>
    /// Če preglednice ni mogoče zapisati (npr. ker je datoteka odprta),
    /// se popis ne ustavi, ampak pove in nadaljuje brez nje.
    /// </summary>
    private static bool ZapisiPreglednico(Editor ed, string pot, IList<VrsticaTrase> poObcinah)
    {
        // Any exception, such as the file being open elsewhere, is reported and turned into false,
        // so the other file can still be written.
        try
        {
            Sluznost.Preglednica(pot, _kanal, poObcinah);
            return true;
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nPreglednice ni bilo mogoce zapisati: {0}\n", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Called first with slike null and possibly again with images, overwriting the same path each
    /// time.
    /// </summary>
    private static bool ZapisiDokument(Editor ed, string pot, IList<VrsticaTrase> poTrasi,
        IDictionary<string, string> obcine, IDictionary<string, string>? slike)
    {
        try
        {
            Docx.Zapisi(pot, Sluznost.Deli(poTrasi, obcine, slike));
            return true;
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nDokumenta ni bilo mogoce zapisati: {0}\n", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Posnetki so opcijski. Kjer posnetek ne uspe, ostane parcela brez njega
    /// in v dokumentu je zanjo prazen prostor.
    /// </summary>
    private static Dictionary<string, string> Posnetki(Document doc, Editor ed, IList<VrsticaTrase> poTrasi,
        IList<Point2d[]> trase, string mapa)
    {
        Dictionary<string, string> slike = new();
        ed.WriteMessage("\nPosnetki parcel so se v preizkusu - najprej jih poglej z ukazom ZRPOSNETEK na eni parceli.\n");
        PromptKeywordOptions pko = new("Posnetke parcel iz risbe? [Da/Ne] <Ne>: ");
        pko.Keywords.Add("Da");
        pko.Keywords.Add("Ne");
        pko.Keywords.Default = "Ne";
        pko.AllowNone = true;
        PromptResult res = ed.GetKeywords(pko);
        // Only an explicit "Da" continues; Enter takes the default "Ne", and a cancel also returns
        // the empty map.
        if (res.Status != PromptStatus.OK || res.StringResult != "Da")
            return slike;

        if (!Directory.Exists(mapa))
            Directory.CreateDirectory(mapa);
        int brez = 0;
        string razlog;
        // One renderer is prepared for all parcels and disposed after the loop. If preparation
        // fails, the reason is printed and no parcel gets an image.
        Izrisovalnik? izrisovalnik = Izrisovalnik.Pripravi(doc, out razlog);
        if (izrisovalnik == null)
        {
            ed.WriteMessage("\nPosnetkov ni bilo mogoce pripraviti: {0}\n", razlog);
            return slike;
        }
        DateTime zacetek = DateTime.Now;
        using (izrisovalnik)
        {
            for (int i = 0; i < poTrasi.Count; i++)
            {
                // Images are numbered from 1 in trace order, and the map is keyed by parcel label
                // so the document can find each parcel's image.
                Parcela parcela = poTrasi[i].Parcela;
                Extents2d okno = Posnetek.OknoPosega(parcela, trase, out Point2d sredina);
                // Poudari adds temporary highlight objects to the drawing. The finally block
                // removes them even if a capture throws.
                List<ObjectId> pomozni = Posnetek.Poudari(doc, parcela, trase, okno, sredina);
                try
                {
                    string pot = Path.Combine(mapa, Sluznost.ImeSlike(i + 1, parcela));
                    if (izrisovalnik.Zajemi(okno, pot, out string napaka))
                        slike[Sluznost.Oznaka(parcela)] = pot;
                    else
                    {
                        brez++;
                        // Only the first failure's reason is printed, to avoid one message per
                        // parcel; the total is reported after the loop.
                        if (brez == 1)
                            ed.WriteMessage("\nPosnetka ni bilo mogoce narediti: {0}\n", napaka);
                    }
                }
                finally
                {
                    Posnetek.Pobrisi(doc, pomozni);
                }
            }
        }

        if (slike.Count > 0)
        {
            // Time covers the whole loop, including highlighting and cleanup, not just image
            // writes.
            double sekund = (DateTime.Now - zacetek).TotalSeconds;
            ed.WriteMessage("Posnetkov: {0} v {1} s; mapa {2}\n",
                slike.Count, Tabela.Stevilka(sekund, 0), mapa);
        }
        if (brez > 0)
            ed.WriteMessage("Brez posnetka je ostalo {0} parcel; v dokumentu je zanje prazen prostor.\n", brez);
        return slike;
    }

    /// <summary>
    /// Posnetek ene parcele, narisan kakor bo narisan v Wordu - za preizkus na izbrani parceli.
    /// </summary>
    [CommandMethod("ZRPOSNETEK")]
    public static void Preizkus()
    {
        if (!Prijava.Zahtevaj())
            return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        Editor ed = doc.Editor;

        ObjectId[]? izbrani = Izberi(ed);
        if (izbrani == null)
            return;
        List<Point2d[]> trase = new();
        using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in izbrani)
            {
                // Same trace collection as ZRSLUZNOST; the trace may be empty here, and the parcel
                // is still captured.
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve krivulja)
                    continue;
                Point2d[] tocke = Analiza.Tocke(krivulja);
                if (tocke.Length >= 2)
                    trase.Add(tocke);
            }
            tr.Commit();
        }

        PromptEntityResult izbor = ed.GetEntity("\nIzberi parcelo za preizkusni posnetek: ");
        if (izbor.Status != PromptStatus.OK)
            return;
        Parcela? parcela = null;
        // The picked entity counts as a parcel only if its ObjectId matches one returned by
        // Analiza.Parcele.
        foreach (Parcela kandidat in Analiza.Parcele())
        {
            if (kandidat.Id == izbor.ObjectId)
            {
                parcela = kandidat;
                break;
            }
        }
        if (parcela == null)
        {
            ed.WriteMessage("\nIzbrano ni parcela s sloja {0}.\n", "KAT-PARCELE");
            return;
        }

        // Fixed file name, so each test run overwrites the previous test image.
        string pot = Path.Combine(Tabela.MapaProjekta(), "posnetek_preizkus.png");
        Extents2d okno = Posnetek.OknoPosega(parcela, trase, out Point2d sredina);
        // Window width and height are reported in drawing units as metres, with one decimal.
        ed.WriteMessage("\nParcela {0}, izsek {1} x {2} m okrog posega.\n",
            parcela.Oznaka, Tabela.Stevilka(okno.MaxPoint.X - okno.MinPoint.X, 1),
            Tabela.Stevilka(okno.MaxPoint.Y - okno.MinPoint.Y, 1));
        List<ObjectId> pomozni = Posnetek.Poudari(doc, parcela, trase, okno, sredina);
        try
        {
            DateTime zacetek = DateTime.Now;
            // Captures through Posnetek.Zajemi directly rather than a prepared renderer as
            // ZRSLUZNOST does.
            if (Posnetek.Zajemi(doc, okno, pot, out string napaka))
            {
                double sekund = (DateTime.Now - zacetek).TotalSeconds;
                ed.WriteMessage("Posnetek je narejen v {0} s: {1}\n",
                    Tabela.Stevilka(sekund, 1), pot);
            }
            else
                ed.WriteMessage("Posnetka ni bilo mogoce narediti: {0}\n", napaka);
        }
        finally
        {
            Posnetek.Pobrisi(doc, pomozni);
        }
    }

    private static ObjectId[]? Izberi(Editor ed)
    {
        PromptSelectionOptions pso = new()
        {
            MessageForAdding = "\nIzberi traso kanala (polilinije, crte, loki): ",
        };
        // The OR block lets the selection accept any of the five listed entity types, matched by
        // DXF type name.
        SelectionFilter filter = new(new[]
        {
            new TypedValue((int)DxfCode.Operator, "<OR"),
            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
            new TypedValue((int)DxfCode.Start, "POLYLINE"),
            new TypedValue((int)DxfCode.Start, "LINE"),
            new TypedValue((int)DxfCode.Start, "ARC"),
            new TypedValue((int)DxfCode.Start, "SPLINE"),
            new TypedValue((int)DxfCode.Operator, "OR>"),
        });
        PromptSelectionResult res = ed.GetSelection(pso, filter);
        // Any status other than OK, including cancel, yields null.
        return res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : null;
    }

    /// <summary>Ime kanala za obe datoteki; znaki, ki v imenu niso dovoljeni, postanejo pomišljaji, presledki pa podčrtaji.</summary>
    public static string Varno(string besedilo)
    {
        // The label is trimmed first, then each invalid file-name character and each space is
        // replaced. For example, "K 1/2" becomes "K_1-2", and a blank label becomes "kanal".
        string ime = (besedilo ?? "").Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            ime = ime.Replace(c, '-');
        ime = ime.Replace(' ', '_');
        return ime.Length > 0 ? ime : "kanal";
    }
}
