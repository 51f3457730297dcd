/*
 * Keeps the sewer drawing consistent. Manhole block references get the block that matches their
 * type and diameter, section polylines get the right layer and linetype, and pipe edges are drawn
 * as offset lines or removed. A whole channel can also be deleted by its name. Elements come from
 * Preberi and their stored values are read with Vrednost, so each decision rests on entries such
 * as DN, SISTEM, TLACNI_IZR and KANAL. Each edge is tied to its section through a ZA entry holding
 * the section's handle, which is how IzbrisiKanal finds edges to remove with their channel.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galtalio
{
    // UkaziKanala: jaski, vrste crt odsekov, robovi cevi in brisanje kanala.
    public static partial class UkaziKanala
    {
        #region Jaski

        /// <summary>
        /// Returns how many sections were deleted. A candidate goes when a marked original has the
        /// same vertex count, and the two end-to-end distances differ by less than 0.005. Example:
        /// original ends (0,0),(10,0) and candidate ends (0,0.3),(10,0.3) give distances 0.3 and
        /// 0.3, a difference of 0, with 0.3 inside the range, so the candidate is deleted.
        /// </summary>
        private static int PocistiKopijeOdsekov(Database db)
        {
            // Odsek z enakim stevilom tock, ki je glede na drug odsek na obeh
            // koncih zamaknjen za enako razdaljo (vec kot 0,0001 in manj kot 1),
            // velja za kopijo in se pobrise.
            var el = Preberi(db);
            // Manhole insertion points as plain coordinates, used only to test whether a section
            // end touches a manhole.
            var jaski = el.Where(e => e.Vrsta == "JASEK")
                          .Select(j => new Tc(j.X, j.Y)).ToList();
            // Sections with fewer than two points are skipped, because both the first and the last
            // vertex are read below.
            var odseki = el.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2)
                           .ToList();
            // Only sections accepted by OznakaGaltalio.JeMoj serve as originals to compare against.
            var oznaceni = odseki.Where(OznakaGaltalio.JeMoj).ToList();
            // Ids are gathered during the scan and removed together in one Pobrisi call
            // afterwards.
            var brisi = new List<ObjectId>();
            // Only sections accepted by JeKopija can be deleted: an edge copy lies beside its pipe,
            // so neither of its ends sits on a manhole.
            bool JeKopija(Element o) =>
                KanalJedro.NajblizjiJasek(jaski, Vtc(o.Tocke[0]), KanalJedro.DopustPovezave) < 0
                && KanalJedro.NajblizjiJasek(jaski, Vtc(o.Tocke[o.Tocke.Count - 1]), KanalJedro.DopustPovezave) < 0;
            foreach (var o in odseki.Where(JeKopija))
            {
                Tc a = Vtc(o.Tocke[0]), b = Vtc(o.Tocke[o.Tocke.Count - 1]);
                // A marked section compared with itself has a start distance of 0, which fails the
                // lower bound, so an original never removes itself.
                if (oznaceni.Any(p => p.Tocke.Count == o.Tocke.Count
                                 && Math.Abs(Vtc(p.Tocke[0]).Do(a)
                                             - Vtc(p.Tocke[p.Tocke.Count - 1]).Do(b)) < 0.005
                                 && Vtc(p.Tocke[0]).Do(a) > 0.0001
                                 && Vtc(p.Tocke[0]).Do(a) < 1.0))
                    brisi.Add(o.Id);
            }
            if (brisi.Count > 0) Pobrisi(db, brisi);
            return brisi.Count;
        }

        /// <summary>Oznaka GALTALIO na elementu: XData tega dodatka za odsek kanala.</summary>
        private static class OznakaGaltalio
        {
            /// <summary>
            /// Counts an element as this add-in's section only when its VIR value equals Vir and
            /// its kind is ODSEK.
            /// </summary>
            public static bool JeMoj(Element e) => Vrednost(e, "VIR") == Vir && e.Vrsta == "ODSEK";
        }

        private static void UrediJaske(Database db, List<Element> elementi, double stena)
        {
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Vsak jasek dobi blok, ki ustreza njegovi vrsti in premeru,
                // merilo pa se postavi na 1.
                foreach (var j in elementi.Where(e => e.Vrsta == "JASEK"))
                {
                    // When Stevilo gives no number, the manhole diameter falls back to 1000.
                    double dn = Stevilo(Vrednost(j, "DN_JASKA")) ?? 1000;
                    // A break point (NI_JASEK "1") takes precedence over TIP, which is why zadrz
                    // and crp both require !lom.
                    bool lom = Vrednost(j, "NI_JASEK") == "1";
                    bool zadrz = !lom && Vrednost(j, "TIP") == "ZADRZEVALNIK";
                    bool crp = !lom && Vrednost(j, "TIP") == "CRPALISCE";
                    // Example: DN 800 gives ZR_KAN_JASEK_800, and 799.6 rounds to the same name;
                    // invariant culture keeps the number free of locale formatting.
                    string ime = lom ? BlokLoma : zadrz ? BlokZadrzevalnika
                        : crp ? BlokCrpalisca
                        : "ZR_KAN_JASEK_" + ((int)Math.Round(dn))
                              .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // An AutoCAD error on one manhole is swallowed so the remaining manholes are
                    // still processed.
                    try
                    {
                        var br = (Autodesk.AutoCAD.DatabaseServices.BlockReference)tr.GetObject(j.Id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        // The name is compared case-insensitively and only the X scale is checked.
                        // A reference already correct is left alone, and no block record is
                        // fetched or created for it.
                        if (string.Equals(br.Name, ime, StringComparison.OrdinalIgnoreCase)
                            && Math.Abs(br.ScaleFactors.X - 1) < 1e-9)
                            continue;                         // ze pravilen
                        // Uses the same precedence as the name selection; each helper returns the
                        // existing record when the block table already has it.
                        var rec = lom ? BlokLomaZa(tr, db)
                            : zadrz ? BlokZadrzevalnikaZa(tr, db)
                            : crp ? BlokCrpaliscaZa(tr, db)
                            : BlokJaskaZa(tr, db, dn, stena);
                        // The reference was opened for read and must be upgraded before its block
                        // and scale can be written.
                        br.UpgradeOpen();
                        br.BlockTableRecord = rec;            // nov blok
                        br.ScaleFactors = new Scale3d(1);     // in enota
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                // Commit keeps all replacements; disposing the transaction without it would
                // discard them.
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the existing CRPALISCE block unchanged if present. Otherwise it builds a circle
        /// of radius 0.6 around a closed triangle pointing along +X, all on layer 0 with color by
        /// block, so the inserting reference decides the visible color.
        /// </summary>
        private static ObjectId BlokCrpaliscaZa(Transaction tr, Database db)
        {
            // Blok crpalisca: krog s puscico v sredini.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(BlokCrpalisca)) return bt[BlokCrpalisca];

            // The block table is upgraded to write only when a new record has to be added.
            if (!bt.IsWriteEnabled) bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = BlokCrpalisca };
            ObjectId id = bt.Add(btr);
            // Each new object is registered with the transaction right after being added, so it is
            // committed with it.
            tr.AddNewlyCreatedDBObject(btr, true);

            var krog = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.6);
            krog.Layer = "0"; krog.ColorIndex = 0;                // po bloku
            btr.AppendEntity(krog);
            tr.AddNewlyCreatedDBObject(krog, true);

            var pz = new Polyline();                 // puscica
            // Tip at (0.4,0) and base corners at (-0.3,±0.35); the farthest corner is about 0.46
            // from the centre, inside the 0.6 circle.
            var toc = new[] { new Point2d(-0.3, -0.35),
                              new Point2d(0.4, 0.0),
                              new Point2d(-0.3, 0.35) };
            for (int i = 0; i < toc.Length; i++)
                pz.AddVertexAt(i, toc[i], 0, 0, 0);
            pz.Closed = true;
            pz.Layer = "0"; pz.ColorIndex = 0;
            btr.AppendEntity(pz);
            tr.AddNewlyCreatedDBObject(pz, true);
            return id;
        }

        /// <summary>
        /// Same get-or-create pattern: a 2 by 2 square centred on the origin, plus both diagonals.
        /// </summary>
        private static ObjectId BlokZadrzevalnikaZa(Transaction tr, Database db)
        {
            // Blok zadrzevalnika: kvadrat z obema diagonalama.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(BlokZadrzevalnika)) return bt[BlokZadrzevalnika];

            if (!bt.IsWriteEnabled) bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = BlokZadrzevalnika };
            ObjectId id = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            var kv = new Polyline();                 // kvadrat položaja
            var toc = new[] { new Point2d(-1.0, -1.0), new Point2d(1.0, -1.0),
                              new Point2d(1.0, 1.0), new Point2d(-1.0, 1.0) };
            for (int i = 0; i < toc.Length; i++)
                kv.AddVertexAt(i, toc[i], 0, 0, 0);
            kv.Closed = true;
            kv.Layer = "0"; kv.ColorIndex = 0;                    // po bloku
            btr.AppendEntity(kv);
            tr.AddNewlyCreatedDBObject(kv, true);

            // diagonali kvadrata
            foreach (var d in new[] { (toc[0], toc[2]), (toc[1], toc[3]) })
            {
                // Diagonals join opposite corners, (-1,-1) to (1,1) and (1,-1) to (-1,1).
                var seg = new Line(new Point3d(d.Item1.X, d.Item1.Y, 0),
                                   new Point3d(d.Item2.X, d.Item2.Y, 0));
                seg.Layer = "0"; seg.ColorIndex = 0;
                btr.AppendEntity(seg);
                tr.AddNewlyCreatedDBObject(seg, true);
            }
            return id;
        }

        #endregion

        #region Vrsta črte po tlačni izravnavi in odsekih

        private static void UrediTlacne(Database db)
        {
            // Odseki na slojih ZR-KAN-<F|M>-ODSEKI in ZR-KAN-<F|M>-TLACNI:
            // crtkana vrsta crte gre na ByLayer, odsek pa na sloj, ki ga doloca
            // TLACNI_IZR. Manjkajoc tlacni sloj se ustvari crtkan (DASHED).
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // DASHED is loaded from the first listed file that succeeds. If none succeeds, new
                // pressure layers are created without that linetype.
                var tipi = (LinetypeTable)tr.GetObject(db.LinetypeTableId,
                    OpenMode.ForRead);
                if (!tipi.Has("DASHED"))
                {
                    foreach (string dat in new[] { "acadiso.lin", "acad.lin",
                        "iso.lin", "default.lin" })
                    {
                        try { db.LoadLineTypeFile("DASHED", dat); break; }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    }
                }
                tipi = (LinetypeTable)tr.GetObject(db.LinetypeTableId,
                    OpenMode.ForRead);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Returns the layer name, creating the layer on first use in ACI color 1 with a
                // 0.35 mm weight and DASHED when available; only TLACNI layers go through this.
                string Sloj(string ime)
                {
                    if (lt.Has(ime)) return ime;
                    if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                    var l = new LayerTableRecord { Name = ime,
                        Color = Autodesk.AutoCAD.Colors.Color
                            .FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1),
                        LineWeight = LineWeight.LineWeight035 };
                    if (tipi.Has("DASHED")) l.LinetypeObjectId = tipi["DASHED"];
                    lt.Add(l);
                    tr.AddNewlyCreatedDBObject(l, true);
                    return ime;
                }
                foreach (var o in Preberi(db).Where(e => e.Vrsta == "ODSEK"))
                {
                    // Any SISTEM other than "M", including a missing value, is treated as F.
                    string g = Vrednost(o, "SISTEM") == "M" ? "M" : "F";
                    bool tlacni = Vrednost(o, "TLACNI_IZR") == "da";
                    // Example: SISTEM M with TLACNI_IZR "da" gives ZR-KAN-M-TLACNI; any other
                    // TLACNI_IZR value gives ZR-KAN-M-ODSEKI.
                    string pricakovani = "ZR-KAN-" + g +
                        (tlacni ? "-TLACNI" : "-ODSEKI");
                    try
                    {
                        var ent = (Entity)tr.GetObject(o.Id, OpenMode.ForRead);
                        bool crtkan = string.Equals(ent.Linetype, "DASHED",
                            StringComparison.OrdinalIgnoreCase);
                        bool prav = string.Equals(ent.Layer, pricakovani,
                            StringComparison.OrdinalIgnoreCase);
                        // sloj se zamenja le odsekom na slojih kanala
                        bool moj = ent.Layer.StartsWith("ZR-KAN-" + g + "-ODSEKI",
                                 StringComparison.OrdinalIgnoreCase)
                                || ent.Layer.StartsWith("ZR-KAN-" + g + "-TLACNI",
                                 StringComparison.OrdinalIgnoreCase);
                        // A DASHED section is reset to ByLayer even on a foreign layer, but its
                        // layer changes only on this system's channel layers. The prefix test also
                        // matches longer names, and uses the section's own SISTEM, so an F section
                        // lying on an M layer is not moved.
                        if (!crtkan && (prav || !moj)) continue;
                        ent.UpgradeOpen();
                        if (crtkan) ent.Linetype = "ByLayer";
                        // Only the TLACNI layer is created on demand; the ODSEKI layer is assigned
                        // as named.
                        if (!prav && moj)
                            ent.Layer = tlacni ? Sloj(pricakovani) : pricakovani;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                tr.Commit();
            }
        }

        #endregion

        #region Robovi cevi

        /// <summary>
        /// Scans model space for entities whose VIR equals Vir and returns those of kind VrstaRoba.
        /// It also sets sirina when any section polyline still has a constant width above 1e-6.
        /// Nothing is modified.
        /// </summary>
        private static List<ObjectId> RobovaCevi(Database db, out bool sirina)
        {
            var robovi = new List<ObjectId>();
            sirina = false;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var prostor = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in prostor)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    var slo = Podatki.Slovar(e);
                    if (!slo.TryGetValue("VIR", out string v) || v != Vir) continue;
                    slo.TryGetValue("VRSTA", out string vrsta);
                    if (vrsta == VrstaRoba)
                        robovi.Add(id);
                    else if (vrsta == "ODSEK" && e is Polyline pl
                             && pl.ConstantWidth > 1e-6)
                        sirina = true;
                }
                tr.Commit();
            }
            return robovi;
        }

        /// <summary>
        /// True when pipe thickness is shown in either form: separate edge lines or a wide section
        /// polyline.
        /// </summary>
        private static bool DebelinaCevi(Database db)
        {
            return RobovaCevi(db, out bool sirina).Count > 0 || sirina;
        }

        private static void NastaviSirinoCevi(Database db, bool vklop)
        {
            KatalogCevi katalog = KatalogCevi.Preberi(PotKataloga());
            // Copies are removed first so no edges are built for them; old edges are deleted so a
            // repeated call does not stack new ones.
            PocistiKopijeOdsekov(db);
            Pobrisi(db, RobovaCevi(db, out _));      // stari robovi gredo

            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var prostor = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForWrite);
                Registriraj(tr, db);
                foreach (var odsek in Preberi(db).Where(e => e.Vrsta == "ODSEK"))
                {
                    // DN falls back to 0 when it is not a number, which the catalog lookup then
                    // receives.
                    double dn = Stevilo(Vrednost(odsek, "DN")) ?? 0;
                    // An explicit DZ_IZR outer diameter wins over the catalog value looked up from
                    // MATERIAL, RAZRED and DN.
                    double zun = Stevilo(Vrednost(odsek, "DZ_IZR"))
                                 ?? katalog.Zunanji(Vrednost(odsek, "MATERIAL"),
                                                    Vrednost(odsek, "RAZRED"), dn);
                    try
                    {
                        var pl = (Polyline)tr.GetObject(odsek.Id, OpenMode.ForWrite);
                        // Width is cleared whenever present, even when vklop is false, so
                        // switching off also removes the wide-polyline form.
                        if (pl.ConstantWidth > 1e-6) pl.ConstantWidth = 0;
                        // Without vklop or a positive outer diameter, the section keeps only its
                        // centre line.
                        if (!vklop || zun <= 0) continue;
                        // Offsets are half the outer diameter, taken in millimetres, on each side.
                        // Example: 400 gives 400/2000 = 0.2 drawing units each way, so the two
                        // edges lie 0.4 apart.
                        foreach (double smer in new[] { 1, -1 })
                        foreach (DBObject k in pl.GetOffsetCurves(smer * zun / 2000.0))
                        {
                            // Offset curves are not in the database; their geometry is copied into
                            // fresh entities and the originals disposed.
                            Entity rob = NovaCrta(k);
                            k.Dispose();
                            if (rob == null) continue;
                            rob.Layer = pl.Layer;    // rob deli sloj svoje cevi
                            rob.Color = pl.Color;
                            rob.LineWeight = LineWeight.LineWeight005; // sam na 0,05 mm
                            prostor.AppendEntity(rob);
                            tr.AddNewlyCreatedDBObject(rob, true);
                            // ZA stores the section's handle, linking the edge to its section for
                            // deletion with the channel.
                            rob.XData = XData(new Dictionary<string, string>
                            {
                                { "VRSTA", VrstaRoba },
                                { "ZA", odsek.Rocaj }
                            });
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Builds a new entity from an offset curve's geometry. A polyline keeps vertices, bulges,
        /// closure and elevation but gets zero widths, and a line keeps its end points. Any other
        /// curve type returns null, which the caller skips.
        /// </summary>
        private static Entity NovaCrta(DBObject k)
        {
            if (k is Polyline l)
            {
                var kopija = new Polyline();
                for (int i = 0; i < l.NumberOfVertices; i++)
                    kopija.AddVertexAt(i, l.GetPoint2dAt(i), l.GetBulgeAt(i), 0, 0);
                kopija.Closed = l.Closed;
                kopija.Elevation = l.Elevation;
                return kopija;
            }
            if (k is Line ravna)
                return new Line(ravna.StartPoint, ravna.EndPoint);
            return null;
        }

        #endregion

        #region Brisanje kanala

        /// <summary>
        /// Deletes every element whose KANAL matches case-insensitively, every Vir entity whose ZA
        /// names one of their handles, and optionally profiles whose Od is such a handle. Returns a
        /// status message.
        /// </summary>
        private static string IzbrisiKanal(Database db, string kanal, bool profili)
        {
            var el = Preberi(db).Where(e => string.Equals(
                Vrednost(e, "KANAL"), kanal, StringComparison.OrdinalIgnoreCase)).ToList();
            if (el.Count == 0) return "Kanala ni v risbi.";
            // Handles are matched case-insensitively, both for ZA entries and for profile owners.
            var rocaji = new HashSet<string>(el.Select(e => e.Rocaj),
                                             StringComparer.OrdinalIgnoreCase);
            // The channel's own ids come first; linked entities found in the scan are appended
            // before the single delete.
            var brisi = el.Select(e => e.Id).ToList();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var prostor = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (var id in prostor)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    var slo = Podatki.Slovar(e);
                    if (slo.TryGetValue("VIR", out string v) && v == Vir
                        && slo.TryGetValue("ZA", out string za) && rocaji.Contains(za))
                        brisi.Add(id);
                }
                tr.Commit();
            }
            // Profiles are removed one by one through PobrisiProfil before the bulk delete, and
            // counted for the message.
            int profilov = 0;
            if (profili)
                foreach (var pr in ProfiliVRisbi(db).Where(pr => rocaji.Contains(pr.Od)))
                { PobrisiProfil(db, pr.Oznaka); profilov++; }
            Pobrisi(db, brisi);
            // Counts come from the list read before deletion, and an empty name is shown as "brez
            // oznake". Example: 3 manholes, 2 sections and no profiles give "(3 jaskov, 2
            // odsekov)".
            return "Kanal " + (kanal == "" ? "brez oznake" : kanal)
                + " je izbrisan (" + el.Count(e => e.Vrsta == "JASEK")
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + " jaskov, "
                + el.Count(e => e.Vrsta == "ODSEK")
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + " odsekov"
                + (profilov > 0 ? ", " + profilov
                   .ToString(System.Globalization.CultureInfo.InvariantCulture) + " profilov" : "")
                + ").";
        }

        #endregion
    }
}
