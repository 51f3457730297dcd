/*
 * Turns an ordered list of parts into the body of a WordprocessingML document and writes it as a
 * .docx package. One pass over the parts appends XML to the body, stores the bytes of each PNG
 * that exists on disk and adds an image relationship for it. The body then gets an A4 section, and
 * `Xlsx.Zip` writes the four XML parts together with the images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace Galtalio
{
    /// <summary>Del dokumenta .docx.</summary>
    public abstract class DocxDel { }

    /// <summary>Naslov (krepko, raven 1 v pregledu dokumenta).</summary>
    public sealed class DocxNaslov : DocxDel { public string Besedilo { get; set; } }

    /// <summary>Tabela; širine stolpcev v twipih (1/1440 palca).</summary>
    public sealed class DocxTabela : DocxDel
    {
        /// <summary>
        /// One width in twips per column. The length sets how many cells each row writes, and the
        /// sum sets the table width.
        /// </summary>
        public int[] Sirine { get; set; }
        public List<DocxVrstica> Vrstice { get; } = new List<DocxVrstica>();
    }

    /// <summary>Vrstica tabele; Senca je polnilo v hex (npr. "D9D9D9"), Velikost pisave v pt (0 = privzeta).</summary>
    public sealed class DocxVrstica
    {
        /// <summary>
        /// May be null or shorter than the column count: missing cells are written empty. Cells
        /// past the last column are dropped.
        /// </summary>
        public string[] Celice { get; set; }
        public bool Krepko { get; set; }
        public string Senca { get; set; }
        /// <summary>
        /// Given in points but written doubled, because w:sz counts half-points: 11 pt becomes
        /// w:val="22".
        /// </summary>
        public int Velikost { get; set; }
    }

    /// <summary>Prelom strani.</summary>
    public sealed class DocxPrelom : DocxDel { }

    /// <summary>Slika PNG, široka SirinaCm; višina po razmerju slike.</summary>
    public sealed class DocxSlika : DocxDel
    {
        /// <summary>
        /// When no file exists at this path, only an empty paragraph is written. The bytes are read
        /// as a PNG, with no check of the header.
        /// </summary>
        public string Pot { get; set; }
        /// <summary>
        /// Converted to EMU at 360000 per cm, so 16.5 cm becomes 5940000.
        /// </summary>
        public double SirinaCm { get; set; }
    }

    /// <summary>Prazen odstavek.</summary>
    public sealed class DocxOdstavek : DocxDel { }

    /// <summary>Zapis dokumenta .docx (System.IO.Compression in XML), pokončni A4.</summary>
    public static class Docx
    {
        /// <summary>
        /// W is the main body namespace. R serves both the relationship types and the r:embed
        /// attribute. P is the namespace of the .rels parts.
        /// </summary>
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string P = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Parts appear in the document in list order, and any part of an unhandled type becomes an
        /// empty paragraph.
        /// </summary>
        public static void Zapisi(string pot, List<DocxDel> deli)
        {
            // Invariant culture keeps numbers as plain digits, with no group separators, whatever
            // the user's locale.
            var V = CultureInfo.InvariantCulture;
            var telo = new StringBuilder();
            // Keys are paths inside the package. They are passed to Zip as binary entries, and the
            // png Default content type covers them.
            var slike = new Dictionary<string, byte[]>();
            // Holds only the image relationships; document.xml.rels is built from them alone.
            var rels = new StringBuilder();
            foreach (DocxDel del in deli)
            {
                // keepNext holds the heading on the same page as the next part. outlineLvl 0 puts
                // it at the top level of the navigation pane, and it is set bold at 12 pt.
                if (del is DocxNaslov n)
                    telo.Append("<w:p><w:pPr><w:keepNext/><w:spacing w:after=\"120\"/><w:outlineLvl w:val=\"0\"/></w:pPr>"
                        + Tek(n.Besedilo, true, 12) + "</w:p>");
                else if (del is DocxTabela t)
                {
                    // The table width is the sum of the columns in dxa (twips): { 3000, 6571 }
                    // gives 9571. A fixed layout makes Word keep the grid widths whatever the cell
                    // content.
                    telo.Append("<w:tbl><w:tblPr><w:tblW w:w=\"" + t.Sirine.Sum().ToString(V) + "\" w:type=\"dxa\"/><w:tblBorders>"
                        + string.Concat(new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(b => "<w:" + b + " w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>"))
                        + "</w:tblBorders><w:tblLayout w:type=\"fixed\"/></w:tblPr><w:tblGrid>"
                        + string.Concat(t.Sirine.Select(s => "<w:gridCol w:w=\"" + s.ToString(V) + "\"/>")) + "</w:tblGrid>");
                    foreach (DocxVrstica v in t.Vrstice)
                    {
                        telo.Append("<w:tr>");
                        // Cells follow the column count, not the row's cells. Each cell gets its
                        // column width, plus row shading only when Senca is set.
                        for (int i = 0; i < t.Sirine.Length; i++)
                            telo.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + t.Sirine[i].ToString(V) + "\" w:type=\"dxa\"/>"
                                + (string.IsNullOrEmpty(v.Senca) ? "" : "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + v.Senca + "\"/>")
                                + "</w:tcPr><w:p>" + Tek(v.Celice != null && i < v.Celice.Length ? v.Celice[i] : "", v.Krepko, v.Velikost) + "</w:p></w:tc>");
                        telo.Append("</w:tr>");
                    }
                    telo.Append("</w:tbl>");
                }
                else if (del is DocxPrelom)
                    telo.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                // Posnetek, ki ga ni, pusti prazen odstavek - prostor za sliko.
                else if (del is DocxSlika s && File.Exists(s.Pot))
                {
                    byte[] png = File.ReadAllBytes(s.Pot);
                    // Numbering starts at 1 and counts only images that were found. The same
                    // number ties together the relationship id rIdS, the media file name and the
                    // docPr id.
                    int st = slike.Count + 1;
                    slike["word/media/slika" + st + ".png"] = png;
                    rels.Append("<Relationship Id=\"rIdS" + st + "\" Type=\"" + R + "/image\" Target=\"media/slika" + st + ".png\"/>");
                    // Širina in višina iz glave IHDR (bajti 16-23, big-endian).
                    long sir = (long)(s.SirinaCm * 360000);
                    // Height equals the EMU width times the pixel height divided by the pixel
                    // width. A 1200 x 800 PNG at 16.5 cm gives 5940000 * 800 / 1200 = 3960000. The
                    // product is computed as long, and Math.Max stops a zero width from dividing
                    // by zero.
                    long vis = sir * ((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23])
                                   / Math.Max(1, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
                    // {0} and {1} fill both the inline extent and the shape size. {2} links
                    // r:embed to the relationship appended just above.
                    telo.AppendFormat(V, "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{0}\" cy=\"{1}\"/><wp:docPr id=\"{2}\" name=\"Slika {2}\"/>"
                        + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                        + "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"{2}\" name=\"slika{2}.png\"/><pic:cNvPicPr/></pic:nvPicPr>"
                        + "<pic:blipFill><a:blip r:embed=\"rIdS{2}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
                        + "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{0}\" cy=\"{1}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>"
                        + "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>", sir, vis, st);
                }
                else
                    telo.Append("<w:p/>");
            }

            // The root .rels points rId1 at word/document.xml. The page is 11906 x 16838 twips (A4
            // portrait), with header and footer 567 twips (1 cm) from the edge.
            Xlsx.Zip(pot, new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + P + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + R + "/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
                ["word/_rels/document.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + P + "\">" + rels + "</Relationships>",
                // A4 pokončno, robovi 2 cm: v 9638 twipov širine gresta tabeli Sluznost (9571) in slika 16,5 cm.
                ["word/document.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<w:document xmlns:w=\"" + W + "\" xmlns:r=\"" + R + "\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><w:body>"
                    + telo + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>",
            }, slike);
        }

        /// <summary>Tek besedila: krepko in velikost v pt (0 = privzeta).</summary>
        static string Tek(string besedilo, bool krepko, int velikost) =>
            "<w:r><w:rPr>" + (krepko ? "<w:b/>" : "") + (velikost > 0 ? "<w:sz w:val=\"" + (velikost * 2).ToString(CultureInfo.InvariantCulture) + "\"/>" : "")
            + "</w:rPr><w:t xml:space=\"preserve\">" + SecurityElement.Escape(besedilo ?? "") + "</w:t></w:r>";
    }
}
