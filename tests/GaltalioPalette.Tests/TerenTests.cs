/*
 * Tests the ZRCN, ZRTEREN, ZRGEODET and ZRPRECNIUREDI command steps without their windows. Each
 * test builds a fresh drawing through Skupno.NovaRisba, whose string argument answers the editor's
 * prompts line by line. It then adds polylines, texts, block references or dictionary records,
 * calls the command classes' non-public static helpers by reflection through K, and checks their
 * results or what they wrote back into the drawing or settings files. Tests that write settings
 * files delete them, or restore them, in a finally block so that later tests start from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>ZRCN, ZRTEREN, ZRGEODET, ZRPRECNIUREDI: koraki ukazov za okni in licenco, na risbi v nadomestku.</summary>
    [Collection("Risba")]
    public class TerenTests
    {
        /// <summary>
        /// Picks the non-public static method by name and argument count, so overloads must differ
        /// in arity or Single throws. Invoke writes out and ref results back into the passed array,
        /// which is why callers keep the array and read a[2] or a[3] afterwards.
        /// </summary>
        static object K(Type t, string ime, params object[] a) =>
            t.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == ime && m.GetParameters().Length == a.Length).Invoke(null, a);

        static Database Risba(string vhod = "") => Skupno.NovaRisba(vhod);

        static T Dodaj<T>(Database db, T en, string xdata = null) where T : Entity
        {
            // The entity is appended and committed before returning, so the caller gets an object
            // that is already in model space.
            using var tr = db.TransactionManager.StartTransaction();
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(en);
            tr.AddNewlyCreatedDBObject(en, true);
            if (xdata != null)
            {
                // The GALTALIO application name is registered before the xdata is set, because
                // xdata must open with a registered name under group code 1001.
                var ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                if (!ra.Has("GALTALIO")) { var r = new RegAppTableRecord { Name = "GALTALIO" }; ra.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                // Each ';'-separated part becomes its own 1000 string, so
                // "MODUL=HIDRO_CN;POVODJE=A" gives two strings after the application name.
                en.XData = new ResultBuffer(new[] { new TypedValue(1001, "GALTALIO") }.Concat(xdata.Split(';').Select(s => new TypedValue(1000, s))).ToArray());
            }
            tr.Commit();
            return en;
        }

        static Polyline Lik(bool zaprt, params double[] xy)
        {
            var pl = new Polyline { Closed = zaprt };
            // Coordinates are read as x,y pairs; with an odd count the last value is ignored.
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return pl;
        }

        // ---- ZRCN / GALTALIO_HIDRO_CN ----

        [Fact]
        public void ZRCN_IzbraniLikiInBesedilaVVhodRacuna()
        {
            // The "ALL" answer selects everything in the drawing at the selection prompt of
            // Izberi.
            var db = Risba("ALL\n");
            Dodaj(db, Lik(true, 0, 0, 10, 0, 10, 10, 0, 10));
            Dodaj(db, Lik(false, 20, 0, 30, 0, 30, 10, 20, 0));    // odprta, a sklenjena: velja
            Dodaj(db, Lik(false, 40, 0, 50, 0));                    // odprta: preskocena
            Dodaj(db, new DBText { TextString = " Povodje A ", Position = new Point3d(5, 5, 0) });
            Dodaj(db, new DBText { TextString = "zunaj", Position = new Point3d(45, 5, 0) });
            Dodaj(db, new MText { Contents = "{\\fArial;B}", Location = new Point3d(25, 2, 0) });
            // The test expects 3 selected ids, 2 shapes accepted by Preberi and 1 skipped,
            // reported through the out argument a[3].
            var ids = (List<ObjectId>)K(typeof(UkaziHidra), "Izberi", Application.DocumentManager.MdiActiveDocument.Editor);
            var a = new object[] { db, ids, null, 0 };
            var liki = (System.Collections.IList)K(typeof(UkaziHidra), "Preberi", a);
            Assert.Equal((3, 2, 1), (ids.Count, liki.Count, (int)a[3]));

            var n = new NastavitveCn { Amc = "III", Dpk250 = false, UvozTal = "tla.shp", PoljeUvoza = "SKUPINA" };
            // a[2] holds the texts that Preberi returned through its out argument. The expected
            // text list leaves out "zunaj", which lies outside both shapes, trims " Povodje A "
            // and strips the formatting codes from the MText.
            Jv vhod = Json.Razclen((string)K(typeof(UkaziHidra), "Vhod", liki, a[2], n));
            var povodja = vhod.Dobi("povodja", out var p) ? p.Elementi().ToList() : null;
            // The closed 10 by 10 square has area 100; the second shape keeps 4 vertices even
            // though its last one repeats the first.
            Assert.Equal(100, povodja[0].Dobi("povrsina_cad", out var pc) ? pc.Stevilo() : null);
            Assert.Equal(4, povodja[1].Dobi("oglisca", out var og) ? og.Dolzina() : 0);
            Assert.Equal(new[] { "Povodje A", "B" }, vhod.Dobi("besedila", out var b) ? b.Elementi().Select(e => e.NizPri("besedilo")) : null);
            Assert.Equal(new[] { "uvoz", "pedo25", "iah" }, vhod.Dobi("viri_tal", out var v) ? v.Elementi().Select(e => e.Niz()) : null);
            Assert.True(vhod.Dobi("uvoz_tal", out var u) && u.NizPri("polje") == "SKUPINA");
            Assert.Equal("III", vhod.NizPri("amc"));

            // Nastavitve okna se shranijo in preberejo nazaj.
            string pot = (string)K(typeof(UkaziHidra), "PotNastavitev");
            try
            {
                // The settings file is deleted in finally, whether or not the assertions pass.
                K(typeof(UkaziHidra), "ShraniNastavitve", n);
                var nazaj = (NastavitveCn)K(typeof(UkaziHidra), "NaloziNastavitve");
                Assert.Equal(("III", false, "tla.shp"), (nazaj.Amc, nazaj.Dpk250, nazaj.UvozTal));
            }
            finally { File.Delete(pot); }
        }

        [Fact]
        public void ZRCN_SrednjiCnPopravkiInSkupineTal()
        {
            // "C":"x" is not a number, part d2 has no soil shares and land use 99 is not in the
            // table. Only 21|B counts at first: CN 70 over its 300 units. Coverage is (600 + 100)
            // / 1000 = 0.7, counting only parts with known soil groups.
            Jv izhod = Json.Razclen("{\"tabela_cn\":{\"21\":{\"opis\":\"Njiva\",\"cn\":{\"B\":70,\"C\":\"x\"}},\"31\":{\"cn\":{\"B\":55}}}," +
                "\"povodja\":[{\"ime\":\"P1\",\"povrsina\":1000,\"deli\":[{\"id\":\"d1\",\"raba\":\"21\",\"povrsina\":600,\"delezi\":{\"B\":0.5,\"C\":0.5}}," +
                "{\"id\":\"d2\",\"raba\":\"31\",\"povrsina\":300},{\"id\":\"d3\",\"raba\":\"99\",\"povrsina\":100,\"delezi\":{\"A\":1}}]}]}");
            var t = HidroJedro.Tabela(izhod);
            var p = HidroJedro.Povodja(izhod).Single();
            HidroJedro.Preracunaj(p, t);
            Assert.Equal(new[] { "21|B", "21|C", "31|-", "99|A" }, p.Vrstice.Select(v => v.Kljuc));
            Assert.Equal((70.0, 0.7), (p.CnII.Value, p.PokritostTal));          // "x" in manjkajoce CN ne stejejo
            Assert.Equal(HidroJedro.Amc(70).Item2, p.CnIII);
            Assert.Equal(("Njiva", "raba 99 (ni v tabeli)"), (t.Opis("21"), t.Opis("99")));

            // Worked numbers for the second pass: 21|B 300×70 = 21000, 21|C 300×80 = 24000, and d2
            // regrouped to B gives 300×55 = 16500. Land use 99 has no CN, so the total divides by
            // 900 and coverage becomes 1.0.
            p.PopravkiCn["21|C"] = new PopravekCn { Vrednost = 80 };
            p.PopravkiCn["31|-"] = new PopravekCn { Vrednost = 20 };                  // zunaj 30-100: ne velja
            p.Deli[1].NovaSkupina = "B"; p.Deli[1].Razlog = "teren";
            HidroJedro.Preracunaj(p, t);
            Assert.Equal((21000 + 24000 + 16500) / 900.0, p.CnII.Value, 9);
            Assert.Equal(1.0, p.PokritostTal);
            // The expected serialisation holds the d2 group change and only the 21|C CN
            // correction.
            Assert.Equal("{\"hsg\":{\"d2\":{\"vrednost\":\"B\",\"razlog\":\"teren\"}},\"cn\":{\"P1\":{\"21|C\":{\"vrednost\":80,\"razlog\":\"\"}}}}",
                HidroJedro.Popravki(new[] { p }));
            // Brez vrstic s CN ni srednjega CN.
            var prazno = new PovodjeCn { Povrsina = 0, Deli = { new DelCn { Raba = "99", Povrsina = 5 } } };
            // With no rows carrying a CN, the test expects null means and zero coverage rather
            // than a division by zero.
            HidroJedro.Preracunaj(prazno, t);
            Assert.Equal((null, null, 0.0), (prazno.CnII, prazno.CnI, prazno.PokritostTal));
        }

        [Fact]
        public void ZRCN_PonovitevPobriseSamoStareObjekteIstihPovodij()
        {
            var db = Risba();
            // Each text gets the given layer and xdata, which is how PobrisiStare is expected to
            // recognise its own objects.
            DBText T(string sloj, string xd) => Dodaj(db, new DBText { Layer = sloj, TextString = "x" }, xd);
            var a = T("GALTALIO_HIDRO_CN_RABA", "MODUL=HIDRO_CN;POVODJE=A");
            var b = T("GALTALIO_HIDRO_CN_RABA", "MODUL=HIDRO_CN;POVODJE=B");
            var tabela = T("galtalio_hidro_cn_tabela", "MODUL=HIDRO_CN_TABELA;POVODJA=C|A");
            var tuj = T("0", "MODUL=HIDRO_CN;POVODJE=A");
            // The expected result erases A and the table that lists A among C|A. It leaves B, and
            // the text on layer 0 even though that text carries matching xdata. The table layer is
            // written in lower case and still matches.
            K(typeof(UkaziHidra), "PobrisiStare", Application.DocumentManager.MdiActiveDocument, new[] { "A" });
            Assert.Equal(new[] { true, false, true, false }, new[] { a, b, tabela, tuj }.Select(e => e.IsErased));
        }

        // ---- ZRTEREN ----

        [Fact]
        public void ZRTEREN_ArgumentiZaLispInNastavitveTerena()
        {
            // Quotes, parentheses, the backslash and the outer spaces are stripped, and a null
            // argument gives an empty string.
            Assert.Equal("--mreza 1 x y", K(typeof(UkaziTerena), "ZaLisp", " --mreza 1 \"x\" (y)\\ "));
            Assert.Equal("", K(typeof(UkaziTerena), "ZaLisp", new object[] { null }));
            // Any existing settings file is kept in memory and written back afterwards, so the
            // test leaves the user's terrain settings as they were.
            bool bila = File.Exists(Nastavitve.Pot());
            string staro = bila ? File.ReadAllText(Nastavitve.Pot()) : null;
            try
            {
                new Nastavitve { Ekvidistanca = 0.5, Teren3d = true, KoteRaztros = 1.5, TerenMreza = -1, GlavnaVsaka = 0 }.Zapisi();
                var n = Nastavitve.Preberi();
                // The out-of-range values written above (raztros 1.5, mreza -1, glavna 0) are
                // expected to come back as 0.0, 1.0 and 5.
                Assert.Equal((0.5, true, 0.0, 1.0, 5), (n.Ekvidistanca, n.Teren3d, n.KoteRaztros, n.TerenMreza, n.GlavnaVsaka));
            }
            finally { if (bila) File.WriteAllText(Nastavitve.Pot(), staro); else File.Delete(Nastavitve.Pot()); }
        }

        // ---- ZRGEODET ----

        static readonly Type G = typeof(UkaziGeodeta);

        /// <summary>
        /// Creates one block definition named blok and one reference per point. Each reference gets
        /// an ST attribute with a running number from 1 and a VISINA attribute only when kota is
        /// not null.
        /// </summary>
        static List<BlockReference> Posnetek(Database db, string blok, params (double x, double y, string kota)[] tocke)
        {
            var r = new List<BlockReference>();
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var btr = new BlockTableRecord { Name = blok };
            bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            int i = 0;
            foreach (var (x, y, kota) in tocke)
            {
                var br = new BlockReference(new Point3d(x, y, 0), btr.ObjectId);
                ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                // The counter advances before the null filter, so ST numbers stay consecutive
                // across all points.
                foreach (var (tag, vr) in new[] { ("ST", (++i).ToString()), ("VISINA", kota) }.Where(t => t.Item2 != null))
                {
                    var at = new AttributeReference { Tag = tag, TextString = vr };
                    br.AttributeCollection.AppendAttribute(at); tr.AddNewlyCreatedDBObject(at, true);
                }
                r.Add(br);
            }
            tr.Commit();
            return r;
        }

        static List<MrezaTock> Mreze(Database db) => (List<MrezaTock>)K(G, "Mreze", db);

        [Fact]
        public void ZRGEODET_PreberiMrezoInArgumentiTerena()
        {
            // "10,10" is the pick point Preberi asks for; it lands on a TOCKA block, so that block
            // name is the one read.
            var db = Risba("10,10\n");
            // "300,1" with a decimal comma is read as 300.1 and "310 m" still counts as a height,
            // but "brez" does not, giving 6 blocks and 5 heights. The DRUGO block is not counted.
            var bloki = Posnetek(db, "TOCKA", (0, 0, "300,1"), (10, 0, "300.2"), (0, 10, "300.3"), (10, 10, "300.4"), (5, 5, "310 m"), (20, 20, "brez"));
            Posnetek(db, "DRUGO", (50, 50, "1"));
            var a = new object[] { Application.DocumentManager.MdiActiveDocument.Editor, db, null };
            Assert.Equal("M1", K(G, "Preberi", a));
            Assert.StartsWith("Prebrano: 6 blokov TOCKA, kota iz atributa VISINA: 5 točk", (string)a[2]);
            var m = Mreze(db).Single();
            Assert.Equal(("Posnetek TOCKA", "TOCKA", "VISINA"), (m.Ime, m.Blok, m.Atribut));

            // Shrani takes the grids to keep, the names of removed grids and the terrain settings.
            // Afterwards the drawing reports itself as a surveying drawing.
            K(G, "Shrani", db, Mreze(db), new List<string>(), new NastavitveTerena { Vir = "M1", Nacin = "NAJBLIZJA", Sum = true, SumR = 20 });
            Assert.Equal(("M1", true), (((NastavitveTerena)K(G, "Nastavitve", db)).Vir, UkaziGeodeta.JeGeodet(db)));
            string args = UkaziGeodeta.ArgumentiTerena("--visine \"a\" \"b\" --cakaj-prenos 15");
            Assert.EndsWith(" --teren-nacin NAJBLIZJA --teren-k 1 --teren-potenca 2 --teren-profil VZORCI --teren-pas 1 --teren-ime \"Posnetek TOCKA\"", args);
            // The first quoted value in the returned arguments is taken as the path of the written
            // point file.
            string datoteka = args.Split('"')[1];
            // Only the four corner points are written; the 310 point, which Izlocene reports
            // below, and the point without a height are left out.
            Assert.Equal(new[] { "0 0 300.1", "10 0 300.2", "0 10 300.3", "10 10 300.4" }, File.ReadAllLines(datoteka));
            // An argument string without --visine is expected to give no terrain arguments.
            Assert.Equal("", UkaziGeodeta.ArgumentiTerena("--hidro-cn \"a\" \"b\""));
            // Pokazi izlocene: id bloka visoke tocke.
            var izl = (List<ObjectId>)K(G, "Izlocene", K(G, "Bloki", db, "tocka"), "VISINA", 1.0, 20.0);
            Assert.Equal(new[] { bloki[4].ObjectId }, izl);
        }

        [Fact]
        public void ZRGEODET_PonovnoBranjeInOdstranitevMreze()
        {
            // One pick point for each of the two Preberi calls below.
            var db = Risba("0,0\n0,0\n");
            Posnetek(db, "TOCKA", (0, 0, "300.1"), (10, 0, "300.2"), (0, 10, null));
            var a = new object[] { Application.DocumentManager.MdiActiveDocument.Editor, db, null };
            K(G, "Preberi", a);
            var m = Mreze(db).Single();
            // Changing the attribute and saving must survive a second read, which reports "Ponovno
            // prebrano" and keeps ST.
            m.Atribut = "ST";                                         // uporabnik izbere drug atribut
            K(G, "Shrani", db, new List<MrezaTock> { m }, new List<string>(), new NastavitveTerena { Vir = "M1" });
            Assert.Equal("M1", K(G, "Preberi", a));
            Assert.StartsWith("Ponovno prebrano: 3 blokov TOCKA, kota iz atributa ST", (string)a[2]);
            Assert.Equal("ST", Mreze(db).Single().Atribut);
            // Shranjenega atributa ni vec: izbere se sam; brez kote ostane en blok.
            m.Atribut = "KOTA";
            // KOTA does not exist on the blocks, so VISINA is expected to be chosen instead. The
            // third block has no VISINA, so one block is left without a height.
            K(G, "Napolni", db, m, false);
            Assert.Equal(("VISINA", 1), (m.Atribut, m.Izbrana.BrezKote));
            // Odstranjena mreza ne ostane vir terena.
            K(G, "Shrani", db, new List<MrezaTock>(), new List<string> { "M1" }, new NastavitveTerena { Vir = "M1" });
            // Removing M1 while it is the terrain source resets the source, empties the grid list
            // and clears the terrain footprint.
            Assert.Equal(("CLSS", 0, ""), (((NastavitveTerena)K(G, "Nastavitve", db)).Vir, Mreze(db).Count, UkaziGeodeta.OdtisTerena(db)));
            Assert.Equal("", UkaziGeodeta.ArgumentiTerena("--kanal a b"));
            // Klik v prazno ne prebere nicesar.
            Editor.Vhod = new StringReader("500,500\n\n");
            Assert.Null(K(G, "Preberi", a));
        }

        // ---- ZRPRECNIUREDI ----

        [Fact]
        public void ZRPRECNIUREDI_ZapisiIzRisbeInKlicLispa()
        {
            var db = Risba();
            var os = Dodaj(db, Lik(false, 0, 0, 25, 0));
            var stara = Dodaj(db, Lik(false, 0, 0, 5, 0));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The Xrecords live in a dictionary under UkaziPrecnih.ImeSlovarja in the named
                // objects dictionary, keyed by the profile label.
                var sl = new DBDictionary(); nod.SetAt(UkaziPrecnih.ImeSlovarja, sl); tr.AddNewlyCreatedDBObject(sl, true);
                void Zapis(string kljuc, string naziv, ObjectId osId, params double[] postaje)
                {
                    // The six reals under codes 40 to 45 come back in the same order in the Klic
                    // string. Code 340 links the axis polyline, code 1 holds the optional name and
                    // each 140 is a station.
                    var tv = new List<TypedValue> { new TypedValue(40, 6.0), new TypedValue(41, 4.0), new TypedValue(42, 200.0),
                        new TypedValue(43, 100.0), new TypedValue(44, 1.0), new TypedValue(45, 10.0), new TypedValue(340, osId) };
                    if (naziv != null) tv.Add(new TypedValue(1, naziv));
                    tv.AddRange(postaje.Select(p => new TypedValue(140, p)));
                    var xr = new Xrecord { Data = new ResultBuffer(tv.ToArray()) };
                    sl.SetAt(kljuc, xr); tr.AddNewlyCreatedDBObject(xr, true);
                }
                Zapis("P10", null, stara.ObjectId, 0, 10);
                Zapis("P2", "Trasa 2", os.ObjectId, 0, 5, 20, 25);
                Zapis("P1", "Trasa 1", os.ObjectId, 0, 10, 20, 25);
                ((Entity)tr.GetObject(stara.ObjectId, OpenMode.ForWrite)).Erase();
                tr.Commit();
            }
            var z = UkaziPrecnih.Preberi(db);
            // The labels come back in numeric order, so P10 follows P2.
            Assert.Equal(new[] { "P1", "P2", "P10" }, z.Select(x => x.Oznaka));
            // On the 25-unit axis with a 10 spacing, the stations 0, 10, 20, 25 are expected to
            // count as regular. P2's 0, 5, 20, 25 are expected to be reported as set by hand.
            Assert.Equal(("Trasa 1", true, 25.0, false), (z[0].Naziv, z[0].ImaOs, z[0].DolzinaOsi, z[0].RocneStacionaze));
            Assert.True(z[1].RocneStacionaze);
            Assert.Equal(("P10", false), (z[2].Naziv, z[2].ImaOs));
            // The decimal comma is replaced so that the check holds in any number format; a record
            // without a name shows its label.
            Assert.Equal("2 profilov · M 1:200/100 · L 6 / D 4 m · brez osi", z[2].Opis.Replace(",", "."));
            Assert.Equal("(zr:precni-uredi \"P1\" 6.0 4.0 200.0 100.0 1.0 10.0 \"osvezi\") ", PrecniJedro.Klic(z[0], "osvezi"));
            Assert.Equal("", PrecniJedro.Preveri(6, 4, 200, 100, 1, 10));
            // A spacing of 0.7 is expected to be rejected with a message, while 1 gives an empty
            // string.
            Assert.StartsWith("Razmik kot", PrecniJedro.Preveri(6, 4, 200, 100, 0.7, 10));
        }
    }
}
