/*
 * Loads the defaults and catalogues for drainage calculations from JSON files and provides the
 * serialized form of catchment areas. PrivzetoDotoka and KatalogCevi each start with built-in or
 * empty values and overlay whatever the file supplies. A missing file or any read or parse
 * exception leaves whatever had been filled in up to that point. Ploskev turns a list of surface
 * areas into a single string and back, which is the form stored under PLOSKVE and merged by
 * KanalJedro.ZdruziDotok.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Galtalio
{
    /// <summary>
    /// Privzeti koeficienti odtoka ψ po vrstah površine in debelina stene jaška.
    /// Bere se iz JSON.
    /// </summary>
    public sealed class PrivzetoDotoka
    {
        /// <summary>
        /// Wall thickness used unless the file supplies a positive value.
        /// </summary>
        public double StenaJaska = 0.12;
        public Dictionary<string, double?> PsiVrste = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase)
        {
            { "STREHA", 0.9 }, { "ASFALT", 0.9 }, { "ZELENICA", 0.1 },
        };

        public static PrivzetoDotoka Preberi(string pot)
        {
            var r = new PrivzetoDotoka();
            try
            {
                // Without the file, the built-in defaults are returned unchanged.
                if (!File.Exists(pot)) return r;
                var k = Json.Razclen(File.ReadAllText(pot, System.Text.Encoding.UTF8));
                Jv v;
                if (k.Dobi("stena_jaska", out v))
                {
                    var s = v.Stevilo();
                    // A zero, negative or non-numeric value keeps the default.
                    if (s != null && s.Value > 0) r.StenaJaska = s.Value;
                }
                if (k.Dobi("psi_vrste", out v))
                    foreach (var p in v.Pari()) r.PsiVrste[p.Key] = p.Value.Stevilo();
            }
            catch (Exception) { }
            return r;
        }

        /// <summary>
        /// Null for unknown types, for a null type, and for types whose value was null in the file.
        /// </summary>
        public double? Psi(string vrsta)
        {
            double? v;
            return PsiVrste.TryGetValue(vrsta ?? "", out v) ? v : null;
        }
    }

    /// <summary>Katalog cevi: razredi, premeri in zunanji premeri po materialu ter privzeti razred.
    /// Bere se iz JSON.</summary>
    public sealed class KatalogCevi
    {
        /// <summary>
        /// For each material, its classes and the sorted DN list of each class.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<int>>> _dn =
            new Dictionary<string, Dictionary<string, List<int>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _privzeti =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer diameters keyed as "material|class|DN", for example "GRP|SN8|300".
        /// </summary>
        private readonly Dictionary<string, double> _zunanji =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public static KatalogCevi Preberi(string pot)
        {
            var r = new KatalogCevi();
            try
            {
                if (!File.Exists(pot)) return r;
                var koren = Json.Razclen(File.ReadAllText(pot, System.Text.Encoding.UTF8));
                foreach (var mat in koren.Pari())
                {
                    // Top-level keys starting with an underscore are not materials and are
                    // skipped.
                    if (mat.Key.StartsWith("_")) continue;
                    r._privzeti[mat.Key] = mat.Value.NizPri("privzeti_razred");
                    var razredi = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                    Jv rv;
                    if (mat.Value.Dobi("razredi", out rv))
                    {
                        foreach (var raz in rv.Pari())
                        {
                            var dn = new List<int>();
                            foreach (var cev in raz.Value.Pari())
                            {
                                int v;
                                // Pipe keys that are not integers are skipped, and so is their
                                // outer diameter.
                                if (!int.TryParse(cev.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) continue;
                                dn.Add(v);
                                Jv z;
                                if (cev.Value.Dobi("zunanji", out z))
                                {
                                    var s = z.Stevilo();
                                    if (s != null)
                                        r._zunanji[mat.Key + "|" + raz.Key + "|" + v.ToString(CultureInfo.InvariantCulture)] = s.Value;
                                }
                            }
                            // Sorted so that the DN lists come out ascending.
                            dn.Sort();
                            razredi[raz.Key] = dn;
                        }
                    }
                    r._dn[mat.Key] = razredi;
                }
            }
            catch (Exception) { }
            return r;
        }

        /// <summary>Zunanji premer cevi; brez podatka v katalogu kar DN.</summary>
        public double Zunanji(string material, string razred, double dn)
        {
            // DN is rounded to an integer for the key, so 250.4 looks up "…|250".
            var konec = "|" + ((int)Math.Round(dn)).ToString(CultureInfo.InvariantCulture);
            double z;
            if (_zunanji.TryGetValue(material + "|" + razred + konec, out z)) return z;
            // The default class is tried only when no class was given.
            var raz = string.IsNullOrEmpty(razred) ? PrivzetiRazred(material) : razred;
            if (_zunanji.TryGetValue(material + "|" + raz + konec, out z)) return z;
            // With no catalogue entry, the nominal diameter itself is returned.
            return dn;
        }

        public IList<string> Razredi(string material)
        {
            Dictionary<string, List<int>> raz;
            return _dn.TryGetValue(material ?? "", out raz) ? raz.Keys.ToList() : new List<string>();
        }

        public string PrivzetiRazred(string material)
        {
            string r;
            return _privzeti.TryGetValue(material ?? "", out r) ? r ?? "" : "";
        }

        public IList<int> Premeri(string material, string razred)
        {
            Dictionary<string, List<int>> raz;
            if (_dn.TryGetValue(material ?? "", out raz))
            {
                List<int> dn;
                // Falls back from a missing or empty class to the union of all the material's
                // classes, sorted and without duplicates.
                if (!string.IsNullOrEmpty(razred) && raz.TryGetValue(razred, out dn) && dn.Count > 0) return dn;
                var vsi = raz.Values.SelectMany(x => x).Distinct().OrderBy(x => x).ToList();
                if (vsi.Count > 0) return vsi;
            }
            // Unknown materials, and materials with no diameters, get the general DN series.
            return KanalJedro.VrstaDn;
        }
    }

    /// <summary>
    /// One catchment area with its surface type, area in m² and an optional ψ; a list of them is
    /// stored as "TYPE:m2:psi" entries joined by semicolons.
    /// </summary>
    public sealed class Ploskev
    {
        public static readonly string[] Vrste =
            { "STREHA", "ASFALT", "TLAKOVCI", "MAKADAM", "ZELENICA", "DRUGO" };

        public string Vrsta = "DRUGO";
        public double M2;
        public double? Psi;

        /// <summary>
        /// Areas that are not positive are dropped, and a missing ψ leaves the last field empty, so
        /// 120 m² of roof gives "STREHA:120:".
        /// </summary>
        public static string Zapisi(IEnumerable<Ploskev> ploskve)
            => string.Join(";", (ploskve ?? Enumerable.Empty<Ploskev>()).Where(p => p.M2 > 0)
                .Select(p => p.Vrsta + ":" + KanalJedro.Zapis(p.M2) + ":"
                             + (p.Psi.HasValue ? KanalJedro.Zapis(p.Psi.Value) : "")));

        public static List<Ploskev> Preberi(string niz)
        {
            var r = new List<Ploskev>();
            foreach (var del in (niz ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var d = del.Split(':');
                var m = KanalJedro.Stevilo(d.Length > 1 ? d[1] : "");
                // Entries without a parsable area are dropped, and the type is trimmed and
                // upper-cased.
                if (m != null)
                    r.Add(new Ploskev { Vrsta = (d[0] ?? "").Trim().ToUpperInvariant(), M2 = m.Value,
                                        Psi = KanalJedro.Stevilo(d.Length > 2 ? d[2] : "") });
            }
            return r;
        }
    }
}
