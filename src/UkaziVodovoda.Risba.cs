using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio
{
    public static partial class UkaziVodovoda
    {
        // ---- branje in risanje omrezja ------------------------------------------------

        // Vozlisca (bloki) in vodi (polilinije) vodovoda iz modelnega prostora.
        static List<Element> Preberi(Database db)
        {
            List<Element> s = new List<Element>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (en == null) continue;
                    Dictionary<string, string> p = Podatki.Slovar(en);
                    if (V(p, "VIR") != Vir) continue;
                    Element e = new Element { Id = id, Rocaj = id.Handle.ToString(), Vrsta = V(p, "VRSTA"), P = p };
                    // A node counts only as a block and a pipe only as a polyline; labels,
                    // profile and scheme markers carry other VRSTA values and are left out.
                    if (e.Vrsta == "VOZLISCE" && en is BlockReference br) { e.X = br.Position.X; e.Y = br.Position.Y; }
                    else if (e.Vrsta == "VOD" && en is Polyline pl) e.Tocke = UkaziKanala.Tocke(pl);
                    else continue;
                    s.Add(e);
                }
                tr.Commit();
            }
            return s;
        }

        // Ali je prva ali zadnja tocka voda v tocki t (do Dopust).
        static bool Konec(Element vod, Tc t)
        {
            return vod.Tocke.Count > 0 && (vod.Tocke[0].Do(t) <= Dopust || vod.Tocke[vod.Tocke.Count - 1].Do(t) <= Dopust);
        }

        // Nov vod med dvema tockama; vrne rocaj.
        static string NovVod(Database db, Tc a, Tc b, string material, int dn, string razred, string vod)
        {
            return Dodaj(db, SlojVodi, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["VRSTA"] = "VOD", ["MATERIAL"] = material, ["DN"] = dn.ToString(CultureInfo.InvariantCulture), ["RAZRED"] = razred, ["VOD"] = vod
            }, tr => Polilinija(new List<Tc> { a, b }));
        }

        // Novo vozlisce v tocki t; ime je naslednje prosto V1, V2 ... med vozlisci v elementi.
        static string NovoVozlisce(Database db, Tc t, List<Element> elementi)
        {
            string ime = VodovodJedro.NaslednjiVod(elementi.Where(e => e.Vrsta == "VOZLISCE").Select(e => V(e.P, "IME")));
            return Dodaj(db, SlojVozlisca, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["VRSTA"] = "VOZLISCE", ["IME"] = ime },
                tr => new BlockReference(new Point3d(t.X, t.Y, 0), Blok(tr, db, "VOZLISCE")));
        }

        // Vod dobi prvi del, drugi del je nov vod z enakimi podatki (brez rezultatov).
        static void RazdeliVod(Database db, Element vod, List<Tc>[] deli)
        {
            NastaviVod(db, vod.Id, deli[0]);
            Dodaj(db, SlojVodi, BrezRezultatov(vod.P), tr => Polilinija(deli[1]));
        }

        /// <summary>
        /// Vozlisce a se zdruzi z vozliscem rocaj v tocki t: konci vodov v a se prestavijo v t, a se
        /// pobrise. Vodi, ki imajo potem oba konca v istem vozliscu, se pobrisejo; vrne njihovo stevilo.
        /// </summary>
        static int Zdruzi(Database db, Element a, string rocaj, Tc t)
        {
            Tc ta = new Tc(a.X, a.Y);
            List<ObjectId> brisi = new List<ObjectId>();
            foreach (Element o in Preberi(db).Where(e => e.Vrsta == "VOD" && e.Tocke.Count >= 2 && Konec(e, ta)))
            {
                List<Tc> tocke = new List<Tc>(o.Tocke);
                foreach (int i in new[] { 0, tocke.Count - 1 })
                    if (tocke[i].Do(ta) <= Dopust) tocke[i] = t;
                if (tocke[0].Do(tocke[tocke.Count - 1]) <= Dopust) brisi.Add(o.Id);
                else NastaviVod(db, o.Id, tocke);
            }
            int izlocenih = brisi.Count;
            // The node being connected is removed: its pipe ends now lie on the other node.
            brisi.Add(a.Id);
            Pobrisi(db, brisi);
            return izlocenih;
        }

        // Vsako vozlisce dobi blok svoje vrste (TIP), na primer ZR_VOD_HIDRANT.
        static void UrediBloke(Database db, List<Element> elementi)
        {
            using (AcadAp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Element v in elementi.Where(e => e.Vrsta == "VOZLISCE"))
                {
                    ObjectId blok = Blok(tr, db, V(v.P, "TIP") == "" ? "VOZLISCE" : V(v.P, "TIP").ToUpperInvariant());
                    BlockReference br = (BlockReference)tr.GetObject(v.Id, OpenMode.ForRead);
                    if (br.BlockTableRecord.Equals(blok)) continue;
                    br.UpgradeOpen();
                    br.BlockTableRecord = blok;
                }
                tr.Commit();
            }
        }

        // Blok vozlisca dane vrste: krog in kratica vrste (navadno vozlisce le krog).
        static ObjectId Blok(Transaction tr, Database db, string tip)
        {
            string ime = "ZR_VOD_" + tip;
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(ime)) return bt[ime];
            if (!bt.IsWriteEnabled) bt.UpgradeOpen();
            BlockTableRecord blok = new BlockTableRecord { Name = ime };
            ObjectId id = bt.Add(blok);
            tr.AddNewlyCreatedDBObject(blok, true);
            List<Entity> deli = new List<Entity> { new Circle(Point3d.Origin, Vector3d.ZAxis, 0.3) };
            string znak = tip == "HIDRANT" ? "H" : tip == "VODOMER" ? "VM" : tip == "PRIKLJUCEK" ? "P" : tip == "VODOHRAN" ? "VH"
                : tip == "ZRACNIK" ? "Z" : tip == "BLATNIK" ? "B" : tip == "HIDROPOSTAJA" ? "HP" : "";
            if (znak != "") deli.Add(new DBText { TextString = znak, Height = 0.4, Position = new Point3d(0.35, 0.35, 0) });
            // Layer 0 and colour ByBlock, so the symbol takes the layer and colour of the node.
            foreach (Entity e in deli)
            {
                e.Layer = "0"; e.ColorIndex = 0;
                blok.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            }
            return id;
        }

        // Nove tocke voda; izracunani rezultati se pobrisejo, ker ne ustrezajo vec osi.
        static void NastaviVod(Database db, ObjectId id, List<Tc> tocke)
        {
            using (AcadAp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                NastaviTocke(pl, tocke);
                pl.XData = XData(BrezRezultatov(Podatki.Slovar(pl)));
                tr.Commit();
            }
        }

        // Isti zapis točk kot pri kanalu.
        static void NastaviTocke(Polyline pl, IList<Tc> t) => UkaziKanala.NastaviTocke(pl, t);

        static Polyline Polilinija(List<Tc> tocke)
        {
            Polyline pl = new Polyline();
            NastaviTocke(pl, tocke);
            return pl;
        }

        // Doda entiteto na sloj (ustvari ga, ce ga ni) s podatki p; vrne rocaj.
        static string Dodaj(Database db, string sloj, Dictionary<string, string> p, Func<Transaction, Entity> nova)
        {
            using (AcadAp.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity en = nova(tr);
                en.Layer = Tabela.Sloj(tr, db, sloj, Barva);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ObjectId id = ms.AppendEntity(en);
                tr.AddNewlyCreatedDBObject(en, true);
                Registriraj(tr, db);
                en.XData = XData(p);
                tr.Commit();
                return id.Handle.ToString();
            }
        }

        // ---- izbira ----------------------------------------------------------------------

        // Elementi dane vrste iz predizbora, sicer iz izbire v risbi.
        static List<Element> Izbrani(Editor ed, Database db, string vrsta, string poziv)
        {
            PromptSelectionResult r = ed.SelectImplied();
            if (r.Status != PromptStatus.OK) r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = poziv });
            if (r.Status != PromptStatus.OK) return new List<Element>();
            HashSet<ObjectId> ids = new HashSet<ObjectId>(r.Value.GetObjectIds());
            List<Element> izbrani = Preberi(db).Where(e => e.Vrsta == vrsta && ids.Contains(e.Id)).ToList();
            if (izbrani.Count == 0) ed.WriteMessage("\nMed izbranimi ni " + (vrsta == "VOD" ? "vodov" : "vozlisc") + " vodovoda.\n");
            return izbrani;
        }

        // Vozlisce, izbrano v risbi; Enter ali Esc vrne null, drug objekt ponovi poziv.
        static Element IzberiVozlisce(Editor ed, Database db, string poziv)
        {
            while (true)
            {
                PromptEntityResult r = ed.GetEntity(new PromptEntityOptions(poziv));
                if (r.Status != PromptStatus.OK) return null;
                Element v = Preberi(db).FirstOrDefault(e => e.Vrsta == "VOZLISCE" && e.Id == r.ObjectId);
                if (v != null) return v;
                ed.WriteMessage("\nIzbrani objekt ni vozlisce vodovoda.");
            }
        }
    }
}
