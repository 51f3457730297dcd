/*
 * Shows, in an AutoCAD palette, the layer groups read from the drawing, filtered by a search box,
 * together with a row of service status dots and a licence warning strip. The constructor builds
 * the view and reads the drawing once. Loaded hooks the AutoCAD Idle event and the services change
 * event, and Unloaded unhooks them. On idle, throttled checks re-read the drawing only when its
 * signature changes, and refresh services and the licence on their own longer intervals.
 * UkaziSlojev creates the palette on first use and reuses it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.Runtime;
using PaletteSet = Autodesk.AutoCAD.Windows.PaletteSet;

namespace Galtalio
{
    public partial class SlojiPogled : UserControl
    {
        /// <summary>
        /// The unfiltered tree from the last drawing read. Filtered views are built as new groups
        /// around the same layer objects, so this list's own groups stay unchanged.
        /// </summary>
        private List<Skupina> _skupine = new List<Skupina>();
        /// <summary>
        /// The drawing signature taken at the last read; ObMirovanju compares the current signature
        /// against it.
        /// </summary>
        private string _podpis = "";
        /// <summary>
        /// All three timestamps start at MinValue, so the first check of each interval always
        /// passes.
        /// </summary>
        private DateTime _zadnjiPregled = DateTime.MinValue;
        private DateTime _zadnjicStoritve = DateTime.MinValue;
        private DateTime _zadnjaLicenca = DateTime.MinValue;

        private static readonly System.Windows.Media.Color Zelena = System.Windows.Media.Color.FromRgb(0x3F, 0xB9, 0x50);
        private static readonly System.Windows.Media.Color Oranzna = System.Windows.Media.Color.FromRgb(0xD2, 0x99, 0x22);
        private static readonly System.Windows.Media.Color Rdeca = System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49);
        private static readonly System.Windows.Media.Color Siva = System.Windows.Media.Color.FromRgb(0x8B, 0x94, 0x9E);

        public SlojiPogled()
        {
            // The dictionary is merged before InitializeComponent, so its resources are already
            // present when the XAML is loaded.
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Osvezi();
            Loaded += (s, e) =>
            {
                // Removing before adding keeps a single subscription if the control is loaded
                // again after being unloaded.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= ObMirovanju;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += ObMirovanju;
                Osvezi();
                StanjeStoritev.Spremenjeno -= StoritveSpremenjene;
                StanjeStoritev.Spremenjeno += StoritveSpremenjene;
                PrikaziStoritve();
                StanjeStoritev.ObOdprtju();
                PrikaziLicenco();
            };
            Unloaded += (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= ObMirovanju;
                StanjeStoritev.Spremenjeno -= StoritveSpremenjene;
            };
        }

        // Ponovno prebere risbo. Skupine in podskupine, ki so bile zaprte, ostanejo zaprte.
        public void Osvezi()
        {
            // Collapsed names are collected before the list is replaced, compared
            // case-insensitively. A subgroup key joins group and subgroup names, e.g. "A|B", so
            // equal subgroup names in different groups stay distinct.
            var zaprteSkupine = new HashSet<string>(_skupine.Where(s => !s.Razprto).Select(s => s.Ime), StringComparer.OrdinalIgnoreCase);
            var zaprtePod = new HashSet<string>(_skupine.SelectMany(s => s.Podskupine.Where(p => !p.Razprto).Select(p => s.Ime + "|" + p.Ime)), StringComparer.OrdinalIgnoreCase);

            // Only the collapsed state is carried over; groups that are new in the drawing keep
            // the state Preberi gives them.
            _skupine = Risba.Preberi();
            foreach (var s in _skupine)
            {
                if (zaprteSkupine.Contains(s.Ime)) s.Razprto = false;
                foreach (var p in s.Podskupine) if (zaprtePod.Contains(s.Ime + "|" + p.Ime)) p.Razprto = false;
            }
            _podpis = Risba.Podpis();
            // The current search text is reapplied, so a refresh does not clear the filter.
            Prikazi(Iskalnik?.Text);
        }

        private void Prikazi(string filter)
        {
            // Filtering points each shown layer's parent links at the copies, so the unfiltered
            // path restores them to the real group and subgroup before binding the original list.
            if (string.IsNullOrWhiteSpace(filter))
            {
                // brez iskanja: vsak sloj dobi svojo skupino in podskupino
                foreach (var s in _skupine) foreach (var p in s.Podskupine) { foreach (var sl in p.Sloji) { sl.Starsevska = s; sl.Podstarsevska = p; } }
                Seznam.ItemsSource = _skupine;
                return;
            }
            var iskano = filter.Trim();
            var rezultat = new List<Skupina>();
            foreach (var s in _skupine)
            {
                // A group-name match keeps every subgroup and item in it; a subgroup-name match
                // keeps all of that subgroup's items; otherwise each layer and available entry is
                // matched on its own fields.
                bool taSkupina = Ustreza(s.Ime, iskano);
                // Copies are always expanded so hits are visible, and the user's collapse state on
                // the originals is left untouched.
                var s2 = new Skupina { Ime = s.Ime, Predpona = s.Predpona, Razprto = true };
                foreach (var p in s.Podskupine)
                {
                    bool vsi = taSkupina || Ustreza(p.Ime, iskano);
                    var kopiraniSloji = p.Sloji.Where(x => vsi || Ustreza(x.Prikaz, iskano) || Ustreza(x.Ime, iskano)).ToList();
                    var kopiraniVoljo = p.NaVoljo.Where(x => vsi || Ustreza(x.Naziv, iskano) || Ustreza(x.Kljuc, iskano)).ToList();
                    // Subgroups with no hits are skipped, and groups left with no subgroups are
                    // dropped at the end.
                    if (kopiraniSloji.Count == 0 && kopiraniVoljo.Count == 0) continue;
                    var p2 = new Podskupina { Ime = p.Ime, Razprto = true, Starsevska = s2 };
                    // Each kept layer goes into both the subgroup copy and the group copy, so the
                    // group's list gathers hits from all its subgroups.
                    foreach (var sl in kopiraniSloji) { sl.Starsevska = s2; sl.Podstarsevska = p2; p2.Sloji.Add(sl); s2.Sloji.Add(sl); }
                    foreach (var n in kopiraniVoljo) { p2.NaVoljo.Add(n); s2.NaVoljo.Add(n); }
                    s2.Podskupine.Add(p2);
                }
                if (s2.Podskupine.Count > 0) rezultat.Add(s2);
            }
            Seznam.ItemsSource = rezultat;
        }

        private static bool Ustreza(string besedilo, string iskano)
        {
            // Empty or null text never matches. Both sides lose diacritics first, so "sol" matches
            // "Šolska" ("Solska", case-insensitive).
            return !string.IsNullOrEmpty(besedilo) && BrezSumnikov(besedilo).IndexOf(BrezSumnikov(iskano), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string BrezSumnikov(string b)
        {
            return (b ?? "").Replace('č', 'c').Replace('Č', 'C').Replace('š', 's').Replace('Š', 'S')
                .Replace('ž', 'z').Replace('Ž', 'Z').Replace('ć', 'c').Replace('Ć', 'C').Replace('đ', 'd').Replace('Đ', 'D');
        }

        private void Iskalnik_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The hint shows only when the box is truly empty; whitespace hides it, while Prikazi
            // still treats it as no filter.
            Namig.Visibility = string.IsNullOrEmpty(Iskalnik.Text) ? Visibility.Visible : Visibility.Collapsed;
            Prikazi(Iskalnik.Text);
        }

        // ---------- semaforček storitev ----------

        private void StoritveSpremenjene(object sender, EventArgs e)
        {
            // BeginInvoke queues the redraw on the UI thread without blocking whoever raised the
            // event.
            Dispatcher.BeginInvoke(new Action(PrikaziStoritve));   // dogodek lahko pride iz ozadnje niti
        }

        private void PrikaziStoritve()
        {
            // The row is rebuilt from scratch on every change.
            Storitve.Children.Clear();
            foreach (var s in StanjeStoritev.Zadnje())
            {
                // "ok" is green, "pocasi" or "delno" orange, "ne" red, and any other state gray.
                // "preverjam" is also drawn at half opacity.
                var barva = s.Stanje == "ok" ? Zelena : s.Stanje == "pocasi" || s.Stanje == "delno" ? Oranzna
                          : s.Stanje == "ne" ? Rdeca : Siva;
                var pika = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = new System.Windows.Media.SolidColorBrush(barva), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = s.Stanje == "preverjam" ? 0.5 : 1 };
                var ime = new TextBlock { Text = s.Ime, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
                // A resource reference follows later changes to the merged dictionary, unlike a
                // fixed brush.
                ime.SetResourceReference(TextBlock.ForegroundProperty, "BesediloTiho");
                // A transparent rather than null background makes the gaps in the block
                // hit-testable, so the tooltip shows over the whole block.
                var blok = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0), ToolTip = StanjeStoritev.Namig(s), Background = System.Windows.Media.Brushes.Transparent };
                blok.Children.Add(pika);
                blok.Children.Add(ime);
                Storitve.Children.Add(blok);
            }
        }

        private void Storitve_Klik(object sender, MouseButtonEventArgs e)
        {
            // The outcome comes back through the Spremenjeno event, not from this call.
            StanjeStoritev.Preveri();
        }

        // Sloji se spreminjajo tudi med risanjem, zato se podpis risbe preveri približno vsako sekundo,
        // storitve pa približno vsakih pet.
        private void ObMirovanju(object sender, EventArgs e)
        {
            try
            {
                var zdaj = DateTime.UtcNow;
                // Idle fires often; anything within 800 ms of the last check returns immediately.
                if ((zdaj - _zadnjiPregled).TotalMilliseconds < 800) return;
                _zadnjiPregled = zdaj;
                if (Risba.Podpis() != _podpis) Osvezi();

                PogledStoritev();
                // Any exception ends this tick quietly; because the timestamp is already updated,
                // the next attempt comes at least 800 ms later.
                if ((zdaj - _zadnjaLicenca).TotalSeconds >= 60) PrikaziLicenco();
            }
            catch { }
        }

        private void PogledStoritev()
        {
            // The services check has its own five-second gate inside the idle throttle.
            if (DateTime.Now - _zadnjicStoritve < TimeSpan.FromSeconds(5)) return;
            _zadnjicStoritve = DateTime.Now;
            StanjeStoritev.OsveziCeTreba();
        }

        // Pas nad seznamom opozarja na potek licence: rdeč, če je nevarno, sicer oranžen.
        private void PrikaziLicenco()
        {
            // The time is recorded before anything can throw, so even a failed attempt waits the
            // full 60 seconds before the next one.
            _zadnjaLicenca = DateTime.UtcNow;
            try
            {
                var v = Licenca.Shranjena();
                bool nevarno;
                string besedilo = Licenca.KratekPotek(v, out nevarno);
                // An empty text means there is nothing to warn about, and the strip is hidden.
                if (besedilo.Length == 0) { PasLicence.Visibility = Visibility.Collapsed; return; }
                PasBesedilo.Text = besedilo;
                // A dangerous expiry uses a red background with white text; otherwise an orange
                // background with dark text.
                var ozadje = nevarno ? System.Windows.Media.Color.FromRgb(0xE5, 0x48, 0x4D) : System.Windows.Media.Color.FromRgb(0xFF, 0xB4, 0x54);
                var peso = nevarno ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(0x1B, 0x1F, 0x26);
                PasLicence.Background = new System.Windows.Media.SolidColorBrush(ozadje);
                PasPodnaslov.Foreground = PasBesedilo.Foreground = new System.Windows.Media.SolidColorBrush(peso);
                PasLicence.ToolTip = Licenca.OpisPoteka(v);
                PasLicence.Visibility = Visibility.Visible;
            }
            catch { PasLicence.Visibility = Visibility.Collapsed; }
        }

        private void PasLicence_Klik(object sender, MouseButtonEventArgs e)
        {
            // The trailing space ends the command input, the same as pressing Enter at the AutoCAD
            // prompt.
            Lisp.Poslji("_ZRRACUN ");
        }
    }

    public static class UkaziSlojev
    {
        /// <summary>
        /// Held statically, so every run of the command in this session uses this one palette.
        /// </summary>
        private static PaletteSet _paleta;

        /// <summary>Samo paleta slojev (gumb Sloji na traku); ob ponovnem ukazu se pokaže ista paleta.</summary>
        [CommandMethod("ZRSLOJI")]
        public static void Pokazi()
        {
            // If Zahtevaj returns false, the command ends without creating or showing anything.
            if (!Prijava.Zahtevaj()) return;
            if (_paleta == null)
            {
                _paleta = new PaletteSet("GALTALIO - sloji");
                _paleta.AddVisual("Sloji", new SlojiPogled());
            }
            _paleta.Visible = true;
        }
    }
}
