/*
 * AutoCAD commands that import data for the chosen area. ZROBMOCJE and its alias ZRO gather the
 * visible layers that match the program's prefix and suffix rules. They map those layers to
 * catalogue keys through Katalog and send a Lisp call, zr:uvozi-sloj, with the keys joined by
 * commas. ZRORTOFOTO sends the single key "dof". Each command first requires Prijava.Zahtevaj and
 * an active document.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio;

/// Ukazi za delo na izbranem območju. Slojev ne naštevamo ročno: program pogleda,
/// kateri sloji so v risbi trenutno prižgani, in uvozi točno te.
public static class UkaziObmocja
{
    /// <summary>
    /// A layer counts only if its name starts with one of these prefixes; case is ignored.
    /// </summary>
    static readonly string[] Predpone = { "KAT-", "GJI", "VODE-", "NRP", "DOF", "POF" };
    /// <summary>
    /// These suffixes exclude auxiliary layers even when the prefix matches: "KAT-PARCELE" counts,
    /// but "KAT-PARCELE-TEKST" does not.
    /// </summary>
    static readonly string[] Pripone = { "-SRAF", "-ST", "-TEKST", "-IME", "-OZNAKE" };

    [CommandMethod("ZROBMOCJE", CommandFlags.Modal)]
    public static void Obmocje()
    {
        if (!Prijava.Zahtevaj()) return;
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;

        var prizgani = Prizgani();
        if (prizgani.Count == 0)
        {
            ed.WriteMessage("\nV risbi ni prizganih slojev GALTALIO. Najprej uvozi podatke z gumbom Parcela.\n");
            return;
        }
        // The catalogue can leave some visible layers unmatched, and an empty result stops the
        // command with a message.
        var kljuci = Katalog.KljuciZaSloje(prizgani);
        if (kljuci.Count == 0)
        {
            ed.WriteMessage("\nPrizganih slojev ne znam povezati s katalogom sloji.json.\n");
            return;
        }
        ed.WriteMessage("\nNa izbranem obmocju bom uvozil: {0}\n", string.Join(", ", kljuci));
        Zazeni(doc, kljuci);
    }

    [CommandMethod("ZRO", CommandFlags.Modal)]
    public static void ObmocjeKratko() => Obmocje();

    [CommandMethod("ZRORTOFOTO", CommandFlags.Modal)]
    public static void Ortofoto()
    {
        if (!Prijava.Zahtevaj()) return;
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Zazeni(doc, new List<string> { "dof" });
    }

    private static void Zazeni(Document doc, IList<string> kljuci)
    {
        // Quotes are removed so that no key ends the Lisp string early. Keys a and b produce
        // (zr:uvozi-sloj "a,b") followed by a space.
        var seznam = string.Join(",", kljuci).Replace("\"", "");
        Lisp.Poslji(doc, $"(zr:uvozi-sloj \"{seznam}\") ");
    }

    /// Imena prižganih in neodmrznjenih slojev, ki jih program prepozna kot svoje.
    public static List<string> Prizgani()
    {
        var vrniti = new List<string>();
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return vrniti;
        // A read-only open-close transaction; Commit simply ends it.
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead))
        {
            var sloj = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Layers that are off or frozen are skipped, so only visible layers are imported.
            if (sloj.IsOff || sloj.IsFrozen) continue;
            var ime = sloj.Name;
            if (Nas(ime)) vrniti.Add(ime);
        }
        tr.Commit();
        return vrniti;
    }

    /// Sloj je naš, če se začne z znano predpono in nima pomožne pripone.
    private static bool Nas(string ime)
    {
        if (Pripone.Any(p => ime.EndsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
        return Predpone.Any(p => ime.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
