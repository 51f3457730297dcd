/*
 * Shows CN results for a list of PovodjeCn basins and lets the user edit them in place, through CN
 * corrections per land-use row and a new soil group per part. Selecting a basin in Seznam sets
 * _tekoce, which every later handler reads and edits, and the summary and both grids are rebuilt
 * from it. Each edit writes into the shared PovodjeCn object, passes it to HidroJedro.Preracunaj
 * with the same _tabela, redraws the summary and refreshes the list so its Postavka text updates.
 * Zapisi_Click will not set a true DialogResult while Sporocilo holds an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    // Okno z rezultati preračuna CN: povzetek, pregled rab in delov
    // ter popravki CN.
    public partial class HidroRezultatiOkno : Window
    {
        /// <summary>
        /// Formats areas, shares and coverage with Slovenian number formatting, so a decimal comma
        /// is shown whatever the system culture is.
        /// </summary>
        private static readonly CultureInfo Sl = CultureInfo.GetCultureInfo("sl-SI");
        /// <summary>
        /// Header texts and column widths of the land-use grid pair up by index, and both arrays
        /// match the eight cells placed in each row of ZgradiVrstice.
        /// </summary>
        private static readonly string[] GlavaVrstic = { "Raba", "Opis", "HSG", "A [m²]", "Delež", "CN tabela", "CN", "Razlog popravka" };
        private static readonly double[] SirineVrstic = { 52, 230, 40, 80, 56, 64, 64, 180 };
        /// <summary>
        /// Header texts and widths of the parts grid, paired by index with the eight cells placed
        /// in each row of ZgradiDele.
        /// </summary>
        private static readonly string[] GlavaDelov = { "Del", "Raba", "Opis rabe", "Skupine (deleži)", "Vir tal", "A [m²]", "Nova skupina", "Razlog popravka" };
        private static readonly double[] SirineDelov = { 60, 52, 200, 120, 60, 80, 90, 180 };

        /// <summary>
        /// These basin objects belong to the caller and are edited in place, so corrections made in
        /// this window show up in the caller's objects.
        /// </summary>
        private readonly List<PovodjeCn> _povodja;
        private readonly HidroJedro.TabelaCn _tabela;
        private readonly List<Postavka> _postavke;
        /// <summary>
        /// Basin currently shown; null until the first selection, and every grid builder and cell
        /// handler reads it without a null check.
        /// </summary>
        private PovodjeCn _tekoce;
        /// <summary>
        /// True while a grid is being rebuilt, so the change handlers of the cells ignore events
        /// during the rebuild instead of writing into the model.
        /// </summary>
        private bool _polnimo;

        /// <summary>
        /// Recalculates every basin before wrapping it in a Postavka, so the list shows current
        /// values. A null basin list becomes empty, and a null or empty warnings list hides the
        /// warnings tab.
        /// </summary>
        public HidroRezultatiOkno(List<PovodjeCn> povodja, HidroJedro.TabelaCn tabela, IList<string> opozorila, string amc)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Icon = Znak.Slika(32, Znak.Modra);

            _povodja = povodja ?? new List<PovodjeCn>();
            _tabela = tabela;
            foreach (var p in _povodja) HidroJedro.Preracunaj(p, _tabela);
            _postavke = _povodja.Select(p => new Postavka { P = p }).ToList();
            Seznam.ItemsSource = _postavke;

            // Selects the AMC item whose Tag equals amc, with null treated as "II"; when nothing
            // matches, index 1 is chosen.
            foreach (ComboBoxItem i in IzbiraAmc.Items)
                if ((string)i.Tag == (amc ?? "II")) IzbiraAmc.SelectedItem = i;
            if (IzbiraAmc.SelectedItem == null) IzbiraAmc.SelectedIndex = 1;

            var op = (opozorila ?? new List<string>()).ToList();
            Opozorila.Text = string.Join("\n", op.Select(o => "• " + o));
            KarticaOpozoril.Visibility = op.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Selecting the first basin raises Seznam_Changed, which fills the title, summary and
            // both grids.
            if (_postavke.Count > 0) Seznam.SelectedIndex = 0;
        }

        /// <summary>
        /// Tag of the chosen AMC item, or "II" when nothing is selected or the tag is not a string.
        /// </summary>
        public string Amc => (IzbiraAmc.SelectedItem as ComboBoxItem)?.Tag as string ?? "II";


        private void Amc_Changed(object sender, SelectionChangedEventArgs e) { }

        private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A null selection returns at once and leaves the panels as they were.
            _tekoce = (Seznam.SelectedItem as Postavka)?.P;
            if (_tekoce == null) return;
            NaslovPovodja.Text = _tekoce.Ime + "  -  A = "
                + _tekoce.Povrsina.ToString("N1", Sl) + " m²";
            Povzetek();
            ZgradiVrstice();
            ZgradiDele();
        }

        private void Povzetek()
        {
            CnI.Text = HidroJedro.Lepo(_tekoce.CnI, 1);
            CnII.Text = HidroJedro.Lepo(_tekoce.CnII, 1);
            CnIII.Text = HidroJedro.Lepo(_tekoce.CnIII, 1);
            Pokritost.Text = (_tekoce.PokritostTal * 100.0).ToString("N1", Sl) + " %";
        }
        // ---- tabela rab: popravki CN ----------

        private void ZgradiVrstice()
        {
            // Set before any cell exists and cleared only at the end, so none of the handlers
            // attached below act until the grid is complete.
            _polnimo = true;
            // A rebuild replaces every text field, so an earlier invalid-CN message no longer
            // applies; left in place, it would keep blocking Zapisi_Click.
            Sporocilo.Text = "";
            var g = TabelaVrstic;
            // Columns 3 to 6 hold numbers and get right-aligned headers.
            Pripravi(g, SirineVrstic, GlavaVrstic, 3, 4, 5, 6);
            int r = 1;
            foreach (var v in _tekoce.Vrstice)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Celica(g, r, 0, v.Raba);
                Celica(g, r, 1, v.Opis);
                // An empty HSG shows as "-", and the same empty value disables the CN field below.
                Celica(g, r, 2, v.Hsg == "" ? "-" : v.Hsg);
                Celica(g, r, 3, v.Povrsina.ToString("N1", Sl), true);
                Celica(g, r, 4, (v.Delez * 100.0).ToString("N1", Sl) + " %", true);
                Celica(g, r, 5, HidroJedro.Lepo(v.CnTabela, 0), true);
                string kljuc = v.Kljuc;
                // If the key is found, the field shows the stored correction, e.g. 81.5 appears as
                // "81,5"; if not, po stays null and the field shows the table CN through Lepo.
                _tekoce.PopravkiCn.TryGetValue(kljuc, out PopravekCn po);
                var cn = Polje(po != null ? po.Vrednost.ToString("0.#", Sl) : HidroJedro.Lepo(v.CnTabela, 0), true);
                var raz = Polje(po?.Razlog ?? "", false);
                // The reason box is enabled only once a correction exists, because its handler
                // writes only into an existing PopravekCn.
                raz.IsEnabled = po != null;
                cn.IsEnabled = v.Hsg != "";      // pri neobdelani rabi ni HSG skupine
                // kljuc and v are fresh for each iteration, so every closure edits its own row.
                cn.TextChanged += (s, e) => CnSpremenjen(kljuc, v.CnTabela, cn, raz);
                raz.TextChanged += (s, e) =>
                {
                    if (!_polnimo && _tekoce.PopravkiCn.TryGetValue(kljuc, out PopravekCn q)) q.Razlog = raz.Text;
                };
                Postavi(g, cn, r, 6);
                Postavi(g, raz, r, 7);
                r++;
            }
            _polnimo = false;
        }

        /// <summary>
        /// Picks one of three cases from the typed text. Blank text, or a value within 1e-9 of the
        /// table CN (e.g. 74 typed over a table 74), removes the correction. A number accepted by
        /// HidroJedro.Veljaven creates or updates it. Anything else shows the error and returns
        /// without recalculating, and any earlier correction stays in PopravkiCn.
        /// </summary>
        private void CnSpremenjen(string kljuc, double? tabela, TextBox polje, TextBox razlog)
        {
            if (_polnimo) return;
            double? v = HidroJedro.Stevilo(polje.Text);
            Sporocilo.Text = "";
            if (string.IsNullOrWhiteSpace(polje.Text) || (v.HasValue && tabela.HasValue && Math.Abs(v.Value - tabela.Value) < 1e-9))
            {
                _tekoce.PopravkiCn.Remove(kljuc);
                razlog.IsEnabled = false;
            }
            else if (v.HasValue && HidroJedro.Veljaven(v.Value))
            {
                if (!_tekoce.PopravkiCn.TryGetValue(kljuc, out PopravekCn po))
                    _tekoce.PopravkiCn[kljuc] = po = new PopravekCn { Razlog = razlog.Text };
                po.Vrednost = v.Value;
                razlog.IsEnabled = true;
            }
            else
            {
                Sporocilo.Text = "CN mora biti število med 30 in 100."; return;
            }
            // Reached only after a valid change, so the recalculation, the summary and the list
            // text always follow a model update.
            HidroJedro.Preracunaj(_tekoce, _tabela);
            Povzetek();
            Seznam.Items.Refresh();
        }

        // ---- tabela delov: povratna zveza sprememb klasifikacije ----------

        private void ZgradiDele()
        {
            _polnimo = true;
            var g = TabelaDelov;
            // Only the area column (5) gets a right-aligned header.
            Pripravi(g, SirineDelov, GlavaDelov, 5);
            int r = 1;
            foreach (var d in _tekoce.Deli)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Celica(g, r, 0, d.Id);
                Celica(g, r, 1, d.Raba);
                Celica(g, r, 2, d.Opis);
                // The tooltip that Celica set is replaced by OpisTal, or removed when OpisTal is
                // blank.
                Celica(g, r, 3, d.OpisDelezev).ToolTip = string.IsNullOrWhiteSpace(d.OpisTal) ? null : d.OpisTal;
                Celica(g, r, 4, d.VirTal == "" ? "-" : d.VirTal);
                Celica(g, r, 5, d.Povrsina.ToString("N1", Sl), true);
                var izbira = new ComboBox { Height = 24, Margin = new Thickness(2, 1, 2, 1) };
                izbira.Items.Add("-");                       // brez spremembe skupine
                foreach (string sk in HidroJedro.Skupine) izbira.Items.Add(sk);
                // An empty NovaSkupina is shown as the "-" entry.
                izbira.SelectedItem = d.NovaSkupina == "" ? "-" : d.NovaSkupina;
                var raz = Polje(d.Razlog, false);
                raz.IsEnabled = d.NovaSkupina != "";
                // Copy of the loop variable that both handlers below capture.
                var del = d;
                izbira.SelectionChanged += (s, e) =>
                {
                    if (_polnimo) return;
                    string izb = izbira.SelectedItem as string ?? "-";
                    // "-" is stored as an empty string; the rest of the window treats that as no
                    // regrouping, with the reason disabled and no "(popravljeno)" mark.
                    del.NovaSkupina = izb == "-" ? "" : izb;
                    raz.IsEnabled = del.NovaSkupina != "";
                    // ZgradiVrstice below sets _polnimo back to false itself, so this handler
                    // leaves the flag as it found it.
                    HidroJedro.Preracunaj(_tekoce, _tabela);
                    Povzetek();
                    ZgradiVrstice();          // nove skupine se prikažejo v tabeli rab
                    Seznam.Items.Refresh();
                };
                raz.TextChanged += (s, e) => { if (!_polnimo) del.Razlog = raz.Text; };
                Postavi(g, izbira, r, 6);
                Postavi(g, raz, r, 7);
                r++;
            }
            _polnimo = false;
        }

        /// <summary>
        /// Removes all children, rows and columns so a rebuild starts empty. It then adds one
        /// fixed-width column per entry of sirine and header row 0, so data rows start at index 1.
        /// desno lists the header columns to right-align.
        /// </summary>
        private void Pripravi(Grid g, double[] sirine, string[] glava, params int[] desno)
        {
            g.Children.Clear(); g.RowDefinitions.Clear(); g.ColumnDefinitions.Clear();
            foreach (double sirina in sirine)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sirina) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < glava.Length; i++)
            {
                var b = Celica(g, 0, i, glava[i], desno.Contains(i));
                b.FontWeight = FontWeights.SemiBold; b.Opacity = 0.8;
            }
        }

        /// <summary>
        /// The fixed-width column may cut the text with an ellipsis, so the full text is repeated
        /// as a tooltip; null text shows empty with no tooltip. The block is returned so callers
        /// can restyle it.
        /// </summary>
        private TextBlock Celica(Grid g, int vrstica, int stolpec, string besedilo, bool desno = false)
        {
            var tb = new TextBlock
            {
                Text = besedilo ?? "", Margin = new Thickness(4, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = desno ? TextAlignment.Right : TextAlignment.Left,
                ToolTip = besedilo
            };
            // Set as a resource reference, so later changes to the "Besedilo" resource are picked
            // up.
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            Postavi(g, tb, vrstica, stolpec);
            return tb;
        }

        private TextBox Polje(string besedilo, bool desno)
        {
            var t = new TextBox
            {
                Text = besedilo ?? "", Margin = new Thickness(2, 1, 2, 1),
                TextAlignment = desno ? TextAlignment.Right : TextAlignment.Left
            };
            // The style is taken from the "Polje" resource by reference.
            t.SetResourceReference(StyleProperty, "Polje");
            return t;
        }

        private static void Postavi(Grid g, UIElement e, int vrstica, int stolpec)
        {
            Grid.SetRow(e, vrstica); Grid.SetColumn(e, stolpec); g.Children.Add(e);
        }

        private void Zapisi_Click(object sender, RoutedEventArgs e)
        {
            // An invalid-CN message in Sporocilo keeps the window open until the value is
            // corrected or the grid is rebuilt.
            if (Sporocilo.Text != "") return;
            DialogResult = true;
        }
        // Postavka seznama povodij.

        public sealed class Postavka
        {
            /// <summary>
            /// The live basin object, so after Seznam.Items.Refresh the displayed text shows the
            /// latest edits.
            /// </summary>
            public PovodjeCn P;
            public string Naziv => P.Ime;
            /// <summary>
            /// Converts m² to hectares, e.g. 25000 m² gives 2.5 passed to Lepo with two decimals.
            /// "(popravljeno)" is added when the basin has any CN correction or any part with a new
            /// group.
            /// </summary>
            public string Opis => "A = " + HidroJedro.Lepo(P.Povrsina / 10000.0, 2) + " ha, CN "
                + HidroJedro.Lepo(P.CnII, 1)
                + (P.PopravkiCn.Count > 0 || P.Deli.Any(d => d.NovaSkupina != "") ? " (popravljeno)" : "");
        }
    }
}
