/*
 * Drives the profile commands through their helpers on drawings built by Risba.Parcele, Dodaj and
 * Shrani: placing chainages, sampling, drawing the long profile, marking the alignment, storing,
 * renaming and deleting profile records, height input and the DMR comparison. It also covers the
 * ZRPOSNETEK steps, layer import, tables with dimensions, layer companions and the service status
 * file. Klic reaches private static methods by reflection. Editor.Vhod supplies prompt answers one
 * per line, with an empty line as Enter and '*Cancel*' as Esc, and Editor.Izhod receives the
 * messages. Names in this namespace take precedence over using directives, so the unqualified
 * Risba is the drawing builder and SlojiRisbe names Galtalio.Risba.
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
using SlojiRisbe = Galtalio.Risba;

namespace GaltalioPalette.Tests
{
    /// <summary>ZRPROFIL, ZRPROFILI, ZRPOSNETEK, ZRORTOFOTO, tabele, sloji palete in stanje storitev.</summary>
    public class ProfilTests
    {
        /// <summary>
        /// Invokes a private static method by name; the arguments must match its parameters, and
        /// exceptions come back wrapped in TargetInvocationException.
        /// </summary>
        static object Klic(Type t, string ime, params object[] a) =>
            t.GetMethod(ime, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);

        /// <summary>
        /// Reads a layer record by name for the IsOff, IsFrozen and LineWeight checks.
        /// </summary>
        static LayerTableRecord Sloj(Database db, string ime)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[ime], OpenMode.ForRead);
        }

        /// <summary>
        /// Text strings on one layer, in the order Skupno.Entitete returns them.
        /// </summary>
        static List<string> Besedila(Database db, string sloj) =>
            Skupno.Entitete(db).OfType<DBText>().Where(t => t.Layer == sloj).Select(t => t.TextString).ToList();

        /// <summary>
        /// A 10 m sampling spacing and a vertical exaggeration of 10, which the expected
        /// coordinates below depend on.
        /// </summary>
        static NastavitveProfila Nast() => new NastavitveProfila { Naziv = "P1", Predpona = "T", Razmik = 10, Visina = 1, MeriloV = 10 };

        /// <summary>
        /// Koraki ZRPROFIL za oknom: klik stacionaze, vzorci, krizanja in parcele, visine (kot jih
        /// vrne --visine: 300 + s/10), izris, oznaka trase in zapis v risbo.
        /// </summary>
        static Polyline Profil1(out Risba r, out List<TockaProfila> tocke)
        {
            r = Risba.Parcele(out Polyline trasa);
            r.Dodaj(new Line(new Point3d(3, 0, 0), new Point3d(3, 10, 0)), "GJI-VODOVOD", "GJI_VRSTE_OBJEKTOV_NAZIV_SL=Vodovodna cev");
            r.Shrani();
            Editor.Vhod = new StringReader("7,5\n7,6\n\n");
            Editor.Izhod = TextWriter.Null;
            // The alignment runs from x = -5 to x = 25 along y = 5, so clicks at (7,5) and (7,6)
            // both fall on chainage 12; the empty line ends picking.
            var pokazi = (List<double>)Klic(typeof(UkaziProfila), "Pokazi", r.Dok.Editor, trasa);
            var n = Nast();
            // The named chainages are 0, 12 and 30; with spacing 10, samples fall at 10 and 22,
            // counting from the previous named chainage, which gives five points.
            tocke = Profil.Vzorci(trasa, pokazi, n.Razmik, n.Predpona, n.Visina);
            // Heights follow a formula instead of the external tool, so chainage 12 gets 301.2.
            foreach (var t in tocke) t.Visina = 300 + t.Stacionaza / 10;
            var tr = r.Db.TransactionManager.StartOpenCloseTransaction();
            // Crossings and parcel segments are gathered in one open-close transaction, which is
            // disposed before drawing.
            var (krizanja, odseki) = (Krizanja.Najdi(tr, r.Db, trasa, trasa.ObjectId), Profil.Odseki(tr, trasa, Analiza.Parcele()));
            tr.Dispose();
            // Izrisi returns 5 for these five points.
            Assert.Equal(5, ProfilRis.Izrisi(tocke, new Point3d(100, 0, 0), n, krizanja, odseki, new List<string>()));
            Assert.True(ProfilRis.OznaciTraso(trasa.ObjectId, n, null));
            // The record keeps the origin, the alignment handle as text, the alignment
            // fingerprint, the points and the terrain fingerprint of the drawing.
            Profili.Shrani(ZapisProfila.IzNastavitev(n, new Point3d(100, 0, 0), trasa.ObjectId.Handle.ToString(),
                Profil.Odtis(trasa), tocke, UkaziGeodeta.OdtisTerena(r.Db)));
            return trasa;
        }

        [Fact]
        public void Zrprofil_IzrisOznakaTraseInZapis()
        {
            var trasa = Profil1(out var r, out var tocke);
            Assert.Equal(new[] { "T1", null, "T2", null, "T3" }, tocke.Select(t => t.Naziv));
            // Everything drawn on the profile layers, apart from the alignment marking, carries
            // the PROFIL attribute with the profile name.
            var risba = Skupno.Entitete(r.Db).Where(e => e.Layer.StartsWith("ZR-PROFIL-") && !e.Layer.StartsWith("ZR-PROFIL-TRASA")).ToList();
            Assert.All(risba, e => Assert.Equal("P1", Krizanja.Podatki(e)["PROFIL"]));
            // Letev 298-304 s korakom 1, prevecanje 10: teren od (100,20) do (130,50).
            var teren = (Polyline)Assert.Single(risba, e => e.Layer == ProfilRis.SlojTerena && e is Polyline);
            // Each vertex is (100 + chainage, (height - 298) × 10): chainage 12 at height 301.2
            // gives (112, 32).
            Assert.Equal(new[] { "100,20", "110,30", "112,32", "122,42", "130,50" },
                Enumerable.Range(0, teren.NumberOfVertices).Select(i => teren.GetPoint2dAt(i)).Select(p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6)));
            var teksti = Besedila(r.Db, ProfilRis.SlojTeksta);
            Assert.Subset(new HashSet<string>(teksti), new HashSet<string> { "T1", "T2", "T3", "299", "304", "12.00", "301.20", "P1", "M 1:100/10", ProfilRis.NaslovParcele });
            // Parcel labels come in threes along the alignment: municipality, parcel number and
            // the length inside that parcel.
            Assert.Equal(new[] { "1234 VAS", "12/1", "10.00", "1234 VAS", "13", "10.00", "1000 MESTO", "7", "5.00" }, Besedila(r.Db, ProfilRis.SlojParcel));
            // The water line at x = 3 meets the alignment at chainage 8, drawn at 100 + 8 = 108.
            Assert.Equal(108, ((Line)Assert.Single(risba, e => e.Layer == "ZR-PROFIL-KRIZANJA" && e is Line)).StartPoint.X, 6);
            // Trasa: sloj, podatek TRASA in ime ob obeh koncih.
            Assert.Equal((ProfilRis.SlojTrase, "P1"), (trasa.Layer, Krizanja.Podatki(trasa)["TRASA"]));
            // The names sit 2.5 m beyond each end of the alignment.
            Assert.Equal(new[] { new Point3d(-7.5, 5, 0), new Point3d(27.5, 5, 0) },
                Skupno.Entitete(r.Db).OfType<DBText>().Where(t => t.Layer == ProfilRis.SlojTraseTekst).Select(t => t.AlignmentPoint));
            // Zapis: trasa po rocaju, vir terena CLSS.
            var z = Profili.Preberi("P1");
            Assert.True(Profili.VRisbi("P1"));
            // Rocaj resolves the stored handle back to the alignment's ObjectId.
            Assert.Equal(trasa.ObjectId, (ObjectId)Klic(typeof(UkaziProfila), "Rocaj", r.Db, z.Trasa));
            // The stored terrain fingerprint is empty, and point 3, at chainage 22, has height 300
            // + 22/10 = 302.2.
            Assert.Equal(("", 302.2), (z.OdtisTerena, z.Tocke[3].Visina));
        }

        [Fact]
        public void Zrprofili_PreimenujPrestevilciInIzbrisi()
        {
            var trasa = Profil1(out var r, out _);
            // Okno spremeni izbrani zapis: nov naziv in predpona (StariNaziv ostane P1).
            var z = Profili.Preberi("P1");
            (z.Naziv, z.Predpona) = ("P2", "S");
            var id = (ObjectId)Klic(typeof(UkaziProfila), "Rocaj", r.Db, z.Trasa);
            // Spremenjena compares the stored fingerprint with the current geometry, and nothing
            // has moved yet.
            Assert.False(Profil.Spremenjena(z.Odtis, trasa));
            // Only the named points take the new prefix, in order, while sample points stay
            // unnamed.
            UkaziProfila.Prestevilci(z.Tocke, z.Predpona);
            Assert.Equal(new[] { "S1", null, "S2", null, "S3" }, z.Tocke.Select(t => t.Naziv));
            // Pobrisi erases the drawn profile of a name and returns how many entities it removed.
            int stare = Profili.Pobrisi("P1");
            Assert.False(Profili.VRisbi("P1"));
            var izris = z.Nastavitve();
            // This redraw passes null for crossings, segments and warnings, so it draws fewer
            // entities than the first one.
            Assert.Equal(5, ProfilRis.Izrisi(z.Tocke, z.Izhodisce, izris, null, null, null));
            // Passing the old name P1 relabels the alignment, so both end texts read P2.
            ProfilRis.OznaciTraso(id, izris, "P1");
            Profili.Odstrani("P1");
            // The old record is removed before the renamed one is saved, leaving P2 as the only
            // name.
            Profili.Shrani(z);
            Assert.Equal(new[] { "P2" }, Profili.Imena());
            Assert.Equal(new[] { "P2", "P2" }, Besedila(r.Db, ProfilRis.SlojTraseTekst));
            Assert.Contains("S2", Besedila(r.Db, ProfilRis.SlojTeksta));
            Assert.True(stare > Profili.Pobrisi("P2"));   // brez krizanj in parcel
            // Izbris brez trase: imeni ob trasi izgineta, trasa ostane brez podatkov GALTALIO.
            Assert.True(ProfilRis.OdstraniTraso(id, "P2", false));
            Profili.Odstrani("P2");
            Assert.Empty(Besedila(r.Db, ProfilRis.SlojTraseTekst));
            Assert.False(trasa.IsErased || trasa.GetXDataForApplication("GALTALIO") != null || Profili.Imena().Count > 0);
            // JeIzris recognises profile drawing layers, and none of them remain.
            Assert.DoesNotContain(Skupno.Entitete(r.Db), e => Profili.JeIzris(e.Layer));
            // Premaknjena trasa se pozna v odtisu; izbrisana ali napacen rocaj ni trasa.
            trasa.SetPointAt(0, new Point2d(-6, 5));
            Assert.True(Profil.Spremenjena(z.Odtis, trasa));
            // With true the alignment itself is erased, after which the stored handle resolves to
            // ObjectId.Null, as an invalid handle string does.
            Assert.True(ProfilRis.OdstraniTraso(id, "P2", true));
            Assert.True(((ObjectId)Klic(typeof(UkaziProfila), "Rocaj", r.Db, z.Trasa)).IsNull);
            Assert.True(((ObjectId)Klic(typeof(UkaziProfila), "Rocaj", r.Db, "xyz")).IsNull);
        }

        [Fact]
        public void Stacionaze_KlikDodaOdstraniInPreklic()
        {
            var r = Risba.Parcele(out Polyline trasa);
            r.Shrani();
            Editor.Izhod = TextWriter.Null;
            // Klik na 12,4 m odstrani 12 (doseg 1 m), klik na 20 m doda; razvrsceno.
            Editor.Vhod = new StringReader("7.4,5\n15,5\n\n");
            // (7.4,5) lies at chainage 12.4, within 1 m of 12, so 12 is removed; (15,5) lies at 20
            // and is added.
            Assert.Equal(new[] { 0.0, 20, 30 }, UkaziProfila.UrediStacionaze(r.Dok.Editor, trasa, new[] { 0.0, 12, 30 }).Select(s => Math.Round(s, 6)));
            Editor.Vhod = new StringReader("-5,5\n\n");
            // A click at (-5,5), the alignment's start, makes UrediStacionaze return null, as Esc
            // does in the next call.
            Assert.Null(UkaziProfila.UrediStacionaze(r.Dok.Editor, trasa, new[] { 0.0, 30 }));
            Editor.Vhod = new StringReader("*Cancel*\n");
            Assert.Null(UkaziProfila.UrediStacionaze(r.Dok.Editor, trasa, new[] { 0.0, 30 }));
            // ZRPROFIL: Enter takoj = ogljisca trase, Esc = preklic.
            Editor.Vhod = new StringReader("\n*Cancel*\n");
            Assert.Empty((List<double>)Klic(typeof(UkaziProfila), "Pokazi", r.Dok.Editor, trasa));
            Assert.Null(Klic(typeof(UkaziProfila), "Pokazi", r.Dok.Editor, trasa));
            // The vertex chainages of this two-vertex alignment are 0 and its length, 30.
            Assert.Equal(new[] { 0.0, 30 }, Profil.Ogljisca(trasa));
        }

        [Fact]
        public void Visine_VhodOrodjaLomneTockeInDmr()
        {
            var r = new Risba();
            var tocke = new List<TockaProfila> { new() { Lega = new Point3d(1.23456, 2, 0), Naziv = "A" }, new() { Stacionaza = 10, Lega = new Point3d(11.2, 2, 0) } };
            // The exchange folder lies under the catalog root and is created so that a stale
            // result file can be placed in it first.
            string mapa = Profil.MapaIzmenjave(Katalog.Koren());
            Directory.CreateDirectory(mapa);
            File.WriteAllText(Path.Combine(mapa, "profil_visine.txt"), "1\n2\n");
            // Ob korenu ni zaganjalnika python/python.exe, zato se racun ne zacne: vhod "X Y" je zapisan, stari izid pobrisan.
            Assert.False(Profil.Visine(tocke, out string sporocilo));
            Assert.StartsWith("Ne najdem okolja", sporocilo);
            // Points are written as 'X Y', rounded to three decimals, so 1.23456 becomes 1.235.
            Assert.Equal(new[] { "1.235 2", "11.2 2" }, File.ReadAllLines(Path.Combine(mapa, "profil_tocke.txt")));
            Assert.False(File.Exists(Path.Combine(mapa, "profil_visine.txt")));
            // Vrstice "+ indeks delez visina" iz izida: lomna tocka med tockama; napacne se preskocijo.
            (tocke[0].Visina, tocke[1].Visina) = (300, 301);
            // '+ 0 0.25 299.5' inserts a break point a quarter of the way from point 0 to point 1:
            // chainage 2.5, height 299.5 and an interpolated X. Index 5 does not exist and 'x' is
            // not a number, so those lines are skipped.
            Profil.DodajLomne(tocke, new[] { "+ 0 0.25 299.5", "+ 5 0.5 1", "+ x 1 2" });
            Assert.Equal(new[] { (0.0, false), (2.5, true), (10.0, false) }, tocke.Select(t => (t.Stacionaza, t.Lomna)));
            Assert.Equal((299.5, 1.23456 + 0.25 * (11.2 - 1.23456)), (tocke[1].Visina, tocke[1].Lega.X));
            // DMR: pri viru CLSS se ne racuna; povzetek razlik le za merjene tocke z obema visinama.
            var izpis = new StringWriter();
            Editor.Izhod = izpis;
            tocke.ForEach(t => t.VisinaDmr = t.Visina - 0.2);
            // With the terrain source set to CLSS, PripraviDmr leaves every ImaDmr false and says
            // why in the output.
            Profil.PripraviDmr(r.Dok.Editor, r.Db, tocke, true, false);
            Assert.All(tocke, t => Assert.False(t.ImaDmr));
            Assert.Contains("vir terena je CLSS", izpis.ToString());
            (tocke[0].VisinaDmr, tocke[1].VisinaDmr, tocke[2].VisinaDmr) = (299.8, 0, 301.5);
            // The break point is left out, leaving 300 - 299.8 = 0.2 and 301 - 301.5 = -0.5: a
            // mean of -0.15, a mean absolute difference of 0.35 and a largest difference of -0.50
            // at chainage 10.
            Assert.Equal("Primerjalni DMR (geodet - DMR) na 2 tockah: povprecno -0.15 m, povprecno absolutno 0.35 m, najvec -0.50 m na stacionazi 10.00.",
                Profil.PovzetekDmr(tocke));
        }

        [Fact]
        public void ProfilRis_LetevRobniPrimeriInZapis()
        {
            // Obseg returns the bottom, top and step of the height scale; without limits, 301.3 to
            // 309.8 gives 298 to 312 in steps of 2.
            Assert.Equal((298.0, 312.0, 2.0), ProfilRis.Obseg(301.3, 309.8));
            // Podana spodnja kota nad terenom se razsiri navzdol z opozorilom; zgornja se zaokrozi na korak.
            var opo = new List<string>();
            // A requested bottom of 305 lies above the lowest terrain height, 301.3, so it is
            // lowered to 300 and a warning is added.
            Assert.Equal((300.0, 312.0, 2.0), ProfilRis.Obseg(301.3, 309.8, 305, null, opo));
            Assert.Contains("razsirjena navzdol", Assert.Single(opo));
            // Both limits are given and valid, so they are kept as 301 and 305.5, and the step
            // becomes 1 for this smaller span.
            Assert.Equal((301.0, 305.5, 1.0), ProfilRis.Obseg(302, 304, 301, 305.5, null));
            // Ena sama tocka z visino: nic se ne narise. Visina se ne interpolira cez luknjo.
            var r = new Risba();
            var tocke = new List<TockaProfila> { new() { Stacionaza = 0, Visina = 300 }, new() { Stacionaza = 5 }, new() { Stacionaza = 10, Visina = 302 } };
            // Of the two points taken, only one has a height, so nothing is drawn and the drawing
            // stays empty.
            Assert.Equal(0, ProfilRis.Izrisi(tocke.Take(2).ToList(), Point3d.Origin, Nast()));
            Assert.Empty(Skupno.Entitete(r.Db));
            // Chainage 7 lies between the point at 5, which has no height, and 10, so there is no
            // interpolation across the gap and the result is NaN; without the middle point,
            // chainage 5 gives the midpoint, 301.
            Assert.True(double.IsNaN(ProfilRis.VisinaNa(tocke, 7)));
            Assert.Equal(301, ProfilRis.VisinaNa(new[] { tocke[0], tocke[2] }, 5), 9);
            // Zapis profila: brez ziga ali naziva ni zapisa; prazna kota je null, "-" je brez visine, kratka vrstica odpade.
            Assert.Null(ZapisProfila.Preberi("naziv\tA") ?? ZapisProfila.Preberi("GALTALIO-PROFIL\t1\nopomba\tx"));
            // Tab-separated CRLF lines: an empty zod gives null, '-' as the height means no
            // height, and the three-field 't' line is dropped.
            var z = ZapisProfila.Preberi("GALTALIO-PROFIL\t1\r\nnaziv\tA\r\nzod\t\r\nzdo\t310.5\r\nt\t1\t2\t3\t-\r\nt\t1\t2\r\n");
            Assert.Null(z.ZOd ?? (object)z.OdtisTerena);
            Assert.Equal(310.5, z.ZDo);
            Assert.False(Assert.Single(z.Tocke).ImaVisino);
        }

        [Fact]
        public void Zrposnetek_OknoPoudarkiNastavitveInManjkajocaSlika()
        {
            var r = Risba.Parcele(out Polyline trasa);
            r.Shrani();
            var parcela = Analiza.Parcele().Single(p => p.Stevilka == "13");
            // Korak izbire trase ZRPOSNETEK: krivulja, izbrana s klikom.
            Editor.Vhod = new StringReader("-3,5\n\n");
            Editor.Izhod = TextWriter.Null;
            Assert.Equal(new[] { trasa.ObjectId }, (ObjectId[])Klic(typeof(UkaziSluznosti), "Izberi", r.Dok.Editor));
            var trase = new List<Point2d[]> { Analiza.Tocke(trasa) };
            // Del trase v parceli 13 je 10 m; okno z robom 10 m je manjse od 40 m, zato kvadrat 40 x 40.
            var okno = Posnetek.OknoPosega(parcela, trase, out Point2d sredina);
            // The 40 by 40 window is centred on (15,5).
            Assert.Equal((new Point2d(-5, -15), new Point2d(35, 25)), (okno.MinPoint, okno.MaxPoint));
            var pomozni = Posnetek.Poudari(r.Dok, parcela, trase, okno, sredina);
            // Poudari returns three helper entities, which Pobrisi removes later.
            Assert.Equal(3, pomozni.Count);
            Assert.Equal(new Point3d(15, 13, 0), Skupno.Entitete(r.Db).OfType<DBText>().Single(t => t.Layer == Posnetek.SlojPoudarka && t.TextString == "13").AlignmentPoint);
            string pot = Path.Combine(Path.GetTempPath(), "galtalio_posnetek_" + Guid.NewGuid() + ".png");
            // While the plotter is open, BACKGROUNDPLOT is 0 and the boundary layer has lineweight
            // 0.30 mm; after disposal BACKGROUNDPLOT is 2 and the lineweight has changed again.
            using (var i = Izrisovalnik.Pripravi(r.Dok, out string razlog))
            {
                Assert.Equal(("", "privzeta"), (razlog, i.Velikost));
                Assert.Equal((short)0, Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT"));
                // Izris je nadomestek brez naprave: datoteke ni, kar se javi.
                Assert.False(i.Zajemi(okno, pot, out string napaka));
                Assert.Equal("izrisovalnik PublishToWeb PNG.pc3 ni ustvaril datoteke", napaka);
                var ps = (PlotSettings)typeof(Izrisovalnik).GetField("_nastavitve", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(i);
                Assert.Equal((Posnetek.Naprava, PlotType.Window, StdScaleType.ScaleToFit, true), (ps.Naprava, ps.Vrsta, ps.Merilo, ps.Sredina));
                // The plot window is wider than the selection, centred on x = 15 with its left
                // edge at 15 - 80/3.
                Assert.Equal(15 - 80 / 3.0, ps.Okno.MinPoint.X, 9);
                Assert.Equal(LineWeight.LineWeight030, Sloj(r.Db, Posnetek.SlojMej).LineWeight);
            }
            Assert.NotEqual(LineWeight.LineWeight030, Sloj(r.Db, Posnetek.SlojMej).LineWeight);
            Assert.Equal((short)2, Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT"));
            Posnetek.Pobrisi(r.Dok, pomozni);
            Assert.DoesNotContain(Skupno.Entitete(r.Db), e => e.Layer == Posnetek.SlojPoudarka);
            // V postavitvi papirja posnetka ni.
            r.Db.TileMode = false;
            Assert.False(Posnetek.Zajemi(r.Dok, okno, pot, out string zakaj));
            Assert.StartsWith("posnetek se dela v modelu", zakaj);
        }

        [Fact]
        public void Zrortofoto_UvozSlojaDof()
        {
            var r = new Risba();
            DocumentCollection.Vrsta.Clear();
            // Zazeni with the key 'dof' queues a single uvozi-sloj expression.
            Klic(typeof(UkaziObmocja), "Zazeni", r.Dok, new List<string> { "dof" });
            Assert.Equal("(zr:uvozi-sloj \"dof\") ", DocumentCollection.Vrsta.Dequeue());
        }

        [Fact]
        public void Tabela_PreglednicaKoteOdmikovInMapa()
        {
            var r = Risba.Parcele(out _);
            r.Shrani();
            // A title row, a header row and two data rows; the short row gets an empty cell,
            // column 0 takes the given width 20, and column 1 gets a width that is not given here.
            Tabela.Vstavi("Odmiki", new[] { "Parcela", "Odmik" }, new List<IList<string>> { new[] { "12/1", "3,00" }, new[] { "13" } }, new Point3d(5, 5, 0), new[] { 20.0 }, 2);
            var t = (Table)Assert.Single(Skupno.Entitete(r.Db).OfType<Table>());
            Assert.Equal((Tabela.SlojTabel, new Point3d(5, 5, 0)), (t.Layer, t.Position));
            Assert.Equal(new[] { "Odmiki", "Parcela", "Odmik", "12/1", "3,00", "13", "" },
                new[] { (0, 0), (1, 0), (1, 1), (2, 0), (2, 1), (3, 0), (3, 1) }.Select(c => t.Cells[c.Item1, c.Item2].TextString));
            // The title text height is 2.8; the first column is left-aligned and the others are
            // centred.
            Assert.Equal((2.8, CellAlignment.MiddleLeft, CellAlignment.MiddleCenter), (t.Cells[0, 0].Visina.Value, t.Cells[2, 0].Poravnava.Value, t.Cells[2, 1].Poravnava.Value));
            Assert.Equal((20.0, 63.5), (t.Columns[0].Width, t.Columns[1].Width));
            var parcele = Analiza.Parcele();
            // An offset of zero draws no dimension, so only the first row produces an aligned
            // dimension.
            Tabela.IzrisiOdmike(new List<VrsticaOdmika>
            {
                new() { Parcela = parcele[0], Odmik = 3, Od = new Point3d(0, 0, 0), Do = new Point3d(0, -3, 0) },
                new() { Parcela = parcele[1], Odmik = 0 },
            }, 1.5);
            var kota = (AlignedDimension)Assert.Single(Skupno.Entitete(r.Db).OfType<AlignedDimension>());
            // The dimension line sits halfway along the 3 m offset, at (0, -1.5), and \X puts the
            // parcel number under the measured value.
            Assert.Equal((Tabela.SlojOdmikov, "<> m\\X12/1", new Point3d(0, -1.5, 0)), (kota.Layer, kota.Besedilo, kota.TockaKote));
            var slog = (DimStyleTableRecord)r.Db.TransactionManager.StartOpenCloseTransaction().GetObject(kota.Slog, OpenMode.ForRead);
            // The dimension style uses text height 1.5, a comma as the decimal separator and two
            // decimals.
            Assert.Equal((Tabela.ImeSloga, 1.5, ',', 2), (slog.Name, slog.Dimtxt, slog.Dimdsep, slog.Dimdec));
            // Izhod gre v mapo z imenom risbe; ime brez nedovoljenih znakov.
            string pot = Tabela.PotIzhoda("odmiki");
            Assert.Equal(Path.GetFileNameWithoutExtension(r.Dok.Name), Path.GetFileName(Path.GetDirectoryName(pot)));
            // The file name is the key, then the date and a four-digit time, with the .xlsx
            // extension.
            Assert.Matches(@"^odmiki_\d{4}-\d\d-\d\d_\d{4}\.xlsx$", Path.GetFileName(pot));
            Assert.True(Directory.Exists(Path.GetDirectoryName(pot)));
            // VarnoIme replaces '/' with '-', trims trailing dots and spaces, falls back to 'brez
            // imena' when nothing is left, and limits the length to 80.
            Assert.Equal(("a-b. c", "brez imena", 80), (Tabela.VarnoIme(" a/b. c. . "), Tabela.VarnoIme(" .. "), Tabela.VarnoIme(new string('x', 100)).Length));
        }

        [Fact]
        public void Risba_SlojiSpremljevalciInOdstranjevanje()
        {
            var r = new Risba();
            foreach (var s in new[] { "GJI-VODOVOD", "GJI-VODOVOD-TEKST", "GJI-VODOVOD-X" })
                r.Dodaj(new Line(Point3d.Origin, new Point3d(1, 0, 0)), s);
            r.Shrani();
            // From any layer of a family, Spremljevalci returns the base layer and its -TEKST
            // companion as stored in the drawing; GJI-VODOVOD-X is not included.
            Assert.Equal(new[] { "GJI-VODOVOD", "GJI-VODOVOD-TEKST" }, SlojiRisbe.Spremljevalci("gji-vodovod-tekst"));
            // Osnova strips '-SMER' regardless of case; '-X' is left on, and a name that is only
            // the suffix stays as it is.
            Assert.Equal(("ZID", "ZID-X", "-SMER"), (SlojiRisbe.Osnova("ZID-smer"), SlojiRisbe.Osnova("ZID-X"), SlojiRisbe.Osnova("-SMER")));
            SlojiRisbe.NastaviSloj("0", false, true);
            SlojiRisbe.NastaviSloj("GJI-VODOVOD-X", true, true);
            // Trenutni sloj se ugasne, ne zamrzne.
            var (nic, x) = (Sloj(r.Db, "0"), Sloj(r.Db, "GJI-VODOVOD-X"));
            // Layer '0' ends up off but not frozen, while GJI-VODOVOD-X ends up frozen and on.
            Assert.Equal((true, false, false, true), (nic.IsOff, nic.IsFrozen, x.IsOff, x.IsFrozen));
            DocumentCollection.Vrsta.Clear();
            // Duplicates that differ only in case are dropped, keeping the first; blank names and
            // names containing a quote are also left out.
            SlojiRisbe.OdstraniPodatke(new[] { "A", "a", " ", "B\"C", "D" });
            Assert.Equal("(zr:odstrani-sloje '(\"A\" \"D\")) ", DocumentCollection.Vrsta.Dequeue());
        }

        [Fact]
        public void Stanje_DatotekaStoritevInZastaranje()
        {
            // The status file is shared, so its previous content is saved and written back in
            // finally.
            string pot = StanjeStoritev.Pot(), prej = File.Exists(pot) ? File.ReadAllText(pot) : null;
            DateTime zdaj = DateTime.Now;
            // Three services, checked now, 30 minutes ago and 2 hours ago, with times to the
            // second and no zone.
            string Zapis(DateTime cas) =>
                "{\"GURS\":{\"stanje\":\"ne\",\"opis\":\"Streznik GURS ni dosegljiv.\",\"cas\":\"" + cas.ToString("yyyy-MM-dd'T'HH:mm:ss") + "\",\"vir\":\"preverjanje\"},"
                + "\"ARSO\":{\"stanje\":\"ok\",\"cas\":\"" + cas.AddMinutes(-30).ToString("yyyy-MM-dd'T'HH:mm:ss") + "\",\"vir\":\"uvoz\"},"
                + "\"DRSV\":{\"stanje\":\"ok\",\"cas\":\"" + cas.AddHours(-2).ToString("yyyy-MM-dd'T'HH:mm:ss") + "\"}}";
            try
            {
                // Kot jo zapise --stanje-storitev: sveza datoteka se prebere brez zivega preverjanja.
                Directory.CreateDirectory(Path.GetDirectoryName(pot));
                File.WriteAllText(pot, Zapis(zdaj));
                StanjeStoritev.ObOdprtju();
                var s = StanjeStoritev.Zadnje();
                // Stanje and Svez are read per service from the file, and the two-hour-old entry
                // is reported as 'staro'.
                Assert.Equal(new[] { "GURS ne True", "ARSO ok False", "DRSV staro True" }, s.Select(x => x.Ime + " " + x.Stanje + " " + x.Svez));
                // The hint for a failing service joins the fixed text, the stored description and
                // the check time as HH:mm.
                Assert.Equal("GURS ne odgovarja. Uvoz s tega strežnika ta čas ne bo uspel; GALTALIO ni kriv.\nStreznik GURS ni dosegljiv.\nPreverjeno ob "
                    + zdaj.ToString("HH:mm") + "; klik preveri znova.", StanjeStoritev.Namig(s[0]));
                Assert.StartsWith("ARSO dela.\nUgotovljeno pri delu ob ", StanjeStoritev.Namig(s[1]));
            }
            finally
            {
                if (prej != null) File.WriteAllText(pot, prej); else File.Delete(pot);
            }
            // Cas v drugi obliki ali pokvarjen JSON: stanje ni znano.
            Assert.Equal("neznano", StanjeStoritev.Razberi("{\"GURS\":{\"stanje\":\"ok\",\"cas\":\"2025-01-01 12:00\"}}", zdaj)["GURS"].Stanje);
            // Truncated JSON makes every entry unknown.
            Assert.All(StanjeStoritev.Razberi("{\"GURS\":", zdaj).Values, x => Assert.Equal("neznano", x.Stanje));
            // A group with no stored data gives the not-yet-known hint.
            Assert.StartsWith("Stanje GURS še ni znano", StanjeStoritev.Namig(new StanjeSkupine { Ime = "GURS" }));
        }
    }
}
