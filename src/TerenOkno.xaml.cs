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
        private readonly Nastavitve _nastavitve;
        private readonly double _sirina;
        private readonly double _globina;

        /// <summary>Argumenti za Lispov ukaz; sestavljeni šele, ko uporabnik izris potrdi.</summary>
        public string Argumenti { get; private set; } = "";

        public TerenOkno(double aSirina, double aGlobina)
        {
            // The merged style dictionary must be in place before InitializeComponent so the XAML
            // can resolve its resources.
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            // The area size is stored before any field is filled, because filling the fields
            // raises TextChanged and Osvezi estimates the spot-height count from it.
            _sirina = aSirina;
            _globina = aGlobina;
            _nastavitve = Nastavitve.Preberi();
            // Kakšno je območje in koliko gradiva bo žrl, mora uporabnik videti, preden pritisne Izriši.
            Obseg.Text = string.Format(CultureInfo.CurrentCulture, "Izbrano območje: {0:0} × {1:0} m ({2:0.00} ha).",
                aSirina, aGlobina, aSirina * aGlobina / 10000.0);

            KljukicaPlastnice.IsChecked = _nastavitve.Plastnice;
            KljukicaKote.IsChecked = _nastavitve.Kote;
            // A saved scatter of zero means scatter was off, so the box is unchecked and the field
            // falls back to 0.8 instead of showing zero.
            KljukicaRaztros.IsChecked = _nastavitve.KoteRaztros > 0;
            KljukicaGlajenje.IsChecked = _nastavitve.TerenGlajenje;
            Kljukica3D.IsChecked = _nastavitve.Teren3d;

            PoljeEkvidistanca.Text = Zapisi(_nastavitve.Ekvidistanca);
            PoljeGlavna.Text = _nastavitve.GlavnaVsaka.ToString(CultureInfo.CurrentCulture);
            PoljeKote.Text = Zapisi(_nastavitve.KoteRazmik);
            PoljeRaztros.Text = Zapisi(_nastavitve.KoteRaztros > 0 ? _nastavitve.KoteRaztros : 0.8);
            PoljeMreza.Text = Zapisi(_nastavitve.TerenMreza);
            PoljeTekst.Text = Zapisi(_nastavitve.TerenVisinaTeksta);
            Osvezi();
        }

        private static string Zapisi(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        private void Osvezi_Change(object sender, RoutedEventArgs e) => Osvezi();
        private void Osvezi_Text(object sender, TextChangedEventArgs e) => Osvezi();

        /// <summary>
        /// Glede na kljukice in vpisane vrednosti omogoči polja in osveži opise pod njimi.
        /// </summary>
        private void Osvezi()
        {
            // TextChanged fires while InitializeComponent is still building the window, before the
            // description blocks exist; this guard skips those early calls.
            if (OpisPlastnic == null || OpisKot == null)
                return;
            bool aPl = KljukicaPlastnice.IsChecked == true;
            PoljeEkvidistanca.IsEnabled = aPl;
            PoljeGlavna.IsEnabled = aPl;
            if (!aPl)
                OpisPlastnic.Text = "";
            else if (UvozOkno.Stevilo(PoljeEkvidistanca.Text, out double aEkv) && aEkv > 0 &&
                     int.TryParse(PoljeGlavna.Text?.Trim(), out int aGlavna) && aGlavna > 0)
                OpisPlastnic.Text = string.Format(CultureInfo.CurrentCulture,
                    "Poudarjena in označena bo vsaka {0:0} m.", aEkv * aGlavna);
            else
                OpisPlastnic.Text = "";

            bool aKo = KljukicaKote.IsChecked == true;
            PoljeKote.IsEnabled = aKo;
            if (!aKo)
                OpisKot.Text = "";
            else if (UvozOkno.Stevilo(PoljeKote.Text, out double aRazmik) && aRazmik > 0)
            {
                // Spot heights per side are side/spacing + 1 rounded; e.g. 100 × 50 m at 10 m
                // spacing gives 11 × 6 = 66.
                double aStOkvirov = Math.Round(_sirina / aRazmik + 1) * Math.Round(_globina / aRazmik + 1);
                OpisKot.Text = string.Format(CultureInfo.CurrentCulture, "Približno {0:0} kot.", aStOkvirov);
            }
            else
                OpisKot.Text = "";

            // Scatter only applies to spot heights, so its checkbox and field follow the
            // spot-heights choice.
            KljukicaRaztros.IsEnabled = aKo;
            bool aRaztros = aKo && KljukicaRaztros.IsChecked == true;
            PoljeRaztros.IsEnabled = aRaztros;
            if (!aRaztros)
                OpisRaztrosa.Text = aKo ? "Kote v pravilni mreži." : "";
            else
                OpisRaztrosa.Text = UvozOkno.Stevilo(PoljeRaztros.Text, out double aR) && aR > 0 && aR <= 1
                    ? "Gostota ostane enaka, lega se naključno premakne."
                    : "Vpiši število med 0 in 1.";

            // Višine vira so v mreži 0,5 m, gostejša mreža torej pomeni samo počasnejši, a nič bolj podroben teren.
            if (UvozOkno.Stevilo(PoljeMreza.Text, out double aMreza) && aMreza > 0 && aMreza < 0.5)
                Pokazi("Vir je mreža 0,5 m; manjši korak ne prinese več podrobnosti.");
            else
                Sporocilo.Visibility = Visibility.Collapsed;
        }

        private void Pokazi(string aBesedilo)
        {
            Sporocilo.Text = aBesedilo;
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
            bool aPl = KljukicaPlastnice.IsChecked == true;
            bool aKo = KljukicaKote.IsChecked == true;
            if (!aPl && !aKo)
            {
                Pokazi("Izberi plastnice, kote terena ali oboje.");
                return;
            }
            // Values for a disabled group are not validated; the defaults keep the argument string
            // complete, and zero spacing or interval marks that group as off.
            double anEkv = 0;
            int aGlavna = 5;
            if (aPl)
            {
                if (!UvozOkno.Stevilo(PoljeEkvidistanca.Text, out anEkv) || anEkv <= 0 || anEkv > 100)
                {
                    Pokazi("Ekvidistanca naj bo število med 0 in 100 metri.");
                    PoljeEkvidistanca.Focus();
                    return;
                }
                if (!int.TryParse(PoljeGlavna.Text?.Trim(), out aGlavna) || aGlavna < 1 || aGlavna > 20)
                {
                    Pokazi("Poudarjena naj bo vsaka 1. do 20. plastnica.");
                    PoljeGlavna.Focus();
                    return;
                }
            }
            double aRazmik = 0;
            if (aKo)
            {
                if (!UvozOkno.Stevilo(PoljeKote.Text, out aRazmik) || aRazmik <= 0 || aRazmik > 500)
                {
                    Pokazi("Razmik med kotami naj bo število med 0 in 500 metri.");
                    PoljeKote.Focus();
                    return;
                }
                // Same estimate as in Osvezi; above 20,000 spot heights the user must widen the
                // spacing before drawing.
                double aStOkvirov = Math.Round(_sirina / aRazmik + 1) * Math.Round(_globina / aRazmik + 1);
                if (aStOkvirov > 20000)
                {
                    Pokazi("Pri tem razmiku bi bilo več kot 20.000 kot - povečaj razmik.");
                    PoljeKote.Focus();
                    return;
                }
            }
            double aRaztros = 0;
            if (aKo && KljukicaRaztros.IsChecked == true)
            {
                if (!UvozOkno.Stevilo(PoljeRaztros.Text, out aRaztros) || aRaztros <= 0 || aRaztros > 1)
                {
                    Pokazi("Razsutost naj bo število med 0 in 1.");
                    PoljeRaztros.Focus();
                    return;
                }
            }
            if (!UvozOkno.Stevilo(PoljeMreza.Text, out double aMreza) || aMreza <= 0 || aMreza > 50)
            {
                Pokazi("Korak mreže naj bo število med 0 in 50 metri.");
                PoljeMreza.Focus();
                return;
            }
            if (!UvozOkno.Stevilo(PoljeTekst.Text, out double aTekst) || aTekst <= 0 || aTekst > 50)
            {
                Pokazi("Višina pisave naj bo število med 0 in 50 metri.");
                PoljeTekst.Focus();
                return;
            }
            CultureInfo aClovSlog = CultureInfo.InvariantCulture;
            var aBesedilo = new StringBuilder();
            aBesedilo.Append("--ekvidistanca ").Append((aPl ? anEkv : 0.0).ToString("0.###", aClovSlog));
            aBesedilo.Append(" --kote-razmik ").Append((aKo ? aRazmik : 0.0).ToString("0.###", aClovSlog));
            // The scatter option is left out entirely when scatter is off, so zero is never
            // passed.
            if (aRaztros > 0)
                aBesedilo.Append(" --kote-raztros ").Append(aRaztros.ToString("0.###", aClovSlog));
            aBesedilo.Append(" --mreza ").Append(aMreza.ToString("0.###", aClovSlog));
            aBesedilo.Append(" --glajenje ").Append(KljukicaGlajenje.IsChecked == true ? "1" : "0");
            aBesedilo.Append(" --glavna-vsaka ").Append(aGlavna.ToString(aClovSlog));
            aBesedilo.Append(" --visina-teksta ").Append(aTekst.ToString("0.###", aClovSlog));
            if (Kljukica3D.IsChecked == true)
                aBesedilo.Append(" --teren-3d");
            Argumenti = aBesedilo.ToString();
            // Settings are saved only after every check passes, so a rejected entry is never
            // remembered; spacing and interval stay as before when their group is off.
            _nastavitve.Plastnice = aPl;
            _nastavitve.Kote = aKo;
            if (aPl)
            {
                _nastavitve.Ekvidistanca = anEkv;
                _nastavitve.GlavnaVsaka = aGlavna;
            }
            if (aKo)
                _nastavitve.KoteRazmik = aRazmik;
            _nastavitve.KoteRaztros = aRaztros;
            _nastavitve.TerenMreza = aMreza;
            _nastavitve.TerenVisinaTeksta = aTekst;
            _nastavitve.TerenGlajenje = KljukicaGlajenje.IsChecked == true;
            _nastavitve.Teren3d = Kljukica3D.IsChecked == true;
            _nastavitve.Zapisi();
            // Setting DialogResult closes a modal window and makes ShowModalWindow return true,
            // which is what lets the command continue.
            DialogResult = true;
            Close();
        }
    }
}
