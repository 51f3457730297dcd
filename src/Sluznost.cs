/*
 * Builds the easement parcel listing for a route as an XLSX sheet and as a list of DOCX parts, and
 * stores municipality names in the active drawing. Kljuc gives the KO key (KO code, else KO text)
 * that Obcine, Deli and Oznaka all use, so grouping, the municipality lookup and the image lookup
 * match the same parcels. Zapomni writes a name into an Xrecord under a named dictionary entry,
 * and Zapomnjena reads it back by the same key. Preglednica numbers rows in the order it is given
 * and Deli groups by first appearance, so choosing PoTrasi or PoObcinah decides the layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Popis parcel za pridobivanje služnosti: preglednica, deli spisa in
    /// zapomnjene občine v risbi.
    /// </summary>
    public static class Sluznost
    {
        /// <summary>
        /// Entry in the drawing's named objects dictionary that holds one Xrecord per key; Zapomni
        /// creates it on first write and Zapomnjena returns "" while it is missing.
        /// </summary>
        public const string ImeSlovarja = "GALTALIO_OBCINE";
        /// <summary>
        /// Hex RGB shading: SencaGlave is used for both header rows of each shared table, and
        /// SencaParcele for the header of each single-parcel table.
        /// </summary>
        public const string SencaGlave = "D9D9D9";
        public const string SencaParcele = "F2F2F2";
        /// <summary>
        /// Height given only to spreadsheet data rows; the header and total rows get 0 in
        /// Preglednica.
        /// </summary>
        public const double VisinaVrstice = 30d;
        /// <summary>
        /// Width of each parcel picture placed by Deli.
        /// </summary>
        public const double SirinaSlikeCm = 16.5;

        /// <summary>Ključ parcele za slike: ključ KO + "|" + številka parcele.</summary>
        public static string Oznaka(Parcela parcela) => 
            parcela == null ? "" : Kljuc(parcela) + "|" + parcela.Stevilka;

        /// <summary>Ime slikovne datoteke: zaporedna + številka.</summary>
        public static string ImeSlike(int zaporedna, Parcela parcela)
        {
            // A missing parcel or number leaves just the sequence prefix, e.g. "05_.png".
            var ime = parcela?.Stevilka ?? "";
            foreach (var c in Path.GetInvalidFileNameChars()) ime = ime.Replace(c, '-');
            // Also replaces '*' and '/', which GetInvalidFileNameChars does not list on every
            // platform; e.g. 3 and "1234/5" give "03_1234-5.png", and 123 gives "123_…" because 00
            // only sets a minimum width.
            ime = ime.Replace('*', '-').Replace('/', '-');
            return string.Format(CultureInfo.InvariantCulture, "{0:00}_{1}.png", zaporedna, ime);
        }

        /// <summary>Zapomnjena občina pod ključem <c>kljuc</c> iz slovarja risbe.</summary>
        public static string Zapomnjena(string kljuc)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Returns "" for no open drawing, an empty key, a missing dictionary or a missing
            // entry, so callers cannot tell an unknown key from a stored empty name.
            if (doc == null || string.IsNullOrEmpty(kljuc)) return "";

            // A read-only open-close transaction, committed on every return path.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var imeniki = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!imeniki.Contains(ImeSlovarja)) { tr.Commit(); return ""; }

                var zapisi = (DBDictionary)tr.GetObject(imeniki.GetAt(ImeSlovarja), OpenMode.ForRead);
                if (!zapisi.Contains(kljuc)) { tr.Commit(); return ""; }

                var zapis = tr.GetObject(zapisi.GetAt(kljuc), OpenMode.ForRead) as Xrecord;
                var obcina = "";
                if (zapis != null && zapis.Data != null)
                {
                    // Joins every text value in the record; Zapomni writes exactly one, so this is
                    // normally that one name.
                    foreach (TypedValue tv in zapis.Data)
                        if (tv.TypeCode == (int)DxfCode.Text) obcina += tv.Value?.ToString();
                }
                tr.Commit();
                return obcina;
            }
        }

        /// <summary>Shrani občino v slovar risbe pod ključem <c>kljuc</c>.</summary>
        public static void Zapomni(string kljuc, string obcina)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // An empty name is ignored, so a stored name cannot be cleared through this method.
            if (doc == null || string.IsNullOrEmpty(kljuc) || string.IsNullOrEmpty(obcina)) return;

            // Writing to the drawing needs the document lock; Zapomnjena reads without it through
            // an open-close transaction.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Opened for read and upgraded to write only when the entry has to be created.
                var imeniki = (DBDictionary)tr.GetObject(
                    doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);

                DBDictionary imenik;
                if (imeniki.Contains(ImeSlovarja))
                    imenik = (DBDictionary)tr.GetObject(imeniki.GetAt(ImeSlovarja), OpenMode.ForWrite);
                else
                {
                    imeniki.UpgradeOpen();
                    imenik = new DBDictionary();
                    imeniki.SetAt(ImeSlovarja, imenik);
                    tr.AddNewlyCreatedDBObject(imenik, true);
                }

                var zapis = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, obcina)) };
                // The old entry under the key is removed first, so the key ends up with only the
                // newest record.
                if (imenik.Contains(kljuc)) imenik.Remove(kljuc);
                imenik.SetAt(kljuc, zapis);
                // The new record must be registered with the transaction to be added to the
                // database when it commits.
                tr.AddNewlyCreatedDBObject(zapis, true);
                tr.Commit();
            }
        }

        /// <summary>Ključ parcele = šifra katastrske občine, sicer njen zapis KO.</summary>
        public static string Kljuc(Parcela parcela) =>
            parcela == null ? "" : (!string.IsNullOrEmpty(parcela.KoId) ? parcela.KoId : (parcela.Ko ?? ""));

        /// <summary>Širine stolpcev preglednice.</summary>
        public static readonly double[] SirineXlsx = { 9.14, 11.0, 14.57, 7.43, 9.57, 41.00 };

        /// <summary>Skupna tabela DOCX (poglavje „občinam"), širine v dvajsetinah pt (twip).</summary>
        public static readonly int[] SirineSkupne = { 1320, 1248, 1587, 879, 1116, 3421 };

        /// <summary>Tabela parcele: širine in glave ločeno od skupne.</summary>
        public static readonly int[] SirineParcele = { 1266, 1688, 850, 1089, 4678 };
        /// <summary>
        /// GlavaSkupna's six headers line up with SirineXlsx and SirineSkupne; GlavaParcele drops
        /// the ordinal column to match the five SirineParcele widths.
        /// </summary>
        public static readonly string[] GlavaSkupna = { "Zap. št.", "Številka KO", "KO", "Parcela", "Poseg [m]", "Lastnik" };
        public static readonly string[] GlavaParcele = { "Številka KO", "KO", "Parcela", "Poseg [m]", "Lastnik" };

        /// <summary>Trasa v vrstnem redu vstopov.</summary>
        public static List<VrsticaTrase> PoTrasi(IEnumerable<VrsticaTrase> vrstice) =>
            vrstice.OrderBy(v => v.Vstop).ToList();

        /// <summary>Trasa razvrščena po šifri občine, znotraj nje po številki parcele.</summary>
        public static List<VrsticaTrase> PoObcinah(IEnumerable<VrsticaTrase> vrstice) =>
            vrstice.OrderBy(v => Sifra(v.Parcela))
                   .ThenBy(v => v.Parcela.Stevilka ?? "", StringComparer.Ordinal)
                   .ToList();

        /// <summary>
        /// Numeric KO code used for sorting; a null parcel or a non-integer KoId gives
        /// int.MaxValue, so such rows sort after every numeric code, e.g. "1722" → 1722 but "K12" →
        /// int.MaxValue.
        /// </summary>
        public static int Sifra(Parcela? parcela) =>
            parcela != null && int.TryParse(parcela.KoId, NumberStyles.Integer,
                                            CultureInfo.InvariantCulture, out var s) ? s : int.MaxValue;

        /// <summary>Občine po trasi, v vrstnem redu prvega pojavljanja.</summary>
        public static List<string> Obcine(IList<VrsticaTrase> poTrasi)
        {
            // Keeps the order of first appearance along the route; a repeated key is skipped, and
            // a null parcel contributes the key "".
            var vsebovane = new List<string>();
            foreach (var v in poTrasi)
            {
                var ob = Kljuc(v.Parcela);
                if (!vsebovane.Contains(ob)) vsebovane.Add(ob);
            }
            return vsebovane;
        }

        /// <summary>Katastrska občina za prikaz: lastnost <c>Ko</c> brez vodilne šifre.</summary>
        public static string ImeKo(Parcela parcela)
        {
            var surovo = (parcela?.Ko ?? "").Trim();
            // Counts leading digits: "1722 Trnovo" gives "Trnovo", while "1722" (digits only) and
            // "Trnovo" (no digits) come back unchanged.
            var zacetek = 0; while (zacetek < surovo.Length && char.IsDigit(surovo[zacetek])) zacetek++;
            if (zacetek == 0 || zacetek >= surovo.Length) return surovo;
            var ime = surovo.Substring(zacetek).TrimStart();
            return ime.Length > 0 ? ime : surovo;
        }

        // ----- Preglednica -----

        /// <summary>Preglednica parcel za vzpostavitev služnosti.</summary>
        public static void Preglednica(string pot, string kanal, IList<VrsticaTrase> poObcinah)
        {
            // Header colour is SencaGlave with an opaque alpha prefix; lengths are shown with one
            // decimal.
            var videz = new Videz { Pisava = "Arial Narrow", Velikost = 11, BarvaGlave = "FFD9D9D9", OblikaStevil = "0.0", Mreza = false };
            // A title row with the channel and the header row, so data starts at sheet row 3,
            // which the SUM range below relies on.
            var vrstice = new List<IList<Celica>>
            {
                new List<Celica> { Celica.Tekst("Popis parcel", true), Celica.Tekst("", true), Celica.Tekst("Kanal:", true), Celica.Tekst(kanal ?? "", true), Celica.Tekst("", true), Celica.Tekst("", true) },
                GlavaSkupna.Select(glava => Celica.Tekst(glava, true)).ToList()
            };
            for (int i = 0; i < poObcinah.Count; i++)
            {
                var v = poObcinah[i];
                // A KO code that parses as a number becomes a numeric cell; otherwise the raw text
                // is kept.
                var sifraCelica = double.TryParse(v.Parcela.KoId, NumberStyles.Any,
                                  CultureInfo.InvariantCulture, out var sifra) ?
                                  Celica.Sifra(sifra) : Celica.Tekst(v.Parcela.KoId ?? "");
                vrstice.Add(new List<Celica> {
                    Celica.Tekst((i + 1).ToString(CultureInfo.InvariantCulture) + "."),
                    sifraCelica,
                    Celica.Tekst(Sluznost.ImeKo(v.Parcela)),
                    Celica.Oznaka(v.Parcela.Stevilka ?? ""),
                    Celica.Stev(Math.Round(v.Dolzina, 1)),
                    Celica.Tekst("") });
            }
            // Last data row = two header rows + parcel count, e.g. 4 parcels occupy rows 3–6 and
            // the formula is SUM(E3:E6).
            int zadnjaVrstica = poObcinah.Count + 2;
            // Null cells stay empty. The cached total adds the lengths already rounded per row so
            // it matches the shown cells: 1.24 and 1.24 show 1.2 each and total 2.4, not 2.5.
            vrstice.Add(new List<Celica> { null, null, null,
                                           Celica.Tekst("Skupaj:", true), Celica.Sesteto("SUM(E3:E" + zadnjaVrstica + ")", Math.Round(poObcinah.Sum(v => Math.Round(v.Dolzina, 1)), 1)), null });

            // One height per row: 0 for the two header rows and the total row, VisinaVrstice for
            // each data row.
            var visine = new List<double>();
            for (int i = 0; i < vrstice.Count; i++)
                visine.Add(i >= 2 && i < vrstice.Count - 1 ? VisinaVrstice : 0);
            // The sheet name is "Kanal " followed by the channel.
            Galtalio.Xlsx.Zapisi(pot, "Kanal " + kanal, SirineXlsx, vrstice, videz, visine);
        }

        // ----- DOCX (poglavje „občinam”) -----

        /// <summary>Del poglavja „občinam" za spis: za vsako občino skupna tabela njenih
        /// parcel, nato za vsako parcelo na novi strani kratka tabela in njena slika.</summary>
        public static List<DocxDel> Deli(IList<VrsticaTrase> poTrasi,
            IDictionary<string, string> obcine, IDictionary<string, string> slike)
        {
            var deli = new List<DocxDel>();

            // One heading and shared table per KO key, in order of first appearance along the
            // route; rows inside a group keep route order and are numbered from 1 per group.
            foreach (var kljuc in Obcine(poTrasi))
            {
                var del = poTrasi.Where(v => Kljuc(v.Parcela) == kljuc).ToList(); if (del.Count == 0) continue;
                // The displayed KO name comes from the group's first parcel.
                var ime = ImeKo(del[0].Parcela);
                // The municipality name is looked up by the same key; if absent, the heading
                // leaves out the ", OBČINA" part.
                if (!obcine.TryGetValue(kljuc, out var obcina)) obcina = "";

                deli.Add(new DocxNaslov { Besedilo = "POPIS PARCEL ZA PRIDOBIVANJE SLUŽNOSTI – K.O. " + ime + (string.IsNullOrEmpty(obcina) ? "" : ", OBČINA " + obcina) });
                var tabela = new DocxTabela { Sirine = SirineSkupne };
                // Title row with five blank cells, shaded like the column headers.
                tabela.Vrstice.Add(new DocxVrstica { Celice = new[] { "Popis parcel", "", "", "", "", "" }, Krepko = true, Senca = Sluznost.SencaGlave });
                tabela.Vrstice.Add(new DocxVrstica { Celice = GlavaSkupna, Krepko = true, Senca = Sluznost.SencaGlave });
                for (int i = 0; i < del.Count; i++)
                {
                    var v = del[i];
                    // Length formatted with one decimal; the owner column stays blank.
                    tabela.Vrstice.Add(new DocxVrstica { Celice = new[] { (i + 1).ToString(CultureInfo.InvariantCulture), v.Parcela.KoId ?? "", Sluznost.ImeKo(v.Parcela), v.Parcela.Stevilka ?? "", Tabela.Stevilka(v.Dolzina, 1), "" } });
                }
                deli.Add(tabela);
            }

            // Every route row, in route order, adds three parts: a page break, its single-parcel
            // table, then its picture or an empty paragraph.
            foreach (var v in poTrasi)
            {
                deli.Add(new DocxPrelom());
                var tabela = new DocxTabela { Sirine = SirineParcele };
                tabela.Vrstice.Add(new DocxVrstica { Celice = GlavaParcele, Krepko = true, Senca = Sluznost.SencaParcele, Velikost = 9 });
                tabela.Vrstice.Add(new DocxVrstica { Celice = new[] { v.Parcela.KoId ?? "", Sluznost.ImeKo(v.Parcela), v.Parcela.Stevilka ?? "", Tabela.Stevilka(v.Dolzina, 1), "" } });
                deli.Add(tabela);
                // The picture is found by Oznaka; a null map, a missing key or an empty path
                // yields an empty paragraph instead.
                if (slike != null && slike.TryGetValue(Sluznost.Oznaka(v.Parcela), out var pot) && !string.IsNullOrEmpty(pot))
                    deli.Add(new DocxSlika { Pot = pot, SirinaCm = SirinaSlikeCm });
                else deli.Add(new DocxOdstavek());
            }
            return deli;
        }
    }
}
