/*
 * Dialog for a new water pipe that starts from the previous choice and returns the user's new
 * choice in Izbrano. The constructor builds the material buttons, restores the other controls, and
 * fills the class buttons and the diameter list while _polnimo is true. Clearing _polnimo
 * afterwards lets the Checked handlers rebuild the class and diameter lists when the user changes
 * material or class. Naprej_Click validates the diameter, builds Izbrano and closes with
 * DialogResult true; Preklici_Click closes with false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Galtalio
{
    // Okno nov vodovod. Material in razred se pokažeta kot gumbi (RadioButton),
    // DN pa se napolni v ComboBox glede na izbiro.
    public partial class VodovodNovOkno : Window
    {
        private readonly NovVodovod _zacetno;
        /// <summary>
        /// Checked handlers skip refilling while this is true, so the restored class and diameter
        /// are not overwritten with defaults during construction.
        /// </summary>
        private bool _polnimo = true;     // med nastavljanjem ignoriraj dogodke

        public NovVodovod Izbrano { get; private set; }

        public VodovodNovOkno(NovVodovod zadnje)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Icon = Znak.Slika(32, Znak.Modra);

            // A null previous choice falls back to a new NovVodovod with its default values.
            _zacetno = zadnje ?? new NovVodovod();

            // materiali – gumbi
            foreach (string m in VodovodJedro.Materiali)
            {
                // Only the label of "JEKLO" changes; Tag keeps the code value that the Material
                // property reads.
                RadioButton gm = Cip(m == "JEKLO" ? "Jeklo" : m, m, "Material",
                    m == _zacetno.Material);
                gm.Checked += (_, __) =>
                {
                    // A new material rebuilds the class buttons with an empty wish (SDR11 for PE)
                    // and resets the diameter to that material's default.
                    if (!_polnimo) { NapolniRazrede(""); NapolniDn(""); }
                };
                PanelMaterial.Children.Add(gm);
            }

            (_zacetno.IzPolilinije ? OsIzberi : OsNarisi).IsChecked = true;
            KljukicaPobrisi.IsChecked = _zacetno.PobrisiPolilinijo;
            KljukicaUredi.IsChecked   = _zacetno.OdpriUrejanje;
            PoljeVod.Text = _zacetno.Vod ?? "";

            NapolniRazrede(_zacetno.Razred);
            NapolniDn(_zacetno.Dn.ToString(CultureInfo.InvariantCulture));
            _polnimo = false;
            OmogociPobrisi();
        }

        /// <summary>
        /// Reads the Tag of the checked button; with none checked it falls back to "PE".
        /// </summary>
        private string Material => PanelMaterial.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "PE";

        private string Razred => PanelRazred.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";

        /// <summary>
        /// GroupName makes buttons with the same group mutually exclusive; the style is looked up
        /// by resource key, so it resolves from the merged dictionary.
        /// </summary>
        private RadioButton Cip(string besedilo, string vrednost, string skupina, bool izbran)
        {
            var g = new RadioButton { Content = besedilo, Tag = vrednost,
                GroupName = skupina, IsChecked = izbran };
            g.SetResourceReference(FrameworkElement.StyleProperty, "Izbirnik");
            return g;
        }

        // razred/dim: za PE SDR, za ostale le napis DN = notranji premer; za NL napomba SIST EN 545
        private void NapolniRazrede(string zeleni)
        {
            PanelRazred.Children.Clear();
            if (Material != "PE")
            {
                var b = new TextBlock { Text = Material == "NL"
                    ? "SIST EN 545 (DN = notranji premer)" : "DN = notranji premer",
                    Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) };
                b.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
                PanelRazred.Children.Add(b);
                NaslovDn.Text = "DN (mm)";
                return;
            }
            NaslovDn.Text = "d (mm)";
            foreach (string r in new[] { "SDR11", "SDR17" })
            {
                // An empty wish selects SDR11; an unknown value selects neither button, so Razred
                // returns "" and Naprej_Click later substitutes SDR11.
                RadioButton gm = Cip(r, r, "Razred", r == (zeleni == "" ? "SDR11" : zeleni));
                gm.Checked += (_, __) => { if (!_polnimo) NapolniDn(IzbiraDn.Text); };
                PanelRazred.Children.Add(gm);
            }
        }

        // premer: seznam iz jedra za trenuten material/razred; ohrani vpisano
        private void NapolniDn(string besedilo)
        {
            var ds = VodovodJedro.Premeri(Material, Razred);
            IzbiraDn.ItemsSource = ds.Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
            // Text is kept only if it parses to a diameter in the list (fractions truncated,
            // unparsable counts as 0); e.g. PE text "100" not in the list becomes "110". An empty
            // list keeps any non-empty text.
            if (string.IsNullOrEmpty(besedilo)
                || (ds.Count > 0 && !ds.Contains((int)(KanalJedro.Stevilo(besedilo) ?? 0))))
                besedilo = Material == "PE" ? "110" : "100";
            IzbiraDn.Text = besedilo;
        }

        // brisanje založene polilinije smiselno le pri izbiri obstoječe
        private void Os_Checked(object sender, RoutedEventArgs e) => OmogociPobrisi();

        private void OmogociPobrisi()
        {
            // Guards calls made before the checkbox field is assigned.
            if (KljukicaPobrisi == null) return;
            KljukicaPobrisi.IsEnabled = OsIzberi.IsChecked == true;
            KljukicaPobrisi.Opacity = KljukicaPobrisi.IsEnabled ? 1.0 : 0.4;
        }

        private void Naprej_Click(object sender, RoutedEventArgs e)
        {
            double? dn = KanalJedro.Stevilo((IzbiraDn.Text ?? "").Trim());
            // Invalid input shows the message and leaves the dialog open.
            if (dn is null || dn <= 0)
            {
                Sporocilo.Text = "Premer mora biti pozitivno število (mm).";
                Sporocilo.Visibility = Visibility.Visible;
                return;
            }
            // Diameter is rounded, e.g. 109.6 gives 110; non-PE materials get an empty class, and
            // the line name is trimmed and upper-cased.
            Izbrano = new NovVodovod
            {
                Material = Material,
                Razred = Material == "PE" ? (Razred == "" ? "SDR11" : Razred) : "",
                Dn = (int)Math.Round(dn.Value),
                IzPolilinije = OsIzberi.IsChecked == true,
                PobrisiPolilinijo = KljukicaPobrisi.IsChecked == true,
                OdpriUrejanje = KljukicaUredi.IsChecked == true,
                Vod = (PoljeVod.Text ?? "").Trim().ToUpperInvariant()
            };
            // Setting DialogResult closes a dialog shown with ShowDialog.
            DialogResult = true;
        }

        private void Preklici_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
