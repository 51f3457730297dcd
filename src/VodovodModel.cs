/*
 * Each PostavkaVodovoda wraps one node or pipe whose data lives in the case-insensitive dictionary
 * P. Derived properties read P through Vrednost. Nastavi edits P and drops every computed _IZR
 * result. Osvezi rebuilds Naziv and Opis through VodovodJedro and raises change notifications for
 * bound views. VodovodJedro holds the static tables of node types, materials and diameters, builds
 * pipe labels and descriptions, sorts items by line, group and name, and finds the next free
 * V-number label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>Postavka vodovoda (vozlišče ali vod). Vsi podatki so v <see cref="P"/>; <see cref="Naziv"/> in <see cref="Opis"/> se osvežita z <see cref="Osvezi"/>.</summary>
    public sealed class PostavkaVodovoda : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by the Naziv, Opis and Spremenjeno setters and by Osvezi; the other
        /// properties do not notify when they change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _spremenjeno;
        private string _naziv = "";
        private string _opis = "";

        /// <summary>
        /// A null assignment is stored as an empty string, so readers of Naziv and Opis never get
        /// null.
        /// </summary>
        public string Naziv { get => _naziv; set { _naziv = value ?? ""; Javi(nameof(Naziv)); } }
        public string Opis { get => _opis; set { _opis = value ?? ""; Javi(nameof(Opis)); } }
        public double Dolzina { get; set; }
        public int Vodov { get; set; }
        /// <summary>
        /// Nastavi sets this to true only when a value actually changes; an unchanged value leaves
        /// the flag as it was.
        /// </summary>
        public bool Spremenjeno { get => _spremenjeno; set { _spremenjeno = value; Javi(nameof(Spremenjeno)); } }

        public string Rocaj { get; set; } = "";
        public string Vrsta { get; set; } = "";
        /// <summary>
        /// The case-insensitive comparer makes "dn" and "DN" the same key for Vrednost, Nastavi and
        /// the _IZR checks.
        /// </summary>
        public Dictionary<string, string> P { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string OdIme { get; set; } = "";
        public string DoIme { get; set; } = "";
        public string OdRocaj { get; set; } = "";
        public string DoRocaj { get; set; } = "";
        /// <summary>
        /// Nodes have no VOD key of their own, so Vod takes the line label for a node from here
        /// instead of from P.
        /// </summary>
        public string VodVozlisca { get; set; } = "";

        public bool JeVozlisce => Vrsta == "VOZLISCE";
        /// <summary>
        /// For a node, an empty TIP counts as "VOZLISCE"; a pipe always gets an empty string.
        /// </summary>
        public string Tip => JeVozlisce ? string.IsNullOrEmpty(Vrednost("TIP")) ? "VOZLISCE" : Vrednost("TIP") : "";
        /// <summary>
        /// A pipe is a pump when CRP_Q and CRP_H are both set, or when CRP_KRIVULJA is set, because
        /// &amp;&amp; binds tighter than ||; a node is never a pump.
        /// </summary>
        public bool JeCrpalka => !JeVozlisce && (Vrednost("CRP_Q") != "" && Vrednost("CRP_H") != "" || Vrednost("CRP_KRIVULJA") != "");
        public string Kontrola => Vrednost("KONTROLA_IZR");
        /// <summary>
        /// True as soon as any key ends in _IZR, in any letter case.
        /// </summary>
        public bool ImaRezultat => P.Keys.Any(k => k.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The ?? guard keeps Vod non-null even if VodVozlisca was assigned null.
        /// </summary>
        public string Vod => JeVozlisce ? VodVozlisca ?? "" : Vrednost("VOD");
        public string VodPrikaz => Vod == "" ? "Brez oznake voda" : "Vod " + Vod;
        /// <summary>
        /// Grouping is by line label, so every item of the same line falls in the same group.
        /// </summary>
        public string Skupina => VodPrikaz;

        /// <summary>
        /// Pipes are orange when they are pumps and blue otherwise. Nodes are coloured by Tip, and
        /// a plain node or any unlisted type gets grey.
        /// </summary>
        public string Barva => !JeVozlisce ? JeCrpalka ? "#FFB454" : "#4EA1FF" : Tip == "HIDRANT" ? "#E06C5A" : Tip == "PRIKLJUCEK" ? "#4EA1FF" : Tip == "VODOHRAN" ? "#3FC1D9" : Tip == "VODOMER" ? "#B48CFF" : Tip == "HIDROPOSTAJA" ? "#FFB454" : Tip == "ZRACNIK" ? "#7FD18B" : Tip == "BLATNIK" ? "#C49A6C" : "#8C949E";

        /// <summary>
        /// A missing key and a null value both come back as "", so callers test against "" rather
        /// than null.
        /// </summary>
        public string Vrednost(string kljuc) => P.TryGetValue(kljuc, out var v) ? v ?? "" : "";

        private void Javi(string ime) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));

        /// <summary>Osveži naziv, opis in izpeljane lastnosti.</summary>
        public void Osvezi()
        {
            // Naziv and Opis read OdIme, DoIme, Dolzina and Vodov, so these must be filled in
            // before calling Osvezi, or the text will show "?" or "brez voda".
            Naziv = VodovodJedro.Naziv(this);
            Opis = VodovodJedro.Opis(this);
            // Kontrola, Skupina, VodPrikaz and Barva are computed and have no setters, so they are
            // announced here by hand to make bound views read them again.
            Javi(nameof(Kontrola)); Javi(nameof(Skupina)); Javi(nameof(VodPrikaz)); Javi(nameof(Barva));
        }

        /// <summary>Nastavi parameter, pobriše rezultate izračuna in označi postavko kot spremenjeno.</summary>
        public void Nastavi(string kljuc, string vrednost)
        {
            // A null value compares as "", so clearing a key that is already missing returns early
            // and does not mark the item as changed.
            if (Vrednost(kljuc) == (vrednost ?? "")) return;
            // An empty value removes the key instead of storing "", which keeps P in line with
            // Vrednost treating a missing key as "".
            if (string.IsNullOrEmpty(vrednost)) P.Remove(kljuc); else P[kljuc] = vrednost;
            // Every edit drops all _IZR keys, because results computed from the old parameters no
            // longer hold.
            BrisiRezultate();
            Spremenjeno = true;
        }

        /// <summary>Pobriše vse parametre z rezultati izračuna (končnica _IZR).</summary>
        public void BrisiRezultate()
        {
            // The keys are copied with ToList first, because removing entries while enumerating
            // P.Keys itself would throw.
            foreach (var k in P.Keys.Where(k => k.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase)).ToList()) P.Remove(k);
        }
    }

    public static class VodovodJedro
    {
        /// <summary>
        /// These eight names match the values Tip can take and the node block suffixes.
        /// </summary>
        public static readonly string[] Tipi = { "VOZLISCE", "HIDRANT", "VODOMER", "PRIKLJUCEK", "VODOHRAN", "ZRACNIK", "BLATNIK", "HIDROPOSTAJA" };
        public static readonly string[] Materiali = { "PE", "NL", "JEKLO" };

        /// <summary>
        /// For PE the DN is the outside diameter: Zunanji returns it unchanged and OznakaCevi
        /// prints it after "d".
        /// </summary>
        public static readonly int[] PremeriPe = { 32, 40, 50, 63, 75, 90, 110, 125, 140, 160, 180, 200, 225, 250, 280, 315, 355, 400 };
        /// <summary>
        /// The SDR17 list is the PE list without 32, 40 and 50; Premeri returns it only for class
        /// SDR17.
        /// </summary>
        public static readonly int[] PremeriSdr17 = { 63, 75, 90, 110, 125, 140, 160, 180, 200, 225, 250, 280, 315, 355, 400 };
        public static readonly int[] PremeriNl = { 80, 100, 125, 150, 200, 250, 300, 350, 400, 450, 500, 600 };

        /// <summary>Zunanji premeri cevi iz nodularne litine po DN.</summary>
        public static readonly Dictionary<int, double> NlDe = new() { { 80, 98 }, { 100, 118 }, { 125, 144 }, { 150, 170 }, { 200, 222 }, { 250, 274 }, { 300, 326 }, { 350, 378 }, { 400, 429 }, { 450, 480 }, { 500, 532 }, { 600, 635 } };

        /// <summary>Zunanji premer cevi glede na material in nazivni premer.</summary>
        public static double Zunanji(string material, double dn)
        {
            // A null material counts as PE, and the upper-casing lets "pe" or "nl" match.
            var m = (material ?? "PE").ToUpperInvariant();
            if (m == "PE" || m == "") return dn;
            // The DN is rounded to an int and looked up in NlDe, so 150 gives 170. A DN outside
            // the table, such as 175, falls back to 175 × 1.15 = 201.25.
            if (m == "NL") return NlDe.TryGetValue((int)Math.Round(dn), out var nz) ? nz : dn * 1.15;
            // Every other material, including JEKLO, gets 5% added, so DN 100 gives 105.
            return dn * 1.05;
        }

        public static string ImeTipa(string tip) => tip == "HIDRANT" ? "Hidrant" : tip == "PRIKLJUCEK" ? "Priključek" : tip == "VODOHRAN" ? "Vodohran" : tip == "VODOMER" ? "Vodomerni jašek" : tip == "ZRACNIK" ? "Zračnik" : tip == "BLATNIK" ? "Blatnik" : tip == "HIDROPOSTAJA" ? "Hidropostaja" : "Vozlišče";
        public static string ImeSkupine(string tip) => tip == "HIDRANT" ? "Hidranti" : tip == "PRIKLJUCEK" ? "Priključki (viri)" : tip == "VODOHRAN" ? "Vodohrani (viri)" : tip == "VODOMER" ? "Vodomerni jaški" : tip == "ZRACNIK" ? "Zračniki" : tip == "BLATNIK" ? "Blatniki" : tip == "HIDROPOSTAJA" ? "Hidropostaje" : "Vozlišča";

        /// <summary>
        /// Within one line, source nodes come first: PRIKLJUCEK 0, VODOHRAN and HIDROPOSTAJA 1,
        /// HIDRANT 2, VODOMER 3, other nodes 4, ordinary pipes 5, pumps 9.
        /// </summary>
        public static int RedSkupine(PostavkaVodovoda p) => p.JeVozlisce ? p.Tip == "PRIKLJUCEK" ? 0 : p.Tip == "VODOHRAN" ? 1 : p.Tip == "HIDROPOSTAJA" ? 1 : p.Tip == "HIDRANT" ? 2 : p.Tip == "VODOMER" ? 3 : 4 : !p.JeCrpalka ? 5 : 9;

        /// <summary>Razpoložljivi premeri za material in razred.</summary>
        public static IList<int> Premeri(string material, string razred) =>
            material == "PE" ? (razred == "SDR17" ? PremeriSdr17 : PremeriPe) :
            material == "NL" ? PremeriNl : Array.Empty<int>();

        /// <summary>
        /// An empty MATERIAL counts as PE and an empty RAZRED as SDR11, which gives labels like
        /// "PE100 d110 SDR11". NL gives "NL DN150", and every other material is labelled "Jeklo"; a
        /// missing DN shows as "?".
        /// </summary>
        public static string OznakaCevi(PostavkaVodovoda o)
        {
            var m = string.IsNullOrEmpty(o.Vrednost("MATERIAL")) ? "PE" : o.Vrednost("MATERIAL").ToUpperInvariant();
            var dn = o.Vrednost("DN");
            return m == "PE" ? "PE100 d" + (dn == "" ? "?" : dn) + " " + (o.Vrednost("RAZRED") == "" ? "SDR11" : o.Vrednost("RAZRED"))
                             : (m == "NL" ? "NL" : "Jeklo") + " DN" + (dn == "" ? "?" : dn);
        }

        /// <summary>
        /// A pipe is named after its end nodes with "?" for an unknown end, for example "V1 – ?".
        /// </summary>
        public static string Naziv(PostavkaVodovoda p) => p.JeVozlisce
            ? string.IsNullOrEmpty(p.Vrednost("IME")) ? "(brez imena)" : p.Vrednost("IME")
            : (p.OdIme == "" ? "?" : p.OdIme) + " – " + (p.DoIme == "" ? "?" : p.DoIme);

        /// <summary>
        /// Collects the description parts in a fixed order and joins them with " · ", so an empty
        /// value simply leaves its part out.
        /// </summary>
        public static string Opis(PostavkaVodovoda p)
        {
            var deli = new List<string>();
            if (p.JeVozlisce)
            {
                deli.Add(ImeTipa(p.Tip));
                if (p.Tip == "PRIKLJUCEK" && p.Vrednost("P_BAR") != "") deli.Add(Lepo(p.Vrednost("P_BAR"), 2) + " bar");
                if (p.Tip == "VODOHRAN" && p.Vrednost("GLADINA_MIN") != "") deli.Add("gladina " + Lepo(p.Vrednost("GLADINA_MIN"), 2) + " – " + Lepo(p.Vrednost("GLADINA_MAX"), 2));
                // A VODOMER without DN_JASKA shows as "DN 1000".
                if (p.Tip == "VODOMER") deli.Add("DN " + (p.Vrednost("DN_JASKA") == "" ? "1000" : Lepo(p.Vrednost("DN_JASKA"), 0)));
                // In KRIVULJA mode the curve is shown if present, and otherwise the pump Q and H.
                // Any other mode shows the outlet pressure HP_P_IZH, or "brez nastavitve" when
                // that is empty.
                if (p.Tip == "HIDROPOSTAJA") deli.Add(p.Vrednost("HP_NACIN") == "KRIVULJA" ? (p.Vrednost("HP_KRIVULJA") != "" ? "krivulja " + p.Vrednost("HP_KRIVULJA").Replace(";", "; ") : "črpalka Q " + Lepo(p.Vrednost("HP_Q"), 1) + " l/s, H " + Lepo(p.Vrednost("HP_H"), 1) + " m") : p.Vrednost("HP_P_IZH") != "" ? "izstopni tlak " + Lepo(p.Vrednost("HP_P_IZH"), 2) + " bar" : "brez nastavitve");
                if (p.Vrednost("DVIG_IZR") != "") deli.Add("dvig " + Lepo(p.Vrednost("DVIG_IZR"), 1) + " m");
                if (p.Vrednost("P_SES_IZR") != "") deli.Add("p pred " + Lepo(p.Vrednost("P_SES_IZR"), 2) + " bar");
                if (p.Vrednost("PE") != "") deli.Add(Lepo(p.Vrednost("PE"), 0) + " PE");
                // For a HIDROPOSTAJA the computed pressure is labelled "p za", pairing it with the
                // "p pred" of P_SES_IZR.
                if (p.Vrednost("P_IZR") != "") deli.Add((p.Tip == "HIDROPOSTAJA" ? "p za " : "p ") + Lepo(p.Vrednost("P_IZR"), 2) + " bar");
                if (p.Vrednost("P_POZAR_IZR") != "") deli.Add("požar " + Lepo(p.Vrednost("P_POZAR_IZR"), 2) + " bar");
                if (p.Vodov == 0) deli.Add("brez voda");
            }
            else
            {
                // For a pump pipe, a set curve takes precedence over the Q and H values.
                deli.Add(!p.JeCrpalka ? OznakaCevi(p) : p.Vrednost("CRP_KRIVULJA") != "" ? "črpalka, krivulja " + p.Vrednost("CRP_KRIVULJA").Replace(";", "; ") : "črpalka Q " + Lepo(p.Vrednost("CRP_Q"), 1) + " l/s, H " + Lepo(p.Vrednost("CRP_H"), 1) + " m");
                deli.Add("L " + KanalJedro.Lepo(p.Dolzina, 1) + " m");
                // The leading minus is trimmed, so the speed is shown as a magnitude.
                if (p.Vrednost("V_IZR") != "") deli.Add("v " + Lepo(p.Vrednost("V_IZR").TrimStart('-'), 2) + " m/s");
                // An empty end name means that end of the pipe did not land on a node.
                if (p.OdIme == "" || p.DoIme == "") deli.Add("konec ni na vozlišču");
            }
            return string.Join(" · ", deli);
        }

        /// <summary>Število v besedilu lepo zaokroži; sicer vrne besedilo nespremenjeno.</summary>
        public static string Lepo(string s, int dec) => KanalJedro.Stevilo(s) is double d ? KanalJedro.Lepo(d, dec) : s;

        /// <summary>
        /// Items without a line label go last. The rest are ordered by line label with
        /// KanalJedro.PrimerjajImena, then by RedSkupine, then by Naziv.
        /// </summary>
        public static List<PostavkaVodovoda> Razvrsti(IEnumerable<PostavkaVodovoda> vse) => vse
            .OrderBy(p => p.Vod == "" ? 1 : 0).ThenBy(p => p.Vod, Comparer<string>.Create(KanalJedro.PrimerjajImena))
            .ThenBy(RedSkupine).ThenBy(p => p.Naziv, Comparer<string>.Create(KanalJedro.PrimerjajImena)).ToList();

        /// <summary>Naslednja prosta oznaka voda oblike V1, V2, …</summary>
        public static string NaslednjiVod(IEnumerable<string> obstojeci)
        {
            // Only labels made of 'V' or 'v' followed only by digits are counted; the largest
            // number plus one is used. For example, {"V1", "V3", "X2", "V"} gives 4, and an empty
            // or null input gives 1.
            var n = (obstojeci ?? Array.Empty<string>()).Where(i => i != null && i.Length > 1 && (i[0] == 'V' || i[0] == 'v') && i.Skip(1).All(char.IsDigit))
                .Select(i => int.Parse(i.Substring(1), CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max() + 1;
            return "V" + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each entry pairs a row key with its display label.
        /// </summary>
        public static readonly string[][] VrsticeProfila = {
            new[] { "IME", "Ime vozlišča" }, new[] { "STACIONAZA", "Stacionaža" }, new[] { "TEREN", "Kota terena" },
            new[] { "KOTA", "Kota osi cevi" }, new[] { "POKRITJE", "Pokritje temena" }, new[] { "RAZDALJA", "Razdalja med vozlišči" },
            new[] { "SKUPAJ", "Skupna dolžina" }, new[] { "CEV", "Cev" }, new[] { "PRETOK", "Pretok Qh,max" },
            new[] { "HITROST", "Hitrost" }, new[] { "TLAK", "Tlak Qh,max" }, new[] { "TLAK_POZAR", "Tlak pri požaru" }, new[] { "PARCELE", "Parcele presečišča" },
            new[] { "KOTIRANJE", "Kote v diagramu (globina temena, dolžina)" },
            new[] { "TLACNE", "Tlačne črte (Qh,max, požar, mirovanje)" },
            new[] { "TLACNE_ZAMIK", "Tlačne črte tik nad terenom (niso v merilu, kota in tlak napisana)" },
            new[] { "KRIZANJA", "Križanja z GJI in vodotoki" },
            new[] { "KRIZANJA_KOT", "Kot križanja ob napisu (pod 45° rdeče, 36. člen)" },
            new[] { "LETEV_CRTA", "Višinsko merilo kot črta s kotami (namesto stolpca)" },
        };
    }
}
