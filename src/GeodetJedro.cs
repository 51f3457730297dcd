using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
// ============================================================================
//  GeodetJedro.cs — del geodetskega modula.
//  Čista logika brez AutoCAD in WPF: izbira kote, zbirna statistika,
//  nastavitve terena in izločanje osamelih točk.
namespace Galtalio;

public sealed class StatistikaKot
{
    public int Tock, BrezKote, Dvojnikov;
    public double Min, Max;
    public string Opis => Tock == 0 ? "brez kot"
        : $"{Tock} točk, {KanalJedro.Lepo(Min, 2)} – {KanalJedro.Lepo(Max, 2)} m"
          + (BrezKote > 0 ? $", brez kote {BrezKote}" : "") + (Dvojnikov > 0 ? $", dvojnikov {Dvojnikov}" : "");
}

/// <summary>En merilni blok s kotami: višina iz atributa ali iz Z vstavitve.</summary>
public sealed class MrezaTock
{
    public const string ZVstavitve = "";   // "kota bloka" — višina je Z vstavitve
    public string Kljuc = "";
    public string Ime = "";                // prikazno ime
    public string Blok = "";               // ime bloka
    public string Atribut = "";            // trenutna izbira ime atributa; "" = višina bloka
    public int Blokov;
    public double SirinaM, VisinaM;
    public System.Collections.Generic.Dictionary<string, StatistikaKot> Izbire = new(System.StringComparer.OrdinalIgnoreCase);
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double[]>> TockePoIzbiri = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An unknown choice returns a fresh empty statistic, not a stored one, so changes to it are
    /// lost.
    /// </summary>
    public StatistikaKot Izbrana => Izbire.TryGetValue(Atribut ?? "", out var s) ? s : new StatistikaKot();
    public System.Collections.Generic.List<double[]> IzbraneTocke => TockePoIzbiri.TryGetValue(Atribut ?? "", out var t) ? t : new();
    public string Naziv => Ime != "" ? Ime : Blok;
    public string Opis => $"blok {Blok} · {(Atribut == "" ? "Z vstavitve" : $"atribut {Atribut}")} · {Izbrana.Opis}";
}

/// <summary>Nastavitve terena: vir kot, način interpolacije, vrsta profila in
/// izločanje osamelih visokih točk.</summary>
public sealed class NastavitveTerena
{
    public string Vir = "CLSS"; // CLSS ali ime drugega vira
    public string Nacin = "LINEARNO";   // LINEARNO | NAJBLIZJA | NARAVNI
    public int K = 1;                   // do 50; K=1 = »najbližja točka«, več = IDW
    public double Potenca = 2;          // eksponent IDW; večji = strmejše na najbližjo točko
    public string Profil = "VZORCI";    // VZORCI | PAS
    public double Pas = 1.0;            // polovica širine pasu, m
    public bool Sum = false;            // privzeto izklopljeno
    public double SumDz = 1.0;          // višina nad mediano, od katere točka velja za osamelo (m)
    public double SumR = 5.0;           // polmer okolja, m
    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    public NastavitveTerena Kopija() => (NastavitveTerena)MemberwiseClone();

