/*
 * Holds one profile's settings, origin, route text and points, and converts them to and from
 * NastavitveProfila and a line-based text format. Zapisi writes a header line followed by one key,
 * tab, value line per property and one "t" line per point, using invariant numbers with up to four
 * decimals. Preberi reads that text back by key, so property lines may come in any order. It falls
 * back to defaults for unparsable numbers, ignores unknown keys, and returns null when the header
 * or the name is missing. Profili stores this text in an Xrecord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>
    /// Celoten zapis enega vzdolžnega profila: nastavitve, izhodišče, trasa in izmerjene točke,
    /// z zapisom v besedilo in branjem iz njega.
    /// </summary>
    public class ZapisProfila
    {
        /// <summary>Naš žig na začetku besedila — po njem Preberi prepozna zapis.</summary>
        public const string Glava = "GALTALIO-PROFIL";

        /// <summary>Različica zapisa.</summary>
        public const int Razlicica = 1;

        public string Naziv { get; set; } = "";

        public string Opomba { get; set; } = "";

        public string Predpona { get; set; } = "";

        public int MeriloH { get; set; } = 100;

        public int MeriloV { get; set; } = 100;
        public double Razmik { get; set; } = 5.0;

        public double VisinaPisave { get; set; } = 0.35;

        public bool Krizanja { get; set; } = true;

        public bool Parcele { get; set; } = true;

        public bool Stavbe { get; set; } = true;
        public bool KoteNaTerenu { get; set; } = true;

        /// <summary>Spodnja višina izrisa v metrih; null, če ni podana.</summary>
        public double? ZOd { get; set; }

        /// <summary>Zgornja višina izrisa v metrih; null, če ni podana.</summary>
        public double? ZDo { get; set; }

        public string Trasa { get; set; } = "";
        /// <summary>Koordinati izhodišča profila.</summary>
        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>Izhodišče profila kot točka.</summary>
        public Point3d Izhodisce => new Point3d(X, Y, 0.0);

        public double Odtis { get; set; }

        public bool Dmr { get; set; }

        /// <summary>Odtis terena; null, če ga ni.</summary>
        public string OdtisTerena { get; set; }

        public List<TockaProfila> Tocke { get; set; } = new List<TockaProfila>();

        /// <summary>Stacionaže točk, ki so označene kot stacionaže.</summary>
        public List<double> Stacionaze()
        {
            // Keeps the order of Tocke; only points marked as stations contribute.
            return Tocke.Where(t => t.JeStacionaza)
                        .Select(t => t.Stacionaza)
                        .ToList();
        }

        /// <summary>Nastavitve, iz katerih je zapis sestavljen — brez točk in izhodišča.</summary>
        public NastavitveProfila Nastavitve() => new NastavitveProfila
        {
            Naziv = Naziv,
            Opomba = Opomba,
            Predpona = Predpona,
            MeriloH = MeriloH,
            MeriloV = MeriloV,
            Razmik = Razmik,
            Visina = VisinaPisave,
            OznaciKrizanja = Krizanja,
            OznaciParcele = Parcele,
            OznaciStavbe = Stavbe,
            KoteNaTerenu = KoteNaTerenu,
            ZOd = ZOd,
            ZDo = ZDo,
            Dmr = Dmr,
        };

        /// <summary>Zapis iz nastavitev, izhodišča in točk.</summary>
        public static ZapisProfila IzNastavitev(
            NastavitveProfila n, Point3d izhodisce, string trasa, double odtis,
            IList<TockaProfila> tocke, string odtisTerena = null) => new ZapisProfila
            {
                Naziv = n.Naziv,
                Opomba = n.Opomba,
                Predpona = n.Predpona,
                MeriloH = n.MeriloH,
                MeriloV = n.MeriloV,
                Razmik = n.Razmik,
                VisinaPisave = n.Visina,
                Krizanja = n.OznaciKrizanja,
                Parcele = n.OznaciParcele,
                Stavbe = n.OznaciStavbe,
                KoteNaTerenu = n.KoteNaTerenu,
                ZOd = n.ZOd,
                ZDo = n.ZDo,
                Dmr = n.Dmr,
                X = izhodisce.X,
                Y = izhodisce.Y,
                Trasa = trasa ?? "",
                Odtis = odtis,
                OdtisTerena = odtisTerena,
                Tocke = new List<TockaProfila>(tocke ?? new List<TockaProfila>()),
            };

            /// <summary>
            /// The invariant culture keeps '.' as the decimal separator, so text written under a
            /// locale that uses ',' still parses on any machine.
            /// </summary>
            private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Tabs and line breaks are the field and line separators, so they become spaces before
        /// trimming. Example: " a\tb\n" becomes "a b".
        /// </summary>
        private static string Cisto(string besedilo) =>
            (besedilo ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>
        /// Numbers are rounded to four decimals, so 1.23456 is stored as "1.2346" and a round trip
        /// loses finer precision. A missing height or DMR height is written as "-".
        /// </summary>
        public string Zapisi()
        {
            var s = new StringBuilder();
            s.Append(Glava).Append('\t').Append(Razlicica).Append('\n');
            s.Append("naziv\t").Append(Cisto(Naziv)).Append('\n');
            s.Append("opomba\t").Append(Cisto(Opomba)).Append('\n');
            s.Append("predpona\t").Append(Cisto(Predpona)).Append('\n');
            s.Append("meriloH\t").Append(MeriloH.ToString(Inv)).Append('\n');
            s.Append("meriloV\t").Append(MeriloV.ToString(Inv)).Append('\n');
            s.Append("razmik\t").Append(Razmik.ToString("0.####", Inv)).Append('\n');
            s.Append("visina\t").Append(VisinaPisave.ToString("0.####", Inv)).Append('\n');
            s.Append("krizanja\t").Append(Krizanja ? "1" : "0").Append('\n');
            s.Append("parcele\t").Append(Parcele ? "1" : "0").Append('\n');
            s.Append("stavbe\t").Append(Stavbe ? "1" : "0").Append('\n');
            s.Append("koteteren\t").Append(KoteNaTerenu ? "1" : "0").Append('\n');
            s.Append("zod\t").Append(ZOd.HasValue ? ZOd.Value.ToString("0.####", Inv) : "").Append('\n');
            s.Append("zdo\t").Append(ZDo.HasValue ? ZDo.Value.ToString("0.####", Inv) : "").Append('\n');
            s.Append("x\t").Append(X.ToString("0.####", Inv)).Append('\n');
            s.Append("y\t").Append(Y.ToString("0.####", Inv)).Append('\n');
            s.Append("trasa\t").Append(Cisto(Trasa)).Append('\n');
            s.Append("odtis\t").Append(Odtis.ToString("0.####", Inv)).Append('\n');
            s.Append("dmr\t").Append(Dmr ? "1" : "0").Append('\n');
            // The teren line is left out when OdtisTerena is null, so reading keeps null. An empty
            // string is written as an empty value and read back as "".
            if (OdtisTerena != null)
                s.Append("teren\t").Append(Cisto(OdtisTerena)).Append('\n');
            foreach (var t in Tocke)
            {
                s.Append("t\t")
                 .Append(t.Stacionaza.ToString("0.####", Inv)).Append('\t')
                 .Append(t.Lega.X.ToString("0.####", Inv)).Append('\t')
                 .Append(t.Lega.Y.ToString("0.####", Inv)).Append('\t')
                 .Append(t.ImaVisino ? t.Visina.ToString("0.####", Inv) : "-").Append('\t')
                 .Append(Cisto(t.Naziv)).Append('\t')
                 .Append(t.Lomna ? "L" : "")
                 .Append('\t')
                 .Append(t.ImaDmr ? t.VisinaDmr.ToString("0.####", Inv) : "-")
                 .Append('\n');
            }
            return s.ToString();
        }

        public static ZapisProfila Preberi(string besedilo)
        {
            if (string.IsNullOrWhiteSpace(besedilo)) return null;
            // Only CRLF is normalised; a lone CR stays inside its line.
            var vrstice = besedilo.Replace("\r\n", "\n").Split('\n');
            // Only the header prefix is matched, so the version number after the tab is not read.
            if (vrstice.Length == 0 || !vrstice[0].StartsWith(Glava, StringComparison.Ordinal)) return null;
            var z = new ZapisProfila();
            foreach (var vrstica in vrstice.Skip(1))
            {
                // Skips empty lines, including the one after the final '\n'.
                if (vrstica.Length == 0) continue;
                var p = vrstica.Split('\t');
                var kljuc = p[0];
                // Only the second field is used. Cisto keeps tabs out of values, so no value is
                // cut short.
                var vrednost = p.Length > 1 ? p[1] : "";
                switch (kljuc)
                {
                    case "naziv": z.Naziv = vrednost; break;
                    case "opomba": z.Opomba = vrednost; break;
                    case "predpona": z.Predpona = vrednost; break;
                    // Unparsable text keeps the written default. For example, "1.5" fails the
                    // integer parse and gives 100.
                    case "meriloH": z.MeriloH = Celo(vrednost, 100); break;
                    case "meriloV": z.MeriloV = Celo(vrednost, 100); break;
                    case "razmik": z.Razmik = Stevilo(vrednost, 5.0); break;
                    case "visina": z.VisinaPisave = Stevilo(vrednost, 0.35); break;
                    // Only "1" means true. A present line with any other value gives false, while
                    // an absent line keeps the default of true.
                    case "krizanja": z.Krizanja = vrednost == "1"; break;
                    case "parcele": z.Parcele = vrednost == "1"; break;
                    case "stavbe": z.Stavbe = vrednost == "1"; break;
                    case "koteteren": z.KoteNaTerenu = vrednost == "1"; break;
                    // An empty or unparsable value gives null, which matches how Zapisi writes a
                    // missing limit.
                    case "zod": z.ZOd = MorebitnoStevilo(vrednost); break;
                    case "zdo": z.ZDo = MorebitnoStevilo(vrednost); break;
                    case "x": z.X = Stevilo(vrednost, 0.0); break;
                    case "y": z.Y = Stevilo(vrednost, 0.0); break;
                    case "trasa": z.Trasa = vrednost; break;
                    case "odtis": z.Odtis = Stevilo(vrednost, 0.0); break;
                    case "dmr": z.Dmr = vrednost == "1"; break;
                    case "teren": z.OdtisTerena = vrednost; break;
                    case "t":
                        // A point line needs at least key, station, x, y and height. Shorter lines
                        // are dropped, and missing trailing fields give null Naziv, false Lomna
                        // and NaN VisinaDmr.
                        if (p.Length >= 5)
                        {
                            var t = new TockaProfila
                            {
                                Stacionaza = Stevilo(p[1], 0.0),
                                Lega = new Point3d(Stevilo(p[2], 0.0), Stevilo(p[3], 0.0), 0.0),
                                Visina = p[4] == "-" ? double.NaN : Stevilo(p[4], double.NaN),
                                Naziv = p.Length > 5 && p[5].Length > 0 ? p[5] : null,
                                Lomna = p.Length > 6 && p[6] == "L",
                                VisinaDmr = p.Length > 7 && p[7] != "-"
                                    ? Stevilo(p[7], double.NaN)
                                    : double.NaN,
                            };
                            z.Tocke.Add(t);
                        }
                        break;
                }
            }
            // A record without a name is rejected, so Profili.Preberi also returns null for it.
            return string.IsNullOrEmpty(z.Naziv) ? null : z;
        }

        private static int Celo(string besedilo, int privzeto) =>
            int.TryParse(besedilo, NumberStyles.Integer, Inv, out var v) ? v : privzeto;

        /// <summary>
        /// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        /// separators. For example, "1,5" fails and returns the default.
        /// </summary>
        private static double Stevilo(string besedilo, double privzeto) =>
            double.TryParse(besedilo, NumberStyles.Float, Inv, out var v) ? v : privzeto;

        /// <summary>Brez veljavnega števila vrne null.</summary>
        private static double? MorebitnoStevilo(string besedilo) =>
            double.TryParse(besedilo, NumberStyles.Float, Inv, out var v) ? v : (double?)null;
    }
}
