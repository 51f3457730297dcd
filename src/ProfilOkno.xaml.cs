/*
 * Lets the user set up a longitudinal profile drawing for one route and returns the choice as a
 * NastavitveProfila in Izbrano. The constructor fills the fields from the stored Nastavitve.
 * Osvezi then keeps the hint texts in step with every edit. Izrisi_Click checks the fields in
 * order and stops at the first bad one. On success it builds the result, writes most values back
 * to the settings with the name already advanced by Naslednji, and closes with DialogResult true.
 * Cancel leaves Izbrano null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Galtalio;

/// <summary>
/// Pogovorno okno z nastavitvami za izris vzdolžnega profila izbrane trase.
/// Pri vsakem zagonu predlagamo naziv, ki je za ena večji od zadnjič uporabljenega.
/// </summary>
public partial class ProfilOkno : Window
{
    /// <summary>
    /// Read once in the constructor and written back only after a successful draw.
    /// </summary>
    private readonly Nastavitve _nastavitve;
    /// <summary>
    /// Route length in metres, used for the point-count hint and for the 2000-point limit.
    /// </summary>
    private readonly double _dolzina;
    /// <summary>
    /// Number of stations, added to the interval points in the count hint.
    /// </summary>
    private readonly int _stacionaz;

    /// <summary>Izbor uporabnika - <c>null</c>, če je pogovorno okno preklicano.</summary>
    public NastavitveProfila? Izbrano { get; private set; }

    /// <summary>
    /// <paramref name="dolzina"/> in <paramref name="stacionaz"/> sta dolžina izbrane trase in
    /// število njenih stacionaž - iz obojega se oceni število kot.
    /// </summary>
    public ProfilOkno(double dolzina, int stacionaz)
    {
        // Added before InitializeComponent so that resources referenced from the XAML are present
        // when it loads.
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();
        _dolzina = dolzina;
        _stacionaz = stacionaz;
        _nastavitve = Nastavitve.Preberi();

        Obseg.Text = string.Format(CultureInfo.CurrentCulture, "Trasa je dolga {0:0.00} m in ima {1} stacionaž.", dolzina, stacionaz);
        PoljeNaziv.Text = _nastavitve.ProfilNaziv;
        PoljePredpona.Text = _nastavitve.ProfilPredpona;
        PoljeOpomba.Text = _nastavitve.ProfilOpomba;

        PoljeMeriloH.Text = _nastavitve.ProfilMeriloH.ToString(CultureInfo.CurrentCulture);
        PoljeMeriloV.Text = _nastavitve.ProfilMeriloV.ToString(CultureInfo.CurrentCulture);
        PoljeRazmik.Text = _nastavitve.ProfilRazmik.ToString("0.###", CultureInfo.CurrentCulture);
        PoljeVisina.Text = _nastavitve.ProfilVisina.ToString("0.###", CultureInfo.CurrentCulture);
        KljukicaSamodejno.IsChecked = _nastavitve.ProfilSamodejnaVisina;
        KljukicaKrizanja.IsChecked = _nastavitve.ProfilKrizanja;
        KljukicaParcele.IsChecked = _nastavitve.ProfilParcele;
        KljukicaStavbe.IsChecked = _nastavitve.ProfilStavbe;
        KljukicaKote.IsChecked = _nastavitve.ProfilKoteNaTerenu;
        // The automatic rail range is switched on at every opening and is not read from the
        // settings.
        KljukicaSamodejnaLetev.IsChecked = true;
        // Syncs the enabled state of the bound fields with the checkbox, which the property set
        // above does not do by itself.
        OmogociLetev(KljukicaSamodejnaLetev, PoljeZOd, PoljeZDo);

        // Fills the hint texts once after all fields hold their starting values.
        Osvezi();
    }

    /// <summary>Obseg letve je privzeto samodejen; ko ga uporabnik izklopi, odklene polja s spodnjo in zgornjo koto.</summary>
    private void Letev_Changed(object sender, RoutedEventArgs e) => OmogociLetev(KljukicaSamodejnaLetev, PoljeZOd, PoljeZDo);

    /// <summary>Polja z lastnimi kotami letve so zaklenjena, dokler je obseg letve samodejen.</summary>
    /// <param name="samodejno">Kljukica <b>Samodejni obseg letve</b> - <c>null</c>, če polja še niso ustvarjena.</param>
    /// <param name="od">Spodnja kota letve.</param>
    /// <param name="do">Zgornja kota letve.</param>
    public static void OmogociLetev(System.Windows.Controls.CheckBox? samodejno, System.Windows.Controls.TextBox? od, System.Windows.Controls.TextBox? @do)
    {
        // Event handlers can run while the window is still being built, before every named control
        // exists.
        if (samodejno is null || od is null || @do is null)
        {
            return;
        }

        // An unset (null) checkbox counts as manual, so the bound fields stay editable.
        var ročno = !(samodejno.IsChecked == true);
        od.IsEnabled = ročno;
        @do.IsEnabled = ročno;
    }

    /// <summary>
    /// Iz besedila prebere lastni mejni koti letve; pri <paramref name="samodejno"/> je obseg samodejen in se polja spregledajo.
    /// </summary>
    public static bool PreberiLetev(bool samodejno, string? od, string? @do, out double? zOd, out double? zDo, out string? napaka)
    {
        // Every out value is reset first, so a caller sees nulls on the automatic path and on each
        // failure path.
        zOd = zDo = null;
        napaka = null;
        if (samodejno)
        {
            return true;
        }

        // An empty bound is not an error; it stays null and that end of the rail is left open.
        if (!string.IsNullOrWhiteSpace(od))
        {
            if (!Stevilo(od, out var o))
            {
                napaka = "Spodnja kota letve ni število.";
                return false;
            }

            zOd = o;
        }

        if (!string.IsNullOrWhiteSpace(@do))
        {
            if (!Stevilo(@do, out var d))
            {
                napaka = "Zgornja kota letve ni število.";
                return false;
            }

            zDo = d;
        }

        // Only compared when both bounds are given. Equal values fail too, so 276 and 276 is
        // rejected as well as 276 and 270.
        if (zOd is { } oo && zDo is { } dd && dd <= oo)
        {
            napaka = "Obseg letve: zgornja kota mora biti višja od spodnje (npr. 270 in 276).";
            return false;
        }

        return true;
    }

    /// <summary>Višina pisave v metrih, ki pri danem merilu na papirju meri 3,5 mm.</summary>
    public static double VisinaIzMerila(double merilo) => Math.Round(merilo * 0.0035, 3);

    private void Osvezi_Change(object sender, RoutedEventArgs e) => Osvezi();

    private void Osvezi_Text(object sender, System.Windows.Controls.TextChangedEventArgs e) => Osvezi();

    /// <summary>Posodobi opise pod polji in skrije morebitno sporočilo o napaki.</summary>
    private void Osvezi()
    {
        // Returns early when handlers fire while the window is still loading and the hint controls
        // are not yet created.
        if (OpisMerila is null || OpisImen is null)
        {
            return;
        }

        var samodejno = KljukicaSamodejno.IsChecked == true;
        PoljeVisina.IsEnabled = !samodejno;
        // With automatic height on, the height field is recomputed from the horizontal scale. An
        // unreadable or non-positive scale leaves the old text in place.
        if (samodejno && Celo(PoljeMeriloH.Text, out var merilo) && merilo > 0)
        {
            PoljeVisina.Text = VisinaIzMerila(merilo).ToString("0.###", CultureInfo.CurrentCulture);
        }

        if (Celo(PoljeMeriloH.Text, out var mH) && mH > 0 && Celo(PoljeMeriloV.Text, out var mV) && mV > 0)
        {
            // Example: horizontal 500 and vertical 50 give 10, shown as heights exaggerated 10
            // times.
            var pretiravanje = (double)mH / mV;
            // A tolerance is used instead of exact equality to recognise a ratio of 1.
            OpisMerila.Text = Math.Abs(pretiravanje - 1) < 1e-9
                ? "Brez višinskega pretiravanja."
                : string.Format(CultureInfo.CurrentCulture, "Višine so {0:0.#}-krat pretirane.", pretiravanje);
        }
        else
        {
            OpisMerila.Text = "";
        }

        if (Stevilo(PoljeRazmik.Text, out var razmik) && razmik > 0)
        {
            // Example: length 123.4 m with spacing 20 gives floor(6.17) = 6, plus 5 stations = 11.
            var steviloKot = Math.Floor(_dolzina / razmik) + _stacionaz;
            OpisImen.Text = string.Format(CultureInfo.CurrentCulture, "Približno {0:0} kot.", steviloKot);
        }
        else
        {
            // A spacing of zero or an unreadable one means no extra points between the stations.
            OpisImen.Text = "Samo stacionaže.";
        }

        // Any edit hides the last validation message, so it does not linger after the user reacts.
        Sporocilo.Visibility = Visibility.Collapsed;
    }

    private void Pokazi(string besedilo)
    {
        Sporocilo.Text = besedilo;
        Sporocilo.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Trims the text and parses a whole number by the current culture. Text that is null is
    /// treated as empty and fails.
    /// </summary>
    private static bool Celo(string? besedilo, out int vrednost) =>
        int.TryParse((besedilo ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out vrednost);

    private static bool Stevilo(string? besedilo, out double vrednost) => UvozOkno.Stevilo(besedilo, out vrednost);

    private void Preklici_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Pogovorno okno zapre z izgradnjo izbora; neveljaven vnos pokaže sporočilo.</summary>
    private void Izrisi_Click(object sender, RoutedEventArgs e)
    {
        var naziv = (PoljeNaziv.Text ?? "").Trim();
        if (naziv.Length == 0)
        {
            Pokazi("Vpiši naziv profila, na primer P1.");
            PoljeNaziv.Focus();
            return;
        }

        // Both scales must be whole numbers from 1 to 100000.
        if (!Celo(PoljeMeriloH.Text, out var mH) || mH is < 1 or > 100000)
        {
            Pokazi("Vodoravno merilo naj bo celo število, na primer 100 ali 500.");
            PoljeMeriloH.Focus();
            return;
        }

        if (!Celo(PoljeMeriloV.Text, out var mV) || mV is < 1 or > 100000)
        {
            Pokazi("Navpično merilo naj bo celo število, na primer 100 ali 50.");
            PoljeMeriloV.Focus();
            return;
        }

        // Zero is allowed and means only stations. Only negatives or values over 1000 are rejected
        // here.
        if (!Stevilo(PoljeRazmik.Text, out var razmik) || razmik is < 0 or > 1000)
        {
            Pokazi("Razmik kot naj bo število med 0 in 1000 metri.");
            PoljeRazmik.Focus();
            return;
        }

        // The spacing > 0 test avoids a division by zero. Example: 5000 m at spacing 2 gives 2500
        // points and is refused.
        if (razmik > 0 && _dolzina / razmik > 2000)
        {
            Pokazi("Pri tem razmiku bi bilo več kot 2000 kot - povečaj razmik.");
            PoljeRazmik.Focus();
            return;
        }

        // The height must be above zero and at most 100. It is checked even when it was filled in
        // automatically.
        if (!Stevilo(PoljeVisina.Text, out var visina) || visina <= 0 || visina > 100)
        {
            Pokazi("Višina pisave naj bo število med 0 in 100 metri.");
            PoljeVisina.Focus();
            return;
        }

        if (!PreberiLetev(KljukicaSamodejnaLetev.IsChecked == true, PoljeZOd.Text, PoljeZDo.Text,
                out var zOd, out var zDo, out var napakaLetve))
        {
            Pokazi(napakaLetve!);
            // Focus goes to the lower bound whichever bound caused the error.
            PoljeZOd.Focus();
            return;
        }

        // Izbrano is set before DialogResult, so the caller can read it as soon as the dialog
        // returns true.
        Izbrano = new NastavitveProfila
        {
            ZOd = zOd,
            ZDo = zDo,
            Naziv = naziv,
            Opomba = (PoljeOpomba.Text ?? "").Trim(),
            Predpona = (PoljePredpona.Text ?? "").Trim(),
            MeriloH = mH,
            MeriloV = mV,
            Razmik = razmik,
            Visina = visina,
            OznaciKrizanja = KljukicaKrizanja.IsChecked == true,
            OznaciParcele = KljukicaParcele.IsChecked == true,
            OznaciStavbe = KljukicaStavbe.IsChecked == true,
            KoteNaTerenu = KljukicaKote.IsChecked == true,
            Dmr = KljukicaDmr.IsChecked == true,
        };

        // Stores the next name instead of the one just used, so the next dialog suggests P2 after
        // P1.
        _nastavitve.ProfilNaziv = Naslednji(naziv);
        _nastavitve.ProfilPredpona = Izbrano.Predpona;
        _nastavitve.ProfilOpomba = Izbrano.Opomba;
        _nastavitve.ProfilMeriloH = mH;
        _nastavitve.ProfilMeriloV = mV;
        _nastavitve.ProfilRazmik = razmik;
        _nastavitve.ProfilVisina = visina;
        _nastavitve.ProfilSamodejnaVisina = KljukicaSamodejno.IsChecked == true;
        _nastavitve.ProfilKrizanja = Izbrano.OznaciKrizanja;
        _nastavitve.ProfilParcele = Izbrano.OznaciParcele;
        _nastavitve.ProfilStavbe = Izbrano.OznaciStavbe;
        _nastavitve.ProfilKoteNaTerenu = Izbrano.KoteNaTerenu;
        // Persists only after the result is built, so a failed validation or a cancel leaves the
        // stored settings unchanged.
        _nastavitve.Zapisi();

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Naslednji naziv: končno število povečamo za ena (P1 -> P2, P09 -> P10).
    /// Nazivi brez končnega števila se ne spreminjajo.
    /// </summary>
    public static string Naslednji(string naziv)
    {
        // The lazy prefix lets the digit group take the whole trailing run of digits. For "P09"
        // the groups are "P" and "09".
        var ujemanje = Regex.Match(naziv ?? "", "^(.*?)(\\d+)$");
        if (!ujemanje.Success)
        {
            // A name with no trailing digits, such as "Glavni", is returned unchanged and will be
            // suggested again.
            return naziv;
        }

        // The digits are parsed as a number, so "09" becomes 9 and the result is "P10". Leading
        // zeros are not kept.
        var stevilka = long.Parse(ujemanje.Groups[2].Value, CultureInfo.InvariantCulture);
        return ujemanje.Groups[1].Value + (stevilka + 1).ToString(CultureInfo.InvariantCulture);
    }
}
