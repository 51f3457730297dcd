using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio;

/// <summary>
/// Pogovorno okno za urejanje shranjenih profilov v risbi. Izberi profil v seznamu na levi in spremeni, kar želiš;
/// profil lahko nato osvežiš, vežeš na drugo traso, mu osvežiš stacionaže ali ga izbrišeš.
/// </summary>
/// <seealso cref="Galtalio.ProfilOkno"/>
public partial class UrediProfilOkno : Window
{
    private readonly List<VrsticaProfila> _vrstice;
    private bool _polnimo;

    /// <summary>Izbrani profil s spremembami; <c>null</c>, dokler okno ni potrjeno.</summary>
    public ZapisProfila? Izbrano { get; private set; }

    /// <summary>Prejšnji naziv izbranega profila, po katerem ga najdemo v risbi, če se je naziv spremenil.</summary>
    public string StariNaziv { get; private set; }

    /// <summary>Ali je uporabnik zahteval, da profil premakne na sredino vidnega dela risbe.</summary>
    public bool Premakni { get; private set; }

    /// <summary>Kaj naj se zgodi z izbranim profilom.</summary>
    public DejanjeProfila Dejanje { get; private set; }

    /// <summary>Odpre okno s seznamom profilov v aktivni risbi.</summary>
    public UrediProfilOkno(IList<VrsticaProfila> vrstice)
    {
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();

        // The list is copied, and null becomes an empty list. The duplicate-name check in Potrdi
        // relies on this list.
        _vrstice = new List<VrsticaProfila>(vrstice ?? new List<VrsticaProfila>());
        Seznam.ItemsSource = _vrstice;
        if (_vrstice.Count > 0)
        {
            // Selecting the first row raises Seznam_Changed, which fills the form. With an empty
            // list the fields stay blank and every action only shows a message.
            Seznam.SelectedIndex = 0;
        }

        // A count of zero uses the plural sentence.
        Povzetek.Text = _vrstice.Count == 1
            ? "V risbi je en shranjen profil."
            : string.Format(CultureInfo.CurrentCulture, "V risbi so {0} shranjeni profili.", _vrstice.Count);
    }

    /// <summary>Trenutno izbrana vrstica.</summary>
    private VrsticaProfila? Tekoca => Seznam.SelectedItem as VrsticaProfila;

    // ---- Obnašanje -----------------------------------------------------------------------------------------

    private void Letev_Changed(object sender, RoutedEventArgs e) => ProfilOkno.OmogociLetev(KljukicaSamodejnaLetev, PoljeZOd, PoljeZDo);

    /// <summary>Izbran je drug profil v seznamu; napolnimo polja in izpišemo stanje.</summary>
    private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
    {
        var v = Tekoca;
        if (v is null)
        {
            return;
        }

        var vrednost = v.Zapis;

        // While the fields are being filled, their TextChanged and Checked events call Osvezi.
        // This flag makes those calls return early. Without it, an automatic font height would
        // overwrite the stored one before every field is loaded.
        _polnimo = true;
        PoljeNaziv.Text = vrednost.Naziv;
        PoljeOpomba.Text = vrednost.Opomba;
        PoljePredpona.Text = vrednost.Predpona;
        PoljeMeriloH.Text = vrednost.MeriloH.ToString(CultureInfo.CurrentCulture);
        PoljeMeriloV.Text = vrednost.MeriloV.ToString(CultureInfo.CurrentCulture);
        PoljeRazmik.Text = vrednost.Razmik.ToString("0.###", CultureInfo.CurrentCulture);
        PoljeVisina.Text = vrednost.VisinaPisave.ToString("0.###", CultureInfo.CurrentCulture);

        // Samodejna višina pisave je vklopljena le, če je višina še vedno ista kot izračunana iz merila H.
        KljukicaSamodejno.IsChecked = Math.Abs(vrednost.VisinaPisave - ProfilOkno.VisinaIzMerila(vrednost.MeriloH)) < 1e-9;
        KljukicaKrizanja.IsChecked = vrednost.Krizanja;
        KljukicaParcele.IsChecked = vrednost.Parcele;
        KljukicaStavbe.IsChecked = vrednost.Stavbe;
        KljukicaKote.IsChecked = vrednost.KoteNaTerenu;
        KljukicaDmr.IsChecked = vrednost.Dmr;
        // Moving the profile is a one-off action, not a setting, so it resets on every selection.
        KljukicaPremakni.IsChecked = false;
        // An empty range in both bounds means the level staff is automatic.
        KljukicaSamodejnaLetev.IsChecked = !vrednost.ZOd.HasValue && !vrednost.ZDo.HasValue;

        PoljeZOd.Text = vrednost.ZOd.HasValue ? vrednost.ZOd.Value.ToString("0.##", CultureInfo.CurrentCulture) : "";
        PoljeZDo.Text = vrednost.ZDo.HasValue ? vrednost.ZDo.Value.ToString("0.##", CultureInfo.CurrentCulture) : "";
        ProfilOkno.OmogociLetev(KljukicaSamodejnaLetev, PoljeZOd, PoljeZDo);

        _polnimo = false;

        // Spacing, crossings, parcels, buildings and station refresh all depend on the route, so
        // they are disabled when the route is gone.
        PoljeRazmik.IsEnabled = v.ImaTraso;
        KljukicaKrizanja.IsEnabled = v.ImaTraso;
        KljukicaParcele.IsEnabled = v.ImaTraso;
        KljukicaStavbe.IsEnabled = v.ImaTraso;
        TipkaStacionaze.IsEnabled = v.ImaTraso;

        OpisTrase.Text = v.ImaTraso
            ? "Trasa je v risbi. Če si ji premaknil oglišče ali jo prestavil, bo osvežitev kote izmerila po novi legi."
            : "Trase ni več v risbi. Z gumbom spodaj lahko profil vežeš na drugo polilinijo.";

        var stanje = new List<string>
        {
            v.Narisan
                ? "Profil je v risbi; osvežitev ga nariše na novo."
                : "Profila ni več v risbi; osvežitev ga nariše nazaj."
        };

        if (!v.ImaTraso)
        {
            stanje.Add("Trase ni več, zato ostanejo kote take, kot so bile (razen če se je spremenil vir terena v ZRGEODET), križanj in parcel pa ni mogoče znova poiskati.");
        }

        Stanje.Text = string.Join(" ", stanje);

        // Osvezi runs once here, after the flag is cleared, so the scale text and the enabled
        // state of the font height field match the newly loaded profile.
        Osvezi();
    }

