/*
 * Tests the palette side against a fresh Database and Document: the first-steps sample, settings
 * and recent imports, municipality lookup from ko.json, the catalog tree of the import window,
 * layer switches, ribbon buttons and the Lisp send queue. The constructor points Katalog's private
 * static _koren at a temporary folder holding kaprostor/sloji.json and ko.json, drops cached
 * catalog data, makes the new document active and empties DocumentCollection.Vrsta. Dispose
 * restores the previous root and deletes the folder. Most checks read back the strings queued in
 * Vrsta, which is where Lisp.Poslji and the ribbon handler put what they send to the drawing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>
    /// Prvi koraki, uvoz po k.o. in parceli, paleta slojev in gumbi traku. Katalog.Koren() kaže med
    /// testom na začasno mapo s kaprostor/ (sloji.json, ko.json, prvi_koraki.json).
    /// </summary>
    public class PaletaTests : IDisposable
    {
        /// <summary>
        /// The catalog root is held in a private static field, so it is read and set through
        /// reflection.
        /// </summary>
        static readonly FieldInfo KorenPolje = typeof(Katalog).GetField("_koren", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the root that was
        /// active before Pocisti replaces it, and Dispose can put it back.
        /// </summary>
        readonly object _korenPrej = KorenPolje.GetValue(null);
        /// <summary>
        /// A GUID-named folder keeps separate test instances from sharing files.
        /// </summary>
        readonly string _koren = Path.Combine(Path.GetTempPath(), "galtalio_paleta_" + Guid.NewGuid().ToString("N"));
        readonly Database _db = new Database();
        readonly Document _dok;

        /// <summary>
        /// Two prefix rules map layer names to a group and subgroup; 'stavbe' overrides its
        /// subgroup, 'vodovod' carries colour 5, and 'privzeto' lists the default layer keys.
        /// </summary>
        const string Katalog_ = @"{""razdelitev"": [
            {""predpona"": ""KAT-"", ""skupina"": ""Kataster"", ""podskupina"": ""Parcele""},
            {""predpona"": ""GJI-"", ""skupina"": ""GJI"", ""podskupina"": ""Vodi""}],
          ""sloji"": {
            ""parcele"": {""opis"": ""Parcele"", ""dxf_sloj"": ""KAT-PARCELE""},
            ""stavbe"": {""opis"": ""Stavbe"", ""dxf_sloj"": ""KAT-STAVBE"", ""podskupina"": ""Stavbe""},
            ""vodovod"": {""opis"": ""Vodovod"", ""dxf_sloj"": ""GJI-VODOVOD"", ""barva"": 5}},
          ""privzeto"": [""parcele"", ""stavbe""]}";

        public PaletaTests()
        {
            Directory.CreateDirectory(Path.Combine(_koren, "kaprostor"));
            Zapisi("kaprostor/sloji.json", Katalog_);
            // Valid entries are mixed with one whose code is 0 and a bare string; KoSeznam.Vse
            // must skip both.
            Zapisi("kaprostor/ko.json", @"[{""Sifra"": 1722, ""Ime"": ""ČEŠNJICE""}, {""Sifra"": 17, ""Ime"": ""Vas""},
                {""Sifra"": 1700, ""Ime"": ""Gora""}, {""Sifra"": 1701, ""Ime"": ""Dolnja Gora""}, {""Sifra"": 0, ""Ime"": ""Brez šifre""}, ""opis""]");
            // Pocisti runs after the files are written, so the next catalog or list access rereads
            // them from the new root.
            Pocisti(_koren);
            _dok = new Document(_db);
            Application.DocumentManager.MdiActiveDocument = _dok;
            // Vrsta is static and shared between tests, so it is cleared here and again in
            // Dispose.
            DocumentCollection.Vrsta.Clear();
        }

        public void Dispose()
        {
            Pocisti(_korenPrej);
            DocumentCollection.Vrsta.Clear();
            Directory.Delete(_koren, true);
        }

        static void Pocisti(object koren)
        {
            // Sets the root, nulls the cached _prikaz field, then calls both Pozabi methods so
            // that the next access reloads everything.
            KorenPolje.SetValue(null, koren);
            typeof(Katalog).GetField("_prikaz", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Katalog.Pozabi();
            KoSeznam.Pozabi();
        }

        void Zapisi(string ime, string besedilo) => File.WriteAllText(Path.Combine(_koren, ime), besedilo);

        /// <summary>
        /// Adds a layer in its own committed transaction and returns its id, so later reads see the
        /// record.
        /// </summary>
        ObjectId Sloj(string ime)
        {
            using var t = _db.TransactionManager.StartTransaction();
            var lt = (LayerTable)t.GetObject(_db.LayerTableId, OpenMode.ForWrite);
            var l = new LayerTableRecord { Name = ime };
            var id = lt.Add(l);
            t.AddNewlyCreatedDBObject(l, true);
            t.Commit();
            return id;
        }

        LayerTableRecord Zapis(ObjectId id)
        {
            // Read-only lookup of a layer record for the IsOff and IsFrozen checks.
            using var t = _db.TransactionManager.StartOpenCloseTransaction();
            return (LayerTableRecord)t.GetObject(id, OpenMode.ForRead);
        }

        [Fact]
        public void PrviKoraki_VzorecDopolniParcoIzNastavitevInSlojeIzKataloga()
        {
            // Vzorec s samo k.o. vzame k.o. in parcelo iz nastavitev le v paru; rob 0 postane 50.
            Zapisi("kaprostor/prvi_koraki.json", @"{""_opis"": ""x"", ""Ko"": ""99"", ""Parcela"": """", ""Rob"": 0, ""Sloji"": []}");
            Zapisi("nastavitve.json", @"{""Ko"": ""1722 - ČEŠNJICE"", ""Parcela"": ""921/3""}");
            var v = PrviKoraki.Vzorec();
            Assert.Equal(("1722 - ČEŠNJICE", "921/3", 50.0), (v.Ko, v.Parcela, v.Rob));
            // An empty Sloji list in the sample falls back to the catalog's 'privzeto' keys.
            Assert.Equal(new[] { "parcele", "stavbe" }, v.Sloji);
            // Okno pretvori vpisano k.o. v šifro (PrviKorakiOkno.Uvoz_Click).
            Assert.Equal("1722", KoSeznam.Tocno(v.Ko).Sifra.ToString());

            // Now the settings have a code but no parcel, so the pair is incomplete and the
            // sample's own Ko, empty parcel, Rob 20 and layers are kept.
            Zapisi("nastavitve.json", @"{""Ko"": ""1722"", ""Parcela"": """"}");
            Zapisi("kaprostor/prvi_koraki.json", @"{""Ko"": ""99"", ""Rob"": 20, ""Sloji"": [""vodovod""]}");
            v = PrviKoraki.Vzorec();
            Assert.Equal(("99", "", 20.0, "vodovod"), (v.Ko, v.Parcela, v.Rob, string.Join(",", v.Sloji)));

            // "Ne prikaži več" ugasne okno ob zagonu, odkljukano ga vrne.
            PrviKoraki.NastaviSkrij(true);
            Assert.False(PrviKoraki.ObZagonu());
            PrviKoraki.NastaviSkrij(false);
            // With the flag cleared, the start-up window shows exactly when the import has not
            // been done yet.
            Assert.Equal(!PrviKoraki.UvozOpravljen(), PrviKoraki.ObZagonu());
        }

        [Fact]
        public void Uvoz_ShraniZadnjeUvozeInPrebereNastavitve()
        {
            // Tako kot UvozOkno.Uvozi_Click: zadnji uvoz spredaj, isti k.o. in parcele enkrat
            // ("921/31" ni "921/3"), največ pet.
            var n = Nastavitve.Preberi();
            // Seven imports for the same k.o.: '921/3' comes first and again last, so it moves to
            // the front with its latest margin 2.5; the list keeps five entries and '1' drops out.
            foreach (var (parc, rob) in new[] { ("921/3", 100.0), ("1", 1), ("2", 2), ("3", 3), ("4", 4), ("921/31", 50), ("921/3", 2.5) })
                n.ZapomniUvoz("1722 - ČEŠNJICE", parc, rob);
            n.Rob = 2.5;
            n.Sloji = new() { "parcele" };
            n.Zapisi();
            var p = Nastavitve.Preberi();
            // Entries are stored as 'k.o.<tab>parcel<tab>margin'; the k.o. prefix is cut off so
            // only parcel and margin are compared.
            Assert.Equal(new[] { "921/3\t2.5", "921/31\t50", "4\t4", "3\t3", "2\t2" },
                p.Nedavni.Select(z => z.Substring("1722 - ČEŠNJICE\t".Length)));
            Assert.Equal((2.5, "parcele"), (p.Rob, string.Join(",", p.Sloji)));

            // Vrednosti izven meja in null seznami dobijo privzete; okvarjen zapis da privzete.
            Zapisi("nastavitve.json", @"{""Rob"": -1, ""KoteRaztros"": 2, ""Sloji"": null, ""ProfilNaziv"": "" ""}");
            p = Nastavitve.Preberi();
            Assert.Equal((100.0, 0.0, 0, "P1"), (p.Rob, p.KoteRaztros, p.Sloji.Count, p.ProfilNaziv));
            // Unparseable JSON yields defaults instead of throwing.
            Zapisi("nastavitve.json", "{ni json");
            Assert.Empty(Nastavitve.Preberi().Nedavni);

            // ZRUVOZ preda izbiro v tekočo risbo.
            Lisp.Poslji(PrviKoraki.Izraz("1722", "921/3", 2.5, "parcele", false));
            Assert.Equal("(zr:prvi-uvoz \"1722\" \"921/3\" 2.5 \"parcele\" nil) ", DocumentCollection.Vrsta.Single());
        }

        [Fact]
        public void KoSeznam_IsceInPrepoznaObcinoIzKoJson()
        {
            // Vnosi brez šifre ali imena in neobjekti se izpustijo.
            Assert.Equal(new[] { 1722, 17, 1700, 1701 }, KoSeznam.Vse().Select(o => o.Sifra));
            // Ime brez šumnikov in v malih črkah; sestavljeni zapis najprej po šifri, z neznano šifro
            // po imenu; same števke le po šifri.
            Assert.Equal(1722, KoSeznam.Tocno("cesnjice").Sifra);
            // A known code wins over the name part, so '17 - Gora' gives 17; '9999 - vas' has an
            // unknown code and is matched by name, ignoring case.
            Assert.Equal(17, KoSeznam.Tocno("17 - Gora").Sifra);
            Assert.Equal(17, KoSeznam.Tocno("9999 - vas").Sifra);
            // Digits alone match only a whole code, so '172' finds nothing.
            Assert.Null(KoSeznam.Tocno("172"));
            // SamoSifra trims the input and keeps the leading code even when an en dash is the
            // separator.
            Assert.Equal("1722", KoSeznam.SamoSifra(" 1722 – Češnjice"));
            // Števke iščejo po začetku šifre, krajše najprej; besedilo po delu imena, začetek najprej.
            Assert.Equal(new[] { 17, 1700, 1701, 1722 }, KoSeznam.Isci("17").Select(o => o.Sifra));
            // A name search puts a match at the start ('Gora') before a match inside ('Dolnja
            // Gora'); 'šnj' matches 'ČEŠNJICE' regardless of case.
            Assert.Equal(new[] { "Gora", "Dolnja Gora", "ČEŠNJICE" }, KoSeznam.Isci("gor").Concat(KoSeznam.Isci("šnj")).Select(o => o.Ime));
        }

        [Fact]
        public void UvozOkno_SkupineKatalogaInIzbiraSlojev()
        {
            // Okno uvoza gradi drevo iz kataloga; podskupina iz vnosa ima prednost pred razdelitvijo.
            var skupine = Katalog.Skupine();
            // Groups follow the order of the razdelitev rules.
            Assert.Equal(new[] { "Kataster", "GJI" }, skupine.Select(s => s.Naziv));
            var kat = skupine[0];
            // Stavbe gets its subgroup from its own catalog entry, while parcele takes 'Parcele'
            // from the prefix rule.
            Assert.Equal(new[] { "Parcele", "Stavbe" }, kat.Podskupine.Select(p => p.Ime));
            // The catalog colour is carried into the layer item.
            Assert.Equal(5, skupine[1].Sloji[0].Barva);

            kat.Podskupine[1].Sloji[0].Izbran = true;   // stavbe
            // With one of two layers selected, the group's tri-state is null and its counter reads
            // '1 / 2', while the Stavbe subgroup, whose only layer is selected, is fully on.
            Assert.Equal((null, "1 / 2", true), (kat.VseIzbrano, kat.Stevec, kat.Podskupine[1].VseIzbrano));
            // Setting the group to true selects every child layer.
            kat.VseIzbrano = true;
            Assert.Equal((true, "1 / 1"), (kat.Podskupine[0].VseIzbrano, kat.Podskupine[0].Stevec));
            kat.Podskupine[0].VseIzbrano = null;          // delno stanje kvačice ne spremeni ničesar
            // Clearing Parcele leaves 'stavbe' as the only selected key across all groups.
            kat.Podskupine[0].VseIzbrano = false;
            Assert.Equal(new[] { "stavbe" }, skupine.SelectMany(s => s.Sloji).Where(s => s.Izbran).Select(s => s.Kljuc));
        }

        [Fact]
        public void Sloji_StikalaPaleteZapisejoVTabeloSlojev()
        {
            var parcele = Sloj("KAT-PARCELE");
            var stavbe = Sloj("KAT-STAVBE");
            // KAT-STAVBE-ST is a sublayer of KAT-STAVBE, used for the companion handling below.
            Sloj("KAT-STAVBE-ST");
            // Kot Risba.Preberi: sloji v risbi po razdelitvi, manjkajoči iz kataloga (podsloj šteje
            // za prisoten sloj istega ključa).
            Assert.Equal("Kataster", Katalog.Razvrsti("KAT-STAVBE-ST").Skupina);
            // Only '0' and the sublayer are listed; the sublayer counts for 'stavbe', so parcele
            // and vodovod are missing, in catalog order.
            var manjka = Katalog.Manjkajoci(new[] { "0", "KAT-STAVBE-ST" });
            Assert.Equal(new[] { "parcele", "vodovod" }, manjka.Select(n => n.Kljuc));

            // A group, subgroup and layer tree is built by hand; each layer is linked to both
            // parents and added to both lists.
            var sk = new Skupina { Ime = "Kataster" };
            var pod = new Podskupina { Ime = "Parcele", Starsevska = sk };
            sk.Podskupine.Add(pod);
            foreach (var ime in new[] { "KAT-PARCELE", "KAT-STAVBE" })
            {
                var s = new Sloj { Ime = ime, Starsevska = sk, Podstarsevska = pod };
                s.Napolni(true, false);
                pod.Sloji.Add(s); sk.Sloji.Add(s);
            }
            // manjka[1] is vodovod, registered as available in the group, so Izrisi includes its
            // key.
            sk.NaVoljo.Add(manjka[1]);

            // Turning the subgroup off writes IsOff to both layer records, and the group reports
            // false.
            pod.VsePrizgano = false;
            Assert.True(Zapis(parcele).IsOff && Zapis(stavbe).IsOff);
            Assert.Equal(false, sk.VsePrizgano);
            // SamoTa on stavbe isolates it: parcele goes off, stavbe on, and the group shows the
            // mixed value null.
            pod.Sloji[1].SamoTa.Execute(null);
            Assert.Equal((true, false, (bool?)null), (Zapis(parcele).IsOff, Zapis(stavbe).IsOff, sk.VsePrizgano));
            // Trenutnega sloja se ne zamrzne.
            pod.Sloji[0].Zamrznjen = true;
            // A Sloj named '0', the current layer, is told to freeze, but its record stays thawed
            // while parcele freezes.
            new Sloj { Ime = "0" }.Zamrznjen = true;
            Assert.Equal((true, false), (Zapis(parcele).IsFrozen, Zapis(_db.Clayer).IsFrozen));

            // Uvozi in Odstrani pošljeta Lispu ključe skupine in sloj s spremljevalci.
            sk.Izrisi.Execute(null);
            pod.Sloji[1].Odstrani.Execute(null);
            // Vrsta keeps the call order, and each queued expression ends with a space.
            Assert.Equal(new[] { "(zr:uvozi-sloj \"parcele,stavbe,vodovod\") ",
                                 "(zr:odstrani-sloje '(\"KAT-STAVBE\" \"KAT-STAVBE-ST\")) " }, DocumentCollection.Vrsta);
        }

        [Fact]
        public void Trak_GumbPosljeSvojUkazVRisbo()
        {
            // Gumbov traku tu ni mogoče zgraditi (ikone so WPF), zato se njihovi ukazi preberejo iz
            // nizov (ldstr) v ploščah Trak; vsak mora biti ukaz vtičnika ali Lispovega dela, ki ga tu ni.
            Type[] tipi;
            // GetTypes throws when some types cannot load; the loadable ones are taken from the
            // exception instead.
            try { tipi = typeof(Trak).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { tipi = e.Types.Where(t => t != null).ToArray(); }
            // Known commands are the GlobalName of every CommandMethod attribute in the assembly,
            // plus the fixed list of names that no CommandMethod in this assembly declares.
            var ukazi = tipi.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .SelectMany(m => m.GetCustomAttributes<Autodesk.AutoCAD.Runtime.CommandMethodAttribute>()).Select(a => a.GlobalName)
                .Concat(new[] { "ZRPOF", "ZROSVEZI", "ZRBRISI", "ZRPALETA", "ZRLOCENO", "ZRPODATKIOKNO", "ZRPRECNI",
                                "ZRSHP", "ZRIZVOZSHP", "ZRLANDCOVER", "ZRXS", "ZRKARTE", "ZRKOTE" }).ToHashSet();
            // Each Plosca* method body is scanned byte by byte: 0x72 is the ldstr opcode, and a
            // token whose high byte is 0x70 refers to the user-string heap, so ResolveString
            // returns the literal. The range stops four bytes early so that il[i + 4] stays in
            // bounds.
            var nizi = typeof(Trak).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name.StartsWith("Plosca"))
                .SelectMany(m => { byte[] il = m.GetMethodBody().GetILAsByteArray();
                    return Enumerable.Range(0, il.Length - 4).Where(i => il[i] == 0x72 && il[i + 4] == 0x70)
                        .Select(i => m.Module.ResolveString(BitConverter.ToInt32(il, i + 1))); });
            // Button commands are the literals that start with '_' and end with a space, such as
            // '_ZRSLOJI '.
            var gumbi = nizi.Where(n => n.StartsWith("_") && n.EndsWith(" ")).ToList();
            Assert.Contains("_ZRSLOJI ", gumbi);
            // Each button's name, with the underscore and space trimmed, must be a known command.
            Assert.All(gumbi, g => Assert.Contains(g.Trim('_', ' '), ukazi));

            // Vsi gumbi si delijo en UkazTraku; ukaz je v CommandParameter gumba.
            var gumb = new RibbonButton { CommandParameter = "_ZRSLOJI ", CommandHandler = new UkazTraku() };
            gumb.CommandHandler.Execute(gumb);
            gumb.CommandHandler.Execute("_ZRUVOZ ");
            gumb.CommandHandler.Execute(new RibbonButton { CommandParameter = 5 });
            Assert.Equal(new[] { "_ZRSLOJI ", "_ZRUVOZ " }, DocumentCollection.Vrsta);
        }

        [Fact]
        public void Lisp_ZbiranjePosljeVsakIzrazEnkratNaZadnjemMestu()
        {
            // Nested start calls need matching end calls: the first KoncajZbiranje sends nothing,
            // and only the second flushes the collected text.
            Lisp.ZacniZbiranje();
            Lisp.ZacniZbiranje();
            // The splitting respects quotes and escaped quotes, so "x\") (" is a single string;
            // the repeated (a ...) is sent once, at its last position after _REGEN, and (b) keeps
            // its place.
            Lisp.Poslji(_dok, "(a \"x\\\") (\") (b)");
            Lisp.Poslji(_dok, "_REGEN (a \"x\\\") (\")");
            Lisp.KoncajZbiranje(_dok);
            Assert.Empty(DocumentCollection.Vrsta);
            Lisp.KoncajZbiranje(_dok);
            Assert.Equal("(b) _REGEN (a \"x\\\") (\") ", DocumentCollection.Vrsta.Single());
            // Neuravnotežen izraz gre naprej, kakršen je.
            Assert.Equal(new[] { "(c) ", "(d \"e\"" }, Lisp.Razdeli("(c)(d \"e\""));
        }
    }
}
