/*
 * Shows three setup steps in order (licence, sign-in, first import) and marks each one done or
 * pending from state that is reread after every licence or sign-in action. The constructor fills
 * the cadastral-municipality and parcel fields from the sample, falling back to a default sample
 * when given null, and then calls Osvezi. Step 2 can count as done only once step 1 has a licence,
 * and the import button is enabled only after sign-in. The import and palette buttons set Dejanje
 * and close the window with a true result, so the caller reads Ko, Parcela, Sloji, Rob and
 * NePrikazujVec afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Galtalio;

/// <summary>
/// Prvi zaslon GALTALIO panela: prikaže, kaj je v programu, in stranko vodi po korakih -
/// licenca, prijava, uvoz parcele.
/// </summary>
public partial class PrviKorakiOkno : Window
{
    /// <summary>
    /// Never null after the constructor, so Rob, Sloji and the Uvoz_Click check read it without
    /// null checks.
    /// </summary>
    private readonly VzorecPrvihKorakov _vzorec;

    public PrviKorakiOkno(VzorecPrvihKorakov vzorec)
    {
        // The style dictionary is merged before InitializeComponent so resources referenced by the
        // markup exist when it loads.
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();
        Logo.Source = Znak.Slika(24, Znak.Modra);
        Icon = Znak.Slika(32, Znak.Modra);
        _vzorec = vzorec ?? new VzorecPrvihKorakov();
        PoljeKo.Text = _vzorec.Ko;
        PoljeParcela.Text = _vzorec.Parcela;
        // The checkbox starts from the stored hide setting, and NePrikazujVec reads its final
        // state back.
        KljukicaSkrij.IsChecked = PrviKoraki.Skrito();
        Osvezi();
    }

    /// <summary>Šifra katastrske občine, ki jo je vpisala stranka.</summary>
    public string Ko { get; private set; } = "";

    /// <summary>Številka parcele, ki jo je vpisala stranka.</summary>
    public string Parcela { get; private set; } = "";

    /// <summary>Kaj je stranka izbrala - uvoz ali pojdi na paleto.</summary>
    public DejanjePrvihKorakov Dejanje { get; private set; }

    /// <summary>Ali je stranka obkljukala <c>Ne prikaži več</c>.</summary>
    public bool NePrikazujVec => KljukicaSkrij.IsChecked == true;

    /// <summary>
    /// Passes the sample's value through unchanged.
    /// </summary>
    public double Rob => _vzorec.Rob;

    /// <summary>Sloji prvega uvoza kot en niz, ločen z vejicami.</summary>
    public string Sloji => string.Join(",", _vzorec.Sloji);

    private void Osvezi()
    {
        var licenca = Licenca.Veljavna();
        // Sign-in is only queried when a licence exists; otherwise kdo stays null, and steps 2 and
        // 3 show as not done.
        var kdo = licenca == null ? null : Prijava.Kdo();
        var uvoz = PrviKoraki.UvozOpravljen();

        Oznaci(Krog1, Znak1, "1", licenca != null);
        Stanje1.Text = licenca != null
            ? "Licenca velja do " + Licenca.DatumZaLjudi(licenca.Do) + " (" + Licenca.SeDni(Licenca.Dni(licenca)) + ")."
            : "Prilepi licenčni ključ iz elektronske pošte. Preizkus traja 14 dni.";
        TipkaLicenca.Content = licenca != null ? "Zamenjaj" : "Vpiši ključ";

        // Licenca brez računa se najprej potrdi na strežniku, sicer se stranka prijavi z e-pošto in geslom.
        Oznaci(Krog2, Znak2, "2", kdo != null);
        // For example, a licence without an account and no sign-in gives the server-confirmation
        // text and a Potrdi button, while a licence with an account gives the e-mail and password
        // text and a Prijava button.
        Stanje2.Text = licenca == null ? "Najprej aktiviraj licenco."
            : kdo != null ? "Prijavljen: " + kdo + "."
            : !licenca.ImaRacun
                ? "Gesla ni. Klikni Potrdi: GALTALIO licenco potrdi na strežniku (potrebna je internetna povezava)."
                : "E-pošta in geslo iz sporočila z licenco. Prijava velja 7 dni, odjava je v plošči Račun.";
        // The button stays disabled once someone is signed in, so sign-in cannot be repeated from
        // here.
        TipkaPrijava.IsEnabled = licenca != null && kdo == null;
        TipkaPrijava.Content = kdo != null ? "Prijavljen"
            : licenca != null && !licenca.ImaRacun ? "Potrdi" : "Prijava";

        // The step 3 mark depends only on whether an import was recorded, not on the current
        // sign-in.
        Oznaci(Krog3, Znak3, "3", uvoz);
        Stanje3.Text = kdo == null
            ? "Po prijavi z enim klikom uvoziš parcele, stavbe, hišne številke in GJI za spodnjo parcelo v novo risbo."
            : uvoz
                ? "Prvi uvoz je uspel. Lahko ga ponoviš za katerokoli parcelo ali odpreš okno Uvoz (ZRUVOZ)."
                : "Parcela je predizpolnjena; lahko vpišeš svojo. Uvoz odpre novo risbo, da ne posega v tvoj projekt.";
        // Import stays enabled after a successful first import, so it can be repeated for another
        // parcel.
        TipkaUvoz.IsEnabled = kdo != null;
    }

    /// <summary>Opravljen korak označi s kljukico v barvi poudarka, neopravljenega s številko.</summary>
    private static void Oznaci(Ellipse krog, TextBlock znak, string stevilka, bool opravljeno)
    {
        // A done step gets a dynamic reference to the Poudarek brush, so it follows the merged
        // dictionary; a pending step clears the fill and shows its number.
        if (opravljeno)
        {
            krog.SetResourceReference(Shape.FillProperty, "Poudarek");
            znak.Text = "✓";
            return;
        }
        krog.Fill = null;
        znak.Text = stevilka;
    }

    private void Licenca_Click(object sender, RoutedEventArgs e)
    {
        // Each handler first hides the previous message, so only the latest error is visible.
        Skrij();
        try
        {
            new LicencaOkno { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            Napaka("Okna za licenco ni bilo mogoče odpreti: " + ex.Message);
        }
        // Runs after the dialog closes and also after a failure, so the steps reflect whatever
        // licence is now stored.
        Osvezi();
    }

    private void Prijava_Click(object sender, RoutedEventArgs e)
    {
        Skrij();
        try
        {
            // The licence is read before the attempt only to choose the failure text: without an
            // account the step is a server confirmation, not an e-mail and password check.
            var licenca = Licenca.Veljavna();
            if (!Prijava.Zahtevaj())
            {
                Napaka(licenca != null && !licenca.ImaRacun
                    ? "Potrditev ni uspela. Preveri internetno povezavo in poskusi znova."
                    : "Prijava ni uspela. Preveri e-pošto in geslo iz sporočila z licenco.");
            }
        }
        catch (Exception ex)
        {
            Napaka("Prijava ni uspela: " + ex.Message);
        }
        Osvezi();
    }

    private void Uvoz_Click(object sender, RoutedEventArgs e)
    {
        Skrij();
        // A null field becomes empty and is trimmed, so whitespace-only input counts as missing.
        var ko = (PoljeKo.Text ?? "").Trim();
        var parcela = (PoljeParcela.Text ?? "").Trim();
        if (ko.Length == 0 || parcela.Length == 0)
        {
            Napaka("Vpiši katastrsko občino (šifro ali ime) in številko parcele.");
            return;
        }
        // Without default layers, Sloji would be an empty string for the caller, so the import is
        // refused here.
        if (_vzorec.Sloji.Count == 0)
        {
            Napaka("Seznama privzetih slojev ni (kaprostor\\sloji.json) - namestitev ni popolna.");
            return;
        }

        // Uvoz sprejme šifro; ime občine tu prevedemo na šifro prek seznama občin.
        var obcina = KoSeznam.Tocno(ko);
        // An exact match in the list yields its numeric code in invariant format; any other text
        // is passed to KoSeznam.SamoSifra.
        Ko = obcina != null
            ? obcina.Sifra.ToString(CultureInfo.InvariantCulture)
            : KoSeznam.SamoSifra(ko);
        Parcela = parcela;
        Dejanje = DejanjePrvihKorakov.Uvoz;
        // Ko, Parcela and Dejanje are set before DialogResult, because setting it closes the
        // window and the caller reads them once ShowDialog returns true.
        DialogResult = true;
    }

    private void Paleta_Click(object sender, RoutedEventArgs e)
    {
        // Ko and Parcela keep their empty defaults on this path.
        Dejanje = DejanjePrvihKorakov.Paleta;
        DialogResult = true;
    }

    private void Navodila_Click(object sender, RoutedEventArgs e)
    {
        Skrij();
        var datoteka = System.IO.Path.Combine(Katalog.Koren(), "GALTALIO - navodila.docx");
        // The existence check lets the message show the full expected path instead of a shell
        // error.
        if (!File.Exists(datoteka))
        {
            Napaka("Navodil ni v mapi programa: " + datoteka);
            return;
        }
        try
        {
            // .docx odpre program, ki je v sistemu povezan s to vrsto datotek.
            Process.Start(new ProcessStartInfo(datoteka) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Napaka("Navodil ni bilo mogoče odpreti: " + ex.Message);
        }
    }

    /// <summary>
    /// A false result leaves Dejanje at its default value.
    /// </summary>
    private void Zapri_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Napaka(string besedilo)
    {
        Sporocilo.Text = besedilo;
        Sporocilo.Visibility = Visibility.Visible;
    }

    private void Skrij() => Sporocilo.Visibility = Visibility.Collapsed;
}
