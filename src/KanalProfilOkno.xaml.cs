using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    /// <summary>
    /// Urejanje profilov v risbi (kanal in vodovod): merila, pisave, letev, vrstice tabele,
    /// odstranitev in temena cevi na globino.
    /// </summary>
    public partial class KanalProfilOkno : Window
    {
        /// <summary>Profili z oznako Odstrani ali Spremenjen, kot jih pusti okno.</summary>
        public List<ProfilKanala> Profili { get; }
        /// <summary>Profil, ob katerem naj se temena postavijo na TemenaGlobina; null, ce ne.</summary>
        public ProfilKanala TemenaProfil { get; private set; }
        public double TemenaGlobina { get; private set; }

        private ProfilKanala _prikazan;

        public KanalProfilOkno(List<ProfilKanala> profili, string naslov)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Profili = profili;
            Naslov.Text = naslov ?? "PROFILI KANALA";
            Seznam.ItemsSource = Profili;
            Seznam.SelectedIndex = 0;
        }

        private void Seznam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The profile shown so far takes the form's values before another one is shown; a
            // refused value keeps it selected.
            if (_prikazan != null && !Prevzemi()) { Seznam.SelectedItem = _prikazan; return; }
            _prikazan = Seznam.SelectedItem as ProfilKanala;
            if (_prikazan == null) return;
            ProfilKanala p = _prikazan;
            Opis.Text = p.Opis;
            PoljeMh.Text = p.Mh.ToString("0");
            PoljeMv.Text = p.Mv.ToString("0");
            PoljePisava.Text = KanalJedro.Lepo(p.Pisava, 1);
            PoljePisavaNaslova.Text = KanalJedro.Lepo(p.PisavaNaslova, 1);
            PoljePisavaKot.Text = p.PisavaKot.HasValue ? KanalJedro.Lepo(p.PisavaKot.Value, 1) : "";
            PoljeZOd.Text = p.ZOd.HasValue ? KanalJedro.Lepo(p.ZOd.Value, 2) : "";
            PoljeZDo.Text = p.ZDo.HasValue ? KanalJedro.Lepo(p.ZDo.Value, 2) : "";
            Vrstice.Children.Clear();
            foreach (string[] v in p.Vrste)
                Vrstice.Children.Add(new CheckBox { Content = v[1], Tag = v[0], IsChecked = p.Ima(v[0]) });
            KljukicaOdstrani.IsChecked = p.Odstrani;
            Sporocilo.Text = "";
        }

        /// <summary>Vrednosti obrazca v prikazani profil; ob spremembi ga oznaci kot Spremenjen.</summary>
        private bool Prevzemi()
        {
            ProfilKanala p = _prikazan;
            if (p == null) return true;
            double? mh = KanalJedro.Stevilo(PoljeMh.Text), mv = KanalJedro.Stevilo(PoljeMv.Text);
            double? pis = KanalJedro.Stevilo(PoljePisava.Text), pisN = KanalJedro.Stevilo(PoljePisavaNaslova.Text);
            if (!(mh > 0 && mv > 0 && pis > 0 && pisN > 0)) { Sporocilo.Text = "Merili in pisavi morata biti pozitivni števili."; return false; }
            double? Prosto(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : KanalJedro.Stevilo(t.Text);
            double? pisK = Prosto(PoljePisavaKot), zOd = Prosto(PoljeZOd), zDo = Prosto(PoljeZDo);
            List<string> izbrane = Vrstice.Children.OfType<CheckBox>().Where(k => k.IsChecked == true).Select(k => (string)k.Tag).ToList();
            // The row list stays null (the default rows) while the ticks match the default.
            List<string> vrstice = p.Vrstice == null && p.Vrste.All(v => p.Ima(v[0]) == izbrane.Contains(v[0])) ? null : izbrane;
            bool odstrani = KljukicaOdstrani.IsChecked == true;
            bool spremenjen = mh != p.Mh || mv != p.Mv || pis != p.Pisava || pisN != p.PisavaNaslova || pisK != p.PisavaKot
                || zOd != p.ZOd || zDo != p.ZDo || (vrstice == null) != (p.Vrstice == null)
                || (vrstice != null && !vrstice.SequenceEqual(p.Vrstice));
            p.Mh = mh.Value; p.Mv = mv.Value; p.Pisava = pis.Value; p.PisavaNaslova = pisN.Value;
            p.PisavaKot = pisK; p.ZOd = zOd; p.ZDo = zDo; p.Vrstice = vrstice;
            p.Odstrani = odstrani;
            if (spremenjen) p.Spremenjen = true;
            return true;
        }

        private void Temena_Click(object sender, RoutedEventArgs e)
        {
            if (!(KanalJedro.Stevilo(PoljeGlobina.Text) is double g && g > 0)) { Sporocilo.Text = "Globina temena je pozitivno število."; return; }
            if (_prikazan == null || !Prevzemi()) return;
            TemenaProfil = _prikazan;
            TemenaGlobina = g;
            DialogResult = true;
        }

        private void VRedu_Click(object sender, RoutedEventArgs e)
        {
            if (Prevzemi()) DialogResult = true;
        }
    }
}
