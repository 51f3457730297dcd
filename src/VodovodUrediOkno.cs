/*
 * Provides the dialog for editing a water-supply network. It shows either the network's nodes or
 * its pipe sections in a grouped, searchable list. For the selection it builds an editable form
 * and writes the typed values back into the items. It closes with a chosen DejanjeVodovoda action
 * and the selected handles for the caller. The selection lives in _izbrane and the current form's
 * text fields in _polja, and the _zac* fields hold the baseline chip values. Prevzemi must commit
 * the form before anything rebuilds it, because Zgradi discards the form. _polnimo silences change
 * events while the code itself sets controls.
 */
namespace Galtalio
{
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;

    public partial class VodovodUrediOkno : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// All items, refreshed and sorted once in the constructor and never replaced; the list,
        /// counts, summary and handle lookups all draw from it.
        /// </summary>
        private readonly List<PostavkaVodovoda> _vse;
        /// <summary>
        /// Set while the code itself changes list selection, tab or search text. Seznam_Changed,
        /// Zavihek_Checked, Iskanje_Changed and the chip Checked handlers then return early.
        /// Without it, filling the list would re-enter Prevzemi and overwrite _izbrane.
        /// </summary>
        private bool _polnimo;
        /// <summary>
        /// Set by Koncaj just before DialogResult closes the window, so Okno_Closing does not ask
        /// about saving a second time.
        /// </summary>
        private bool _zapiram;

        /// <summary>
        /// Action the caller reads after closing; it is set only in Koncaj or in the Yes branch of
        /// Okno_Closing.
        /// </summary>
        public DejanjeVodovoda Dejanje { get; private set; }

        /// <summary>
        /// Handles of the selection at close, in _izbrane order; IzbrisiVod leaves it empty.
        /// </summary>
        public List<string> IzbraniRocaji { get; private set; } = [];

        /// <summary>
        /// Any IsChecked other than true (false or null) counts as the nodes tab.
        /// </summary>
        public string Zavihek => ZavihekVodi.IsChecked == true ? "VODI" : "VOZLISCA";

        public string Iskanje => (PoljeIskanje.Text ?? "").Trim();

        /// <summary>
        /// Vod value of the first section of the pipe group whose header button was clicked;
        /// pipe-level actions set it before Koncaj.
        /// </summary>
        public string VodZaDejanje { get; private set; } = "";

        /// <summary>
        /// Null unless the parsed text lies in 1..100000; otherwise rounded, so a parsed 250.4
        /// gives 250. Koncaj refuses every action except cancel while this is null.
        /// </summary>
        public int? Merilo
        {
            get { double? m = KanalJedro.Stevilo((PoljeMerilo.Text ?? "").Trim()); return m is >= 1 and <= 100000 ? (int)Math.Round(m.Value) : (int?)null; }
        }

        /// <summary>
        /// Null outside 0.5..20 inclusive and kept unrounded, so 0.4 gives null and 12.5 stays
        /// 12.5.
        /// </summary>
        public double? Pisava
        {
            get { double? p = KanalJedro.Stevilo((PoljePisava.Text ?? "").Trim()); return p is >= 0.5 and <= 20 ? p : null; }
        }

        /// <summary>
        /// One record per text field on the current form; Zgradi rebuilds it and Prevzemi reads it
        /// to find edited values.
        /// </summary>
        private readonly List<PoljeObrazca> _polja = [];
        /// <summary>
        /// Current selection in the order it was picked; every edit applies to all of it. The first
        /// item decides between the node and pipe form, and the first two nodes set the profile
        /// direction.
        /// </summary>
        private List<PostavkaVodovoda> _izbrane = [];
        /// <summary>
        /// Name of the pipe group opened from its header. While the selection is exactly that whole
        /// group, Zgradi shows the group overview. A list selection change or a tab switch clears
        /// it.
        /// </summary>
        private string _vodPregled = null;
        /// <summary>
        /// Baselines: the value common to all selected items when the form was built, or "" when
        /// they differ. Prevzemi writes a chip choice only when it differs from its baseline, then
        /// moves the baseline to it.
        /// </summary>
        private string _zacHp = "";
        private string _zacTip = "";
        private string _zacKaj = "";
        private string _zacMaterial = "";
        private string _zacRazred = "";
        private string _zacDn = "";
        /// <summary>
        /// Null when the current form has no such chip group; Izbran and Prevzemi then treat the
        /// group as having nothing chosen.
        /// </summary>
        private WrapPanel _panelTip, _panelKaj, _panelMaterial, _panelRazred, _panelHp;
        private ComboBox _izbiraDn;

        /// <summary>
        /// Refreshes and sorts the items and maps preselected handles to items case-insensitively,
        /// dropping unknown ones. It then sets the controls under _polnimo so their change events
        /// cannot run Filtriraj early. Finally it filters and builds the form once.
        /// </summary>
        public VodovodUrediOkno(IList<PostavkaVodovoda> vse, ICollection<string> izbrani, string zavihek, string iskanje, string sporocilo, int merilo, double pisava)
        {
            this.Resources.MergedDictionaries.Add(Slog.Slovar());
            this.InitializeComponent();
            this.Icon = Znak.Slika(32, Znak.Modra);
            Closing += Okno_Closing;
            // Items are refreshed before Razvrsti sorts them.
            foreach (PostavkaVodovoda p in vse ?? [])
                p.Osvezi();
            _vse = VodovodJedro.Razvrsti(vse ?? []);
            List<PostavkaVodovoda> izb = (izbrani ?? []).ToList().Select(r => _vse.FirstOrDefault(p => string.Equals(p.Rocaj, r, StringComparison.OrdinalIgnoreCase))).Where(p => p != null).ToList();
            // A preselection decides the tab. If it contains even one node, the nodes tab opens
            // and any selected pipes are dropped below.
            if (izb.Count > 0) zavihek = izb.Any(p => p.JeVozlisce) ? "VOZLISCA" : "VODI";
            // Checking a tab raises Zavihek_Checked and setting the search text raises
            // Iskanje_Changed; the guard makes both handlers return at once.
            _polnimo = true;
            (zavihek == "VODI" ? ZavihekVodi : ZavihekVozlisca).IsChecked = true;
            this.PoljeIskanje.Text = iskanje ?? "";
            this.NamigIskanja.Visibility = string.IsNullOrEmpty(iskanje) ? Visibility.Visible : Visibility.Collapsed;
            this.PoljeMerilo.Text = merilo.ToString(CultureInfo.InvariantCulture);
            this.PoljePisava.Text = KanalJedro.Lepo(pisava, 1);
            _polnimo = false;
            // Keeps only preselected items of the open tab; with no preselection the caller's
            // zavihek stands and nothing is selected.
            _izbrane = izb.Where(p => p.JeVozlisce == (Zavihek == "VOZLISCA")).ToList();
            Filtriraj();
            OsveziPovzetek();
            if (!string.IsNullOrEmpty(sporocilo))
                Pokazi(sporocilo, false);
        }

        /// <summary>
        /// Stores the label lists that Oznake_Click hands to OznakeOkno; the chosen lists come back
        /// through OznakeTocke and OznakeCevi.
        /// </summary>
        public void NastaviOznake(string[] tocke, string[] cevi) { _oznakeT = tocke; _oznakeC = cevi; }
        private string[] _oznakeT, _oznakeC;
        public string[] OznakeTocke { get; private set; }
        public string[] OznakeCevi { get; private set; }

