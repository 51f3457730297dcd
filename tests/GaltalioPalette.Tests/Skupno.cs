using System.IO;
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
        /// <summary>Nova prazna risba kot dejavni dokument; urejevalnik bere vhod, izpis gre v nič.</summary>
        internal static Database NovaRisba(string vhod = "")
        {
            var db = new Database();
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            Editor.Vhod = new StringReader(vhod);
            Editor.Izhod = TextWriter.Null;
            return db;
        }
    }
}
