using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    public class JedroTests
    {
        // ZRD48/ZRD96 premakne entitete z matriko Koordinate.Matrika; brez regije je to prileganje državni.
        [Fact]
        public void ZRD96_PrilegajocaMatrikaPremakneCrtoKotDrzavna()
        {
            double y = 460000, x = 100000;
            var (m, ostanek) = Koordinate.Matrika(null, false, y, x, 50);
            var crta = new Line(new Point3d(y, x, 0), new Point3d(y + 100, x, 0));
            crta.TransformBy(m);
            var (e, n) = Koordinate.Drzavno(y, x, true);
            Assert.True(crta.StartPoint.DistanceTo(new Point3d(e, n, 0)) < 0.01);
            Assert.True(ostanek < 0.01);
            // D48 -> D96 je v Sloveniji premik okoli -375 m v E in +495 m v N.
            Assert.InRange(e - y, -390, -360);
            Assert.InRange(n - x, 480, 510);
            var (y2, x2) = Koordinate.Drzavno(e, n, false);
            Assert.True(Math.Abs(y2 - y) < 0.05 && Math.Abs(x2 - x) < 0.05);
        }

        [Fact]
        public void ZRD48_RegionalnaMatrikaInObrat()
        {
            Regija r = Koordinate.Regije[6];
            var tocka = new Point3d(462000, 101000, 0);
            Point3d v48 = tocka.TransformBy(Koordinate.Matrika(r, true));
            var (e, n) = Koordinate.PoRegiji(r, tocka.X, tocka.Y, true);
            Assert.True(v48.DistanceTo(new Point3d(e, n, 0)) < 1e-6);
            Assert.True(v48.TransformBy(Koordinate.Matrika(r, false)).DistanceTo(tocka) < 1e-6);
        }

        // ZRGEODET: osamele visoke točke, kote iz atributov, ključi mrež, nastavitve terena.
        [Fact]
        public void Geodet_OsameleTockeInKote()
        {
            var xyz = new List<double[]> { new[] { 0.0, 0, 10 }, new[] { 1.0, 0, 10 }, new[] { 0.0, 1, 10.2 },
                new[] { 1.0, 1, 9.9 }, new[] { 0.5, 0.5, 14 }, new[] { 0.6, 0.5, 8 } };
            bool[] sum = GeodetJedro.Sum(xyz, 1.0, 5);
            Assert.Equal(new[] { false, false, false, false, true, false }, sum);
            Assert.All(GeodetJedro.Sum(xyz.Take(3).ToList(), 0.01, 5), Assert.False);
            Assert.Equal(50.12, GeodetJedro.Kota("kota 50,12 m"));
            Assert.Equal(12, GeodetJedro.Kota("P12 50.3"));
            Assert.Null(GeodetJedro.Kota("brez"));
            Assert.Equal("M8", GeodetJedro.NovKljuc(new[] { "M1", "M7", "MX9", "M" }));
            var s = GeodetJedro.Statistika(new List<double[]> { new[] { 1.0, 1, 5 }, new[] { 1.0004, 1, 6 } }, 2);
            Assert.Equal(1, s.Dvojnikov);
            Assert.Equal(5, s.Min);
        }

        [Fact]
        public void Geodet_SamodejnaIzbiraKote()
        {
            var m = new MrezaTock { Blokov = 4 };
            m.Izbire[MrezaTock.ZVstavitve] = new StatistikaKot { Tock = 4 };
            m.Izbire["OPIS"] = new StatistikaKot { Tock = 4 };
            m.Izbire["VISINA"] = new StatistikaKot { Tock = 0 };
            Assert.Equal("OPIS", GeodetJedro.Samodejno(m, new Dictionary<string, int> { ["OPIS"] = 3 }));
            Assert.Equal("OPIS", GeodetJedro.Samodejno(m, new Dictionary<string, int>()));
            m.Izbire["VISINA"].Tock = 2;
            Assert.Equal("VISINA", GeodetJedro.Samodejno(m, new Dictionary<string, int>()));
        }

        [Fact]
        public void Geodet_NastavitveTerenaIzZapisa()
        {
            var zapis = new NastavitveTerena { Nacin = "NAJBLIZJA", K = 7, Profil = "PAS", Pas = 2.5, Sum = true }.Zapis()
                .Select(v => v.Split('=')).ToDictionary(v => v[0], v => v[1]);
            var t = NastavitveTerena.Iz(k => zapis.TryGetValue(k, out var v) ? v : null);
            Assert.Equal(" --teren-nacin NAJBLIZJA --teren-k 7 --teren-potenca 2 --teren-profil PAS --teren-pas 2.5", t.Argumenti());
            Assert.True(t.Sum);
            var slabe = NastavitveTerena.Iz(k => k == "K" ? "99" : k == "NACIN" ? "linearno" : k == "PAS" ? "-1" : null);
            Assert.Equal(50, slabe.K);
            Assert.Equal("LINEARNO", slabe.Nacin);
            Assert.Equal(1.0, slabe.Pas);
        }

        public class Telo { public string Ime { get; set; } public double Dn { get; set; } public List<string> Oznake { get; set; } }

        [Fact]
        public void Json_BranjeInZapis()
        {
            Jv v = Json.Razclen("{\"a\": [1, 2.5e1, \"x\\u0041\\n\"], \"b\": {\"c\": true, \"c\": null}}");
            var a = v.Dobi("a", out Jv polje) ? polje.Elementi().ToList() : null;
            Assert.Equal(25, a[1].Stevilo());
            Assert.Equal("xA\n", a[2].Niz());
            Assert.True(v.Dobi("b", out Jv b) && b.Dolzina() == 1 && b.Ima("c"));
            Assert.Equal("", v.NizPri("a"));
            var telo = Json.Beri<Telo>(Json.Zapisi(new Telo { Ime = "Jašek \"1\"", Dn = 0.1, Oznake = new List<string> { "K1", "K2" } }));
            Assert.Equal("Jašek \"1\"", telo.Ime);
            Assert.Equal(0.1, telo.Dn);
            Assert.Equal(new List<string> { "K1", "K2" }, telo.Oznake);
            Assert.Single(Json.BeriSeznam<Telo>("[{\"ime\":\"a\"}, 3, null]"));
        }

        [Fact]
        public void Json_Napake()
        {
            Assert.Throws<JsonNapaka>(() => Json.Razclen("{\"a\":1} x"));
            Assert.Throws<JsonNapaka>(() => Json.Razclen("[1,]"));
            Assert.Throws<JsonNapaka>(() => Json.Razclen(new string('[', 100) + new string(']', 100)));
            Assert.Throws<JsonNapaka>(() => Json.Razclen(null));
            Assert.Throws<JsonNapaka>(() => Json.Razclen("\"odprt"));
        }

        // Vrstice napredka Pythonovih orodij (Zagon.Tece).
        [Fact]
        public void Zagon_VrsticaNapredka()
        {
            Assert.True(Zagon.Razberi("NAPREDEK 2/6 Izlocam pregrade", out int k, out int od, out string opis));
            Assert.Equal((2, 6, "Izlocam pregrade"), (k, od, opis));
            Assert.True(Zagon.Razberi("NAPREDEK 3/4", out k, out od, out opis) && opis == "");
            Assert.False(Zagon.Razberi("NAPREDEK/2", out _, out _, out _));
            Assert.False(Zagon.Razberi("NAPREDEK /6 x", out _, out _, out _));
            Assert.False(Zagon.Razberi("NAPREDEK a/6", out k, out od, out opis));
            Assert.False(Zagon.Razberi(null, out _, out _, out _));
        }
    }
}
