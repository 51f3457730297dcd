using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Xunit;

// The stand-in's drawing, editor and licence folder are static, as in AutoCAD: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaltalioPalette.Tests
{
    internal static class Skupno
    {
        /// <summary>
        /// Mapa nastavitev uporabnika (AppData, na Linuxu XDG_CONFIG_HOME) je za vse teste začasna,
        /// zato licenca, seja, žeton in prvi koraki uporabnika ostanejo nedotaknjeni.
        /// </summary>
        [ModuleInitializer]
        internal static void ZacasnaMapa()
        {
            string mapa = Directory.CreateTempSubdirectory("galtalio_").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mapa);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(mapa, true);
        }

        /// <summary>Nova prazna risba kot dejavni dokument; urejevalnik bere vhod, izpis gre v nič.</summary>
        internal static Database NovaRisba(string vhod = "")
        {
            var db = new Database();
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            Editor.Vhod = new StringReader(vhod);
            Editor.Izhod = TextWriter.Null;
            return db;
        }

        /// <summary>Entitete modelnega prostora risbe, kot so zapisane.</summary>
        internal static List<Entity> Entitete(Database db)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => !e.IsErased).ToList();
        }
    }
}
