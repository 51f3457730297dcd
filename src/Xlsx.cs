/*
 * Builds a one-sheet .xlsx workbook from rows of Celica values and writes it as a ZIP package. The
 * Celica factories fix each cell's kind (text, number, code or sum), and Videz holds the font,
 * header fill, number format and grid settings. Zapisi turns the rows into worksheet XML with
 * inline strings. It builds twelve cell formats whose order matches the style index each cell
 * gets, adds the workbook, relationship and content-type parts, and passes them all to Zip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace Galtalio
{
    /// <summary>Celica preglednice: besedilo, število ali formula vsote z izračunano vrednostjo.</summary>
    public sealed class Celica
    {
        /// <summary>
        /// Null on cells made by the numeric factories, which is why Zapisi tests Formula and
        /// JeStevilo before reading its length.
        /// </summary>
        public string Besedilo { get; private set; }
        public double Vrednost { get; private set; }
        /// <summary>
        /// Set only by Sesteto; Zapisi writes it with Vrednost as the cached result, so the file
        /// carries a value before any recalculation.
        /// </summary>
        public string Formula { get; private set; }
        public bool Krepko { get; private set; }
        /// <summary>
        /// True for Stev, Sifra and Sesteto cells; such a cell ends the header rows even when it is
        /// bold.
        /// </summary>
        public bool JeStevilo { get; private set; }
        /// <summary>Šifra je celo število brez decimalk (npr. šifra k.o.).</summary>
        public bool JeSifra { get; private set; }

        public static Celica Tekst(string besedilo, bool krepko = false) => new Celica { Besedilo = besedilo ?? "", Krepko = krepko };
        public static Celica Stev(double vrednost, bool krepko = false) => new Celica { Vrednost = vrednost, JeStevilo = true, Krepko = krepko };
        /// <summary>
        /// Never bold; its style uses the built-in whole-number format 1 instead of
        /// Videz.OblikaStevil.
        /// </summary>
        public static Celica Sifra(double vrednost) => new Celica { Vrednost = vrednost, JeStevilo = true, JeSifra = true };
        /// <summary>Oznaka (npr. parcela "123/4") ostane besedilo, da je Excel ne bere kot datum ali število.</summary>
        public static Celica Oznaka(string oznaka) => Tekst(oznaka);
        /// <summary>Vsota: formula in njena že izračunana vrednost, krepko.</summary>
        public static Celica Sesteto(string formula, double vrednost) => new Celica { Formula = formula, Vrednost = vrednost, JeStevilo = true, Krepko = true };
    }

    /// <summary>Videz preglednice.</summary>
    public sealed class Videz
    {
        public string Pisava { get; set; } = "Calibri";
        public double Velikost { get; set; } = 11;
        /// <summary>ARGB polnilo glave (vodilne vrstice s samimi krepkimi celicami); null = brez.</summary>
        public string BarvaGlave { get; set; } = "FFD9D9D9";
        /// <summary>Oblika števil, npr. "0.0"; null = splošna.</summary>
        public string OblikaStevil { get; set; }
        /// <summary>Mrežne črte lista.</summary>
        public bool Mreza { get; set; } = true;
    }

    /// <summary>Zapis preglednice .xlsx z enim listom (System.IO.Compression in XML).</summary>
    public static class Xlsx
    {
        /// <summary>Ime stolpca iz indeksa od 0: 0 -> "A", 2 -> "C", 26 -> "AA".</summary>
        public static string Stolpec(int i)
        {
            string s = "";
            // Bijective base 26: the index is shifted to start at 1, and each step takes (i - 1) %
            // 26 as the last letter and (i - 1) / 26 as the rest. For 27, i becomes 28, 27 % 26 =
            // 1 gives B, 27 / 26 = 1 gives A, so the result is AB. A negative index gives an empty
            // string.
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <param name="sirine">Širine stolpcev v znakih.</param>
        /// <param name="visine">Višine vrstic v točkah; 0 = privzeta.</param>
        public static void Zapisi(string pot, string list, IList<double> sirine, IList<IList<Celica>> vrstice,
                                  Videz videz = null, IList<double> visine = null)
        {
            videz ??= new Videz();
            // Widths, heights and values need a decimal point whatever the user's locale.
            var V = CultureInfo.InvariantCulture;
            // Glava so vodilne vrstice, v katerih je vsaka celica krepka.
            int glava = 0;
            while (glava < vrstice.Count && vrstice[glava].All(c => c == null || c.Krepko && !c.JeStevilo)) glava++;

            // Children must follow the SpreadsheetML schema order: sheetViews, then cols, then
            // sheetData.
            var list_ = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<sheetViews><sheetView workbookViewId=\"0\"" + (videz.Mreza ? "" : " showGridLines=\"0\"") + "/></sheetViews>");
            // A cols element must hold at least one col, so it is written only when there are
            // widths.
            if (sirine != null && sirine.Count > 0)
            {
                list_.Append("<cols>");
                for (int s = 0; s < sirine.Count; s++)
                    list_.AppendFormat(V, "<col min=\"{0}\" max=\"{0}\" width=\"{1}\" customWidth=\"1\"/>", s + 1, sirine[s]);
                list_.Append("</cols>");
            }
            list_.Append("<sheetData>");
            // Rows are numbered from 1 in the file. Example: a bold title row followed by a bold
            // column-name row gives glava = 2. A leading empty or all-null row also counts,
            // because All is true on it. A bold Sesteto ends the header because it is a number.
            for (int r = 0; r < vrstice.Count; r++)
            {
                // A missing or too short visine list, or a height of 0 or less, leaves the row at
                // the default height.
                double visina = visine != null && r < visine.Count ? visine[r] : 0;
                list_.AppendFormat(V, "<row r=\"{0}\"{1}>", r + 1, visina > 0 ? string.Format(V, " ht=\"{0}\" customHeight=\"1\"", visina) : "");
                for (int s = 0; s < vrstice[r].Count; s++)
                {
                    Celica c = vrstice[r][s];
                    // The column letter follows the list position, so a null leaves a gap instead
                    // of shifting later cells left.
                    if (c == null) continue;
                    // Slog: 0-1 besedilo, 2-3 število, 4-5 šifra; liho = krepko; +6 = polnilo glave.
                    int slog = (c.JeSifra ? 4 : c.JeStevilo ? 2 : 0) + (c.Krepko ? 1 : 0) + (r < glava ? 6 : 0);
                    // For s = 2 and r = 3 this gives C4.
                    string ref_ = Stolpec(s) + (r + 1).ToString(V);
                    // Order matters here. A sum is tested first because it is also a number, and
                    // Besedilo is read last because it is null on numeric cells. Numbers use the
                    // "R" format so the value reads back exactly. Empty text still writes a styled
                    // cell, so a header fill stays unbroken. Other text becomes an inline string,
                    // with xml:space preserve keeping edge spaces, so no shared-strings part is
                    // needed.
                    if (c.Formula != null)
                        list_.AppendFormat(V, "<c r=\"{0}\" s=\"{1}\"><f>{2}</f><v>{3}</v></c>", ref_, slog, SecurityElement.Escape(c.Formula), c.Vrednost.ToString("R", V));
                    else if (c.JeStevilo)
                        list_.AppendFormat(V, "<c r=\"{0}\" s=\"{1}\"><v>{2}</v></c>", ref_, slog, c.Vrednost.ToString("R", V));
                    else if (c.Besedilo.Length == 0)
                        list_.AppendFormat(V, "<c r=\"{0}\" s=\"{1}\"/>", ref_, slog);
                    else
                        list_.AppendFormat(V, "<c r=\"{0}\" s=\"{1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{2}</t></is></c>", ref_, slog, SecurityElement.Escape(c.Besedilo));
                }
                list_.Append("</row>");
            }
            list_.Append("</sheetData></worksheet>");

            // Excel zavrne ime lista, daljše od 31 znakov ali z znaki []:*?/\.
            string ime = new string((list ?? "List").Select(z => "[]:*?/\\".IndexOf(z) >= 0 ? '-' : z).ToArray());
            // A null or empty name becomes List, and a longer one keeps its first 31 characters;
            // for example "K.o. 12/3" becomes "K.o. 12-3".
            ime = ime.Length == 0 ? "List" : ime.Substring(0, Math.Min(31, ime.Length));

            // Both fonts share this size and face; font 1 adds bold, so fontId equals the krepko
            // value in the loops below.
            string pisava = string.Format(V, "<sz val=\"{0}\"/><name val=\"{1}\"/>", videz.Velikost, SecurityElement.Escape(videz.Pisava ?? "Calibri"));
            // Without a header colour, fill 2 is empty, so header styles 6 to 11 look the same as
            // 0 to 5.
            string glavaPolnilo = videz.BarvaGlave == null ? "<patternFill patternType=\"none\"/>"
                : "<patternFill patternType=\"solid\"><fgColor rgb=\"" + videz.BarvaGlave + "\"/><bgColor indexed=\"64\"/></patternFill>";
            // 164 is the first id free for custom number formats; without a custom format, number
            // cells use built-in 0 (General).
            int oblika = videz.OblikaStevil == null ? 0 : 164;
            var xf = new StringBuilder();
            // The nesting makes each xf's position equal fill * 6 + kind * 2 + bold, which is
            // exactly slog. The kinds are text (format 0), number (oblika) and code (format 1).
            // Example: a bold number in the header gets 6 + 2 + 1 = 9, with numFmtId oblika,
            // fontId 1 and fillId 2. Twelve entries result, matching the count written below.
            foreach (int polnilo in new[] { 0, 2 })
                foreach (int stevilo in new[] { 0, oblika, 1 })
                    foreach (int krepko in new[] { 0, 1 })
                        xf.AppendFormat(V, "<xf numFmtId=\"{0}\" fontId=\"{1}\" fillId=\"{2}\" borderId=\"0\" xfId=\"0\"{3}/>",
                            stevilo, krepko, polnilo, (stevilo > 0 ? " applyNumberFormat=\"1\"" : "") + (polnilo > 0 ? " applyFill=\"1\"" : "") + (krepko > 0 ? " applyFont=\"1\"" : ""));
            // The first two fills are the none and gray125 entries that Excel reserves, so the
            // header fill sits at index 2.
            string slogi = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + (oblika > 0 ? "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"" + SecurityElement.Escape(videz.OblikaStevil) + "\"/></numFmts>" : "")
                + "<fonts count=\"2\"><font>" + pisava + "</font><font><b/>" + pisava + "</font></fonts>"
                + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill><fill>" + glavaPolnilo + "</fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"12\">" + xf + "</cellXfs>"
                + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";

            const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string P = "http://schemas.openxmlformats.org/package/2006/relationships";
            // The rId1 named in workbook.xml must match the rId1 in workbook.xml.rels, which
            // points to the sheet; rId2 there links the styles part.
            Zip(pot, new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + P + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + R + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + R + "\">"
                    + "<sheets><sheet name=\"" + SecurityElement.Escape(ime) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + P + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"" + R + "/styles\" Target=\"styles.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = list_.ToString(),
                ["xl/styles.xml"] = slogi,
            }, null);
        }

        /// <summary>Zapiše paket ZIP: besedilni deli v UTF-8 in binarni (slike) kot so.</summary>
        internal static void Zip(string pot, IDictionary<string, string> deli, IDictionary<string, byte[]> binarni)
        {
            // FileMode.Create replaces an existing file. The archive is disposed before the
            // stream, and disposing it writes the ZIP central directory.
            using var tok = new FileStream(pot, FileMode.Create);
            using var zip = new ZipArchive(tok, ZipArchiveMode.Create);
            // Text parts are written as UTF-8 without a byte-order mark. Each entry stream is
            // closed before the next entry is created, since Create mode allows one open entry at
            // a time.
            foreach (var d in deli)
                using (var w = new StreamWriter(zip.CreateEntry(d.Key).Open(), new UTF8Encoding(false)))
                    w.Write(d.Value);
            // Binary parts are optional; Zapisi passes null here.
            if (binarni != null)
                foreach (var d in binarni)
                    using (var s = zip.CreateEntry(d.Key).Open())
                        s.Write(d.Value, 0, d.Value.Length);
        }
    }
}
