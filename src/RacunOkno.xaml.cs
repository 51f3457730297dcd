/*
 * Shows the licence, session and token state as a two-column label and value table built in code
 * inside the grid Podatki, and rebuilds it from scratch on every Osvezi. Each row adds exactly two
 * children, the label and then the value, and Kopiraj_Click relies on that pairing to turn the
 * table into clipboard text. The logout, licence and device-release buttons change the state, call
 * Osvezi, and report through Sporocilo. A licence change also ends the session when the stored
 * licence differs after the dialog.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio;

/// <summary>
/// Okno z računom: kaj je na tem računalniku, ali je sejna prijava še živa, roki
/// in odtis, ki ga stranka pošlje podpori. Podatke lahko kopira v odložišče.
/// Omogoča odjavo sejne prijave, zamenjavo licence in sprostitev naprave.
/// </summary>
public partial class RacunOkno : Window
{
    public RacunOkno()
    {
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();
        Logo.Source = Znak.Slika(24, Znak.Modra);
        Icon = Znak.Slika(32, Znak.Modra);
        Osvezi();
    }

    /// <summary>Ponovno prebere stanje licence in sejne prijave in skrije/pokaže gumbe.</summary>
    private void Osvezi()
    {
        // Both the children and the row definitions are cleared, because Vrstica takes the next
        // row index from the row count; without this, repeated refreshes would stack rows.
        Podatki.Children.Clear();
        Podatki.RowDefinitions.Clear();
        var seja = Licenca.VeljavnaSeja();
        var licenca = Licenca.Veljavna();

        // Without a valid licence only the problem text is shown, but the session, fingerprint and
        // version rows are still added below it.
        if (licenca == null)
        {
            Vrstica("Licenca", Licenca.Tezava());
        }
        else
        {
            Vrstica("Narocnik", licenca.Narocnik);
            Vrstica("Racun", licenca.ImaRacun ? licenca.Eposta : "licenca brez racuna");
            Vrstica("Vrsta", OpisVrste(licenca.Vrsta));
            Vrstica("Moduli", licenca.Moduli.Count > 0
                ? string.Join(", ", licenca.Moduli.ConvertAll(Licenca.ImeModula))
                : "osnovna razlicica (brez dodatnih modulov)");
            Vrstica("Oznaka licence", licenca.OznakaLicence);
            Vrstica("Izdana", DatumIzIso(licenca.Izdano));
            Vrstica("Velja do", Licenca.DatumZaLjudi(licenca.Do) + "  (" + Licenca.SeDni(Licenca.Dni(licenca)) + ")");
            // The device-count row appears only for a positive count.
            if (licenca.Naprave > 0)
            {
                Vrstica("Stevilo naprav", licenca.Naprave.ToString(CultureInfo.InvariantCulture));
            }
            // Kdaj je bil žeton zadnjič preverjen na strežniku in do kdaj velja brez povezave.
            if (Licenca.ZetonVgrajen)
            {
                // A non-empty problem text is shown instead of the token details, and zeton is
                // read only when that text is empty.
                var tezava = Licenca.TezavaZetona(out var zeton);
                Vrstica("Licencni streznik", tezava.Length > 0
                    ? tezava
                    : "preverjeno " + Licenca.DatumZaLjudi(zeton.IzdanoUtc.ToLocalTime())
                      + ", brez povezave dela do " + Licenca.DatumZaLjudi(zeton.Potece));
            }
        }

        // The end time is shown as hours and minutes, and the date is appended only when the
        // session does not end today.
        var do_ = Licenca.SejaDo();
        Vrstica("Prijavljen", seja == null
            ? "ne"
            : seja + (do_ is { } ? "  (do " + do_.Value.ToString("HH:mm", CultureInfo.InvariantCulture)
                                   + (do_.Value.Date != DateTime.Today ? ", " + Licenca.DatumZaLjudi(do_.Value) : "")
                                   + ")" : ""));
        Vrstica("Odtis racunalnika", Licenca.Odtis());
        Vrstica("Razlicica programa", Razlicica());

        // The expiry warning is shown only when a licence exists and OpisPoteka returns non-empty
        // text.
        var rok = licenca == null ? "" : Licenca.OpisPoteka(licenca);
        Opozorilo.Text = rok;
        Opozorilo.Visibility = rok.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        TipkaOdjava.IsEnabled = seja != null;
        // Device release is offered only when a token is built in and a licence is present.
        TipkaSprosti.Visibility = Licenca.ZetonVgrajen && licenca != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rows appear in call order, because the row index is the current row count. Label and value
    /// go in columns 0 and 2, and exactly two children are added per row.
    /// </summary>
    private void Vrstica(string oznaka, string vrednost)
    {
        var vrstica = Podatki.RowDefinitions.Count;
        Podatki.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var levo = new TextBlock
        {
            Text = oznaka,
            Opacity = 0.65,
            Margin = new Thickness(0, 3, 0, 3)
        };
        levo.SetResourceReference(TextBlock.ForegroundProperty, "BesediloTiho");
        var desno = new TextBlock
        {
            Text = string.IsNullOrEmpty(vrednost) ? "ni podatka" : vrednost,
            Margin = new Thickness(0, 3, 0, 3),
            TextWrapping = TextWrapping.Wrap
        };
        desno.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        Grid.SetRow(levo, vrstica);
        Grid.SetColumn(levo, 0);
        Grid.SetRow(desno, vrstica);
        Grid.SetColumn(desno, 2);
        Podatki.Children.Add(levo);
        Podatki.Children.Add(desno);
    }

    /// <summary>
    /// Known kinds get a readable description; any other value is returned as it is, and null
    /// becomes an empty string.
    /// </summary>
    internal static string OpisVrste(string vrsta) => vrsta switch
    {
        "preizkus" => "preizkusna (14 dni)",
        "narocnina" => "mesecna narocnina",
        "letna" => "letna licenca",
        _ => vrsta ?? ""
    };

    private static string DatumIzIso(string iso)
    {
        // Only an exact year-month-day string parses; anything else returns empty, and Vrstica
        // then shows the placeholder.
        if (!DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var datum))
        {
            return "";
        }
        return Licenca.DatumZaLjudi(datum);
    }

    private static string Razlicica()
    {
        var razlicica = typeof(RacunOkno).Assembly.GetName().Version;
        // Only major, minor and build are shown; a missing version gives the placeholder row.
        return razlicica == null ? "" : razlicica.Major + "." + razlicica.Minor + "." + razlicica.Build;
    }

    private void Odjava_Click(object posiljatelj, RoutedEventArgs e)
    {
        Licenca.OdjaviSejo();
        Osvezi();
        // Osvezi does not touch Sporocilo, so the message shown after it stays visible.
        Pokazi("Odjavljen. Naslednji ukaz bo vprasal za e-posto in geslo. Za drug racun najprej zamenjaj licenco.");
    }

    private void Licenca_Click(object posiljatelj, RoutedEventArgs e)
    {
        try
        {
            // The stored licence is read before and after the dialog; if the two results differ,
            // the session is ended.
            var prej = Licenca.Preberi();
            new LicencaOkno { Owner = this }.ShowDialog();
            if (Licenca.Preberi() != prej)
            {
                // Nova licenca zahteva novo prijavo.
                Licenca.OdjaviSejo();
            }
            // Modules are refreshed after every dialog, whether or not the licence changed.
            Trak.OsveziModule();
        }
        catch (Exception ex)
        {
            Pokazi("Okna za licenco ni bilo mogoce odpret: " + ex.Message);
            // On failure it returns before Osvezi, so the table stays as it was and the error
            // remains visible.
            return;
        }
        Osvezi();
    }

    private void Kopiraj_Click(object posiljatelj, RoutedEventArgs e)
    {
        var besedilo = new StringBuilder("GALTALIO - racun\r\n");
        // Children are read two at a time as label and value; the i + 1 check skips a trailing
        // unpaired child.
        for (var i = 0; i + 1 < Podatki.Children.Count; i += 2)
        {
            if (Podatki.Children[i] is TextBlock oznaka && Podatki.Children[i + 1] is TextBlock vrednost)
            {
                besedilo.Append(oznaka.Text).Append(": ").Append(vrednost.Text).Append("\r\n");
            }
        }
        try
        {
            Clipboard.SetText(besedilo.ToString());
            Pokazi("Podatki so v odlozisu - prilepi jih v e-posto za podporo.");
        }
        catch (Exception)
        {
            Pokazi("Odlozisce ni dosegljivo; podatke prepisi rocno.");
        }
    }

    private void Sprosti_Click(object posiljatelj, RoutedEventArgs e)
    {
        // The table is refreshed before the command's output is shown, so it reflects the state
        // after the release.
        var izhod = Prijava.PozeniPython("--sprosti-napravo", 30000, out var _);
        Osvezi();
        Pokazi(izhod);
    }

    private void Zapri_Click(object posiljatelj, RoutedEventArgs e) => Close();

    private void Pokazi(string besedilo)
    {
        Sporocilo.Text = besedilo;
        Sporocilo.Visibility = Visibility.Visible;
    }
}
