/*
 * Collects settings in a dialog for computing area-weighted mean curve numbers per catchment, and
 * does that computation. HidroJedro.Tabela and HidroJedro.Povodja read the driver output into a
 * TabelaCn and a list of PovodjeCn. Preracunaj then groups each catchment's area by land use and
 * soil group, takes the table CN or a manual override, and averages them into CN(II), CN(I) and
 * CN(III). Vrstice and the CN values are set only inside Preracunaj, so edits to NovaSkupina or
 * PopravkiCn show up only after another call. Popravki writes the accepted manual edits back out
 * as JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Galtalio
{
    /// Pogovorno okno za računanje preglednice srednjih krivilnih števil (srafura + tabele).
    public partial class HidroCnOkno : Window
    {
        /// <summary>
        /// The settings object is read when the dialog opens, and written only when Izracunaj_Click
        /// accepts every input.
        /// </summary>
        private readonly NastavitveCn _n;

        /// <summary>
        /// likov is used only in the intro text.
        /// </summary>
        public HidroCnOkno(NastavitveCn n, int likov)
        {
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Icon = Znak.Slika(32, Znak.Modra);
            _n = n ?? new NastavitveCn();
            Uvod.Text = "Izbranih zaprtih likov: " + likov
                + ". Raba MKGP in tla ARSO se prenesejo za njihovo ovojnico; ime povodja je besedilo v liku ali Povodje N.";
            // The item whose Tag equals the saved AMC is selected, and a missing saved value
            // counts as "II". If no tag matches, the second item is selected.
            foreach (ComboBoxItem item in IzbiraAmc.Items)
                if ((string)item.Tag == (_n.Amc ?? "II"))
                    IzbiraAmc.SelectedItem = item;
            if (IzbiraAmc.SelectedItem == null)
                IzbiraAmc.SelectedIndex = 1;
            KljukicaPozidano.IsChecked = _n.NatancnejePozidano;
            PoljeUvoz.Text = _n.UvozTal ?? "";
            PoljePolje.Text = string.IsNullOrWhiteSpace(_n.PoljeUvoza) ? "HSG" : _n.PoljeUvoza;
            KljukicaPedo25.IsChecked = _n.Pedo25;
            KljukicaDpk250.IsChecked = _n.Dpk250;
            KljukicaIah.IsChecked = _n.Iah;
            KljukicaSrafure.IsChecked = _n.Srafure;
            KljukicaTabela.IsChecked = _n.Tabela;
            KljukicaXlsx.IsChecked = _n.Xlsx;
            KljukicaBesedilo.IsChecked = _n.Besedilo;
            // The value is formatted with a point and then shown with a comma, so 2.5 shows as
            // "2,5" and 3 as "3,0". Stevilo turns the comma back when the value is read.
            PoljePisava.Text = _n.Pisava.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture)
                .Replace('.', ',');
        }

        private void Prebrskaj_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Sloj hidroloških skupin tal",
                Filter = "Shapefile (*.shp)|*.shp|GeoJSON (*.geojson;*.json)|*.geojson;*.json"
            };
            // The picker opens in the folder of the current path when one is typed.
            if (!string.IsNullOrWhiteSpace(PoljeUvoz.Text))
                dialog.InitialDirectory = Path.GetDirectoryName(PoljeUvoz.Text);
            if (dialog.ShowDialog(this) == true)
                PoljeUvoz.Text = dialog.FileName;
        }

        private void Pocisti_Click(object sender, RoutedEventArgs e)
        {
            PoljeUvoz.Text = "";
        }

        /// <summary>
        /// The checks run in a fixed order. Each failure shows a message and returns before any
        /// setting is written, so a rejected click leaves _n unchanged.
        /// </summary>
        private void Izracunaj_Click(object sender, RoutedEventArgs e)
        {
            // Both "2,5" and "2.5" parse as 2.5.
            double? pisava = HidroJedro.Stevilo(PoljePisava.Text);
            if (pisava == null || pisava <= 0 || pisava > 100)
            {
                Napaka("Višina pisave mora biti število med 0 in 100 m.");
                return;
            }
            string uvoz = (PoljeUvoz.Text ?? "").Trim();
            if (uvoz != "" && !File.Exists(uvoz))
            {
                Napaka("Datoteke sloja tal ni: " + uvoz);
                return;
            }
            if (uvoz != "" && string.IsNullOrWhiteSpace(PoljePolje.Text))
            {
                Napaka("Vpiši ime polja s skupino tal (npr. HSG).");
                return;
            }
            // At least one soil source is needed: either an import file or one of the three source
            // checkboxes.
            if (uvoz == "" && KljukicaPedo25.IsChecked != true
                && KljukicaDpk250.IsChecked != true && KljukicaIah.IsChecked != true)
            {
                Napaka("Izberi vsaj en vir skupin tal.");
                return;
            }
            var item = IzbiraAmc.SelectedItem as ComboBoxItem;
            // When no item is selected, the AMC falls back to "II".
            _n.Amc = item?.Tag as string ?? "II";
            _n.NatancnejePozidano = KljukicaPozidano.IsChecked == true;
            _n.UvozTal = uvoz;
            _n.PoljeUvoza = PoljePolje.Text.Trim();
            _n.Pedo25 = KljukicaPedo25.IsChecked == true;
            _n.Dpk250 = KljukicaDpk250.IsChecked == true;
            _n.Iah = KljukicaIah.IsChecked == true;
            _n.Srafure = KljukicaSrafure.IsChecked == true;
            _n.Tabela = KljukicaTabela.IsChecked == true;
            _n.Xlsx = KljukicaXlsx.IsChecked == true;
            _n.Besedilo = KljukicaBesedilo.IsChecked == true;
            _n.Pisava = pisava.Value;
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }

        /// <summary>
        /// The message becomes visible and stays visible, because nothing in this class hides it
        /// again.
        /// </summary>
        private void Napaka(string s)
        {
            Sporocilo.Text = s;
            Sporocilo.Visibility = Visibility.Visible;
        }
    }

    /// Del ene rabe v povodju: raba, HSG, površina, opis lika in deleži skupin tal.
    public sealed class DelCn
    {
        public string Id = "";
        public string Raba = "";
        public string Opis = "";
        /// <summary>
        /// Keys are soil group names and values are fractions of the part's area. An empty
        /// dictionary means no soil data.
        /// </summary>
        public Dictionary<string, double> Delezi = new Dictionary<string, double>();
        public string Hsg = "";
        public double Povrsina;
        public string VirTal = "";
        public string OpisTal = "";
        /// <summary>
        /// Only "A" to "D" counts as a manual group (see HidroJedro.Delezi). Any other value is
        /// ignored.
        /// </summary>
        public string NovaSkupina = "";
        public string Razlog = "";

        /// <summary>
        /// Groups are sorted by name and shown as whole percents, so {B:0.6, A:0.35} gives "A 35 %,
        /// B 60 %".
        /// </summary>
        public string OpisDelezev
        {
            get
            {
                return Delezi.Count == 0
                    ? "brez podatka"
                    : string.Join(", ", Delezi.OrderBy(p => p.Key)
                        .Select(p => p.Key + " " + (p.Value * 100).ToString("0",
                            System.Globalization.CultureInfo.InvariantCulture) + " %"));
            }
        }
    }

    /// Ena vrstica preglednice: raba + HSG + površina + delež + CN.
    public sealed class VrsticaCn
    {
        public string Kljuc = "";          // raba|HSG
        public string Raba = "";
        public string Opis = "";
        public string Hsg = "";
        public double Povrsina;
        public double Delez;
        public double? CnTabela;
        public double? Cn;                 // dejansko rabljeni (tabela ali popravljen)
        /// <summary>
        /// Rocno is true when a valid entry in PopravkiCn replaced the table value.
        /// </summary>
        public bool Rocno;
    }

    /// Ročni popravek CN posamezne rabe in skupine.
    public sealed class PopravekCn
    {
        public double Vrednost;
        public string Razlog = "";
    }

    /// Povodje z deli, vrsticami preglednice, CN(I/II/III) in pokritostjo s podatki o tleh.
    public sealed class PovodjeCn
    {
        public string Ime = "";
        public List<DelCn> Deli = new List<DelCn>();
        /// <summary>
        /// The area comes from the driver output. It is the denominator for each row's Delez and
        /// for PokritostTal.
        /// </summary>
        public double Povrsina;
        /// <summary>
        /// The keys use the VrsticaCn.Kljuc form, such as "use|B", or "use|-" when there is no soil
        /// group.
        /// </summary>
        public Dictionary<string, PopravekCn> PopravkiCn = new Dictionary<string, PopravekCn>();
        public List<VrsticaCn> Vrstice = new List<VrsticaCn>();
        public double? CnII;
        public double? CnI, CnIII;         // iz CN(II)
        public double PokritostTal;        // delež površine z znano skupino tal
    }

    /// Razčlenitev izhoda gonilnika (JSON), izračun srednjega CN in oblikovanje števil.
    public static class HidroJedro
    {
        public static readonly string[] Skupine = { "A", "B", "C", "D" };

        /// Veljavni razpon CN: 30–100.
        public const double NajmanjCn = 30;
        public const double NajvecCn = 100;

        /// Tabela krivilnih števil iz izhoda gonilnika.
        public sealed class TabelaCn
        {
            public Dictionary<string, string> Opisi = new Dictionary<string, string>();
            public Dictionary<string, Dictionary<string, double>> Cn =
                new Dictionary<string, Dictionary<string, double>>();

            /// Vrednost za raba+HSG ali null, če je v tabeli ni.
            public double? Vrednost(string kljuc, string skupina)
            {
                // An empty group returns null. Rows without soil data therefore get no table CN
                // and drop out of the weighted mean.
                if (string.IsNullOrEmpty(skupina)) return null;
                Dictionary<string, double> vrstica;
                if (!Cn.TryGetValue(kljuc ?? "", out vrstica)) return null;
                double v;
                return vrstica.TryGetValue(skupina, out v) ? (double?)v : null;
            }

            public string Opis(string kljuc)
            {
                string o;
                // A use missing from the table gets a generated description, and the key "BREZ"
                // gets its own text.
                return Opisi.TryGetValue(kljuc ?? "", out o) ? o :
                    (kljuc == "BREZ" ? "brez podatka o rabi" : "raba " + kljuc + " (ni v tabeli)");
            }
        }

        /// Tabela CN iz izhoda gonilnika.
        public static TabelaCn Tabela(Jv izhod)
        {
            var t = new TabelaCn();
            Jv tabela;
            // Without "tabela_cn" the table is empty, so every later lookup returns null.
            if (!izhod.Dobi("tabela_cn", out tabela)) return t;
            foreach (var raba in tabela.Pari())
            {
                t.Opisi[raba.Key] = raba.Value.NizPri("opis");
                var vrstica = new Dictionary<string, double>();
                Jv cn;
                if (raba.Value.Dobi("cn", out cn))
                    foreach (var k in cn.Pari())
                    {
                        // Entries that are not numbers are skipped, so that group has no CN for
                        // this use.
                        double? v = k.Value.Stevilo();
                        if (v != null) vrstica[k.Key] = v.Value;
                    }
                t.Cn[raba.Key] = vrstica;
            }
            return t;
        }

        public static List<PovodjeCn> Povodja(Jv izhod)
        {
            var rezultat = new List<PovodjeCn>();
            Jv povodja;
            if (!izhod.Dobi("povodja", out povodja)) return rezultat;
            foreach (Jv p in povodja.Elementi())
            {
                var povodje = new PovodjeCn { Ime = p.NizPri("ime"),
                    Povrsina = Stev(p, "povrsina") ?? 0 };
                Jv deli;
                if (p.Dobi("deli", out deli))
                    foreach (Jv d in deli.Elementi())
                    {
                        var del = new DelCn { Id = d.NizPri("id"), Raba = d.NizPri("raba"),
                            Opis = d.NizPri("opis"), Hsg = d.NizPri("hsg"),
                            Povrsina = Stev(d, "povrsina") ?? 0, VirTal = d.NizPri("vir_tal"),
                            OpisTal = d.NizPri("opis_tal") };
                        Jv delezi;
                        if (d.Dobi("delezi", out delezi))
                            foreach (var k in delezi.Pari())
                            {
                                double? v = k.Value.Stevilo();
                                if (v != null) del.Delezi[k.Key] = v.Value;
                            }
                        povodje.Deli.Add(del);
                    }
                rezultat.Add(povodje);
            }
            return rezultat;
        }

        private static double? Stev(Jv o, string kljuc)
        {
            Jv v;
            return o.Dobi(kljuc, out v) ? v.Stevilo() : null;
        }

        /// Deleži skupin tal dela; ročno izbrana skupina velja za ves del.
        public static Dictionary<string, double> Delezi(DelCn d)
        {
            // The part's own dictionary is returned, not a copy, unless a valid manual group
            // replaces it with that group at share 1.
            if (!Skupine.Contains(d.NovaSkupina)) return d.Delezi;
            return new Dictionary<string, double> { { d.NovaSkupina, 1 } };
        }

        /// Razporedi površino po kombinacijah rabe in HSG ter izračuna CN(I/II/III).
        public static void Preracunaj(PovodjeCn p, TabelaCn t)
        {
            var kombinacije = new Dictionary<Tuple<string, string>, double>();
            foreach (DelCn d in p.Deli)
            {
                Dictionary<string, double> delezi = Delezi(d);
                // brez pokritih skupin je ves del brez podatka o tleh — skupina prazna
                if (delezi.Count == 0) Pristej(kombinacije, Tuple.Create(d.Raba, ""), d.Povrsina);
                foreach (var skupina in delezi)
                    Pristej(kombinacije, Tuple.Create(d.Raba, skupina.Key),
                        d.Povrsina * skupina.Value);
            }
            // Rows are sorted ordinally by use and then by group. An empty group is sorted as "Z"
            // so that it comes after A to D.
            p.Vrstice = kombinacije
                .OrderBy(k => k.Key.Item1, StringComparer.Ordinal)
                .ThenBy(k => k.Key.Item2 == "" ? "Z" : k.Key.Item2, StringComparer.Ordinal)
                .Select(k =>
                {
                    double? tab = t.Vrednost(k.Key.Item1, k.Key.Item2);
                    var v = new VrsticaCn { Kljuc = k.Key.Item1 + "|" + (k.Key.Item2 == "" ? "-" : k.Key.Item2),
                        Raba = k.Key.Item1,
                        Opis = t.Opis(k.Key.Item1), Hsg = k.Key.Item2,
                        Povrsina = k.Value,
                        Delez = p.Povrsina > 0 ? k.Value / p.Povrsina : 0,
                        CnTabela = tab, Cn = tab };
                    PopravekCn popravek;
                    // An override outside 30–100 is ignored, and the row keeps its table value.
                    if (p.PopravkiCn.TryGetValue(v.Kljuc, out popravek) && Veljaven(popravek.Vrednost))
                    {
                        v.Cn = popravek.Vrednost; v.Rocno = true;
                    }
                    return v;
                }).ToList();

            double povrsinaSCn = p.Vrstice.Where(v => v.Cn != null).Sum(v => v.Povrsina);
            double vsota = p.Vrstice.Where(v => v.Cn != null).Sum(v => v.Povrsina * v.Cn.Value);
            // Only rows with a CN count. Rows of 6 ha at CN 70 and 4 ha at CN 80 give (420+320)/10
            // = 74. With no such rows, all three CN values are null.
            p.CnII = povrsinaSCn > 0 ? (double?)(vsota / povrsinaSCn) : null;
            if (p.CnII != null)
            {
                // For CN(II) = 80 this gives CN(I) = 336/5.36 ≈ 62.7 and CN(III) = 1840/20.4 ≈
                // 90.2.
                Tuple<double, double> amc = Amc(p.CnII.Value);
                p.CnI = amc.Item1; p.CnIII = amc.Item2;
            }
            else { p.CnI = p.CnIII = null; }
            // Coverage is the area of the parts with any soil share, over the catchment area. A 30
            // ha part with shares in a 40 ha catchment gives 0.75.
            p.PokritostTal = p.Povrsina > 0
                ? p.Deli.Where(d => Delezi(d).Count > 0).Sum(d => d.Povrsina) / p.Povrsina : 0;
        }

        private static void Pristej(Dictionary<Tuple<string, string>, double> vsote, Tuple<string, string> kljuc, double povrsina)
        {
            double dosedaj;
            // TryGetValue leaves 0 for a new key, so the first addition starts from zero.
            vsote.TryGetValue(kljuc, out dosedaj);
            vsote[kljuc] = dosedaj + povrsina;
        }

        public static bool Veljaven(double cn) { return cn >= NajmanjCn && cn <= NajvecCn; }

        /// AMC I in III iz AMC II.
        public static Tuple<double, double> Amc(double cn2)
        {
            return Tuple.Create(4.2 * cn2 / (10 - 0.058 * cn2), 23 * cn2 / (10 + 0.13 * cn2));
        }

        /// <summary>
        /// Blank text or text that does not parse returns null. A comma is treated as the decimal
        /// point.
        /// </summary>
        public static double? Stevilo(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            double d;
            return double.TryParse(s.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? (double?)d : null;
        }

        public static string Lepo(double? v, int dec)
        {
            // Numbers use the sl-SI format, so 1234.5 with dec 1 gives "1.234,5". A null value
            // gives "-".
            return v == null ? "-" : v.Value.ToString("N" + dec,
                System.Globalization.CultureInfo.GetCultureInfo("sl-SI"));
        }

        public static string Niz(string s)
        {
            var b = new System.Text.StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
        /// Popravki kot JSON: {"hsg":{id:{"vrednost":S,"razlog":R}},"cn":{povodje:{kljuc:{"vrednost":V,"razlog":R}}}}.
        public static string Popravki(IEnumerable<PovodjeCn> povodja)
        {
            var h = new List<string>();
            var c = new List<string>();
            foreach (PovodjeCn p in povodja)
            {
                // Soil edits are written only for parts with a valid manual group, keyed by part
                // Id. CN edits are written only when they fall within 30–100, grouped under the
                // catchment name.
                foreach (DelCn d in p.Deli.Where(x => Skupine.Contains(x.NovaSkupina)))
                    h.Add(Niz(d.Id) + ":{\"vrednost\":" + Niz(d.NovaSkupina) + ",\"razlog\":" + Niz(d.Razlog) + "}");
                var veljavni = p.PopravkiCn.Where(x => Veljaven(x.Value.Vrednost)).ToList();
                if (veljavni.Count > 0)
                    c.Add(Niz(p.Ime) + ":{" + string.Join(",", veljavni.Select(x =>
                        Niz(x.Key) + ":{\"vrednost\":" + x.Value.Vrednost.ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture) + ",\"razlog\":" + Niz(x.Value.Razlog) + "}")) + "}");
            }
            // With no edits the result is {"hsg":{},"cn":{}}.
            return "{\"hsg\":{" + string.Join(",", h) + "},\"cn\":{" + string.Join(",", c) + "}}";
        }

        public static string Stev(double v)
        {
            // Up to four decimals are kept with a point, so 0.123456 gives "0.1235".
            return v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
