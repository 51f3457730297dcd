/*
 * Reads the kaprostor/sloji.json catalog and answers questions about AutoCAD layers: which group
 * and subgroup a layer belongs to, which catalog key it maps to, how it is named in a legend or
 * list, and which catalog layers a drawing still lacks. Koren locates the project root once, and
 * every reader builds its path through PotKataloga. The partition rules, the layer-to-key pairs
 * and the display tables are cached in static fields. Skupine, Manjkajoci and the other list
 * methods parse the file again on each call. A missing or unparsable file gives empty results
 * rather than an error, and SproziUvoz passes a chosen key to AutoCAD as a Lisp call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galtalio
{
    /// <summary>
    /// Katalog slojev: preberi kaprostor/sloji.json, razporedi sloje po skupinah
    /// in sproži uvoz zahtevanega sloja v AutoCADu (zr:uvozi-sloj).
    /// </summary>
    public static class Katalog
    {
        /// <summary>Korenska mapa projekta = mapa, v kateri je kaprostor/.</summary>
        private static string _koren;
        /// <summary>
        /// Stays null until Razdelitev first reads it; Pozabi resets it so the next call reads the
        /// file again.
        /// </summary>
        private static List<Pravilo> _razdelitev;
        /// <summary>
        /// Kept as a list rather than a dictionary, so two entries may share a dxf_sloj;
        /// KljucZaSloj scans it linearly and keeps the first of equally long matches.
        /// </summary>
        private static List<KeyValuePair<string, string>> _kljuciPoSloju;   // dxf_sloj → ključ
        // Prikazna imena in simboli slojev, prevodi besed in imena polj (kaprostor/sloji.json)
        private static Dictionary<string, KeyValuePair<string, string>> _prikaz;  // ključ -> (ime, simbol)
        /// <summary>
        /// Filled together with _prikaz and _polja by NaloziPrikaz; a non-null _prikaz means all
        /// three are loaded.
        /// </summary>
        private static Dictionary<string, string> _besede;
        private static Dictionary<string, string> _polja;

        /// <summary>
        /// Korenska mapa projekta: prvi kandidat, ki vsebuje kaprostor/; sicer mapa dll.
        /// </summary>
        public static string Koren()
        {
            // The root is resolved once per process, so later edits to mapa.txt or newly created
            // folders are not seen.
            if (_koren != null) return _koren;

            string mapa = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            foreach (string kandidat in Kandidati(mapa))
            {
                // A blank line in mapa.txt can yield an empty candidate, and GetFullPath would
                // reject it.
                if (string.IsNullOrWhiteSpace(kandidat)) continue;
                try
                {
                    // Relative paths from mapa.txt are resolved against the current working
                    // directory, not the dll folder.
                    string p = Path.GetFullPath(kandidat.Trim());
                    if (Directory.Exists(Path.Combine(p, "kaprostor")))
                        return _koren = p;
                }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            // When no candidate has kaprostor/, the dll folder is cached as the root, so every
            // reader finds no catalog file and returns empty results.
            return _koren = mapa;
        }

        /// <summary>
        /// Yields lazily and in priority order, so Koren stops at the first hit. The order is the
        /// first mapa.txt found from the dll folder upward, then AppData GALTALIO/mapa.txt, then
        /// the parent, grandparent and dll folder, and finally Desktop/GALTALIO.
        /// </summary>
        private static IEnumerable<string> Kandidati(string mapa)
        {
            // 1. navzgor iz mape dll: prva najdena mapa.txt
            string korak = mapa;
            // Checks the dll folder and at most three ancestors, and stops early when Navzgor
            // reaches the drive root and returns null.
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(korak); i++)
            {
                string datoteka = Path.Combine(korak, "mapa.txt");
                if (File.Exists(datoteka))
                {
                    string p = null;
                    // Only the first non-blank line of mapa.txt is used as a path.
                    try { p = File.ReadAllLines(datoteka).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)); }
                    catch (IOException) { }
                    if (p != null) yield return p;
                    // The search upward ends at the first mapa.txt found, even if it was
                    // unreadable or held only blank lines.
                    break;
                }
                korak = Navzgor(korak);
            }

            // 2. AppData — mapa.txt v GALTALIO
            string izData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "GALTALIO", "mapa.txt");
            if (File.Exists(izData))
            {
                string p = null;
                try { p = File.ReadAllLines(izData).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)); }
                catch (IOException) { }
                if (p != null) yield return p;
            }

            // 3. nadrejeni mapi in mapa dll
            yield return Path.Combine(mapa, "..");
            yield return Path.Combine(mapa, "..", "..");
            yield return mapa;

            // 4. zadnja pot
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALTALIO");
        }

        private static string Navzgor(string pot)
        {
            // Malformed or overlong paths end the upward walk instead of throwing.
            try { return Path.GetDirectoryName(pot); } catch (ArgumentException) { return null; } catch (PathTooLongException) { return null; }
        }

        /// <summary>
        /// Lists the same candidates as Koren, in the same order and as full paths, without
        /// checking whether they exist; intended for a "not found" message.
        /// </summary>
        public static string KjeSmoIskali()
        {
            string mapa = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var seznam = new List<string>();
            foreach (string k in Kandidati(mapa))
            {
                if (string.IsNullOrWhiteSpace(k)) continue;
                try { seznam.Add(Path.GetFullPath(k.Trim())); }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            // The separator is a newline plus two spaces, so each path after the first appears
            // indented under a heading line.
            return string.Join("\n  ", seznam);
        }

        /// Pot do kataloga kaprostor/sloji.json.
        public static string PotKataloga()
        {
            return Path.Combine(Koren(), "kaprostor", "sloji.json");
        }

        /// <summary>Pravila razdelitve (predpona → skupina, podskupina) iz kataloga, ključ "razdelitev".</summary>
        public static List<Pravilo> Razdelitev()
        {
            // An empty list is cached as well, so a catalog that was missing or broken stays empty
            // until Pozabi.
            if (_razdelitev != null) return _razdelitev;

            var pravila = new List<Pravilo>();
            string pot = PotKataloga();
            if (File.Exists(pot))
            {
                try
                {
                    Jv razdelitev;
                    if (Json.Razclen(File.ReadAllText(pot)).Dobi("razdelitev", out razdelitev))
                        foreach (var v in razdelitev.Elementi())
                        {
                            string predpona = v.NizPri("predpona");
                            // A rule with an empty prefix would match every layer in Razvrsti, so
                            // such rules are dropped.
                            if (predpona.Length == 0) continue;
                            pravila.Add(new Pravilo
                            {
                                Predpona = predpona,
                                Skupina = v.NizPri("skupina"),
                                Podskupina = v.NizPri("podskupina"),
                            });
                        }
                }
                catch (JsonNapaka) { }
                catch (IOException) { }
            }
            // After a JSON or IO error the empty list is cached just like a successful result.
            return _razdelitev = pravila;
        }

        /// <summary>Pozabi prebrano razdelitev in ključe, da se ob naslednjem klicu prebereta znova.</summary>
        public static void Pozabi()
        {
            // The display tables loaded by NaloziPrikaz are not reset here.
            _razdelitev = null;
            _kljuciPoSloju = null;
        }

        /// <summary>Pravilo z najdaljšo predpono, s katero se začne ime sloja; sicer skupina »Drugo«.</summary>
        public static Pravilo Razvrsti(string imeSloja)
        {
            // Matching is case-insensitive, and the strict > keeps the earlier rule when two
            // prefixes have equal length. For example, rules "AP" and "AP-OBJ" with layer
            // "ap-obj-zg" select "AP-OBJ".
            string ime = imeSloja ?? "";
            Pravilo najboljse = null;
            foreach (var p in Razdelitev())
                if (ime.StartsWith(p.Predpona, StringComparison.OrdinalIgnoreCase)
                    && (najboljse == null || p.Predpona.Length > najboljse.Predpona.Length))
                    najboljse = p;
            // The fallback is a new object on each call, with an empty prefix, so callers may read
            // it but it is not part of the cached rules.
            return najboljse ?? new Pravilo { Predpona = "", Skupina = "Drugo", Podskupina = "Drugo" };
        }

        /// <summary>Pari dxf_sloj → ključ iz kataloga.</summary>
        public static List<KeyValuePair<string, string>> KljuciPoSloju()
        {
            if (_kljuciPoSloju != null) return _kljuciPoSloju;

            var pari = new List<KeyValuePair<string, string>>();
            string pot = PotKataloga();
            if (File.Exists(pot))
            {
                try
                {
                    Jv sloji;
                    // "sloji" is an object whose member names are the catalog keys; each entry's
                    // dxf_sloj becomes the pair key and the member name the value.
                    if (Json.Razclen(File.ReadAllText(pot)).Dobi("sloji", out sloji))
                        foreach (var par in sloji.Pari())
                        {
                            string dxf = Beri(par.Value, "dxf_sloj");
                            // Entries without a dxf_sloj are left out, so they can never be found
                            // by layer name.
                            if (dxf.Length > 0) pari.Add(new KeyValuePair<string, string>(dxf, par.Key));
                        }
                }
                catch (JsonNapaka) { }
                catch (IOException) { }
            }
            return _kljuciPoSloju = pari;
        }

        /// dxf_sloj → ključ iz kataloga; sloj se mora ujemati ali se začeti z dxf_sloj + "-"
        /// (AP-OBJ-ZG-1 ← AP-OBJ-ZG-1-BREZ-TEM), zmaga najdaljši dxf_sloj.
        public static string KljucZaSloj(string imeSloja)
        {
            // A null name is treated as empty, which matches nothing because every stored dxf_sloj
            // is non-empty.
            string ime = imeSloja ?? "";
            int najboljsi = -1;
            string ključ = null;
            foreach (var par in KljuciPoSloju())
                if ((string.Equals(ime, par.Key, StringComparison.OrdinalIgnoreCase)
                     || ime.StartsWith(par.Key + "-", StringComparison.OrdinalIgnoreCase))
                    && par.Key.Length > najboljsi)
                {
                    ključ = par.Value;
                    najboljsi = par.Key.Length;
                }
            // Null when no entry matches.
            return ključ;
        }

        /// <summary>Zaporedni vrstni red (skupina, podskupina) v razdelitvi.</summary>
        public static int Zaporedje(string skupina, string podskupina)
        {
            // Returns the position of the first rule with both names equal, ignoring case;
            // int.MaxValue lets callers sort unknown pairs last.
            int i = 0;
            foreach (var p in Razdelitev())
            {
                if (string.Equals(p.Skupina, skupina, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Podskupina, podskupina, StringComparison.OrdinalIgnoreCase))
                    return i;
                i++;
            }
            return int.MaxValue;
        }

        /// <summary>Skupine slojev za okno »Katalog slojev« — iz kaprostor/sloji.json, v redu razdelitve.</summary>
        public static List<SkupinaKataloga> Skupine()
        {
            var skupine = new List<SkupinaKataloga>();
            string pot = PotKataloga();
            // Unlike Razdelitev, the catalog is parsed again on every call, so nothing here is
            // cached.
            if (!File.Exists(pot)) return skupine;

            Jv koren;
            try { koren = Json.Razclen(File.ReadAllText(pot)); }
            catch (JsonNapaka) { return skupine; }
            catch (IOException) { return skupine; }

            Jv sloji;
            if (!koren.Dobi("sloji", out sloji)) return skupine;

            // skupina → podskupina → sloji
            var poSkupini = new Dictionary<string, SkupinaKataloga>(StringComparer.OrdinalIgnoreCase);

            foreach (var par in sloji.Pari())
            {
                string opis = Beri(par.Value, "opis");
                string dxf = Beri(par.Value, "dxf_sloj");
                // The rule is the shared cached object from Razdelitev, so it is only read here
                // and never changed.
                Pravilo kam = Razvrsti(dxf);   // skupina/podskupina iz razdelitve, podskupino lahko poda vnos

                Jv vrednostBarve;
                // The colour number is truncated by the int cast, for example 3.7 becomes 3; an
                // absent colour gives 7.
                double? barva = par.Value.Dobi("barva", out vrednostBarve) ? vrednostBarve.Stevilo() : null;

                var nv = new NaVoljo
                {
                    Kljuc = par.Key,
                    Naziv = string.IsNullOrEmpty(Beri(par.Value, "naziv"))
                               ? NazivNaVoljo(dxf, opis, par.Key) : Beri(par.Value, "naziv"),
                    Opis = string.IsNullOrEmpty(opis) ? par.Key : opis,
                    DxfSloj = dxf,
                    Skupina = kam.Skupina,
                    Podskupina = string.IsNullOrEmpty(Beri(par.Value, "podskupina")) ? kam.Podskupina : Beri(par.Value, "podskupina"),
                    Barva = barva.HasValue ? (int)barva.Value : 7,
                };
                // A new Pravilo carries the overridden subgroup; assigning it onto the cached rule
                // would change the classification of every later layer.
                kam = new Pravilo { Predpona = kam.Predpona, Skupina = kam.Skupina, Podskupina = nv.Podskupina };

                // Groups are matched ignoring case; the list keeps first-seen order until the
                // final sort.
                if (!poSkupini.TryGetValue(kam.Skupina, out var skupina))
                {
                    skupina = new SkupinaKataloga { Kljuc = kam.Skupina, Naziv = kam.Skupina };
                    poSkupini[kam.Skupina] = skupina;
                    skupine.Add(skupina);
                }
                // Subgroup names are compared ignoring case, so "Ceste" and "CESTE" share one
                // subgroup whose name is the first spelling seen.
                var pod = skupina.Podskupine.FirstOrDefault(x =>
                    string.Equals(x.Ime, kam.Podskupina, StringComparison.OrdinalIgnoreCase));
                if (pod == null)
                {
                    pod = new PodskupinaKataloga { Ime = kam.Podskupina, Starsevska = skupina };
                    skupina.Podskupine.Add(pod);
                }

                nv.Starsevska = skupina;
                nv.Podstarsevska = pod;
                pod.Sloji.Add(nv);
                // Each layer is held twice, under its subgroup and in the group's flat list.
                skupina.Sloji.Add(nv);   // tudi v skupini
            }

            foreach (var skupina in skupine)
            {
                // Subgroups follow rule order. Subgroups that come only from entry overrides get
                // int.MaxValue and follow alphabetically.
                var pod = skupina.Podskupine
                                 .OrderBy(x => Zaporedje(skupina.Kljuc, x.Ime))
                                 .ThenBy(x => x.Ime, StringComparer.OrdinalIgnoreCase)
                                 .ToList();
                skupina.Podskupine.Clear();
                skupina.Podskupine.AddRange(pod);
            }

            // skupine v vrstnem redu razdelitve (neznane na koncu)
            return skupine.OrderBy(s =>
                s.Podskupine.Count == 0 ? int.MaxValue : Zaporedje(s.Kljuc, s.Podskupine[0].Ime)).ToList();
        }

        /// <summary>Privzeti ključi slojev iz kataloga (ključ "privzeto").</summary>
        public static List<string> Privzeto()
        {
            var kljuci = new List<string>();
            string pot = PotKataloga();
            if (!File.Exists(pot)) return kljuci;

            try
            {
                Jv privzeto;
                if (Json.Razclen(File.ReadAllText(pot)).Dobi("privzeto", out privzeto))
                    foreach (var v in privzeto.Elementi())
                    {
                        // Elements for which Niz() gives null are skipped.
                        string niz = v.Niz();
                        if (niz != null) kljuci.Add(niz);
                    }
            }
            catch (JsonNapaka) { }
            catch (IOException) { }
            return kljuci;
        }

        /// <summary>Python iz korena projekta — najprej lastni .venv, nato plosk python/, sicer pot do .venv.</summary>
        public static string Python()
        {
            string koren = Koren();
            string lastni = Path.Combine(koren, ".venv", "Scripts", "python.exe");
            // A project .venv takes precedence over a plain python/ folder.
            if (File.Exists(lastni)) return lastni;
            string plosk = Path.Combine(koren, "python", "python.exe");
            // When neither exists the .venv path is still returned, so callers may get a file that
            // is not there.
            return File.Exists(plosk) ? plosk : lastni;
        }

        /// <summary>
        /// Legendna imena slojev iz kaprostor/sloji.json (vrstice "legenda") in kart
        /// (gji_karte, nrp_karte); brez JSON-a vrne prazen slovar.
        /// </summary>
        public static Dictionary<string, string> ImenaZaLegendo()
        {
            // Keys are layer names compared ignoring case, which merges layers that differ only in
            // letter case.
            var slovar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string pot = PotKataloga();
            if (!File.Exists(pot)) return slovar;

            Jv koren;
            try { koren = Json.Razclen(File.ReadAllText(pot)); }
            catch (JsonNapaka) { return slovar; }
            catch (IOException) { return slovar; }

            Jv sloji;
            if (koren.Dobi("sloji", out sloji))
                foreach (var par in sloji.Pari())
                {
                    string dxf = Beri(par.Value, "dxf_sloj");
                    // Entries without a "legenda" member are skipped altogether, which differs
                    // from having an empty one.
                    if (string.IsNullOrEmpty(dxf) || !par.Value.Dobi("legenda", out _)) continue;
                    string legenda = Beri(par.Value, "legenda");   // prazen = sloj ne sodi v legendo
                    // For several entries on one layer, the first non-empty legend is kept, but
                    // any empty legend overwrites it; one empty entry therefore hides the layer
                    // from the legend.
                    if (!slovar.ContainsKey(dxf) || legenda.Length == 0)   // prazen vedno prepiše ime
                        slovar[dxf] = legenda;
                }

            // Karte: sloj → naziv; pri nrp_karte je pred nazivom še ključ karte.
            foreach (string tabela in new[] { "gji_karte", "nrp_karte" })
            {
                Jv karte;
                if (!koren.Dobi(tabela, out karte)) continue;
                foreach (var par in karte.Pari())
                {
                    string sloj = Beri(par.Value, "sloj");
                    string naziv = Beri(par.Value, "naziv");
                    if (sloj.Length == 0 || naziv.Length == 0) continue;
                    string pred = tabela == "nrp_karte" ? par.Key : "";
                    // Map names are assigned unconditionally, so they replace names taken from
                    // "sloji". For an nrp_karte member "K1" with naziv "N", the text is "K1 - N".
                    slovar[sloj] = pred.Length > 0 ? pred + " - " + naziv : naziv;
                }
            }
            return slovar;
        }

        /// <summary>
        /// Imena križanj iz kaprostor/sloji.json (ključ "krizanja").
        /// Ključ, ki se začne z „_“, je komentar v JSON-u, ne križanje.
        /// </summary>
        public static Dictionary<string, string> ImenaKrizanj()
        {
            var slovar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string pot = PotKataloga();
            if (!File.Exists(pot)) return slovar;

            Jv krizanja;
            // Null means the file has no "krizanja" member.
            try { krizanja = Json.Razclen(File.ReadAllText(pot)).Dobi("krizanja", out var k) ? k : null; }
            catch (JsonNapaka) { return slovar; }
            catch (IOException) { return slovar; }
            if (krizanja == null) return slovar;

            foreach (var par in krizanja.Pari())
                if (!par.Key.StartsWith("_") && par.Value.Vrsta == JVrsta.Niz)
                    slovar[par.Key] = par.Value.Niz() ?? "";
            return slovar;
        }

        /// <summary>
        /// Ključi iz kataloga, katerih dxf_sloj je enak enemu od slojev ali je njegov rod (sloj se začne z dxf_sloj + "-").
        /// </summary>
        public static List<string> KljuciZaSloje(IEnumerable<string> sloji)
        {
            var kljuci = new List<string>();
            // A null sequence is treated as empty and returns at once without touching the file.
            var seznam = sloji?.ToList() ?? new List<string>();
            if (seznam.Count == 0) return kljuci;

            string pot = PotKataloga();
            if (!File.Exists(pot)) return kljuci;

            Jv koren;
            try { koren = Json.Razclen(File.ReadAllText(pot)); }
            catch (JsonNapaka) { return kljuci; }
            catch (IOException) { return kljuci; }

            Jv sloji_katalog;
            if (!koren.Dobi("sloji", out sloji_katalog)) return kljuci;
            foreach (var par in sloji_katalog.Pari())
            {
                string dxf = Beri(par.Value, "dxf_sloj");
                if (string.IsNullOrEmpty(dxf)) continue;
                // Uses the same exact-or-hyphen rule as KljucZaSloj, but every matching entry is
                // returned, not just the longest one.
                bool ujema = seznam.Any(s => string.Equals(s, dxf, StringComparison.OrdinalIgnoreCase)
                                             || s.StartsWith(dxf + "-", StringComparison.OrdinalIgnoreCase));
                // Keys are returned once each, in catalog order.
                if (ujema && !kljuci.Contains(par.Key))
                    kljuci.Add(par.Key);
            }
            return kljuci;
        }

        /// <summary>
        /// Vnosi kataloga, katerih sloj v risbi še ni prisoten.
        /// </summary>
        public static List<NaVoljo> Manjkajoci(IEnumerable<string> sloji_v_risbi)
        {
            // The set ignores case, matching the comparisons in Prisoten and KljucZaSloj.
            var v_risbi = new HashSet<string>(sloji_v_risbi ?? Enumerable.Empty<string>(),
                                               StringComparer.OrdinalIgnoreCase);
            var ostalo = new List<NaVoljo>();

            string pot = PotKataloga();
            if (!File.Exists(pot)) return ostalo;

            Jv koren;
            try { koren = Json.Razclen(File.ReadAllText(pot)); }
            catch (JsonNapaka) { return ostalo; }
            catch (IOException) { return ostalo; }

            Jv sloji;
            if (!koren.Dobi("sloji", out sloji)) return ostalo;
            foreach (var par in sloji.Pari())
            {
                string kljuc = par.Key;
                string dxf = Beri(par.Value, "dxf_sloj");
                if (string.IsNullOrEmpty(dxf)) continue;
                // Entries already present, directly or through a sublayer that resolves to them,
                // are omitted.
                if (Prisoten(kljuc, dxf, v_risbi)) continue;

                string opis = Beri(par.Value, "opis");
                ostalo.Add(new NaVoljo
                {
                    Kljuc = kljuc,
                    Naziv = NazivNaVoljo(dxf, opis, kljuc),
                    Opis = string.IsNullOrEmpty(opis) ? kljuc : opis,
                    DxfSloj = dxf,
                    Skupina = Razvrsti(dxf).Skupina,
                    Podskupina = Razvrsti(dxf).Podskupina,
                    Barva = par.Value.Dobi("barva", out Jv barva) && barva.Stevilo() is double b ? (int)b : 7,
                });
            }
            return ostalo;
        }

        /// <summary>Vrsta je v risbi prisotna, če je v risbi njen sloj ali podsloj, ki se razreši v isti ključ.</summary>
        private static bool Prisoten(string kljuc, string dxf, HashSet<string> v_risbi)
        {
            // An exact layer name counts at once; the set ignores case.
            if (v_risbi.Contains(dxf)) return true;
            foreach (var s in v_risbi)
                if (s.Length > dxf.Length + 1
                    && s.StartsWith(dxf + "-", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(KljucZaSloj(s), kljuc, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static string Beri(Jv vnos, string ime) { return vnos.NizPri(ime); }

        private static void NaloziPrikaz()
        {
            // Loads at most once per process, and Pozabi does not reset it.
            if (_prikaz != null) return;
            // All three tables are created before reading, so a missing file or any error leaves
            // them empty but non-null, and the loader never tries again.
            _prikaz = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            _besede = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _polja = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string pot = PotKataloga();
                var jv = Json.Razclen(File.ReadAllText(pot));
                if (jv.Dobi("prikaz", out var pr))
                    foreach (var par in pr.Pari())
                        _prikaz[par.Key] = new KeyValuePair<string, string>(
                            par.Value.NizPri("ime"), par.Value.NizPri("simbol"));
                if (jv.Dobi("prikaz_besede", out var pb))
                    foreach (var par in pb.Pari())
                        if (par.Value.Niz() != null) _besede[par.Key] = par.Value.Niz();
                if (jv.Dobi("prikaz_polj", out var pp))
                    foreach (var par in pp.Pari())
                        if (par.Value.Niz() != null) _polja[par.Key] = par.Value.Niz();
            }
            catch (Exception) { }
        }

        /// <summary>Slovenski prikazni naziv sloja (z diakritiko); če ni v prevodu, iz besed.</summary>
        public static string PrikaznoIme(string sloj)
        {
            NaloziPrikaz();
            // An entry with an empty "ime" is treated as absent, and the name is then built from
            // words.
            if (_prikaz.TryGetValue(sloj ?? "", out var par) && !string.IsNullOrEmpty(par.Key)) return par.Key;
            return IzBesed(sloj);
        }

        /// <summary>Simbol sloja (črta, ploskev, raster, točka, tekst, srafura ali smer); če ni v prevodu, iz imena.</summary>
        public static string Simbol(string sloj)
        {
            NaloziPrikaz();
            if (_prikaz.TryGetValue(sloj ?? "", out var par) && !string.IsNullOrEmpty(par.Value)) return par.Value;
            // iz imena: zadnji odsek
            var odseki = (sloj ?? "").ToUpperInvariant().Split('-', '_');
            string konec = odseki.Length > 0 ? odseki[odseki.Length - 1] : "";
            switch (konec)
            {
                case "SRAF": return "srafura";
                case "ST": case "TEKST": case "IME": case "OZNAKE": return "tekst";
                case "TOCKE": case "OBJ": return "tocka";
                case "SMER": return "smer";
                case "POL": return "ploskev";
            }
            string s = (sloj ?? "").ToUpperInvariant();
            // "DOF" must match exactly, while any name beginning with "POF" is raster.
            if (s == "DOF" || s.StartsWith("POF")) return "raster";
            // A line is chosen for GJI prefixes, for names containing one of the listed words, or
            // when any segment is exactly "OS"; everything else defaults to an area.
            if (s.StartsWith("GJI") || s.Contains("MEJ") || s.Contains("VODOTOK") || s.Contains("PLASTNIC")
                || s.Contains("TRASA") || odseki.Contains("OS"))
                return "crta";
            return "ploskev";
        }

        /// <summary>Prikazno ime polja: prevod znanega polja, sicer sestavljeno iz prevodov besed.</summary>
        public static string ImePolja(string polje)
        {
            NaloziPrikaz();
            string niz = (polje ?? "").Trim();
            // A whole-field translation wins over the suffix handling and word assembly below.
            if (_polja.TryGetValue(niz, out string prevod) && !string.IsNullOrEmpty(prevod)) return prevod;
            bool opis = false;
            // _NAZIV_SL in _OPIS_SL sta slovenski varianti osnovnega polja; opis dobi pripono.
            string gornji = niz.ToUpperInvariant();
            // "_NAZIV_SL" is 9 characters and "_OPIS_SL" is 8. For example, "VRSTA_OPIS_SL" is
            // looked up as "VRSTA", and " (opis)" is added to the result.
            if (gornji.EndsWith("_NAZIV_SL")) niz = niz.Substring(0, niz.Length - 9);
            else if (gornji.EndsWith("_OPIS_SL")) { niz = niz.Substring(0, niz.Length - 8); opis = true; }
            if (_polja.TryGetValue(niz, out prevod) && !string.IsNullOrEmpty(prevod))
                return opis ? prevod + " (opis)" : prevod;
            // Each '_' segment is translated on its own, and untranslated segments are lowercased.
            // With no translations, "STEVILO_HIS" becomes "Stevilo his".
            var deli = niz.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(d => _besede != null && _besede.TryGetValue(d, out string b) ? b : d.ToLowerInvariant());
            string z = string.Join(" ", deli).Trim();
            // A name made only of underscores gives no words, so the original text is returned.
            if (z.Length == 0) return polje ?? "";
            z = char.ToUpperInvariant(z[0]) + z.Substring(1);
            return opis ? z + " (opis)" : z;
        }

        /// <summary>Jezikovna varianta polja (_HU, _IT, _EN).</summary>
        public static bool SkritoPolje(string polje)
        {
            string g = (polje ?? "").ToUpperInvariant();
            // The suffix test ignores case, so "naziv_en" is hidden too.
            return g.EndsWith("_HU") || g.EndsWith("_IT") || g.EndsWith("_EN");
        }
        /// <summary>Tehnično polje (EID, _ID, ID_, šifra …) ali polje, ki ima slovenski naziv v ločenem polju _NAZIV_SL.</summary>
        public static bool TehnicnoPolje(string polje, ICollection<string> vsa)
        {
            string g = (polje ?? "").ToUpperInvariant();
            // ID_UPRAVLJAVCA is exempt from the ID_ prefix rule; the other listed names are
            // matched exactly after uppercasing.
            if (g.StartsWith("EID") || g.EndsWith("_ID") || (g.StartsWith("ID_") && g != "ID_UPRAVLJAVCA")
                || g == "FEATUREID" || g == "OBJECTID" || g == "GML_ID" || g == "DATUM_SYS" || g.EndsWith("_SIFRA"))
                return true;
            // The lookup uses the uppercased name, so with a case-sensitive collection a companion
            // field is found only if it is stored in uppercase.
            return vsa != null && vsa.Contains(g + "_NAZIV_SL");
        }

        private static string IzBesed(string sloj)
        {
            string ime = (sloj ?? "").Trim();
            var deli = ime.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The first segment is treated as a code and dropped only when other segments follow.
            // "AP-OBJ-ZG" yields the words for "OBJ" and "ZG", while "DOF" stays as it is.
            if (deli.Count > 1) deli.RemoveAt(0);   // koda
            if (deli.Count == 0) return ime;
            var prevod = deli.Select(d => _besede != null && _besede.TryGetValue(d, out string b) ? b : d.ToLowerInvariant());
            string z = string.Join(" ", prevod).Trim();
            // Only the first character is uppercased; the translated words keep their own case.
            return z.Length == 0 ? ime : char.ToUpperInvariant(z[0]) + z.Substring(1);
        }

        /// Kratko ime za seznam: prikazno ime sloja, sicer skrajšan opis ali ključ.
        private static string NazivNaVoljo(string dxf, string opis, string kljuc)
        {
            NaloziPrikaz();
            // The display name is looked up by dxf layer, not by catalog key.
            if (!string.IsNullOrEmpty(dxf) && _prikaz.TryGetValue(dxf, out var par)
                && !string.IsNullOrEmpty(par.Key))
                return par.Key;                                     // Prikazno
            // Without a description, the catalog key itself is shortened.
            return Kratko(string.IsNullOrEmpty(opis) ? kljuc : opis);
        }

        /// Opis do prvega oklepaja, vejice ali približno 44 znakov.
        private static string Kratko(string besedilo)
        {
            // The cut is made at the first " (" and then at the first comma. For example, "Ceste,
            // poti (DKN)" becomes "Ceste".
            string z = (besedilo ?? "").Split(new[] { " (" }, StringSplitOptions.None)[0].Trim();
            z = z.Split(',')[0].Trim();
            // Longer text is cut to 43 characters, trailing spaces are trimmed and an ellipsis is
            // added, so the result is at most 44 characters.
            if (z.Length > 44) z = z.Substring(0, 43).TrimEnd() + "…";
            // If cutting leaves nothing, for example text starting with a comma, the original text
            // is returned.
            return z.Length == 0 ? besedilo : z;
        }

        /// <summary>
        /// Pošlji zahtevo v aktivni AutoCAD: (zr:uvozi-sloj "ključ").
        /// </summary>
        public static void SproziUvoz(string kljuc)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Nothing is sent without an active document or a key.
            if (doc == null || string.IsNullOrEmpty(kljuc)) return;
            // Double quotes are removed so the key cannot end the Lisp string literal early.
            string cisto = kljuc.Replace("\"", "");
            // The expression is sent followed by a space.
            Lisp.Poslji(doc, "(zr:uvozi-sloj \"" + cisto + "\") ");
        }

        /// <summary>Pravilo razdelitve: sloji s predpono sodijo v skupino in podskupino.</summary>
        public class Pravilo
        {
            /// <summary>
            /// Empty only in the fallback rule built by Razvrsti, never in rules read from the
            /// catalog.
            /// </summary>
            public string Predpona { get; set; }
            public string Skupina { get; set; }
            public string Podskupina { get; set; }
        }
    }
}
