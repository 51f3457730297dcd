/*
 * Manages surveyed terrain grids stored in the drawing: each grid is the set of model-space block
 * references with one block name, and each point's elevation comes either from the insertion Z or
 * from a chosen attribute. Grid records and terrain settings are kept as text Xrecords in a named
 * dictionary; Shrani writes them, and Zapisi, Mreze and Nastavitve read them back. The ZRGEODET
 * command runs in a loop: reload and fill the grids, show the dialog, save what was edited, then
 * carry out the chosen action and reopen the dialog until Save or Cancel. Other commands use
 * OdtisTerena to fingerprint the selected grid, and ArgumentiTerena to write its points to an
 * exchange file and build arguments that point to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Xrecord = Autodesk.AutoCAD.DatabaseServices.Xrecord;

namespace Galtalio
{
    /// <summary>
    /// Geodetski posnetek: mreze tock (bloki v risbi), shranjene v slovarju GALTALIO_TEREN.
    ///
    /// Ena mreza = en blok (ime bloka v AutoCAD-u) z edinstvenim kljucem. Pri branju prepoznamo
    /// obstojeco mrezo istega bloka in jo napolnimo znova. Kot vir terena izbiras v dialogu:
    /// CLSS (lidar) ali katera izmed shranjenih mrez.
    /// </summary>
    public static class UkaziGeodeta
    {
        /// <summary>
        /// Name of the entry in the named objects dictionary that holds one Xrecord per grid plus
        /// the settings record.
        /// </summary>
        private const string Slovar = "GALTALIO_TEREN";
        /// <summary>
        /// Key of the settings Xrecord; Mreze skips this key, so no grid may use it.
        /// </summary>
        private const string KljucNastavitev = "NASTAVITVE";

        [CommandMethod("ZRGEODET", CommandFlags.Modal)]
        public static void Geodet()
        {
            if (!Prijava.Zahtevaj()) return;
            Document dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null) return;
            Editor ed = dok.Editor;
            Database db = dok.Database;
            // Message from the previous action, shown in the next dialog; it is cleared right
            // after the dialog closes so it appears only once.
            string spSimulacije = "";
            // Key of the selected grid, kept across loop passes so the dialog reopens on the same
            // grid.
            string izbrana = null;

            while (true)
            {
                // Grids are re-read from the dictionary on every pass, so grids added by Preberi
                // show up; filling with samodejno=false keeps each stored attribute unless it no
                // longer exists in the blocks.
                List<MrezaTock> mreze = Mreze(db);
                foreach (MrezaTock m in mreze) Napolni(db, m, false);
                GeodetOkno okno = new GeodetOkno(mreze, Nastavitve(db), izbrana, spSimulacije);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno);
                spSimulacije = "";
                // Cancel returns before Shrani, so edits made in the dialog are discarded.
                if (okno.Dejanje == DejanjeGeodeta.Preklici) return;

                // Saving happens before any action, so removals and settings persist even when the
                // dialog reopens; removed grids are left out of the written list and their keys
                // are passed for erasure.
                Shrani(db,
                    okno.Mreze.Where(m => !okno.Odstranjene.Contains(m.Kljuc)).ToList(),
                    okno.Odstranjene.ToList(),
                    okno.Nastavitve);
                izbrana = okno.IzbranaKljuc;

                switch (okno.Dejanje)
                {
                    case DejanjeGeodeta.Shrani:
                        ed.WriteMessage("\nVir terena: {0}.\n", OpisVira(db));
                        return;
                    case DejanjeGeodeta.Preberi:
                        // Preberi saves on its own; its status message is carried into the next
                        // dialog through spSimulacije.
                        string prebrana = Preberi(ed, db, out spSimulacije);
                        if (prebrana != null) izbrana = prebrana;
                        break;
                    case DejanjeGeodeta.Pokazi:
                        MrezaTock zaPrikaz = okno.Mreze.FirstOrDefault(m => m.Kljuc == okno.IzbranaKljuc);
                        if (zaPrikaz != null)
                            UkaziKanala.Pokazi(ed, db, Bloki(db, zaPrikaz.Blok).Select(b => b.Id).ToList());
                        break;
                    case DejanjeGeodeta.PokaziSum:
                        MrezaTock zaSum = okno.Mreze.FirstOrDefault(m => m.Kljuc == okno.IzbranaKljuc);
                        if (zaSum != null)
                        {
                            NastavitveTerena nz = okno.Nastavitve;
                            // Outliers are computed from the dialog's SumDz and SumR; the Sum
                            // switch is not checked here, so the preview works even when filtering
                            // is off.
                            List<ObjectId> izl = Izlocene(Bloki(db, zaSum.Blok), zaSum.Atribut ?? "",
                                nz.SumDz, nz.SumR);
                            if (izl.Count > 0) UkaziKanala.Pokazi(ed, db, izl);
                            // The count message is set in both cases, so the user also learns when
                            // nothing was excluded.
                            spSimulacije = izl.Count == 0
                                ? "Pri teh nastavitvah ni izlocenih tock."
                                : "Izlocenih tock: " + izl.Count.ToString(CultureInfo.InvariantCulture) + " (oznacene v risbi).";
                        }
                        break;
                }
                // nazaj v dialog
            }
        }

        /// <summary>Klik na blok geodetskega posnetka; ce je mreza tega bloka ze prebrana, jo
        /// prebere znova (samo to mrezo), sicer doda novo. Vrne kljuc uspesno prebrane mreze
        /// (da jo okno izbere).</summary>
        private static string Preberi(Editor ed, Database db, out string sporocilo)
        {
            sporocilo = "";
            PromptEntityOptions peo = new PromptEntityOptions("\nKlikni eno tocko (blok) geodetskega posnetka: ");
            peo.SetRejectMessage("\nIzbrati je treba blok.");
            // Picks are limited to block references; the rejection message appears for any other
            // entity.
            peo.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult klik = ed.GetEntity(peo);
            if (klik.Status != PromptStatus.OK) return null;

            string blok;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only the block name is needed from the picked entity, so the transaction is
                // committed right away.
                blok = ImeBloka(tr, (BlockReference)tr.GetObject(klik.ObjectId, OpenMode.ForRead));
                tr.Commit();
            }
            List<MrezaTock> mreze = Mreze(db);
            // Matching is case-insensitive, like the name comparison in Bloki, so re-reading a
            // grid finds its existing record.
            MrezaTock obstojeca = mreze.FirstOrDefault(x => string.Equals(x.Blok, blok, StringComparison.OrdinalIgnoreCase));
            // A new grid gets an automatic attribute choice; an existing grid keeps its stored
            // attribute unless that attribute has disappeared.
            bool popolnoma = obstojeca == null;
            MrezaTock m = obstojeca ?? new MrezaTock
            {
                Kljuc = GeodetJedro.NovKljuc(mreze.Select(x => x.Kljuc)),
                Blok = blok,
                Ime = "Posnetek " + blok,
            };
            Napolni(db, m, popolnoma);
            // With no blocks found, a new grid is not added and nothing is saved; returning null
            // leaves the current selection unchanged.
            if (m.Blokov == 0)
            {
                sporocilo = "V risbi ni blokov " + blok + ".";
                return null;
            }
            if (popolnoma) mreze.Add(m);
            // The whole list is rewritten with no removals and with the settings as stored.
            Shrani(db, mreze, new List<string>(), Nastavitve(db));
            sporocilo = (popolnoma ? "Prebrano: " : "Ponovno prebrano: ") + m.Blokov.ToString(CultureInfo.InvariantCulture)
                      + " blokov " + blok + ", kota iz "
                      + (m.Atribut == "" ? "koordinate Z vstavitve" : "atributa " + m.Atribut)
                      + ": " + m.Izbrana.Opis + ". Kot vir terena jo izberes zgoraj.";
            return m.Kljuc;
        }

        /// <summary>Ime bloka, tudi ce je dinamicen: dinamicnemu vrne ime njegove definicije,
        /// staticnemu ime bloka.</summary>
        private static string ImeBloka(Transaction tr, BlockReference b)
        {
            try
            {
                // A dynamic block reference can point to an anonymous block record; taking the
                // name of its DynamicBlockTableRecord lets all instances fall into one grid. If
                // AutoCAD throws, the reference's own name is used.
                if (b.IsDynamicBlock)
                    return ((BlockTableRecord)tr.GetObject(b.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            return b.Name;
        }

        /// <summary>
        /// Snapshot of one block reference: its id, its insertion point, and its attribute text
        /// keyed by tag, with tags compared case-insensitively.
        /// </summary>
        private sealed class Tocka
        {
            public ObjectId Id;
            public double X, Y, Z;
            public Dictionary<string, string> Atributi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static List<Tocka> Bloki(Database db, string blok)
        {
            List<Tocka> sez = new List<Tocka>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only direct entities of model space are scanned; blocks in layouts or nested
                // inside other blocks are not counted.
                foreach (ObjectId oid in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    BlockReference b = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                    if (b == null) continue;
                    if (!string.Equals(ImeBloka(tr, b), blok, StringComparison.OrdinalIgnoreCase)) continue;
                    Tocka tt = new Tocka { Id = oid, X = b.Position.X, Y = b.Position.Y, Z = b.Position.Z };
                    foreach (ObjectId aid in b.AttributeCollection)
                    {
                        AttributeReference a = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                        if (a == null || String.IsNullOrEmpty(a.Tag)) continue;
                        // If a block has two attributes with the same tag, the later one wins.
                        tt.Atributi[a.Tag] = a.TextString ?? "";
                    }
                    sez.Add(tt);
                }
                tr.Commit();
            }
            return sez;
        }

        private static List<double[]> Tocke(List<Tocka> bloki, string atribut, out int brez)
        {
            return Tocke(bloki, atribut, out brez, null);
        }

        /// <summary>Tocke iz blokov; ce je podan `idji`, se v vzporednem seznamu hrani ObjectId
        /// bloka, iz katerega je odcitana vsaka od tock (se ujema po zaporedju).</summary>
        private static List<double[]> Tocke(List<Tocka> bloki, string atribut, out int brez, List<ObjectId> idji)
        {
            // atribut "" means use the insertion Z; otherwise the attribute text is parsed by
            // GeodetJedro.Kota. Blocks where the attribute is missing or does not parse are
            // skipped and counted in brez. For example, 10 blocks with 2 lacking the tag give 8
            // points and brez = 2.
            List<double[]> sez = new List<double[]>();
            brez = 0;
            foreach (Tocka b in bloki)
            {
                double? z;
                if (atribut == "") z = b.Z;
                else
                {
                    string s;
                    z = b.Atributi.TryGetValue(atribut, out s) ? GeodetJedro.Kota(s) : (double?)null;
                }
                if (!z.HasValue) { brez++; continue; }
                sez.Add(new[] { b.X, b.Y, z.Value });
                // Ids are added only for accepted points, so idji[i] is the block of result point
                // i.
                idji?.Add(b.Id);
            }
            return sez;
        }

        private static List<ObjectId> Izlocene(List<Tocka> bloki, string atribut, double dz, double r)
        {
            List<ObjectId> idji = new List<ObjectId>();
            int brez;
            List<double[]> tocke = Tocke(bloki, atribut, out brez, idji);
            bool[] izl = GeodetJedro.Sum(tocke, dz, r);
            // Indexing izl by position relies on Sum returning one flag per entry of tocke, in the
            // same order as idji.
            return idji.Where((id, i) => izl[i]).ToList();
        }

        /// <summary>Prebere bloke mreze in za vsak atribut (ter za koordinato Z vstavitve)
        /// pripravi tocke in statistiko. Ob samodejni izbiri (ali kadar shranjenega atributa ni
        /// vec) izbere atribut kote sam; izracuna se sirino in visino mreze.</summary>
        private static void Napolni(Database db, MrezaTock m, bool samodejno)
        {
            List<Tocka> bloki = Bloki(db, m.Blok);
            m.Blokov = bloki.Count;
            // Old options are cleared first, so attributes that no longer exist in any block
            // disappear from the choice.
            m.Izbire.Clear();
            Dictionary<string, int> decimalnih = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            m.TockePoIzbiri.Clear();
            // Candidate tags are the union of all tags across the blocks, with case-insensitive
            // duplicates merged.
            foreach (string atribut in bloki.SelectMany(b => b.Atributi.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                int brez;
                List<double[]> tocke = Tocke(bloki, atribut, out brez);
                m.TockePoIzbiri[atribut] = tocke;
                m.Izbire[atribut] = GeodetJedro.Statistika(tocke, brez);
                // Counts blocks whose value for this tag parses as an elevation and contains '.'
                // or ','. For values "312.45", "312" and "abc" the count is 1. Samodejno receives
                // these counts for its automatic choice.
                decimalnih[atribut] = bloki.Count(b =>
                {
                    string s;
                    return b.Atributi.TryGetValue(atribut, out s) && GeodetJedro.Kota(s).HasValue
                        && (s.IndexOf('.') >= 0 || s.IndexOf(',') >= 0);
                });
            }
            // The "" option (insertion Z) is always added, so Izbire always contains "" once
            // filling is done.
            int brez0;
            List<double[]> tocke0 = Tocke(bloki, "", out brez0);
            m.TockePoIzbiri[""] = tocke0;
            m.Izbire[""] = GeodetJedro.Statistika(tocke0, brez0);
            // A null attribute is looked up as "", which always exists, so a null alone does not
            // trigger a new automatic choice.
            if (samodejno || !m.Izbire.ContainsKey(m.Atribut ?? ""))
                m.Atribut = GeodetJedro.Samodejno(m, decimalnih);
            if (bloki.Count > 0)
            {
                // Extents use all blocks, including those without an elevation; for X from 100 to
                // 350 the width is 250. With no blocks, the previous width and height are kept.
                m.SirinaM = bloki.Max(b => b.X) - bloki.Min(b => b.X);
                m.VisinaM = bloki.Max(b => b.Y) - bloki.Min(b => b.Y);
            }
        }

        /// <summary>Vrstica slovarja = niz vrednosti: [0] = kljuc (ime Xrecorda), [1..] = polja kot
        /// "IME=vrednost".</summary>
        private static List<string[]> Zapisi(Database db)
        {
            // If the dictionary does not exist yet, the result is an empty list.
            List<string[]> sez = new List<string[]>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (named.Contains(Slovar))
                {
                    DBDictionary sl = (DBDictionary)tr.GetObject(named.GetAt(Slovar), OpenMode.ForRead);
                    foreach (DBDictionaryEntry de in sl)
                    {
                        // An entry that is not an Xrecord yields an array holding only its key.
                        Xrecord xr = tr.GetObject(de.Value, OpenMode.ForRead) as Xrecord;
                        List<string> vr = new List<string> { de.Key };
                        if (xr?.Data != null)
                            foreach (TypedValue tv in xr.Data) vr.Add(tv.Value as string ?? "");
                        sez.Add(vr.ToArray());
                    }
                }
                tr.Commit();
            }
            return sez;
        }

        private static string Vrednost(string[] zapis, string kljuc)
        {
            // The "=" is part of the prefix, so "IME" does not match "IMEX=…". The first match
            // wins, and everything after the first "=" is returned. "BLOK=TOCKA" gives "TOCKA"; a
            // missing field gives "".
            return zapis.Skip(1).Where(s => s.StartsWith(kljuc + "=", StringComparison.Ordinal))
                        .Select(s => s.Substring(kljuc.Length + 1)).FirstOrDefault() ?? "";
        }

        private static List<MrezaTock> Mreze(Database db)
        {
            // Records without BLOK are dropped, and ordinal sorting by key gives the dialog a
            // stable order.
            return Zapisi(db).Where(z => z[0] != KljucNastavitev)
                .Select(z => new MrezaTock { Kljuc = z[0], Ime = Vrednost(z, "IME"), Blok = Vrednost(z, "BLOK"), Atribut = Vrednost(z, "ATRIBUT") })
                .Where(m => m.Blok != "")
                .OrderBy(m => m.Kljuc, StringComparer.Ordinal).ToList();
        }

        private static NastavitveTerena Nastavitve(Database db)
        {
            string[] z = Zapisi(db).FirstOrDefault(x => x[0] == KljucNastavitev);
            // Without a stored settings record, default settings are used.
            return z != null ? NastavitveTerena.Iz(k => Vrednost(z, k)) : new NastavitveTerena();
        }

        /// <summary>Zapise mreze in nastavitve; odstrani prejme kljuce mrez, ki so
        /// bile izbrisane med urejanjem.</summary>
        private static void Shrani(Database db, List<MrezaTock> mreze, List<string> odstrani,
                                   NastavitveTerena nast)
        {
            // Vir is changed below on the object returned by Kopija, not on the caller's argument.
            nast = (nast ?? new NastavitveTerena()).Kopija();
            // The lock is taken on the active document, so db is expected to be that document's
            // database.
            using (DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary sl;
                if (named.Contains(Slovar)) sl = (DBDictionary)tr.GetObject(named.GetAt(Slovar), OpenMode.ForWrite);
                else
                {
                    // The named objects dictionary is opened for write only when the GALTALIO_TEREN
                    // dictionary has to be created.
                    named.UpgradeOpen();
                    sl = new DBDictionary();
                    named.SetAt(Slovar, sl);
                    tr.AddNewlyCreatedDBObject(sl, true);
                }
                // Creates or overwrites the Xrecord under kljuc. Each text value is cut to 250
                // characters, so a 300-character name is stored as its first 250.
                void Zapisi1(string kljuc, string[] vrednosti)
                {
                    ResultBuffer rb = new ResultBuffer(
                        vrednosti.Select(v => new TypedValue((int)DxfCode.Text, v.Length > 250 ? v.Substring(0, 250) : v)).ToArray());
                    if (sl.Contains(kljuc)) ((Xrecord)tr.GetObject(sl.GetAt(kljuc), OpenMode.ForWrite)).Data = rb;
                    else
                    {
                        Xrecord zr = new Xrecord { Data = rb };
                        sl.SetAt(kljuc, zr);
                        tr.AddNewlyCreatedDBObject(zr, true);
                    }
                }
                foreach (MrezaTock m in mreze)
                    Zapisi1(m.Kljuc, new[] { "IME=" + m.Ime, "BLOK=" + m.Blok, "ATRIBUT=" + m.Atribut });
                // Keys that are already absent are ignored.
                foreach (string kljuc in odstrani)
                    if (sl.Contains(kljuc)) tr.GetObject(sl.GetAt(kljuc), OpenMode.ForWrite).Erase();
                // Izbrisana mreza ne sme ostati vir terena.
                if (odstrani.Contains(nast.Vir)) nast.Vir = "CLSS";
                // Settings are written in the same transaction as the grids, after the check on
                // Vir, so a removed grid is never saved as the source.
                Zapisi1(KljucNastavitev, nast.Zapis());
                tr.Commit();
            }
        }

        /// <summary>Berljiv opis vira terena: CLSS ali shranjena mreza z nastavitvami.</summary>
        private static string OpisVira(Database db)
        {
            NastavitveTerena nast = Nastavitve(db);
            // If the stored source key matches no grid, the CLSS description is returned.
            MrezaTock vir = nast.Vir == "CLSS" ? null : Mreze(db).FirstOrDefault(x => x.Kljuc == nast.Vir);
            return vir != null ? "geodetski posnetek " + vir.Naziv + ", " + nast.Opis() : "CLSS (lidar)";
        }

        /// <summary>Odtis (MD5) izbranega geodetskega vira: sprememba tock ali nastavitev spremeni
        /// odtis. "" = teren ni iz geodetskih tock.</summary>
        public static string OdtisTerena(Database db)
        {
            try
            {
                NastavitveTerena nast = Nastavitve(db);
                if (nast.Vir == "CLSS") return "";
                MrezaTock m = Mreze(db).FirstOrDefault(x => x.Kljuc == nast.Vir);
                if (m == null) return "";
                CultureInfo kul = CultureInfo.InvariantCulture;
                int brez;
                // Coordinates are rounded to three decimals and the lines are sorted, so block
                // order and smaller differences do not change the fingerprint.
                List<string> vrstice = Tocke(Bloki(db, m.Blok), m.Atribut ?? "", out brez)
                    .Select(t => t[0].ToString("0.###", kul) + " " + t[1].ToString("0.###", kul)
                                 + " " + t[2].ToString("0.###", kul)).OrderBy(s => s, StringComparer.Ordinal).ToList();
                StringBuilder sb = new StringBuilder();
                // The header includes the block, the attribute, every setting and the count of
                // points without elevation, so a change to any of them changes the hash.
                sb.Append(m.Blok).Append('|').Append(m.Atribut ?? "").Append('|')
                  .Append(string.Join("|", nast.Zapis())).Append('|')
                  .Append(brez.ToString(kul)).Append('\n');
                foreach (string s in vrstice) sb.Append(s).Append('\n');
                using (MD5 md5 = MD5.Create())
                {
                    byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    // Only the first 8 bytes of the digest are used, giving "G:" followed by 16
                    // hex digits.
                    return "G:" + BitConverter.ToString(h, 0, 8).Replace("-", "");
                }
            }
            catch (System.Exception) { return "?"; }
        }

        /// <summary>
        /// True only when a stored grid is the source and its fingerprint was computed without
        /// error.
        /// </summary>
        public static bool JeGeodet(Database db) { return OdtisTerena(db).StartsWith("G:", StringComparison.Ordinal); }

        /// <summary>Argumenti terenskih izrisov: pri geodetskem posnetku se tocke izpisejo v
        /// datoteko izmenjave, argumenti pa nanjo pokazejo. "" = teren je iz CLSS.</summary>
        public static string ArgumentiTerena(string args)
        {
            try
            {
                // A space is appended so that a flag at the very end of args still matches the
                // entries in RacuniSTerenom. For example, "--visine" becomes "--visine ", which
                // matches, while "--visinex" does not.
                string a = args + " ";
                if (!RacuniSTerenom.Any(r => a.StartsWith(r, StringComparison.Ordinal) || a.Contains(" " + r)))
                    return "";
                Document dok = Application.DocumentManager.MdiActiveDocument;
                if (dok == null) return "";
                Database db = dok.Database;
                NastavitveTerena nast = Nastavitve(db);
                if (nast.Vir == "CLSS") return "";
                MrezaTock m = Mreze(db).FirstOrDefault(x => x.Kljuc == nast.Vir);
                if (m == null) return "";
                // Points are built the same way as for the fingerprint, using the grid's stored
                // attribute or the insertion Z.
                List<double[]> tocke = Tocke(Bloki(db, m.Blok), m.Atribut ?? "", out int brezZ);
                int izlocenih = 0;
                if (nast.Sum)
                {
                    bool[] izl = GeodetJedro.Sum(tocke, nast.SumDz, nast.SumR);
                    izlocenih = izl.Count(x => x);
                    // Filtering by position relies on izl having one flag per point.
                    tocke = tocke.Where((t, i) => !izl[i]).ToList();
                    if (izlocenih > 0)
                        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nGeodetski posnetek: izlocenih visokih tock {0} (ZRGEODET, Pokazi izlocene).\n", izlocenih);
                }
                string mapa = Profil.MapaIzmenjave(Katalog.Koren());
                Directory.CreateDirectory(mapa);
                string teren = Path.Combine(mapa, "teren_geodet.txt");
                CultureInfo kul = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder();
                foreach (double[] t in tocke)
                    sb.Append(t[0].ToString("0.###", kul)).Append(' ')
                      .Append(t[1].ToString("0.###", kul)).Append(' ')
                      .Append(t[2].ToString("0.###", kul)).Append('\n');
                // The file is overwritten on every call and written as UTF-8 without a byte order
                // mark.
                File.WriteAllText(teren, sb.ToString(), new UTF8Encoding(false));
                // Double quotes in the grid name are replaced with apostrophes so that the quoted
                // argument stays intact.
                return " --teren-geodet \"" + teren + "\""
                    + nast.Argumenti() + " --teren-ime \"" + m.Naziv.Replace("\"", "'") + "\"";
            }
            catch (System.Exception ex)
            {
                // Writing the message could itself fail; that failure is swallowed so the caller
                // still receives "" and falls back to CLSS.
                try
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nGeodetskega posnetka ni bilo mogoce prebrati (" + ex.Message + "); teren je iz CLSS.\n");
                }
                catch (System.Exception) { }
                return "";
            }
        }

        /// <summary>
        /// Arguments of the drawing commands that use terrain; each ends with a space so that only
        /// the whole flag matches.
        /// </summary>
        private static readonly string[] RacuniSTerenom =
            { "--visine ", "--precni ", "--kanal ", "--vodovod " };
    }
}
