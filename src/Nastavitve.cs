/*
 * Program settings, stored as JSON in nastavitve.json under the folder from Katalog.Koren. Preberi
 * loads them and replaces null lists and out-of-range numbers with the defaults. If the file is
 * missing or reading it fails with a JSON, I/O or access error, it returns a fresh default object
 * instead. Zapisi writes the whole object back and ignores I/O and access errors. ZapomniUvoz and
 * ZapomniKo maintain lists with the newest entry first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace Galtalio;

/// Trajne nastavitve, shranjene v datoteki nastavitve.json.
public class Nastavitve
{
    public string Ko { get; set; } = "";
    public string Parcela { get; set; } = "";
    public double Rob { get; set; } = 100;
    public bool Zoom { get; set; } = true;
    public List<string> ZadnjeKo { get; set; } = new();
    public List<string> Sloji { get; set; } = new();
    /// Zadnji uvozi kot vrstice "KO<TAB>PARCELE<TAB>ROB". Nove so spredaj, enake
    /// se izločijo.
    public List<string> Nedavni { get; set; } = new();
    private const int NajvecNedavnih = 5;
    /// Zapomni si uvoz. Novi so spredaj, že znani se izločijo, seznam se skrajša.
    public void ZapomniUvoz(string ko, string parcele, double rob)
    {
        if (string.IsNullOrWhiteSpace(ko) || string.IsNullOrWhiteSpace(parcele)) return;
        // Rob is written with invariant culture and at most two decimals: 12.345 becomes "12.35"
        // and 100 becomes "100".
        var v = ko.Trim() + "\t" + parcele.Trim() + "\t" + rob.ToString("0.##", CultureInfo.InvariantCulture);
        var kljuc = ko.Trim() + "\t" + parcele.Trim();
        // An older entry matches on cadastral unit plus parcels regardless of its Rob value,
        // ignoring case. So "A\tB\t50" replaces "a\tb\t100", and then at most five entries are
        // kept.
        Nedavni = new[] { v }.Concat(Nedavni.Where(n => !n.StartsWith(kljuc + "\t", StringComparison.OrdinalIgnoreCase)))
                             .Take(NajvecNedavnih).ToList();
    }

    public void ZapomniKo(string ko)
    {
        if (string.IsNullOrWhiteSpace(ko)) return;
        ko = ko.Trim();
        // Matching ignores case, so "Ljubljana" replaces "LJUBLJANA" rather than adding a second
        // entry.
        ZadnjeKo = new[] { ko }.Concat(ZadnjeKo.Where(k => !string.Equals(k, ko, StringComparison.OrdinalIgnoreCase)))
                               .Take(NajvecKo).ToList();   // največ 8 zadnjih, spredaj je najnovejša
    }

    public bool VD48 { get; set; }
    public int Regija { get; set; }

    // ---------- teren ----------
    public bool Plastnice { get; set; } = true;
    public double Ekvidistanca { get; set; } = 1.0;
    public int GlavnaVsaka { get; set; } = 5;
    public double KoteRazmik { get; set; } = 20.0;
    public bool Kote { get; set; } = false;
    public double KoteRaztros { get; set; } = 0.0;
    public bool Teren3d { get; set; }
    public double TerenMreza { get; set; } = 1.0;
    // ---------- profil ----------
    /// Nastavitve profila terena.
    public int ProfilMeriloH { get; set; } = 100;
    public int ProfilMeriloV { get; set; } = 100;
    public double ProfilRazmik { get; set; } = 5.0;
    public double ProfilVisina { get; set; } = 0.35;
    public bool ProfilSamodejnaVisina { get; set; } = true;
    public bool ProfilKrizanja { get; set; } = true;
    public bool ProfilParcele { get; set; } = true;
    public bool ProfilStavbe { get; set; } = true;
    public bool ProfilKoteNaTerenu { get; set; } = true;
    /// Naziv, predpona in opomba profila.
    public string ProfilNaziv { get; set; } = "P1";
    public string ProfilPredpona { get; set; } = "";
    public string ProfilOpomba { get; set; } = "";
    public bool TerenGlajenje { get; set; } = true;
    public double TerenVisinaTeksta { get; set; } = 1.2;

    private const int NajvecKo = 8;
    public static string Pot() => Path.Combine(Katalog.Koren(), "nastavitve.json");

    public static Nastavitve Preberi()
    {
        try
        {
            var p = Pot();
            if (File.Exists(p))
            {
                // A null result from Json.Beri falls through to the defaults.
                var n = Json.Beri<Nastavitve>(File.ReadAllText(p));
                if (n != null)
                {
                    // The JSON can set lists to null explicitly, so they are restored here.
                    n.ZadnjeKo ??= new List<string>();
                    n.Sloji ??= new List<string>();
                    n.Nedavni ??= new List<string>();
                    if (n.Rob <= 0) n.Rob = 100;
                    if (n.Ekvidistanca <= 0) n.Ekvidistanca = 1.0;
                    if (n.GlavnaVsaka < 1) n.GlavnaVsaka = 5;
                    if (n.KoteRazmik <= 0) n.KoteRazmik = 20.0;
                    // KoteRaztros must lie within 0 to 1.
                    if (n.KoteRaztros < 0 || n.KoteRaztros > 1) n.KoteRaztros = 0.0;
                    if (n.TerenMreza <= 0) n.TerenMreza = 1.0;
                    if (n.TerenVisinaTeksta <= 0) n.TerenVisinaTeksta = 1.2;
                    if (string.IsNullOrWhiteSpace(n.ProfilNaziv)) n.ProfilNaziv = "P1";
                    n.ProfilPredpona ??= ""; n.ProfilOpomba ??= "";
                    if (n.ProfilMeriloH < 1) n.ProfilMeriloH = 100;
                    if (n.ProfilMeriloV < 1) n.ProfilMeriloV = 100;
                    // A spacing of 0 is allowed here, unlike the other values, which must be
                    // positive.
                    if (n.ProfilRazmik < 0) n.ProfilRazmik = 5.0;
                    if (n.ProfilVisina <= 0) n.ProfilVisina = 0.35;
                    return n;
                }
            }
        }
        catch (JsonNapaka) { }     // okvarjen zapis = privzete nastavitve
        catch (IOException) { }
        catch (System.UnauthorizedAccessException) { }
        return new Nastavitve();
    }

    public void Zapisi()
    {
        // Overwrites the whole file each time.
        try { File.WriteAllText(Pot(), Json.Zapisi(this, true)); }
        catch (IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }
}
