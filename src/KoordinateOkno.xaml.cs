/*
 * Dialog that lets the user pick a target system (D48 or D96) and a transformation (national or
 * one region), previews its effect at the selection centre, and on confirmation exposes the choice
 * through VD48 and Izbrana and persists it to Nastavitve. The _tiho flag makes Osvezi return early
 * while the constructor and Pripravi set controls from code, since setting IsChecked or
 * SelectedItem raises the change handlers. Callers read VD48 and Izbrana only after DialogResult
 * is true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    public partial class KoordinateOkno : Window
    {
        private readonly Nastavitve _nastavitve;
        /// <summary>
        /// Selection centre in the source system, used for the preview and deviation text.
        /// </summary>
        private readonly double _e, _n;

        /// <summary>Ali naj se koordinate pretvorijo v D48 (sicer v D96).</summary>
        public bool VD48 { get; private set; }

        /// <summary>Izbrana regija; Koordinate.Drzavna, če je izbrana državna transformacija.</summary>
        public Regija Izbrana { get; private set; }

        /// <summary>
        /// Starts true so change events raised during InitializeComponent and the radio-button
        /// setup do nothing before the region list is filled.
        /// </summary>
        private bool _tiho = true;

        public KoordinateOkno(int koliko, double e, double n)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            _nastavitve = Nastavitve.Preberi();
            _e = e; _n = n;
            Izbrano.Text = string.Format(CultureInfo.CurrentCulture,
                "Izbranih entitet: {0}. Središče izbire: {1:0.00}, {2:0.00}.", koliko, e, n);
            if (_nastavitve.VD48) SmerVD48.IsChecked = true; else SmerVD96.IsChecked = true;
            _tiho = false;
            Pripravi();
        }

        private bool VD48Izbran { get { return SmerVD48.IsChecked == true; } }

        private void Pripravi()
        {
            _tiho = true;
            SeznamRegij.ItemsSource = Koordinate.Moznosti;
            // A stored region number with no match falls back to the national entry.
            var r = Koordinate.Moznosti.FirstOrDefault(x => x.Stevilka == _nastavitve.Regija);
            SeznamRegij.SelectedItem = r ?? Koordinate.Drzavna;
            _tiho = false;
            // Runs once after suppression is lifted, so the preview reflects the final selection.
            Osvezi();
        }

        private void Osvezi()
        {
            if (_tiho) return;
            var r = SeznamRegij.SelectedItem as Regija;
            if (r == null) { Primer.Text = ""; OpisRegije.Text = ""; return; }
            if (r.Stevilka == 0)
                OpisRegije.Text = "Državna 7-parametrična transformacija velja za vso Slovenijo in ne " +
                    "zahteva izbire območja. Na območju izbire se ji prilega podobnostna transformacija, " +
                    "zato krožnice, besedilo in bloki ostanejo nedotaknjeni.";
            else
            {
                // A D48 target means the source is D96, which is what Odstopanje's izD96 argument
                // expects.
                double od = Koordinate.Odstopanje(r, _e, _n, VD48Izbran);
                OpisRegije.Text = string.Format(CultureInfo.CurrentCulture,
                    "Uradni regionalni parametri Geodetske uprave za to območje. Od državne transformacije " +
                    "se na središču izbire razlikujejo za {0:0.00} m. Območje izberi po legi risbe, ne po tem odstopanju.", od);
            }
            // For the national entry, PoRegiji runs the full chain, so the preview shows the exact
            // national result rather than the fitted similarity.
            var (u, v) = Koordinate.PoRegiji(r, _e, _n, VD48Izbran);
            // Magnitude of the shift from the input point to the converted point, in metres.
            double razlika = Math.Sqrt((u - _e) * (u - _e) + (v - _n) * (v - _n));
            string info = r.Stevilka == 0 ? ""
                : string.Format(CultureInfo.CurrentCulture,
                    "\nMerilo {0:0.0000000000}, zasuk {1:0.000000}″, pomik E {2:0.000} m, pomik N {3:0.000} m.",
                    r.Merilo, r.Zasuk, r.PomikE, r.PomikN);
            Primer.Text = string.Format(CultureInfo.CurrentCulture,
                "Središče izbire {0:0.00}, {1:0.00}  →  {2:0.00}, {3:0.00}   (premik {4:0.00} m){5}",
                _e, _n, u, v, razlika, info);
        }

        private void Smer_Change(object sender, RoutedEventArgs e) { Osvezi(); }
        private void Regija_Change(object sender, SelectionChangedEventArgs e) { Osvezi(); }

        private void Pretvori_Click(object sender, RoutedEventArgs e)
        {
            var r = SeznamRegij.SelectedItem as Regija;
            // Without a selection, the dialog shows a message and stays open.
            if (r == null) { Sporocilo.Text = "Izberi območje."; Sporocilo.Visibility = Visibility.Visible; return; }
            VD48 = VD48Izbran;
            Izbrana = r;
            // The choice is saved before closing, so the next dialog opens with the same direction
            // and region.
            _nastavitve.VD48 = VD48;
            _nastavitve.Regija = r.Stevilka;
            _nastavitve.Zapisi();
            DialogResult = true;
            Close();
        }

        private void Preklici_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
