/*
 * Shows a dialog for a new sewer channel and collects its settings into a NastavitveNovegaKanala
 * when the user confirms. The constructor fills the controls from the last settings, then builds
 * three dependent selections in a fixed chain: materials, then the catalog classes for the checked
 * material, then the diameters for that material and class. Event handlers rebuild only the part
 * of the chain below the changed control, and they carry the typed DN over. The shared flag
 * _polnimo silences the handlers while the constructor sets controls. Naprej_Click validates the
 * fields, stores the result and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    /// <summary>
    /// Pogovorno okno za nov kanal. Ob vsaki spremembi okno sproti prikaže ime prvega
    /// novega jaška.
    /// </summary>
    public partial class KanalNovOkno : Window
    {
        /// <summary>
        /// Set only by Naprej_Click after every check passes, so it stays null when the dialog is
        /// cancelled.
        /// </summary>
        public NastavitveNovegaKanala Izbrano { get; private set; }

        private readonly KatalogCevi _katalog;
        /// <summary>
        /// Existing entries whose keys are compared as channel labels, both for the free-label
        /// suggestion and for the case-insensitive "already exists" check.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _imena;
        /// <summary>
        /// True while the constructor sets radio buttons and text fields, so the Checked and
        /// TextChanged handlers return at once instead of rebuilding lists from a half-filled form.
        /// </summary>
        private bool _polnimo;

        public KanalNovOkno(KatalogCevi katalog,
            IEnumerable<KeyValuePair<string, string>> obstojeci,
            NastavitveNovegaKanala zadnje)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Icon = Znak.Slika(32, Znak.Modra);

            // Null arguments become an empty catalog and an empty list, so later lookups never
            // deal with null.
            _katalog   = katalog ?? new KatalogCevi();
            _imena     = (obstojeci ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            NastavitveNovegaKanala n = (zadnje ?? new NastavitveNovegaKanala()).Kopija();

            _polnimo = true;
            (n.Sistem == "M" ? SistemM : SistemF).IsChecked = true;
            (n.Narisi ? OsNarisi : OsIzberi).IsChecked = true;
            (n.STokom ? SmerTok : SmerProti).IsChecked = true;
            KljukicaPobrisi.IsChecked = n.PobrisiOs;
            KljukicaUredi.IsChecked   = n.OdpriUrejanje;

            PoljeDnJaska.Text = n.DnJaska.ToString(CultureInfo.InvariantCulture);
            // An empty stored label is replaced by KanalJedro.NoviKanal computed from the existing
            // labels. An empty stored prefix is replaced by the default prefix for the chosen
            // system.
            PoljeKanal.Text   = String.IsNullOrEmpty(n.Kanal)
                ? KanalJedro.NoviKanal(_imena.Select(p => p.Key)) : n.Kanal;
            PoljePredpona.Text = String.IsNullOrEmpty(n.Predpona)
                ? KanalJedro.Predpona(n.Sistem) : n.Predpona;
            _polnimo = false;

            // The order matters: NapolniRazrede reads the material that NapolniMateriale just
            // checked, and NapolniDn reads both material and class.
            NapolniMateriale(n.Material);
            NapolniRazrede(n.Razred);
            NapolniDn(n.Dn);
            OsveziOs();
            OsveziImena();
        }

        private string Sistem => SistemM.IsChecked == true ? "M" : "F";

        /// <summary>
        /// Returns the Tag of the checked radio button, or an empty string when the panel holds
        /// none. For example, no class is checked when the catalog has no classes for the material.
        /// </summary>
        private string IzbranMaterial => PanelMaterial.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";

        private string IzbranRazred => PanelRazred.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";

        // -- Gradnja ---------------------------------------------------------------------------

        private void NapolniMateriale(string zeleni)
        {
            PanelMaterial.Children.Clear();
            string[] vsi = KanalJedro.MaterialiVsi;
            string trenutni = Sistem;
            // Every material is always offered. Only an unknown wanted value falls back to the
            // first material allowed for the current system, and the tooltip lists that system's
            // allowed set.
            if (!vsi.Contains(zeleni))
            {
                zeleni = KanalJedro.Materiali(trenutni)[0];
            }
            foreach (string m in vsi)
            {
                var gumb = new RadioButton
                {
                    Content = m == "JEKLO" ? "Jeklo" : m == "BETON" ? "Beton" : m,
                    Tag = m,
                    GroupName = "Material",
                    IsChecked = m == zeleni,
                };
                gumb.SetResourceReference(StyleProperty, "Izbirnik");
                gumb.Checked += Material_Checked;
                PanelMaterial.Children.Add(gumb);
            }
            PanelMaterial.ToolTip = "Za javni kanal pravilnik dovoli: "
                + String.Join(", ", KanalJedro.Materiali(trenutni))
                + " (14. člen). PP in PVC sta za hišne priključke; kontrola pri javnem kanalu opozori.";
        }

        private void NapolniRazrede(string zeleni)
        {
            PanelRazred.Children.Clear();
            IList<string> razredi = _katalog.Razredi(IzbranMaterial);
            // With no classes, only a note is shown and no radio button exists, so IzbranRazred
            // then returns an empty string.
            if (razredi.Count == 0)
            {
                PanelRazred.Children.Add(new TextBlock
                {
                    Text = "katalog za ta material nima razredov", Opacity = 0.6,
                    FontSize = 11, Margin = new Thickness(0, 4, 0, 6),
                });
                return;
            }
            // Fallback chain: the wanted class, then the catalog's default class, then the first
            // listed class.
            if (!razredi.Contains(zeleni))
            {
                zeleni = _katalog.PrivzetiRazred(IzbranMaterial);
            }
            if (!razredi.Contains(zeleni))
            {
                zeleni = razredi[0];
            }
            foreach (string r in razredi)
            {
                var gumb = new RadioButton
                {
                    Content = r, Tag = r, GroupName = "Razred", IsChecked = r == zeleni,
                };
                gumb.SetResourceReference(StyleProperty, "Izbirnik");
                gumb.Checked += Razred_Checked;
                PanelRazred.Children.Add(gumb);
            }
        }

        private void NapolniDn(int zeleni)
        {
            List<int> premeri = _katalog.Premeri(IzbranMaterial, IzbranRazred).ToList();
            if (premeri.Count == 0)
            {
                // When the catalog gives no diameters for this material and class, the general
                // KanalJedro.VrstaDn series is offered instead.
                premeri = KanalJedro.VrstaDn.ToList();
            }
            IzbiraDn.ItemsSource = premeri.Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
            // An exact match is kept. Otherwise the first listed diameter that is at least the
            // wanted one is taken. For the list 150, 200, 250: wanted 180 gives 200. Wanted 300
            // finds nothing, so FirstOrDefault returns 0, and the check below turns that into 150.
            int izbran = premeri.Contains(zeleni)
                ? zeleni : premeri.FirstOrDefault(d => d >= zeleni);
            if (izbran == 0)
            {
                izbran = premeri[0];
            }
            IzbiraDn.Text = izbran.ToString(CultureInfo.InvariantCulture);
            IzbiraDn.ToolTip = (IzbranMaterial == "PVC" || IzbranMaterial == "PP"
                    ? "Pri " + IzbranMaterial + " je DN zunanji premer; račun uporabi notranjega iz kataloga. " : "")
                + "Najmanjši DN za javni kanal: " + KanalJedro.DnMin(Sistem).ToString(CultureInfo.InvariantCulture) + " mm (13. člen).";
        }

        private void OsveziOs()
        {
            bool narisi = OsNarisi.IsChecked == true;
            KljukicaPobrisi.Visibility = narisi ? Visibility.Collapsed : Visibility.Visible;
            TipkaNaprej.Content = narisi ? "Nariši os" : "Izberi polilinijo";
        }

        private void OsveziImena()
        {
            string predpona = (PoljePredpona.Text ?? "").Trim();
            string kanal = (PoljeKanal.Text ?? "").Trim();
            bool obstaja = _imena.Any(x => String.Equals(x.Key, kanal, StringComparison.OrdinalIgnoreCase));
            // An empty prefix clears the preview. The shown name is the label followed by the next
            // name KanalJedro.NovoImeVKanalu gives for that label and prefix.
            OpisImen.Text = predpona == ""
                ? ""
                : "Prvi nov jašek: " + kanal + KanalJedro.NovoImeVKanalu(_imena, kanal, predpona)
                  + (obstaja ? " (kanal že obstaja, os se mu doda)" : "");
        }

        // -- Dogodki ---------------------------------------------------------------------------

        private void Sistem_Checked(object sender, RoutedEventArgs e)
        {
            // The null check keeps the handler from running before the material panel field is
            // assigned.
            if (_polnimo || PanelMaterial == null)
            {
                return;
            }
            // Privzeto predpono prejšnjega sistema zamenjamo s privzeto novega.
            string stara = KanalJedro.Predpona(Sistem == "M" ? "F" : "M");
            // The prefix is swapped only while it still equals the other system's default, so a
            // prefix the user typed is kept.
            if ((PoljePredpona.Text ?? "").Trim() == stara)
            {
                PoljePredpona.Text = KanalJedro.Predpona(Sistem);
            }
            // The typed DN is read before the rebuild, because NapolniDn overwrites the combo box
            // text.
            int dn = Dn() ?? 0;
            NapolniMateriale(IzbranMaterial);
            NapolniRazrede(IzbranRazred);
            NapolniDn(dn);
        }

        private void Os_Checked(object sender, RoutedEventArgs e)
        {
            if (_polnimo || TipkaNaprej == null)
            {
                return;
            }
            OsveziOs();
        }

        private void Material_Checked(object sender, RoutedEventArgs e)
        {
            if (_polnimo)
            {
                return;
            }
            int dn = Dn() ?? 0;
            // An empty wanted class makes NapolniRazrede fall back to the catalog default for the
            // new material.
            NapolniRazrede("");
            NapolniDn(dn);
        }

        private void Razred_Checked(object sender, RoutedEventArgs e)
        {
            if (_polnimo)
            {
                return;
            }
            NapolniDn(Dn() ?? 0);
        }

        private void Predpona_Changed(object sender, TextChangedEventArgs e)
        {
            if (_polnimo || OpisImen == null)
            {
                return;
            }
            OsveziImena();
        }

        private int? Dn()
        {
            double? d = KanalJedro.Stevilo(IzbiraDn.Text);
            // Unparsable or non-positive text gives null. Other values are rounded, so 199.6
            // becomes 200.
            return d.HasValue && d.Value > 0 ? (int)Math.Round(d.Value) : null;
        }

        private void Naprej_Click(object sender, RoutedEventArgs e)
        {
            int? dn = Dn();
            // Checks run in order, and only the first failing one shows its message.
            if (dn == null)
            {
                Napaka("DN cevi mora biti pozitivno število v mm.");
                return;
            }
            double? dnJaska = KanalJedro.Stevilo(PoljeDnJaska.Text);
            if (dnJaska == null || dnJaska.Value <= 0)
            {
                Napaka("DN jaška mora biti pozitivno število v mm.");
                return;
            }
            string predpona = (PoljePredpona.Text ?? "").Trim();
            string kanal = (PoljeKanal.Text ?? "").Trim();
            if (kanal.Any(Char.IsWhiteSpace))
            {
                Napaka("Oznaka kanala je ena beseda brez presledkov, npr. K2.");
                return;
            }
            // The prefix must be a single non-empty word without digits.
            if (predpona == "" || predpona.Any(Char.IsWhiteSpace) || predpona.Any(Char.IsDigit))
            {
                Napaka("Predpona imen je ena beseda brez številk, npr. RJ ali MJ.");
                return;
            }

            Izbrano = new NastavitveNovegaKanala
            {
                Sistem = Sistem,
                Narisi = OsNarisi.IsChecked == true,
                STokom = SmerTok.IsChecked == true,
                Material = IzbranMaterial,
                Razred = IzbranRazred,
                Dn = dn.Value,
                DnJaska = (int)Math.Round(dnJaska.Value),
                Predpona = predpona,
                Kanal = kanal,
                PobrisiOs = KljukicaPobrisi.IsChecked == true,
                OdpriUrejanje = KljukicaUredi.IsChecked == true,
            };
            // Setting DialogResult to true closes the modal dialog. The caller then reads Izbrano.
            DialogResult = true;
        }

        private void Preklici_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Napaka(string besedilo)
        {
            Sporocilo.Text = besedilo;
            // The message panel is made visible here, and no shown code hides it again.
            Sporocilo.Visibility = Visibility.Visible;
        }
    }
}