        /// <summary>
        /// Shows the items of the current tab whose Naziv or Opis contains the search text,
        /// ignoring case, grouped by Skupina. It reselects the visible items of _izbrane, updates
        /// the tab counts and rebuilds the form. Callers run Prevzemi first, because Zgradi drops
        /// unsaved field text.
        /// </summary>
        private void Filtriraj()
        {
            bool vozl = this.Zavihek == "VOZLISCA";
            var iskanje = this.Iskanje;
            // An empty search matches every item of the tab.
            List<PostavkaVodovoda> vidne = _vse.Where(p => p.JeVozlisce == vozl &&
                (iskanje == "" || p.Naziv.IndexOf(iskanje, StringComparison.OrdinalIgnoreCase) >= 0 || p.Opis.IndexOf(iskanje, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Assigning ItemsSource and adding SelectedItems both raise SelectionChanged; the
            // guard keeps Seznam_Changed from treating that as a user pick.
            _polnimo = true;
            this.Seznam.ItemsSource = vidne;
            ICollectionView pogled = CollectionViewSource.GetDefaultView(vidne);
            pogled.GroupDescriptions.Clear();
            pogled.GroupDescriptions.Add(new PropertyGroupDescription("Skupina"));
            // Keeps _izbrane order and drops items hidden by the tab or search. A search that
            // hides a selected item therefore also deselects it.
            var izb = _izbrane.Where(vidne.Contains);
            foreach (PostavkaVodovoda p in izb)
                this.Seznam.SelectedItems.Add(p);
            _polnimo = false;
            _izbrane = izb.ToList();
            if (_izbrane.Count > 0) this.Seznam.ScrollIntoView(_izbrane[0]);
            // Tab counts come from _vse, so they ignore the search filter.
            this.ZavihekVozlisca.Content = "Vozlišča (" + _vse.Count(p => p.JeVozlisce).ToString(CultureInfo.InvariantCulture) + ")";
            this.ZavihekVodi.Content = "Vodi (" + _vse.Count(p => !p.JeVozlisce).ToString(CultureInfo.InvariantCulture) + ")";
            Zgradi();
        }

        /// <summary>
        /// Commits the edits made for the old selection before taking the new one. The merge keeps
        /// earlier picks first and appends new ones: with [A, B] selected, adding C and removing A
        /// gives [B, C].
        /// </summary>
        private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_polnimo) return;
            Prevzemi();
            // Any pick in the list leaves the group overview.
            _vodPregled = null;
            List<PostavkaVodovoda> izbraneZdaj = this.Seznam.SelectedItems.Cast<PostavkaVodovoda>().ToList();
            _izbrane = _izbrane.Where(izbraneZdaj.Contains).Concat(izbraneZdaj.Where(p => !_izbrane.Contains(p))).ToList();
            Zgradi();
        }

        /// <summary>
        /// Seznam is null while the XAML is still loading. Nodes and pipes never share a form, so
        /// switching tabs clears the selection after committing it.
        /// </summary>
        private void Zavihek_Checked(object sender, RoutedEventArgs e)
        {
            if (_polnimo || null == this.Seznam)
                return;
            Prevzemi();
            _vodPregled = null;
            _izbrane.Clear();
            Filtriraj();
        }

        private void Iskanje_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint is toggled even during filling, so it matches the text set by the
            // constructor or OdpriVod.
            if (null != this.NamigIskanja)
                this.NamigIskanja.Visibility = string.IsNullOrEmpty(this.PoljeIskanje.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_polnimo || null == this.Seznam)
                return;
            Prevzemi();
            Filtriraj();
        }

        /// <summary>
        /// Group headers take the CollectionViewGroup made by the Skupina grouping as their
        /// DataContext; its Name is the group key. The result is null when sender is not inside a
        /// group header.
        /// </summary>
        private static string ImeSkupine(object sender) => (sender as FrameworkElement)?.DataContext is CollectionViewGroup g ? g.Name as string : null;

        /// <summary>
        /// Pipe sections whose VodPrikaz equals the header name; node items are never included.
        /// </summary>
        private List<PostavkaVodovoda> VodiSkupine(string ime) => _vse.Where(p => !p.JeVozlisce && p.VodPrikaz == ime).ToList();

