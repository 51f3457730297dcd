using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Galtalio;

/// <summary>Enostavna 2D točka.</summary>
public struct Tc
{
    public double X, Y;
    public Tc(double x, double y) { X = x; Y = y; }
    /// <summary>
    /// Euclidean distance, e.g. (0,0) to (3,4) gives 5.
    /// </summary>
    public double Do(Tc b) => Math.Sqrt((b.X - X) * (b.X - X) + (b.Y - Y) * (b.Y - Y));
}

/// <summary>
/// Posamezna postavka kanala — en odsek ali jasek z zajete XDATA.
/// Vsebuje tudi uporabniška polja (Naziv, Opis) in kontrolo spremembe.
/// </summary>
public sealed class PostavkaKanala : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Oznaka odseka/jaska (Rocaj).</summary>
    public string Rocaj { get; set; } = "";

    /// <summary>Vrsta objekta (ODSEK ali JASEK).</summary>
    public string Vrsta { get; set; } = "";

    /// <summary>XDATA polja (trenutne vrednosti).</summary>
    public Dictionary<string, string> P { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string Od { get; set; } = "";

    public string Do { get; set; } = "";

    public string OdRocaj { get; set; } = "";

    public string DoRocaj { get; set; } = "";

    private string _naziv = "";
    public string Naziv { get => _naziv; set { _naziv = value ?? ""; Javi(nameof(Naziv)); } }

    /// <summary>Opis elementa (tekstovno).</summary>
    private string _opis = "";
    public string Opis { get => _opis; set { _opis = value ?? ""; Javi(nameof(Opis)); } }

    public double Dolzina { get; set; }

    private bool _spremenjeno;
    public bool Spremenjeno { get => _spremenjeno; set { _spremenjeno = value; Javi(nameof(Spremenjeno)); } }

    public int Lomov { get; set; }

    public bool JeJasek => Vrsta == "JASEK";
    public string Kanal => Vrednost("KANAL");
    public string KanalPrikaz => Kanal != "" ? "Kanal " + Kanal : "Brez oznake kanala";
    public string DolgoIme => KanalJedro.DolgoIme(Kanal, Vrednost("IME"));
    /// <summary>
    /// Any value other than "M", including a missing field, reads as "F".
    /// </summary>
    public string Sistem => Vrednost("SISTEM") == "M" ? "M" : "F";
    /// <summary>
    /// Nastavi vrednost polja; ob spremembi pobriše rezultate in označi postavko kot spremenjeno.
    /// </summary>
    public void Nastavi(string kljuc, string vrednost)
    {
        // A null value is stored as an empty string, so null and "" count as the same value and
        // never trigger a change.
        var x = vrednost ?? "";
        // Writing the same value again is a no-op: calculated results stay and the item is not
        // marked changed.
        if (Vrednost(kljuc) == x) return;
        P[kljuc] = x;
        BrisiRezultate();
        Spremenjeno = true;
    }
    public void BrisiRezultate()
    {
        // Keys ending in "_IZR" hold calculated results; ToList copies them first because removing
        // while enumerating the dictionary would throw.
        foreach (var k in P.Keys.Where(k => k.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase)).ToList()) P.Remove(k);
    }

    /// <summary>
    /// Preberi vrednost XDATA polja — ali prazen niz, če je brez.
    /// </summary>
    public string Vrednost(string kljuc) => P.TryGetValue(kljuc, out var v) ? v ?? "" : "";
    public string Kontrola => Vrednost("KONTROLA_IZR");
    /// <summary>
    /// True if any "_IZR" key is present, even when its value is empty.
    /// </summary>
    public bool ImaRezultat => P.Keys.Any(k => k.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase));

    private void Javi(string ime) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));

    public void Osvezi()
    {
        // The setter raises Opis itself; Kontrola is a computed property with no setter, so it
        // must be raised by hand.
        Opis = KanalJedro.Opis(this);
        Javi(nameof(Kontrola));
    }
}
