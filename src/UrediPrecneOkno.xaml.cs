/*
 * A dialog that lists stored cross-section records, shows the selected record's six settings in
 * text fields and explains the effect of each edit as it is typed. The refresh and station buttons
 * validate the fields and close with DialogResult true, handing the caller a new record in Izbrano
 * and the action in Dejanje. Deleting skips validation and, after a Yes/No question, passes the
 * selected record itself with "izbrisi". Preklici closes with DialogResult false and leaves
 * Izbrano null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Wpf = System.Windows.Controls;

namespace Galtalio
{
    public partial class UrediPrecneOkno : Window
    {
        private readonly List<ZapisPrecnih> _zapisi;
        /// <summary>
        /// Set while Seznam_Changed writes the six fields, so that Osvezi, which Osvezi_Text runs
        /// on every text change, does not react to half-filled values. Seznam_Changed calls Osvezi
        /// once after filling.
        /// </summary>
        private bool _polnimo;

        /// <summary>Kateri zapis je v oknu izbran in kaj je z njim storjeno.</summary>
        public ZapisPrecnih Izbrano { get; private set; }
        /// <summary>
        /// Keeps "osvezi" unless a button sets it, so a cancelled dialog still reports this value;
        /// callers must check DialogResult or Izbrano first.
        /// </summary>
        public string Dejanje { get; private set; } = "osvezi";

        public UrediPrecneOkno(IList<ZapisPrecnih> zapisi)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();

            // The window works on its own copy of the list. A null argument gives an empty list,
            // so nothing is selected and Tekoca is null, and the action buttons answer with the
            // pick-a-record message.
            _zapisi = new List<ZapisPrecnih>(zapisi ?? new List<ZapisPrecnih>());
            Seznam.ItemsSource = _zapisi;
            if (_zapisi.Count > 0) Seznam.SelectedIndex = 0;
            // Exactly one record gets the singular sentence; zero and every other count use the
            // numbered form.
            Povzetek.Text = _zapisi.Count == 1
                ? "V risbi je ena trasa s prečnimi profili."
                : string.Format(CultureInfo.CurrentCulture,
                    "V risbi je {0} tras s prečnimi profili.", _zapisi.Count);
        }

        private ZapisPrecnih Tekoca => Seznam.SelectedItem as ZapisPrecnih;

        /// <summary>
        /// Shows up to three decimals with trailing zeros dropped, in the user's culture: 0.5
        /// appears as "0.5" or "0,5", and 250 as "250".
        /// </summary>
        private static string Z(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
        {
            var zapis = Tekoca;
            if (zapis == null) return;

            _polnimo = true;
            PoljeMeriloH.Text = Z(zapis.MeriloH);
            PoljeMeriloV.Text = Z(zapis.MeriloV);
            PoljeKot.Text = Z(zapis.RazmikKot);
            PoljeLevo.Text = Z(zapis.Levo);
            PoljeDesno.Text = Z(zapis.Desno);
            PoljeRazmik.Text = Z(zapis.Razmik);
            _polnimo = false;

            // Refreshing and changing stations both need the axis, so these buttons are disabled
            // for records without one; deleting stays possible.
            TipkaOsvezi.IsEnabled = zapis.ImaOs;
            TipkaStacionaze.IsEnabled = zapis.ImaOs;

            Stanje.Text = zapis.ImaOs
                ? string.Format(CultureInfo.CurrentCulture,
                    "{0} profilov na {1:0.0} m osi. Osvežitev pobriše list in linije te trase in jih nariše znova na istem mestu; drugih tras se ne dotakne.",
                    zapis.Stacionaze.Count, zapis.DolzinaOsi)
                : "Osi te trase ni več v risbi, zato profilov ni mogoče izračunati znova. Lahko jih izbrišeš in narediš na novo z ZRPRECNI.";

            Osvezi();
        }

        private void Osvezi_Text(object sender, TextChangedEventArgs e) => Osvezi();

        /// <summary>Pove, kaj nove številke pomenijo, še preden se pritisne gumb.</summary>
        private void Osvezi()
        {
            // The null check on OpisMerila covers text changes raised while the window's content
            // is still being created.
            if (_polnimo || OpisMerila == null || Tekoca == null) return;

            if (UvozOkno.Stevilo(PoljeMeriloH.Text, out double mh) && mh > 0
                && UvozOkno.Stevilo(PoljeMeriloV.Text, out double mv) && mv > 0)
            {
                // This is the ratio of horizontal to vertical scale: 1000 and 100 give 10,
                // reported as heights exaggerated 10 times. A ratio within 1e-9 of 1 counts as no
                // exaggeration, and a field that is not a positive number clears the text.
                double razmerje = mh / mv;
                OpisMerila.Text = Math.Abs(razmerje - 1) < 1e-9
                    ? "Brez višinskega pretiravanja."
                    : string.Format(CultureInfo.CurrentCulture, "Višine so {0:0.#}-krat pretirane.", razmerje);
            }
            else OpisMerila.Text = "";

            var zapis = Tekoca;
            // The spacing counts as changed only when it differs from the stored value by more
            // than 1e-6. An unparsable value falls into the else branch, just like an unchanged
            // one.
            if (UvozOkno.Stevilo(PoljeRazmik.Text, out double razmik)
                && Math.Abs(razmik - zapis.Razmik) > 1e-6)
            {
                OpisRazmika.Text = zapis.RocneStacionaze
                    ? "Nov razmik naredi profile znova na vsakih toliko metrov; ročno dodane in odstranjene stacionaže se izgubijo."
                    : "Nov razmik naredi profile znova na vsakih toliko metrov.";
            }
            else OpisRazmika.Text = zapis.RocneStacionaze
                ? "Stacionaže so bile ročno dopolnjene; ostanejo, dokler ne spremeniš razmika."
                : "";

            // Any edit hides the last error message shown by Pokazi.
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

        private void Osvezi_Click(object sender, RoutedEventArgs e) => Potrdi("osvezi");
        private void Stacionaze_Click(object sender, RoutedEventArgs e) => Potrdi("postaje");

        private void Izbrisi_Click(object sender, RoutedEventArgs e)
        {
            var zapis = Tekoca;
            if (zapis == null) { Pokazi("Izberi traso iz seznama."); return; }

            string vprasanje = string.Format(CultureInfo.CurrentCulture,
                "Prečni profili trase {0} bodo izbrisani: list, linije v tlorisu in shranjeni zapis. Os ostane v risbi.\n\nNadaljujem?",
                zapis.Naziv);
            // No is the default button, and any answer other than Yes leaves the dialog open with
            // nothing set.
            if (MessageBox.Show(this, vprasanje, "GALTALIO", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;

            Izbrano = zapis;
            Dejanje = "izbrisi";
            DialogResult = true;
            Close();
        }

        private void Potrdi(string dejanje)
        {
            var zapis = Tekoca;
            if (zapis == null) { Pokazi("Izberi traso iz seznama."); return; }

            // Fields are checked in screen order. The first one that is not a number gets the
            // message and the focus, and the dialog stays open.
            if (!UvozOkno.Stevilo(PoljeMeriloH.Text, out double mh)) { Pokazi("Vodoravno merilo ni število."); PoljeMeriloH.Focus(); return; }
            if (!UvozOkno.Stevilo(PoljeMeriloV.Text, out double mv)) { Pokazi("Navpično merilo ni število."); PoljeMeriloV.Focus(); return; }
            if (!UvozOkno.Stevilo(PoljeKot.Text, out double kot)) { Pokazi("Razmik kot ni število."); PoljeKot.Focus(); return; }
            if (!UvozOkno.Stevilo(PoljeLevo.Text, out double levo)) { Pokazi("Širina levo ni število."); PoljeLevo.Focus(); return; }
            if (!UvozOkno.Stevilo(PoljeDesno.Text, out double desno)) { Pokazi("Širina desno ni število."); PoljeDesno.Focus(); return; }
            if (!UvozOkno.Stevilo(PoljeRazmik.Text, out double razmik)) { Pokazi("Razmik profilov ni število."); PoljeRazmik.Focus(); return; }

            // An empty string from Preveri means the values are acceptable; otherwise its text is
            // shown and the dialog stays open.
            string napaka = PrecniJedro.Preveri(levo, desno, mh, mv, kot, razmik);
            if (napaka.Length > 0) { Pokazi(napaka); return; }

            // V izhod gre kopija zapisa z novimi vrednostmi.
            Izbrano = new ZapisPrecnih
            {
                Oznaka = zapis.Oznaka,
                Naziv = zapis.Naziv,
                ImaOs = zapis.ImaOs,
                DolzinaOsi = zapis.DolzinaOsi,
                Levo = levo,
                Desno = desno,
                MeriloH = mh,
                MeriloV = mv,
                RazmikKot = kot,
                Razmik = razmik,
                Stacionaze = zapis.Stacionaze
            };
            // The record held in _zapisi keeps its old values; only Izbrano carries the edited
            // numbers.
            Dejanje = dejanje;
            DialogResult = true;
            Close();
        }
    }
}
