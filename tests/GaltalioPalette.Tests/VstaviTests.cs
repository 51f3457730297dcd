/*
 * Tests call Zagon.VstaviIzLispa and Zagon.OdstraniSlojeIzLispa directly, passing ResultBuffers
 * built the way a LISP call would deliver them. Each test starts from Skupno.NovaRisba and reads
 * results back through Skupno.Entitete and short read transactions. The import test writes a small
 * DXF to a temporary file and checks the layer, geometry, XData and attribute it produces. The
 * other tests check that a missing file yields null and changes nothing, and that removing two of
 * three layers leaves only the third.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>
    /// zr:vstavi in zr:odstrani-sloje, klicani kot jih doseže LISP: statična metoda z ResultBufferjem,
    /// kakršnega zgradi AutoCAD.
    /// </summary>
    public class VstaviTests
    {
        // Odsek z GALTALIO XData na novem sloju in oznaka: blok z ATTDEF, INSERT z ATTRIB do SEQEND.
        const string Dxf = "0|SECTION|2|TABLES|0|TABLE|2|LAYER|70|2|0|LAYER|2|0|70|0|62|7|6|CONTINUOUS|"
            + "0|LAYER|2|KAN-ODSEKI|70|0|62|3|6|CONTINUOUS|0|ENDTAB|0|TABLE|2|APPID|70|1|0|APPID|2|GALTALIO|70|0|0|ENDTAB|0|ENDSEC|"
            + "0|SECTION|2|BLOCKS|0|BLOCK|8|0|2|ZR_OZNAKA_1A|70|2|10|0.0|20|0.0|30|0.0|3|ZR_OZNAKA_1A|"
            + "0|ATTDEF|8|0|10|0.0|20|0.0|30|0.0|40|1.25|1||3|Opis|2|OPIS|70|0|50|0.0|0|ENDBLK|8|0|0|ENDSEC|"
            + "0|SECTION|2|ENTITIES|0|LWPOLYLINE|8|KAN-ODSEKI|90|2|70|0|43|0.0|10|100.0|20|200.0|10|110.0|20|200.0|"
            + "1001|GALTALIO|1000|VIR=KANAL|1000|VRSTA=ODSEK|1070|3|"
            + "0|INSERT|8|KAN-ODSEKI|2|ZR_OZNAKA_1A|10|105.0|20|201.0|30|0.0|50|90.0|66|1|1001|GALTALIO|1000|VIR=KANAL|1000|VRSTA=OZNAKA|1000|ZA=1A|"
            + "0|ATTRIB|8|KAN-ODSEKI|10|105.0|20|201.0|30|0.0|40|1.25|1|DN300 \\U+010Ce|2|OPIS|70|0|50|90.0|0|SEQEND|8|KAN-ODSEKI|"
            + "0|ENDSEC|0|EOF|";

        /// <summary>
        /// Type code 5005 is the LISP text type, so this stands for a single string argument.
        /// </summary>
        static ResultBuffer Niz(string s) => new ResultBuffer(new TypedValue(5005, s));

        static bool ImaSloj(Database db, string ime)
        {
            using var t = db.TransactionManager.StartTransaction();
            return ((LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(ime);
        }

        [Fact]
        public void Vstavi_DxfPrideVModelSSlojemXDatainAtributom()
        {
            Database db = Skupno.NovaRisba();
            // A GUID in the name keeps concurrent runs from sharing the same temporary file.
            string pot = Path.Combine(Path.GetTempPath(), "galtalio_vstavi_" + Guid.NewGuid().ToString("N") + ".dxf");
            // DXF puts each group code and each value on its own line, so every pipe becomes a
            // CRLF.
            File.WriteAllText(pot, Dxf.Replace("|", "\r\n"));
            try
            {
                // The path is passed with forward slashes, as a LISP string would usually carry
                // it, so the import has to accept them.
                Assert.Equal(true, Zagon.VstaviIzLispa(Niz(pot.Replace("\\", "/"))));
            }
            finally { File.Delete(pot); }

            List<Entity> ent = Skupno.Entitete(db);
            // The ATTRIB and SEQEND must become part of the INSERT, not separate entities, so
            // exactly two entities are expected: the polyline and the block reference.
            Assert.Equal(2, ent.Count);
            Assert.True(ImaSloj(db, "KAN-ODSEKI"));
            var odsek = Assert.IsType<Polyline>(ent[0]);
            Assert.Equal("KAN-ODSEKI", odsek.Layer);
            // The two vertices (100,200) and (110,200) give a length of 10.
            Assert.Equal(10, odsek.GetDistanceAtParameter(odsek.EndParam), 6);
            Assert.Equal("ODSEK", Podatki.Slovar(odsek)["VRSTA"]);
            // The integer XData item (1070 = 3) must survive the import, not only the string
            // items.
            Assert.Contains(odsek.GetXDataForApplication("GALTALIO").Cast<TypedValue>(), v => v.TypeCode == 1070 && (short)v.Value == 3);

            var oznaka = Assert.IsType<BlockReference>(ent[1]);
            Assert.Equal("ZR_OZNAKA_1A", oznaka.Name);
            Assert.Equal("1A", Podatki.Slovar(oznaka)["ZA"]);
            // DXF group 50 holds 90 degrees, which AutoCAD stores as π/2 radians.
            Assert.Equal(Math.PI / 2, oznaka.Rotation, 9);
            using var t = db.TransactionManager.StartTransaction();
            // Single throws unless the insert carries exactly one attribute.
            var atr = oznaka.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)t.GetObject(id, OpenMode.ForRead)).Single();
            // The \U+010C escape in the DXF value must be decoded, so the text reads "DN300 Če".
            // Flag 70 = 0 means the attribute stays visible.
            Assert.Equal(("OPIS", "DN300 Če", false), (atr.Tag, atr.TextString, atr.Invisible));
            Assert.True(atr.Position.DistanceTo(new Point3d(105, 201, 0)) < 1e-9);
        }

        [Fact]
        public void Vstavi_ManjkajocaDatotekaDaNilInRisboPustiPri()
        {
            Database db = Skupno.NovaRisba();
            // Whatever Risba.Podpis reports before the failed import must be unchanged afterwards.
            string prej = Galtalio.Risba.Podpis();
            // A missing file returns null (nil to LISP) instead of throwing.
            Assert.Null(Zagon.VstaviIzLispa(Niz(Path.Combine(Path.GetTempPath(), "galtalio_ni_" + Guid.NewGuid().ToString("N") + ".dxf"))));
            Assert.Empty(Skupno.Entitete(db));
            Assert.Equal(prej, Galtalio.Risba.Podpis());
        }

        [Fact]
        public void OdstraniSloje_DvaOdTrehSlojevIzgineta()
        {
            Database db = Skupno.NovaRisba();
            // Each of the three layers gets one line and one point, so the drawing starts with six
            // entities.
            using (var t = db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (string ime in new[] { "KAT-STAVBE", "KAT-STAVBE-ST", "KAT-PARCELE" })
                {
                    lt.Add(new LayerTableRecord { Name = ime });
                    ms.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 0)) { Layer = ime });
                    ms.AppendEntity(new DBPoint(new Point3d(2, 2, 0)) { Layer = ime });
                }
                t.Commit();
            }
            // '("KAT-STAVBE" "KAT-STAVBE-ST"): ListBegin, členi, ListEnd.
            var seznam = new ResultBuffer(new TypedValue(5016, null), new TypedValue(5005, "KAT-STAVBE"),
                new TypedValue(5005, "KAT-STAVBE-ST"), new TypedValue(5017, null));

            Assert.Equal(true, Zagon.OdstraniSlojeIzLispa(seznam));
            Assert.False(ImaSloj(db, "KAT-STAVBE"));
            Assert.False(ImaSloj(db, "KAT-STAVBE-ST"));
            Assert.True(ImaSloj(db, "KAT-PARCELE"));
            // Entities on the removed layers disappear with them, leaving only the two on
            // KAT-PARCELE.
            Assert.Equal(new[] { "KAT-PARCELE", "KAT-PARCELE" }, Skupno.Entitete(db).Select(e => e.Layer));
        }
    }
}
