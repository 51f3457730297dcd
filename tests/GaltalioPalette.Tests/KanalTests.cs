/*
 * Tests the sewer commands by calling private static steps of UkaziKanala through K and of
 * UkaziPrikljuckov through P. Each test builds its own drawing through Skupno.NovaRisba, and the
 * optional input string supplies the answers to the editor prompts. Jasek adds shafts as block
 * references and Odsek adds segments as polylines, both tagged with XData made by the XData step.
 * Results are read back through the Preberi step, whose element objects are inspected by
 * reflection on public fields (Id, P, X, Y, Tocke, Vrsta). The xUnit "Risba" collection keeps
 * these tests from running in parallel with others in that collection.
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
    /// <summary>Kanal: koraki ukazov ZRKANAL* za okni in licenco, na risbi v nadomestku.</summary>
    [Collection("Risba")]
    public class KanalTests
    {
        // ---- risba in klici zasebnih korakov ----

        static object K(string ime, params object[] a) =>
            typeof(UkaziKanala).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == ime && m.GetParameters().Length == a.Length).Invoke(null, a);

        /// <summary>
        /// Unlike K, which picks among overloads by matching the argument count, P looks the method
        /// up by name alone.
        /// </summary>
        static object P(string ime, params object[] a) =>
            typeof(UkaziPrikljuckov).GetMethod(ime, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);

        /// <summary>
        /// vhod holds newline-separated answers to editor prompts, such as points "10,0" or
        /// keywords, and an empty line stands for Enter.
        /// </summary>
        static Database Risba(string vhod = "") => Skupno.NovaRisba(vhod);

        /// <summary>
        /// Parses "KEY=VALUE;KEY=VALUE" into a case-insensitive dictionary; empty entries between
        /// semicolons are skipped and a repeated key keeps its last value, so
        /// "VRSTA=ODSEK;VRSTA=JASEK" yields VRSTA=JASEK.
        /// </summary>
        static Dictionary<string, string> D(string podatki)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in podatki.Split(';', StringSplitOptions.RemoveEmptyEntries)) d[p.Split('=')[0]] = p.Split('=')[1];
            return d;
        }

        /// <summary>
        /// Appends the entity to model space and tags it within one transaction; block references
        /// get their block from the BlokJaskaZa step before being appended, so their ObjectId.Null
        /// placeholder never reaches the drawing.
        /// </summary>
        static ObjectId Dodaj(Database db, Entity en, string podatki)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            if (en is BlockReference br) br.BlockTableRecord = (ObjectId)K("BlokJaskaZa", tr, db, 1000.0, 0.1);
            var id = ms.AppendEntity(en);
            tr.AddNewlyCreatedDBObject(en, true);
            // Registriraj runs before XData is assigned on the same transaction, so the tag is
            // written only after that step has run for this drawing.
            K("Registriraj", tr, db);
            en.XData = (ResultBuffer)K("XData", D(podatki));
            tr.Commit();
            return id;
        }

        /// <summary>
        /// Prefixes shaft kind and system; because D keeps the last value, a caller could still
        /// override either key through podatki.
        /// </summary>
        static ObjectId Jasek(Database db, double x, double y, string podatki) =>
            Dodaj(db, new BlockReference(new Point3d(x, y, 0), ObjectId.Null), "VRSTA=JASEK;SISTEM=F;" + podatki);

        /// <summary>
        /// xy is a flat list of x,y pairs; integer division drops an unpaired last number, so five
        /// numbers give two vertices.
        /// </summary>
        static ObjectId Odsek(Database db, string podatki, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return Dodaj(db, pl, "VRSTA=ODSEK;SISTEM=F;" + podatki);
        }

        /// <summary>
        /// Each call re-reads the whole drawing, so element objects reflect the state after the
        /// latest step.
        /// </summary>
        static IList Elementi(Database db) => (IList)K("Preberi", db);
        /// <summary>
        /// Single throws when no element, or more than one, has the given id, so this also asserts
        /// that the entity is still read as an element.
        /// </summary>
        static object El(Database db, ObjectId id) => Elementi(db).Cast<object>().Single(e => (ObjectId)Polje(e, "Id") == id);
        static object Polje(object e, string ime) => e.GetType().GetField(ime).GetValue(e);
        /// <summary>
        /// A missing key reads as "", so asserting "" covers both a cleared value and an absent
        /// key.
        /// </summary>
        static string V(object e, string kljuc) => ((Dictionary<string, string>)Polje(e, "P")).TryGetValue(kljuc, out var v) ? v : "";
        static string V(Database db, ObjectId id, string kljuc) => V(El(db, id), kljuc);
        static List<Point2d> Tocke(Database db, ObjectId id) => (List<Point2d>)Polje(El(db, id), "Tocke");

        // ---- koraki ukazov ----

        [Fact]
        public void Preberi_JaskiInOdsekiSamoSPravoGeometrijoInVirom()
        {
            // The drawing mixes valid elements with ones that must be rejected, so the count
            // proves the filtering.
            var db = Risba();
            var j = Jasek(db, 5, 6, "IME=RJ1;KANAL=K1");
            var o = Odsek(db, "DN=250;KANAL=K1", 5, 6, 15, 6, 20, 9);
            // The later VRSTA=JASEK overrides ODSEK in D, giving a polyline tagged as a shaft.
            Odsek(db, "VRSTA=JASEK", 0, 0, 1, 1);                 // jasek kot polilinija: izpusti
            var tuj = new Polyline(); tuj.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); tuj.AddVertexAt(1, new Point2d(1, 0), 0, 0, 0);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(tuj); tr.AddNewlyCreatedDBObject(tuj, true);
                // Raw XData with group codes 1001 (application name) and 1000 (string) marks this
                // polyline as coming from the water network rather than the sewer.
                tuj.XData = new ResultBuffer(new TypedValue(1001, "GALTALIO"), new TypedValue(1000, "VIR=GALTALIO_VODOVOD"), new TypedValue(1000, "VRSTA=ODSEK"));
                tr.Commit();
            }

            // Only the shaft and the real segment remain; the polyline tagged as a shaft and the
            // water-network polyline are both dropped.
            Assert.Equal(2, Elementi(db).Count);
            var jasek = El(db, j);
            Assert.Equal((5.0, 6.0), ((double)Polje(jasek, "X"), (double)Polje(jasek, "Y")));
            Assert.Equal("RJ1", V(jasek, "ime"));
            Assert.Equal(new[] { new Point2d(5, 6), new Point2d(15, 6), new Point2d(20, 9) }, Tocke(db, o));
        }

        [Fact]
        public void Prestevilci_PoKotiOdZgorajLomBrezPredpone()
        {
            // Shafts lie at x 0, 10, 20 and 30 with KD falling downstream; the third is a break
            // (NI_JASEK) and the fourth has only KD_IZR.
            var db = Risba();
            var a = Jasek(db, 0, 0, "KANAL=K1;IME=RJ7;KD=300");
            var b = Jasek(db, 10, 0, "KANAL=K1;IME=RJ2;KD=299.5");
            var l = Jasek(db, 20, 0, "KANAL=K1;IME=L1;NI_JASEK=1;KD=299");
            var c = Jasek(db, 30, 0, "KANAL=K1;KD_IZR=298");
            // A nameless break on K2 is not numbered by the first call.
            var prazen = Jasek(db, 25, 5, "KANAL=K2;NI_JASEK=1");  // lom brez imena se preskoci
            Odsek(db, "KANAL=K1", 0, 0, 10, 0);
            Odsek(db, "KANAL=K1", 10, 0, 20, 0);
            Odsek(db, "KANAL=K1", 20, 0, 30, 0);

            // Expected names are RJ1, RJ2, 3, RJ4: numbering counts breaks too, but a break gets a
            // bare number without the prefix; the result 3 matches the renamed items (RJ7 to RJ1,
            // L1 to 3 and empty to RJ4), with RJ2 unchanged.
            Assert.Equal(3, (int)K("Prestevilci", db, null));
            Assert.Equal(new[] { "RJ1", "RJ2", "3", "RJ4", "" }, new[] { a, b, l, c, prazen }.Select(id => V(db, id, "IME")));
            // Lom, predan kot nov, dobi stevilko.
            K("Prestevilci", db, new[] { prazen.Handle.ToString() });
            // When its handle is passed in the list of new items, the same break gets "1" as the
            // first number on K2.
            Assert.Equal("1", V(db, prazen, "IME"));
        }

        [Fact]
        public void PrikljuciInOdklopiKanal()
        {
            // The scripted point 10,0 answers the connect step's prompt and lands on the RJ2 shaft
            // of K1.
            var db = Risba("10,0\n");
            var j1 = Jasek(db, 0, 0, "KANAL=K1;IME=RJ1");
            var j2 = Jasek(db, 10, 0, "KANAL=K1;IME=RJ2");
            Odsek(db, "KANAL=K1", 0, 0, 10, 0);
            var a = Jasek(db, 10, 10, "KANAL=K2;IME=RJ1;DN_JASKA=800");
            var b = Jasek(db, 10, 1, "KANAL=K2;IME=RJ2");
            var o = Odsek(db, "KANAL=K2;V_IZR=1.2;PE=40", 10, 10, 10, 1);
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // The arguments sit in an array because reflection writes ref/out parameters back into
            // it; index 4 carries the success flag, and "k2" in lower case still finds K2.
            var args = new object[] { ed, db, Elementi(db), "k2", false };
            string msg = (string)K("PrikljuciKanal", args);
            Assert.True((bool)args[4], msg);
            // After connecting, the K2 segment's downstream end moves from (10,1) to (10,0), V_IZR
            // is cleared and the now unused shaft b is gone.
            Assert.Equal(new Point2d(10, 0), Tocke(db, o)[1]);
            Assert.Equal("", V(db, o, "V_IZR"));
            Assert.DoesNotContain(Elementi(db).Cast<object>(), e => (ObjectId)Polje(e, "Id") == b);

            // The detach step has no editor argument, so its flag is at index 3.
            args = new object[] { db, Elementi(db), "K2", false };
            K("OdklopiKanal", args);
            Assert.True((bool)args[3]);
            var konec = Tocke(db, o)[1];
            // The end returns to y = 1 to six decimals, and the new shaft lies between y 0 and 2,
            // on K2 without a name, with DN_JASKA 800 carried over from the other K2 shaft; PE
            // stays 40.
            Assert.Equal(1, konec.Y, 6);
            var nov = Elementi(db).Cast<object>().Single(e => (string)Polje(e, "Vrsta") == "JASEK" && (double)Polje(e, "Y") is > 0 and < 2);
            Assert.Equal(("K2", "", "800"), (V(nov, "KANAL"), V(nov, "IME"), V(nov, "DN_JASKA")));
            Assert.Equal("40", V(db, o, "PE"));
            // Neprikljucen kanal se ne odklopi.
            args = new object[] { db, Elementi(db), "K2", false };
            // A second detach finds nothing connected and reports false.
            K("OdklopiKanal", args);
            Assert.False((bool)args[3]);
        }

        [Fact]
        public void Prikljucek_PripetNaOdsekZImenomInRezultati()
        {
            var db = Risba();
            Odsek(db, "KANAL=K1", 0, 0, 10, 0);
            // The out parameter at index 3 receives what the point snapped to.
            var args = new object[] { db, UkaziPrikljuckov.VirKanal, new Point2d(4, 0.5), null };
            // Point (4, 0.5) snaps to (4, 0), its foot on the 0,0–10,0 segment, and the target is
            // reported as "odsek".
            var na = (Point2d?)P("Pripni", args);
            Assert.Equal((new Point2d(4, 0), "odsek"), (na.Value, (string)args[3]));
            // The name counter depends on existing connections: PR1 on an empty drawing, PR2 after
            // one is drawn.
            string ime = (string)P("NovoIme", db, UkaziPrikljuckov.VirKanal);
            Assert.Equal("PR1", ime);
            P("Narisi", db, UkaziPrikljuckov.VirKanal, new Point2d(4, 8), na.Value,
                new Dictionary<string, string> { ["VRSTA"] = "PRIKLJUCEK", ["IME"] = ime, ["MATERIAL"] = "PVC", ["DN"] = "160", ["KOTA_OBJEKT"] = "301.2" });

            var pr = Assert.Single(UkaziPrikljuckov.Preberi(db, UkaziPrikljuckov.VirKanal));
            Assert.Equal(new[] { new Point2d(4, 8), new Point2d(4, 0) }, pr.Tocke);
            Assert.Equal("PR2", (string)P("NovoIme", db, UkaziPrikljuckov.VirKanal));
            // Connections of the sewer source are not read back under the water source.
            Assert.Empty(UkaziPrikljuckov.Preberi(db, UkaziPrikljuckov.VirVodovod));
            var json = Json.Razclen(UkaziPrikljuckov.Json(db, UkaziPrikljuckov.VirKanal)).Elementi().Single();
            Assert.Equal(("PR1", "PVC"), (json.NizPri("ime"), json.NizPri("material")));
            // KOTA_OBJEKT is written as the number 301.2, not as a string.
            Assert.Contains("\"kota_objekt\":301.2", UkaziPrikljuckov.Json(db, UkaziPrikljuckov.VirKanal));

            // Results are matched to the connection by its handle (rocaj); PADEC_IZR is added
            // while DN keeps its value.
            UkaziPrikljuckov.ZapisiRezultate(db, UkaziPrikljuckov.VirKanal,
                Json.Razclen("{\"zapisi\":[{\"rocaj\":\"" + pr.Rocaj + "\",\"podatki\":{\"PADEC_IZR\":\"2.5\"}}]}"));
            var po = UkaziPrikljuckov.Preberi(db, UkaziPrikljuckov.VirKanal).Single().P;
            Assert.Equal(("2.5", "160"), (po["PADEC_IZR"], po["DN"]));
        }

        [Fact]
        public void VhodRacuna_MrezaInOznake()
        {
            var db = Risba();
            Jasek(db, 0, 0, "KANAL=K1;IME=1;KD=300.5;KP=abc;NI_JASEK=1");
            Odsek(db, "KANAL=K1;DN=250;MATERIAL=GRP;NIVELETA=GLOBINA;GLOBINA_TEMENA=1.5", 0, 0, 10, 0);
            OznakeSituacije.Shrani(db, "KANAL", new[] { "IME", "KD" }, new[] { "DN" });
            // OznakeSituacije.Json starts with a comma, so it can follow "merilo":500 directly
            // inside the labels object.
            string dodatno = "\"oznake\":{\"merilo\":500" + OznakeSituacije.Json(db, "KANAL") + "}";

            var vhod = Json.Razclen((string)K("Model", Elementi(db), dodatno));
            var j = vhod.Dobi("jaski", out Jv js) ? js.Elementi().Single() : null;
            // The full shaft name is qualified by its channel ("K1.1") while kratko keeps the bare
            // name.
            Assert.Equal(("K1.1", "1"), (j.NizPri("ime"), j.NizPri("kratko")));
            Assert.Contains("\"kd\":300.5,", (string)K("Model", Elementi(db), ""));
            // A non-numeric KP ("abc") becomes JSON null, while KD 300.5 stays a number and
            // NI_JASEK=1 becomes true.
            Assert.Contains("\"kp\":null,", (string)K("Model", Elementi(db), ""));
            Assert.Contains("\"ni_jasek\":true", (string)K("Model", Elementi(db), ""));
            vhod.Dobi("odseki", out Jv os);
            var o = os.Elementi().Single();
            Assert.Equal(("GRP", "GLOBINA"), (o.NizPri("material"), o.NizPri("niveleta")));
            vhod.Dobi("oznake", out Jv oz);
            oz.Dobi("tocke", out Jv t);
            Assert.Equal(new[] { "IME", "KD" }, t.Elementi().Select(x => x.Niz()));
        }

        [Fact]
        public void OznakeSituacije_PrivzetoShraniPreberiPoOmrezjih()
        {
            var db = Risba();
            // Before anything is saved, the JSON is empty, but Preberi still returns the default
            // point labels IME, KP, KD.
            Assert.Equal("", OznakeSituacije.Json(db, "KANAL"));
            OznakeSituacije.Preberi(db, "KANAL", out var t, out var c);
            Assert.Equal(new[] { "IME", "KP", "KD" }, t);

            OznakeSituacije.Shrani(db, "KANAL", new[] { "IME" }, new string[0]);
            // A second save replaces the first one's lists rather than adding to them.
            OznakeSituacije.Shrani(db, "KANAL", new[] { "KP", "KD" }, new[] { "DN" });
            OznakeSituacije.Preberi(db, "KANAL", out t, out c);
            Assert.Equal(new[] { "KP", "KD" }, t);
            Assert.Equal(new[] { "DN" }, c);
            Assert.Equal(",\"tocke\":[\"KP\",\"KD\"],\"cevi\":[\"DN\"]", OznakeSituacije.Json(db, "KANAL"));
            // Settings are kept per network, so saving for KANAL leaves VODOVOD unset, while
            // saving empty lists gives empty arrays instead of "".
            Assert.Equal("", OznakeSituacije.Json(db, "VODOVOD"));
            OznakeSituacije.Shrani(db, "VODOVOD", new string[0], new string[0]);
            Assert.Equal(",\"tocke\":[],\"cevi\":[]", OznakeSituacije.Json(db, "VODOVOD"));
        }

        [Fact]
        public void Profili_ZapisBranjeBrisanjeInTemenaNaGlobino()
        {
            var db = Risba();
            var j1 = Jasek(db, 0, 0, "KANAL=K1;IME=RJ1;KD=300");
            var j2 = Jasek(db, 10, 0, "KANAL=K1;IME=RJ2;KD=299;KD_FIKSNA=1");
            var j3 = Jasek(db, 20, 0, "KANAL=K2;IME=RJ1");
            var o1 = Odsek(db, "KANAL=K1;NAKLON=5;KD_KON=299.1", 0, 0, 10, 0);
            var o2 = Odsek(db, "KANAL=K1", 10, 0, 20, 0);
            var o3 = Odsek(db, "KANAL=K2", 20, 0, 30, 0);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer must exist before a polyline's Layer is set to its name, because
                // AutoCAD rejects an unknown layer name.
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var sl = new LayerTableRecord { Name = "ZR-KAN-PROFIL-TEREN" };
                lt.Add(sl); tr.AddNewlyCreatedDBObject(sl, true);
                tr.Commit();
            }
            var crta = new Polyline { Layer = "ZR-KAN-PROFIL-TEREN" };
            crta.AddVertexAt(0, new Point2d(0, -50), 0, 0, 0); crta.AddVertexAt(1, new Point2d(20, -50), 0, 0, 0);
            // OD holds j1's handle, which links the profile to its starting shaft; MH is the
            // horizontal scale.
            Dodaj(db, crta, "VRSTA=PROFIL;PROFIL=P1;OD=" + j1.Handle + ";X=0;Y=-50;MH=500");

            var pr = Assert.Single((List<ProfilKanala>)K("ProfiliVRisbi", db));
            // Without a stored vertical scale the profile reads Mv 100, and Vrstice starts as
            // null.
            Assert.Equal((500.0, 100.0, (List<string>)null), (pr.Mh, pr.Mv, pr.Vrstice));
            pr.Mv = 50;
            K("ZapisiProfil", db, pr);
            // Writing with Vrstice null keeps it null on the next read, while an empty list is
            // kept as empty, so the two states stay distinct.
            Assert.Null(((List<ProfilKanala>)K("ProfiliVRisbi", db)).Single().Vrstice);
            pr.Vrstice = new List<string>();
            K("ZapisiProfil", db, pr);
            pr = ((List<ProfilKanala>)K("ProfiliVRisbi", db)).Single();
            Assert.Equal(50.0, pr.Mv);
            Assert.Empty(pr.Vrstice);

            // Temena od zacetnega jaska profila (po rocaju) navzdol do jaska drugega kanala.
            string msg = (string)K("TemenaNaGlobino", db, pr, 1.5);
            // Starting from j1, the walk follows K1 through o1 and o2 and stops at j3 on K2, so
            // exactly two segments change.
            Assert.Contains("2 odsekov", msg);
            // Depth mode replaces NAKLON and KD_KON, which are cleared; j1's KD is cleared too,
            // but j2 keeps 299 because KD_FIKSNA=1.
            Assert.Equal(("GLOBINA", "1.5", "", ""), (V(db, o1, "NIVELETA"), V(db, o1, "GLOBINA_TEMENA"), V(db, o1, "NAKLON"), V(db, o1, "KD_KON")));
            Assert.Equal("GLOBINA", V(db, o2, "NIVELETA"));
            Assert.Equal("", V(db, o3, "NIVELETA"));
            Assert.Equal(("", "299"), (V(db, j1, "KD"), V(db, j2, "KD")));
            pr.Od = "FFFF";
            // A handle that no longer resolves to a drawing object yields this message instead of
            // changes.
            Assert.Equal("Zacetnega jaska profila ni vec v risbi.", (string)K("TemenaNaGlobino", db, pr, 1.5));

            K("PobrisiProfil", db, "P1");
            Assert.Empty((List<ProfilKanala>)K("ProfiliVRisbi", db));
        }

        [Fact]
        public void NovaVeja_NarisanaOsVVhodOrodja()
        {
            // Prvi klik se pripne na obstojeci jasek, tretja tocka je lom brez jaska, Enter konca.
            var db = Risba("0.3,0.2\n10,0\nLom\n20,5\n30,5\n\n");
            Jasek(db, 0, 0, "KANAL=K1;IME=RJ1");
            var n = new NastavitveNovegaKanala { Kanal = "K2", Predpona = "RJ", Dn = 300, STokom = false };
            string pot = Path.Combine(Profil.MapaIzmenjave(Katalog.Koren()), "kanal_veja.json");
            // Deleting the exchange file first proves the file read below was written by this
            // call.
            if (File.Exists(pot)) File.Delete(pot);

            // Orodje tece v oknu napredka (WPF), ki ga tu ni: do tja je os ze zapisana.
            try { K("NovaVeja", Application.DocumentManager.MdiActiveDocument, n, null); } catch (TargetInvocationException) { }
            string json = File.ReadAllText(pot);
            Assert.Contains("\"os\":[[0,0],[10,0],[20,5],[30,5]],", json);
            // lomi holds zero-based indexes into os, so 2 is (20,5); with STokom false the file
            // carries obrni true.
            Assert.Contains("\"lomi\":[2],\"obrni\":true,", json);
            Assert.Contains("\"dn\":300,", json);
            Assert.Contains("\"kanal\":\"K2\",", json);
            Assert.Contains("\"obstojeci\":[{\"ime\":\"RJ1\",\"kanal\":\"K1\",\"x\":0,\"y\":0}]", json);
        }

        [Fact]
        public void ProfilVeje_NovProfilVVhoduRacuna()
        {
            // The answers are the profile origin (0,-50), horizontal scale 500 and vertical scale
            // 50.
            var db = Risba("0,-50\n500\n50\n");
            var j1 = Jasek(db, 0, 0, "KANAL=K1;IME=RJ1");
            Jasek(db, 10, 0, "KANAL=K1;IME=RJ2");
            Odsek(db, "KANAL=K1", 0, 0, 10, 0);
            string mapa = Profil.MapaIzmenjave(Katalog.Koren());
            if (File.Exists(Path.Combine(mapa, "kanal_vhod.json"))) File.Delete(Path.Combine(mapa, "kanal_vhod.json"));

            // Racun tece v oknu napredka (WPF), ki ga tu ni: do tja je vhod z novim profilom ze zapisan.
            try { K("ProfilVeje", Application.DocumentManager.MdiActiveDocument, Elementi(db), El(db, j1)); } catch (TargetInvocationException) { }
            // The id is P followed by twelve digits, and the backreference \1 checks that the DXF
            // file name repeats the same id.
            Assert.Matches("\"profili\":\\[\\{\"id\":\"(P\\d{12})\",\"od\":\"" + j1.Handle + "\",\"dxf\":\"[^\"]*kanal_profil_\\1\\.dxf\","
                + "\"izhodisce\":\\[0,-50\\],\"merilo_h\":500,\"merilo_v\":50,", File.ReadAllText(Path.Combine(mapa, "kanal_vhod.json")));
            // V risbo pride profil sele z DXF-om orodja.
            Assert.Empty((List<ProfilKanala>)K("ProfiliVRisbi", db));
        }

        // ---- pravila ----

        [Fact]
        public void OdstraniJasek_NajprejLomNatoZdruziOdsekaInDotok()
        {
            // RJ2 sits between two segments, and its downstream neighbour RJ3 is a pumping
            // station.
            var db = Risba();
            Jasek(db, 0, 0, "KANAL=K1;IME=RJ1");
            var j = Jasek(db, 10, 0, "KANAL=K1;IME=RJ2");
            var crp = Jasek(db, 20, 5, "KANAL=K1;IME=RJ3;TIP=CRPALISCE");
            var gor = Odsek(db, "KANAL=K1;PE=10;KD_KON=299.5", 0, 0, 10, 0);
            Odsek(db, "KANAL=K1;PE=5;KD_KON=298", 10, 0, 20, 5);
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // The first removal only demotes RJ2 to a break, setting NI_JASEK to 1 and switching
            // its block to ZR_KAN_TOCKA, so the shaft count stays 3.
            K("OdstraniJasek", ed, db, Elementi(db), El(db, j));
            Assert.Equal("1", V(db, j, "NI_JASEK"));
            // Oba nova bloka, lom in crpalisce, nastaneta v isti transakciji.
            using (var tr = db.TransactionManager.StartTransaction())
                Assert.Equal(("ZR_KAN_TOCKA", "ZR_KAN_CRPALISCE"), (((BlockReference)tr.GetObject(j, OpenMode.ForRead)).Name, ((BlockReference)tr.GetObject(crp, OpenMode.ForRead)).Name));
            Assert.Equal(3, Elementi(db).Cast<object>().Count(e => (string)Polje(e, "Vrsta") == "JASEK"));

            // Removing the break merges its two segments into gor, which leaves shaft RJ1, the
            // pumping station and the merged segment.
            K("OdstraniJasek", ed, db, Elementi(db), El(db, j));
            Assert.Equal(3, Elementi(db).Count);
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(20, 5) }, Tocke(db, gor));
            // PE adds up (10 + 5 = 15), and KD_KON comes from the downstream segment (298).
            Assert.Equal(("15", "298"), (V(db, gor, "PE"), V(db, gor, "KD_KON")));
        }

        [Fact]
        public void PocistiKopijeOdsekov_BriseSamoZamaknjenoKopijoBrezJaskov()
        {
            var db = Risba();
            Jasek(db, 0, 0, "KANAL=K1;IME=RJ1");
            Jasek(db, 10, 0, "KANAL=K1;IME=RJ2");
            var o = Odsek(db, "KANAL=K1;DN=500", 0, 0, 10, 0);
            // A DN 500 segment offset by 0.25 counts as a copy; the one offset by 3 does not.
            var rob = Odsek(db, "KANAL=K1;DN=500", 0, 0.25, 10, 0.25);
            Odsek(db, "KANAL=K1;DN=500", 0, 3, 10, 3);            // dalec: ni kopija

            // Only the offset copy, whose ends touch no shaft, is deleted, and the result is the
            // deletion count.
            Assert.Equal(1, (int)K("PocistiKopijeOdsekov", db));
            var ostali = Elementi(db).Cast<object>().Select(e => (ObjectId)Polje(e, "Id")).ToList();
            Assert.Contains(o, ostali);
            Assert.DoesNotContain(rob, ostali);
        }
    }
}