        /// <summary>
        /// Handled stops the click from also reaching the list below the header.
        /// </summary>
        private void Vod_Click(object sender, RoutedEventArgs e) { e.Handled = true; OdpriVod(ImeSkupine(sender)); }
        private void Vod_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; OdpriVod(ImeSkupine(sender)); }

        /// <summary>
        /// Commits pending edits first and stops if any were rejected, so bad input stays on
        /// screen. It then selects every section of the group and switches to the pipes tab. It
        /// also clears the search under the guard so all sections are visible when Filtriraj
        /// reselects them.
        /// </summary>
        private void OdpriVod(string ime)
        {
            if (ime == null || !Prevzemi()) return;
            List<PostavkaVodovoda> odseki = VodiSkupine(ime);
            if (odseki.Count == 0) return;
            _vodPregled = ime;
            _izbrane = odseki;
            _polnimo = true;
            this.ZavihekVodi.IsChecked = true;
            this.PoljeIskanje.Text = "";
            _polnimo = false;
            Filtriraj();
        }

        /// <summary>
        /// Resolves a clicked header to the Vod of its first section. It returns false, and no
        /// action follows, when the header has no pipe sections.
        /// </summary>
        private bool VodIzGlave(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            List<PostavkaVodovoda> odseki = VodiSkupine(ImeSkupine(sender));
            if (odseki.Count == 0) return false;
            VodZaDejanje = odseki[0].Vod;
            return true;
        }

        private void PrikljuciVod_Click(object sender, RoutedEventArgs e) { if (VodIzGlave(sender, e)) Koncaj(DejanjeVodovoda.PrikljuciVod); }
        private void ObrniOs_Click(object sender, RoutedEventArgs e) { if (VodIzGlave(sender, e)) Koncaj(DejanjeVodovoda.ObrniOs); }
        private void OdklopiVod_Click(object sender, RoutedEventArgs e) { if (VodIzGlave(sender, e)) Koncaj(DejanjeVodovoda.OdklopiVod); }

        /// <summary>
        /// Asks for confirmation with the section count and length, with Cancel as the default. It
        /// then clears _izbrane and _polja. Prevzemi inside Koncaj therefore returns at once, and
        /// no field edits land on the items being deleted.
        /// </summary>
        private void IzbrisiVod_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            string ime = ImeSkupine(sender);
            List<PostavkaVodovoda> odseki = VodiSkupine(ime);
            if (odseki.Count == 0) return;
            if (MessageBox.Show(this, "Izbrišem " + ime + " (" + odseki.Count.ToString(CultureInfo.InvariantCulture) + " odsekov, " + KanalJedro.Lepo(odseki.Sum(o => o.Dolzina), 1) + " m) in vozlišča, ki ostanejo brez voda?\n\nRazveljaviš z UNDO v risbi.",
                "GALTALIO - izbriši vod", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            VodZaDejanje = odseki[0].Vod;
            _izbrane.Clear();
            _polja.Clear();
            Koncaj(DejanjeVodovoda.IzbrisiVod);
        }

        /// <summary>
        /// Builds the summary line for the whole network. Lengths exclude pump sections
        /// (JeCrpalka). "No source" is reported when no node is PRIKLJUCEK or VODOHRAN.
        /// </summary>
        private void OsveziPovzetek()
        {
            List<PostavkaVodovoda> voz = _vse.Where(p => p.JeVozlisce).ToList();
            List<PostavkaVodovoda> vodi = _vse.Where(p => !p.JeVozlisce).ToList();
            List<string> s = [];
            s.Add(voz.Count.ToString(CultureInfo.InvariantCulture) + " vozlišč");
            s.Add(vodi.Count.ToString(CultureInfo.InvariantCulture) + " vodov, skupaj " + KanalJedro.Lepo(vodi.Where(o => !o.JeCrpalka).Sum(o => o.Dolzina), 1) + " m");
            int hidr = voz.Count(p => p.Tip == "HIDRANT");
            if (hidr > 0) s.Add(hidr.ToString(CultureInfo.InvariantCulture) + " hidrantov");
            if (!voz.Any(p => p.Tip == "PRIKLJUCEK" || p.Tip == "VODOHRAN")) s.Add("ni vira (priključek ali vodohran)");
            int brez = _vse.Count(p => !p.ImaRezultat);
            // Three cases: none missing, all missing, or a count. With an empty network both
            // counts are 0, so the first case wins.
            s.Add(brez == 0 ? "izračun je ažuren" : brez == _vse.Count ? "še ni izračuna" : brez.ToString(CultureInfo.InvariantCulture) + " brez veljavnega izračuna");
            // NAPAKA and OPOZORILO are counted together.
            int neskl = _vse.Count(p => p.Kontrola == "NAPAKA" || p.Kontrola == "OPOZORILO");
            if (neskl > 0) s.Add(neskl.ToString(CultureInfo.InvariantCulture) + " z opozorili");
            int sprem = _vse.Count(p => p.Spremenjeno);
            if (sprem > 0) s.Add(sprem.ToString(CultureInfo.InvariantCulture) + " neshranjenih sprememb");
            this.Povzetek.Text = string.Join(" · ", s);
        }

        /// <summary>
        /// Clears the form, its field records and the chip panels, then chooses one of four
        /// layouts: nothing selected, group overview, node form or pipe form. A results card
        /// follows only for a single item.
        /// </summary>
        private void Zgradi()
        {
            this.Obrazec.Children.Clear();
            _polja.Clear();
            _panelTip = _panelKaj = _panelMaterial = _panelRazred = _panelHp = null;
            _izbiraDn = null;
            OsveziTipke();
            if (_izbrane.Count == 0)
            {
                this.NaslovIzbire.Text = "Nič ni izbrano";
                this.OpisIzbire.Text = "Izberi vozlišče ali vod na levi ali v risbi. Vrstni red dela: vodi (Nov vod), vir (priključek ali vodohran), hidranti in poraba v vozliščih, cevi, nato Izračunaj.";
                // With nothing selected, the network summary is repeated as the only card.
                Kartica("Omrežje").Children.Add(Opomba(this.Povzetek.Text));
                return;
            }
            bool voz = _izbrane[0].JeVozlisce;
            // The overview needs every selected section to be in the group and the count to match
            // the whole group. Deselecting one section falls back to the normal multi-pipe form.
            if (_vodPregled != null && !voz && _izbrane.All(p => p.VodPrikaz == _vodPregled) && _izbrane.Count == VodiSkupine(_vodPregled).Count)
            {
                this.NaslovIzbire.Text = _vodPregled;
                this.OpisIzbire.Text = "Sprememba cevi velja za vse odseke voda.";
                ZgradiPregledVoda();
                ZgradiVod();
                return;
            }
            this.NaslovIzbire.Text = _izbrane.Count == 1 ? (voz ? VodovodJedro.ImeTipa(_izbrane[0].Tip) + " " : "Vod ") + _izbrane[0].Naziv :
                _izbrane.Count.ToString(CultureInfo.InvariantCulture) + (voz ? " izbranih vozlišč" : " izbranih vodov");
            this.OpisIzbire.Text = _izbrane.Count == 1 ?
                (voz ? "Vodov v vozlišču: " + _izbrane[0].Vodov.ToString(CultureInfo.InvariantCulture) : "Dolžina " + KanalJedro.Lepo(_izbrane[0].Dolzina, 2) + " m") :
                "Vpisana vrednost velja za vse izbrane; polje z napisom različno ostane, kakor je." + (voz && _izbrane.Count == 2 ? " Vzdolžni profil gre od prvega do drugega izbranega." : "");
            if (voz)
                ZgradiVozlisce();
            else
                ZgradiVod();
            if (_izbrane.Count == 1)
                ZgradiRezultate(_izbrane[0]);
        }

        /// <summary>
        /// The name field appears only for a single node, since Prevzemi requires names to be
        /// unique. Type chips preselect the common type, and a chip change runs PreklopiTip, which
        /// commits and rebuilds. The type-specific cards therefore always follow the committed
        /// type.
        /// </summary>
        private void ZgradiVozlisce()
        {
            StackPanel karta = Kartica("Vozlišče");
            if (_izbrane.Count == 1)
            {
                WrapPanel vrsta = new();
                vrsta.Children.Add(Polje("IME", "IME", false, 110, "", "Ime vozlišča (V1, H1 ...); v oznakah, profilu in shemah."));
                karta.Children.Add(vrsta);
            }
            karta.Children.Add(Naslovek("VRSTA"));
            this._panelTip = new WrapPanel();
            // Mixed types give "", so no type chip starts checked.
            this._zacTip = Skupna(p => p.Tip);
            foreach (string tip in VodovodJedro.Tipi)
            {
                RadioButton c = Cip(VodovodJedro.ImeTipa(tip), tip, "Tip", tip == _zacTip);
                // Chip Checked handlers are attached after IsChecked is set in Cip, so building
                // the panel does not trigger them.
                c.Checked += (_, _) => { if (!_polnimo) PreklopiTip(); };
                _panelTip.Children.Add(c);
            }
            karta.Children.Add(_panelTip);
            // A chip checked but not yet committed takes precedence over the baseline; "" means
            // the selected nodes have different types.
            string tipIzb = IzbranTip != "" ? IzbranTip : _zacTip;
            karta.Children.Add(Opomba(tipIzb == "PRIKLJUCEK" ? "Vir: obstoječi vod z znanim tlakom (podatek upravljavca)." :
                tipIzb == "VODOHRAN" ? "Vir: gladina vode v vodohranu (najnižja za porabo in požar, najvišja za mirovanje)." :
                tipIzb == "HIDRANT" ? "Hidrant: požarni odvzem po tabeli 1 pravilnika, najmanj 2,5 bar (21. člen)." :
                tipIzb == "VODOMER" ? "Vodomerni jašek: hidravlično navadno vozlišče (lahko s porabo); v situaciji in profilu narisan v pravi velikosti." :
                tipIzb == "ZRACNIK" ? "Zračnik na visoki točki (52. člen): hidravlično navadno vozlišče; v shemi in popisu armatura. Izračun opozori na visoke točke brez zračnika." :
                tipIzb == "BLATNIK" ? "Blatnik na nizki točki (53. člen): hidravlično navadno vozlišče; v shemi in popisu armatura. Izračun opozori na nizke točke brez blatnika." :
                tipIzb == "HIDROPOSTAJA" ? "Hidropostaja dvigne tlak med sesalnim in tlačnim vodom; v profilu je skok tlačne črte. Tlačni je vod, ki ne vodi do vira (v zanki: vod, ki se v postaji začne)." :
                tipIzb == "" ? "Izbrana vozlišča so različnih vrst; klikni vrsto, da jo nastaviš vsem." : "Odcep, lom ali porabnik."));

            // Only source types get these cards; their keys are the ones Ustreza keeps for
            // PRIKLJUCEK and VODOHRAN.
            if (tipIzb == "PRIKLJUCEK")
            {
                StackPanel p = Kartica("Priključek na obstoječi vod");
                WrapPanel vrsta = new();
                vrsta.Children.Add(Polje("P_BAR", "TLAK PRI PORABI (bar)", true, 150, "", "Tlak v obstoječem vodu pri konični porabi."));
                vrsta.Children.Add(Polje("P_BAR_MAX", "TLAK PRI MIROVANJU (bar)", true, 160, "= pri porabi", "Statični tlak (mirovanje); prazno: enak kot pri porabi."));
                vrsta.Children.Add(Polje("DN_OBST", "DN OBSTOJEČEGA (mm)", true, 140, "[DOPOLNITI]", "Za montažno shemo prevezave."));
                p.Children.Add(vrsta);
            }
            else if (tipIzb == "VODOHRAN")
            {
                StackPanel k = Kartica("Vodohran");
                WrapPanel vrsta = new();
                vrsta.Children.Add(Polje("GLADINA_MIN", "NAJNIŽJA GLADINA (m n.m.)", true, 170, "", "Za Qh,max in požar."));
                vrsta.Children.Add(Polje("GLADINA_MAX", "NAJVIŠJA GLADINA (m n.m.)", true, 170, "", "Za mirovanje (statični tlak)."));
                k.Children.Add(vrsta);
            }

            if (tipIzb == "VODOMER")
            {
                StackPanel va = Kartica("Vodomerni jašek");
                WrapPanel vrsta = new();
                vrsta.Children.Add(Polje("DN_JASKA", "DN JAŠKA (mm)", true, 120, "1000", "DN 800 ali DN 1000 (notranji premer)."));
                vrsta.Children.Add(Polje("KD_JASKA", "KOTA DNA JAŠKA (m)", true, 150, "os cevi − 0,30 m", "Prazno: 0,30 m pod osjo cevi [DOPOLNITI po pravilniku upravljavca, 8.7]."));
                va.Children.Add(vrsta);
            }
            if (tipIzb == "HIDROPOSTAJA")
            {
                StackPanel hp = Kartica("Hidropostaja");
                hp.Children.Add(Naslovek("RAČUN"));
                this._panelHp = new WrapPanel();
                // Any HP_NACIN other than KRIVULJA counts as TLAK, so an empty mode is shown as
                // outlet pressure.
                this._zacHp = Skupna(x => x.Vrednost("HP_NACIN") == "KRIVULJA" ? "KRIVULJA" : "TLAK");
                foreach (string nac in (string[])  ["TLAK", "KRIVULJA"])
                {
                    RadioButton c = Cip(nac == "TLAK" ? "Izstopni tlak" : "Krivulja črpalke", nac, "Hp", nac == _zacHp);
                    c.Checked += (_, _) => { if (!_polnimo) PreklopiTip(); };
                    _panelHp.Children.Add(c);
                }
                hp.Children.Add(_panelHp);
                // The mode chosen on the panel decides which fields are shown, falling back to the
                // common mode.
                string nacin = Izbran(_panelHp) != "" ? Izbran(_panelHp) : _zacHp;
                WrapPanel vrsta = new() { Margin = new Thickness(0, 8, 0, 0) };
                if (nacin == "KRIVULJA")
                {
                    vrsta.Children.Add(Polje("HP_KRIVULJA", "KRIVULJA ČRPALKE Q:H (l/s:m)", false, 260, "npr. 0:35; 1:31; 2:24", "Točke iz kataloga proizvajalca, ločene s podpičjem. Ima prednost pred delovno točko."));
                    vrsta.Children.Add(Polje("HP_Q", "PRETOK V DELOVNI TOČKI (l/s)", true, 190, ""));
                    vrsta.Children.Add(Polje("HP_H", "DVIŽNA VIŠINA (m)", true, 140, ""));
                    hp.Children.Add(vrsta);
                    hp.Children.Add(Opomba(OpisKrivulje));
                }
                else
                {
                    vrsta.Children.Add(Polje("HP_P_IZH", "TLAK NA TLAČNI STRANI (bar)", true, 190, "", "Frekvenčna regulacija drži ta tlak na izhodu postaje (v osi cevi)."));
                    hp.Children.Add(vrsta);
                    hp.Children.Add(Opomba("Dvig je razlika do nastavljenega tlaka. Če je tlak pred postajo že višji, voda teče mimo (obtok); če je za postajo višji, se postaja zapre."));
                }
            }

            // Consumption fields appear for every known non-source, non-station type and mirror
            // Ustreza. Ustreza clears PE and Q_DODATNI when a node becomes a source or station.
            if (tipIzb != "" && tipIzb != "PRIKLJUCEK" && tipIzb != "VODOHRAN" && tipIzb != "HIDROPOSTAJA")
            {
                StackPanel p = Kartica("Poraba v vozlišču");
                WrapPanel vrsta = new();
                vrsta.Children.Add(Polje("PE", "PREBIVALCI / PE", true, 130, "0", "150 l/PE/dan (10. člen), fd in fh po 11. členu iz vseh PE omrežja."));
                vrsta.Children.Add(Polje("Q_DODATNI", "DODATNI ODVZEM (l/s)", true, 150, "0", "Konični odvzem, npr. industrija."));
                p.Children.Add(vrsta);
            }

            // Elevation fields appear for every node type, including mixed selections.
            StackPanel kote = Kartica("Kote");
            WrapPanel kvrsta = new();
            kvrsta.Children.Add(Polje("KT", "KOTA TERENA (m)", true, 130, "iz CLSS", "Prazno: teren iz lidarja (CLSS DMR)."));
            kvrsta.Children.Add(Polje("Z", "KOTA OSI CEVI (m)", true, 140, "teren − 1,5 m − d/2", "Prazno: teren − pokritje 1,5 m − polovica zunanjega premera (40. člen: najmanj 1,3 m)."));
            kote.Children.Add(kvrsta);
        }

        /// <summary>
        /// Read-only statistics of one pipe group. Nodes are those whose handle is an end of any
        /// section, matched case-insensitively with empty handles skipped. Pipe kinds are grouped
        /// by OznakaCevi, pumps are lumped together, and groups are ordered by total length,
        /// longest first.
        /// </summary>
        private void ZgradiPregledVoda()
        {
            List<PostavkaVodovoda> odseki = _izbrane;
            HashSet<string> rocaji = new(odseki.SelectMany(o => new[] { o.OdRocaj, o.DoRocaj }).Where(r => r != ""), StringComparer.OrdinalIgnoreCase);
            List<PostavkaVodovoda> vozlisca = _vse.Where(p => p.JeVozlisce && rocaji.Contains(p.Rocaj)).ToList();
            StackPanel karta = Kartica("Podatki voda");
            Grid mreza = new();
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Vrstica(mreza, "Vozlišča", vozlisca.Count.ToString(CultureInfo.InvariantCulture));
            int hidrantov = vozlisca.Count(p => p.Tip == "HIDRANT");
            if (hidrantov > 0)
                Vrstica(mreza, "Hidranti", hidrantov.ToString(CultureInfo.InvariantCulture));
            Vrstica(mreza, "Odseki", odseki.Count.ToString(CultureInfo.InvariantCulture));
            Vrstica(mreza, "Skupna dolžina", KanalJedro.Lepo(odseki.Where(o => !o.JeCrpalka).Sum(o => o.Dolzina), 1) + " m");
            foreach (IGrouping<string, PostavkaVodovoda> skup in odseki.GroupBy(o => o.JeCrpalka ? "črpalka" : VodovodJedro.OznakaCevi(o)).OrderByDescending(g => g.Sum(o => o.Dolzina)))
                Vrstica(mreza, "Cev", skup.Key + "   " + KanalJedro.Lepo(skup.Sum(o => o.Dolzina), 1) + " m");
            // Magnitudes only, so the range ignores the sign of V_IZR; values that do not parse
            // are skipped.
            List<double> v = odseki.Select(o => KanalJedro.Stevilo(o.Vrednost("V_IZR"))).Where(x => x != null).Select(x => Math.Abs(x.Value)).ToList();
            if (v.Count > 0)
                Vrstica(mreza, "Hitrost Qh,max", KanalJedro.Lepo(v.Min(), 2) + " – " + KanalJedro.Lepo(v.Max(), 2) + " m/s");
            List<double> tl = vozlisca.Select(p => KanalJedro.Stevilo(p.Vrednost("P_IZR"))).Where(x => x != null).Select(x => x.Value).ToList();
            if (tl.Count > 0)
                Vrstica(mreza, "Tlak Qh,max", KanalJedro.Lepo(tl.Min(), 2) + " – " + KanalJedro.Lepo(tl.Max(), 2) + " bar");
            // Any section without a parseable V_IZR marks the calculation as not up to date.
            if (v.Count < odseki.Count)
                Vrstica(mreza, "Izračun", "ni ažuren - klikni Izračunaj");
            karta.Children.Add(mreza);
        }

        /// <summary>
        /// Chooses between pipe and pump. A mixed selection gives "", which shows the name field
        /// but neither the pump fields nor the pipe card.
        /// </summary>
        private void ZgradiVod()
        {
            StackPanel v = Kartica("Vod je");
            this._panelKaj = new WrapPanel();
            // All pumps gives CRPALKA, all pipes gives CEV, and any mix gives "".
            this._zacKaj = _izbrane.All(p => p.JeCrpalka) ? "CRPALKA" : (_izbrane.All(p => !p.JeCrpalka) ? "CEV" : "");
            foreach (string kaj in (string[])  ["CEV", "CRPALKA"])
            {
                RadioButton c = Cip(kaj == "CEV" ? "Cev" : "Črpalka", kaj, "Kaj", kaj == _zacKaj);
                c.Checked += (_, _) => { if (!_polnimo) PreklopiTip(); };
                _panelKaj.Children.Add(c);
            }
            v.Children.Add(_panelKaj);
            WrapPanel vodv = new() { Margin = new Thickness(0, 8, 0, 0) };
            vodv.Children.Add(Polje("VOD", "VOD", false, 80, "brez", "Oznaka voda (V1, V2 ...); odseki z isto oznako so na levi zbrani pod Vod V1."));
            v.Children.Add(vodv);
            string kajIzb = IzbranKaj != "" ? IzbranKaj : _zacKaj;
            if (kajIzb == "CRPALKA")
            {
                WrapPanel vrsta = new() { Margin = new Thickness(0, 8, 0, 0) };
                vrsta.Children.Add(Polje("CRP_KRIVULJA", "KRIVULJA ČRPALKE Q:H (l/s:m)", false, 260, "npr. 0:35; 1:31; 2:24", "Točke iz kataloga proizvajalca, ločene s podpičjem. Ima prednost pred delovno točko."));
                vrsta.Children.Add(Polje("CRP_Q", "PRETOK V DELOVNI TOČKI (l/s)", true, 190, ""));
                vrsta.Children.Add(Polje("CRP_H", "DVIŽNA VIŠINA (m)", true, 140, ""));
                v.Children.Add(vrsta);
                v.Children.Add(Opomba("Krivulja kot v EPANET (in Sewer+): dve ali več kot tri točke odsekoma linearno, tri točke z Q = 0 potenčno, samo delovna točka parabola H = 4/3 Hn − B·Q². Povratni ventil zapre povratni tok. Smer črpanja je smer risanja voda (Obrni smer risanja)."));
            }
            else if (kajIzb != "")
            {
                StackPanel k = Kartica("Cev");
                k.Children.Add(Naslovek("MATERIAL"));
                this._panelMaterial = new WrapPanel();
                // An empty MATERIAL is shown as PE and an empty RAZRED as SDR11. Prevzemi compares
                // against these displayed defaults, so untouched items keep their empty values.
                this._zacMaterial = Skupna(p => p.Vrednost("MATERIAL") == "" ? "PE" : p.Vrednost("MATERIAL").ToUpperInvariant());
                foreach (string m in VodovodJedro.Materiali)
                {
                    RadioButton c = Cip(m == "JEKLO" ? "Jeklo" : m, m, "Material", m == _zacMaterial);
                    // A material change only refills the class chips and diameter list, without
                    // rebuilding the form, so typed text in other fields stays.
                    c.Checked += (_, _) => { if (!_polnimo) { NapolniRazrede(); NapolniDn(); } };
                    _panelMaterial.Children.Add(c);
                }
                k.Children.Add(_panelMaterial);
                WrapPanel vrsta = new() { Margin = new Thickness(0, 8, 0, 0) };
                StackPanel levo = new() { Margin = new Thickness(0, 0, 16, 0) };
                levo.Children.Add(Naslovek("RAZRED"));
                this._panelRazred = new WrapPanel();
                levo.Children.Add(_panelRazred);
                vrsta.Children.Add(levo);
                StackPanel desno = new();
                desno.Children.Add(Naslovek("PE: d / NL, jeklo: DN (mm)"));
                this._zacDn = Skupna(p => p.Vrednost("DN"));
                // Editable, so diameters outside the catalog can be typed; Text starts as the
                // common DN, or "" when the selection differs.
                this._izbiraDn = new ComboBox { IsEditable = true, Width = 110, Height = 28, Text = _zacDn, ToolTip = "Premeri iz kataloga; vpišeš lahko tudi drugega." };
                desno.Children.Add(_izbiraDn);
                vrsta.Children.Add(desno);
                k.Children.Add(vrsta);
                this._zacRazred = Skupna(p => p.Vrednost("RAZRED") == "" ? "SDR11" : p.Vrednost("RAZRED"));
                // _zacRazred must be set before this call because NapolniRazrede checks the chip
                // equal to it.
                NapolniRazrede();
                NapolniDn();
                WrapPanel kv = new() { Margin = new Thickness(0, 8, 0, 0) };
                kv.Children.Add(Polje("K", "HRAPAVOST k (mm)", true, 120, "0,1", "Darcy-Weisbach in Colebrook-White; privzeto 0,1 mm [DOPOLNITI: potrdi z upravljavcem]."));
                k.Children.Add(kv);
                k.Children.Add(Opomba("33. člen: javni vodovod najmanj DN 80 oziroma d 63; vod do hidranta najmanj 100 mm notranjega premera."));
            }
        }

        private static readonly Brush Rdeca = new SolidColorBrush(Color.FromRgb(224, 108, 90));
        private static readonly Brush Oranzna = new SolidColorBrush(Color.FromRgb(255, 180, 84));

        /// <summary>
        /// Shows the stored results of one item. Each row definition holds key, label, unit and
        /// decimal count. Empty values are skipped and values that do not parse are shown as
        /// stored. The checks list is split on " | " and coloured by Kontrola.
        /// </summary>
        private void ZgradiRezultate(PostavkaVodovoda p)
        {
            StackPanel rez = Kartica("Rezultati zadnjega izračuna");
            if (!p.ImaRezultat)
            {
                rez.Children.Add(Opomba("Za ta element ni veljavnega izračuna (nov je ali so se podatki spremenili). Klikni Izračunaj."));
                return;
            }
            Grid mreza = new();
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            string[][] polja = p.JeVozlisce
                ? [["KT_IZR", "Kota terena", "m", "2"], ["Z_IZR", "Kota osi cevi", "m", "2"], ["Q_IZR", "Odvzem Qh,max", "l/s", "3"],
                   ["H_IZR", "Piezometrična kota Qh,max", "m", "2"], ["P_IZR", "Tlak Qh,max", "bar", "2"], ["P_MIR_IZR", "Tlak pri mirovanju", "bar", "2"], ["P_POZAR_IZR", "Tlak pri požaru", "bar", "2"],
                   ["P_SES_IZR", "Tlak pred hidropostajo Qh,max", "bar", "2"], ["DVIG_IZR", "Dvig hidropostaje Qh,max", "m", "2"], ["Q_HP_IZR", "Pretok skozi hidropostajo", "l/s", "2"]]
                : [["L_IZR", "Dolžina", "m", "2"], ["DZ_IZR", "Zunanji premer", "mm", "1"], ["Q_IZR", "Pretok Qh,max", "l/s", "3"],
                   ["V_IZR", "Hitrost Qh,max", "m/s", "2"], ["HF_IZR", "Izguba", "m", "2"], ["I_IZR", "Hidravlični gradient", "m/km", "2"], ["Q_POZAR_IZR", "Pretok pri požaru", "l/s", "2"]];
            foreach (string[] f in polja)
            {
                string v = p.Vrednost(f[0]);
                if (v == "")
                    continue;
                double? stevilo = KanalJedro.Stevilo(v);
                // Row Q_IZR with decimals "3" is formatted by Lepo to 3 decimals followed by "
                // l/s".
                Vrstica(mreza, f[1], stevilo != null ? KanalJedro.Lepo(stevilo.Value, int.Parse(f[3], CultureInfo.InvariantCulture)) + " " + f[2] : v);
            }
            rez.Children.Add(mreza);
            string seznam = p.Vrednost("KONTROLE_IZR");
            if (seznam == "")
                return;
            string jakost = p.Kontrola;
            // The card title follows the item's overall Kontrola; any other value gives plain
            // notices.
            StackPanel obvestila = Kartica(jakost == "NAPAKA" ? "Napake" : jakost == "OPOZORILO" ? "Opozorila" : "Obvestila");
            foreach (string vrstica in seznam.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
            {
                TextBlock t = new() { Text = vrstica, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                if (jakost == "NAPAKA")
                    t.Foreground = Rdeca;
                else if (jakost == "OPOZORILO")
                    t.Foreground = Oranzna;
                else
                    t.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
                obvestila.Children.Add(t);
            }
        }

        /// <summary>
        /// Tag of the checked chip in a panel, or "" when the panel is null or no chip is checked.
        /// </summary>
        private static string Izbran(WrapPanel w) => w?.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";

        private string IzbranTip => Izbran(_panelTip);
        private string IzbranKaj => Izbran(_panelKaj);
        /// <summary>
        /// With no chip checked (mixed selection or no PE class panel), material and class fall
        /// back to their baselines for catalog lookups.
        /// </summary>
        private string IzbranMaterial => Izbran(_panelMaterial) != "" ? Izbran(_panelMaterial) : _zacMaterial;
        private string IzbranRazred => Izbran(_panelRazred) != "" ? Izbran(_panelRazred) : _zacRazred;

        /// <summary>
        /// Commits the current choice so the rebuilt form shows the cards of the chip just picked.
        /// </summary>
        private void PreklopiTip()
        {
            Prevzemi();
            Zgradi();
        }

        /// <summary>
        /// Only PE has SDR classes to pick; other materials get a note instead. The preselected
        /// chip is the class baseline.
        /// </summary>
        private void NapolniRazrede()
        {
            if (null == _panelRazred)
                return;
            _panelRazred.Children.Clear();
            if (IzbranMaterial != "PE")
            {
                _panelRazred.Children.Add(Opomba(IzbranMaterial == "NL" ? "NL po SIST EN 545 (DN = notranji premer)" : "DN = notranji premer"));
                return;
            }
            foreach (string raz in (string[])  ["SDR11", "SDR17"])
            {
                RadioButton c = Cip(raz, raz, "Razred", raz == _zacRazred);
                c.Checked += (_, _) => { if (!_polnimo) NapolniDn(); };
                _panelRazred.Children.Add(c);
            }
        }

        /// <summary>
        /// Swaps the catalog list for the current material and class, then restores the typed text
        /// so a catalog change does not replace the user's diameter.
        /// </summary>
        private void NapolniDn()
        {
            if (null == _izbiraDn)
                return;
            string prej = _izbiraDn.Text;
            this._izbiraDn.ItemsSource = VodovodJedro.Premeri(IzbranMaterial, IzbranRazred).Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
            this._izbiraDn.Text = prej;
        }

        /// <summary>
        /// Returns the value shared by all selected items, or "" when they differ or nothing is
        /// selected. DN "110" and "110" give "110", while "110" and "160" give "". An all-empty
        /// value also gives "", which is why Polje checks separately whether the values differ.
        /// </summary>
        private string Skupna(Func<PostavkaVodovoda, string> f)
        {
            List<string> vr = _izbrane.Select(f).Distinct().ToList();
            return vr.Count == 1 ? vr[0] : "";
        }

        /// <summary>
        /// Writes the form into every selected item. Fields whose text still equals Zacetna are
        /// skipped, so mixed values stay untouched unless typed over. Rejected fields are listed
        /// and skipped while the others are still written. Then the chip choices and diameter are
        /// applied, and the method returns false with a red message if anything was rejected.
        /// </summary>
        private bool Prevzemi()
        {
            if (_izbrane.Count == 0)
                return true;
            List<string> napake = [];
            foreach (PoljeObrazca p in _polja)
            {
                string vpisano = (p.Vnos.Text ?? "").Trim();
                // Numeric Zacetna holds the comma form shown in the field, so the comparison is
                // with displayed text.
                if (vpisano == p.Zacetna)
                    continue;
                // A field cleared to "" is written as "", which clears the value in every selected
                // item.
                string nova = vpisano;
                if (vpisano != "" && p.Stevilsko)
                {
                    double? v = KanalJedro.Stevilo(vpisano);
                    if (v == null)
                    {
                        napake.Add(p.Oznaka + " ni število");
                        continue;
                    }
                    // The number is normalised by Zapis before storing. A rejected field keeps its
                    // old Zacetna, so it is checked again on the next call.
                    nova = KanalJedro.Zapis(v.Value);
                }
                // Pipe group names are stored upper case.
                if (p.Kljuc == "VOD")
                    nova = nova.ToUpperInvariant();
                if (p.Kljuc == "IME")
                {
                    if (nova == "")
                        { napake.Add("ime vozlišča ne sme biti prazno"); continue; }
                    // Names must be unique among nodes outside the selection, ignoring case;
                    // selected nodes are left out because the name field appears only for one
                    // node.
                    if (_vse.Any(x => x.JeVozlisce && !_izbrane.Contains(x) && string.Equals(x.Vrednost("IME"), nova, StringComparison.OrdinalIgnoreCase)))
                        { napake.Add("vozlišče " + nova + " že obstaja"); continue; }
                    foreach (PostavkaVodovoda r in _izbrane)
                        r.Nastavi(p.Kljuc, nova);
                    // Moving the baseline keeps a second call from writing the same name again.
                    p.Zacetna = vpisano;
                    // Pipe titles show their end-node names, so a rename updates them at once.
                    OsveziImenaVodov();
                    continue;
                }
                foreach (PostavkaVodovoda r in _izbrane)
                    r.Nastavi(p.Kljuc, nova);
                p.Zacetna = vpisano;
            }
            string tipIzb = IzbranTip;
            // A type change also clears every node key the new type does not use, via Ustreza. A
            // new station gets TLAK mode so data and form agree.
            if (null != _panelTip && tipIzb != "" && tipIzb != _zacTip)
                {
                    foreach (PostavkaVodovoda p in _izbrane)
                    {
                        p.Nastavi("TIP", tipIzb);
                        foreach (string kljuc in new[] { "P_BAR", "P_BAR_MAX", "DN_OBST", "GLADINA_MIN", "GLADINA_MAX", "PE", "Q_DODATNI", "DN_JASKA", "KD_JASKA", "HP_NACIN", "HP_Q", "HP_H", "HP_P_IZH", "HP_KRIVULJA" })
                            if (!Ustreza(tipIzb, kljuc))
                                p.Nastavi(kljuc, "");
                        if (tipIzb == "HIDROPOSTAJA" && p.Vrednost("HP_NACIN") == "")
                            p.Nastavi("HP_NACIN", "TLAK");
                    }
                    _zacTip = tipIzb;
                }
            string nac = Izbran(_panelHp);
            // A station mode switch clears the fields of the other mode; for TLAK that means HP_Q
            // and HP_H.
            if (null != _panelHp && nac != "" && nac != _zacHp)
                {
                    foreach (PostavkaVodovoda p in _izbrane)
                    {
                        p.Nastavi("HP_NACIN", nac);
                        if (nac == "TLAK")
                            { p.Nastavi("HP_Q", ""); p.Nastavi("HP_H", ""); }
                        else
                            p.Nastavi("HP_P_IZH", "");
                    }
                    _zacHp = nac;
                }
            string kajIzb = IzbranKaj;
            // Switching to pipe clears the pump data; choosing pump writes nothing here, only the
            // fields typed in the pump card do.
            if (null != _panelKaj && kajIzb != "" && kajIzb != _zacKaj)
                {
                    if (kajIzb == "CEV")
                        foreach (PostavkaVodovoda p in _izbrane)
                        {
                            p.Nastavi("CRP_Q", "");
                            p.Nastavi("CRP_H", "");
                            p.Nastavi("CRP_KRIVULJA", "");
                        }
                    _zacKaj = kajIzb;
                }
            if (null != _panelMaterial)
            {
                string raz;
                string mat = Izbran(_panelMaterial);
                if (mat != "" && mat != _zacMaterial)
                {
                    foreach (PostavkaVodovoda p in _izbrane)
                    {
                        p.Nastavi("MATERIAL", mat);
                        // Only PE uses classes, so any other material clears RAZRED.
                        if (mat != "PE")
                            p.Nastavi("RAZRED", "");
                    }
                    _zacMaterial = mat;
                }
                raz = Izbran(_panelRazred);
                // The class is written only when the material is effectively PE, either chosen now
                // or left unchanged with a PE baseline.
                if ((mat == "PE" || (mat == "" && _zacMaterial == "PE")) && raz != "" && raz != _zacRazred)
                {
                    foreach (PostavkaVodovoda p in _izbrane)
                        p.Nastavi("RAZRED", raz);
                    _zacRazred = raz;
                }
                string dn = (_izbiraDn?.Text ?? "").Trim();
                // A parsed 110.4 is stored as 110; zero, negative or unparseable text is rejected
                // and _zacDn stays unchanged.
                if (dn != "" && dn != _zacDn)
                {
                    double? premer = KanalJedro.Stevilo(dn);
                    if (premer == null || premer.Value <= 0)
                        napake.Add("premer ni pozitivno število");
                    else
                    {
                        foreach (PostavkaVodovoda p in _izbrane)
                            p.Nastavi("DN", KanalJedro.Zapis(Math.Round(premer.Value)));
                        _zacDn = dn;
                    }
                }
            }
            // Only items marked as changed are refreshed before the summary is recounted.
            foreach (PostavkaVodovoda p in _izbrane.Where(x => x.Spremenjeno))
                p.Osvezi();
            OsveziPovzetek();
            if (napake.Count > 0)
            {
                Pokazi("Ni prevzeto: " + string.Join("; ", napake) + ".", true);
                return false;
            }
            // Success hides any earlier message.
            this.Sporocilo.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// Decides which type-specific node keys a type keeps. PRIKLJUCEK keeps the P_BAR keys and
        /// DN_OBST, VODOHRAN the GLADINA keys, and HIDROPOSTAJA the HP_ keys. Every other type
        /// keeps PE and Q_DODATNI, and VODOMER also keeps DN_JASKA and KD_JASKA. HIDRANT therefore
        /// loses P_BAR, GLADINA_MIN and all HP_ keys.
        /// </summary>
        private static bool Ustreza(string tip, string kljuc)
        {
            return tip switch
            {
                "PRIKLJUCEK" => kljuc.StartsWith("P_BAR", StringComparison.Ordinal) || kljuc == "DN_OBST",
                "VODOHRAN" => kljuc.StartsWith("GLADINA", StringComparison.Ordinal),
                "HIDROPOSTAJA" => kljuc.StartsWith("HP_", StringComparison.Ordinal),
                _ => kljuc.StartsWith("HP_", StringComparison.Ordinal) ? false :
                     (kljuc == "DN_JASKA" || kljuc == "KD_JASKA") ? tip == "VODOMER" : kljuc == "PE" || kljuc == "Q_DODATNI",
            };
        }

        /// <summary>
        /// Runs only for a single selected item. It copies that node's IME into the end names of
        /// pipe sections whose end handles equal its handle exactly, then rebuilds each pipe title.
        /// </summary>
        private void OsveziImenaVodov()
        {
            PostavkaVodovoda izb = _izbrane.Count == 1 ? _izbrane[0] : null;
            if (izb == null)
                return;
            foreach (PostavkaVodovoda o in _vse.Where(o => !o.JeVozlisce))
            {
                if (o.OdRocaj == izb.Rocaj)
                    o.OdIme = izb.Vrednost("IME");
                if (o.DoRocaj == izb.Rocaj)
                    o.DoIme = izb.Vrednost("IME");
                o.Naziv = VodovodJedro.Naziv(o);
            }
        }

        private int VozliscIzbranih => _izbrane.Count(p => p.JeVozlisce);

        /// <summary>
        /// Enables buttons by selection. Connect, move and remove need exactly one node, reverse
        /// needs a pipe selection, and profile needs one or two nodes in the selection.
        /// </summary>
        private void OsveziTipke()
        {
            bool vozl = _izbrane.Count == 1 && _izbrane[0].JeVozlisce;
            Omogoci(this.TipkaPokazi, _izbrane.Count > 0);
            Omogoci(this.TipkaPovezi, vozl);
            Omogoci(this.TipkaPremakni, vozl);
            Omogoci(this.TipkaOdstrani, vozl);
            Omogoci(this.TipkaObrni, _izbrane.Count > 0 && !_izbrane[0].JeVozlisce);
            Omogoci(this.TipkaProfil, VozliscIzbranih >= 1 && VozliscIzbranih <= 2);
        }

        /// <summary>
        /// Dims a disabled button to 0.4 opacity; a null button is ignored.
        /// </summary>
        private static void Omogoci(Button b, bool da)
        {
            if (b == null) return;
            b.IsEnabled = da;
            b.Opacity = da ? 1 : 0.4;
        }

        /// <summary>
        /// Every action except cancel first commits the edits and checks scale and font size; on
        /// failure the message is shown and the dialog stays open. Setting DialogResult closes the
        /// window, so _zapiram is set first to keep Okno_Closing quiet.
        /// </summary>
        private void Koncaj(DejanjeVodovoda dejanje)
        {
            if (dejanje != DejanjeVodovoda.Preklici && !Prevzemi())
                return;
            if (dejanje != DejanjeVodovoda.Preklici && (Merilo == null || Pisava == null))
            {
                Pokazi("Merilo situacije mora biti celo število, pisava med 0,5 in 20 mm.", true);
                return;
            }
            this.Dejanje = dejanje;
            IzbraniRocaji = _izbrane.Select(p => p.Rocaj).ToList();
            _zapiram = true;
            // Only Preklici returns false from ShowDialog.
            DialogResult = dejanje != DejanjeVodovoda.Preklici;
        }

        /// <summary>
        /// Opens the label dialog over this one; only an OK stores the chosen lists and ends with
        /// the Oznake action.
        /// </summary>
        private void Oznake_Click(object sender, RoutedEventArgs e)
        {
            OznakeOkno okno = new OznakeOkno("VODOVOD", _oznakeT, _oznakeC) { Owner = this };
            if (!(okno.ShowDialog() ?? false)) return;
            OznakeTocke = okno.Tocke;
            OznakeCevi = okno.Cevi;
            Koncaj(DejanjeVodovoda.Oznake);
        }

        private void Izberi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Izberi);
        private void Pokazi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Pokazi);
        private void Nov_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Nov);
        private void Povezi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Povezi);
        private void Loci_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Loci);
        private void Premakni_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Premakni);
        private void Odstrani_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Odstrani);
        private void Obrni_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Obrni);
        private void Racun_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Racun);
        private void Osvezi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Osvezi);
        private void Napisi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Napisi);
        private void IzvozGis_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.IzvozGis);
        private void Profil_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Profil);
        private void Sheme_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Sheme);
        private void Profili_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Profili);

        /// <summary>
        /// Zapri is not a cancel, so it commits edits and returns true.
        /// </summary>
        private void Zapri_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Zapri);
        private void Preklici_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeVodovoda.Preklici);

        /// <summary>
        /// Handles closes that bypass Koncaj, such as the window's close button. It asks only when
        /// some item is changed or a field differs from its initial text. Cancel keeps the window
        /// open. Yes commits, stays open on rejected input, and otherwise reports Zapri. No closes
        /// without committing.
        /// </summary>
        private void Okno_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_zapiram)
                return;
            bool spremembe = _vse.Any(p => p.Spremenjeno) || _polja.Any(p => (p.Vnos.Text ?? "").Trim() != p.Zacetna);
            if (!spremembe)
                return;
            MessageBoxResult odg = MessageBox.Show(this, "Shranim spremembe podatkov vodovoda v risbo?", "GALTALIO", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (odg == MessageBoxResult.Cancel)
                e.Cancel = true;
            else if (odg == MessageBoxResult.Yes)
            {
                if (!Prevzemi())
                    e.Cancel = true;
                else
                {
                    // DialogResult is not set on this path, so ShowDialog returns false and the
                    // caller must read Dejanje.
                    this.Dejanje = DejanjeVodovoda.Zapri;
                    IzbraniRocaji = _izbrane.Select(p => p.Rocaj).ToList();
                }
            }
        }

        /// <summary>
        /// Appends a titled card to the form and returns its inner panel, so cards appear in the
        /// order the builders call this.
        /// </summary>
        private StackPanel Kartica(string naslov)
        {
            StackPanel v = new();
            TextBlock naslovek = new() { Text = naslov };
            naslovek.SetResourceReference(StyleProperty, "NaslovRazdelka");
            v.Children.Add(naslovek);
            Border skatla = new() { Child = v, Margin = new Thickness(0, 0, 0, 10) };
            skatla.SetResourceReference(Border.StyleProperty, "Kartica");
            this.Obrazec.Children.Add(skatla);
            return v;
        }

        private static TextBlock Naslovek(string besedilo)
        {
            TextBlock t = new() { Text = besedilo };
            t.SetResourceReference(StyleProperty, "Naslovek");
            return t;
        }

        private static TextBlock Opomba(string besedilo)
        {
            TextBlock t = new() { Text = besedilo, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            return t;
        }

        /// <summary>
        /// Chips with the same GroupName are mutually exclusive; Tag carries the value that Izbran
        /// reads.
        /// </summary>
        private RadioButton Cip(string besedilo, string vrednost, string skupina, bool izbran)
        {
            RadioButton b = new() { Content = besedilo, Tag = vrednost, GroupName = skupina, IsChecked = izbran };
            b.SetResourceReference(StyleProperty, "Izbirnik");
            return b;
        }

        /// <summary>
        /// Builds a labelled text field prefilled with the common value, with dots replaced by
        /// commas for numbers. The hint reads "različno" when selected items differ, otherwise
        /// namigPrazno appears while the field is empty. Nodes with PE "12" and "" give an empty
        /// field marked "različno", and leaving it empty keeps both values. The shown text is
        /// recorded as Zacetna for Prevzemi.
        /// </summary>
        private FrameworkElement Polje(string kljuc, string oznaka, bool stevilsko, double sirina, string namigPrazno, string pomoc = null)
        {
            string v = Skupna(p => p.Vrednost(kljuc));
            bool raznolika = _izbrane.Select(p => p.Vrednost(kljuc)).Distinct().Count() > 1;
            string prikaz = stevilsko ? v.Replace('.', ',') : v;
            StackPanel s = new() { Margin = new Thickness(0, 0, 14, 4) };
            s.Children.Add(Naslovek(oznaka));
            Grid mreza = new() { Width = sirina, HorizontalAlignment = HorizontalAlignment.Left };
            TextBox vnos = new() { Text = prikaz, ToolTip = pomoc };
            vnos.SetResourceReference(StyleProperty, "Polje");
            if (stevilsko)
                vnos.TextAlignment = TextAlignment.Right;
            TextBlock namig = new() { Text = raznolika ? "različno" : namigPrazno, IsHitTestVisible = false, Opacity = 0.45, FontStyle = FontStyles.Italic,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 9, 0), HorizontalAlignment = stevilsko ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Visibility = prikaz == "" ? Visibility.Visible : Visibility.Collapsed };
            namig.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            vnos.TextChanged += (_, _) => namig.Visibility = string.IsNullOrEmpty(vnos.Text) ? Visibility.Visible : Visibility.Collapsed;
            mreza.Children.Add(vnos);
            mreza.Children.Add(namig);
            s.Children.Add(mreza);
            _polja.Add(new PoljeObrazca { Kljuc = kljuc, Oznaka = oznaka, Stevilsko = stevilsko, Vnos = vnos, Zacetna = prikaz });
            return s;
        }

        /// <summary>
        /// Links a form field to its item key; Zacetna is the text Prevzemi compares against and
        /// moves after a successful write.
        /// </summary>
        private sealed class PoljeObrazca
        {
            public string Kljuc;
            public string Oznaka;
            public bool Stevilsko;
            public TextBox Vnos;
            public string Zacetna = "";
        }

        /// <summary>
        /// Appends a row with the label in column 0 and the value in column 2; column 1 is a fixed
        /// 16-unit gap.
        /// </summary>
        private static void Vrstica(Grid mreza, string oznaka, string vrednost)
        {
            int vrstica = mreza.RowDefinitions.Count;
            mreza.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock zg = new() { Text = oznaka, Margin = new Thickness(0, 2, 0, 2), Opacity = 0.7 };
            zg.SetResourceReference(TextBlock.ForegroundProperty, "BesediloTiho");
            TextBlock vr = new() { Text = vrednost, Margin = new Thickness(0, 2, 0, 2), FontWeight = FontWeights.SemiBold };
            vr.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            Grid.SetRow(zg, vrstica);
            Grid.SetRow(vr, vrstica);
            Grid.SetColumn(vr, 2);
            mreza.Children.Add(zg);
            mreza.Children.Add(vr);
        }

        /// <summary>
        /// Errors are shown red, other messages in the theme's text colour.
        /// </summary>
        private void Pokazi(string besedilo, bool napaka)
        {
            this.Sporocilo.Text = besedilo;
            if (napaka)
                this.Sporocilo.Foreground = Rdeca;
            else
                this.Sporocilo.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            this.Sporocilo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shown under the station's pump-curve fields.
        /// </summary>
        private const string OpisKrivulje = "Krivulja kot v EPANET (in Sewer+): dve ali več kot tri točke odsekoma linearno, tri točke z Q = 0 potenčno, samo delovna točka parabola H = 4/3 Hn − B·Q². Povratni ventil zapre povratni tok.";
    }
}