    private void Osvezi_Change(object sender, RoutedEventArgs e) => Osvezi();
    private void Osvezi_Text(object sender, TextChangedEventArgs e) => Osvezi();

    /// <summary>Iz merila izračunamo višino pisave in prikažemo, za koliko so višine pri tem merilu pretirane.</summary>
    private void Osvezi()
    {
        // OpisMerila is null while InitializeComponent still runs, because earlier fields in the
        // XAML can already fire TextChanged. The null check skips those early calls.
        if (_polnimo || OpisMerila is null)
        {
            return;
        }

        // Višina pisave je ponavadi povezana z vodoravnim merilom.
        bool samodejno = KljukicaSamodejno.IsChecked == true;
        PoljeVisina.IsEnabled = !samodejno;

        // The automatic height follows only a valid positive horizontal scale. Invalid input
        // leaves the last height in place.
        if (samodejno && Celo(PoljeMeriloH.Text, out var mh) && mh > 0)
        {
            PoljeVisina.Text = ProfilOkno.VisinaIzMerila(mh).ToString("0.###", CultureInfo.CurrentCulture);
        }

        if (Celo(PoljeMeriloH.Text, out mh) && mh > 0 && Celo(PoljeMeriloV.Text, out int mv) && mv > 0)
        {
            // The exaggeration is horizontal over vertical. For example, 1:500 and 1:50 give 500 /
            // 50 = 10, shown as "10-krat".
            double pretiranost = mh / (double)mv;
            OpisMerila.Text = Math.Abs(pretiranost - 1) < 1e-9
                ? "Brez višinskega pretiravanja."
                : string.Format(CultureInfo.CurrentCulture, "Višine so {0:0.#}-krat pretirane.", pretiranost);
        }
        else
        {
            OpisMerila.Text = "";
        }

        // Any edit hides the last validation message.
        Sporocilo.Visibility = Visibility.Collapsed;
    }

    private void Pokazi(string besedilo)
    {
        Sporocilo.Text = besedilo;
        Sporocilo.Visibility = Visibility.Visible;
    }

