/*
 * Runs a modal dialog that shows a list of point grids and edits terrain settings, then reports
 * the chosen action, the edited grids, the grids marked for removal and a checked copy of the
 * settings through public properties. While the constructor fills the controls, the _polnimo flag
 * is set so the Checked, SelectionChanged and TextChanged handlers ignore those changes. Selecting
 * a grid first saves the name typed for the previous grid (Prevzemi), then shows the new grid
 * (Prikazi) and refreshes the filter preview (OsveziSum). The height-source radio buttons are
 * rebuilt by ZgradiVir whenever a grid's name, attribute or removal mark changes. Each button ends
 * in Koncaj, which checks the fields and sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    public partial class GeodetOkno : Window
    {
        /// <summary>
        /// A new list, but it holds the caller's grid objects, so renames and attribute changes
        /// made here reach the caller even when the dialog is cancelled.
        /// </summary>
        private readonly List<MrezaTock> _mreze;
        /// <summary>
        /// Keys of grids marked for removal. Being a set, ticking and unticking the same grid
        /// repeatedly never stores a key twice.
        /// </summary>
        private readonly HashSet<string> _odstrani = new();
        /// <summary>
        /// The grid shown in the card, or null when nothing is selected; most handlers return early
        /// on null.
        /// </summary>
        private MrezaTock? _tekoca;
        /// <summary>
        /// True while code itself sets controls, so event handlers do not treat those changes as
        /// user edits.
        /// </summary>
        private bool _polnimo;

        /// <summary>
        /// Set only in Koncaj, once checking has passed.
        /// </summary>
        public DejanjeGeodeta Dejanje { get; private set; }
        public IList<MrezaTock> Mreze => _mreze;
        public IEnumerable<string> Odstranjene => _odstrani;
        public string Vir { get; private set; }
        /// <summary>
        /// Read from the radio buttons on each access; LINEARNO is the default when neither of the
        /// other two is checked.
        /// </summary>
        public string Nacin => NacinNajblizja.IsChecked == true ? "NAJBLIZJA"
                            : NacinNaravni.IsChecked == true ? "NARAVNI" : "LINEARNO";
        public string? IzbranaKljuc => _tekoca?.Kljuc;
        /// <summary>
        /// Starts as the Kopija of the incoming settings. Preberi uses it as the fallback for empty
        /// fields, and Koncaj replaces it unless the action is Preklici.
        /// </summary>
        public NastavitveTerena Nastavitve { get; private set; }

        public GeodetOkno(IList<MrezaTock> mreze, NastavitveTerena nast, string izbrana, string sporocilo)
        {
            // Temo damo korenu okna.
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Icon = Znak.Slika(32, Znak.Modra);
            // A null list becomes an empty one, so the rest of the code never checks _mreze for
            // null.
            _mreze = (mreze ?? new List<MrezaTock>()).ToList();
            nast = nast ?? new NastavitveTerena();
            Nastavitve = nast.Kopija();
            // An empty or null source falls back to CLSS.
            Vir = string.IsNullOrEmpty(nast.Vir) ? "CLSS" : nast.Vir;

            // Checking the radio buttons below raises Nacin_Changed and Profil_Changed; with the
            // flag set they return early instead of refreshing before all fields are filled.
            _polnimo = true;
            (nast.Nacin == "NAJBLIZJA" ? NacinNajblizja
                : nast.Nacin == "NARAVNI" ? NacinNaravni : NacinLinearno)
                .IsChecked = true;
            (nast.Profil == "PAS" ? ProfilPas : ProfilVzorci).IsChecked = true;
            // Written with the invariant culture so Stevilo reads them back; "0.##" turns 2.50
            // into "2.5" and 2 into "2".
            PoljeK.Text = nast.K.ToString(CultureInfo.InvariantCulture);
            PoljePotenca.Text = nast.Potenca.ToString("0.##", CultureInfo.InvariantCulture);
            PoljePas.Text = nast.Pas.ToString("0.##", CultureInfo.InvariantCulture);
            KljukicaSum.IsChecked = nast.Sum;
            PoljeSumDz.Text = nast.SumDz.ToString("0.##", CultureInfo.InvariantCulture);
            PoljeSumR.Text = nast.SumR.ToString("0.##", CultureInfo.InvariantCulture);
            // Pragovi dz za filter visokih točk.
            ZgradiPragove();
            _polnimo = false;
            // Run after the flag is cleared, so the panels and sketches match the restored
            // choices.
            OsveziVidnost();

            Seznam.ItemsSource = _mreze;
            // Built before selecting a grid, so the source buttons exist when Prikazi or the
            // handlers call ZgradiVir again.
            ZgradiVir();
            var zacetna = _mreze.FirstOrDefault(m => m.Kljuc == izbrana) ?? _mreze.FirstOrDefault();
            // Setting SelectedItem raises Seznam_Changed, which calls Prikazi; with no grids
            // Prikazi is called directly to hide the card.
            if (zacetna != null) Seznam.SelectedItem = zacetna; else Prikazi();
            if (!string.IsNullOrEmpty(sporocilo)) Pokazi(sporocilo);
        }

        // ================= vir višin (vsi izvori naenkrat) =================

        private void ZgradiVir()
        {
            // Rebuilt from scratch each time. CLSS is added first, so index 0 is always the CLSS
            // button used as the fallback below.
            PanelVir.Children.Clear();
            Dodaj("CLSS", "CLSS (lidar)", "Digitalni model reliefa CLSS kot doslej.");
            foreach (var m in _mreze.Where(m => !_odstrani.Contains(m.Kljuc)))
                Dodaj(m.Kljuc, m.Naziv, m.Opis);
            // Če trenutni vir ne obstaja več (mreža je bila odstranjena), vrni na CLSS.
            if (!PanelVir.Children.OfType<RadioButton>().Any(r => r.IsChecked == true))
            {
                // Happens when Vir named a grid that is now marked for removal, since that grid
                // gets no button.
                Vir = "CLSS";
                ((RadioButton)PanelVir.Children[0]).IsChecked = true;
            }

            void Dodaj(string kljuc, string besedilo, string pomoc)
            {
                var r = new RadioButton
                {
                    Content = besedilo,
                    Tag = kljuc,
                    GroupName = "Vir",
                    IsChecked = kljuc == Vir,
                    ToolTip = pomoc,
                };
                r.SetResourceReference(StyleProperty, "Izbirnik");
                // Buttons sharing the group name are exclusive, so this handler keeps Vir equal to
                // the Tag of the last checked button.
                r.Checked += (o, e) => { if (!_polnimo) Vir = (string)((RadioButton)o).Tag; };
                PanelVir.Children.Add(r);
            }
        }

        // ================= izbor mreže v seznamu =================

        private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Must run before _tekoca changes so the typed name goes to the grid being left, not
            // the new one.
            Prevzemi();
            _tekoca = Seznam.SelectedItem as MrezaTock;
            Prikazi();
            OsveziSum();
        }

        /// <summary>Prikaže podatke izbrane mreže; brez izbrane mreže skrije kartico.</summary>
        private void Prikazi()
        {
            // Setting IzbiraKote and KljukicaOdstrani below would otherwise fire Kota_Changed and
            // Odstrani_Changed and write back into the grid.
            _polnimo = true;
            KarticaMreze.Visibility = _tekoca == null ? Visibility.Collapsed : Visibility.Visible;
            TipkaPokazi.IsEnabled = _tekoca != null;
            TipkaPokazi.Opacity = _tekoca != null ? 1 : 0.4;

            if (_tekoca != null)
            {
                PoljeIme.Text = _tekoca.Ime;
                // Named attributes come first in key order and the empty key last; keys "", "B",
                // "A" are listed as A, B, then the Z coordinate entry.
                var postavke = _tekoca.Izbire.OrderBy(p => p.Key == "" ? 1 : 0).ThenBy(p => p.Key)
                    .Select(p => new ComboBoxItem
                    {
                        Content = (p.Key == "" ? "koordinata Z vstavitve" : "atribut " + p.Key) + "  (" + p.Value.Opis + ")",
                        Tag = p.Key,
                    }).ToList();
                IzbiraKote.ItemsSource = postavke;
                // Selects the entry whose Tag equals the grid's Atribut; with no match the box
                // stays empty.
                IzbiraKote.SelectedItem = postavke.FirstOrDefault(i => (string)i.Tag == _tekoca.Atribut);
                KljukicaOdstrani.IsChecked = _odstrani.Contains(_tekoca.Kljuc);
                OsveziPodatke();
            }
            _polnimo = false;
        }

        private void OsveziPodatke()
        {
            // Rows and children are both cleared because Vrstica adds one row per call and places
            // its blocks by row index.
            Podatki.Children.Clear();
            Podatki.RowDefinitions.Clear();
            if (_tekoca == null) return;
            var st = _tekoca.Izbrana;
            Vrstica("Blok", _tekoca.Blok);
            Vrstica("Blokov v risbi", _tekoca.Blokov.ToString(CultureInfo.InvariantCulture));
            Vrstica("Točk s koto", st.Tock.ToString(CultureInfo.InvariantCulture));
            // Skipped and duplicate counts get a row only when nonzero, and the range only when
            // there is at least one point.
            if (st.BrezKote > 0) Vrstica("Brez kote (izpuščene)", st.BrezKote.ToString(CultureInfo.InvariantCulture));
            if (st.Dvojnikov > 0) Vrstica("Dvojniki na isti legi (povprečje)", st.Dvojnikov.ToString(CultureInfo.InvariantCulture));
            if (st.Tock > 0) Vrstica("Razpon kot", KanalJedro.Lepo(st.Min, 2) + " – " + KanalJedro.Lepo(st.Max, 2) + " m n.m.");
            Vrstica("Obseg posnetka", KanalJedro.Lepo(_tekoca.SirinaM, 0) + " × " + KanalJedro.Lepo(_tekoca.VisinaM, 0) + " m");
            // Below 3 points only NAJBLIZJA is accepted, as Koncaj also enforces.
            if (st.Tock < 3)
                Vrstica("Opozorilo", "za linearno interpolacijo so potrebne vsaj 3 točke");
        }

        private void Vrstica(string oznaka, string vrednost)
        {
            // The new row's index equals the row count before adding, so each call appends one row
            // below the last.
            int vrstica = Podatki.RowDefinitions.Count;
            Podatki.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var o = new TextBlock { Text = oznaka, Opacity = 0.7, Margin = new Thickness(0, 2, 0, 2) };
            // Resource references rather than fixed brushes, so the text follows the theme
            // dictionary.
            o.SetResourceReference(TextBlock.ForegroundProperty, "BesediloTiho");
            var v = new TextBlock { Text = vrednost, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) };
            v.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            // Label goes in column 0 and value in column 2.
            Grid.SetRow(o, vrstica); Grid.SetRow(v, vrstica); Grid.SetColumn(v, 2);
            Podatki.Children.Add(o); Podatki.Children.Add(v);
        }

        // ================= vidnost: skice in pogojna vnosna polja =================

        private void OsveziVidnost()
        {
            // The k and power fields are shown only for NAJBLIZJA, the band width only for the PAS
            // profile, and the filter fields only when the filter box is ticked.
            PanelIdw.Visibility = NacinNajblizja.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelPas.Visibility = ProfilPas.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelSum.Visibility = KljukicaSum.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            string profil = ProfilPas.IsChecked == true ? "PAS" : "VZORCI";
            SkicaNacina.Content = GeodetSkice.Interpolacija(Nacin);
            OpisNacina.Text = GeodetSkice.OpisInterpolacije(Nacin);
            SkicaProfila.Content = GeodetSkice.Profil(profil);
            OpisProfila.Text = GeodetSkice.OpisProfila(profil);
            OsveziSum();
        }

        /// <summary>Gumbi s pragovi dz (filter visokih točk); skica se prilagodi
        /// številki v tekstnem polju.</summary>
        private static readonly double[] Pragovi = new[] { 0.3, 0.5, 1.0, 2.0 };

        private void ZgradiPragove()
        {
            PanelPragov.Children.Clear();
            foreach (double p in Pragovi)
            {
                var r = new RadioButton
                {
                    Content = p.ToString("0.#", CultureInfo.GetCultureInfo("sl-SI")) + " m",
                    Tag = p,
                    GroupName = "PragSuma",
                    ToolTip = p <= 0.3 ? "Izloči tudi grme in avtomobile; na brežinah in zidovih lahko tudi pravi teren."
                            : p <= 0.5 ? "Grmovje, avtomobili, ograje." : p <= 1.0 ? "Drevesa, strehe, večji grmi (privzeto)." : "Le drevesa in strehe; varno na strmem terenu.",
                };
                r.SetResourceReference(StyleProperty, "Izbirnik");
                // Writing the text raises SumDz_TextChanged, which re-marks the presets and
                // refreshes the preview.
                r.Checked += (o, e) => { if (!_polnimo) PoljeSumDz.Text = ((double)((RadioButton)o).Tag).ToString("0.##", CultureInfo.InvariantCulture); };
                PanelPragov.Children.Add(r);
            }
            // Called from the constructor after PoljeSumDz is filled, so the preset matching the
            // stored value starts checked.
            OznaciPrag();
        }

        private void OznaciPrag()
        {
            // Null while InitializeComponent is still raising events, before the named fields are
            // assigned.
            if (PanelPragov == null) return;
            double? dz = Stevilo(PoljeSumDz);
            // The previous flag is restored rather than cleared, because this also runs while the
            // constructor has it set.
            bool staro = _polnimo; _polnimo = true;
            foreach (var r in PanelPragov.Children.OfType<RadioButton>())
                r.IsChecked = dz != null && Math.Abs(dz.Value - (double)r.Tag) < 1e-9;
            _polnimo = staro;
        }

        private static double? Stevilo(TextBox t)
        {
            // Accepts either decimal mark: "1,5" and " 1.5 " both give 1.5; empty or non-numeric
            // text gives null.
            string s = (t.Text ?? "").Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
        }

        /// <summary>Besedilna + nazorna povratna informacija filtra visokih točk, sproti.</summary>
        private void OsveziSum()
        {
            // Null during InitializeComponent, when handlers can run before all named controls
            // exist.
            if (BesediloSum == null) return;
            double? dz = Stevilo(PoljeSumDz), rr = Stevilo(PoljeSumR);
            if (SkicaSuma != null)
            {
                // The sketch is drawn even with the filter off; an invalid or nonpositive dz falls
                // back to the stored SumDz.
                var d = dz != null && dz > 0 ? dz.Value : Nastavitve.SumDz;
                SkicaSuma.Content = GeodetSkice.Sum(d);
                OpisSuma.Text = GeodetSkice.OpisSuma(d);
            }
            if (KljukicaSum.IsChecked != true) { BesediloSum.Text = ""; return; }
            if (dz == null || rr == null || dz <= 0 || rr <= 0)
            { BesediloSum.Text = "dz in R morata biti pozitivni števili."; return; }
            if (_tekoca == null) { BesediloSum.Text = "Izberi mrežo na levi, da vidiš, koliko točk se izloči."; return; }
            var tocke = _tekoca.IzbraneTocke;
            // Counts the true entries returned by GeodetJedro.Sum for the grid's points with the
            // typed dz and R.
            int izlocene = GeodetJedro.Sum(tocke, dz.Value, rr.Value).Count(x => x);
            BesediloSum.Text = "V mreži " + _tekoca.Naziv + " se izloči " + izlocene.ToString(CultureInfo.InvariantCulture)
                + " od " + tocke.Count.ToString(CultureInfo.InvariantCulture) + " točk.";
        }

        // ================= dogodki =================

        private void Nacin_Changed(object sender, RoutedEventArgs e) { if (!_polnimo && PanelIdw != null) OsveziVidnost(); }
        /// <summary>
        /// The panel null checks cover Checked events raised while InitializeComponent builds the
        /// window.
        /// </summary>
        private void Profil_Changed(object sender, RoutedEventArgs e) { if (!_polnimo && PanelPas != null) OsveziVidnost(); }
        private void Sum_Changed(object sender, RoutedEventArgs e) { if (!_polnimo && PanelSum != null) OsveziVidnost(); }
        /// <summary>
        /// Refreshes the count when the user leaves a filter field, so edits to R are picked up.
        /// </summary>
        private void SumPolje_LostFocus(object sender, RoutedEventArgs e) => OsveziSum();
        /// <summary>
        /// Skipped while the constructor or OznaciPrag sets the text itself.
        /// </summary>
        private void SumDz_TextChanged(object sender, TextChangedEventArgs e) { if (_polnimo || PanelPragov == null) return; OznaciPrag(); OsveziSum(); }

        /// <summary>Zgradi nastavitve iz zaslona; null, če katero obsega ni v veljavnih mejah
        /// (opozorilo prikaže metoda). Prazna ali neveljavna polja prevzamejo
        /// dosedanje vrednosti.</summary>
        private NastavitveTerena Preberi()
        {
            // The choice fields come straight from the controls; the numbers are checked and
            // filled in below.
            var nov = new NastavitveTerena
            {
                Vir = Vir, Nacin = Nacin,
                Profil = ProfilPas.IsChecked == true ? "PAS" : "VZORCI",
                Sum = KljukicaSum.IsChecked == true,
            };
            double? k = Stevilo(PoljeK), potenca = Stevilo(PoljePotenca), pas = Stevilo(PoljePas);
            double? sumDz = Stevilo(PoljeSumDz), sumR = Stevilo(PoljeSumR);
            // k is checked only in NAJBLIZJA mode and must be a whole number: 7.5 is rejected,
            // while 7.0000000001 passes and is rounded to 7.
            if (nov.Nacin == "NAJBLIZJA" && (k == null || k < 1 || k > 50 || Math.Abs(k.Value - Math.Round(k.Value)) > 1e-9))
            { Pokazi("Število točk k mora biti celo število od 1 do 50."); return null; }
            if (nov.Nacin == "NAJBLIZJA" && (potenca == null || potenca < 0 || potenca > 10))
            { Pokazi("Potenca IDW mora biti med 0 in 10."); return null; }
            // Band width must be above 0 and at most 50; 50 itself is accepted.
            if (nov.Profil == "PAS" && (pas == null || pas <= 0 || pas > 50))
            { Pokazi("Širina pasu mora biti med 0 in 50 m."); return null; }
            if (nov.Sum && (sumDz == null || sumDz <= 0 || sumR == null || sumR <= 0 || sumR > 500))
            { Pokazi("Za filter visokih točk vpiši dz > 0 in radij R med 0 in 500 m."); return null; }
            // In modes where a field was not checked, an empty or invalid value keeps the previous
            // setting, so LINEARNO with an empty k keeps Nastavitve.K.
            nov.K = k == null || k < 1 ? Nastavitve.K : (int)Math.Round(k.Value);
            nov.Potenca = potenca ?? Nastavitve.Potenca;
            nov.Pas = pas == null || pas <= 0 ? Nastavitve.Pas : pas.Value;
            nov.SumDz = sumDz == null || sumDz <= 0 ? Nastavitve.SumDz : sumDz.Value;
            nov.SumR = sumR == null || sumR <= 0 ? Nastavitve.SumR : sumR.Value;
            return nov;
        }

        private void Kota_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while Prikazi fills the box, otherwise showing a grid would rewrite its
            // attribute.
            if (_polnimo || _tekoca == null) return;
            if (!(IzbiraKote.SelectedItem is ComboBoxItem postavka)) return;
            _tekoca.Atribut = (string)postavka.Tag;
            OsveziPodatke();
            OsveziSum();
            // Re-reads the list items so the changed grid is shown with its new data.
            Seznam.Items.Refresh();
            ZgradiVir();                       // besedilo mreže se je spremenilo
        }

        private void Odstrani_Changed(object sender, RoutedEventArgs e)
        {
            if (_polnimo || _tekoca == null) return;
            // Toggling only edits the set; ZgradiVir then drops or restores the grid's source
            // button, and Vir falls back to CLSS if that grid was the chosen source.
            if (KljukicaOdstrani.IsChecked == true) _odstrani.Add(_tekoca.Kljuc);
            else _odstrani.Remove(_tekoca.Kljuc);
            ZgradiVir();
        }

        private void Prevzemi()
        {
            if (_tekoca == null) return;
            // A blank or unchanged name is ignored, so clearing the box keeps the old name and
            // causes no refresh.
            string ime = (PoljeIme.Text ?? "").Trim();
            if (ime != "" && ime != _tekoca.Ime)
            {
                _tekoca.Ime = ime;
                Seznam.Items.Refresh();
                ZgradiVir();
            }
        }

        private void Pokazi(string besedilo)
        {
            // The message stays visible until the dialog closes; nothing here hides it.
            Sporocilo.Text = besedilo;
            Sporocilo.Visibility = Visibility.Visible;
        }

        private void Koncaj(DejanjeGeodeta d)
        {
            // Runs for every action, Preklici included, so a typed name is always kept on the
            // grid.
            Prevzemi();
            if (d != DejanjeGeodeta.Preklici)
            {
                var nov = Preberi();
                // Preberi has already shown why the input was rejected.
                if (nov == null) return;               // napačen vnos; okno ostane odprto
                Nastavitve = nov;
            }
            // Izbrani vir mora imeti vsaj tri točke s koto, razen pri najbližjih točkah.
            if (d != DejanjeGeodeta.Preklici && Vir != "CLSS")
            {
                // No matching grid means no check, and the dialog can close with that source.
                var m = _mreze.FirstOrDefault(x => x.Kljuc == Vir);
                // For example, a source grid with 2 points and LINEARNO keeps the dialog open with
                // this message, while NAJBLIZJA lets it close.
                if (m != null && Nacin != "NAJBLIZJA" && m.Izbrana.Tock < 3)
                { Pokazi("Mreža " + m.Naziv + " ima manj kot 3 točke s koto - izberi drug atribut ali najbližje točke."); return; }
            }
            Dejanje = d;
            // True for every action except Preklici, which gives false.
            DialogResult = d != DejanjeGeodeta.Preklici;
        }

        /// <summary>
        /// Each button maps to one action; all of them go through the same checks in Koncaj.
        /// </summary>
        private void Preberi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeGeodeta.Preberi);
        private void Pokazi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeGeodeta.Pokazi);
        private void PokaziSum_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeGeodeta.PokaziSum);
        private void Shrani_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeGeodeta.Shrani);
        private void Preklici_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeGeodeta.Preklici);
    }
}