    public string[] Zapis() => new[] {
        "VIR=" + (Vir ?? "CLSS"), "NACIN=" + Nacin,
        "K=" + K.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "POTENCA=" + Potenca.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        "PROFIL=" + Profil,
        "PAS=" + Pas.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        "SUM=" + (Sum ? "1" : "0"),
        "SUM_DZ=" + SumDz.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        "SUM_R=" + SumR.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) };

    /// <summary>Prebere nastavitve iz iskalnika vrednosti po ključih zapisa.
    /// Manjkajoče ali neveljavne vrednosti ostanejo pri privzetih.</summary>
    public static NastavitveTerena Iz(System.Func<string, string> vrednost)
    {
        string V(string k) => vrednost(k) ?? "";
        double? D(string k) => double.TryParse(V(k), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        var t = new NastavitveTerena();
        if (V("VIR") != "") t.Vir = V("VIR");
        // Nacin must match one of Nacini exactly, including case.
        if (GeodetJedro.Nacini.Contains(V("NACIN"))) t.Nacin = V("NACIN");
        if (V("PROFIL") == "PAS") t.Profil = "PAS";
        // K velja od 1 naprej, zgornja meja je 50.
        if (int.TryParse(V("K"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var k) && k >= 1)
            t.K = Math.Min(k, 50);
        // A zero power is allowed and weights all neighbours equally; negative values keep the
        // default.
        if (D("POTENCA") is { } potenca && potenca >= 0) t.Potenca = potenca;
        if (D("PAS") is { } pas && pas > 0) t.Pas = pas;
        // SUM is reset on every read, so anything other than "1", including a missing key, turns
        // it off.
        t.Sum = V("SUM") == "1";
        if (D("SUM_DZ") is { } dz && dz > 0) t.SumDz = dz;
        if (D("SUM_R") is { } r && r > 0) t.SumR = r;
        return t;
    }

    /// <summary>Argumenti ukazne vrstice oblike
    /// --teren-nacin NAJBLIZJA --teren-k 1 --teren-potenca 2 --teren-profil PAS
    /// --teren-pas 1.5. Vir se ne poda.</summary>
    public string Argumenti() => " --teren-nacin " + Nacin
        + " --teren-k " + K.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + " --teren-potenca " + Potenca.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        + " --teren-profil " + Profil
        + " --teren-pas " + Pas.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public string Opis() => (Nacin == "NAJBLIZJA" ? (K > 1 ? $"{K.ToString(System.Globalization.CultureInfo.InvariantCulture)} najblizjih (IDW p={Potenca.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})" : "najblizja tocka")
                           : Nacin == "NARAVNI" ? "naravni sosedi" : "linearno (TIN)")
        + (Profil == "PAS" ? $", profil iz tock v pasu +-{Pas.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} m" : "")
        + (Sum ? $", brez visokih tock (dz {SumDz.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} m)" : "");
}
public static class GeodetJedro
{
    public const string Clss = "CLSS";
    public static readonly string[] Nacini = { "LINEARNO", "NAJBLIZJA", "NARAVNI" };
    // Pogosta imena atributa višine.
    public static readonly string[] ImenaKot = { "VISINA", "KOTA", "H", "Z", "VIS", "KOTA_T", "KT", "VISINA_T", "HEIGHT", "ELEV", "ELEVATION" };
    public const int SumNajmanjSosedov = 3;

    /// <summary>Označi osamele visoke točke: točka velja za osamelo (true), če ima v
    /// okolju polmera r vsaj SumNajmanjSosedov drugih točk in je za več kot dz višje
    /// od mediane njihovih višin. Nizkih točk ne označi.</summary>
    public static bool[] Sum(System.Collections.Generic.IList<double[]> xyz, double dz, double r)
    {
        var sum = new bool[xyz.Count];
        // An empty list or a non-positive radius returns an all-false array of the same length.
        if (xyz.Count == 0 || r <= 0) return sum;
        var mreza = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
        // The row index fills the high 32 bits and the column index is masked to the low 32 bits,
        // so negative columns do not spill into the row part; rows beyond 32 bits wrap and can
        // share a key, which the later distance test tolerates.
        static long Kljuc(long t, long v) => (t << 32) ^ (v & 0xFFFFFFFFL);
        for (int i = 0; i < xyz.Count; i++)
        {
            // Cells are r wide, so every neighbour within r lies in this cell or one of the eight
            // around it; for r = 5, x = -0.1 falls in cell -1, not 0, because Floor rounds down.
            var ki = Kljuc((long)Math.Floor(xyz[i][0] / r), (long)Math.Floor(xyz[i][1] / r));
            if (!mreza.TryGetValue(ki, out var s)) mreza[ki] = s = new System.Collections.Generic.List<int>();
            s.Add(i);
        }
        var sosedi = new System.Collections.Generic.List<double>();
        for (int i = 0; i < xyz.Count; i++)
        {
            long tx = (long)Math.Floor(xyz[i][0] / r), ty = (long)Math.Floor(xyz[i][1] / r);
            sosedi.Clear();
            // Scanning the 3x3 block of cells finds all candidates; the exact distance test below
            // then drops those outside the circle.
            for (long a = tx - 1; a <= tx + 1; a++)
                for (long b = ty - 1; b <= ty + 1; b++)
                    if (mreza.TryGetValue(Kljuc(a, b), out var kos))
                        foreach (var j in kos)
                        {
                            // The point itself must not count towards its own median.
                            if (j == i) continue;
                            double ux = xyz[j][0] - xyz[i][0], uy = xyz[j][1] - xyz[i][1];
                            if (ux * ux + uy * uy <= r * r) sosedi.Add(xyz[j][2]);
                        }
            // With fewer than three neighbours the median is too weak, so sparse points are never
            // flagged.
            if (sosedi.Count < SumNajmanjSosedov) continue;
            sosedi.Sort();
            int m = sosedi.Count;
            // For heights 1, 2, 4, 9 the median is 0.5 * (2 + 4) = 3; for 1, 2, 4 it is 2.
            double mediana = m % 2 == 1 ? sosedi[m / 2] : 0.5 * (sosedi[m / 2 - 1] + sosedi[m / 2]);
            // Only points above the median by more than dz are flagged; low points and a
            // difference exactly equal to dz stay false.
            if (xyz[i][2] - mediana > dz) sum[i] = true;
        }
        return sum;
    }

    /// <summary>Prvo število iz poljubnega besedila (50.123, 50,12 m, +50.1);
    /// decimalna vejica velja kot pika. Brez števila vrne null.</summary>
    public static double? Kota(string s)
    {
        var m = Stevilo.Match(s ?? "");
        if (!m.Success) return null;
        // A comma becomes a point before invariant parsing, so "50,12 m" gives 50.12; an over-long
        // digit run that overflows stays a double of infinity rather than null.
        return double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
    }

    /// <summary>Samodejna izbira vira kote: najprej znano ime atributa s kotami, nato
    /// atribut z decimalnim številom v večini blokov, nato neničelna Z vstavitve,
    /// sicer atribut z največ kotami.</summary>
    public static string Samodejno(MrezaTock m, System.Collections.Generic.IDictionary<string, int> decimalnih)
    {
        foreach (var ime in ImenaKot)
        {
            // The insertion Z key is empty, so it is excluded here to keep it from matching a
            // height name.
            var kljuc = m.Izbire.Keys.FirstOrDefault(k => k != "" && string.Equals(k, ime, System.StringComparison.OrdinalIgnoreCase));
            if (kljuc != null && m.Izbire[kljuc].Tock > 0) return kljuc;
        }
        // A majority means more than half the blocks: with 7 blocks an attribute needs at least 4
        // decimal values.
        var povecini = decimalnih.Where(p => p.Value * 2 > m.Blokov).OrderByDescending(p => p.Value).Select(p => p.Key).FirstOrDefault();
        if (povecini != null) return povecini;
        // Z of insertion is used only when some height differs from zero, since a drawing placed
        // flat gives all-zero Z that would look valid.
        if (m.Izbire.TryGetValue(MrezaTock.ZVstavitve, out var z) && z.Tock > 0 &&
            (Math.Abs(z.Min) > 1e-9 || Math.Abs(z.Max) > 1e-9)) return MrezaTock.ZVstavitve;
        // If nothing has heights the result falls back to the insertion Z key.
        return m.Izbire.Where(p => p.Key != MrezaTock.ZVstavitve && p.Value.Tock > 0)
            .OrderByDescending(p => p.Value.Tock).Select(p => p.Key).FirstOrDefault() ?? MrezaTock.ZVstavitve;
    }

    public static StatistikaKot Statistika(System.Collections.Generic.IList<double[]> xyz, int brezKote)
    {
        var s = new StatistikaKot { Tock = xyz.Count, BrezKote = brezKote };
        // With no points Min and Max stay 0, and Opis shows "brez kot" because Tock is 0.
        if (xyz.Count == 0) return s;
        s.Min = xyz.Min(t => t[2]);
        s.Max = xyz.Max(t => t[2]);
        // Points are duplicates when x and y match after rounding to 3 decimals (millimetres);
        // height is ignored, so two heights at one spot count as one duplicate.
        s.Dvojnikov = xyz.Count - xyz.Select(t => Math.Round(t[0], 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Math.Round(t[1], 3).ToString(System.Globalization.CultureInfo.InvariantCulture)).Distinct().Count();
        return s;
    }

    public static string NovKljuc(IEnumerable<string> kljuci)
    {
        // Only keys "M" followed by digits count; "M" alone, "MX1" or "m3" are ignored, so from
        // M1, M7 the next key is M8, and with none it is M1.
        int zadnja = kljuci.Where(k => k.StartsWith("M", StringComparison.Ordinal) && k.Skip(1).All(char.IsDigit) && k.Length > 1)
            .Select(k => int.Parse(k.Substring(1), CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        return "M" + (zadnja + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first number is taken, so "P12 50.3" yields 12.
    /// </summary>
    private static readonly Regex Stevilo = new Regex(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);
}
#nullable restore
