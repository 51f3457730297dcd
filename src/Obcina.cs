using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galtalio
{
    /// <summary>
    /// Ena vrstica šifranta katastrskih občin STAT.
    /// </summary>
    public class Obcina
    {
        public int Sifra { get; set; }
        public string Ime { get; set; } = "";

        /// <summary>Šifra in ime z velikimi črkami, za prikaz.</summary>
        public string Prikaz => Sifra + " - " + (Ime ?? "").Trim().ToUpperInvariant();

        /// <summary>Ime z veliko začetnico vsake besede (besede ločijo presledek, vezaj
        /// in pika). Če ime že vsebuje male črke, ga pustimo pri miru.</summary>
        public static string Lepo(string ime)
        {
            // Null, empty or blank input gives "".
            if (string.IsNullOrWhiteSpace(ime)) return "";
            string v = ime.Trim();
            // Any lowercase letter means the casing is kept. Only all-caps names are rewritten.
            if (v.Any(char.IsLower)) return v;              // ze pravilno zapisano
            StringBuilder sb = new StringBuilder(v.Length);
            bool novaBeseda = true;
            foreach (char c in v)
            {
                // A space, hyphen or dot starts a new word. Example: "DOLENJA VAS-BREG" becomes
                // "Dolenja Vas-Breg".
                if (c == ' ' || c == '-' || c == '.')
                { sb.Append(c); novaBeseda = true; continue; }
                sb.Append(novaBeseda ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                novaBeseda = false;
            }
            return sb.ToString();
        }

        /// <summary>Že poenostavljeno ime (brez šumnikov, velike črke).</summary>
        internal string IskalnoIme = "";
    }

    /// <summary>
    /// Šifrant katastrskih občin, prebran iz datoteke kaprostor\ko.json.
    ///
    /// Iskanje je po šifri ali delu imena, brez razlikovanja velikih in malih črk
    /// ter šumnikov.
    /// </summary>
    public static class KoSeznam
    {
        /// <summary>
        /// Šifra občine iz niza oblike "1299 - Dolenja vas"; sicer vrne obrezan niz.
        /// </summary>
        public static string SamoSifra(string niz)
        {
            Match m = Sestavljeno.Match(niz ?? "");
            // Example: "1299 - Dolenja vas" gives "1299". Text that is not composite is returned
            // trimmed.
            return m.Success ? m.Groups[1].Value : (niz ?? "").Trim();
        }

        public static string Pot() { return Path.Combine(Katalog.Koren(), "kaprostor", "ko.json"); }

        public static bool Obstaja() { return File.Exists(Pot()); }

        private static List<Obcina> _seznam;

        public static List<Obcina> Vse()
        {
            // The cached list is returned even when empty, so a missing or bad file stays empty
            // until Pozabi.
            if (_seznam != null) return _seznam;
            List<Obcina> seznam = new List<Obcina>();
            try
            {
                string pot = Pot();
                if (File.Exists(pot))
                {
                    List<Obcina> z = Json.BeriSeznam<Obcina>(File.ReadAllText(pot));
                    if (z != null)
                        seznam = z.Where(k => k != null && k.Sifra > 0 && !string.IsNullOrWhiteSpace(k.Ime)).ToList();
                }
            }
            catch (JsonNapaka) { /* neveljavna json datoteka; občine pač ni */ }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Search keys are built once per load, so each search compares prepared strings.
            foreach (Obcina k in seznam) k.IskalnoIme = Poenostavi(k.Ime);
            return _seznam = seznam;
        }

        /// <summary>Pozabi predpomnilnik.</summary>
        public static void Pozabi() { _seznam = null; }

        /// <summary>Občine, ki ustrezajo nizu (šifra ali del imena). Če je niz prazen,
        /// vrne prvih toliko občin.</summary>
        public static List<Obcina> Isci(string niz, int najvec = 40)
        {
            List<Obcina> vse = Vse();
            if (vse.Count == 0) return new List<Obcina>();

            niz = (niz ?? "").Trim();
            // An empty query returns the first entries in file order.
            if (niz.Length == 0) return vse.Take(najvec).ToList();

            // Celotno ujemanje niza daje prednost po šifri, ne po imenu
            Match celotno = Sestavljeno.Match(niz);
            // A composite query keeps only its code, so "1299 - x" searches by code.
            if (celotno.Success) niz = celotno.Groups[1].Value;

            string iskano = Poenostavi(niz);
            bool samoSt = niz.All(char.IsDigit);

            // Digits match as a code prefix, with shorter codes first. Example: "12" gives 12,
            // then 120–129, then 1200 and longer. Within one length, codes sort in ascending
            // order.
            IEnumerable<Obcina> zadeli = samoSt
                ? vse.Where(k => k.Sifra.ToString(CultureInfo.InvariantCulture).StartsWith(niz, StringComparison.Ordinal))
                     .OrderBy(k => k.Sifra.ToString(CultureInfo.InvariantCulture).Length)
                     .ThenBy(k => k.Sifra)
                : vse.Where(k => k.IskalnoIme.Contains(iskano))
                     .OrderBy(k => k.IskalnoIme.StartsWith(iskano, StringComparison.Ordinal) ? 0 : 1)
                     .ThenBy(k => k.IskalnoIme, StringComparer.Ordinal);

            return zadeli.Take(najvec).ToList();
        }

        /// <summary>Natančen zadetek po šifri ali celotnem imenu.</summary>
        public static Obcina Tocno(string niz)
        {
            niz = (niz ?? "").Trim();
            if (niz.Length == 0) return null;
            List<Obcina> vse = Vse();

            Match cel = Sestavljeno.Match(niz);
            if (cel.Success)
            {
                // Tries the code first. If it is unknown, falls back to an exact match on the name
                // part.
                if (int.TryParse(cel.Groups[1].Value, out int s1))
                {
                    Obcina z1 = vse.FirstOrDefault(k => k.Sifra == s1);
                    if (z1 != null) return z1;
                }
                string imeZa = Poenostavi(cel.Groups[2].Value);
                return vse.FirstOrDefault(k => k.IskalnoIme == imeZa);
            }
            // Plain digits are matched by code only, never by name.
            if (niz.All(char.IsDigit) && int.TryParse(niz, out int s))
                return vse.FirstOrDefault(k => k.Sifra == s);

            string iskano = Poenostavi(niz);
            return vse.FirstOrDefault(k => k.IskalnoIme == iskano);
        }

        /// <summary>Velikih in malih črk ter šumnikov ne razlikuje ("Logaška"/"Logaska",
        /// "Češnjice"/"Cesnjice").</summary>
        public static string Poenostavi(string besedilo)
        {
            if (string.IsNullOrEmpty(besedilo)) return "";
            // Uppercasing, then FormD, splits letters such as "Č" into a base letter and a
            // combining mark. The mark is then dropped, so "Češnjice" becomes "CESNJICE".
            string n = besedilo.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static readonly Regex Sestavljeno =
            new Regex(@"^\s*(\d{1,6})\s*[-\u2013\u2014\u00B7\.]\s*(\S.*)$", RegexOptions.Compiled);
    }
}