    /// <summary>Preberemo cele vrednosti iz poljih.</summary>
    private static bool Celo(string? besedilo, out int vrednost)
        => int.TryParse((besedilo ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out vrednost);

    private void Preklici_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Trasa_Click(object sender, RoutedEventArgs e) => Potrdi(DejanjeProfila.ZamenjajTraso);
    private void Stacionaze_Click(object sender, RoutedEventArgs e) => Potrdi(DejanjeProfila.Stacionaze);
    private void Osvezi_Click(object sender, RoutedEventArgs e) => Potrdi(DejanjeProfila.Osvezi);

    /// <summary>Po potrditvi izbrani profil označi za izbris iz risbe.</summary>
    private void Izbrisi_Click(object sender, RoutedEventArgs e)
    {
        var v = Tekoca;
        if (v is null)
        {
            Pokazi("Izberi profil iz seznama.");
            return;
        }

        // The default button is No, so pressing Enter does not delete.
        var potrditev = MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture,
            "Profil {0} bo izbrisan iz risbe: izris profila in njegovi shranjeni podatki. Za traso te vprašam v ukazni vrstici.\n\nNadaljujem?",
            v.Naziv), "GALTALIO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (potrditev != MessageBoxResult.Yes)
        {
            return;
        }

        // Deleting uses the record unchanged. Edits made in the form are not applied.
        StariNaziv = v.Zapis.Naziv;
        Izbrano = v.Zapis;
        Dejanje = DejanjeProfila.Izbrisi;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Prebere obrazec, ga preveri in spremembe vpiše v obstoječi zapis izbranega profila, tako da podatki,
    /// ki jih obrazec ne prikazuje, ostanejo, kot so bili.
    /// </summary>
    private void Potrdi(DejanjeProfila dejanje)
    {
        var v = Tekoca;
        if (v is null)
        {
            Pokazi("Izberi profil iz seznama.");
            return;
        }

        string naziv = (PoljeNaziv.Text ?? "").Trim();
        if (naziv.Length == 0)
        {
            Pokazi("Vpiši naziv profila.");
            PoljeNaziv.Focus();
            return;
        }

        // Naziv je ključ profila v risbi, zato ne sme biti podvojen.
        if (!string.Equals(naziv, v.Zapis.Naziv, StringComparison.Ordinal) && _vrstice.Any(x => string.Equals(x.Naziv, naziv, StringComparison.Ordinal)))
        {
            Pokazi("Profil s tem nazivom v risbi že obstaja.");
            PoljeNaziv.Focus();
            return;
        }

        // Both scales must be whole numbers from 1 to 100000. The lower bound also guards the
        // division in Osvezi.
        if (!Celo(PoljeMeriloH.Text, out int mh) || mh < 1 || mh > 100000)
        {
            Pokazi("Vodoravno merilo naj bo celo število, na primer 100 ali 500.");
            PoljeMeriloH.Focus();
            return;
        }

        if (!Celo(PoljeMeriloV.Text, out int mv) || mv < 1 || mv > 100000)
        {
            Pokazi("Navpično merilo naj bo celo število, na primer 100 ali 50.");
            PoljeMeriloV.Focus();
            return;
        }

        if (!UvozOkno.Stevilo(PoljeRazmik.Text, out double razmik) || razmik < 0 || razmik > 1000)
        {
            Pokazi("Razmik kot naj bo število med 0 in 1000 metri.");
            PoljeRazmik.Focus();
            return;
        }

        // The height must be above zero, while the spacing may be zero.
        if (!UvozOkno.Stevilo(PoljeVisina.Text, out double visina) || visina <= 0 || visina > 100)
        {
            Pokazi("Višina pisave naj bo število med 0 in 100 metri.");
            PoljeVisina.Focus();
            return;
        }

        if (!ProfilOkno.PreberiLetev(KljukicaSamodejnaLetev.IsChecked == true, PoljeZOd.Text, PoljeZDo.Text,
                out var zOd, out var zDo, out var napakaLetve))
        {
            Pokazi(napakaLetve);
            PoljeZOd.Focus();
            return;
        }

        // Spremembe vpišemo v obstoječi zapis izbranega profila.
        var zapis = v.Zapis;
        // The old name must be read before it is overwritten below, because the caller looks the
        // profile up in the drawing by this name.
        StariNaziv = zapis.Naziv;

        // Ali naj se profil pomakne na sredino vidnega dela risbe? To ni del njegovih podatkov, ampak
        // dejanje, ki izris profila takoj premakne.
        Premakni = KljukicaPremakni.IsChecked == true;

        zapis.Naziv = naziv;
        zapis.Opomba = (PoljeOpomba.Text ?? "").Trim();
        zapis.Predpona = (PoljePredpona.Text ?? "").Trim();
        zapis.MeriloH = mh;
        zapis.MeriloV = mv;
        zapis.Razmik = razmik;
        zapis.VisinaPisave = visina;
        zapis.ZOd = zOd;
        zapis.ZDo = zDo;
        zapis.KoteNaTerenu = KljukicaKote.IsChecked == true;
        zapis.Dmr = KljukicaDmr.IsChecked == true;
        // Without a route these checkboxes are disabled, so the stored crossing, parcel and
        // building flags are kept rather than taken from the form.
        if (v.ImaTraso)
        {
            zapis.Krizanja = KljukicaKrizanja.IsChecked == true;
            zapis.Parcele = KljukicaParcele.IsChecked == true;
            zapis.Stavbe = KljukicaStavbe.IsChecked == true;
        }

        Izbrano = zapis;
        Dejanje = dejanje;
        DialogResult = true;
        Close();
    }
}
