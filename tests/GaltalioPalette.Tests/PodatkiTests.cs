/*
 * Checks the .xlsx and .docx writers by opening each result as a zip, parsing its XML parts with
 * Del and comparing them element by element. D96Wgs bounds and zoom and Podatki.Slovar on drawing
 * entities are checked directly. Each test writes to a unique temporary path and deletes it in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests
{
    /// <summary>Zapis .xlsx in .docx, D96Wgs in Podatki.Slovar.</summary>
    public class PodatkiTests
    {
        /// <summary>
        /// Opens one entry of an Office package and parses it as XML; a missing entry makes
        /// GetEntry return null, so the Open call throws.
        /// </summary>
        internal static XDocument Del(string pot, string ime)
        {
            using var zip = ZipFile.OpenRead(pot);
            using var s = zip.GetEntry(ime).Open();
            return XDocument.Load(s);
        }

        /// <summary>
        /// SpreadsheetML and WordprocessingML main namespaces; a lookup without the namespace finds
        /// no elements.
        /// </summary>
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        [Fact]
        public void Xlsx_GlavaVsotaPraznaCelicaInVisine()
        {
            string pot = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            // The rows are a bold header, a row with a label and a number, and a row whose first
            // cell is null and whose second is a SUM formula with its computed value.
            var vrstice = new List<IList<Celica>>
            {
                new List<Celica> { Celica.Tekst("Parcela", true), Celica.Tekst("Dolzina", true) },
                new List<Celica> { Celica.Oznaka("12/3"), Celica.Stev(4.25) },
                new List<Celica> { null, Celica.Sesteto("SUM(B2:B2)", 4.25) },
            };
            // The arguments are column widths 14 and 9.5, a style with a font, a number format and
            // no grid, and row heights in which 0 means the default height.
            Xlsx.Zapisi(pot, "Krizanja trase z GJI in vodotoki", new[] { 14.0, 9.5 }, vrstice,
                new Videz { Pisava = "Arial Narrow", OblikaStevil = "0.0", Mreza = false }, new[] { 0, 30.0, 0 });
            try
            {
                var list = Del(pot, "xl/worksheets/sheet1.xml");
                var r = list.Descendants(S + "row").ToList();
                Assert.Equal("30", (string)r[1].Attribute("ht"));
                // Only a nonzero height writes the 'ht' attribute.
                Assert.Null(r[0].Attribute("ht"));
                Assert.Equal("14", (string)list.Descendants(S + "col").First().Attribute("width"));
                // The label is stored in the cell itself, so its value reads back exactly as
                // '12/3'.
                Assert.Equal("12/3", r[1].Element(S + "c").Value);
                // Null celica se ne zapiše; vsota ima formulo in izračunano vrednost.
                var vsota = Assert.Single(r[2].Elements(S + "c"));
                // The null cell is not written, and the formula cell still gets the reference B3:
                // column index 1, row 3.
                Assert.Equal("B3", (string)vsota.Attribute("r"));
                Assert.Equal("SUM(B2:B2)", vsota.Element(S + "f").Value);
                Assert.Equal("4.25", vsota.Element(S + "v").Value);
                Assert.Equal("0", (string)list.Descendants(S + "sheetView").Single().Attribute("showGridLines"));

                // Slog glave: krepko in polnilo; vsota: krepko in oblika "0.0".
                var slogi = Del(pot, "xl/styles.xml");
                var xf = slogi.Descendants(S + "cellXfs").Single().Elements(S + "xf").ToList();
                // A cell's 's' index points into cellXfs; the header style uses fontId 1, the bold
                // font, and a fill with the grey colour.
                var glava = xf[(int)r[0].Element(S + "c").Attribute("s")];
                Assert.Equal("1", (string)glava.Attribute("fontId"));
                Assert.Equal("FFD9D9D9", (string)slogi.Descendants(S + "fill").ElementAt((int)glava.Attribute("fillId")).Descendants(S + "fgColor").Single().Attribute("rgb"));
                var sv = xf[(int)vsota.Attribute("s")];
                Assert.Equal("1", (string)sv.Attribute("fontId"));
                // The custom number format is found by the numFmtId that the sum style uses.
                Assert.Equal("0.0", (string)slogi.Descendants(S + "numFmt").Single(f => (string)f.Attribute("numFmtId") == (string)sv.Attribute("numFmtId")).Attribute("formatCode"));
                Assert.Equal("Arial Narrow", (string)slogi.Descendants(S + "name").First().Attribute("val"));
                // Excel zavrne ime lista, daljše od 31 znakov.
                Assert.Equal("Krizanja trase z GJI in vodotok", (string)Del(pot, "xl/workbook.xml").Descendants(S + "sheet").Single().Attribute("name"));
                // Stolpec is zero-based: 2 gives C, and 27 gives AB because indexes 0 to 25 use
                // single letters.
                Assert.Equal("C", Xlsx.Stolpec(2));
                Assert.Equal("AB", Xlsx.Stolpec(27));
            }
            finally { File.Delete(pot); }
        }

        [Fact]
        public void Docx_TabelaPrelomSlikaInManjkajocaSlika()
        {
            // An isolated folder holds the image and the document and is removed in finally.
            string mapa = Directory.CreateTempSubdirectory().FullName;
            string slika = Path.Combine(mapa, "01_12.png"), pot = Path.Combine(mapa, "spis.docx");
            // Glava PNG: širina 200, višina 100 (IHDR).
            var png = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 200, 0, 0, 0, 100 }.CopyTo(png, 0);
            File.WriteAllBytes(slika, png);
            // Sirine become the gridCol widths unchanged.
            var tabela = new DocxTabela { Sirine = new[] { 1000, 2500 } };
            // Size 9 is written in half-points as 18.
            tabela.Vrstice.Add(new DocxVrstica { Celice = new[] { "KO", "Parcela" }, Krepko = true, Senca = "D9D9D9", Velikost = 9 });
            tabela.Vrstice.Add(new DocxVrstica { Celice = new[] { "1234" } });
            // The parts are a heading, a table, a page break, an existing image, a missing image
            // and an empty paragraph; every part except the table becomes a paragraph, and sectPr
            // closes the body.
            Docx.Zapisi(pot, new List<DocxDel> { new DocxNaslov { Besedilo = "POPIS" }, tabela, new DocxPrelom(),
                new DocxSlika { Pot = slika, SirinaCm = 10 }, new DocxSlika { Pot = Path.Combine(mapa, "ni.png"), SirinaCm = 10 }, new DocxOdstavek() });
            try
            {
                var telo = Del(pot, "word/document.xml").Root.Element(W + "body").Elements().ToList();
                Assert.Equal(new[] { "p", "tbl", "p", "p", "p", "p", "sectPr" }, telo.Select(e => e.Name.LocalName));
                Assert.Equal("POPIS", telo[0].Value);
                Assert.Equal(new[] { "1000", "2500" }, telo[1].Descendants(W + "gridCol").Select(g => (string)g.Attribute(W + "w")));
                var vrste = telo[1].Elements(W + "tr").ToList();
                Assert.Equal("D9D9D9", (string)vrste[0].Descendants(W + "shd").First().Attribute(W + "fill"));
                Assert.Equal("18", (string)vrste[0].Descendants(W + "sz").First().Attribute(W + "val"));
                Assert.NotEmpty(vrste[0].Descendants(W + "b"));
                // Krajša vrstica dobi prazne celice do števila stolpcev.
                Assert.Equal(new[] { "1234", "" }, vrste[1].Elements(W + "tc").Select(c => c.Value));
                Assert.Equal("page", (string)telo[2].Descendants(W + "br").Single().Attribute(W + "type"));
                var obseg = telo[3].Descendants().Single(e => e.Name.LocalName == "extent");
                // Extents are in EMU, 360000 per cm: a width of 10 cm gives 3600000, and the 200
                // by 100 pixel ratio halves that for the height.
                Assert.Equal(("3600000", "1800000"), ((string)obseg.Attribute("cx"), (string)obseg.Attribute("cy")));
                // Manjkajoča slika pusti prazen odstavek.
                Assert.False(telo[4].HasElements);
                using var zip = ZipFile.OpenRead(pot);
                // The image is copied byte for byte into word/media and linked from the
                // relationships part.
                Assert.Equal(png, new BinaryReader(zip.GetEntry("word/media/slika1.png").Open()).ReadBytes(100));
                Assert.Contains("media/slika1.png", Del(pot, "word/_rels/document.xml.rels").ToString());
            }
            finally { Directory.Delete(mapa, true); }
        }

        [Fact]
        public void D96Wgs_ObsegInPovecava()
        {
            // Metre coordinates in the D96 range count as inside, while degree values do not.
            Assert.True(D96Wgs.VSloveniji(461000, 101000));
            Assert.False(D96Wgs.VSloveniji(14.5, 46.05));
            // 800 m na 46° = 1 m na piko v oknu 800 pik: 156543·cos 46° / 1 = 2^16,7.
            Assert.Equal(16, D96Wgs.PovecavaGoogle(800, 100, 46));
            // A zero extent gives the largest level, 19, and a huge extent clamps to 0.
            Assert.Equal(19, D96Wgs.PovecavaGoogle(0, 0, 46));
            Assert.Equal(0, D96Wgs.PovecavaGoogle(1e9, 1e9, 46));
        }

        [Fact]
        public void Slovar_KljuciBrezVelikihCrkPrviOstane()
        {
            var r = new Risba();
            // Attributes are 'key=value' strings: keys compare without case and the first one
            // wins, so 'vir=drugi' is dropped; an empty key is skipped and values are trimmed.
            var z = r.Dodaj(new Line(Point3d.Origin, new Point3d(1, 0, 0)), "0", "VIR=GALTALIO_KANAL", "vir=drugi", "=brez kljuca", "IME= J1 ");
            var brez = r.Dodaj(new Line(Point3d.Origin, new Point3d(0, 1, 0)), "0");
            var p = Podatki.Slovar(z);
            Assert.Equal("GALTALIO_KANAL", p["vir"]);
            Assert.Equal("J1", p["Ime"]);
            Assert.Equal(2, p.Count);
            // An entity without attributes gives an empty dictionary.
            Assert.Empty(Podatki.Slovar(brez));
        }
    }
}
