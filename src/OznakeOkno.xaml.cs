/*
 * Shows two lists of checkboxes, one with the point fields and one with the pipe fields available
 * for a network. A box starts ticked when its key is in the given selection. On OK, the ticked
 * keys are read back into Tocke and Cevi, and the dialog closes with a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    /// <summary>Izbor polj, ki jih oznake tock in cevi omrezja pokazejo v situaciji.</summary>
    public partial class OznakeOkno : Window
    {
        /// <summary>Izbrani kljuci polj tock in cevi; nastavljeni le ob V redu.</summary>
        public string[] Tocke { get; private set; }
        public string[] Cevi { get; private set; }

        public OznakeOkno(string mreza, string[] tocke, string[] cevi)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            // Any network other than KANAL is headed as nodes.
            NaslovTock.Text = mreza == "KANAL" ? "Jaški" : "Vozlišča";
            Napolni(PoljaTock, OznakeSituacije.Polja(mreza, false), tocke);
            Napolni(PoljaCevi, OznakeSituacije.Polja(mreza, true), cevi);
        }

        private static void Napolni(StackPanel panel, string[][] polja, string[] izbrana)
        {
            foreach (string[] p in polja)
                panel.Children.Add(new CheckBox { Content = p[1], Tag = p[0], IsChecked = izbrana.Contains(p[0]), Margin = new Thickness(0, 2, 0, 2) });
        }

        /// <summary>
        /// Keys come back in the order the fields are offered, not in the order of the incoming
        /// selection.
        /// </summary>
        private static string[] Izbrana(StackPanel panel) =>
            panel.Children.OfType<CheckBox>().Where(k => k.IsChecked == true).Select(k => (string)k.Tag).ToArray();

        private void VRedu_Click(object sender, RoutedEventArgs e)
        {
            Tocke = Izbrana(PoljaTock);
            Cevi = Izbrana(PoljaCevi);
            DialogResult = true;
        }
    }
}
