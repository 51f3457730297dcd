/*
 * Tests drive the private steps behind the ZRVODOVOD commands by reflection, on a new drawing from
 * Skupno.NovaRisba, so the public commands' licence and permission checks are not involved. Linija
 * builds pipes by drawing a polyline and converting it through IzPolilinije. Prompts are answered
 * by text queued on Editor.Vhod before each step reads it. Results are checked either through
 * Preberi's element list, with fields read by reflection, or through the vodovod_vhod.json input
 * that Izracunaj writes before its progress window would open. The xUnit collection "Risba" keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System;
using System.Collections;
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
    /// <summary>Vodovod: koraki ukazov ZRVODOVOD* za okni in licenco, na risbi v nadomestku.</summary>
    [Collection("Risba")]
    public class VodovodTests
    {
        // ---- risba in klici zasebnih korakov ----

        static object K(string ime, params object[] a) =>
            typeof(UkaziVodovoda).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == ime && m.GetParameters().Length == a.Length).Invoke(null, a);

        static Document Doc => Application.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Each test calls this first, so it works on its own drawing instead of on elements left
        /// by another test.
        /// </summary>
        static Database Risba() => Skupno.NovaRisba();

        /// <summary>
        /// Lines are consumed in order by the prompts of the next step, and an empty line takes the
        /// prompt's default. In ShemeInProfil, "100,200\n\n3\n" keeps scale 50 but sets 3 columns.
        /// </summary>
        static void Vnos(string vrstice) => Editor.Vhod = new StringReader(vrstice);

        /// <summary>Vod skozi tocke xy, kot ga naredi ZRVODOVOD iz izbrane polilinije (vsaka stranica en vod).</summary>
        static List<string> Linija(Database db, string vod, params double[] xy)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = new Polyline();
                // Vertex i gets xy[2i] and xy[2i+1], so 0,0,10,0,10,10 gives three vertices and
                // two sides. An odd trailing value is dropped by the integer division.
                for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
                ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
            ((NovVodovod)typeof(UkaziVodovoda).GetField("_novVod", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Vod = vod;
            // This answers IzPolilinije's point prompt with the midpoint of the first side. For
            // 0,0,10,0 that is 5,0.
            Vnos((xy[0] + xy[2]) / 2 + "," + (xy[1] + xy[3]) / 2 + "\n");
            // The arguments are material PE, DN 110, class SDR11 and true. The returned list has
            // one entry per side, as the count of 2 in the first test shows.
            return (List<string>)K("IzPolilinije", Doc, "PE", 110, "SDR11", true);
        }

        /// <summary>
        /// Preberi's element type is handled only as IList here, so Polje reads its fields by
        /// reflection.
        /// </summary>
        static List<object> Elementi(Database db) => ((IList)K("Preberi", db)).Cast<object>().ToList();
        static object Polje(object e, string ime) => e.GetType().GetField(ime).GetValue(e);
        static Dictionary<string, string> P(object e) => (Dictionary<string, string>)Polje(e, "P");
        /// <summary>
        /// A missing key reads as an empty string, so asserts can compare cleared values such as Z
        /// or P_IZR with "".
        /// </summary>
        static string V(object e, string k) => P(e).TryGetValue(k, out var v) ? v : "";
        static List<object> Vrste(Database db, string vrsta) => Elementi(db).Where(e => (string)Polje(e, "Vrsta") == vrsta).ToList();
        /// <summary>
        /// Single fails the test if no node, or more than one node, carries the name.
        /// </summary>
        static object Vozlisce(Database db, string ime) => Vrste(db, "VOZLISCE").Single(e => V(e, "IME") == ime);
        /// <summary>
        /// Each point prints as x,y, with points separated by spaces. A pipe from 0,0 to 10,0 gives
        /// "0,0 10,0".
        /// </summary>
        static string Tocke(object vod) => string.Join(" ", ((List<Tc>)Polje(vod, "Tocke")).Select(t => t.X + "," + t.Y));
        static string Lega(object v) => Polje(v, "X") + "," + Polje(v, "Y");

        // Racun tece v oknu napredka (WPF), ki ga tu ni: do tja je vhod ze zapisan.
        static void Racun(Action racun) { try { racun(); } catch (TargetInvocationException) { } }
        /// <summary>
        /// The file is parsed again on each call, so every check after Racun sees the latest input
        /// written by Izracunaj.
        /// </summary>
        static Jv Preberi() => Json.Razclen(File.ReadAllText(Path.Combine(Profil.MapaIzmenjave(Katalog.Koren()), "vodovod_vhod.json")));

        static IList Seznam(params object[] el)
        {
            // This builds a List<T> of the first element's runtime type, because the private
            // methods take a typed element list rather than List<object>. At least one element is
            // needed.
            var s = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(el[0].GetType()));
            foreach (var e in el) s.Add(e);
            return s;
        }

        /// <summary>
        /// First throws when the array under kljuc is empty.
        /// </summary>
        static Jv Prvi(Jv o, string kljuc) { o.Dobi(kljuc, out var p); return p.Elementi().First(); }

        // ---- koraki ukazov ----

        [Fact]
        public void NovVod_IzPolilinije_VozliscaInVodi()
        {
            var db = Risba();
            // Two sides make two pipes and three nodes, with the middle node shared.
            Assert.Equal(2, Linija(db, "V1", 0, 0, 10, 0, 10, 10).Count);

            Assert.Equal(new[] { "V1", "V2", "V3" }, Vrste(db, "VOZLISCE").Select(v => V(v, "IME")).OrderBy(x => x));
            var vodi = Vrste(db, "VOD");
            Assert.Equal(new[] { "0,0 10,0", "10,0 10,10" }, vodi.Select(Tocke));
            Assert.All(vodi, o => Assert.Equal("VOD=V1 DN=110 MATERIAL=PE RAZRED=SDR11", $"VOD={V(o, "VOD")} DN={V(o, "DN")} MATERIAL={V(o, "MATERIAL")} RAZRED={V(o, "RAZRED")}"));
            using var tr = db.TransactionManager.StartTransaction();
            // Model space holds 3 node blocks and 2 pipe polylines.
            var ents = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            // izvorna polilinija je pobrisana; vozlisca so bloki na svojem sloju
            Assert.Equal(5, ents.Count);
            // Blocks and polylines are checked separately for their layer, and blocks also for
            // their block name.
            Assert.All(ents.OfType<BlockReference>(), b => Assert.Equal("ZR-VOD-VOZLISCA|ZR_VOD_VOZLISCE", b.Layer + "|" + b.Name));
            Assert.All(ents.OfType<Polyline>(), p => Assert.Equal("ZR-VOD-VODI", p.Layer));
        }

        [Fact]
        public void Podatki_PostavkeOknaInZapisZBlokomVrste()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0, 20, 0);
            // Postavke takes the Preberi list directly, without a database.
            var postavke = ((IEnumerable<PostavkaVodovoda>)K("Postavke", K("Preberi", db))).ToList();
            var vod = postavke.First(p => p.Vrsta == "VOD");
            // The first pipe runs from V1 to V2, and its length 10 is the distance from 0,0 to
            // 10,0.
            Assert.Equal("V1 V2 10", vod.OdIme + " " + vod.DoIme + " " + vod.Dolzina);
            // V2 lies between both sides, so it counts two pipes.
            Assert.Equal(2, postavke.Single(p => p.Vrednost("IME") == "V2").Vodov);

            // kot UrediZanka po oknu: spremenjeni podatki v risbo, bloki po vrsti vozlisca
            var v1 = Vozlisce(db, "V1");
            var v3 = Vozlisce(db, "V3");
            P(v1)["TIP"] = "HIDRANT";
            P(v3)["TIP"] = "ZRACNIK";
            K("Zapisi", db, Seznam(v1, v3));
            // Zapisi writes the changed TIP values. UrediBloke then sets each node's block from
            // its TIP, read from a fresh Preberi.
            K("UrediBloke", db, K("Preberi", db));
            Assert.Equal("HIDRANT", V(Vozlisce(db, "V1"), "TIP"));
            using var tr = db.TransactionManager.StartTransaction();
            // The Id read before the update still opens a block reference that now uses the new
            // block, so the reference is changed in place.
            Assert.Equal("ZR_VOD_HIDRANT", ((BlockReference)tr.GetObject((ObjectId)Polje(v1, "Id"), OpenMode.ForRead)).Name);
            Assert.Equal("ZR_VOD_ZRACNIK", ((BlockReference)tr.GetObject((ObjectId)Polje(v3, "Id"), OpenMode.ForRead)).Name);
        }

        [Fact]
        public void Povezi_VozlisceNaVod_VodSeRazdeli()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 20, 0);
            // The second line ends at 10,1, one unit short of the first pipe. Its end node is V4.
            Linija(db, "V2", 10, 5, 10, 1);
            // The answer 10,0.2 lies off the pipe, and the asserts show that the node lands at
            // 10,0 on it.
            Vnos("10,0.2\n");
            Assert.Equal("Vozlisce V4 povezano.", K("PoveziVozlisce", Doc, Vozlisce(db, "V4")));

            // The first pipe is split at 10,0, and the branch now ends there.
            Assert.Equal(new[] { "0,0 10,0", "10,0 20,0", "10,5 10,0" }, Vrste(db, "VOD").Select(Tocke).OrderBy(x => x));
            // The split point becomes a new node V5, and V4 is removed.
            Assert.Equal("10,0", Lega(Vozlisce(db, "V5")));
            Assert.DoesNotContain(Vrste(db, "VOZLISCE"), v => V(v, "IME") == "V4");
        }

        [Fact]
        public void Loci_KonecVodaDobiNovoVozlisce()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0, 10, 10);
            // The pick 10,1 lies on the side from V2 to V3, so that side is detached at V2.
            Vnos("10,1\n");
            Assert.StartsWith("Vod odklopljen od vozlisca V2", (string)K("LociVod", Doc));
            // The detached end now lies 0.5 from V2, at 10,0.5.
            Assert.Equal("10,0.5 10,10", Tocke(Vrste(db, "VOD").Single(o => Tocke(o).EndsWith("10,10"))));
            // A new node V4 is placed on the detached end.
            Assert.Equal("10,0.5", Lega(Vozlisce(db, "V4")));
        }

        [Fact]
        public void OdstraniVozlisce_MedDvemaVodoma_VodaSeZdruzita()
        {
            var db = Risba();
            // The pipes 0,0-10,0 and 10,0-20,5 share V2 and have the same pipe data with no pump,
            // so they can merge.
            Linija(db, "V1", 0, 0, 10, 0, 20, 5);
            Assert.EndsWith("je zdaj lom voda; klikni Izracunaj.", (string)K("OdstraniVozlisce", Doc, Vozlisce(db, "V2")));
            // The merged pipe keeps all three points, and V2's point appears once as a bend.
            Assert.Equal("0,0 10,0 20,5", Tocke(Vrste(db, "VOD").Single()));
            Assert.Equal(2, Vrste(db, "VOZLISCE").Count);
        }

        [Fact]
        public void ObrniVod_SmerInImenaVozlisc()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0, 20, 0);
            // ObrniVod works on the pipe name V1, which here has two segments.
            Assert.StartsWith("Os voda V1 je obrnjena: 2 odsekov", (string)K("ObrniVod", db, "V1"));
            // Each segment's point order is reversed.
            Assert.Equal(new[] { "10,0 0,0", "20,0 10,0" }, Vrste(db, "VOD").Select(Tocke).OrderBy(x => x));
            // Node names follow the new direction, so V1 is now at the far end 20,0 and V3 is at
            // the start.
            Assert.Equal("20,0", Lega(Vozlisce(db, "V1")));
            Assert.Equal("0,0", Lega(Vozlisce(db, "V3")));
        }

        [Fact]
        public void Racun_VhodniJsonIzRisbe()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0);
            var v1 = Vozlisce(db, "V1");
            // P_BAR is stored as text and comes out as the number 4.5 in the JSON.
            P(v1)["TIP"] = "PRIKLJUCEK"; P(v1)["P_BAR"] = "4.5";
            K("Zapisi", db, Seznam(v1));

            Racun(() => K("Izracunaj", Doc, null, null));
            var vhod = Preberi();
            var voz = Prvi(vhod, "vozlisca");
            Assert.Equal("PRIKLJUCEK 4.5 V1", voz.NizPri("vrsta") + " " + (voz.Dobi("p_bar", out var p) ? p.Stevilo() : null) + " " + voz.NizPri("ime"));
            var vod = Prvi(vhod, "vodi");
            // In the input, a pipe is identified by its handle Rocaj.
            Assert.Equal("PE SDR11 " + (string)Polje(Vrste(db, "VOD")[0], "Rocaj"), vod.NizPri("material") + " " + vod.NizPri("razred") + " " + vod.NizPri("id"));
            vhod.Dobi("oznake", out var oz);
            // No scale is passed to Izracunaj, so the label scale 500 comes from the remembered
            // _merilo.
            Assert.Equal(500, oz.Dobi("merilo", out var m) ? m.Stevilo() : null);
            // With no scheme argument, the input has no sheme section.
            Assert.False(vhod.Ima("sheme"));
        }

        [Fact]
        public void ShemeInProfil_VhodRacuna()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0, 20, 0);
            // The answers are origin 100,200, Enter to keep the default scale 50 (no schemes exist
            // yet), and 3 schemes per row.
            Vnos("100,200\n\n3\n");
            Racun(() => K("NarisiSheme", Doc));
            Preberi().Dobi("sheme", out var sh);
            sh.Dobi("izhodisce", out var izh);
            Assert.Equal("100 200 50 3", string.Join(" ", izh.Elementi().Select(e => e.Stevilo())) + " " + Stev(sh, "merilo") + " " + Stev(sh, "stolpcev"));

            // The answers are profile origin 0,-50, Enter to keep horizontal scale 1000, and
            // vertical scale 200.
            Vnos("0,-50\n\n200\n");
            // Both nodes are passed in, so ProfilMed asks only for the origin and the two scales.
            Racun(() => K("ProfilMed", Doc, Seznam(Vozlisce(db, "V1"), Vozlisce(db, "V3"))));
            var pr = Prvi(Preberi(), "profili");
            // With no profile in the drawing, the first label is VP1.
            Assert.Equal("VP1 1000 200", pr.NizPri("id") + " " + Stev(pr, "merilo_h") + " " + Stev(pr, "merilo_v"));
            // Do holds the end node's handle, not its name.
            Assert.Equal((string)Polje(Vozlisce(db, "V3"), "Rocaj"), pr.NizPri("do"));

            // VP1 je izbrisan, VP2 ostane: nov profil je VP3, ne se en VP2.
            OznacevalnaTocka(db, new Dictionary<string, string> { ["VRSTA"] = "PROFIL", ["PROFIL"] = "VP2" });
            // This uses the same origin and keeps both default scales, 1000 and 100.
            Vnos("0,-50\n\n\n");
            Racun(() => K("ProfilMed", Doc, Seznam(Vozlisce(db, "V1"), Vozlisce(db, "V3"))));
            Preberi().Dobi("profili", out var profili);
            // The input lists VP2 from the marker point, then the new VP3.
            Assert.Equal("VP2 VP3", string.Join(" ", profili.Elementi().Select(p => p.NizPri("id"))));
        }

        /// <summary>
        /// A missing key gives an empty string, so the joined assert string shows a gap instead of
        /// throwing.
        /// </summary>
        static string Stev(Jv o, string k) => o.Dobi(k, out var v) ? v.Stevilo().ToString() : "";

        /// <summary>Oznacevalna tocka profila, kot jo vstavi DXF orodja.</summary>
        static void OznacevalnaTocka(Database db, Dictionary<string, string> p)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The point sits at 0,-50, where the profile origin answers are also placed.
                var mt = new DBPoint(new Point3d(0, -50, 0));
                ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(mt);
                tr.AddNewlyCreatedDBObject(mt, true);
                // ProfiliVRisbi finds the profile through this XData, which the private helper
                // builds from the key/value pairs.
                mt.XData = (ResultBuffer)K("XData", p);
                tr.Commit();
            }
        }

        [Fact]
        public void ProfiliUredi_ZapisInTemenaNaGlobino()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0, 20, 0);
            var (v1, v2, v3) = (Vozlisce(db, "V1"), Vozlisce(db, "V2"), Vozlisce(db, "V3"));
            // V1 has terrain KT, V2 only the calculated KT_IZR, and V3 none. P_IZR is an old
            // result that should be dropped.
            P(v1)["KT"] = "300"; P(v2)["KT_IZR"] = "299.5"; P(v2)["P_IZR"] = "4.2";
            K("Zapisi", db, Seznam(v1, v2));
            // The marker gives MH 500 and no MV.
            OznacevalnaTocka(db, new Dictionary<string, string>
                { ["VRSTA"] = "PROFIL", ["PROFIL"] = "VP1", ["OD"] = (string)Polje(v1, "Rocaj"), ["DO"] = (string)Polje(v3, "Rocaj"), ["MH"] = "500" });

            var pr = Assert.Single((List<ProfilKanala>)K("ProfiliVRisbi", db));
            // Mv falls back to 100 when the point carries none, and Vrstice stays null.
            Assert.Equal(("VP1", 500.0, 100.0, (List<string>)null), (pr.Oznaka, pr.Mh, pr.Mv, pr.Vrstice));
            pr.Mv = 200; pr.Vrstice = new List<string>();
            K("ZapisiProfil", db, pr);
            pr = ((List<ProfilKanala>)K("ProfiliVRisbi", db)).Single();
            // An empty row list is written and read back as empty, not null.
            Assert.Equal((200.0, 0), (pr.Mv, pr.Vrstice.Count));

            // Vozlisce brez kote terena: nic se ne zapise.
            Assert.Equal("!Vozlisca brez kote terena (V3): najprej Izracunaj, da se teren prebere iz CLSS.", K("TemenaNaGlobino", db, pr, 1.2));
            // V1 had terrain, yet its Z is still empty, so the failing call wrote no node at all.
            Assert.Equal("", V(Vozlisce(db, "V1"), "Z"));
            P(v3)["KT"] = "299";
            K("Zapisi", db, Seznam(v3));
            // Teme cevi PE d110 na 1,2 m pod terenom: Z = KT - 1,2 - 0,055; stari rezultati odpadejo.
            Assert.Equal("Temena na globino 1,20 m: 3 vozlisc na trasi profila.", K("TemenaNaGlobino", db, pr, 1.2));
            // Each Z is KT - 1.2 - 0.055. That gives 300 → 298.745, 299.5 from KT_IZR → 298.245,
            // and 299 → 297.745.
            Assert.Equal(new[] { "298.745", "298.245", "297.745" }, new[] { "V1", "V2", "V3" }.Select(i => V(Vozlisce(db, i), "Z")));
            // V2's P_IZR is gone because results were cleared on every changed node.
            Assert.Equal("", V(Vozlisce(db, "V2"), "P_IZR"));
        }

        /// <summary>
        /// GetMethod looks the method up by name alone, so the name must not be overloaded.
        /// </summary>
        static object Pr(string ime, params object[] a) =>
            typeof(UkaziPrikljuckov).GetMethod(ime, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);

        [Fact]
        public void Prikljucek_NaVodInVhodRacuna()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 20, 0);
            // The last slot receives Pripni's out value.
            var args = new object[] { db, UkaziPrikljuckov.VirVodovod, new Point2d(8, 0.6), null };
            var na = (Point2d?)Pr("Pripni", args);
            // The point 8,0.6 snaps to 8,0 on the pipe and reports "vod".
            Assert.Equal((new Point2d(8, 0), "vod"), (na.Value, (string)args[3]));
            Pr("Narisi", db, UkaziPrikljuckov.VirVodovod, new Point2d(8, 9), na.Value, new Dictionary<string, string>
                { ["VRSTA"] = "PRIKLJUCEK", ["IME"] = (string)Pr("NovoIme", db, UkaziPrikljuckov.VirVodovod), ["MATERIAL"] = "PE", ["DN"] = "32", ["PE"] = "4" });

            Racun(() => K("Izracunaj", Doc, null, null));
            var pr = Prvi(Preberi(), "prikljucki");
            // The connection's points come out in drawing order, from 8,9 to 8,0.
            Assert.Equal("VP1 4 32 8,9 8,0", pr.NizPri("ime") + " " + Stev(pr, "pe") + " " + Stev(pr, "dn") + " "
                + (pr.Dobi("tocke", out var t) ? string.Join(" ", t.Elementi().Select(x => string.Join(",", x.Elementi().Select(e => e.Stevilo())))) : ""));
        }

        // ---- pravila ----

        [Fact]
        public void OdstraniVozlisce_VodaVZanki_VozlisceOstane()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0);
            // The second pipe runs from V2 at 10,0 through 5,5 back to V1 at 0,0, closing a
            // triangle with the first.
            Linija(db, "V2", 10, 0, 5, 5, 0, 0);
            // Removing V3 at 5,5 merges its two sides into one pipe.
            K("OdstraniVozlisce", Doc, Vozlisce(db, "V3"));
            // zdaj med V1 in V2 tečeta dva voda: zdruzitev v V2 bi dala vod z obema koncema v V1
            Assert.Equal("Voda tvorita zanko - vozlisce ostane.", K("OdstraniVozlisce", Doc, Vozlisce(db, "V2")));
            // Both pipes survive the refused merge.
            Assert.Equal(2, Vrste(db, "VOD").Count);
        }

        [Fact]
        public void OdstraniDvojnike_ObrnjenaKopijaVodaSePobrise()
        {
            var db = Risba();
            Linija(db, "V1", 0, 0, 10, 0);
            // NovVod adds a second pipe over the same points in reverse and returns its handle.
            string kopija = (string)K("NovVod", db, new Tc(10, 0), new Tc(0, 0), "PE", 110, "SDR11", "V1");
            var elementi = (IList)K("Preberi", db);
            // The third slot receives the removed count and is read back from a[2].
            var a = new object[] { db, elementi, 0 };
            var preslikava = (Dictionary<string, string>)typeof(UkaziVodovoda).GetMethod("OdstraniDvojnike", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
            // One duplicate was removed.
            Assert.Equal(1, a[2]);
            // The map sends the copy's handle to the pipe that remains.
            Assert.Equal((string)Polje(Vrste(db, "VOD").Single(), "Rocaj"), preslikava[kopija]);
        }
    }
}
