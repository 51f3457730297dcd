/*
 * Implements an AutoCAD command that draws a legend. After the Prijava.Zahtevaj check and an
 * active document, it gathers blocks with Legenda.Zberi and reports their row counts, then asks
 * for text height and the top-left corner before handing everything to Legenda.Izrisi.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio;

public static class UkaziLegende
{
    /// <summary>
    /// Static, so the last accepted height becomes the prompt default on later runs.
    /// </summary>
    private static double _visina = 1.0;

    [CommandMethod("ZRLEGENDA")]
    public static void Izrisi()
    {
        if (!Prijava.Zahtevaj()) return;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;

        var bloki = Legenda.Zberi();
        if (bloki.Count == 0)
        {
            ed.WriteMessage("\nV risbi ni prizganih slojev GALTALIO z objekti, iz katerih bi sestavil legendo.\n");
            return;
        }

        // Total rows across blocks, e.g. blocks with 3 and 4 rows give 7.
        int skupaj = bloki.Sum(b => b.Vrstice.Count);
        ed.WriteMessage("\nLegenda: {0} vrstic v {1} blokih ({2}).\n",
            skupaj, bloki.Count,
            string.Join(", ", bloki.Select(b => $"{b.Naslov}: {b.Vrstice.Count}")));

        var r1 = ed.GetDouble(new PromptDoubleOptions("\nVisina besedila v metrih") { DefaultValue = _visina, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (r1.Status != PromptStatus.OK) return;
        // Saved only after OK, so cancelling keeps the previous default.
        _visina = r1.Value;
        var r2 = ed.GetPoint("\nZgornji levi vogal legende: ");
        if (r2.Status != PromptStatus.OK) return;

        // Drawing failures are reported to the command line instead of propagating out of the
        // command.
        try
        {
            int n = Legenda.Izrisi(bloki, r2.Value, _visina);
            ed.WriteMessage("Legenda je izrisana na sloju {0} ({1} vrstic).\n", Legenda.Sloj, n);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nLegende ni bilo mogoce izrisati: {0}\n", ex.Message);
        }
    }
}
