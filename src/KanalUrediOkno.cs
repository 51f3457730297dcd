/*
 * WPF dialog that lists the drawing's manhole and section items (PostavkaKanala) on two tabs,
 * grouped by channel. On the right it builds an editing form for whatever is selected: one manhole
 * with plan and cross-section sketches, one or many sections, or a whole channel. Form widgets are
 * recorded in _polja, _kljukice and the pipe and area panels together with their starting values.
 * Prevzemi compares each widget with its starting value and writes only what changed onto the
 * items, so selection changes, tab changes, search and closing buttons call it before Zgradi
 * rebuilds the form. Buttons end the dialog through Koncaj, which leaves the chosen DejanjeKanala,
 * the selected handles and related results in public properties for the caller. The _polnimo flag
 * must be set around any programmatic change of the list, tabs or search, so their handlers do not
 * rebuild the form midway.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galtalio;

/// <summary>Okno za odsek: pregled podatkov, izračunanih polj in napak, urejanje vhodnih polj in odločitev.</summary>
public partial class KanalUrediOkno : Window
{
    /// <summary>
    /// Set only by Koncaj and by the Yes branch of Okno_Closing; the caller reads it after the
    /// dialog closes to learn which action was chosen.
    /// </summary>
    public DejanjeKanala Dejanje { get; private set; }
    /// <summary>"JASKI" ali "ODSEKI" - pri vrnitvi zapomni, kje je uporabnik ostal.</summary>
    public string Zavihek => ZavihekOdseki.IsChecked == true ? "ODSEKI" : "JASKI";
    /// <summary>
    /// Trimmed search text; null text counts as empty, and Filtriraj treats "" as no filter.
    /// </summary>
    public string Iskanje => (PoljeIskanje.Text ?? "").Trim();
    public bool DebelinaCevi => KljukicaDebelina.IsChecked == true;
    /// <summary>
    /// Filled only by Oznake_Click from the labels dialog's result; it stays null otherwise.
    /// </summary>
    public string[] OznakeTocke { get; private set; }
    public string[] OznakeCevi { get; private set; }
    /// <summary>
    /// Stores the label arrays that are passed into OznakeOkno when it opens; the dialog's results
    /// land in OznakeTocke and OznakeCevi instead.
    /// </summary>
    public void NastaviOznake(string[] tocke, string[] cevi) { _oznakeT = tocke; _oznakeC = cevi; }
    /// <summary>
    /// Holds the raw Kanal value of the group's first item, not the displayed group name
    /// (KanalPrikaz), since IzbrisiKanal_Click takes it from odseki[0].Kanal.
    /// </summary>
    public string KanalZaBrisanje { get; private set; }
    /// <summary>
    /// True only when the user answered Yes in the delete prompt.
    /// </summary>
    public bool BrisiProfile { get; private set; }
    public string KanalZaDejanje { get; private set; }
    /// <summary>
    /// Handles of _izbrane captured at close; empty after a channel delete because the selection is
    /// cleared first.
    /// </summary>
    public List<string> IzbraniRocaji { get; private set; } = new List<string>();
    /// <summary>
    /// Label font size parsed from PoljePisava; text that does not parse, or a value outside 0.5 to
    /// 20, yields null.
    /// </summary>
    public double? PisavaOznak
    {
        get
        {
            // E.g. "2,5" parses into the range and is returned, while "25" falls outside it and
            // gives null.
            var t = KanalJedro.Stevilo((PoljePisava.Text ?? "").Trim());
            return t is >= 0.5 and <= 20 ? t : null;
        }
    }

    /// <summary>
    /// Every item, sorted once by KanalJedro.Razvrsti in the constructor; filtering keeps this
    /// order in the list.
    /// </summary>
    private readonly List<PostavkaKanala> _vse;
    private readonly KatalogCevi _katalog;
    private readonly PrivzetoDotoka _privzeto;
    /// <summary>
    /// Text fields of the current form; each Zgradi clears and refills it, so Prevzemi sees only
    /// fields that are on screen.
    /// </summary>
    private readonly List<PoljeObrazca> _polja = new();
    /// <summary>
    /// Current selection the form edits; normally read back from Seznam.SelectedItems, except in
    /// OdpriKanal, which sets it first and lets Filtriraj push it into the list.
    /// </summary>
    private List<PostavkaKanala> _izbrane = new();
    private readonly List<KljukicaObrazca> _kljukice = new();
    /// <summary>
    /// While true, Seznam_Changed, Zavihek_Checked, Iskanje_Changed, Material_Checked and
    /// Razred_Checked return at once, so programmatic changes neither apply the form nor rebuild
    /// it.
    /// </summary>
    private bool _polnimo;
    /// <summary>
    /// Set by Koncaj just before DialogResult closes the window, so Okno_Closing skips the
    /// unsaved-changes prompt.
    /// </summary>
    private bool _zapiram;
    private CheckBox _kljukicaFiksna;
    /// <summary>
    /// Channel opened as a whole through OdpriKanal; any user change of selection, tab or search
    /// resets it to null, which brings back the ordinary section form.
    /// </summary>
    private string _kanalPregled;
    private CheckBox _kljukicaLom;
    private WrapPanel _panelMaterial;
    /// <summary>
    /// The _zac* fields hold the material, class, DN and area text shown when the pipe or area card
    /// was built; Prevzemi writes only when the current choice differs, then takes the new value as
    /// the starting one.
    /// </summary>
    private string _zacMaterial = "";
    private WrapPanel _panelRazred;
    private string _zacRazred = "";
    private ComboBox _izbiraDn;
    private string _zacDn = "";
    private TextBlock _opisMateriala;
    private StackPanel _panelPloskev;
    private TextBlock _vsotaPloskev;
    private string[] _oznakeT, _oznakeC;
    /// <summary>
    /// Rows of the area editor; both Zgradi and ZgradiPloskve replace it with a new list.
    /// </summary>
    private List<VrsticaPloskve> _vrsticePloskev = new();
    private string _zacPloskve = "";

    /// <summary>
    /// One editable text field: item key, label used in error text, whether the text must parse as
    /// a number, and its targets. A null Cilj means the current _izbrane; a list limits the write
    /// to those items, such as one inflow section.
    /// </summary>
    private sealed class PoljeObrazca
    {
        public string Kljuc;
        public string Oznaka;
        public bool Stevilsko;
        public TextBox Vnos;
        public List<PostavkaKanala> Cilj;
        /// <summary>
        /// Text shown when the field was built (numbers with a comma); Prevzemi skips the field
        /// while its trimmed text equals this, and updates it after a successful write.
        /// </summary>
        public string Zacetna = "";
    }

    /// <summary>
    /// A checkbox standing for Kljuc == Vrednost on its targets: checked writes Vrednost, unchecked
    /// writes "". A null Cilj again means the current selection.
    /// </summary>
    private sealed class KljukicaObrazca
    {
        public CheckBox Polje;
        public string Kljuc;
        public string Vrednost;
        public List<PostavkaKanala> Cilj;
    }

    // A decided checkbox differs when at least one target does not match it, so turning an
    // undecided box either way writes to all targets.
    private static bool Drugacna(CheckBox polje, IEnumerable<PostavkaKanala> cilji, string kljuc, string vrednost) =>
        polje != null && polje.IsChecked != null && cilji.Any(p => (p.Vrednost(kljuc) == vrednost) != (polje.IsChecked == true));

    /// <summary>Vnosna polja ploskev: vrsta, površina in ψ. ψ naj bo prazen, kadar velja privzetek za vrsto,
    /// da se sprememba privzetka v nastavitvah vidi povsod (vpisana vrednost bi vedno zmagala).</summary>
    private sealed class VrsticaPloskve
    {
        public ComboBox Vrsta;
        public TextBox M2, Psi;
        public FrameworkElement Vrstica;
    }

    private static readonly Brush Rdeca = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x5A));
    private static readonly Brush Oranzna = new SolidColorBrush(Color.FromRgb(0xFF, 0xB4, 0x54));

    /// <summary>
    /// Pairs of area-type code and displayed label; the ComboBox shows the labels, its index maps
    /// back to the code, and the last pair serves as fallback for unknown codes.
    /// </summary>
    private static readonly string[][] ImenaVrst =
    {
        new[] { "STREHA", "Streha" },
        new[] { "ASFALT", "Asfalt, beton" },
        new[] { "TLAKOVCI", "Tlakovci" },
        new[] { "MAKADAM", "Makadam, gramoz" },
        new[] { "ZELENICA", "Zelenica, trava" },
        new[] { "DRUGO", "Drugo" },
    };

    /// <summary>Dolžina odseka iz izračuna, sicer geometrijska.</summary>
    internal static double DolzinaOdseka(PostavkaKanala o) => KanalJedro.Stevilo(o.Vrednost("L_IZR")) ?? o.Dolzina;

    /// <summary>
    /// Null items, catalog or defaults are replaced by empty ones; izbrani holds handles to
    /// preselect, matched ignoring case.
    /// </summary>
    public KanalUrediOkno(IList<PostavkaKanala> vse, KatalogCevi katalog,
        PrivzetoDotoka privzeto, ICollection<string> izbrani, string zavihek, string iskanje,
        string sporocilo, bool debelinaCevi = false, double pisavaOznak = 0)
    {
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();
        Icon = Znak.Slika(32, Znak.Modra);
        Closing += Okno_Closing;
        _vse = KanalJedro.Razvrsti(vse ?? new List<PostavkaKanala>());
        _katalog = katalog ?? new KatalogCevi();
        _privzeto = privzeto ?? new PrivzetoDotoka();
        var izb = new HashSet<string>(izbrani ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var najdene = _vse.Where(p => izb.Contains(p.Rocaj)).ToList();
        if (najdene.Count > 0) zavihek = najdene.Any(p => p.JeJasek) ? "JASKI" : "ODSEKI";

        // Tab, search and options are set under _polnimo so their change handlers neither filter
        // nor rebuild before _izbrane is ready.
        _polnimo = true;
        (zavihek == "ODSEKI" ? ZavihekOdseki : ZavihekJaski).IsChecked = true;
        PoljeIskanje.Text = iskanje ?? "";
        KljukicaDebelina.IsChecked = debelinaCevi;
        // A size of 0 or less leaves the field empty, which makes PisavaOznak null.
        PoljePisava.Text = pisavaOznak > 0 ? KanalJedro.Lepo(pisavaOznak, 1) : "";
        NamigIskanja.Visibility = string.IsNullOrEmpty(iskanje) ? Visibility.Visible : Visibility.Collapsed;
        _polnimo = false;

        _izbrane = najdene.Where(p => p.JeJasek == (Zavihek == "JASKI")).ToList();
        // Filtriraj builds the list and the form, OsveziPovzetek fills the summary line, and a
        // message passed in is shown last as a plain note.
        Filtriraj();
        OsveziPovzetek();
        if (!string.IsNullOrEmpty(sporocilo)) Pokazi(sporocilo, false);
    }

    /// <summary>
    /// Keeps only items of the current tab whose Naziv or DolgoIme contains the search text,
    /// ignoring case, groups them by KanalPrikaz, restores the selection and rebuilds the form.
    /// </summary>
    private void Filtriraj()
    {
        bool jaski = Zavihek == "JASKI";
        string iskanje = Iskanje;
        var prikazano = _vse.Where(p => p.JeJasek == jaski
            && (iskanje == "" || p.Naziv.IndexOf(iskanje, StringComparison.OrdinalIgnoreCase) >= 0
                || p.DolgoIme.IndexOf(iskanje, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

        // Replacing ItemsSource and adding selections raise SelectionChanged; _polnimo stops
        // Seznam_Changed from taking over a half-built selection.
        _polnimo = true;
        Seznam.ItemsSource = prikazano;
        var pogled = CollectionViewSource.GetDefaultView(prikazano);
        pogled.GroupDescriptions.Clear();
        pogled.GroupDescriptions.Add(new PropertyGroupDescription("KanalPrikaz"));
        // Only selected items that are still visible can be reselected.
        foreach (var p in _izbrane.Where(prikazano.Contains)) Seznam.SelectedItems.Add(p);
        _polnimo = false;
        // Reading back from the list drops selected items the filter hid. E.g. three sections
        // selected and a search that hides one leave _izbrane with two, and the form then edits
        // only those.
        _izbrane = Seznam.SelectedItems.Cast<PostavkaKanala>().ToList();
        if (_izbrane.Count > 0) Seznam.ScrollIntoView(_izbrane[0]);
        // Tab captions count all items, not only the filtered ones.
        ZavihekJaski.Content = "Jaški (" + _vse.Count(p => p.JeJasek) + ")";
        ZavihekOdseki.Content = "Odseki (" + _vse.Count(p => !p.JeJasek) + ")";
        Zgradi();
    }

    /// <summary>
    /// Applies the form to the old selection before taking the new one; the result of Prevzemi is
    /// not used here, so any error message stays visible while the form moves on.
    /// </summary>
    private void Seznam_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_polnimo) return;
        Prevzemi();
        _kanalPregled = null;
        _izbrane = Seznam.SelectedItems.Cast<PostavkaKanala>().ToList();
        Zgradi();
    }

    /// <summary>
    /// The null check covers a Checked event that arrives before the list control exists. Switching
    /// tabs clears the selection, since manholes and sections never share one form.
    /// </summary>
    private void Zavihek_Checked(object sender, RoutedEventArgs e)
    {
        if (_polnimo || Seznam == null) return;
        Prevzemi();
        _kanalPregled = null;
        _izbrane.Clear();
        Filtriraj();
    }

    /// <summary>
    /// The search hint follows the text even during programmatic changes; filtering waits until
    /// _polnimo is off.
    /// </summary>
    private void Iskanje_Changed(object sender, TextChangedEventArgs e)
    {
        if (NamigIskanja != null) NamigIskanja.Visibility = string.IsNullOrEmpty(PoljeIskanje.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (_polnimo || Seznam == null) return;
        Prevzemi();
        _kanalPregled = null;
        Filtriraj();
    }

    /// <summary>
    /// Delete button in a group header; the header's DataContext is a CollectionViewGroup whose
    /// Name is the KanalPrikaz value. Marking the event handled stops it routing further.
    /// </summary>
    private void IzbrisiKanal_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        string ime = ((sender as FrameworkElement)?.DataContext as CollectionViewGroup)?.Name as string;
        var odseki = _vse.Where(p => p.KanalPrikaz == ime).ToList();
        if (ime == null || odseki.Count == 0) return;
        // Counts manholes and sections of the channel for the prompt text.
        int jaskov = odseki.Count(p => p.JeJasek), cevi = odseki.Count - jaskov;
        var odgovor = MessageBox.Show(this,
            "Izbrišem " + ime + " (" + jaskov + " jaškov, " + cevi + " odsekov) skupaj z oznakami in robovi cevi?\n\n"
            + "Da - kanal in tudi njegove vzdolžne profile\n"
            + "Ne - samo kanal, profili ostanejo\n\n"
            + "Razveljaviš z UNDO v risbi.", "GALTALIO - izbriši kanal",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        // Yes deletes the channel with its profiles, No deletes only the channel, and Cancel
        // leaves everything as it is.
        if (odgovor == MessageBoxResult.Cancel) return;
        KanalZaBrisanje = odseki[0].Kanal;
        BrisiProfile = odgovor == MessageBoxResult.Yes;
        // With selection and fields cleared, the Prevzemi inside Koncaj returns true without
        // writing into items that are about to be deleted.
        _izbrane.Clear();
        _polja.Clear();
        Koncaj(DejanjeKanala.IzbrisiKanal);
    }
    private void PrikljuciKanal_Click(object sender, RoutedEventArgs e) { if (KanalIzGlave(sender, e)) Koncaj(DejanjeKanala.Prikljuci); }
    private void ObrniOs_Click(object sender, RoutedEventArgs e) { if (KanalIzGlave(sender, e)) Koncaj(DejanjeKanala.ObrniOs); }
    private void OdklopiKanal_Click(object sender, RoutedEventArgs e) { if (KanalIzGlave(sender, e)) Koncaj(DejanjeKanala.Odklopi); }

    /// <summary>
    /// Shared by the attach, reverse-axis and detach header buttons. It resolves the group name to
    /// the raw Kanal value in KanalZaDejanje and returns false when the header is not a known
    /// group.
    /// </summary>
    private bool KanalIzGlave(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        string ime = ((sender as FrameworkElement)?.DataContext as CollectionViewGroup)?.Name as string;
        var odseki = _vse.Where(p => p.KanalPrikaz == ime).ToList();
        if (ime == null || odseki.Count == 0) return false;
        KanalZaDejanje = odseki[0].Kanal;
        return true;
    }

    /// <summary>
    /// A click and a mouse-down on a group header both open that channel as a whole.
    /// </summary>
    private void Kanal_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OdpriKanal((sender as FrameworkElement)?.DataContext as CollectionViewGroup is { Name: string ime } ? ime : null);
    }

    private void Kanal_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OdpriKanal((sender as FrameworkElement)?.DataContext as CollectionViewGroup is { Name: string ime } ? ime : null);
    }

    /// <summary>
    /// Needs a successful Prevzemi first; on error the current form stays. All the channel's
    /// sections become the selection, and the tab switches to sections with the search cleared,
    /// under _polnimo so those handlers leave _kanalPregled alone. Filtriraj then rebuilds, and
    /// Zgradi finds the whole channel selected.
    /// </summary>
    private void OdpriKanal(string ime)
    {
        if (ime == null || !Prevzemi()) return;
        _kanalPregled = ime;
        _izbrane = _vse.Where(p => !p.JeJasek && p.KanalPrikaz == ime).ToList();
        _polnimo = true;
        ZavihekOdseki.IsChecked = true;
        PoljeIskanje.Text = "";
        _polnimo = false;
        Filtriraj();
    }

    /// <summary>
    /// One-line summary under the list, computed from all items, not from the filter or the
    /// selection.
    /// </summary>
    private void OsveziPovzetek()
    {
        int jaskov = _vse.Count(p => p.JeJasek);
        var odseki = _vse.Where(p => !p.JeJasek).ToList();
        int kanalov = _vse.Select(p => p.Kanal).Distinct().Count();
        // Singular forms only for exactly one channel or manhole. The total length sums geometric
        // Dolzina, not L_IZR.
        var vrste = new List<string> { kanalov + (kanalov == 1 ? " kanal" : " kanalov"), jaskov + (jaskov == 1 ? " jašek" : " jaškov"), odseki.Count + " odsekov, skupaj " + KanalJedro.Lepo(odseki.Sum(o => o.Dolzina), 1) + " m" };
        // Length per system F and M; the split is shown only when both are present.
        double sus = odseki.Where(o => o.Sistem == "F").Sum(o => o.Dolzina), pad = odseki.Where(o => o.Sistem == "M").Sum(o => o.Dolzina);
        if (sus > 0 && pad > 0) vrste.Add("komunalna " + KanalJedro.Lepo(sus, 0) + " m, padavinska " + KanalJedro.Lepo(pad, 0) + " m");
        int brez = _vse.Count(p => !p.ImaRezultat);
        // E.g. 12 items with none lacking a result count as up to date; all 12 lacking show that
        // nothing is calculated yet; 3 lacking show that count.
        vrste.Add(brez == 0 ? "izračun je ažuren" : brez == _vse.Count ? "še ni izračuna" : brez + " brez veljavnega izračuna");
        int napak = _vse.Count(p => p.Kontrola == "NAPAKA" || p.Kontrola == "OPOZORILO");
        if (napak > 0) vrste.Add(napak + " z opozorili");
        int spremenjeni = _vse.Count(p => p.Spremenjeno);
        if (spremenjeni > 0) vrste.Add(spremenjeni + " neshranjenih sprememb");
        Povzetek.Text = string.Join(" · ", vrste);
    }

    // --- Vsebina ---

    private void Zgradi()
    {
        // Tears down the whole right-hand form and forgets every widget reference, so Prevzemi and
        // Okno_Closing never read controls of an earlier selection. The builders below add their
        // cards to Obrazec in call order.
        Obrazec.Children.Clear();
        _polja.Clear();
        _panelMaterial = _panelRazred = null;
        _izbiraDn = null;
        _opisMateriala = null;
        _vrsticePloskev = new List<VrsticaPloskve>();
        _panelPloskev = null;
        _vsotaPloskev = null;
        _kljukicaFiksna = null;
        _kljukicaLom = null;
        _kljukice.Clear();
        // Button availability follows the new selection before any early return.
        OsveziTipke();
        // With nothing selected the form lists one button per channel name, each opening that
        // channel through OdpriKanal.
        if (_izbrane.Count == 0)
        {
            NaslovIzbire.Text = "Nič ni izbrano";
            OpisIzbire.Text = "Izberi jašek ali odsek na levi ali v risbi, ali odpri podatke kanala.";
            var kar = Kartica("Kanali v risbi");
            foreach (var ime in _vse.Select(p => p.KanalPrikaz).Distinct().OrderBy(x => x))
            {
                var b = new Button { Content = ime + " – podatki kanala", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2), Tag = ime };
                b.SetResourceReference(StyleProperty, "Tipka");
                b.Click += (o, ev) => OdpriKanal((string)((Button)o).Tag);
                kar.Children.Add(b);
            }
            return;
        }
        // The first selected item decides manhole or section; tab filtering and OdpriKanal keep a
        // selection to one kind.
        bool jasek = _izbrane[0].JeJasek;
        NaslovIzbire.Text = _izbrane.Count == 1 ? (jasek ? "Jašek " : "Odsek ") + _izbrane[0].Naziv
            : _izbrane.Count + (jasek ? " izbranih jaškov" : " izbranih odsekov");
        OpisIzbire.Text = _izbrane.Count == 1
            ? Sistemi()
            : Sistemi() + ". Vpisana vrednost velja za vse izbrane; polje z napisom različno ostane, kakor je.";
        // The whole-channel view holds only while the selection is exactly all sections of
        // _kanalPregled. E.g. a channel with 5 sections and one deselected gives 4 ≠ 5, so the
        // ordinary section form is built instead.
        if (_kanalPregled != null && !jasek
            && _izbrane.All(p => p.KanalPrikaz == _kanalPregled)
            && _izbrane.Count == _vse.Count(p => !p.JeJasek && p.KanalPrikaz == _kanalPregled))
        {
            NaslovIzbire.Text = _kanalPregled;
            OpisIzbire.Text = Sistemi() + ". Sprememba cevi velja za vse odseke kanala.";
            ZgradiKanal();
            return;
        }
        if (jasek) ZgradiJasek(); else ZgradiOdsek();
        // Calculation results and remarks are listed only for a single item.
        if (_izbrane.Count == 1) ZgradiRezultate(_izbrane[0]);
    }

    /// <summary>
    /// Text for the selection's systems: F and M together, M only, otherwise the F text, also when
    /// neither code appears.
    /// </summary>
    private string Sistemi()
    {
        bool komunalna = _izbrane.Any(p => p.Sistem == "F"), padavinska = _izbrane.Any(p => p.Sistem == "M");
        return komunalna && padavinska ? "Komunalna in padavinska kanalizacija" : padavinska ? "Padavinska kanalizacija" : "Komunalna kanalizacija";
    }

    /// <summary>
    /// A single manhole gets the full form with sketches; several get a short form whose entries
    /// apply to all of them.
    /// </summary>
    private void ZgradiJasek()
    {
        if (_izbrane.Count == 1) { ZgradiJasekEn(_izbrane[0]); return; }
        var box = Kartica("Jašek");
        var glave = new WrapPanel();
        if (_izbrane.Count == 1)
            glave.Children.Add(Polje("IME", "IME", false, 100, "", "Ime v kanalu; dolga oznaka je kanal + ime (K2MJ1)"));
        glave.Children.Add(Polje("KANAL", "KANAL", false, 80, "brez", "Oznaka kanala (K1, K2 ...). Imena jaškov morajo biti enolična v kanalu."));
        glave.Children.Add(Polje("DN_JASKA", "DN JAŠKA (mm)", true, 100, "", "Najmanj 1000 mm (22. člen)"));
        box.Children.Add(glave);
        box.Children.Add(KljukicaLom());
        if (_izbrane.Count > 1)
        {
            var izr = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Elevation fields for several manholes; a value shows only when all agree, otherwise
            // the box is empty with its hint.
            izr.Children.Add(Polje("KT", "KOTA TERENA (m)", true, 130, "iz CLSS", "Prazno: teren iz lidarja (CLSS DMR)."));
            izr.Children.Add(Polje("KP", "KOTA POKROVA (m)", true, 130, "= teren", "Prazno: pokrov na terenu."));
            izr.Children.Add(Polje("KD", "KOTA DNA / IZTOKA (m)", true, 140, "predlog", "Vpisana kota je fiksna; prazno: predlog nivelete."));
            box.Children.Add(izr);
        }
    }

    /// <summary>
    /// A selection made only of pressure sections (JeTlacni) skips dry and rain inflow and the
    /// slope field; otherwise any system F section brings the inflow card and any system M section
    /// the area card.
    /// </summary>
    private void ZgradiOdsek()
    {
        bool tlacni = _izbrane.Count > 0 && _izbrane.All(JeTlacni);
        bool komunalna = !tlacni && _izbrane.Any(p => p.Sistem == "F");
        bool padavinska = !tlacni && _izbrane.Any(p => p.Sistem == "M");
        if (komunalna)
        {
            var dotok = Kartica("Sušni dotok na tem odseku");
            var vrsta = new WrapPanel();
            vrsta.Children.Add(Polje("PE", "PE (populacijski ekvivalent)", true, 150, "0", "Populacijski ekvivalent, ki priteče na ta odsek. 150 l/PE/dan (17. člen)"));
            vrsta.Children.Add(Polje("ZAPOSLENI", "ZAPOSLENI", true, 100, "0", "60 l/os/dan (17. člen)"));
            vrsta.Children.Add(Polje("Q_DODATNI", "DODATNI Q (l/s)", true, 100, "0", "Npr. industrija ali priključen kanal izven risbe"));
            dotok.Children.Add(vrsta);
            dotok.Children.Add(Opomba("Vpiši samo dotok, ki priteče na ta odsek; navzdol se sešteva. Tuja voda 100 %, urni maksimum Qd/x z x = 10."));
        }
        if (padavinska) ZgradiPloskve();
        var box = Kartica("Odsek");
        var vrstica1 = new WrapPanel();
        vrstica1.Children.Add(Polje("KANAL", "KANAL", false, 80, "brez", "Oznaka kanala (K1, K2 ...)"));
        // The computed slope becomes the slope hint only for a single section, formatted by
        // KanalJedro.Lepo with two decimals; with several sections the hint is plain.
        var p0 = _izbrane.Count == 1 ? KanalJedro.Stevilo(_izbrane[0].Vrednost("PADEC_IZR")) : null;
        string namig = p0 is double padec ? KanalJedro.Lepo(padec, 2) + " (predlog)" : "predlog";
        if (!tlacni) vrstica1.Children.Add(Polje("NAKLON", "NAKLON (‰)", true, 120, namig,
            "Ročni padec cevi v promilih, npr. 5,00. Kota dna naslednjega jaška se prilagodi, dolvodne cevi obdržijo svoje naklone. Prazno: predlog nivelete."));
        box.Children.Add(vrstica1);
        if (tlacni)
        {
            box.Children.Add(Opomba("Tlačni vod iz črpališča: leži na pokritju 0,80 m (36. člen), pretok je kapaciteta črpalke. Pri PE je DN zunanji premer d (d90 = DN 80)."));
            box.Children.Add(Kljukica("ZAHTEVNI", "1", "Dolg vod, sifon ali pesek",
                "32. člen: najmanjša hitrost 0,8 m/s in najmanj DN 100 (sicer 0,7 m/s in DN 80)."));
            // For one pressure section the computed pump flow and speed are listed when they
            // parse.
            if (_izbrane.Count == 1)
            {
                var v = _izbrane[0];
                var mreza = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (KanalJedro.Stevilo(v.Vrednost("QMAX_IZR")) is double qc) Vrstica(mreza, "Pretok črpalke", KanalJedro.Lepo(qc, 2) + " l/s");
                if (KanalJedro.Stevilo(v.Vrednost("V_IZR")) is double vh) Vrstica(mreza, "Hitrost", KanalJedro.Lepo(vh, 2) + " m/s");
                if (mreza.Children.Count > 0) box.Children.Add(mreza);
            }
        }
        // The note appears when any selected section has NIVELETA "MIN".
        if (_izbrane.Any(x => x.Vrednost("NIVELETA") == "MIN"))
            box.Children.Add(Opomba("Niveleta: minimalni padci in pokritje 0,80 m (gumb Minimalni nakloni)."));
        ZgradiCev("Cev");
    }

    /// <summary>
    /// Summary of the channel opened with OdpriKanal: _izbrane holds all its sections, and its
    /// manholes come from _vse by KanalPrikaz.
    /// </summary>
    private void ZgradiKanal()
    {
        var odseki = _izbrane;
        var jaski = _vse.Where(p => p.JeJasek && p.KanalPrikaz == _kanalPregled).ToList();
        // Points marked NI_JASEK are counted apart and subtracted from the manhole count; e.g. 7
        // points with 2 marked show 5 with "+ 2" bends.
        int lomov = jaski.Count(p => p.Vrednost("NI_JASEK") == "1");
        // Lengths use L_IZR when it parses, else the geometric length, through DolzinaOdseka.
        double dolzina = odseki.Sum(DolzinaOdseka);
        var box = Kartica("Podatki kanala");
        var mreza = new Grid();
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Vrstica(mreza, "Jaški", (jaski.Count - lomov) + (lomov > 0 ? "  (+ " + lomov + " lomov brez jaška)" : ""));
        Vrstica(mreza, "Odseki", odseki.Count.ToString(CultureInfo.InvariantCulture));
        Vrstica(mreza, "Skupna dolžina", KanalJedro.Lepo(dolzina, 1) + " m");
        // One row per material, class and DN combination, the longest total first.
        foreach (var skupina in odseki.GroupBy(o => (o.Vrednost("MATERIAL") + " " + o.Vrednost("RAZRED")).Trim() + " DN " + o.Vrednost("DN")).OrderByDescending(g => g.Sum(DolzinaOdseka)))
            Vrstica(mreza, "Cev", skupina.Key + "   " + KanalJedro.Lepo(skupina.Sum(DolzinaOdseka), 1) + " m");
        // Only sections with a parsable computed slope take part in the slope rows.
        var padci = odseki.Select(o => new { p = KanalJedro.Stevilo(o.Vrednost("PADEC_IZR")), dol = DolzinaOdseka(o) }).Where(x => x.p != null).ToList();
        if (padci.Count > 0)
        {
            double vsota = padci.Sum(x => x.dol);
            if (vsota > 0)
            {
                // Length-weighted mean: e.g. 40 m at 5‰ and 10 m at 10‰ give (200 + 100) / 50 =
                // 6‰.
                Vrstica(mreza, "Naklon povprečen", KanalJedro.Lepo(padci.Sum(x => x.p.Value * x.dol) / vsota, 1) + " ‰");
                Vrstica(mreza, "Naklon najmanjši / največji", KanalJedro.Lepo(padci.Min(x => x.p.Value), 1) + " / " + KanalJedro.Lepo(padci.Max(x => x.p.Value), 1) + " ‰");
            }
        }
        // Depth per real manhole is KP_IZR minus KD_IZR; manholes lacking either are left out.
        var globine = jaski.Where(p => p.Vrednost("NI_JASEK") != "1")
            .Select(p => KanalJedro.Stevilo(p.Vrednost("KP_IZR")) is double kp && KanalJedro.Stevilo(p.Vrednost("KD_IZR")) is double kd ? kp - kd : (double?)null)
            .Where(x => x != null).Select(x => x.Value).ToList();
        if (globine.Count > 0)
            Vrstica(mreza, "Globina jaškov", KanalJedro.Lepo(globine.Min(), 2) + " – " + KanalJedro.Lepo(globine.Max(), 2) + " m");
        // Fewer computed slopes than sections means at least one section lacks a result.
        if (padci.Count < odseki.Count) Vrstica(mreza, "Izračun", "ni ažuren - klikni Izračunaj");
        box.Children.Add(mreza);
        // The OMREZJE checkbox writes ZASEBNO, or clears it, on every section of the channel.
        box.Children.Add(Kljukica("OMREZJE", "ZASEBNO", "Zasebna / interna kanalizacija (DIN 1986-100)",
            "Npr. od hiše do črpališča. Kontrola namesto pravilnika upravljavca uporabi DIN 1986-100: revizija na 20 m (40/60 m brez spremembe smeri), lom z lokom največ 45°, od 30° revizija ob lomu."));
        // The pipe card writes to all the channel's sections, because _izbrane holds them all.
        ZgradiCev("Cev za cel kanal");
    }

    /// <summary>
    /// Builds material chips, class chips, the editable DN box and the roughness field; each chip
    /// carries its value in Tag. Starting values come from Skupna, so with mixed values no chip is
    /// preselected.
    /// </summary>
    private void ZgradiCev(string naslov)
    {
        var box = Kartica(naslov);
        box.Children.Add(Naslovek("MATERIAL"));
        _panelMaterial = new WrapPanel();
        _zacMaterial = Skupna("MATERIAL");
        foreach (var m in KanalJedro.MaterialiVsi)
        {
            // The chip is created already checked and the handler is attached afterwards, so
            // building the form does not run Material_Checked.
            var c = Cip(m == "JEKLO" ? "Jeklo" : m == "BETON" ? "Beton" : m, m, "Material", m == _zacMaterial);
            c.Checked += Material_Checked;
            _panelMaterial.Children.Add(c);
        }
        box.Children.Add(_panelMaterial);
        _opisMateriala = Opomba("");
        box.Children.Add(_opisMateriala);
        var mrezaCev = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        mrezaCev.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mrezaCev.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        mrezaCev.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var levo = new StackPanel();
        levo.Children.Add(Naslovek("RAZRED (TOGOST)"));
        _panelRazred = new WrapPanel();
        levo.Children.Add(_panelRazred);
        mrezaCev.Children.Add(levo);
        var desno = new StackPanel();
        desno.Children.Add(Naslovek("DN (mm)"));
        _zacDn = Skupna("DN");
        _izbiraDn = new ComboBox { IsEditable = true, Width = 110, Height = 28, Text = _zacDn, ToolTip = "Premeri iz kataloga; vpišeš lahko tudi drugega." };
        desno.Children.Add(_izbiraDn);
        Grid.SetColumn(desno, 2);
        mrezaCev.Children.Add(desno);
        box.Children.Add(mrezaCev);
        var dodatno = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        dodatno.Children.Add(Polje("KB", "HRAPAVOST kb (mm)", true, 110, "0,5", "Prandtl-Colebrook (DWA-A 110); 0,5 mm velja za kanal z jaški."));
        box.Children.Add(dodatno);
        // Classes are filled only after the material panel and the DN box exist, because
        // NapolniRazrede and NapolniDn read the chosen material and class and need _izbiraDn.
        _zacRazred = Skupna("RAZRED");
        NapolniRazrede(_zacRazred);
        NapolniDn();
        OsveziOpisMateriala();
    }

    /// <summary>
    /// Area list for rain inflow. When several sections have differing PLOSKVE no rows are built
    /// and _panelPloskev stays null, so Prevzemi leaves their areas untouched.
    /// </summary>
    private void ZgradiPloskve()
    {
        var box = Kartica("Padavinski dotok na tem odseku");
        _vrsticePloskev = new List<VrsticaPloskve>();
        _zacPloskve = Skupna("PLOSKVE");
        if (_izbrane.Count > 1 && Razlicne("PLOSKVE"))
        {
            _panelPloskev = null;
            box.Children.Add(Opomba("Izbrani odseki imajo različne ploskve; ploskve urejaš pri posameznem odseku."));
            return;
        }
        _panelPloskev = new StackPanel();
        box.Children.Add(_panelPloskev);
        // Each stored area becomes an editable row; Ploskev.Preberi turns the stored text into the
        // list.
        foreach (var pl in Ploskev.Preberi(_zacPloskve)) DodajVrsticoPloskve(pl);
        var dodaj = new Button { Content = "+ ploskev", Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        dodaj.SetResourceReference(StyleProperty, "Tipka");
        // A new row starts as type STREHA with empty m² and ψ.
        dodaj.Click += (o, e) => { DodajVrsticoPloskve(new Ploskev { Vrsta = "STREHA" }); OsveziVsotoPloskev(); };
        box.Children.Add(dodaj);
        _vsotaPloskev = Opomba("");
        box.Children.Add(_vsotaPloskev);
        OsveziVsotoPloskev();
        // Star vnos
        if (Skupna("POVRSINA") != "" || Razlicne("POVRSINA"))
        {
            // The single-area fields appear only when some selected section has a POVRSINA value.
            var izr = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            izr.Children.Add(Polje("POVRSINA", "STAR VNOS: A (ha)", true, 110, "0", "Prišteje se ploskvam"));
            izr.Children.Add(Polje("PSI", "STAR VNOS: ψ", true, 90, "0", "Velja za star vnos površine"));
            box.Children.Add(izr);
        }
        box.Children.Add(Opomba("Racionalna metoda Q = r(n, t) · Σ ψ·A (18. člen), jakosti iz tabele 3 (Ljubljana)."));
    }

    /// <summary>
    /// Row edits live only in these controls until Prevzemi reads them through PloskveIzVrstic.
    /// </summary>
    private void DodajVrsticoPloskve(Ploskev pl)
    {
        // Stolpci: vrsta | m² | ψ | ×
        var mreza = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // Widths 150, 90, 70 and 28 with 8-pixel gaps, so columns 0, 2, 4 and 6 hold the controls.
        foreach (double w in new[] { 150.0, 8, 90, 8, 70, 8, 28 })
            mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        var v = new VrsticaPloskve { Vrstica = mreza };
        v.Vrsta = new ComboBox { Height = 28, ItemsSource = ImenaVrst.Select(x => x[1]).ToList(), ToolTip = "Vrsta površine" };
        int k = Array.FindIndex(ImenaVrst, x => x[0] == pl.Vrsta);
        // An unknown stored code selects the last entry.
        v.Vrsta.SelectedIndex = k >= 0 ? k : ImenaVrst.Length - 1;
        // Zero area shows as an empty box.
        v.M2 = new TextBox { Text = pl.M2 > 0 ? KanalJedro.Lepo(pl.M2, 0) : "", TextAlignment = TextAlignment.Right, ToolTip = "Površina v m²" };
        v.M2.SetResourceReference(StyleProperty, "Polje");
        // ψ shows with up to two decimals and a comma; a null Psi stays empty, which stands for
        // the type's default.
        v.Psi = new TextBox { Text = pl.Psi is double x ? x.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') : "", TextAlignment = TextAlignment.Right };
        v.Psi.SetResourceReference(StyleProperty, "Polje");
        NastaviNamigPsi(v);
        var izbrisi = new Button { Content = "×", ToolTip = "Odstrani ploskev" };
        izbrisi.SetResourceReference(StyleProperty, "Tipka");
        // Removing a row drops it from both the panel and _vrsticePloskev, so neither the sum nor
        // Prevzemi counts it.
        izbrisi.Click += (o, e) => { _panelPloskev.Children.Remove(mreza); _vrsticePloskev.Remove(v); OsveziVsotoPloskev(); };
        // A different type brings a different default ψ, so tooltip and sum refresh.
        v.Vrsta.SelectionChanged += (o, e) => { NastaviNamigPsi(v); OsveziVsotoPloskev(); };
        v.M2.TextChanged += (o, e) => OsveziVsotoPloskev();
        v.Psi.TextChanged += (o, e) => OsveziVsotoPloskev();
        Grid.SetColumn(v.Vrsta, 0); Grid.SetColumn(v.M2, 2); Grid.SetColumn(v.Psi, 4); Grid.SetColumn(izbrisi, 6);
        mreza.Children.Add(v.Vrsta); mreza.Children.Add(v.M2); mreza.Children.Add(v.Psi); mreza.Children.Add(izbrisi);
        _panelPloskev.Children.Add(mreza);
        _vrsticePloskev.Add(v);
    }

    /// <summary>Koda vrste iz izbirnika.</summary>
    private string VrstaIz(VrsticaPloskve v) => v.Vrsta.SelectedIndex < 0 ? "DRUGO" : ImenaVrst[v.Vrsta.SelectedIndex][0];

    /// <summary>
    /// The tooltip names the default ψ from the settings for the row's type, or says none exists
    /// and a value must be typed.
    /// </summary>
    private void NastaviNamigPsi(VrsticaPloskve v)
    {
        var d = _privzeto.Psi(VrstaIz(v));
        v.Psi.ToolTip = d is double x ? "Koeficient odtoka ψ; prazno = " + KanalJedro.Lepo(x, 2) + " iz nastavitev"
            : "Koeficient odtoka ψ (0-1); za to vrsto v nastavitvah ni privzetega, zato ga vpiši";
    }

    /// <summary>Ploskve iz vrstic; prazno polje ψ pomeni privzetek za vrsto.</summary>
    private List<Ploskev> PloskveIzVrstic(out string napaka)
    {
        // Turns rows into Ploskev objects; returns null with a message at the first bad row. Rows
        // with an empty m² are dropped without an error.
        napaka = null;
        var seznam = new List<Ploskev>();
        foreach (var v in _vrsticePloskev)
        {
            string vrsta = VrstaIz(v);
            string m2 = (v.M2.Text ?? "").Trim();
            if (m2 == "") continue;
            // Negative or non-numeric areas fail.
            if (KanalJedro.Stevilo(m2) is not double a || a < 0) { napaka = "površina ploskve ni število"; return null; }
            string psi = (v.Psi.Text ?? "").Trim();
            double? p = null;
            if (psi != "")
            {
                p = KanalJedro.Stevilo(psi);
                // A typed ψ must lie within 0 and 1 inclusive.
                if (p is null || p < 0 || p > 1) { napaka = "ψ mora biti med 0 in 1"; return null; }
            }
            else if (_privzeto.Psi(vrsta) is null)
            {
                // An empty ψ is accepted only when a default exists for the type; otherwise the
                // error names the type by its label in lower case.
                napaka = "ploskev " + ImenaVrst.First(x => x[0] == vrsta)[1].ToLowerInvariant() + " nima ψ (v nastavitvah ni privzetega)";
                return null;
            }
            // A null Psi is stored as null, so a later change of the default still applies.
            seznam.Add(new Ploskev { Vrsta = vrsta, M2 = a, Psi = p });
        }
        return seznam;
    }

    /// <summary>
    /// Live sum under the rows; does nothing before the area card exists.
    /// </summary>
    private void OsveziVsotoPloskev()
    {
        if (_vsotaPloskev == null) return;
        double povrsina = 0, pomozna = 0;
        bool brez = false;
        foreach (var v in _vrsticePloskev)
        {
            // Text that does not parse counts as 0 m² here, while Prevzemi rejects it.
            double a = KanalJedro.Stevilo(v.M2.Text) ?? 0;
            // A typed ψ wins over the type default.
            double? p = KanalJedro.Stevilo(v.Psi.Text) ?? _privzeto.Psi(VrstaIz(v));
            povrsina += a;
            // A row with area but no ψ at all is left out of Σψ·A and flagged.
            if (p is double x) pomozna += x * a; else if (a > 0) brez = true;
        }
        // Σψ·A is summed in m² and divided by 10000 for hectares; e.g. 500 m² at ψ 0.9 plus 200 m²
        // at ψ 0.1 give (450 + 20) / 10000 = 0.047 ha.
        _vsotaPloskev.Text = _vrsticePloskev.Count == 0
            ? "Ni ploskev. Dodaj streho, asfalt ali drugo površino, ki odteka na ta odsek."
            : "Skupaj A = " + KanalJedro.Lepo(povrsina, 0) + " m², Σψ·A = " + KanalJedro.Lepo(pomozna / 10000, 4) + " ha"
              + (brez ? " (ploskve brez ψ niso všteti)" : "") + ". Stolpci: vrsta, m², ψ.";
    }

    // --- Jašek: risba, vodoravni in navpični profil ---

    /// <summary>Koti iz obrazca (polje ali izračun).</summary>
    private static double? Kota(PostavkaKanala p, string uporabnik, string izracun)
        => KanalJedro.Stevilo(p.Vrednost(uporabnik)) ?? KanalJedro.Stevilo(p.Vrednost(izracun));

    /// <summary>
    /// Full single-manhole form: data fields, inflow elevations, type checkboxes, plan and
    /// cross-section sketches, and the pipe list.
    /// </summary>
    private void ZgradiJasekEn(PostavkaKanala j)
    {
        // Formats a computed value for a hint, or gives "" when it does not parse.
        string Predlog(string kljuc, string pripona) => KanalJedro.Stevilo(j.Vrednost(kljuc)) is double d ? KanalJedro.Lepo(d, 2) + pripona : "";

        // Inflows are sections ending at this manhole's handle; the outflow is the first section
        // starting there, and naslednji is the manhole that outflow ends in.
        var dotoki = _vse.Where(o => !o.JeJasek && o.DoRocaj == j.Rocaj).ToList();
        PostavkaKanala odtok = _vse.FirstOrDefault(o => !o.JeJasek && o.OdRocaj == j.Rocaj);
        PostavkaKanala naslednji = odtok == null ? null : _vse.FirstOrDefault(x => x.JeJasek && x.Rocaj == odtok.DoRocaj);

        var opis = Kartica("Podatki jaška");
        var glave = new WrapPanel();
        glave.Children.Add(Polje("IME", "IME JAŠKA", false, 90, "", "Ime v kanalu; dolga oznaka je kanal + ime (K2MJ1)"));
        glave.Children.Add(Polje("KANAL", "KANAL", false, 70, "brez", "Oznaka kanala (K1, K2 ...). Imena jaškov morajo biti enolična v kanalu."));
        glave.Children.Add(Polje("DN_JASKA", "DN JAŠKA (mm)", true, 100, "", "Notranji premer jaška"));
        opis.Children.Add(glave);
        var vrh = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        string kt = Predlog("KT_IZR", " CLSS");
        vrh.Children.Add(Polje("KT", "KOTA TERENA (m)", true, 130, kt != "" ? kt : "iz CLSS", "Prazno: teren iz lidarja (CLSS DMR). Teren velja za pokritje cevi in izkop."));
        vrh.Children.Add(Polje("KP", "KOTA POKROVA (m)", true, 130, "= teren", "Prazno: pokrov na terenu. Vpiši, če je pokrov dvignjen ali spuščen (cesta, nasutje)."));
        string kd = Predlog("KD_IZR", " predlog");
        vrh.Children.Add(Polje("KD", "KOTA DNA / IZTOKA (m)", true, 140, kd != "" ? kd : "predlog", "Dno kinete na iztoku. Vpisana kota je fiksna; prazno: predlog nivelete."));
        opis.Children.Add(vrh);
        if (dotoki.Count > 0)
        {
            var vtoki = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // One KD_KON field per inflow, each targeting only its own section; the label names
            // the upstream manhole only when there are several inflows.
            foreach (var o in dotoki)
                vtoki.Children.Add(Polje("KD_KON", "KOTA VTOKA" + (dotoki.Count > 1 ? " IZ " + (o.Od == "" ? "?" : o.Od) : "") + " (m)", true, 140,
                    KanalJedro.Stevilo(o.Vrednost("KD_KON_IZR")) is double k ? KanalJedro.Lepo(k, 2) + " predlog" : "predlog",
                    "Dno dotočne cevi " + o.Naziv + " ob vtoku. Vpisana kota je fiksna in določi naklon te cevi.",
                    new List<PostavkaKanala> { o }));
            opis.Children.Add(vtoki);
        }
        opis.Children.Add(KljukicaLom());
        if (j.Vrednost("NI_JASEK") == "1")
            opis.Children.Add(Kljukica("KOTIRAJ", "1", "Kotiraj lom (oznaka v situaciji, postaja in kote v profilu)",
                "Brez kljukice je lom v situaciji brez oznake, v profilu pa ga ni (cev gre zvezno)."));
        // The TIP value ZADRZEVALNIK is offered only for real manholes of system M.
        if (j.Sistem == "M" && j.Vrednost("NI_JASEK") != "1")
        {
            var z = Kljukica("TIP", "ZADRZEVALNIK", "Zadrževalnik namesto jaška (DWA-A 117)",
                "Padavinska voda se zadrži in odteka dušeno s Qdu; dolvodne cevi računajo s Qdu.");
            // The click applies the form at once and rebuilds, so the extra card appears or
            // disappears immediately; a Prevzemi error leaves the form as it is.
            z.Click += (s, e) => { if (Prevzemi()) Zgradi(); };
            opis.Children.Add(z);
            if (j.Vrednost("TIP") == "ZADRZEVALNIK") ZgradiZadrzevalnik(j);
        }
        // The CRPALISCE checkbox is offered for every real manhole; both type checkboxes write the
        // same TIP key.
        if (j.Vrednost("NI_JASEK") != "1")
        {
            var crp = Kljukica("TIP", "CRPALISCE", "Črpališče (iz jaška vodi tlačni vod)",
                "Črpalni jašek s črpalkami. Iztočni odsek in odseki naprej čez lome brez jaška so tlačni vod; dobijo cev PE100 SDR11 d90 (hišno d63), če še nimajo PE ali NL.");
            // When TIP has just become CRPALISCE, PripraviTlacni sets pipes on the downstream
            // pressure sections before the rebuild.
            crp.Click += (s, e) => { if (!Prevzemi()) return; if (j.Vrednost("TIP") == "CRPALISCE") PripraviTlacni(j); Zgradi(); };
            opis.Children.Add(crp);
            if (j.Vrednost("TIP") == "CRPALISCE") ZgradiCrpalisce(j);
        }

        Kartica("Tloris").Children.Add(Okvir(Tloris(j, dotoki, odtok, naslednji), 600));
        var prerez = Kartica("Prerez A–A");
        prerez.Children.Add(Okvir(Prerez(j, dotoki, odtok), 600));
        // Without both cover and bottom elevations the sketch falls back to assumed heights, hence
        // the note.
        if (Kota(j, "KP", "KP_IZR") == null || Kota(j, "KD", "KD_IZR") == null)
            prerez.Children.Add(Opomba("Skica je shematska, ker jašek še nima izračuna. Klikni Izračunaj."));
        var cevi = Kartica("Cevi");
        var mreza = new Grid();
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (dotoki.Count == 0) Vrstica(mreza, "Vtok (dovod)", "ni (začetni jašek)");
        foreach (var o in dotoki)
            Vrstica(mreza, "Vtok iz " + (o.Od == "" ? "?" : o.Od), CevOpis(o));
        if (odtok != null)
            Vrstica(mreza, "Iztok v " + (odtok.Do == "" ? "?" : odtok.Do), CevOpis(odtok));
        else
            Vrstica(mreza, "Iztok", "ni (končni jašek)");
        cevi.Children.Add(mreza);
        // The outflow slope field targets only the outflow section, so NAKLON is written there
        // although a manhole is selected.
        if (odtok != null)
        {
            var vrstica = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            vrstica.Children.Add(Polje("NAKLON", "NAKLON IZTOKA (‰)", true, 130, KanalJedro.Stevilo(odtok.Vrednost("PADEC_IZR")) is double p ? KanalJedro.Lepo(p, 2) + " (predlog)" : "predlog", "Ročni padec iztočne cevi v promilih, npr. 5,00. Prazno: predlog nivelete.", new List<PostavkaKanala> { odtok }));
            cevi.Children.Add(vrstica);
        }
    }

    /// <summary>
    /// Card for TIP CRPALISCE: the HISNO checkbox, pump capacity and count, and computed flows when
    /// present.
    /// </summary>
    private void ZgradiCrpalisce(PostavkaKanala j)
    {
        var box = Kartica("Črpališče");
        var hisno = Kljukica("C_VRSTA", "HISNO", "Hišno (interno) črpališče (7.1 pravilnika)",
            "Interno črpališče objekta: kapaciteta 1,5 Qmax, največ 10 vklopov na uro, tlačni vod najmanj DN 50 (103. člen). Brez kljukice: javno črpališče (4.3.1).");
        // Toggling HISNO applies the form and swaps DN on the pressure sections made of PE: 90
        // becomes 63 when HISNO is set, 63 becomes 90 when cleared, other DN values stay.
        hisno.Click += (s, e) =>
        {
            if (!Prevzemi()) return;
            bool h = j.Vrednost("C_VRSTA") == "HISNO";
            foreach (var o in TlacniOdseki(j).Where(o => o.Vrednost("MATERIAL").ToUpperInvariant() == "PE"))
            {
                if (h && o.Vrednost("DN") == "90") o.Nastavi("DN", "63");
                else if (!h && o.Vrednost("DN") == "63") o.Nastavi("DN", "90");
            }
            Zgradi();
        };
        box.Children.Add(hisno);
        var izr1 = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        izr1.Children.Add(Polje("C_Q", "KAPACITETA ČRPALKE (l/s)", true, 180, "po pravilniku",
            "Nazivna kapaciteta črpalke. Prazno: največji dotok (32. člen), pri hišnem 1,5 Qmax (103. člen)."));
        izr1.Children.Add(Polje("C_ST", "ŠTEVILO ČRPALK", true, 120, "2",
            "Vsaj dve črpalki enakih karakteristik (32. člen, 105. člen)."));
        box.Children.Add(izr1);
        var izr = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        izr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        izr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (KanalJedro.Stevilo(j.Vrednost("C_QDOTOK_IZR")) is double qd) Vrstica(izr, "Največji dotok", KanalJedro.Lepo(qd, 2) + " l/s");
        if (KanalJedro.Stevilo(j.Vrednost("C_QCRP_IZR")) is double qc) Vrstica(izr, "Pretok črpalke", KanalJedro.Lepo(qc, 2) + " l/s");
        if (izr.Children.Count > 0) box.Children.Add(izr);
        box.Children.Add(Opomba("Dno: vpisana kota ali predlog 1,0 m pod najnižjim vtokom (32. člen: razlika vklop–izklop 0,5 m in potopitev črpalke 0,5 m). Krivulja črpalke, delovna točka in volumen jaška pridejo v naslednji fazi."));
    }

    /// <summary>Odseki od črpališča do prvega pravega jaška (lom vmes ne prekine). Največ 1000, brez ciklanja.</summary>
    private List<PostavkaKanala> TlacniOdseki(PostavkaKanala crp)
    {
        // Walks downstream from the pump manhole: takes the section leaving the current point and
        // continues only if its end point is marked NI_JASEK. E.g. pump → bend L1 → manhole J5
        // returns two sections; a section seen twice or 1000 steps end the walk.
        var seznam = new List<PostavkaKanala>();
        string rocaj = crp.Rocaj;
        for (int i = 0; i < 1000; i++)
        {
            var o = _vse.FirstOrDefault(x => !x.JeJasek && x.OdRocaj == rocaj);
            if (o == null || seznam.Contains(o)) break;
            seznam.Add(o);
            var n = _vse.FirstOrDefault(x => x.JeJasek && x.Rocaj == o.DoRocaj);
            if (n == null || n.Vrednost("NI_JASEK") != "1") break;
            rocaj = n.Rocaj;
        }
        return seznam;
    }

    /// <summary>Odsek je tlačni, če gorvodno čez lome brez jaška pride do črpališča.</summary>
    private bool JeTlacni(PostavkaKanala o)
    {
        // Walks upstream: finds the section's start point; a real manhole decides by TIP
        // CRPALISCE, a NI_JASEK point continues with the first section ending there, and a missing
        // point or section gives false.
        for (int i = 0; i < 1000 && o != null; i++)
        {
            var od = _vse.FirstOrDefault(x => x.JeJasek && x.Rocaj == o.OdRocaj);
            if (od == null) return false;
            if (od.Vrednost("NI_JASEK") != "1") return od.Vrednost("TIP") == "CRPALISCE";
            o = _vse.FirstOrDefault(x => !x.JeJasek && x.DoRocaj == od.Rocaj);
        }
        return false;
    }

    /// <summary>Črpališče: tlačni odseki dobijo PE100 SDR11 d90; hišno (interno) d63 kot priključek.</summary>
    private void PripraviTlacni(PostavkaKanala j)
    {
        // Target DN is 63 for HISNO, else 90. Only sections whose material neither starts with PE
        // nor equals NL get PE, SDR11 and that DN, so existing PE or NL pipes keep their data.
        string dn = j.Vrednost("C_VRSTA") == "HISNO" ? "63" : "90";
        foreach (var o in TlacniOdseki(j))
        {
            string mat = o.Vrednost("MATERIAL").ToUpperInvariant();
            if (!mat.StartsWith("PE", StringComparison.Ordinal) && mat != "NL")
            {
                o.Nastavi("MATERIAL", "PE");
                o.Nastavi("RAZRED", "SDR11");
                o.Nastavi("DN", dn);
            }
        }
    }

    /// <summary>Zadrževalnik: podatki in izračunani volumen.</summary>
    private void ZgradiZadrzevalnik(PostavkaKanala j)
    {
        // Formats a computed value with its unit, or gives "" so the row is omitted.
        string Izr(string kljuc, int dec, string enota) => KanalJedro.Stevilo(j.Vrednost(kljuc)) is double d ? KanalJedro.Lepo(d, dec) + enota : "";
        var box = Kartica("Zadrževalnik (DWA-A 117)");
        var izr = new WrapPanel();
        izr.Children.Add(Polje("Z_QDU", "DUŠENI ODTOK Qdu (l/s)", true, 150, "obvezno", "Največji dovoljeni odtok iz zadrževalnika (dušilka), npr. po pogojih upravljavca ali DRSV."));
        izr.Children.Add(Polje("Z_N", "POGOSTOST n (1/leto)", true, 130, "0,2", "Pogostost prelivanja zadrževalnika; 0,2 = enkrat na 5 let."));
        izr.Children.Add(Polje("Z_FZ", "FAKTOR fZ", true, 90, "1,2", "Faktor varnosti DWA-A 117: 1,20 / 1,15 / 1,10 za majhno / srednje / veliko tveganje."));
        box.Children.Add(izr);
        var izr2 = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        izr2.Children.Add(Polje("Z_VRSTA", "VRSTA", false, 100, "BAZEN", "BAZEN (tloris × višina) ali CEVNI (DN in dolžina cevi)."));
        // Z_VRSTA starting with CEV in any case asks for pipe DN and length; anything else,
        // including empty, asks for area and height.
        if (j.Vrednost("Z_VRSTA").StartsWith("CEV", StringComparison.OrdinalIgnoreCase))
        {
            izr2.Children.Add(Polje("Z_DN", "DN CEVI (mm)", true, 110, "", "Notranji premer cevi zadrževalnika."));
            izr2.Children.Add(Polje("Z_L", "DOLŽINA (m)", true, 100, "", "Dolžina cevi zadrževalnika."));
        }
        else
        {
            izr2.Children.Add(Polje("Z_A", "TLORIS (m²)", true, 100, "", "Notranja tlorisna površina bazena."));
            izr2.Children.Add(Polje("Z_H", "KORISTNA VIŠINA (m)", true, 140, "", "Višina od dna do preliva."));
        }
        izr2.Children.Add(Polje("Z_V", "VOLUMEN (m³)", true, 110, "iz dimenzij", "Ročni koristni volumen; prazno: iz dimenzij."));
        box.Children.Add(izr2);
        var rez = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        rez.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rez.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        rez.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only computed results that parse are listed; when none does, a note asks for a
        // calculation.
        foreach (var v in new[] { new[] { "Potreben volumen", Izr("Z_VPOT_IZR", 1, " m³") }, new[] { "Dejanski volumen", Izr("Z_VDEJ_IZR", 1, " m³") },
            new[] { "Kritično trajanje naliva", Izr("Z_D_IZR", 0, " min") }, new[] { "Prispevna površina Au (ψ·A)", Izr("Z_AU_IZR", 4, " ha") },
            new[] { "Specifični odtok q", Izr("Z_QDR_IZR", 1, " l/(s·ha)") }, new[] { "Gladina v bazenu", Izr("Z_GLADINA_IZR", 2, " m") },
            new[] { "Čas praznjenja", Izr("Z_TE_IZR", 1, " h") } }.Where(v => v[1] != ""))
            Vrstica(rez, v[0], v[1]);
        if (rez.Children.Count > 0) box.Children.Add(rez);
        else box.Children.Add(Opomba("Potrebni volumen izračuna Izračunaj (vsota ψ·A gorvodno, jakosti nalivov, Qdu)."));
        box.Children.Add(Opomba("Jakosti nalivov nad 60 min vpiši v kanal_nastavitve.json kot \"zadrzevalnik\": {\"jakosti\": ...} (ARSO, krivulje ITP); brez njih jih račun ekstrapolira in to javi."));
    }

    /// <summary>
    /// Creates a checkbox meaning kljuc == vrednost over its targets and registers it for Prevzemi.
    /// All targets matching gives checked, some gives undecided (null), none gives unchecked. With
    /// IsThreeState false a click moves it to a decided state, and Drugacna then writes to every
    /// target.
    /// </summary>
    private CheckBox Kljukica(string kljuc, string vrednost, string besedilo, string pomoc, List<PostavkaKanala> cilj = null)
    {
        var cilji = cilj ?? _izbrane;
        bool vsi = cilji.Count > 0 && cilji.All(x => x.Vrednost(kljuc) == vrednost);
        bool nekateri = cilji.Any(x => x.Vrednost(kljuc) == vrednost);
        var c = new CheckBox { Content = besedilo, ToolTip = pomoc, IsThreeState = false, IsChecked = vsi ? true : nekateri ? (bool?)null : false, Margin = new Thickness(0, 6, 0, 0) };
        c.SetResourceReference(StyleProperty, "Kljukica");
        // A null cilj is stored as null, not as the current list, so Prevzemi uses whatever
        // _izbrane holds at that time.
        _kljukice.Add(new KljukicaObrazca { Polje = c, Kljuc = kljuc, Vrednost = vrednost, Cilj = cilj });
        return c;
    }

    /// <summary>Kljukica "ni jašek": točka se nariše kot lom cevi, brez jaška.</summary>
    private CheckBox KljukicaLom()
    {
        // Checked only if every selected point has NI_JASEK "1", undecided for a mix; once decided
        // and disagreeing, Prevzemi writes "1" or "" to all selected.
        bool zacLom = _izbrane.All(x => x.Vrednost("NI_JASEK") == "1");
        bool mesano = !zacLom && _izbrane.Any(x => x.Vrednost("NI_JASEK") == "1");
        _kljukicaLom = new CheckBox
        {
            Content = "Ni jašek (samo lom cevi)",
            ToolTip = "Točka ostane, a se nariše le kot lom cevi - brez jaška in brez oznake v situaciji; številčenje jaškov jo preskoči, cev gre v profilu zvezno skozi.",
            IsChecked = mesano ? (bool?)null : zacLom,
            IsThreeState = false,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _kljukicaLom.SetResourceReference(StyleProperty, "Kljukica");
        return _kljukicaLom;
    }

    /// <summary>Dana kota dna se ne spreminja - niti z Minimalnimi nakloni. Brez kljukice je vpisana kota le ročni vhodni podatek, ki jo Minimalni nakloni pobrišejo kakor katero koli drugo ročno polje.</summary>
    private CheckBox KljukicaFiksna()
    {
        bool zacFiksna = _izbrane.All(x => x.Vrednost("KD_FIKSNA") == "1");
        bool mesano = !zacFiksna && _izbrane.Any(x => x.Vrednost("KD_FIKSNA") == "1");
        _kljukicaFiksna = new CheckBox
        {
            Content = "Fiksna kota dna (obstoječi jašek, priključek)",
            ToolTip = "Kota dna je dana in je izračun ne spreminja; Minimalni nakloni jo ohranijo. Brez kljukice je vpisana kota ročna in jo Minimalni nakloni pobrišejo.",
            IsChecked = mesano ? (bool?)null : zacFiksna,
            IsThreeState = false,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _kljukicaFiksna.SetResourceReference(StyleProperty, "Kljukica");
        return _kljukicaFiksna;
    }

    // --- Risanje ---

    private static Viewbox Okvir(Canvas c, double sirina)
    {
        // Scales the fixed-size canvas uniformly to fit, never wider than sirina.
        return new Viewbox { Child = c, Stretch = Stretch.Uniform, MaxWidth = sirina, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// System M draws in one colour, every other code in the second.
    /// </summary>
    private static Color BarvaSistema(PostavkaKanala p) =>
        p.Sistem == "M" ? Color.FromRgb(0x3F, 0xC1, 0xD9) : Color.FromRgb(0xE8, 0xA3, 0x3D);

    /// <summary>Barvi risbe berejo svetlo temo: na belem ozadju rumena in cian nista berljivi.</summary>
    private Brush Crta1 => (Brush)FindResource("Besedilo");
    /// <summary>
    /// Resolved from theme resources on each access, so sketches follow the current theme.
    /// </summary>
    private Brush Crta2 => (Brush)FindResource("BesediloTiho");
    private static readonly Brush Zemlja = new SolidColorBrush(Color.FromArgb(0x55, 0x8A, 0x6A, 0x48));
    private static readonly Brush Beton = new SolidColorBrush(Color.FromRgb(0x8C, 0x94, 0x9E));
    private static readonly Brush Pokrov = new SolidColorBrush(Color.FromRgb(0xC4, 0xCB, 0xD3));
    private static readonly Brush Teren = new SolidColorBrush(Color.FromRgb(0xB0, 0x95, 0x72));
    private static readonly Brush PokrovTemno = new SolidColorBrush(Color.FromRgb(0x3A, 0x40, 0x48));

    /// <summary>Tloris pogleda od zgoraj: jašek (dimenzija DN jaška), vtok in iztok z opisom cevi in dolžino iztoka.</summary>
    private Canvas Tloris(PostavkaKanala j, List<PostavkaKanala> dotoki, PostavkaKanala odtok, PostavkaKanala naslednji)
    {
        // Plan view on a 600×170 canvas: pipe axis at y 96, manhole centred at x 250, inflow from
        // the left and outflow to the right.
        var c = new Canvas { Width = 600, Height = 170, ClipToBounds = true };
        var sistem = new SolidColorBrush(BarvaSistema(j));

        void CevT(double x1, double x2, PostavkaKanala p, bool crtkano)
        {
            // Half pipe width: DN/1000 × 30 clamped to 6–16, then halved, with 300 mm assumed when
            // DN does not parse; e.g. DN 300 gives 9, so the walls lie ±4.5 from the axis.
            double pol = Math.Max(6, Math.Min(16, (KanalJedro.Stevilo(p.Vrednost("DN")) ?? 300) / 1000 * 30)) / 2;
            foreach (double y in new[] { -pol, pol })
            {
                var c1 = Daljica(c, x1, 96 + y, x2, 96 + y, sistem, 1.4);
                if (crtkano) { c1.StrokeDashArray = new DoubleCollection { 4, 3 }; }
            }
            var os = Daljica(c, x1, 96, x2, 96, sistem, 0.6);
            os.StrokeDashArray = new DoubleCollection { 10, 3, 2, 3 }; // pika-vrstica os
        }

        double dn = KanalJedro.Stevilo(j.Vrednost("DN_JASKA")) ?? 1000;
        // Manhole radius DN/1000 × 28 clamped to 20–34; DN 1000 gives 28, and a missing DN assumes
        // 1000.
        double pol = Math.Max(20, Math.Min(34, dn / 1000 * 28));
        bool lom = j.Vrednost("NI_JASEK") == "1";
        // Only the first inflow is drawn and described; the others are counted in a note.
        if (dotoki.Count > 0)
        {
            CevT(40, 250 - pol - 4, dotoki[0], false);
            Smer(c, 90, 96, sistem);
            Napis(c, "Vtok iz " + (dotoki[0].Od == "" ? "?" : dotoki[0].Od), 40, 50, 12, true);
            Napis(c, CevOpis(dotoki[0]), 40, 66, 11, false);
            if (dotoki.Count > 1)
                Napis(c, "+ " + (dotoki.Count - 1) + " stranski dotok", 40, 118, 11, false);
        }
        double konec = 600 - 48;
        if (odtok != null)
        {
            CevT(250 + pol + 4, konec - 14, odtok, false);
            Smer(c, 250 + pol + 60, 96, sistem);
            Napis(c, "Iztok v " + (naslednji != null ? naslednji.Naziv : (odtok.Do == "" ? "?" : odtok.Do)), 250 + pol + 14, 50, 12, true);
            Napis(c, CevOpis(odtok), 250 + pol + 14, 66, 11, false);
            var vir = new Ellipse { Width = 28, Height = 28, Stroke = Crta2, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } };
            Canvas.SetLeft(vir, konec - 14); Canvas.SetTop(vir, 82); c.Children.Add(vir);
            // The dimension under the outflow shows L_IZR when it parses, else the geometric
            // length.
            double dolzinaIztoka = KanalJedro.Stevilo(odtok.Vrednost("L_IZR")) is double izr ? izr : odtok.Dolzina;
            Kotirna(c, 250, konec, 136, Crta2);
            Napis(c, KanalJedro.Lepo(dolzinaIztoka, 2) + " m", (250 + konec) / 2 - 22, 140, 12, true);
        }
        // A NI_JASEK point gets a cross and returns before the rings and DN are drawn.
        if (lom)
        {
            // lom cevi brez jaška: tu ni krogle
            Daljica(c, 244, 90, 256, 102, Crta1, 1.2);
            Daljica(c, 244, 102, 256, 90, Crta1, 1.2);
            Napis(c, j.DolgoIme + " (lom)", 220, 110, 12, true);
            return c;
        }
        // Rings: inner wall, outer wall 6 px wider, and a dashed circle at 45% of the radius.
        foreach (var (r, deb, ocrtkano) in new[] { (pol, 1.6, false), (pol + 6, 1.0, false), (pol * 0.45, 1.0, true) })
        {
            var e = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = Crta1, StrokeThickness = deb };
            if (ocrtkano) e.StrokeDashArray = new DoubleCollection { 3, 2 };
            Canvas.SetLeft(e, 250 - r); Canvas.SetTop(e, 96 - r); c.Children.Add(e);
        }
        Napis(c, j.DolgoIme, 250 - pol, 96 - pol - 26, 13, true);
        Napis(c, "DN " + KanalJedro.Lepo(dn, 0), 250 - pol, 96 + pol + 10, 11, false);
        return c;
    }

    /// <summary>Prerez A–A: teren, pokrov, jašek (DN), vtoki in iztok s kotami.</summary>
    private Canvas Prerez(PostavkaKanala j, List<PostavkaKanala> dotoki, PostavkaKanala odtok)
    {
        // Vertical section on a 600×340 canvas, with one scale for all elevations.
        const double sx = 600, sy = 340;
        var c = new Canvas { Width = sx, Height = sy, ClipToBounds = true };
        var sistem = new SolidColorBrush(BarvaSistema(j));
        // Elevations prefer user fields over computed ones via Kota; terrain falls back to the
        // cover.
        double? kp = Kota(j, "KP", "KP_IZR"), kt = Kota(j, "KT", "KT_IZR") != null ? Kota(j, "KT", "KT_IZR") : kp;
        double? kdj = Kota(j, "KD", "KD_IZR");
        // Inflow bottoms: typed KD_KON first, else KD_KON_IZR; inflows with neither are skipped.
        var kv = dotoki.Select(o => KanalJedro.Stevilo(o.Vrednost("KD_KON")) is double k ? k : KanalJedro.Stevilo(o.Vrednost("KD_KON_IZR"))).Where(v => v != null).Select(v => v.Value).ToList();
        // Fallbacks when nothing is computed: cover 100, bottom at the lowest inflow or 2.5 below
        // the cover; this is the schematic case the form notes.
        double zPokrov = kp ?? 100, zTeren = kt ?? zPokrov, zDno = kdj ?? (kv.Count > 0 ? kv.Min() : zPokrov - 2.5);
        // The shaft reaches down to the lowest of outlet and inflow bottoms.
        double zDnoMin = Math.Min(zDno, kv.Count > 0 ? kv.Min() : zDno);
        double zVrh = Math.Max(zPokrov, zTeren);
        const double zRob = 70, visRisbe = 216;
        // 216 px of drawing over the elevation range plus 0.4 m, at least 0.8 m; e.g. top 300.00
        // and lowest bottom 297.60 give 216 / 2.8 ≈ 77 px per metre. Y then maps elevations
        // downward from a 70 px top margin.
        double merilo = visRisbe / Math.Max(0.8, zVrh - zDnoMin + 0.4); // enako merilo za vse višine
        double Y(double z) => zRob + (zVrh - z) * merilo;

        // Cev v prerezu: spodnja in zgornja črta ter čelo ob začetku.
        void CevP(double xa, double ya, double xb, double yb, double db, bool crtkano)
        {
            foreach (double zam in new[] { 0.0, db })
            {
                var z = Daljica(c, xa, ya - zam, xb, yb - zam, sistem, 1.5);
                if (crtkano) z.StrokeDashArray = new DoubleCollection { 4, 3 };
            }
            Daljica(c, xa, ya, xa, ya - db, sistem, 1.0); // čelo cevi
        }

        double dn = KanalJedro.Stevilo(j.Vrednost("DN_JASKA")) ?? 1000;
        // Shaft width DN/1000 × 80 clamped to 60–110 px, centred at x 300.
        double sirina = Math.Max(60, Math.Min(110, dn / 1000 * 80)), xL = 300 - sirina / 2, xD = 300 + sirina / 2;
        double yDnoK = Y(zDnoMin);                 // tu se konča jašek (najnižje dno vtoka ali iztoka)

        Daljica(c, 0, Y(zTeren), sx, Y(zTeren), Crta1, 1.6);                  // teren
        // Hatch strokes every 14 px along the terrain, skipped across the shaft walls.
        for (double x = 6; x < sx; x += 14)
            if (x < xL - 10 - 4 || x > xD + 10 + 4) Daljica(c, x, Y(zTeren), x - 8, Y(zTeren) + 8, Crta2, 0.8); // šrafura terena zunaj jaška
        // notranji steni jaška od pokrova do dna
        Daljica(c, xL, Y(zPokrov), xL, yDnoK, Crta1, 1.4);
        Daljica(c, xD, Y(zPokrov), xD, yDnoK, Crta1, 1.4);
        // zunanji steni jaška do talne plošče
        Daljica(c, xL - 10, Y(zPokrov), xL - 10, yDnoK + 14, Crta1, 1.0);
        Daljica(c, xD + 10, Y(zPokrov), xD + 10, yDnoK + 14, Crta1, 1.0);
        Daljica(c, xL, yDnoK, xD, yDnoK, Crta1, 1.4);                        // dno
        Daljica(c, xL - 10, yDnoK + 14, xD + 10, yDnoK + 14, Crta1, 1.0);    // talna ploščica
        Daljica(c, xL - 10, Y(zPokrov), xD + 10, Y(zPokrov), Crta1, 1.0);    // gornji rob obroča
        // pokrov
        var loputa = new Rectangle { Width = 50, Height = 5, Stroke = Crta1, StrokeThickness = 1 };
        Canvas.SetLeft(loputa, 275); Canvas.SetTop(loputa, Y(zPokrov) - 5); c.Children.Add(loputa);
        // os jaška
        var os = Daljica(c, 300, Y(zPokrov) - 14, 300, yDnoK + 22, Crta2, 0.6);
        os.StrokeDashArray = new DoubleCollection { 10, 3, 2, 3 }; // pika-vrstica os

        // Outlet pipe from the outer wall to the right edge, falling 10 px; its drawn height is
        // DN/1000 × scale but at least 8 px.
        if (odtok != null)
        {
            double db = 2 * 4;
            double dnIztoka = KanalJedro.Stevilo(odtok.Vrednost("DN")) is double d ? d : 300;
            double r0 = Math.Max(db, dnIztoka / 1000 * merilo);
            CevP(xD + 10, Y(zDno), sx - 4, Y(zDno) + 10, r0, false);
            Smer(c, xD + 10 + 70, Y(zDno) - r0 / 2 + 2, sistem);
            KotaNa(c, xD + 10 + 110, Y(zDno), "iztok " + KanalJedro.Lepo(zDno, 2), false, true);
        }
        // Inflows come from the left, rising 10 px to the wall at their bottom elevation; only the
        // first is solid and labelled, later ones are dashed. A missing elevation falls back to
        // the outlet bottom.
        for (int i = 0; i < dotoki.Count; i++)
        {
            var o = dotoki[i];
            double db = 2 * 4;
            double dnVtoka = KanalJedro.Stevilo(o.Vrednost("DN")) is double d ? d : 300;
            double rv = Math.Max(db, dnVtoka / 1000 * merilo);
            double zVh = KanalJedro.Stevilo(o.Vrednost("KD_KON")) ?? KanalJedro.Stevilo(o.Vrednost("KD_KON_IZR")) ?? zDno;
            CevP(4, Y(zVh) - 10, xL - 10, Y(zVh), rv, i > 0);
            if (i == 0) KotaNa(c, 64, Y(zVh), "vtok " + KanalJedro.Lepo(zVh, 2), true, true);
        }
        KotaNa(c, 334, Y(zPokrov) - 4, "KP " + (kp != null ? KanalJedro.Lepo(kp.Value, 2) : "–"), false, true);
        // The terrain label appears only when terrain and cover differ by more than 5 mm.
        if (kt != null && kp != null && Math.Abs(kt.Value - kp.Value) > 0.005) KotaNa(c, 30, Y(zTeren), "teren " + KanalJedro.Lepo(kt.Value, 2), true, true);
        // Depth h, cover minus bottom, is drawn as a vertical dimension left of the shaft only
        // when both are known.
        if (kp != null && kdj != null)
        {
            double xh = xL - 10 - 22;
            Daljica(c, xh, Y(zPokrov), xh, Y(zDno), Crta2, 1.0);
            Daljica(c, xh - 4, Y(zPokrov), xh + 4, Y(zPokrov), Crta2, 1.0);
            Daljica(c, xh - 4, Y(zDno), xh + 4, Y(zDno), Crta2, 1.0);
            var h = new TextBlock { Text = "h = " + KanalJedro.Lepo(kp.Value - kdj.Value, 2) + " m", FontSize = 12, FontWeight = FontWeights.SemiBold };
            h.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            h.LayoutTransform = new RotateTransform(-90);
            Canvas.SetLeft(h, xh - 20); Canvas.SetTop(h, (Y(zPokrov) + Y(zDno)) / 2 - 30); c.Children.Add(h);
        }
        Napis(c, "DN " + KanalJedro.Lepo(dn, 0), xL + 6, Y(zPokrov) + 8, 11, false);
        // Marked when KASKADA_IZR is "da".
        if (j.Vrednost("KASKADA_IZR") == "da") Napis(c, "kaskada", xL + 6, Y(zPokrov) + 24, 11, true);
        return c;
    }

    /// <summary>
    /// Elevation marker: an open triangle with its tip at (x, y), a 70 px leader to the left or
    /// right, and the text above the leader.
    /// </summary>
    private void KotaNa(Canvas c, double x, double y, string besedilo, bool levo, bool nad = true)
    {
        c.Children.Add(new Polygon { Points = new PointCollection { new Point(x, y), new Point(x - 6, y - 10), new Point(x + 6, y - 10) },
            Stroke = Crta1, StrokeThickness = 1.2, Fill = Brushes.Transparent });
        Daljica(c, x - 6, y - 10, x + (levo ? -70 : 70), y - 10, Crta2, 0.6);
        Napis(c, besedilo, levo ? x - 70 : x + 8, y - 28, 12, true);
    }

    /// <summary>
    /// Right-pointing arrowhead of two strokes meeting at x + 2, showing flow direction.
    /// </summary>
    private static void Smer(Canvas c, double x, double y, Brush b)
    {
        Daljica(c, x - 6, y - 5, x + 2, y, b, 1.4);
        Daljica(c, x - 6, y + 5, x + 2, y, b, 1.4);
    }

    private void Oznaka(Canvas c, string naslov, string opis, double x, double y)
    {
        var panel = new StackPanel();
        var n = new TextBlock { Text = naslov, FontSize = 11, FontWeight = FontWeights.SemiBold };
        n.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        var o = new TextBlock { Text = opis, FontSize = 10, TextWrapping = TextWrapping.Wrap };
        o.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        panel.Children.Add(n); panel.Children.Add(o);
        var okvir = new Border { Child = panel, Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(3), MaxWidth = 134 };
        okvir.SetResourceReference(Border.BackgroundProperty, "Ozadje");
        Canvas.SetLeft(okvir, x); Canvas.SetTop(okvir, y);
        c.Children.Add(okvir);
    }

    /// <summary>
    /// Thin alias for Besedilo.
    /// </summary>
    private void Napis(Canvas c, string besedilo, double x, double y, double velikost, bool krepko) =>
        Besedilo(c, besedilo, x, y, velikost, krepko);

    private static void Pas(Canvas c, double x1, double y1, double x2, double y2, double d, Brush polnilo, Brush rob)
    {
        double dx = x2 - x1, dy = y2 - y1, dolz = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
        double nx = -dy / dolz * d / 2, ny = dx / dolz * d / 2; // pravokotno na os
        c.Children.Add(new Polygon { Points = new PointCollection { new Point(x1 + nx, y1 + ny), new Point(x2 + nx, y2 + ny),
            new Point(x2 - nx, y2 - ny), new Point(x1 - nx, y1 - ny) }, Fill = polnilo, Stroke = rob, StrokeThickness = 1 });
        var os = Daljica(c, x1, y1, x2, y2, rob, 0.8);
        os.StrokeDashArray = new DoubleCollection { 8, 3, 2, 3 }; // os cevi kot pika-vrstica
    }

    private static void Puscica(Canvas c, double x, double y, double ux, double uy, Brush b)
    {
        c.Children.Add(new Polygon { Points = new PointCollection { new Point(x + 7 * ux, y + 7 * uy), new Point(x - 5 * ux - 5 * uy, y - 5 * uy + 5 * ux),
            new Point(x - 5 * ux + 5 * uy, y - 5 * uy - 5 * ux) }, Fill = b });
    }

    /// <summary>
    /// Horizontal dimension line with end ticks 5 px above and below.
    /// </summary>
    private static void Kotirna(Canvas c, double xa, double xb, double y, Brush b)
    {
        Daljica(c, xa, y, xb, y, b, 1.0);
        Daljica(c, xa, y - 5, xa, y + 5, b, 1.0);
        Daljica(c, xb, y - 5, xb, y + 5, b, 1.0);
    }

    private static void Trikotnik(Canvas c, double x, double y, Brush b)
        => c.Children.Add(new Polygon { Points = new PointCollection { new Point(x, y), new Point(x - 7, y - 10), new Point(x + 7, y - 10) },
            Stroke = b, StrokeThickness = 1.2, Fill = Brushes.Transparent });

    /// <summary>
    /// Material and DN first, then the computed slope with "(ročni)" when NAKLON is typed; when
    /// PADEC_IZR does not parse only material and DN appear.
    /// </summary>
    private static string CevOpis(PostavkaKanala o)
    {
        var del = new List<string> { (o.Vrednost("MATERIAL") + " DN " + o.Vrednost("DN")).Trim() };
        if (KanalJedro.Stevilo(o.Vrednost("PADEC_IZR")) is double i) del.Add("i = " + KanalJedro.Lepo(i, 2) + " ‰" + (o.Vrednost("NAKLON") != "" ? " (ročni)" : ""));
        return string.Join("   ", del);
    }

    private static void Pravokotnik(Canvas c, double x, double y, double w, double h, Brush polnilo, Brush rob)
    {
        var okvir = new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = polnilo, Stroke = rob };
        Canvas.SetLeft(okvir, x); Canvas.SetTop(okvir, y);
        c.Children.Add(okvir);
    }

    /// <summary>
    /// Returns the line so callers can dash it.
    /// </summary>
    private static Line Daljica(Canvas c, double x1, double y1, double x2, double y2, Brush b, double debelina)
    {
        var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = debelina };
        c.Children.Add(l);
        return l;
    }

    /// <summary>Cev kot štirikotnik od xa do xb višine h; brez polnila črtkana, po želji s puščico toka.</summary>
    private static void Cev(Canvas c, double xa, double ya, double xb, double yb, double h, Brush polnilo, Brush rob, bool puscica)
    {
        var telo = new Polygon { Points = new PointCollection { new Point(xa, ya), new Point(xb, yb), new Point(xb, yb - h), new Point(xa, ya - h) },
            Fill = polnilo, Stroke = rob, StrokeThickness = 1.5 };
        if (polnilo == null) telo.StrokeDashArray = new DoubleCollection { 4, 3 };
        c.Children.Add(telo);
        if (!puscica) return;
        double x = (xa + xb) / 2, y = (ya + yb) / 2 - h / 2;
        c.Children.Add(new Polygon { Points = new PointCollection { new Point(x + 7, y), new Point(x - 5, y - 5), new Point(x - 5, y + 5) }, Fill = rob });
    }

    /// <summary>
    /// Bold text uses the Besedilo brush, normal text the quieter BesediloTiho.
    /// </summary>
    private void Besedilo(Canvas c, string besedilo, double x, double y, double velikost, bool krepko)
    {
        var tb = new TextBlock { Text = besedilo, FontSize = velikost, FontWeight = krepko ? FontWeights.SemiBold : FontWeights.Normal };
        tb.SetResourceReference(TextBlock.ForegroundProperty, krepko ? "Besedilo" : "BesediloTiho");
        Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
        c.Children.Add(tb);
    }

    /// <summary>
    /// Manholes get only remarks; sections without a valid result get a note and no remarks;
    /// otherwise a table of computed values followed by remarks.
    /// </summary>
    private void ZgradiRezultate(PostavkaKanala p)
    {
        if (p.JeJasek) { Pripombe(p); return; }
        var box = Kartica("Rezultati zadnjega izračuna");
        if (!p.ImaRezultat)
        {
            box.Children.Add(Opomba("Za ta element ni veljavnega izračuna (nov je ali so se podatki spremenili). Klikni Izračunaj."));
            return;
        }
        var mreza = new Grid();
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        mreza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var polja = p.JeJasek
            ? new[] { new[] { "KP_IZR", "Kota pokrova", "m", "2" }, new[] { "KD_IZR", "Kota dna na iztoku", "m", "2" },
                new[] { "IZKOP_IZR", "Globina izkopa", "m", "2" }, new[] { "KASKADA_IZR", "Kaskadni jašek", "", "" } }
            : new[] { new[] { "L_IZR", "Dolžina", "m", "2" }, new[] { "PADEC_IZR", "Padec", "‰", "1" }, new[] { "KD_ZAC_IZR", "Kota dna na začetku", "m", "2" },
                new[] { "KD_KON_IZR", "Kota dna na koncu", "m", "2" }, new[] { "QMAX_IZR", "Qmax", "l/s", "2" }, new[] { "QPOLNO_IZR", "Q pri polni cevi", "l/s", "1" },
                new[] { "V_IZR", "Hitrost pri Qmax", "m/s", "2" }, new[] { "HD_IZR", "Polnitev h/D", "", "2" } };
        // Each entry is key, label, unit and decimals; empty values are skipped, and values that
        // don't parse, or have no decimals set, are shown raw.
        foreach (var t in polja)
        {
            string v = p.Vrednost(t[0]);
            if (v == "") continue;
            string prikaz = KanalJedro.Stevilo(v) is double d && t[3] != "" ? KanalJedro.Lepo(d, int.Parse(t[3], CultureInfo.InvariantCulture)) + (t[2] == "" ? "" : " " + t[2]) : v;
            Vrstica(mreza, t[1], prikaz);
        }
        box.Children.Add(mreza);
        Pripombe(p);
    }

    /// <summary>
    /// Remark lines come from KONTROLE_IZR split on " | "; card title and colour follow Kontrola:
    /// NAPAKA red, OPOZORILO orange, anything else theme text.
    /// </summary>
    private void Pripombe(PostavkaKanala p)
    {
        string stopnja = p.Kontrola;
        string vsebina = p.Vrednost("KONTROLE_IZR");
        if (vsebina == "") return;
        var box = Kartica(stopnja == "NAPAKA" ? "Napake" : stopnja == "OPOZORILO" ? "Opozorila" : "Obvestila");
        foreach (var vrstica in vsebina.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
        {
            var tb = new TextBlock { Text = vrstica, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            if (stopnja == "NAPAKA") tb.Foreground = Rdeca;
            else if (stopnja == "OPOZORILO") tb.Foreground = Oranzna;
            else tb.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
            box.Children.Add(tb);
        }
        double stevilo = KanalJedro.Stevilo(p.Vrednost("KONTROL_IZR")) ?? 0;
        // A pointer to the spreadsheet is added when KONTROL_IZR counts more than one remark.
        if (stevilo > 1)
            box.Children.Add(Opomba("Pripomb je " + KanalJedro.Lepo(stevilo, 0) + "; vse s členi pravilnika so v preglednici xlsx."));
    }

    /// <summary>
    /// Tag of the checked chip, or "" when none is checked or the panel does not exist.
    /// </summary>
    private string IzbranMaterial => _panelMaterial?.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";
    private string IzbranRazred => _panelRazred?.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "";

    /// <summary>
    /// Rebuilds the class chips for the checked material, falling back to the starting one; zeleni
    /// is the class to preselect, and an empty class list shows a note instead.
    /// </summary>
    private void NapolniRazrede(string zeleni)
    {
        _panelRazred.Children.Clear();
        string m = IzbranMaterial != "" ? IzbranMaterial : _zacMaterial;
        var razredi = _katalog.Razredi(m);
        if (razredi.Count == 0)
        {
            _panelRazred.Children.Add(Opomba(m == "" ? "izberi material" : "katalog za ta material nima razredov"));
            return;
        }
        foreach (var r in razredi)
        {
            var c = Cip(r, r, "Razred", r == zeleni);
            c.Checked += Razred_Checked;
            _panelRazred.Children.Add(c);
        }
    }

    /// <summary>
    /// Refills DN choices for the material and class, saving and restoring the text that was in the
    /// box.
    /// </summary>
    private void NapolniDn()
    {
        if (_izbiraDn == null) return;
        string prej = _izbiraDn.Text;
        string m = IzbranMaterial != "" ? IzbranMaterial : _zacMaterial;
        _izbiraDn.ItemsSource = _katalog.Premeri(m, IzbranRazred).Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
        _izbiraDn.Text = prej;
    }

    /// <summary>
    /// Note and colour under the materials. Pressure selections accept PE, NL, GRP, JEKLO or no
    /// material; others are checked by KanalJedro.Dovoljen against F when any section is F, else M.
    /// </summary>
    private void OsveziOpisMateriala()
    {
        if (_opisMateriala == null) return;
        string m = IzbranMaterial != "" ? IzbranMaterial : _zacMaterial;
        string sistem = _izbrane.Any(p => p.Sistem == "F") ? "F" : "M";
        if (_izbrane.Count > 0 && _izbrane.All(JeTlacni))
        {
            bool dopust = m == "" || new[] { "PE", "NL", "GRP", "JEKLO" }.Contains(m);
            _opisMateriala.Text = dopust ? "Tlačni vod: pri PE je DN zunanji premer d (d90 = DN 80)."
                : m + " za tlačni vod ni predviden (14. člen (3): PEHD; 36. člen (2): NL, GRP, nerjavno jeklo).";
            if (dopust) _opisMateriala.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo"); else _opisMateriala.Foreground = Oranzna;
            return;
        }
        bool opozori = m != "" && !KanalJedro.Dovoljen(m, sistem);
        _opisMateriala.Text = opozori
            ? m + " pravilnik za javni " + (sistem == "F" ? "komunalni" : "padavinski") + " kanal ne dovoli (14. člen: " + string.Join(", ", KanalJedro.Materiali(sistem)) + "); za hišni priključek je v redu, kontrola le opozori."
            : (m == "" && _izbrane.Count > 1 ? "Izbrani odseki imajo različne materiale." : "");
        if (opozori) _opisMateriala.Foreground = Oranzna;
        else _opisMateriala.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
    }

    /// <summary>
    /// A new material selects the catalog's default class, then refreshes DN choices and the note.
    /// </summary>
    private void Material_Checked(object sender, RoutedEventArgs e)
    {
        if (_polnimo) return;
        NapolniRazrede(_katalog.PrivzetiRazred(IzbranMaterial));
        NapolniDn();
        OsveziOpisMateriala();
    }

    private void Razred_Checked(object sender, RoutedEventArgs e)
    {
        if (_polnimo) return;
        NapolniDn();
    }

    /// <summary>Skupna vrednost ključa med izbranimi: "" če se razlikujejo ali vse prazne.</summary>
    private string Skupna(string kljuc, List<PostavkaKanala> cilj = null)
    {
        // E.g. "300","300" gives "300"; "300","400" gives ""; all empty also gives "", so Razlicne
        // tells the two apart.
        var vrednosti = (cilj ?? _izbrane).Select(p => p.Vrednost(kljuc)).Distinct().ToList();
        return vrednosti.Count == 1 ? vrednosti[0] : "";
    }

    /// <summary>True, če ima ključ med izbranimi vsaj dve različni vrednosti.</summary>
    private bool Razlicne(string kljuc, List<PostavkaKanala> cilj = null)
        => (cilj ?? _izbrane).Select(p => p.Vrednost(kljuc)).Distinct().Count() > 1;

    /// <summary>Vnosna polja in kljukice gredo na vse izbrane (ali na njihov določen cilj); izračunana polja so samo stanje.</summary>
    private bool Prevzemi()
    {
        // Nothing selected counts as success. Every valid change is written even when others fail,
        // so false can follow partial writes; failed fields keep their text and starting value and
        // are tried again on the next call.
        if (_izbrane.Count == 0) return true;
        var napake = new List<string>();
        foreach (var polje in _polja)
        {
            string vpisano = (polje.Vnos.Text ?? "").Trim();
            // Unchanged fields are skipped, so an untouched field with differing values keeps each
            // item's own value.
            if (vpisano == polje.Zacetna) continue;
            string nova = vpisano;
            if (nova != "" && polje.Stevilsko)
            {
                if (KanalJedro.Stevilo(nova) is not double d) { napake.Add(polje.Oznaka + " ni število"); continue; }
                // Numbers are stored in KanalJedro.Zapis form, not as typed.
                nova = KanalJedro.Zapis(d);
            }
            if (polje.Kljuc == "IME")
            {
                // Ime jaška mora biti enolično znotraj kanala.
                if (nova == "") { napake.Add("ime jaška ne sme biti prazno"); continue; }
                // Names must be unique within the Kanal of the first selected item, ignoring case
                // and ignoring the selected items themselves.
                if (_vse.Any(x => x.JeJasek && !_izbrane.Contains(x)
                    && string.Equals(x.Kanal, _izbrane[0].Kanal, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Vrednost("IME"), nova, StringComparison.OrdinalIgnoreCase)))
                { napake.Add("jašek " + _izbrane[0].Kanal + nova + " že obstaja"); continue; }
            }
            if (polje.Kljuc == "NAKLON" && nova != "")
            {
                double pm = KanalJedro.Stevilo(nova) ?? 0;
                // Absolute slopes above 200 are rejected; e.g. 250 fails while -5 passes.
                if (Math.Abs(pm) > 200) { napake.Add("naklon " + vpisano + " ‰ ni smiseln (vpiši promile, npr. 5)"); continue; }
            }
            // The old name is read before writing, so Preimenuj can find sections that still carry
            // it.
            string stara = _izbrane[0].Vrednost("IME");
            foreach (var p in polje.Cilj ?? _izbrane) p.Nastavi(polje.Kljuc, nova);
            // Dolvodni odseki obdržijo svoje naklone.
            if (polje.Kljuc == "NAKLON" && nova != "")
                foreach (var p in polje.Cilj ?? _izbrane) ZamrzniDolvodno(p);
            // Stores the text as typed, not normalised, so the next call sees no change.
            polje.Zacetna = vpisano;
            if (polje.Kljuc == "IME") Preimenuj(stara, nova);
        }
        // Material and class are written only when chosen and different; DN is rounded to a whole
        // number first, and a non-positive or unparsable DN is an error.
        if (_panelMaterial != null)
        {
            string m = IzbranMaterial;
            if (m != "" && m != _zacMaterial)
            {
                foreach (var p in _izbrane) p.Nastavi("MATERIAL", m);
                _zacMaterial = m;
            }
            string r = IzbranRazred;
            if (r != "" && r != _zacRazred)
            {
                foreach (var p in _izbrane) p.Nastavi("RAZRED", r);
                _zacRazred = r;
            }
            string d = (_izbiraDn.Text ?? "").Trim();
            if (d != _zacDn && d != "")
            {
                double dn = KanalJedro.Stevilo(d) ?? -1;
                if (dn <= 0) napake.Add("DN ni pozitivno število");
                else
                {
                    foreach (var p in _izbrane) p.Nastavi("DN", KanalJedro.Zapis(Math.Round(dn)));
                    _zacDn = d;
                }
            }
        }
        // Checkboxes write only when decided and disagreeing with at least one target.
        foreach (var kljukica in _kljukice)
        {
            if (Drugacna(kljukica.Polje, kljukica.Cilj ?? _izbrane, kljukica.Kljuc, kljukica.Vrednost))
            {
                foreach (var p in kljukica.Cilj ?? _izbrane) p.Nastavi(kljukica.Kljuc, kljukica.Polje.IsChecked == true ? kljukica.Vrednost : "");
            }
        }
        if (Drugacna(_kljukicaLom, _izbrane, "NI_JASEK", "1"))
        {
            foreach (var p in _izbrane) p.Nastavi("NI_JASEK", (_kljukicaLom.IsChecked == true) ? "1" : "");
        }
        if (Drugacna(_kljukicaFiksna, _izbrane, "KD_FIKSNA", "1"))
        {
            foreach (var p in _izbrane) p.Nastavi("KD_FIKSNA", (_kljukicaFiksna.IsChecked == true) ? "1" : "");
        }
        if (_panelPloskev != null)
        {
            // Rows become text through Ploskev.Zapisi; over 230 characters is an error, otherwise
            // it is written to all selected when it differs from the starting text.
            var ploskve = PloskveIzVrstic(out string napaka);
            if (ploskve == null) napake.Add(napaka);
            else
            {
                string zapis = Ploskev.Zapisi(ploskve);
                if (zapis.Length > 230) napake.Add("preveč ploskev za en odsek (združi manjše)");
                else if (zapis != _zacPloskve)
                {
                    foreach (var p in _izbrane) p.Nastavi("PLOSKVE", zapis);
                    _zacPloskve = zapis;
                }
            }
        }
        // dolga oznaka jaška mora biti enolična
        if (_izbrane.Any(x => x.JeJasek))
        {
            // Any DolgoIme shared by two manholes, ignoring case, where one of them is selected,
            // is reported; the names have already been written at this point.
            var podvojen = _vse.Where(x => x.JeJasek).GroupBy(x => x.DolgoIme, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1 && g.Any(_izbrane.Contains));
            if (podvojen != null) napake.Add("jašek " + podvojen.Key + " je v kanalu dvakrat");
        }
        // Changed items refresh their derived data before the summary is recounted.
        foreach (var p in _izbrane.Where(x => x.Spremenjeno)) p.Osvezi();
        OsveziPovzetek();
        // Errors are joined into one red message; success hides the message.
        if (napake.Count > 0) { Pokazi("Ni prevzeto: " + string.Join("; ", napake) + ".", true); return false; }
        Sporocilo.Visibility = Visibility.Collapsed;
        return true;
    }

    /// <summary>Odseki navzdol do prvega jaška z dano ali vpisano koto dna dobijo svoj izračunani padec kot ročnega.</summary>
    private void ZamrzniDolvodno(PostavkaKanala odsek)
    {
        // Starts at the section whose slope was set and follows its end manhole. Stops at a
        // manhole with KD_FIKSNA or a typed KD, at the line's end, at a section already visited,
        // or at one without a computed slope. Each next section without NAKLON gets PADEC_IZR
        // rounded to two decimals, e.g. 4.237 becomes 4.24; sections already with NAKLON are
        // passed through unchanged.
        var videni = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { odsek.Rocaj };
        var tu = odsek;
        while (true)
        {
            var jasek = _vse.FirstOrDefault(x => x.JeJasek && x.Rocaj == tu.DoRocaj);
            if (jasek == null || jasek.Vrednost("KD_FIKSNA") == "1" || jasek.Vrednost("KD") != "") return;
            var naslednji = _vse.FirstOrDefault(x => !x.JeJasek && x.OdRocaj == jasek.Rocaj);
            if (naslednji == null || !videni.Add(naslednji.Rocaj)) return;
            if (naslednji.Vrednost("NAKLON") == "")
            {
                if (KanalJedro.Stevilo(naslednji.Vrednost("PADEC_IZR")) is not double p) return;
                naslednji.Nastavi("NAKLON", KanalJedro.Zapis(Math.Round(p, 2)));
                naslednji.Osvezi();
            }
            tu = naslednji;
        }
    }

    /// <summary>Preimenuje izbrane jaške in zveze odsekov nanje.</summary>
    private void Preimenuj(string staro, string novo)
    {
        // Only the selected manholes are renamed. Sections are matched by the old name on an end
        // that attaches to a selected manhole.
        foreach (var j in _izbrane.Where(x => x.JeJasek)) j.Naziv = novo;
        // Handles of the selected manholes decide which section ends are renamed; each touched
        // section's Naziv is rebuilt from Od and Do, with "?" for an empty end.
        var rocaji = _izbrane.Where(x => x.JeJasek).Select(x => x.Rocaj).ToList();
        foreach (var o in _vse.Where(x => !x.JeJasek && ((x.Od == staro && rocaji.Contains(x.OdRocaj)) || (x.Do == staro && rocaji.Contains(x.DoRocaj)))))
        {
            if (o.Od == staro && rocaji.Contains(o.OdRocaj)) o.Od = novo;
            if (o.Do == staro && rocaji.Contains(o.DoRocaj)) o.Do = novo;
            o.Naziv = (o.Od == "" ? "?" : o.Od) + " → " + (o.Do == "" ? "?" : o.Do); // prikazan naziv odseka nosi oba jaška
        }
    }

    // --- Tipke ---

    private bool EnJasek => _izbrane.Count == 1 && _izbrane[0].JeJasek;

    /// <summary>
    /// Show needs any selection; move, remove, continue and profile need exactly one manhole;
    /// reverse needs a section selection.
    /// </summary>
    private void OsveziTipke()
    {
        Omogoci(TipkaPokazi, _izbrane.Count > 0);
        Omogoci(TipkaPremakni, EnJasek);
        Omogoci(TipkaOdstrani, EnJasek);
        Omogoci(TipkaNadaljuj, EnJasek);
        Omogoci(TipkaProfil, EnJasek);
        Omogoci(TipkaObrni, _izbrane.Count > 0 && !_izbrane[0].JeJasek);
    }

    /// <summary>
    /// Disabled buttons are also dimmed to 40% opacity.
    /// </summary>
    private static void Omogoci(Button b, bool da)
    {
        if (b == null) return;
        b.IsEnabled = da;
        b.Opacity = da ? 1.0 : 0.4;
    }

    /// <summary>
    /// Every action except the enum's default applies the form first and keeps the dialog open on
    /// error; the default skips Prevzemi and closes with DialogResult false. _zapiram is set before
    /// DialogResult, because setting it closes the window and raises Closing.
    /// </summary>
    private void Koncaj(DejanjeKanala dejanje)
    {
        if (dejanje != default(DejanjeKanala) && !Prevzemi()) return;
        Dejanje = dejanje;
        IzbraniRocaji = _izbrane.Select(p => p.Rocaj).ToList();
        _zapiram = true;
        DialogResult = dejanje != default(DejanjeKanala);
    }

    /// <summary>Tudi X pregleda, da se spremembe ne izgubijo tiho.</summary>
    private void Okno_Closing(object sender, CancelEventArgs e)
    {
        // Closing started by Koncaj passes straight through.
        if (_zapiram) return;
        // This asks to save only if something really differs. That covers an item already changed
        // in memory, a text field whose trimmed text differs from its starting text, a changed
        // material, class, DN or checkbox, or area rows that no longer match their starting form.
        // Area rows that don't parse count as an empty list.
        bool spremenjeno = _vse.Any(p => p.Spremenjeno) || _polja.Any(p => (p.Vnos.Text ?? "").Trim() != p.Zacetna)
                              || (_panelMaterial != null && ((IzbranMaterial != "" && IzbranMaterial != _zacMaterial)
                                  || (IzbranRazred != "" && IzbranRazred != _zacRazred)
                                  || ((_izbiraDn.Text ?? "").Trim() != "" && (_izbiraDn.Text ?? "").Trim() != _zacDn)))
                              || _kljukice.Any(k => Drugacna(k.Polje, k.Cilj ?? _izbrane, k.Kljuc, k.Vrednost))
                              || Drugacna(_kljukicaLom, _izbrane, "NI_JASEK", "1")
                              || Drugacna(_kljukicaFiksna, _izbrane, "KD_FIKSNA", "1")
                              || (_panelPloskev != null && Ploskev.Zapisi(PloskveIzVrstic(out _) ?? new List<Ploskev>()) != _zacPloskve);
        // No answer means nothing to ask about, and the window closes without a chosen action.
        if (!spremenjeno) return;
        // No closes without applying the form; Yes applies it, stays open if that fails, and
        // records Zapri with the current handles.
        var odgovor = MessageBox.Show(this, "Shranim spremembe podatkov kanala v risbo?", "GALTALIO", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (odgovor == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (odgovor == MessageBoxResult.Yes)
        {
            if (!Prevzemi()) { e.Cancel = true; return; }
            Dejanje = DejanjeKanala.Zapri;
            IzbraniRocaji = _izbrane.Select(p => p.Rocaj).ToList();
        }
    }

    /// <summary>
    /// The labels dialog starts from _oznakeT and _oznakeC; on OK its results are kept and the
    /// dialog ends with Oznake, which also applies the form.
    /// </summary>
    private void Oznake_Click(object sender, RoutedEventArgs e)
    {
        var okno = new OznakeOkno("KANAL", _oznakeT, _oznakeC) { Owner = this };
        if (okno.ShowDialog() != true) return;
        OznakeTocke = okno.Tocke; OznakeCevi = okno.Cevi;
        Koncaj(DejanjeKanala.Oznake);
    }

    /// <summary>
    /// Each button ends the dialog through Koncaj with its own action.
    /// </summary>
    private void Izberi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Izberi);
    private void Pokazi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Pokazi);
    private void Vrini_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Vrini);
    private void Premakni_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Premakni);
    private void Odstrani_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Odstrani);
    private void Nadaljuj_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Nadaljuj);
    private void Obrni_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Obrni);
    private void Racun_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Racun);
    private void Osvezi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Osvezi);
    private void Napisi_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Napisi);
    private void IzvozGis_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.IzvozGis);
    private void Profil_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Profil);
    private void Profili_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Profili);
    private void Zapri_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Zapri);
    private void MinNakloni_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.MinNakloni);
    private void Preklici_Click(object sender, RoutedEventArgs e) => Koncaj(DejanjeKanala.Preklici);

    // --- Gradniki obrazca ---

    private StackPanel Kartica(string naslov)
    {
        // Adds a styled card at the bottom of Obrazec and returns its inner panel; cards appear in
        // creation order.
        var box = new StackPanel();
        var n = new TextBlock { Text = naslov };
        n.SetResourceReference(StyleProperty, "NaslovRazdelka");
        box.Children.Add(n);
        var okvir = new Border { Child = box, Margin = new Thickness(0, 0, 0, 10) };
        okvir.SetResourceReference(StyleProperty, "Kartica");
        Obrazec.Children.Add(okvir);
        return box;
    }

    private static TextBlock Naslovek(string besedilo)
    {
        var tb = new TextBlock { Text = besedilo };
        tb.SetResourceReference(StyleProperty, "Naslovek");
        return tb;
    }

    private static TextBlock Opomba(string besedilo)
    {
        // Small, dimmed, wrapped note in the theme text colour.
        var tb = new TextBlock { Text = besedilo, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        return tb;
    }

    /// <summary>
    /// Chip radio button; the value travels in Tag, and GroupName ties chips of one kind together.
    /// </summary>
    private RadioButton Cip(string besedilo, string vrednost, string skupina, bool izbran)
    {
        var b = new RadioButton { Content = besedilo, Tag = vrednost, GroupName = skupina, IsChecked = izbran };
        b.SetResourceReference(StyleProperty, "Izbirnik");
        return b;
    }

    /// <summary>
    /// Labelled text box registered in _polja. Shows the common value of kljuc over the targets,
    /// with "." turned into "," for numbers; when values differ the box stays empty and the hint
    /// reads "različno". The hint shows only while the box is empty.
    /// </summary>
    private FrameworkElement Polje(string kljuc, string oznaka, bool stevilsko, double sirina, string namigPrazno, string pomoc, List<PostavkaKanala> cilj = null)
    {
        string skupna = Skupna(kljuc, cilj);
        bool razlicne = Razlicne(kljuc, cilj);
        string prikaz = stevilsko ? skupna.Replace('.', ',') : skupna;
        var box = new StackPanel { Margin = new Thickness(0, 0, 14, 4) };
        box.Children.Add(Naslovek(oznaka));
        var mreza = new Grid { Width = sirina, HorizontalAlignment = HorizontalAlignment.Left };
        var vnos = new TextBox { Text = prikaz, ToolTip = pomoc };
        vnos.SetResourceReference(StyleProperty, "Polje");
        if (stevilsko) vnos.TextAlignment = TextAlignment.Right;
        var namig = new TextBlock { Text = razlicne ? "različno" : namigPrazno, IsHitTestVisible = false, Opacity = 0.45, FontStyle = FontStyles.Italic,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 9, 0), HorizontalAlignment = stevilsko ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Visibility = prikaz == "" ? Visibility.Visible : Visibility.Collapsed };
        namig.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        vnos.TextChanged += (o, e) => { namig.Visibility = string.IsNullOrEmpty(vnos.Text) ? Visibility.Visible : Visibility.Collapsed; };
        mreza.Children.Add(vnos);
        mreza.Children.Add(namig);
        box.Children.Add(mreza);
        // Zacetna is the displayed text, so Prevzemi detects any edit, including clearing a shown
        // value.
        _polja.Add(new PoljeObrazca { Kljuc = kljuc, Oznaka = oznaka, Stevilsko = stevilsko, Vnos = vnos, Zacetna = prikaz, Cilj = cilj });
        return box;
    }

    /// <summary>
    /// Appends a label/value row: column 0 holds the label, column 2 the value, column 1 being the
    /// gap.
    /// </summary>
    private static void Vrstica(Grid mreza, string oznaka, string vrednost)
    {
        int i = mreza.RowDefinitions.Count;
        mreza.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var o = new TextBlock { Text = oznaka, Margin = new Thickness(0, 2, 0, 2) };
        o.Opacity = 0.7;
        o.SetResourceReference(TextBlock.ForegroundProperty, "BesediloTiho");
        var v = new TextBlock { Text = vrednost, Margin = new Thickness(0, 2, 0, 2), FontWeight = FontWeights.SemiBold };
        v.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        Grid.SetRow(o, i); Grid.SetRow(v, i); Grid.SetColumn(v, 2);
        mreza.Children.Add(o); mreza.Children.Add(v);
    }

    /// <summary>
    /// Error messages are red; others use the theme text colour.
    /// </summary>
    private void Pokazi(string besedilo, bool napaka)
    {
        Sporocilo.Text = besedilo;
        if (napaka) Sporocilo.Foreground = Rdeca; else Sporocilo.SetResourceReference(TextBlock.ForegroundProperty, "Besedilo");
        Sporocilo.Visibility = Visibility.Visible;
    }
}
