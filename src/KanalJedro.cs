/*
 * Provides the shared sewer-channel helpers, built from plain lists, dictionaries and strings:
 * material and diameter rules per system (where "M" selects the stormwater rules and any other
 * value the F rules), operations on polylines held as lists of Tc, shaft and channel naming, and
 * tree labels. The polyline helpers feed one another: Projekcija locates the segment and point
 * that Razdeli cuts at, Zdruzi rejoins the two parts, and ZdruziDotok merges their inflow
 * attributes. Povezave matches segment ends to shafts, and Poimenuj uses its result to fill Naziv,
 * Od, Do and Opis. Razvrsti sorts on those fields, so Poimenuj has to run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galtalio
{
    /// <summary>
    /// Skupne funkcije kanalov: trasa, imena jaškov in kanalov ter opisi postavk.
    /// </summary>
    public static class KanalJedro
    {
        /// <summary>
        /// Material lists per system; Materiali returns the M list for system "M" and this list for
        /// every other value.
        /// </summary>
        public static readonly string[] MaterialiF = { "GRP", "NL", "JEKLO" };
        public static readonly string[] MaterialiM = { "GRP", "NL", "JEKLO", "BETON", "PVC" };
        public static readonly string[] MaterialiVsi =
            { "GRP", "NL", "JEKLO", "BETON", "PVC", "PP", "PE" };
        public static readonly int[] VrstaDn =
            { 110, 125, 160, 200, 250, 300, 350, 400, 500, 600, 700, 800,
              900, 1000, 1200, 1400, 1600, 1800, 2000 };

        /// <summary>Konec krivulje se šteje za vezan na jašek, če je od njega oddaljen največ toliko.</summary>
        public const double DopustPovezave = 0.05;

        /// <summary>Dopust pri izbiri s klikom.</summary>
        public const double DopustKlika = 1.0;

        /// <summary>Ali je material dovoljen v tem sistemu.</summary>
        public static bool Dovoljen(string material, string sistem)
            => Materiali(sistem).Contains(material ?? "", StringComparer.OrdinalIgnoreCase);

        /// <summary>Najmanjši premer za sistem: meteorni 300, sicer 250.</summary>
        public static int DnMin(string sistem) => sistem == "M" ? 300 : 250;

        /// <summary>
        /// The system code is compared case-sensitively, so "m" gets the F list, and Dovoljen
        /// therefore also checks against this list for "m".
        /// </summary>
        public static string[] Materiali(string sistem) => sistem == "M" ? MaterialiM : MaterialiF;

        /// <summary>Predpona imena jaška za sistem.</summary>
        public static string Predpona(string sistem) => sistem == "M" ? "MJ" : "RJ";

        /// <summary>Polno ime iz kanala in imena; če se ime začne s števko, ju loči pika (K1.1).</summary>
        public static string DolgoIme(string kanal, string ime)
        {
            // If either part is null or empty, the result is simply the other part, or an empty
            // string when both are missing.
            if (string.IsNullOrEmpty(kanal) || string.IsNullOrEmpty(ime)) return kanal + ime;
            // Examples: ("K1", "1") gives "K1.1", while ("K1", "RJ2") gives "K1RJ2".
            return char.IsDigit(ime[0]) ? kanal + "." + ime : kanal + ime;
        }

        // ------------------------------------------------------------------
        //  Trasa
        // ------------------------------------------------------------------

        /// <summary>Skupna dolžina lomljene črte.</summary>
        public static double Dolzina(IList<Tc> t)
        {
            var d = 0.0;
            // Sums the values of Do between consecutive entries, so a list with zero or one entry
            // gives 0.
            for (var i = 1; i < t.Count; i++) d += t[i - 1].Do(t[i]);
            return d;
        }

        /// <summary>Najbližja točka na krivulji k točki p: indeks daljice, točka na njej in razdalja
        /// v dolžinskih enotah.</summary>
        public static bool Projekcija(IList<Tc> t, Tc p,
            out int daljica, out Tc na, out double razdalja)
        {
            daljica = -1;
            na = p;
            razdalja = double.MaxValue;
            for (var i = 1; i < t.Count; i++)
            {
                var a = t[i - 1];
                var b = t[i];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var d2 = dx * dx + dy * dy;
                // s is the position of the foot of the perpendicular along a→b (0 at a, 1 at b); a
                // zero-length segment uses s = 0, which is a itself.
                var s = d2 <= 0 ? 0.0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2;
                // Clamping keeps q on the segment, so for a point beyond an end the nearest point
                // is that end.
                s = Math.Max(0, Math.Min(1, s));
                var q = new Tc(a.X + s * dx, a.Y + s * dy);
                var r = q.Do(p);
                // The strict < keeps the earlier segment when two segments are equally near.
                if (r < razdalja) { razdalja = r; daljica = i - 1; na = q; }
            }
            // False only when the list has fewer than two entries, since then no segment exists
            // and the outputs keep their initial values.
            return daljica >= 0;
        }

        /// <summary>Razdeli krivuljo v točki p na daljici daljica.</summary>
        public static List<Tc>[] Razdeli(IList<Tc> t, int daljica, Tc p,
            double dopust = DopustPovezave)
        {
            // The segment index must name an existing segment, 0 through Count - 2.
            if (daljica < 0 || daljica >= t.Count - 1) return null;
            // A cut within the tolerance of either end would leave an empty part, so null is
            // returned instead.
            if (p.Do(t[0]) <= dopust || p.Do(t[t.Count - 1]) <= dopust) return null;
            var gor = new List<Tc>();
            for (var i = 0; i <= daljica; i++) gor.Add(t[i]);
            // p is appended only if it does not coincide with the segment's start, so a cut
            // exactly on a vertex does not duplicate it.
            if (gor[gor.Count - 1].Do(p) > 1e-9) gor.Add(p);
            var dol = new List<Tc> { p };
            for (var i = daljica + 1; i < t.Count; i++)
            {
                // Likewise the lower part skips the segment's end when p lies on it.
                if (i == daljica + 1 && t[i].Do(p) <= 1e-9) continue;
                dol.Add(t[i]);
            }
            // A part with fewer than two entries is not a usable line, so the whole split is
            // rejected.
            if (gor.Count < 2 || dol.Count < 2) return null;
            return new[] { gor, dol };
        }

        /// <summary>Sestavi krivuljo iz dveh delov; stična točka se ne podvoji.</summary>
        public static List<Tc> Zdruzi(IList<Tc> gor, IList<Tc> dol)
        {
            var k = new List<Tc>(gor);
            for (var i = 0; i < dol.Count; i++)
            {
                // The first lower entry is dropped when it lies within DopustPovezave of the upper
                // part's end; this undoes the shared point that Razdeli puts into both parts.
                if (i == 0 && k.Count > 0 && k[k.Count - 1].Do(dol[0]) <= DopustPovezave) continue;
                k.Add(dol[i]);
            }
            return k;
        }

        /// <summary>Prišteje dotok spodnjega dela zgornjemu: PE, zaposleni, dodatni pretok in površina;
        /// ψ se uteži s površino, ploskve se združijo.</summary>
        public static void ZdruziDotok(IDictionary<string, string> gor,
                                       IDictionary<string, string> dol)
        {
            // Reads a key as a number; a missing key or unparsable text counts as 0.
            double V(IDictionary<string, string> h, string k)
            {
                string s;
                return h.TryGetValue(k, out s) ? (Stevilo(s) ?? 0) : 0;
            }
            void Nastavi(string k, double v)
            {
                // A zero total removes the key rather than storing "0".
                if (v != 0) gor[k] = Zapis(v);
                else gor.Remove(k);
            }
            Nastavi("PE", V(gor, "PE") + V(dol, "PE"));
            Nastavi("ZAPOSLENI", V(gor, "ZAPOSLENI") + V(dol, "ZAPOSLENI"));
            Nastavi("Q_DODATNI", V(gor, "Q_DODATNI") + V(dol, "Q_DODATNI"));
            // When both areas are 0 or missing, POVRSINA and PSI in gor are left unchanged.
            var pg = V(gor, "POVRSINA");
            var pd = V(dol, "POVRSINA");
            if (pg + pd > 0)
            {
                // ψ je utežen s površino obeh delov
                var psi = (V(gor, "PSI") * pg + V(dol, "PSI") * pd) / (pg + pd);
                Nastavi("POVRSINA", pg + pd);
                Nastavi("PSI", psi);
            }
            // The upper part's area entries come first, followed by the lower part's; Zapisi drops
            // entries whose area is not positive.
            var ploskve = Ploskev.Preberi(gor.TryGetValue("PLOSKVE", out var ng) ? ng : "");
            ploskve.AddRange(Ploskev.Preberi(dol.TryGetValue("PLOSKVE", out var nd) ? nd : ""));
            var niz = Ploskev.Zapisi(ploskve);
            if (niz != "") gor["PLOSKVE"] = niz;
            else gor.Remove("PLOSKVE");
        }

        /// <summary>Odstrani zaporedne podvojene točke.</summary>
        public static List<Tc> Ocisti(IEnumerable<Tc> t)
        {
            var k = new List<Tc>();
            // Only neighbouring near-coincident entries are merged; equal entries that are not
            // adjacent stay.
            foreach (var p in t) if (k.Count == 0 || k[k.Count - 1].Do(p) > 1e-6) k.Add(p);
            return k;
        }

        /// <summary>Indeks najbližjega jaška znotraj dopusta ali -1.</summary>
        public static int NajblizjiJasek(IList<Tc> jaski, Tc p, double dopust)
        {
            // The search radius shrinks to each hit, and because <= is used, a later shaft at
            // equal distance replaces an earlier one.
            var naj = -1;
            var polmer = dopust;
            for (var i = 0; i < jaski.Count; i++)
            {
                var d = jaski[i].Do(p);
                // Example: with tolerance 0.05 and distances 0.04, 0.01 and 0.01, index 2 is
                // returned.
                if (d <= polmer) { polmer = d; naj = i; }
            }
            return naj;
        }

        /// <summary>Za vsako os poišče jaška na obeh koncih.</summary>
        public static Dictionary<string, PovezavaOdseka> Povezave(
            IList<PostavkaKanala> jaski,
            IDictionary<string, Tc> polozaji,
            IDictionary<string, List<Tc>> osi)
        {
            var r = new Dictionary<string, PovezavaOdseka>(StringComparer.OrdinalIgnoreCase);
            // Every shaft handle must be present in polozaji, or the indexer throws.
            var poz = jaski.Select(j => polozaji[j.Rocaj]).ToList();
            foreach (var kv in osi)
            {
                // Axes with fewer than two entries get no entry in the result.
                if (kv.Value.Count < 2) continue;
                int odkod = NajblizjiJasek(poz, kv.Value[0], DopustPovezave);
                int kam = NajblizjiJasek(poz, kv.Value[kv.Value.Count - 1], DopustPovezave);
                // An end with no shaft within DopustPovezave gets an empty handle.
                r[kv.Key] = new PovezavaOdseka
                {
                    Od = odkod >= 0 ? jaski[odkod].Rocaj : "",
                    Do = kam >= 0 ? jaski[kam].Rocaj : "",
                };
            }
            return r;
        }

        // ------------------------------------------------------------------
        //  Imena
        // ------------------------------------------------------------------

        /// <summary>Naslednje ime kanala K1, K2, … za največjim obstoječim.</summary>
        public static string NoviKanal(IEnumerable<string> kanali) => NovoIme(kanali, "K");

        /// <summary>Naslednje ime znotraj enega kanala; vsak kanal ima svoje številčenje.</summary>
        public static string NovoImeVKanalu(IEnumerable<KeyValuePair<string, string>> kanalIme,
                                            string kanal, string predpona)
            => NovoIme((kanalIme ?? Enumerable.Empty<KeyValuePair<string, string>>())
                           .Where(p => string.Equals(p.Key ?? "", kanal ?? "",
                                                     StringComparison.OrdinalIgnoreCase))
                           .Select(p => p.Value), predpona);

        /// <summary>
        /// Takes the largest purely numeric suffix after the prefix, matched case-insensitively,
        /// and adds one. Names with other characters after the prefix or no suffix, and numbers
        /// that do not fit an int, are ignored. Example: K1, K3, Kx and K give K4, and no matches
        /// give K1.
        /// </summary>
        public static string NovoIme(IEnumerable<string> imena, string predpona)
        {
            var najv = 0;
            foreach (var ime in imena ?? Enumerable.Empty<string>())
            {
                if (ime == null || !ime.StartsWith(predpona, StringComparison.OrdinalIgnoreCase)) continue;
                var zad = ime.Substring(predpona.Length);
                if (zad.Length == 0) continue;
                int v;
                if (zad.All(char.IsDigit) && int.TryParse(zad, out v) && v > najv) najv = v;
            }
            return predpona + (najv + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Naravna primerjava imen: zaporedja števk primerja kot števila (K2 pred K10),
        /// ostale znake brez razlikovanja velikosti črk.</summary>
        public static int PrimerjajImena(string a, string b)
        {
            // Null is treated as an empty string, so null and "" compare equal.
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are removed so that 007 and 7 compare equal; after that a
                    // longer digit run is the larger number, and equal lengths compare digit by
                    // digit.
                    var x = a.Substring(i0, i - i0).TrimStart('0');
                    var y = b.Substring(j0, j - j0).TrimStart('0');
                    // Example: K2 and K10 share K, then the runs 2 and 10 have lengths 1 and 2, so
                    // K2 comes first.
                    if (x.Length != y.Length) return x.Length.CompareTo(y.Length);
                    var c0 = string.CompareOrdinal(x, y);
                    if (c0 != 0) return c0;
                    continue;
                }
                var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
            // When one name is a prefix of the other, the one with fewer characters left comes
            // first.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>Število iz besedila z decimalno piko ali vejico.</summary>
        public static double? Stevilo(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            double v;
            // A comma becomes a point, so "1,5" gives 1.5; text that uses both separators, such as
            // "1.000,5", becomes "1.000.5" and gives null.
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : null;
        }

        /// <summary>
        /// Storage form: invariant culture with at most three decimals and no trailing zeros, so
        /// 2.34567 gives "2.346" and 4.0 gives "4".
        /// </summary>
        public static string Zapis(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Display form: a fixed number of decimals with a decimal comma, so Lepo(2.5, 2) gives
        /// "2,50".
        /// </summary>
        public static string Lepo(double v, int dec)
            => v.ToString("F" + dec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                .Replace('.', ',');
        /// <summary>
        /// Gives an empty string for unparsable text, which lets Opis skip the label.
        /// </summary>
        private static string Lepo(string s, int dec)
        {
            var v = Stevilo(s);
            return v == null ? "" : Lepo(v.Value, dec);
        }

        /// <summary>Krajši opis postavke v drevesu: za jašek vrednosti, za odsek material, DN in padec.</summary>
        public static string Opis(PostavkaKanala p)
        {
            var d = new List<string>();
            if (p.JeJasek)
            {
                if (p.Vrednost("DN_JASKA") != "") d.Add("DN " + p.Vrednost("DN_JASKA"));
                // An entered value takes precedence over the computed _IZR value.
                var kp = p.Vrednost("KP") != "" ? p.Vrednost("KP") : p.Vrednost("KP_IZR");
                if (kp != "") d.Add("KP " + Lepo(kp, 2));
                var kd = p.Vrednost("KD") != "" ? p.Vrednost("KD") : p.Vrednost("KD_IZR");
                if (kd != "") d.Add("KD " + Lepo(kd, 2));
                if (p.Vrednost("KASKADA_IZR") == "da") d.Add("kaskada");
            }
            else
            {
                // With both material and DN empty, the trimmed text is just "DN", and the check
                // below skips it.
                var mat = (p.Vrednost("MATERIAL") + " DN " + p.Vrednost("DN")).Trim();
                if (mat != "DN") d.Add(mat);
                d.Add("L " + Lepo(p.Dolzina, 1) + " m");
                if (p.Lomov > 0) d.Add(p.Lomov == 1 ? "1 lom" : (p.Lomov.ToString(CultureInfo.InvariantCulture) + " lomi"));
                var padec = p.Vrednost("PADEC_IZR");
                if (padec != "") d.Add("I " + Lepo(padec, 1) + " ‰");
                var hitrost = p.Vrednost("V_IZR");
                if (hitrost != "") d.Add("v " + Lepo(hitrost, 2) + " m/s");
            }
            // Appends "ni izracuna" to the description whenever no result exists.
            if (!p.ImaRezultat) d.Add("ni izracuna");
            return string.Join(" · ", d);
        }

        /// <summary>Nazivi in opisi postavk: jašek po imenu, odsek po imenih končnih jaškov (A → B).</summary>
        public static void Poimenuj(IList<PostavkaKanala> vse,
                                    IDictionary<string, PovezavaOdseka> povezave)
        {
            // Maps shaft handle to name; ToDictionary throws if two shafts share a handle, even
            // when the handles differ only in case.
            var imena = vse.Where(p => p.JeJasek)
                .ToDictionary(p => p.Rocaj, p => p.Vrednost("IME"), StringComparer.OrdinalIgnoreCase);
            foreach (var p in vse)
            {
                if (p.JeJasek)
                {
                    p.Naziv = p.Vrednost("IME") != "" ? p.Vrednost("IME") : "jasek " + p.Rocaj;
                }
                else
                {
                    PovezavaOdseka pov;
                    // A segment missing from povezave gets the default value of PovezavaOdseka,
                    // and its Od and Do are then read through the null checks below.
                    povezave.TryGetValue(p.Rocaj, out pov);
                    p.OdRocaj = pov.Od ?? "";
                    p.DoRocaj = pov.Do ?? "";
                    string k;
                    // The handles are stored as given, while the displayed ends take the shaft
                    // names; an unknown shaft or an empty name shows as ? in Naziv.
                    p.Od = pov.Od != null && imena.TryGetValue(pov.Od, out k) ? k : "";
                    string l;
                    p.Do = pov.Do != null && imena.TryGetValue(pov.Do, out l) ? l : "";
                    p.Naziv = (p.Od == "" ? "?" : p.Od) + " → " + (p.Do == "" ? "?" : p.Do);
                }
                // Opis is computed after the segment fields are set, as it reads the item's
                // values.
                p.Opis = Opis(p);
            }
        }

        /// <summary>Razvrsti po kanalu; znotraj kanala najprej jaški, nato odseki, vse z naravno
        /// primerjavo imen.</summary>
        public static List<PostavkaKanala> Razvrsti(IEnumerable<PostavkaKanala> vse)
        {
            var r = vse.ToList();
            // Order: channel name, then shafts before segments, then shaft name or segment start
            // name, then segment end name. All of these use the natural comparison and rely on
            // fields filled by Poimenuj.
            r.Sort((x, y) =>
            {
                var c = PrimerjajImena(x.Kanal, y.Kanal);
                if (c != 0) return c;
                if (x.JeJasek != y.JeJasek) return x.JeJasek ? -1 : 1;
                c = PrimerjajImena(x.JeJasek ? x.Naziv : x.Od, y.JeJasek ? y.Naziv : y.Od);
                return c != 0 ? c : PrimerjajImena(x.Do, y.Do);
            });
            return r;
        }
    }

    /// <summary>Profil kanala: merili (privzeto 1:1000/1:100), pisavi 2,5/3,5 mm, letev in izbor
    /// vrstic tabele.</summary>
    public sealed class ProfilKanala
    {
        /// <summary>
        /// Rows left out of the default selection when Vrstice is null.
        /// </summary>
        public static readonly string[] NiPrivzeto = { "LETEV_CRTA" };

        /// <summary>
        /// Pairs of row key and caption for the profile table, in display order.
        /// </summary>
        public static readonly string[][] VrsticeProfila =
        {
            new[] { "IME", "Ime jaška" },
            new[] { "STACIONAZA", "Stacionaža" },
            new[] { "TEREN", "Kota terena" },
            new[] { "KOTA", "Kota iztoka, vtoka" },
            new[] { "IZKOP", "Globina izkopa" },
            new[] { "RAZDALJA", "Razdalja med jaški" },
            new[] { "SKUPAJ", "Skupna dolžina" },
            new[] { "PADEC", "Padec ‰" },
            new[] { "CEV", "Cev" },
            new[] { "QMAX", "Q max (računski)" },
            new[] { "HITROST", "Hitrost pri Q" },
            new[] { "POLNITEV", "Polnitev h/D" },
            new[] { "PARCELE", "Parcele presečišča" },
            new[] { "KOTIRANJE", "Kote v diagramu (globina, padec %, dolžina)" },
            new[] { "KRIZANJA", "Križanja z GJI in vodotoki" },
            new[] { "KRIZANJA_KOT", "Kot križanja ob napisu (pod 45° rdeče)" },
            new[] { "LETEV_CRTA", "Višinsko merilo kot črta s kotami (namesto stolpca)" },
        };

        public string Oznaka = "";
        public string Od = "";
        public string OdIme = "";
        public string Do = "";
        public string DoIme = "";
        public double X;
        public double Y;
        /// <summary>
        /// Horizontal and vertical scale denominators, shown as M 1:1000/100.
        /// </summary>
        public double Mh = 1000;
        public double Mv = 100;
        public double Pisava = 2.5;
        public double PisavaNaslova = 3.5;
        /// <summary>
        /// Optional elevation range of the scale bar; null means automatic in Opis.
        /// </summary>
        public double? ZOd;
        public double? ZDo;
        public double? PisavaKot;
        /// <summary>
        /// Null means the default selection from Ima; an empty list shows no rows.
        /// </summary>
        public List<string> Vrstice;
        public string[][] Vrste = VrsticeProfila;
        public bool Odstrani;
        public bool Spremenjen;

        /// <summary>Ali profil prikaže vrstico; brez lastnega izbora veljajo vse razen NiPrivzeto.</summary>
        public bool Ima(string kljuc)
            => Vrstice != null
                ? Vrstice.Contains(kljuc, StringComparer.OrdinalIgnoreCase)
                : !NiPrivzeto.Contains(kljuc, StringComparer.OrdinalIgnoreCase);

        public string Naziv
        {
            get
            {
                var od = OdIme == "" ? "?" : OdIme;
                var doIme = DoIme == "" ? "?" : DoIme;
                // When Do is empty, the title shows only the start; the names come from OdIme and
                // DoIme.
                return "Profil " + (Do == "" ? "od " + od : od + " – " + doIme);
            }
        }

        public string Opis
        {
            get
            {
                // Example: ZOd 120.5 and ZDo null give "letev 120,50–samodejno · ".
                var letev = ZOd == null && ZDo == null
                    ? ""
                    : "letev " + (ZOd == null ? "samodejno" : KanalJedro.Lepo(ZOd.Value, 2)) + "–"
                      + (ZDo == null ? "samodejno" : KanalJedro.Lepo(ZDo.Value, 2)) + " · ";
                // Without its own row selection, the count is the number of defined row types.
                var vrstic = Vrstice == null ? Vrste.Length : Vrstice.Count;
                return "M 1:" + Mh.ToString("0", CultureInfo.InvariantCulture)
                       + "/" + Mv.ToString("0", CultureInfo.InvariantCulture)
                       + " · pisava " + KanalJedro.Lepo(Pisava, 1) + "/" + KanalJedro.Lepo(PisavaNaslova, 1)
                       + " mm · " + letev
                       + vrstic.ToString(CultureInfo.InvariantCulture) + " vrstic"
                       + (Odstrani ? " · bo odstranjen" : "");
            }
        }
    }

    /// <summary>Nastavitve za risanje novega kanala.</summary>
    public sealed class NastavitveNovegaKanala
    {
        public string Sistem = "F";
        public bool Narisi = true;
        public bool STokom = true;
        public string Material = "GRP";
        public string Razred = "";
        public int Dn = 250;
        public int DnJaska = 1000;
        public string Predpona = "";
        public string Kanal = "";
        public bool OdpriUrejanje = true;
        public bool PobrisiOs;

        /// <summary>
        /// All fields are strings, bools and ints, so the shallow copy leaves nothing mutable
        /// shared with the original.
        /// </summary>
        public NastavitveNovegaKanala Kopija() => (NastavitveNovegaKanala)MemberwiseClone();
    }
}
