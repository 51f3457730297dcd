using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>Risba v nadomestku: modelni prostor, sloji in podatki GALTALIO.</summary>
    internal sealed class Risba
    {
        public readonly Database Db = new Database();
        public readonly Document Dok;
        readonly Transaction tr;
        readonly BlockTableRecord ms;

        public Risba()
        {
            Dok = new Document(Db);
            Application.DocumentManager.MdiActiveDocument = Dok;
            tr = Db.TransactionManager.StartTransaction();
            var rat = (RegAppTable)tr.GetObject(Db.RegAppTableId, OpenMode.ForWrite);
            var app = new RegAppTableRecord { Name = "GALTALIO" };
            rat.Add(app);
            tr.AddNewlyCreatedDBObject(app, true);
            ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
        }

        /// <summary>Doda entiteto na sloj s podatki "KLJUČ=vrednost".</summary>
        public T Dodaj<T>(T e, string sloj, params string[] podatki) where T : Entity
        {
            var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForWrite);
            if (!lt.Has(sloj))
            {
                var l = new LayerTableRecord { Name = sloj };
                lt.Add(l);
                tr.AddNewlyCreatedDBObject(l, true);
            }
            e.Layer = sloj;
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            if (podatki.Length > 0)
                e.XData = new ResultBuffer(new[] { new TypedValue((int)DxfCode.ExtendedDataRegAppName, "GALTALIO") }
                    .Concat(podatki.Select(p => new TypedValue((int)DxfCode.ExtendedDataAsciiString, p))).ToArray());
            return e;
        }

        public static Polyline Crta(bool zaprta, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            pl.Closed = zaprta;
            return pl;
        }

        public void Shrani() { tr.Commit(); tr.Dispose(); }

        /// <summary>
        /// Parcele A (0-10), B (10-20) v k.o. 1234 VAS in C (20-30) v 1000 MESTO, trasa od x -5 do
        /// 25 pri y 5: v A in B po 10 m, v C 5 m.
        /// </summary>
        public static Risba Parcele(out Polyline trasa)
        {
            var r = new Risba();
            r.Dodaj(Crta(true, 0, 0, 10, 0, 10, 10, 0, 10), Analiza.SlojParcel, "ST_PARCELE=12/1", "NAZIV=1234 VAS", "KO_ID=1234", "POVRSINA=100");
            r.Dodaj(Crta(true, 10, 0, 20, 0, 20, 10, 10, 10), Analiza.SlojParcel, "ST_PARCELE=13", "NAZIV=1234 VAS", "KO_ID=1234");
            r.Dodaj(Crta(true, 20, 0, 30, 0, 30, 10, 20, 10), Analiza.SlojParcel, "ST_PARCELE=7", "NAZIV=1000 MESTO", "KO_ID=1000");
            trasa = r.Dodaj(Crta(false, -5, 5, 25, 5), "TRASA");
            return r;
        }
    }

    /// <summary>Posli, ki tečejo skozi Analiza, Krizanja, Napisi, Sluznost, Profil in zapisovalnike.</summary>
    public class AnalizaTests
    {
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        static object Klic(Type t, string ime, params object[] arg) =>
            t.GetMethod(ime, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arg);

        static object Polje(object o, string ime) => o.GetType().GetField(ime).GetValue(o);

        static List<VrsticaTrase> Presecisca(double pas, out List<Parcela> parcele)
        {
            var r = Risba.Parcele(out Polyline trasa);
            r.Shrani();
            parcele = Analiza.Parcele();
            return Analiza.Presecisca(new[] { Analiza.Tocke(trasa) }, parcele, pas);
        }

        [Fact]
        public void Trasa_DolzinePasoviInPreglednicaSVsoto()
        {
            var v = Presecisca(4, out var parcele);
            Assert.Equal(3, parcele.Count);
            Assert.Equal(new[] { "12/1", "13", "7" }, v.Select(x => x.Parcela.Stevilka));
            Assert.Equal(new[] { 10.0, 10, 5 }, v.Select(x => Math.Round(x.Dolzina, 6)));
            Assert.Equal(new[] { 40.0, 40, 20 }, v.Select(x => Math.Round(x.Povrsina, 6)));
            Assert.Equal(new[] { 5.0, 15, 25 }, v.Select(x => Math.Round(x.Vstop, 6)));
            Assert.Equal(100, v[0].Parcela.PovrsinaVir);

            // Korak ukaza ZRTRASA: preglednica, kjer vrstica SKUPAJ dobi formule vsot.
            var podatki = v.Select(x => (IList<string>)new List<string> { x.Parcela.Stevilka, x.Parcela.Ko, Tabela.Stevilka(x.Dolzina) }).ToList();
            podatki.Add(new List<string> { "SKUPAJ", "", Tabela.Stevilka(25) });
            string pot = (string)Klic(typeof(UkaziAnalize), "Preglednica", "trasa", "Presecisca trase s parcelami",
                new List<string> { "Parcela", "K.o.", "Dolzina (m)" }, v.Count, podatki, new List<double> { 14, 26, 14 },
                Application.DocumentManager.MdiActiveDocument.Editor);
            try
            {
                var vrstice = PodatkiTests.Del(pot, "xl/worksheets/sheet1.xml").Descendants(S + "row").ToList();
                Assert.Equal(5, vrstice.Count);
                var c = vrstice[1].Elements(S + "c").ToList();
                Assert.Equal("inlineStr", (string)c[0].Attribute("t"));
                Assert.Equal("10", c[2].Element(S + "v").Value);
                var vsota = vrstice[4].Elements(S + "c").Last();
                Assert.Equal("SUM(C2:C4)", vsota.Element(S + "f").Value);
                Assert.Equal("25", vsota.Element(S + "v").Value);
            }
            finally { File.Delete(pot); }
        }

        [Fact]
        public void Odmiki_RazdaljeInSeganje()
        {
            Presecisca(0, out var parcele);
            var od = Analiza.Odmiki(Analiza.Tocke(Risba.Crta(true, 33, 0, 35, 0, 35, 2, 33, 2)), parcele, 30);
            Assert.Equal(new[] { "7", "13", "12/1" }, od.Select(x => x.Parcela.Stevilka));
            Assert.Equal(new[] { 3.0, 13, 23 }, od.Select(x => Math.Round(x.Odmik, 6)));
            Assert.False(od[0].Sega);
            // Objekt čez mejo C sega vanjo; parcele, v kateri leži ves, ni med odmiki.
            var cez = Analiza.Odmiki(Analiza.Tocke(Risba.Crta(true, 28, 4, 32, 4, 32, 6, 28, 6)), parcele, 1);
            Assert.True(Assert.Single(cez).Sega);
            Assert.Empty(Analiza.Odmiki(Analiza.Tocke(Risba.Crta(true, 2, 2, 4, 2, 4, 4, 2, 4)), parcele, 1));
            // Zaprt objekt okoli parcele 13, ki se njene meje ne dotika, sega vanjo z odmikom 0.
            var okoli = Analiza.Odmiki(Analiza.Tocke(Risba.Crta(true, 9.5, -1, 20.5, -1, 20.5, 11, 9.5, 11)), parcele, 1).Single(x => x.Parcela.Stevilka == "13");
            Assert.True(okoli.Sega && okoli.Odmik == 0);
        }

        [Fact]
        public void Krizanja_NajdiVodeZXdata()
        {
            var r = Risba.Parcele(out Polyline trasa);
            r.Dodaj(new Line(new Point3d(3, 0, 0), new Point3d(3, 10, 0)), "GJI-VODOVOD",
                "GJI_VRSTE_OBJEKTOV_NAZIV_SL=Vodovodna cev", "ZUNANJA_TLORISNA_DIMENZIJA=110", "ID_UPRAVLJAVCA=None");
            r.Dodaj(new Line(new Point3d(4, 0, 0), new Point3d(4, 10, 0)), "GJI-VODOVOD-TEKST");
            r.Dodaj(Risba.Crta(true, 6, 0, 8, 0, 8, 10, 6, 10), "GJI-ELEKTRO");
            r.Dodaj(new Line(new Point3d(17, 0, 0), new Point3d(19, 10, 0)), "VODE-POTOK", "IME_VODOTOKA=Potok");
            r.Shrani();
            using var tr = r.Db.TransactionManager.StartTransaction();
            var k = Krizanja.Najdi(tr, r.Db, (Curve)tr.GetObject(trasa.ObjectId, OpenMode.ForRead), trasa.ObjectId);
            Assert.Equal(new[] { 8.0, 23 }, k.Select(x => Math.Round(x.Stacionaza, 6)));
            Assert.Equal(("Vodovodna cev", "110", ""), (k[0].Objekt, k[0].Dimenzija, k[0].Upravljavec));
            Assert.Equal(90, k[0].Kot, 6);
            Assert.Equal("Potok", k[1].Objekt);
            Assert.Equal(Math.Atan2(10, 2) * 180 / Math.PI, k[1].Kot, 6);

            // Korak ukaza ZRKRIZANJA: zaporedna številka, stacionaža in kot gredo v preglednico kot števila.
            string pot = (string)Klic(typeof(UkaziKrizanj), "Preglednica", "krizanja", "Krizanja trase z GJI in vodotoki",
                new List<string> { "Zap. st.", "Stacionaza (m)", "Vrsta objekta", "Kot (stopinj)" },
                new List<IList<string>> { new List<string> { "1", Tabela.Stevilka(k[1].Stacionaza), k[1].Objekt, Tabela.Stevilka(k[1].Kot, 0) } },
                new List<double> { 9, 15, 26, 13 }, new HashSet<int> { 0, 1, 3 }, r.Dok.Editor);
            try
            {
                var c = PodatkiTests.Del(pot, "xl/worksheets/sheet1.xml").Descendants(S + "row").ElementAt(1).Elements(S + "c").ToList();
                Assert.Equal(new[] { "1", "23", "Potok", "79" }, c.Select(x => x.Value));
                Assert.Equal(new[] { null, null, "inlineStr", null }, c.Select(x => (string)x.Attribute("t")));
            }
            finally { File.Delete(pot); }
        }

        [Fact]
        public void Napisi_PremakneOznakoSTujeCrte()
        {
            var r = new Risba();
            BlockReference Oznaka(double x, string za)
            {
                var b = r.Dodaj(new BlockReference(new Point3d(x, 0, 0), ObjectId.Null), "OZN", "VIR=GALTALIO_KANAL", "VRSTA=OZNAKA", "KAJ=ODSEK", "ZA=" + za);
                b.AttributeCollection.AppendAttribute(new AttributeReference { TextString = "K1-1", Height = 1, Position = new Point3d(x, 0, 0) });
                return b;
            }
            var tuja = Oznaka(0, "C1");
            var svoja = Oznaka(20, "C2");
            // Odsek čez prvo oznako jo odrine; rob cevi, ki ji pripada, druge ne.
            r.Dodaj(new Line(new Point3d(-5, 0.5, 0), new Point3d(5, 0.5, 0)), "KAN", "VIR=GALTALIO_KANAL", "VRSTA=ODSEK");
            r.Dodaj(new Line(new Point3d(15, 0.5, 0), new Point3d(25, 0.5, 0)), "KAN", "VIR=GALTALIO_KANAL", "VRSTA=ROB_CEVI", "ZA=C2");
            r.Shrani();
            Assert.Equal(1, Napisi.RazporediVRisbi(r.Db, out int vseh));
            Assert.Equal(2, vseh);
            Assert.Equal(new Point3d(0, 1.6, 0), tuja.Position);
            Assert.Equal(new Point3d(20, 0, 0), svoja.Position);
        }

        [Fact]
        public void Sluznost_PreglednicaInSpis()
        {
            var v = Presecisca(0, out _);
            string mapa = Directory.CreateTempSubdirectory().FullName, xlsx = Path.Combine(mapa, "s.xlsx"), docx = Path.Combine(mapa, "s.docx");
            try
            {
                Assert.True((bool)Klic(typeof(UkaziSluznosti), "ZapisiPreglednico", Application.DocumentManager.MdiActiveDocument.Editor, xlsx, Sluznost.PoObcinah(v)));
                var vrstice = PodatkiTests.Del(xlsx, "xl/worksheets/sheet1.xml").Descendants(S + "row").ToList();
                Assert.Equal(6, vrstice.Count);
                // Po občinah: najprej k.o. 1000 (šifra kot število), nato 1234 po številki parcele.
                Assert.Equal(new[] { "1.", "1000", "MESTO", "7", "5", "" }, vrstice[2].Elements(S + "c").Select(c => c.Value));
                Assert.Equal("13", vrstice[4].Elements(S + "c").ElementAt(3).Value);
                Assert.Equal(new[] { null, null, "30", "30", "30", null }, vrstice.Select(x => (string)x.Attribute("ht")));
                var vsota = vrstice[5].Elements(S + "c").ToList();
                Assert.Equal(new[] { "D6", "E6" }, vsota.Select(c => (string)c.Attribute("r")));
                Assert.Equal(("SUM(E3:E5)", "25"), (vsota[1].Element(S + "f").Value, vsota[1].Element(S + "v").Value));

                // Spis: slika le za 12/1, posnetek za 13 manjka, 7 je brez.
                string png = Path.Combine(mapa, "01_12-1.png");
                File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 1, 0, 0, 0, 1, 0 });
                var poTrasi = Sluznost.PoTrasi(v);
                var slike = new Dictionary<string, string> { [Sluznost.Oznaka(poTrasi[0].Parcela)] = png, [Sluznost.Oznaka(poTrasi[1].Parcela)] = Path.Combine(mapa, "02_13.png") };
                // Občino, vpisano za k.o., si ukaz zapomni v risbi in jo ponudi ob naslednjem zagonu.
                Sluznost.Zapomni(Sluznost.Kljuc(poTrasi[0].Parcela), "ŠENTJUR");
                var obcine = new Dictionary<string, string> { ["1234"] = Sluznost.Zapomnjena("1234") };
                Assert.True((bool)Klic(typeof(UkaziSluznosti), "ZapisiDokument", Application.DocumentManager.MdiActiveDocument.Editor, docx, poTrasi, obcine, slike));
                var telo = PodatkiTests.Del(docx, "word/document.xml").Root.Element(W + "body").Elements().ToList();
                Assert.Equal("POPIS PARCEL ZA PRIDOBIVANJE SLUŽNOSTI – K.O. VAS, OBČINA ŠENTJUR", telo[0].Value);
                Assert.Equal("POPIS PARCEL ZA PRIDOBIVANJE SLUŽNOSTI – K.O. MESTO", telo[2].Value);
                Assert.Equal(4, telo[1].Elements(W + "tr").Count());
                Assert.Equal(14, telo.Count);
                Assert.Single(telo[6].Descendants(), e => e.Name.LocalName == "blip");
                Assert.False(telo[9].HasElements);
                Assert.Equal(new[] { "1234", "VAS", "13", "10,0", "" }, telo[8].Elements(W + "tr").Last().Elements(W + "tc").Select(c => c.Value));
            }
            finally { Directory.Delete(mapa, true); }
        }

        [Fact]
        public void Zemljevid_PretvorbaInPovezava()
        {
            var lega = new UkaziZemljevida.Lega { E = 500000, N = 100000, SirinaM = 800, VisinaM = 100 };
            Assert.True(D96Wgs.VSloveniji(lega.E, lega.N));
            D96Wgs.VWgs(lega.E, lega.N, out lega.Sirina, out lega.Dolzina);
            // Na srednjem meridianu je dolžina 15°, širina iz meridianskega loka GRS80.
            Assert.Equal("https://www.google.com/maps/@?api=1&map_action=map&center=46.0398026%2C15.0000000&zoom=16&basemap=satellite",
                UkaziZemljevida.Pregledovalniki[0].Povezava(lega));
        }

        [Fact]
        public void Profil_VzorciOdsekiInShranjenZapis()
        {
            var r = Risba.Parcele(out Polyline trasa);
            r.Shrani();
            var tocke = Profil.Vzorci(trasa, new[] { 12.0 }, 10, "T");
            Assert.Equal(new[] { 0.0, 10, 12, 22, 30 }, tocke.Select(t => Math.Round(t.Stacionaza, 6)));
            Assert.Equal(new[] { "T1", null, "T2", null, "T3" }, tocke.Select(t => t.Naziv));
            Assert.Equal(new Point3d(7, 5, 0), tocke[2].Lega);

            using (var tr = r.Db.TransactionManager.StartTransaction())
            {
                var odseki = Profil.Odseki(tr, trasa, Analiza.Parcele());
                Assert.Equal(new[] { "12/1 5-15", "13 15-25", "7 25-30" }, odseki.Select(o => o.Stevilka + " " + Math.Round(o.Od, 6) + "-" + Math.Round(o.Do, 6)));
            }

            var zapis = new ZapisProfila { Naziv = "P1", Razmik = 10, Odtis = Profil.Odtis(trasa), Tocke = tocke };
            Profili.Shrani(zapis);
            zapis.Opomba = "drugic";
            Profili.Shrani(zapis);
            Assert.Equal(new[] { "P1" }, Profili.Imena());
            var prebran = Profili.Preberi("P1");
            Assert.Equal("drugic", prebran.Opomba);
            Assert.Equal(tocke.Select(t => t.Naziv), prebran.Tocke.Select(t => t.Naziv));
            Assert.False(Profil.Spremenjena(prebran.Odtis, trasa));
        }

        [Fact]
        public void Omrezja_PreberiVhodKolizijInIzvoza()
        {
            var r = new Risba();
            r.Dodaj(Risba.Crta(false, 0, 0, 10, 0), "KAN", "VIR=GALTALIO_KANAL", "VRSTA=ODSEK", "DZ_IZR=315");
            r.Dodaj(new Line(Point3d.Origin, new Point3d(0, 5, 0)), "VOD", "VIR=GALTALIO_VODOVOD");
            r.Dodaj(new Line(Point3d.Origin, new Point3d(5, 5, 0)), "GJI-ELEKTRO");
            r.Dodaj(new Line(Point3d.Origin, new Point3d(5, 0, 0)), "OSTALO");
            r.Shrani();
            var vsi = ((IEnumerable)Klic(typeof(UkaziOmrezja), "Preberi", r.Db, true)).Cast<object>().ToList();
            Assert.Equal(new[] { "GALTALIO_KANAL|ODSEK|KAN", "||GJI-ELEKTRO" }, vsi.Select(e => Polje(e, "Vir") + "|" + Polje(e, "Vrsta") + "|" + Polje(e, "Plast")));
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(10, 0) }, (List<Point2d>)Polje(vsi[0], "T"));
            Assert.Single((IEnumerable)Klic(typeof(UkaziOmrezja), "Preberi", r.Db, false));
            Assert.Equal("0.315", Klic(typeof(UkaziOmrezja), "Mm", "315"));
        }
    }
}
