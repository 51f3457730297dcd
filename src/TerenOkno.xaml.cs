/*
 * Sets up and checks the terrain-drawing options for a rectangle whose width and depth the caller
 * has already measured, and turns them into one command-line argument string. The constructor
 * fills the controls from the stored Nastavitve, and every checkbox or text change runs Osvezi,
 * which enables fields and updates hint texts without blocking input. Izrisi_Click is the only
 * place that rejects bad values; only there are Argumenti built and the settings saved. The caller
 * reads Argumenti after the dialog returns true.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Okno za izris plastnic in kot terena. Zapomni si izbiro, ki jo je uporabnik nazadnje potrdil.
    /// </summary>
    public partial class TerenOkno : Window
    {
        /// <summary>
        /// Loaded once in the constructor and written back only by a confirmed Izrisi_Click, so
        /// Cancel leaves the stored choices unchanged.
        /// </summary>
        private readonly Nastavitve _nastavitve;
        /// <summary>
        /// Width and depth of the chosen area in drawing units, fixed for the window's lifetime.
        /// They feed the spot-height count estimate and the 20,000 limit.
        /// </summary>
        private readonly double _sirina;
        private readonly double _globina;

        /// <summary>Argumenti za Lispov ukaz; sestavljeni šele, ko uporabnik izris potrdi.</summary>
        public string Argumenti { get; private set; } = "";

        public TerenOkno(double sirina, double globina)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            _sirina = sirina;
            _globina = globina;
            _nastavitve = Nastavitve.Preberi();
            // Kakšno je območje in koliko gradiva bo žrl, mora uporabnik videti, preden pritisne Izriši.
            Obseg.Text = string.Format(CultureInfo.CurrentCulture, "Izbrano območje: {0:0} × {1:0} m ({2:0.00} ha).",
                sirina, globina, sirina * globina / 10000.0);

            KljukicaPlastnice.IsChecked = _nastavitve.Plastnice;
            KljukicaKote.IsChecked = _nastavitve.Kote;
            // A stored scatter of 0 means scatter is off, because Izrisi_Click saves 0 whenever
            // that box is unticked.
            KljukicaRaztros.IsChecked = _nastavitve.KoteRaztros > 0;
            KljukicaGlajenje.IsChecked = _nastavitve.TerenGlajenje;
            Kljukica3D.IsChecked = _nastavitve.Teren3d;

            PoljeEkvidistanca.Text = Zapisi(_nastavitve.Ekvidistanca);
            PoljeGlavna.Text = _nastavitve.GlavnaVsaka.ToString(CultureInfo.CurrentCulture);
            PoljeKote.Text = Zapisi(_nastavitve.KoteRazmik);
            // With scatter off, the field still shows 0.8 so it holds a usable value if the box is
            // ticked later.
            PoljeRaztros.Text = Zapisi(_nastavitve.KoteRaztros > 0 ? _nastavitve.KoteRaztros : 0.8);
            PoljeMreza.Text = Zapisi(_nastavitve.TerenMreza);
            PoljeTekst.Text = Zapisi(_nastavitve.TerenVisinaTeksta);
            // Runs once after all controls are filled, because the guard in Osvezi can skip calls
            // made during InitializeComponent.
            Osvezi();
        }

        /// <summary>
        /// Drops trailing zeros, so 0.5 shows as "0,5" in a culture with a decimal comma rather
        /// than "0,500".
        /// </summary>
        private static string Zapisi(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        private void Osvezi_Change(object sender, RoutedEventArgs e) => Osvezi();
        private void Osvezi_Text(object sender, TextChangedEventArgs e) => Osvezi();

        /// <summary>
        /// Glede na kljukice in vpisane vrednosti omogoči polja in osveži opise pod njimi.
        /// </summary>
        private void Osvezi()
        {
            // Checked and TextChanged handlers can fire while InitializeComponent is still
            // creating controls, before these named fields are set.
            if (OpisPlastnic == null || OpisKot == null)
                return;
            bool plastnice = KljukicaPlastnice.IsChecked == true;
            PoljeEkvidistanca.IsEnabled = plastnice;
            PoljeGlavna.IsEnabled = plastnice;
            // The hint is the contour interval times the emphasis step, e.g. 2 m × 5 = every 10 m.
            // Any value that does not parse or is not positive just clears the hint.
            if (!plastnice)
                OpisPlastnic.Text = "";
            else if (UvozOkno.Stevilo(PoljeEkvidistanca.Text, out double ekvidistanca) && ekvidistanca > 0 &&
                     int.TryParse(PoljeGlavna.Text?.Trim(), out int glavna) && glavna > 0)
                OpisPlastnic.Text = string.Format(CultureInfo.CurrentCulture,
                    "Poudarjena in označena bo vsaka {0:0} m.", ekvidistanca * glavna);
            else
                OpisPlastnic.Text = "";

            bool kote = KljukicaKote.IsChecked == true;
            PoljeKote.IsEnabled = kote;
            if (!kote)
                OpisKot.Text = "";
            else if (UvozOkno.Stevilo(PoljeKote.Text, out double razmik) && razmik > 0)
            {
                // Grid points along each side are side / spacing + 1, rounded. For 200 × 100 m at
                // 10 m spacing: 21 × 11 = 231 spot heights.
                double steviloKot = Math.Round(_sirina / razmik + 1) * Math.Round(_globina / razmik + 1);
                OpisKot.Text = string.Format(CultureInfo.CurrentCulture, "Približno {0:0} kot.", steviloKot);
            }
            else
                OpisKot.Text = "";

            // Scatter only applies to spot heights, so its checkbox is disabled along with them,
            // and its field needs both boxes ticked.
            KljukicaRaztros.IsEnabled = kote;
            bool zRaztrosom = kote && KljukicaRaztros.IsChecked == true;
            PoljeRaztros.IsEnabled = zRaztrosom;
            if (!zRaztrosom)
                OpisRaztrosa.Text = kote ? "Kote v pravilni mreži." : "";
            else
                OpisRaztrosa.Text = UvozOkno.Stevilo(PoljeRaztros.Text, out double raztros) && raztros > 0 && raztros <= 1
                    ? "Gostota ostane enaka, lega se naključno premakne."
                    : "Vpiši število med 0 in 1.";

            // Višine vira so v mreži 0,5 m, gostejša mreža torej pomeni samo počasnejši, a nič bolj podroben teren.
            if (UvozOkno.Stevilo(PoljeMreza.Text, out double mreza) && mreza > 0 && mreza < 0.5)
                Pokazi("Vir je mreža 0,5 m; manjši korak ne prinese več podrobnosti.");
            else
                Sporocilo.Visibility = Visibility.Collapsed;
        }

        private void Pokazi(string besedilo)
        {
            Sporocilo.Text = besedilo;
            Sporocilo.Visibility = Visibility.Visible;
        }

        private void Preklici_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Preveri numerična polja, sestavi argumente, zapomni si izbiro in zapre okno.
        /// </summary>
        private void Izrisi_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in the order the fields appear. Each failure shows its message, focuses
            // the field and returns, so nothing is saved or closed until every enabled value
            // passes.
            bool plastnice = KljukicaPlastnice.IsChecked == true;
            bool kote = KljukicaKote.IsChecked == true;
            if (!plastnice && !kote)
            {
                Pokazi("Izberi plastnice, kote terena ali oboje.");
                return;
            }
            double ekvidistanca = 0;
            // The default of 5 is still sent as --glavna-vsaka when contour lines are off, because
            // that argument is always appended.
            int glavna = 5;
            if (plastnice)
            {
                if (!UvozOkno.Stevilo(PoljeEkvidistanca.Text, out ekvidistanca) || ekvidistanca <= 0 || ekvidistanca > 100)
                {
                    Pokazi("Ekvidistanca naj bo število med 0 in 100 metri.");
                    PoljeEkvidistanca.Focus();
                    return;
                }
                if (!int.TryParse(PoljeGlavna.Text?.Trim(), out glavna) || glavna < 1 || glavna > 20)
                {
                    Pokazi("Poudarjena naj bo vsaka 1. do 20. plastnica.");
                    PoljeGlavna.Focus();
                    return;
                }
            }
            double razmik = 0;
            if (kote)
            {
                if (!UvozOkno.Stevilo(PoljeKote.Text, out razmik) || razmik <= 0 || razmik > 500)
                {
                    Pokazi("Razmik med kotami naj bo število med 0 in 500 metri.");
                    PoljeKote.Focus();
                    return;
                }
                // Same estimate as in Osvezi, now as a hard limit. For example, 1000 × 1000 m at 5
                // m spacing gives 201 × 201 = 40,401 points and is rejected.
                double steviloKot = Math.Round(_sirina / razmik + 1) * Math.Round(_globina / razmik + 1);
                if (steviloKot > 20000)
                {
                    Pokazi("Pri tem razmiku bi bilo več kot 20.000 kot - povečaj razmik.");
                    PoljeKote.Focus();
                    return;
                }
            }
            // Stays 0 unless spot heights and scatter are both ticked. The 0 leaves out
            // --kote-raztros and is also what gets stored.
            double raztros = 0;
            if (kote && KljukicaRaztros.IsChecked == true)
            {
                if (!UvozOkno.Stevilo(PoljeRaztros.Text, out raztros) || raztros <= 0 || raztros > 1)
                {
                    Pokazi("Razsutost naj bo število med 0 in 1.");
                    PoljeRaztros.Focus();
                    return;
                }
            }
            if (!UvozOkno.Stevilo(PoljeMreza.Text, out double mreza) || mreza <= 0 || mreza > 50)
            {
                Pokazi("Korak mreže naj bo število med 0 in 50 metri.");
                PoljeMreza.Focus();
                return;
            }
            if (!UvozOkno.Stevilo(PoljeTekst.Text, out double visinaTeksta) || visinaTeksta <= 0 || visinaTeksta > 50)
            {
                Pokazi("Višina pisave naj bo število med 0 in 50 metri.");
                PoljeTekst.Focus();
                return;
            }
            // Numbers are written with the invariant culture, so the decimal separator is always a
            // point, whatever culture the fields were typed and shown in.
            CultureInfo kultura = CultureInfo.InvariantCulture;
            var niz = new StringBuilder();
            // A disabled feature is passed as 0, not left out, so both --ekvidistanca and
            // --kote-razmik are always present.
            niz.Append("--ekvidistanca ").Append((plastnice ? ekvidistanca : 0.0).ToString("0.###", kultura));
            niz.Append(" --kote-razmik ").Append((kote ? razmik : 0.0).ToString("0.###", kultura));
            if (raztros > 0)
                niz.Append(" --kote-raztros ").Append(raztros.ToString("0.###", kultura));
            niz.Append(" --mreza ").Append(mreza.ToString("0.###", kultura));
            niz.Append(" --glajenje ").Append(KljukicaGlajenje.IsChecked == true ? "1" : "0");
            niz.Append(" --glavna-vsaka ").Append(glavna.ToString(kultura));
            niz.Append(" --visina-teksta ").Append(visinaTeksta.ToString("0.###", kultura));
            if (Kljukica3D.IsChecked == true)
                niz.Append(" --teren-3d");
            Argumenti = niz.ToString();
            _nastavitve.Plastnice = plastnice;
            _nastavitve.Kote = kote;
            // The interval and emphasis step are saved only when contour lines are on, and the
            // spacing only when spot heights are on. Values from an unused feature therefore keep
            // the last good setting.
            if (plastnice)
            {
                _nastavitve.Ekvidistanca = ekvidistanca;
                _nastavitve.GlavnaVsaka = glavna;
            }
            if (kote)
                _nastavitve.KoteRazmik = razmik;
            // Saved even when 0, which unticks the scatter box the next time the window opens.
            _nastavitve.KoteRaztros = raztros;
            _nastavitve.TerenMreza = mreza;
            _nastavitve.TerenVisinaTeksta = visinaTeksta;
            _nastavitve.TerenGlajenje = KljukicaGlajenje.IsChecked == true;
            _nastavitve.Teren3d = Kljukica3D.IsChecked == true;
            // Settings are written before DialogResult is set, so they persist exactly when the
            // caller gets true.
            _nastavitve.Zapisi();
            DialogResult = true;
            Close();
        }
    }
}
