/*
 * Implements the ZRD48 and ZRD96 commands, which move the selected entities by a transformation
 * matrix between D96/TM and D48/GK, in the direction chosen in a modal window. The command takes
 * the pick set or asks for a selection. It then computes the selection's bounding-box centre and
 * half-size in a read-only transaction and passes them, with the window's choice, to
 * Koordinate.Matrika. Before writing, Steje counts entities already tagged with the target system,
 * so the user can back out of a repeated shift. The write pass registers the XData application,
 * transforms and tags each entity, and aborts the whole transaction if any entity fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Pretvorba geodetskih koordinat med Novim državnim koordinatnim sistemom (D96/TM,
    /// EPSG:3794) in Starim (D48/GK, EPSG:3912), ki je ostal za katastrom in nekaterimi
    /// projekti.
    ///
    /// Pretvarja le izbrane entitete, in sicer vse ali nobene: če katere ni mogoče
    /// pretvoriti, risba ostane nespremenjena.
    ///
    /// Smer izbere uporabnik v oknu, v risbo pa se za vsako pretvorjeno entiteto vpiše
    /// XData GALTALIO-KS, da ukaz pred ponovno pretvorbo v isto smer opozori.
    /// </summary>
    public static class UkaziKoordinat
    {
        // Aplikacija v XData
        private const string AppKs = "GALTALIO-KS";
        /// <summary>
        /// Steje compares this text ordinally, so changing it would stop tags already stored in
        /// drawings from being recognised.
        /// </summary>
        private const string OznakaD48 = "KS=D48/GK";
        private const string OznakaD96 = "KS=D96/TM";

        /// <summary>
        /// UsePickSet lets SelectImplied below see entities that were selected before the command
        /// started.
        /// </summary>
        [CommandMethod("ZRD48", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public static void Pretvori()
        {
            // Returns silently when Prijava.Zahtevaj returns false.
            if (!Prijava.Zahtevaj()) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // Izbira
            //
            // Najprej prevzamemo trenutno izbiro, če je v risbi že izbrano. Če nič ni
            // izbrano, ponudimo izbirno orodje.
            PromptSelectionResult rez = ed.SelectImplied();
            // A failed or empty implied selection falls back to interactive selection.
            if (rez.Status != PromptStatus.OK || rez.Value == null || rez.Value.Count == 0)
            {
                PromptSelectionOptions opcije = new PromptSelectionOptions
                {
                    MessageForAdding = "\nIzberi entitete za pretvorbo med D48 in D96"
                };
                rez = ed.GetSelection(opcije);
            }
            if (rez.Status != PromptStatus.OK || rez.Value == null || rez.Value.Count == 0)
            {
                ed.WriteMessage("\nNic ni izbrano.\n");
                return;
            }
            // These ids are reused for the tag count, the transformation and for restoring the
            // selection on every exit after this point.
            ObjectId[] idji = rez.Value.GetObjectIds();

            // Obseg in središče izbranega
            Point3d? sredisce;
            double polmer;
            // Only reads are done here, so an open-close transaction is enough.
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                (sredisce, polmer) = Sredisce(tr, idji);
                tr.Commit();
            }
            // Null when no selected entity yields geometric extents, for example when every
            // extents call throws.
            if (sredisce == null)
            {
                ed.WriteMessage("\nIzbranim entitetam ni mogoce dolociti obsega.\n");
                return;
            }

            // Izbira koordinatnega para
            KoordinateOkno okno;
            try
            {
                okno = new KoordinateOkno(idji.Length, sredisce.Value.X, sredisce.Value.Y);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nOkna ni bilo mogoce odpreti ({0}).\n", ex.Message);
                return;
            }
            // ShowModalWindow returns bool?, so both false and null count as a cancel.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }

            // When VD48 is true the target is D48/GK and the entities receive the D48 tag.
            // Otherwise the target is D96/TM.
            string cilj = okno.VD48 ? OznakaD48 : OznakaD96;
            string smer = okno.VD48 ? "D96/TM -> D48/GK" : "D48/GK -> D96/TM";
            int ponovno = Steje(doc, idji, cilj);
            if (ponovno > 0)
            {
                // cilj.Substring(3) drops the "KS=" prefix, so "KS=D48/GK" is shown as "D48/GK".
                PromptKeywordOptions vprasaj = new PromptKeywordOptions(
                    "\n" + ponovno + " od " + idji.Length + " izbranih entitet je ta ukaz ze pretvoril v " +
                    cilj.Substring(3) + ". Ponovna pretvorba v isto smer bi jih premaknila se enkrat. Vseeno nadaljujem?");
                vprasaj.Keywords.Add("Ne");
                vprasaj.Keywords.Add("Da");
                vprasaj.Keywords.Default = "Ne";
                vprasaj.AllowNone = true;
                PromptResult odg = ed.GetKeywords(vprasaj);
                // Enter, Esc or any answer other than "Da" cancels, so the safe answer is the
                // default.
                if (odg.Status != PromptStatus.OK || odg.StringResult != "Da")
                {
                    ed.WriteMessage("\nPreklicano - risba ni spremenjena.\n");
                    // Restores the selection so the user can rerun the command on the same
                    // entities.
                    ed.SetImpliedSelection(idji);
                    return;
                }
            }

            // Matrika in pretvorba
            (Matrix3d m, double ostanek) = Koordinate.Matrika(
                okno.Izbrana, okno.VD48, sredisce.Value.X, sredisce.Value.Y, polmer);

            int pretvorjenih = 0;
            List<string> napake = new List<string>();

            // One transaction spans all entities, so the Abort below rolls back every transform
            // and tag together.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // AutoCAD rejects XData that names an unregistered application, and Oznaci
                // swallows that error, so the tags would otherwise be lost without notice.
                Registriraj(tr, doc.Database);
                foreach (ObjectId id in idji)
                {
                    Entity ent = null;
                    // forceOpenOnLockedLayer is true, so entities on locked layers are still
                    // opened. Any failure to open is recorded and later aborts the whole run.
                    try { ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity; }
                    catch (System.Exception ex) { napake.Add(Opis(id, ex.Message)); continue; }

                    // An object that is not an entity counts as an error rather than being
                    // skipped.
                    if (ent == null) { napake.Add(Opis(id, "ni entiteta")); continue; }
                    try
                    {
                        // Transform comes before tagging, so an entity whose transform throws is
                        // never tagged.
                        ent.TransformBy(m);
                        Oznaci(ent, cilj);
                        pretvorjenih++;
                    }
                    catch (System.Exception ex)
                    {
                        napake.Add(ent.GetType().Name + " na sloju " + ent.Layer + ": " + ex.Message);
                    }
                }

                // A single error discards every successful transform as well. pretvorjenih is then
                // not reported.
                if (napake.Count > 0)
                {
                    // Če kakršna koli entiteta ne gre skozi, ne pustimo delne pretvorbe.
                    tr.Abort();
                    ed.WriteMessage("\nPretvorba PREKLICANA - risba ni spremenjena.\n" +
                        "{0} od {1} entitet ni bilo mogoce pretvoriti, delne pretvorbe pa ne pustim:\n",
                        napake.Count, idji.Length);
                    // At most ten reasons are listed. For example, 13 errors print ten lines plus
                    // "in se 3".
                    foreach (string o in napake.Take(10))
                        ed.WriteMessage("  - {0}\n", o);
                    if (napake.Count > 10)
                        ed.WriteMessage("  - ... in se {0}\n", napake.Count - 10);
                    ed.WriteMessage("Najpogostejsi vzrok je zamrznjen ali izklopljen sloj. Odmrzni sloje in poskusi znova.\n");
                    ed.SetImpliedSelection(idji);
                    return;
                }

                tr.Commit();
            }

            ed.WriteMessage("\n{0}: pretvorjenih {1} entitet ({2}).\n", smer, pretvorjenih, okno.Izbrana.Prikaz);
            // The fit residual from Matrika is reported only above one millimetre.
            if (ostanek > 0.001)
                ed.WriteMessage("Ostanek prileganja na obmocju izbire: {0:0.000} m.\n", ostanek);
            ed.WriteMessage("Ce rezultat ni pravi, ga v celoti razveljavi z UNDO.\n");
            ed.SetImpliedSelection(idji);
        }

        /// <summary>
        /// ZRD96 runs the same method, and the direction still comes from the window rather than
        /// from the command name.
        /// </summary>
        [CommandMethod("ZRD96", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public static void PretvoriKratko() { Pretvori(); }

        /// <summary>
        /// When ObjectClass is null, the concatenation gives just ": " followed by the message.
        /// </summary>
        private static string Opis(ObjectId id, string sporocilo) =>
            (id.ObjectClass?.DxfName) + ": " + sporocilo;

        // -----------------------------------------------------------------
        // XData GALTALIO-KS
        // -----------------------------------------------------------------

        private static int Steje(Document doc, ObjectId[] idji, string oznaka)
        {
            // Counts each entity at most once: the inner loop breaks on the first ASCII string
            // equal to oznaka. Any exception outside the per-entity XData read returns 0, which
            // suppresses the repeat warning.
            int stevec = 0;
            try
            {
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in idji)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        ResultBuffer rb = null;
                        // Null when the entity has no GALTALIO-KS XData.
                        try { rb = ent.GetXDataForApplication(AppKs); }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { }
                        if (rb == null) continue;
                        foreach (TypedValue tv in rb)
                            if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString &&
                                string.Equals(tv.Value?.ToString(), oznaka, StringComparison.Ordinal))
                            { stevec++; break; }
                        rb.Dispose();
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception) { return 0; }
            return stevec;
        }

        /// <summary>
        /// Opens the table for read and upgrades to write only when the application name is
        /// missing, so repeated runs add nothing.
        /// </summary>
        private static void Registriraj(Transaction tr, Database db)
        {
            RegAppTable tabela = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (tabela.Has(AppKs)) return;
            tabela.UpgradeOpen();
            RegAppTableRecord zapis = new RegAppTableRecord { Name = AppKs };
            tabela.Add(zapis);
            // Adding the record to the transaction means an Abort in Pretvori also removes it.
            tr.AddNewlyCreatedDBObject(zapis, true);
        }

        /// <summary>
        /// Assigning XData replaces this application's group with just the tag, so converting back
        /// overwrites the earlier direction's tag.
        /// </summary>
        private static void Oznaci(Entity ent, string oznaka)
        {
            try
            {
                ent.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppKs),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, oznaka));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { /* oznaka je le dopolnilo, pretvorba sama uspe */ }
        }

        // -----------------------------------------------------------------
        // Središče in polmer obsega izbranega
        // -----------------------------------------------------------------
        private static (Point3d? sredisce, double polmer) Sredisce(Transaction tr, ObjectId[] idji)
        {
            // The first entity with valid extents initialises the box, and later ones widen it.
            bool ima = false;
            double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
            foreach (ObjectId id in idji)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                Extents3d obseg;
                // Entities without computable extents are left out of the box but are still
                // transformed later.
                try { obseg = ent.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }

                if (!ima)
                {
                    xMin = obseg.MinPoint.X; yMin = obseg.MinPoint.Y;
                    xMax = obseg.MaxPoint.X; yMax = obseg.MaxPoint.Y;
                    ima = true;
                }
                else
                {
                    xMin = Math.Min(xMin, obseg.MinPoint.X); yMin = Math.Min(yMin, obseg.MinPoint.Y);
                    xMax = Math.Max(xMax, obseg.MaxPoint.X); yMax = Math.Max(yMax, obseg.MaxPoint.Y);
                }
            }
            if (!ima) return (null, 0);
            // Half the larger side: a box from (0,0) to (200,50) gives centre (100,25) and polmer
            // 100. Z is always set to 0.
            double polmer = Math.Max(xMax - xMin, yMax - yMin) / 2.0;
            return (new Point3d((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, 0), polmer);
        }
    }
}
