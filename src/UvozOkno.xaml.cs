/*
 * A WPF dialog that collects a cadastral municipality (k.o.), one or more parcel numbers, a margin
 * in metres and a set of catalog layers for an import. When Uvozi_Click accepts the input, it
 * stores it in the public properties and in Nastavitve, then closes with DialogResult true. The
 * k.o. field filters KoSeznam into a popup as the user types, and picking an entry goes through
 * Prevzemi. Changes to the k.o. or parcels call ZacniPredogled, which runs a Python module on a
 * background task and reads the parcel outlines from a temporary JSON file; Narisi then scales
 * them, plus the margin box, onto the Predogled canvas. The flags _tiho and _robTiho mute
 * text-change handlers while code itself writes the fields, and a counter discards preview results
 * that arrive after newer input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Galtalio
{
    /// <summary>
    /// Pogovor za uvoz podatkov z GURS.
    /// </summary>
    public partial class UvozOkno : Window
    {
        /// <summary>
        /// Catalog groups from Katalog.Skupine(), bound to the Skupine list; the Izbran flags of
        /// their layers are the layer selection that Uvozi_Click reads.
        /// </summary>
        readonly List<SkupinaKataloga> _skupine;
        readonly Nastavitve _nastavitve;
        bool _tiho;                                  // programska sprememba besedila
        /// <summary>
        /// While true, PoljeRob_TextChanged returns at once, without refreshing the chips or
        /// redrawing; only OsveziRobCipe sets it.
        /// </summary>
        bool _robTiho;

        /// <summary>Katastrska občina.</summary>
        public string Ko { get; private set; } = "";
        /// <summary>
        /// Parcel numbers joined by commas without spaces; like Ko, Rob and Sloji, it is set only
        /// by Uvozi_Click.
        /// </summary>
        public string Parcela { get; private set; } = "";
        /// <summary>
        /// The default of 100 is overwritten by Uvozi_Click with the validated margin, which lies
        /// in the range 0 to 5000.
        /// </summary>
        public double Rob { get; private set; } = 100;
        /// <summary>Z vejico ločene kode slojev.</summary>
        public string Sloji { get; private set; } = "";

        /// <summary>
        /// Always true; Uvozi_Click also stores true in Nastavitve.Zoom.
        /// </summary>
        public bool Zoom => true;

        /// <summary>
        /// The steps run in order: load style and settings, fill the fields, mark layers, refresh
        /// the hints, then attach the layer handlers. Service status and the first preview wait for
        /// Loaded.
        /// </summary>
        public UvozOkno()
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(Slog.Slovar());
            _nastavitve = Nastavitve.Preberi();
            _skupine    = Katalog.Skupine();
            // The saved k.o. is written with _tiho set, so PoljeKo_TextChanged does not open the
            // dropdown before the window is shown.
            _tiho       = true;
            PoljeKo.Text     = Zapis(_nastavitve.Ko);
            _tiho       = false;
            PoljeParcela.Text = _nastavitve.Parcela;
            // The margin is written in the current culture with "0.##", so 12.5 may appear as
            // "12,5"; Stevilo accepts either a comma or a dot.
            PoljeRob.Text     = _nastavitve.Rob.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            Skupine.ItemsSource = _skupine;
            // When no layers were saved, the catalog default selection is used.
            Oznaci(_nastavitve.Sloji.Count > 0 ? _nastavitve.Sloji : Katalog.Privzeto());
            foreach (var s in _skupine)
                s.Razprto = s.Sloji.Any(x => x.Izbran);
            PokaziStanjeSeznama();
            PokaziImeKo();
            PokaziNedavne();
            OsveziCipeParcel();
            OsveziRobCipe();

            // The handlers are attached after the initial Oznaci, so marking layers does not fire
            // them once per layer. Povzemi then runs once for the starting state.
            foreach (var u in _skupine)
                foreach (var s in u.Sloji)
                    s.PropertyChanged += (o, e) => { if (e.PropertyName == "Izbran") { u.Osvezi(); Povzemi(); } };
            Povzemi();
            // An empty group list means the catalog could not be read; the message shows where it
            // was expected and where the program searched.
            if (_skupine.Count == 0)
                Pokazi("Kataloga sloji.json ni bilo mogoce prebrati.\n\nPricakujem ga tu:\n  "
                       + Katalog.PotKataloga() + "\n\nIskal sem v:\n  " + Katalog.KjeSmoIskali()
                       + "\n\nPot do mape projekta zapise NAMESTI.bat v mapa.txt; "
                       + "ce si mapo premaknil, ga pozeni znova.");
            // Storitve in predogled sele, ko okno stoji.
            Loaded += (s, e) =>
            {
                PoljeKo.Focus();
                PoljeKo.SelectAll();
                // StanjeStoritev.Spremenjeno is reached through the type, so the handler is
                // removed on Closed to drop the event's reference to this window.
                StanjeStoritev.Spremenjeno += StoritveSpremenjene;
                PokaziStoritve();
                ZacniPredogled();
            };
            Closed += (s, e) => StanjeStoritev.Spremenjeno -= StoritveSpremenjene;
        }

        // ---- Polja

        IEnumerable<NaVoljo> Vsi() => _skupine.SelectMany(s => s.Sloji);

        /// <summary>Označi natanko te sloje.</summary>
        void Oznaci(IEnumerable<string> kljuci)
        {
            // Matching ignores case, and a null argument clears every layer. After the flags
            // change, each group is refreshed through Osvezi.
            var izbrani = new HashSet<string>(kljuci ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var s in Vsi())
                s.Izbran = izbrani.Contains(s.Kljuc);
            foreach (var u in _skupine)
                u.Osvezi();
        }

        void Povzemi()
        {
            // Parcel counts use Slovenian plural forms: 1 parcela, 2 parceli, 3 or 4 parcele, 5 or
            // more parcel. For example, p = 3 gives "3 parcele".
            int n = Vsi().Count(s => s.Izbran);
            int p = Razdeli(PoljeParcela?.Text).Count;
            Povzetek.Text = (n == 0 ? "Ni izbranega sloja" : (n == 1 ? "1 sloj" : n + " slojev"))
                          + (p == 0 ? "" : " · " + (p == 1 ? "1 parcela" : p == 2 ? "2 parceli"
                                                         : p > 4 ? p + " parcel" : p + " parcele"));
        }

        private void PokaziStanjeSeznama()
        {
            // An empty k.o. list means it has not been downloaded, so the download button is shown
            // and the name hint explains why.
            bool prenesen = KoSeznam.Vse().Count > 0;
            TipkaPrenos.Visibility = prenesen ? Visibility.Collapsed : Visibility.Visible;
            if (!prenesen) ImeKo.Text = "Seznam k.o. še ni prenesen.";
        }

        // ---- Katastrska občina: šifra ali ime, s spustnim seznamom

        private static string Zapis(string niz)
        {
            // An exact match is shown in its display form; anything else is kept as typed but
            // trimmed, and null becomes "".
            var ko = KoSeznam.Tocno(niz);
            return ko == null ? (niz ?? "").Trim() : ko.Prikaz;
        }

        void PokaziImeKo(bool strogo = false)
        {
            if (KoSeznam.Vse().Count == 0) return;   // brez seznama gre naprej tudi na vpisani šifri
            var besedilo = (PoljeKo.Text ?? "").Trim();
            var ko = KoSeznam.Tocno(besedilo);
            // The "not in list" warning appears only in strict mode (on focus loss) and only for
            // non-empty text that has no exact match. While typing, the hint is cleared.
            ImeKo.Text = ko != null ? ""
                       : besedilo.Length == 0 || !strogo ? ""
                       : "Te katastrske občine ni v seznamu.";
        }

        void Uredi()
        {
            // Rewrites an exact match into its display form without moving focus. Unmatched text
            // is left as it is.
            var ko = KoSeznam.Tocno(PoljeKo.Text);
            if (ko != null) Prevzemi(ko, naprej: false);
        }

        void PoljeKo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_tiho) return;
            PokaziImeKo();
            Filtriraj();
        }

        void Filtriraj()
        {
            if (KoSeznam.Vse().Count == 0) return;      // prednost ima namig o manjkajočem seznamu
            var iskano = (PoljeKo.Text ?? "").Trim();
            if (iskano.Length == 0) { Spustni.IsOpen = false; return; }
            // At most 40 matches are requested for the popup.
            var najdene = KoSeznam.Isci(iskano, 40);
            // No popup is shown when nothing matches, or when the only match is exactly what is
            // already typed.
            if (najdene.Count == 0 || (najdene.Count == 1 && KoSeznam.Tocno(iskano) != null))
                { Spustni.IsOpen = false; return; }       // vpisano je že natanko to, kar ponuja
            SeznamKo.ItemsSource = najdene;
            SeznamKo.SelectedIndex = -1;
            // The popup is at least 260 pixels wide, or as wide as the field if that is wider.
            Spustni.Width = Math.Max(260, PoljeKo.ActualWidth);
            Spustni.IsOpen = true;
        }

        void PoljeKo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // An arrow key also opens the popup if matches exist; otherwise the key is left to
                // the text box.
                if (!Spustni.IsOpen) { Filtriraj(); if (!Spustni.IsOpen) return; }
                int n = SeznamKo.Items.Count;
                if (n == 0) return;
                int i = SeznamKo.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                // Selection wraps in both directions. With 5 items, Down from index 4 gives 5,
                // which becomes 0. With no selection (-1), Up gives -2, which becomes 4.
                SeznamKo.SelectedIndex = i < 0 ? n - 1 : (i >= n ? 0 : i);
                SeznamKo.ScrollIntoView(SeznamKo.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Return && Spustni.IsOpen)
            {
                // Return is consumed only when an entry is highlighted; otherwise it passes on to
                // the window.
                if (SeznamKo.SelectedItem is Obcina ko) { Prevzemi(ko); e.Handled = true; }
            }
            else if (e.Key == Key.Escape && Spustni.IsOpen)
            {
                Spustni.IsOpen = false;
                e.Handled = true;
            }
        }

        void PoljeKo_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus moves out while the pointer is over the list during a click, so the popup is
            // kept open and SeznamKo_Click can take the entry.
            if (Spustni.IsOpen && SeznamKo.IsMouseOver) return;
            Spustni.IsOpen = false;
            Uredi();
            PokaziImeKo(strogo: true);
            ZacniPredogled();
        }

        void SeznamKo_Click(object sender, MouseButtonEventArgs e)
        {
            DependencyObject vir = e.OriginalSource as DependencyObject;
            while (vir != null && !(vir is ListBoxItem)) vir = System.Windows.Media.VisualTreeHelper.GetParent(vir);
            var ko = (vir as ListBoxItem)?.DataContext as Obcina ?? SeznamKo.SelectedItem as Obcina;
            if (ko == null) return;
            Prevzemi(ko);
            e.Handled = true;
        }

        /// <summary>
        /// With naprej false (from Uredi), only the text is normalised; otherwise focus also moves
        /// to the parcel field.
        /// </summary>
        void Prevzemi(Obcina ko, bool naprej = true)
        {
            if (ko == null) return;
            // The display text is written with _tiho set, so the change does not reopen the
            // dropdown it just closed.
            _tiho = true;
            PoljeKo.Text = ko.Prikaz;
            PoljeKo.CaretIndex = PoljeKo.Text.Length;
            _tiho = false;
            ImeKo.Text = "";
            Spustni.IsOpen = false;
            // A new k.o. can change the query key, so the preview is restarted.
            ZacniPredogled();
            if (!naprej) return;
            PoljeParcela.Focus();
            PoljeParcela.SelectAll();
        }

        async void Prenos_Click(object sender, RoutedEventArgs e)
        {
            TipkaPrenos.IsEnabled = false;
            ImeKo.Text = "Prenašam seznam katastrskih občin ...";
            // The download runs on a thread-pool task, so the window stays responsive; the code
            // after await runs back on the UI thread.
            bool ok = await System.Threading.Tasks.Task.Run(() => PozeniPrenos());
            KoSeznam.Pozabi();
            // The list is counted again after Pozabi; success needs both a clean exit and at least
            // one municipality.
            int n = KoSeznam.Vse().Count;
            TipkaPrenos.IsEnabled = true;
            if (ok && n > 0)
            {
                TipkaPrenos.Visibility = Visibility.Collapsed;
                ImeKo.Text = "Prenesenih " + n + " katastrskih občin.";
                PokaziImeKo();
            }
            else
                ImeKo.Text = "Prenos ni uspel — zaženi ko.bat v mapi projekta.";
        }

        /// <summary>
        /// Returns false when the Python executable is missing, the process does not start, it runs
        /// past 180000 ms (three minutes) or exits with a non-zero code. The caught start and I/O
        /// exceptions also map to false.
        /// </summary>
        static bool PozeniPrenos()
        {
            try
            {
                var koren = Katalog.Koren();
                var python = Katalog.Python();
                if (!File.Exists(python)) return false;
                var start = new System.Diagnostics.ProcessStartInfo(python, "-m kaprostor.cli --ko-seznam")
                {
                    WorkingDirectory = koren, UseShellExecute = false, CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(start);
                if (p == null) return false;
                return p.WaitForExit(180000) && p.ExitCode == 0;   // polni seznam je velik
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (System.InvalidOperationException)      { return false; }
            catch (IOException)                           { return false; }
        }

        // ---- Parcele

        public static List<string> Razdeli(string besedilo)
        {
            var izid = new List<string>();
            // Splits on commas, semicolons, spaces and tabs, and drops empty pieces and exact
            // duplicates while keeping first-seen order. For example, "921/3, 921/4;921/3" gives
            // [921/3, 921/4].
            foreach (var del in (besedilo ?? "").Split(new[] { ',', ';', ' ', '\t' },
                                StringSplitOptions.RemoveEmptyEntries))
            {
                var d = del.Trim();
                if (d.Length > 0 && !izid.Contains(d)) izid.Add(d);
            }
            return izid;
        }

        void PoljeParcela_TextChanged(object sender, TextChangedEventArgs e) { OsveziCipeParcel(); Povzemi(); }
        void PoljeParcela_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => ZacniPredogled();

        void OsveziCipeParcel()
        {
            var parcele = Razdeli(PoljeParcela.Text);
            // Chips are shown only for two or more parcels; a single parcel gets none.
            CipiParcel.ItemsSource = parcele.Count > 1 ? parcele : null;
            // The default hint is written only while no outlines are shown, so it does not
            // overwrite the preview's result text.
            if (_obrisi.Count == 0)
                InfoParcel.Text = "Več parcel iste k.o. loči z vejico.";
        }

        // ---- Rob

        void Rob_Click(object sender, RoutedEventArgs e)
        {
            // The chip's Tag holds the margin as a string. Writing it into PoljeRob also triggers
            // PoljeRob_TextChanged, which redraws.
            if (!(sender is FrameworkElement element && element.Tag is string rob)) return;
            PoljeRob.Text = rob;
            OsveziRobCipe();
        }

        void PoljeRob_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_robTiho) return;
            OsveziRobCipe();
            Narisi();
        }

        void OsveziRobCipe()
        {
            if (RobCipi == null) return;
            _robTiho = true;
            // A chip is checked when both the field and its Tag parse as numbers within 0.001 of
            // each other. Unparsable field text unchecks every chip.
            foreach (var b in RobCipi.Children.OfType<ToggleButton>())
                b.IsChecked = Stevilo(PoljeRob.Text, out var v) && Stevilo(b.Tag as string, out var vr)
                              && Math.Abs(vr - v) < 0.001;
            _robTiho = false;
        }

        // ---- Predogled: obris parcele GURS in območje uvoza

        private List<KeyValuePair<string, List<Point[]>>> _obrisi = new List<KeyValuePair<string, List<Point[]>>>();
        /// <summary>
        /// Key of the last started query (k.o. code, then "|" and the parcels); empty means no
        /// query is active.
        /// </summary>
        private string _zadnjaPoizvedba = "";
        /// <summary>
        /// Raised for each started query; a result is applied only if the counter still matches its
        /// own number.
        /// </summary>
        private int _stevecPoizvedb;

        async void ZacniPredogled()
        {
            var parcele = Razdeli(PoljeParcela.Text);
            // The k.o. code comes from an exact list match, formatted in the invariant culture.
            // Without a match, it comes from KoSeznam.SamoSifra on the trimmed text.
            var ko = KoSeznam.Tocno(PoljeKo.Text)?.Sifra.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     ?? KoSeznam.SamoSifra((PoljeKo.Text ?? "").Trim());
            // Without both a k.o. and a parcel, the outlines are cleared and Narisi shows the
            // placeholder.
            if (ko.Length == 0 || parcele.Count == 0)
            {
                _zadnjaPoizvedba = ""; _obrisi.Clear();
                Narisi();
                return;
            }
            // For example, code 1234 with parcels 921/3 and 921/4 gives "1234|921/3,921/4". If the
            // key is unchanged, as when focus leaves without an edit, no new query is started.
            var kljuc = ko + "|" + string.Join(",", parcele);
            if (kljuc == _zadnjaPoizvedba) return;
            _zadnjaPoizvedba = kljuc;
            int moja = ++_stevecPoizvedb;
            PredogledNapis.Text = "Iščem " + (parcele.Count == 1 ? "parcelo" : "parcele") + " …";
            PredogledNapis.Visibility = Visibility.Visible;
            // The query runs on a background task; PoizvediObrise does not touch any UI element.
            var izid = await System.Threading.Tasks.Task.Run(() => PoizvediObrise(ko, string.Join(",", parcele)));
            // medtem se je vpis spremenil
            if (moja != _stevecPoizvedb) return;
            // Replaces the outlines only for the newest query, so a slower older reply cannot
            // overwrite a newer one.
            _obrisi = izid.Obrisi;
            var info = new List<string>();
            // The total area is formatted with sl-SI digit grouping, so 12345 reads "12.345 m²".
            if (izid.Obrisi.Count > 0)
                info.Add((izid.Obrisi.Count == 1 ? "Najdena 1 parcela" : "Najdenih " + izid.Obrisi.Count + " parcel")
                         + (izid.Povrsina > 0
                             ? ", skupaj " + izid.Povrsina.ToString("#,0", Sl) + " m²"
                             : "")
                         + ".");
            if (izid.Manjka.Count > 0)
                info.Add("Ni najdeno: " + string.Join(", ", izid.Manjka) + ".");
            if (izid.Napaka.Length > 0)
                info.Add(izid.Napaka);
            InfoParcel.Text = info.Count > 0
                ? string.Join(" ", info)
                : "Več parcel iste k.o. loči z vejico.";
            Narisi();
            // When nothing was found, the placeholder text either carries the error or says no
            // preview is available.
            if (izid.Obrisi.Count == 0)
            {
                PredogledNapis.Text = izid.Napaka.Length > 0
                    ? "Predogleda ni: " + izid.Napaka
                    : "Predogled ni na voljo.";
                PredogledNapis.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs off the UI thread and always returns a result object; failures are reported through
        /// Napaka or simply leave the lists empty. Each call writes to its own GUID-named temporary
        /// file.
        /// </summary>
        static IzidObrisov PoizvediObrise(string ko, string parcele)
        {
            var izid = new IzidObrisov();
            var izhod = Path.Combine(Path.GetTempPath(), "galtalio_obris_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var python = Katalog.Python();
                if (!File.Exists(python)) { izid.Napaka = "Python ni najden."; return izid; }
                var start = new System.Diagnostics.ProcessStartInfo(python)
                {
                    WorkingDirectory = Katalog.Koren(), UseShellExecute = false, CreateNoWindow = true,
                };
                // ArgumentList passes each value as a separate argument, and double quotes are
                // removed from the k.o. and parcel text first.
                foreach (var arg in new[] { "-m", "kaprostor.cli", "--oblika-parcel",
                                            ko.Replace("\"", ""), parcele.Replace("\"", ""),
                                            "--izhod", izhod })
                    start.ArgumentList.Add(arg);
                using (var p = System.Diagnostics.Process.Start(start))
                {
                    if (p == null) return izid;
                    // After 60 seconds the process is killed; an exception from Kill because it
                    // has already exited is ignored.
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch (InvalidOperationException) { } izid.Napaka = "GURS se ni odzval."; return izid; }
                }
                if (!File.Exists(izhod)) { izid.Napaka = "Predogled ni na voljo (prijava?)."; return izid; }
                var jv = Json.Razclen(File.ReadAllText(izhod, System.Text.Encoding.UTF8));
                izid.Napaka = jv.NizPri("napaka") ?? "";
                if (jv.Dobi("manjka", out var manjka))
                    izid.Manjka = manjka.Elementi().Select(x => x.Niz()).Where(x => x != null).ToList();
                if (jv.Dobi("parcele", out var parcJev))
                    foreach (var par in parcJev.Elementi())
                    {
                        var obrisi = new List<Point[]>();
                        if (par.Dobi("obroci", out var obJev))
                            foreach (var obrJev in obJev.Elementi())
                                obrisi.Add(obrJev.Elementi().Select(t => t.Elementi().Select(x => x.Stevilo() ?? 0).ToArray())
                                                 .Where(t => t.Length >= 2).Select(t => new Point(t[0], t[1])).ToArray());
                        // The parcel label comes from "st" and is empty if absent; areas from
                        // "povrsina" are summed across parcels.
                        izid.Obrisi.Add(new KeyValuePair<string, List<Point[]>>(par.NizPri("st") ?? "", obrisi));
                        if (par.Dobi("povrsina", out var povJev)) izid.Povrsina += povJev.Stevilo() ?? 0;
                    }
            }
            catch (System.ComponentModel.Win32Exception) { izid.Napaka = "Python se ni zagnal."; }
            catch (IOException)                    { }
            catch (JsonNapaka)                            { izid.Napaka = "Odgovor ni berljiv."; }
            catch (InvalidOperationException)                    { }
            finally
            {
                // The temporary file is deleted on every path, including the early returns;
                // failures to delete are ignored.
                try { if (File.Exists(izhod)) File.Delete(izhod); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return izid;
        }

        void Predogled_SizeChanged(object sender, SizeChangedEventArgs e) => Narisi();

        void Narisi()
        {
            // Guards against calls that arrive before the canvas field is set.
            if (Predogled == null) return;
            Predogled.Children.Clear();
            var vsi = _obrisi.SelectMany(o => o.Value).SelectMany(t => t).ToList();
            if (vsi.Count == 0)
            {
                ObmocjeNapis.Text = "";
                // The placeholder appears only when no query is active; a query that found nothing
                // gets its own text from ZacniPredogled.
                if (_zadnjaPoizvedba.Length == 0)
                {
                    PredogledNapis.Text = "Vpiši k.o. in parcelo — tu se pokaže obris in območje uvoza.";
                    PredogledNapis.Visibility = Visibility.Visible;
                }
                return;
            }
            PredogledNapis.Visibility = Visibility.Collapsed;
            // An unparsable or negative margin is drawn as 0.
            if (!Stevilo(PoljeRob.Text, out var rob) || rob < 0) rob = 0;
            // The bounding box of all points is widened by the margin on each side, in the same
            // units as the coordinates.
            double x1 = vsi.Min(t => t.X) - rob, x2 = vsi.Max(t => t.X) + rob;
            double y1 = vsi.Min(t => t.Y) - rob, y2 = vsi.Max(t => t.Y) + rob;
            ObmocjeNapis.Text = "Območje uvoza " + (x2 - x1).ToString("0", Sl) + " × "
                                + (y2 - y1).ToString("0", Sl) + " m";
            double w = Predogled.ActualWidth, h = Predogled.ActualHeight;
            // On a canvas smaller than 20 pixels, only the size label is updated and nothing is
            // drawn.
            if (w < 20 || h < 20) return;
            // Fits the box into the canvas minus 24 pixels, 12 on each side, keeping the aspect
            // ratio. A 300×200 box on a 324×224 canvas gives a scale of 1. The 0.01 floor avoids
            // division by zero for a zero-width box.
            double merilo = Math.Min((w - 24) / Math.Max(x2 - x1, 0.01), (h - 24) / Math.Max(y2 - y1, 0.01));
            double ox = (w - (x2 - x1) * merilo) / 2, oy = (h - (y2 - y1) * merilo) / 2;
            // Canvas Y grows downward, so Y is flipped to keep north at the top.
            Func<Point, Point> prenos = t => new Point(ox + (t.X - x1) * merilo, h - oy - (t.Y - y1) * merilo);
            var poudarek = (Brush)(TryFindResource("Poudarek") ?? Brushes.DodgerBlue);

            // The dashed rectangle is the whole import area (outlines plus margin), centred by ox
            // and oy.
            var obroba = new System.Windows.Shapes.Rectangle
            {
                Width = (x2 - x1) * merilo, Height = (y2 - y1) * merilo,
                Stroke = poudarek, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(24, 78, 161, 255)),
            };
            Canvas.SetLeft(obroba, ox); Canvas.SetTop(obroba, oy);
            Predogled.Children.Add(obroba);
            var gurs = new SolidColorBrush(Color.FromRgb(255, 180, 84));
            var gursPolnilo = new SolidColorBrush(Color.FromArgb(48, 255, 180, 84));
            foreach (var par in _obrisi)
            {
                Point? sredina = null;
                foreach (var obris in par.Value)
                {
                    // Rings with fewer than three points cannot form a polygon and are skipped.
                    if (obris.Length < 3) continue;
                    var lik = new System.Windows.Shapes.Polygon
                    {
                        Stroke = gurs, StrokeThickness = 1.5, Fill = gursPolnilo,
                    };
                    foreach (var t in obris) lik.Points.Add(prenos(t));
                    Predogled.Children.Add(lik);
                    // The label sits at the mean of the first drawable ring's vertices, not at its
                    // area centroid.
                    if (sredina == null)
                        sredina = prenos(new Point(obris.Average(t => t.X), obris.Average(t => t.Y)));
                }
                if (sredina != null)
                {
                    var oznaka = new TextBlock { Text = par.Key, Foreground = gurs, FontSize = 10.5 };
                    // Measuring with unlimited space gives DesiredSize, which is used to centre
                    // the label on that point.
                    oznaka.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(oznaka, sredina.Value.X - oznaka.DesiredSize.Width / 2);
                    Canvas.SetTop(oznaka, sredina.Value.Y - oznaka.DesiredSize.Height / 2);
                    Predogled.Children.Add(oznaka);
                }
            }
            if (rob > 0)
            {
                var robna = new TextBlock
                {
                    Text = "+" + rob.ToString("0.#", Sl) + " m", Foreground = poudarek, FontSize = 9.5,
                };
                Canvas.SetLeft(robna, ox + 4); Canvas.SetTop(robna, oy + 2);
                Predogled.Children.Add(robna);
            }
        }

        // ---- Nedavni uvozi

        void PokaziNedavne()
        {
            var izid = new List<NedavniUvoz>();
            foreach (var zapis in _nastavitve.Nedavni)
            {
                // A recent entry is tab-separated as k.o., parcels and margin; entries with fewer
                // than three fields are skipped. Zapis keeps the whole string for the click
                // handler.
                var deli = zapis.Split('\t');
                if (deli.Length >= 3)
                    izid.Add(new NedavniUvoz { Zapis = zapis,
                                               Opis = deli[0] + " · " + deli[1],
                                               Rob = deli[2] + " m" });
            }
            Nedavni.ItemsSource = izid;
            NedavniNaslov.Visibility = izid.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void Nedavni_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element && element.Tag is string zapis)) return;
            var deli = zapis.Split('\t');
            if (deli.Length < 3) return;
            // The k.o. is written with _tiho set, so restoring an entry does not open the
            // dropdown.
            _tiho = true;
            PoljeKo.Text = Zapis(deli[0]);
            _tiho = false;
            ImeKo.Text = "";
            PoljeParcela.Text = deli[1];
            PoljeRob.Text = deli[2];
            ZacniPredogled();
        }

        // ---- Iskalnik slojev

        static string BrezDiakritike(string s) =>
            (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD)
                     .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                                 != System.Globalization.UnicodeCategory.NonSpacingMark)
                     .Aggregate(new System.Text.StringBuilder(),
                                (sb, c) => sb.Append(c)).ToString();

        void Iskalnik_TextChanged(object sender, TextChangedEventArgs e)
        {
            var iskano = BrezDiakritike(Iskalnik.Text).Trim();
            // The hint follows the raw text, so typing only spaces hides it even though the search
            // stays empty.
            IskalnikNamig.Visibility = Iskalnik.Text.Length == 0
                                       ? Visibility.Visible : Visibility.Collapsed;
            foreach (var skupina in _skupine)
            {
                // A layer stays visible when the search is empty or appears in its name,
                // description, subgroup or group name.
                foreach (var sloj in skupina.Sloji)
                    sloj.Viden = iskano.Length == 0
                                 || BrezDiakritike(sloj.Naziv + " " + sloj.Opis + " "
                                         + sloj.Podskupina + " " + skupina.Naziv).Contains(iskano);
                skupina.OsveziVidnost();
                // Groups with matches and all their subgroups are expanded; clearing the search
                // does not collapse them again.
                if (iskano.Length > 0 && skupina.Vidna)
                {
                    skupina.Razprto = true;
                    foreach (var pod in skupina.Podskupine) pod.Razprto = true;
                }
            }
        }

        // ---- Stanje storitev

        void StoritveSpremenjene(object sender, EventArgs e) =>
            Dispatcher.BeginInvoke((Action)PokaziStoritve);

        void PokaziStoritve()
        {
            Storitve.Children.Clear();
            foreach (var skupina in StanjeStoritev.Zadnje())
            {
                // The service state selects the dot colour: "ok" is green, "pocasi" and "delno"
                // are amber, "ne" is red, and anything else is grey.
                var stanje = skupina.Stanje == "ok" ? Color.FromRgb(63, 185, 80)
                           : (skupina.Stanje == "pocasi" || skupina.Stanje == "delno")
                             ? Color.FromRgb(210, 153, 34)
                           : skupina.Stanje == "ne" ? Color.FromRgb(248, 81, 73)
                           : Color.FromRgb(139, 148, 158);
                Storitve.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 12, 0),
                    ToolTip = StanjeStoritev.Namig(skupina),
                    Background = Brushes.Transparent,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = skupina.Ime, FontSize = 11, Opacity = 0.75,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new System.Windows.Shapes.Ellipse
                        {
                            Width = 8, Height = 8, Margin = new Thickness(5, 1, 0, 0),
                            Fill = new SolidColorBrush(stanje),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                });
            }
        }

        void Preklici_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The checks run in field order; the first failure shows a message, focuses the field
        /// where one applies, and returns without closing.
        /// </summary>
        void Uvozi_Click(object sender, RoutedEventArgs e)
        {
            var ko = (PoljeKo.Text ?? "").Trim();
            var parcele = Razdeli(PoljeParcela.Text);
            if (ko.Length == 0)
                { Pokazi("Vpiši katastrsko občino — šifro ali ime."); PoljeKo.Focus(); return; }
            if (parcele.Count == 0)
                { Pokazi("Vpiši parcelno številko, na primer 921/3 (več jih loči z vejico)."); PoljeParcela.Focus(); return; }
            // The margin must parse, through Stevilo, to a value from 0 to 5000.
            if (!Stevilo(PoljeRob.Text, out var rob) || rob < 0 || rob > 5000)
                { Pokazi("Rob naj bo število med 0 in 5000 metri."); PoljeRob.Focus(); return; }
            var sloji = Vsi().Where(s => s.Izbran).Select(s => s.Kljuc).ToList();
            if (sloji.Count == 0) { Pokazi("Izberi vsaj en sloj."); return; }
            var obcina = KoSeznam.Tocno(ko);
            // The settings keep the readable k.o. name, while the public Ko property receives the
            // numeric code.
            var imeKo = obcina?.Prikaz ?? ko;
            ko = obcina?.Sifra.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? KoSeznam.SamoSifra(ko);
            Ko = ko;
            Parcela = string.Join(",", parcele);
            Rob = rob;
            Sloji = string.Join(",", sloji);
            _nastavitve.Ko = imeKo;
            _nastavitve.Parcela = string.Join(", ", parcele);
            _nastavitve.Rob = rob;
            _nastavitve.Zoom = true;
            _nastavitve.Sloji = sloji;
            // The import is recorded for the recent list before the settings are written.
            _nastavitve.ZapomniUvoz(imeKo, string.Join(", ", parcele), rob);
            _nastavitve.Zapisi();
            DialogResult = true;
            Close();
        }

        void Pokazi(string besedilo)
        {
            Sporocilo.Text = besedilo;
            Sporocilo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Used only for formatting displayed numbers, never for parsing.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Sl =
            System.Globalization.CultureInfo.GetCultureInfo("sl-SI");

        public static bool Stevilo(string besedilo, out double vrednost)
        {
            // Commas become dots before parsing in the invariant culture, so "12,5" and "12.5"
            // both give 12.5.
            besedilo = (besedilo ?? "").Trim().Replace(',', '.');
            return double.TryParse(besedilo, System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out vrednost);
        }

        /// <summary>
        /// Carries one preview query's result from the background task to the UI thread; an empty
        /// Napaka means no error was reported.
        /// </summary>
        private sealed class IzidObrisov
        {
            public double Povrsina;
            public List<KeyValuePair<string, List<Point[]>>> Obrisi = new List<KeyValuePair<string, List<Point[]>>>();
            public List<string> Manjka = new List<string>();
            public string Napaka = "";
        }
    }
}
