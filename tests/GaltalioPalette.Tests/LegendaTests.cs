/*
 * Tests duplicate removal, legend building, area import and the layer catalogue. KatalogIz writes
 * a mapa.txt under a temporary XDG_CONFIG_HOME and clears the catalogue's static caches, so
 * Katalog.Koren() resolves to either the bundled catalogue folder or a temporary sloji.json. Tests
 * build drawings through the Risba helper and then call public entry points. A few call private
 * members by reflection: the cached fields of Katalog and UkaziObmocja.Zazeni.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>ZRDVOJNIKI, ZRLEGENDA, ZROBMOCJE/ZRO in katalog slojev za paleto: koraki za licenco.</summary>
    public class LegendaTests
    {
        /// <summary>
        /// Katalog, kot ga najde Katalog.Koren(): mapa.txt v AppData/GALTALIO (na Linuxu XDG_CONFIG_HOME) kaže na
        /// nadomestek stubs/kaprostor ali na začasen kaprostor/sloji.json.
        /// </summary>
        internal sealed class KatalogIz : IDisposable
        {
            /// <summary>
            /// Keeps the caller's value so Dispose can restore it.
            /// </summary>
            readonly string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            /// <summary>
            /// Each instance gets its own uniquely named temporary folder, so instances do not
            /// share configuration.
            /// </summary>
            readonly string mapa = Path.Combine(Path.GetTempPath(), "zr-" + Guid.NewGuid().ToString("N"));

            public KatalogIz(string json = null, [CallerFilePath] string f = "")
            {
                // CallerFilePath gives this source file's path, so the default root is found two
                // folders up in stubs/kaprostor whatever the working directory.
                string koren = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f), "..", "..", "stubs", "kaprostor"));
                if (json != null)
                {
                    // With custom JSON, mapa.txt points at the temporary folder, which holds
                    // kaprostor/sloji.json.
                    koren = mapa;
                    Directory.CreateDirectory(Path.Combine(mapa, "kaprostor"));
                    File.WriteAllText(Path.Combine(mapa, "kaprostor", "sloji.json"), json);
                }
                Directory.CreateDirectory(Path.Combine(mapa, "GALTALIO"));
                File.WriteAllText(Path.Combine(mapa, "GALTALIO", "mapa.txt"), koren);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mapa);
                // Caches are cleared after the variable is set, so the next catalogue lookup reads
                // the new mapa.txt.
                Pozabi();
            }

            static void Pozabi()
            {
                // The private static fields _koren and _prikaz are nulled by reflection together
                // with Katalog.Pozabi, so a root cached by an earlier test is not reused.
                foreach (string p in new[] { "_koren", "_prikaz" })
                    typeof(Katalog).GetField(p, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Katalog.Pozabi();
            }

            public void Dispose()
            {
                // The variable is restored and the caches cleared again before the folder is
                // deleted, so later lookups do not keep pointing at the removed folder.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                Pozabi();
                Directory.Delete(mapa, true);
            }
        }

        static Line Crta(double x1, double y1, double x2, double y2) => new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));

        static void Sloj(Database db, string ime, Action<LayerTableRecord> nastavi)
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Opens the named layer for writing so the callback can switch it off, freeze it or
            // recolour it.
            nastavi((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[ime], OpenMode.ForWrite));
            tr.Commit();
        }

        [Fact]
        public void Dvojniki_IstoOdvecnoVecjiObsegZamenjaStaregaInNjegovNapis()
        {
            using var k = new KatalogIz();
            var r = new Risba();
            var l = r.Dodaj(Crta(0, 0, 5, 0), "KAT-PARCELE");
            var p = r.Dodaj(Risba.Crta(true, 0, 0, 10, 0, 10, 10, 0, 10), "KAT-STAVBE", "EID=1");
            var t = r.Dodaj(new DBText { TextString = "S1", Position = new Point3d(5, 5, 0) }, "KAT-STAVBE-ST", "EID=1");
            var x = r.Dodaj(Crta(0, 0, 5, 0), "NEKAJ");
            // Entities with handles above meja count as newly imported; earlier ones count as
            // existing.
            long meja = x.Handle.Value;
            // ponovni uvoz: ista črta, večja stavba z napisom drugje, dvojnik na sloju zunaj kataloga
            var l2 = r.Dodaj(Crta(0, 0, 5, 0), "KAT-PARCELE");
            var p2 = r.Dodaj(Risba.Crta(true, 0, 0, 12, 0, 12, 12, 0, 12), "KAT-STAVBE", "EID=1");
            var t2 = r.Dodaj(new DBText { TextString = "S1", Position = new Point3d(6, 6, 0) }, "KAT-STAVBE-ST", "EID=1");
            var x2 = r.Dodaj(Crta(0, 0, 5, 0), "NEKAJ");
            r.Shrani();

            // With limit 0 nothing is removed.
            Assert.Equal(0, UkaziDvojnikov.Odstrani(r.Db, 0));
            // Three are removed: the repeated parcel line l2, the smaller old building p replaced
            // by the larger p2, and its old label t; x2 stays because NEKAJ is outside the
            // catalogue.
            Assert.Equal(3, UkaziDvojnikov.Odstrani(r.Db, meja));
            Assert.Equal(new Entity[] { l, x, p2, t2, x2 }.Select(e => e.Handle.Value),
                Skupno.Entitete(r.Db).Select(e => e.Handle.Value).OrderBy(h => h));
        }

        [Fact]
        public void DvojnikiJedro_StaraVsebujeNovoZDopustom_DvoumnaSkupinaOstane()
        {
            // X2 and Y2 share one value, so each footprint's extent grows with x2.
            Odtis O(long r, bool nova, double x2, string tip = "LWPOLYLINE", string besedilo = "") => new Odtis
            {
                Rocaj = r, Nova = nova, ImeSloja = "KAT-STAVBE", Tip = tip, Podatki = "EID=1", Besedilo = besedilo,
                Oblika = r.ToString(), ImaObseg = true, X2 = x2, Y2 = x2,
            };
            // stara vsebuje novo (10.005 je v dopustu 0.01): gre nova in z njo njen napis
            Assert.Equal(new long[] { 2, 4 },
                DvojnikiJedro.ZaBrisanje(new[] { O(1, false, 10), O(2, true, 10.005), O(3, false, 1, "TEXT", "S1"), O(4, true, 1, "TEXT", "S1") }).OrderBy(h => h));
            // dve stari in ena nova z istimi podatki: ni odločitve
            Assert.Empty(DvojnikiJedro.ZaBrisanje(new[] { O(1, false, 10), O(5, false, 9), O(2, true, 12) }));
        }

        /// <summary>
        /// One-line overview: Zberi groups drawing layers into legend blocks, and Izrisi draws them
        /// on the legend layer.
        /// </summary>
        [Fact]
        public void Legenda_ZberiPoBlokihInIzrisi()
        {
            using var k = new KatalogIz();
            var r = new Risba();
            r.Dodaj(Crta(0, 0, 5, 0), "KAT-PARCELE");
            r.Dodaj(Crta(0, 0, 5, 0), "KAT-NOVO");
            r.Dodaj(Risba.Crta(true, 0, 0, 10, 0, 10, 10, 0, 10), "KAT-STAVBE");
            var h = new Hatch();
            h.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
            h.PatternScale = 2;
            r.Dodaj(h, "KAT-STAVBE-SRAF");
            r.Dodaj(Crta(0, 0, 5, 0), "GJI-VODOVOD");
            r.Dodaj(Crta(0, 0, 5, 0), "GJI-PLIN");
            r.Dodaj(new DBText { TextString = "V" }, "VODE-VODOTOKI-TEKST");
            r.Dodaj(Crta(0, 0, 5, 0), "DOF");
            r.Dodaj(Crta(0, 0, 5, 0), "NRP-ZAZIDAVA");
            r.Shrani();
            // A layer that is off is left out; a layer colour set here must carry over to the
            // legend line.
            Sloj(r.Db, "GJI-PLIN", s => s.IsOff = true);
            Sloj(r.Db, "GJI-VODOVOD", s => s.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 5));

            var bloki = Legenda.Zberi();
            // Three blocks come out, for cadastre, infrastructure and land use; KAT-NOVO, which is
            // not in the catalogue, gets "novo" from its name, while DOF and the water-text layer
            // are not listed.
            Assert.Equal(new[] { "LEGENDA: novo, Parcelna meja, Stavba", "LEGENDA INFRASTRUKTURE: Vodovod", "LEGENDA NAMENSKE RABE: zazidava" },
                bloki.Select(b => b.Naslov + ": " + string.Join(", ", b.Vrstice.Select(v => v.Naziv))));
            var stavba = bloki[0].Vrstice[2];
            // The closed polyline makes Stavba an area row, and its fill pattern comes from the
            // hatch on KAT-STAVBE-SRAF.
            Assert.True(stavba.Ploskev);
            Assert.Equal("ANSI31", stavba.Polnilo.Vzorec);

            // Five rows are drawn: novo, Parcelna meja, Stavba, Vodovod, zazidava.
            Assert.Equal(5, Legenda.Izrisi(bloki, new Point3d(100, 100, 0), 1));
            var leg = Skupno.Entitete(r.Db).Where(e => e.Layer == Legenda.Sloj).ToList();
            Assert.Equal(new[] { "LEGENDA", "novo", "Parcelna meja", "Stavba", "LEGENDA INFRASTRUKTURE", "Vodovod", "LEGENDA NAMENSKE RABE", "zazidava" },
                leg.OfType<DBText>().Select(t => t.TextString));
            // Hatch scale 2 and colour index 5 are copied from the source hatch and layer.
            Assert.Equal(2, leg.OfType<Hatch>().Single(x => x.PatternName == "ANSI31").PatternScale);
            Assert.Single(leg.OfType<Line>(), x => x.Color.ColorIndex == 5);
        }

        [Fact]
        public void Legenda_ImenaIzKataloga_PrazenIzkljuciPrviObstaneKartaSKljucem()
        {
            // Two keys map to KAT-A, so the first legend "Prva" wins; one KAT-B key has an empty
            // legend, which excludes that layer even though another key names it; GJI-C has no
            // legend and shows as "c".
            using var k = new KatalogIz(@"{""sloji"": {
                ""a"": {""dxf_sloj"": ""KAT-A"", ""legenda"": ""Prva""}, ""b"": {""dxf_sloj"": ""KAT-A"", ""legenda"": ""Druga""},
                ""c"": {""dxf_sloj"": ""KAT-B"", ""legenda"": ""Bje""}, ""d"": {""dxf_sloj"": ""KAT-B"", ""legenda"": """"},
                ""e"": {""dxf_sloj"": ""GJI-C""}},
              ""nrp_karte"": {""K1"": {""sloj"": ""NRP-K1"", ""naziv"": ""Stanovanja""}}}");
            var r = new Risba();
            r.Dodaj(Crta(0, 0, 5, 0), "KAT-A");
            r.Dodaj(Risba.Crta(true, 0, 0, 1, 0, 1, 1), "KAT-A");
            r.Dodaj(Crta(0, 0, 5, 0), "KAT-A-OBJ");
            r.Dodaj(Crta(0, 0, 5, 0), "KAT-B");
            r.Dodaj(Crta(0, 0, 5, 0), "GJI-C");
            r.Dodaj(Crta(0, 0, 5, 0), "NRP-K1");
            r.Shrani();

            var bloki = Legenda.Zberi();
            // The land-use row joins the map key and its naziv as "K1 - Stanovanja".
            Assert.Equal(new[] { "LEGENDA: Prva", "LEGENDA INFRASTRUKTURE: c", "LEGENDA NAMENSKE RABE: K1 - Stanovanja" },
                bloki.Select(b => b.Naslov + ": " + string.Join(", ", b.Vrstice.Select(v => v.Naziv))));
            // črta in nato zaprta polilinija: sloj ostane ploskev
            Assert.True(bloki[0].Vrstice[0].Ploskev);
        }

        [Fact]
        public void Obmocje_PrizganiSlojiVKljuceInUvoz()
        {
            using var k = new KatalogIz();
            var r = new Risba();
            foreach (string s in new[] { "KAT-PARCELE", "KAT-PARCELE-TEKST", "GJI-VODOVOD-TLAK", "VODE-VODOTOKI", "GJI-PLIN", "ZR-LEGENDA" })
                r.Dodaj(Crta(0, 0, 1, 0), s);
            r.Shrani();
            Sloj(r.Db, "VODE-VODOTOKI", s => s.IsOff = true);
            Sloj(r.Db, "GJI-PLIN", s => s.IsFrozen = true);

            // Only visible layers known to the catalogue come back: off VODE-VODOTOKI, frozen
            // GJI-PLIN, ZR-LEGENDA and KAT-PARCELE-TEKST are left out.
            var prizgani = UkaziObmocja.Prizgani();
            Assert.Equal(new[] { "KAT-PARCELE", "GJI-VODOVOD-TLAK" }, prizgani);
            var kljuci = Katalog.KljuciZaSloje(prizgani);
            Assert.Equal(new[] { "parcele", "vodovod" }, kljuci);
            // The command queue is static, so it is cleared before and after so that other tests
            // do not see this test's entry.
            DocumentCollection.Vrsta.Clear();
            typeof(UkaziObmocja).GetMethod("Zazeni", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { r.Dok, kljuci });
            // Zazeni queues one LISP call with the keys joined by commas.
            Assert.Equal("(zr:uvozi-sloj \"parcele,vodovod\") ", DocumentCollection.Vrsta.Single());
            DocumentCollection.Vrsta.Clear();
        }

        [Fact]
        public void Katalog_ZaPaletoSkupineKljuciManjkajociImena()
        {
            using var k = new KatalogIz();
            Assert.Equal(new[] { "Kataster: Parcele, Stavbe", "Infrastruktura: Vodovodno omrežje, Kanalizacijsko omrežje, Plinovodno omrežje, Elektroenergetsko omrežje",
                    "Vode: Vodotoki", "Podlage: Ortofoto" },
                Katalog.Skupine().Select(s => s.Naziv + ": " + string.Join(", ", s.Sloji.Select(v => v.Naziv))));
            Assert.Equal(new[] { "parcele", "stavbe" }, Katalog.Privzeto());
            Assert.Equal("Infrastruktura", Katalog.Razvrsti("gji-vodovod-tlak").Skupina);
            Assert.Equal("Drugo", Katalog.Razvrsti("XYZ").Skupina);
            // podsloj se razreši v ključ, podobno ime brez "-" ne
            Assert.Equal("stavbe", Katalog.KljucZaSloj("KAT-STAVBE-ST"));
            Assert.Null(Katalog.KljucZaSloj("KAT-STAVBEX"));
            var manjkajoci = Katalog.Manjkajoci(new[] { "KAT-PARCELE", "GJI-VODOVOD-TLAK" });
            // The catalogue keys with no layer in the given list come back in catalogue order; the
            // second of them, kanalizacija, has colour 30.
            Assert.Equal(new[] { "stavbe", "kanalizacija", "plin", "elektro", "vodotoki", "dof" }, manjkajoci.Select(n => n.Kljuc));
            Assert.Equal(30, manjkajoci[1].Barva);
            Assert.Equal(new[] { "Parcele", "Plinovod", "ploskev", "tekst" },
                new[] { Katalog.PrikaznoIme("KAT-PARCELE"), Katalog.PrikaznoIme("GJI-PLIN"), Katalog.Simbol("KAT-STAVBE"), Katalog.Simbol("GJI-PLIN-TEKST") });
        }
    }
}
