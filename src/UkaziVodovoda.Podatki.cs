/*
 * Stores and reads per-entity key=value data in AutoCAD extended data, and provides the prompt and
 * formatting helpers built on it. The readers scan model space for marker points or label blocks
 * whose data has VIR equal to Vir. They turn that data into typed objects (label offsets,
 * ProfilKanala, ShemeVoda), filling in defaults for missing values. ZapisiProfil and Zapisi write
 * values back through XData, which always puts the application name and VIR first. The erase
 * helpers first collect ObjectIds in a read transaction, then erase them in a separate transaction
 * with the document locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    public static partial class UkaziVodovoda
    {
        // Izbera pricakovanega materiala in premera cevi. Privzete vrednosti se
        // naslednje uporabe pomnijo v potrjenem urejevalniku.
        static bool IzberiCev(Editor ed, out string material, out int dn, out string razred)
        {
            // Beseda returns the previous material on Enter and null on cancel, so a cancel leaves
            // every remembered default unchanged.
            material = Beseda(ed, "\nMaterial cevi", new[] { "PE", "NL", "Jeklo" }, _material);
            dn = 0; razred = "";
            if (material == null) return false;
            // The remembered diameter is offered only when the same material is chosen again;
            // otherwise the default is 110 for PE and 100 for the others. For example, last run PE
            // 160 and now NL gives the default 100.
            dn = Celo(ed, material == "PE" ? "\nZunanji premer d (mm)" : "\nNazivni premer DN (mm)",
                material == _material ? _dn : (material == "PE" ? 110 : 100));
            // Celo returns -1 on cancel, and the prompt rejects zero and negatives, so this test
            // catches only a cancel.
            if (dn <= 0) return false;
            // The SDR class is asked for PE only; for NL and Jeklo razred stays "" and _razred
            // keeps its old value.
            if (material == "PE") { razred = Beseda(ed, "\nRazred", new[] { "SDR11", "SDR17" }, _razred); if (razred == null) return false; _razred = razred; }
            // The remembered material keeps the keyword spelling ("Jeklo"), while the value
            // returned is upper-cased ("JEKLO").
            _material = material; _dn = dn; material = material.ToUpperInvariant();
            return true;
        }

        // Za vsak oznaceni element vrne polozaj bloka oznake, sidrno tocko in kot.
        static Dictionary<string, double[]> OdmikiOznak(Database db)
        {
            // Keys are the ZA values, compared case-insensitively, so a later label for the same
            // element overwrites an earlier one. Each array holds block X, block Y, SX, SY and
            // SKOT, with SKOT defaulting to 0.
            Dictionary<string, double[]> o = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    Dictionary<string, string> p = Podatki.Slovar(br);
                    if (V(p, "VIR") != Vir || V(p, "VRSTA") != "OZNAKA" || V(p, "ZA") == "") continue;
                    double? sx = KanalJedro.Stevilo(V(p, "SX")), sy = KanalJedro.Stevilo(V(p, "SY"));
                    // A label is ignored entirely when SX or SY is missing or not a number.
                    if (sx != null && sy != null)
                        o[V(p, "ZA")] = new[] { br.Position.X, br.Position.Y, sx.Value, sy.Value, KanalJedro.Stevilo(V(p, "SKOT")) ?? 0 };
                }
                tr.Commit();
            }
            return o;
        }

        // Prebere vse profile, zapisane v oznacevalnih tockah risbe.
        static List<ProfilKanala> ProfiliVRisbi(Database db)
        {
            List<ProfilKanala> s = new List<ProfilKanala>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    DBPoint mt = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                    if (mt == null) continue;
                    Dictionary<string, string> p = Podatki.Slovar(mt);
                    if (V(p, "VIR") != Vir || V(p, "VRSTA") != "PROFIL") continue;
                    // VRSTICE has three encodings, mirroring ZapisiProfil: "" means not set
                    // (null), "-" means an explicitly empty list, and anything else is split on
                    // commas. For example, "a, b,,c" gives [a, b, c].
                    string vr = V(p, "VRSTICE");
                    s.Add(new ProfilKanala
                    {
                        Oznaka = V(p, "PROFIL"), Od = V(p, "OD"), Do = V(p, "DO"), Vrste = VodovodJedro.VrsticeProfila,
                        X = KanalJedro.Stevilo(V(p, "X")) ?? mt.Position.X, Y = KanalJedro.Stevilo(V(p, "Y")) ?? mt.Position.Y,
                        Mh = KanalJedro.Stevilo(V(p, "MH")) ?? 1000, Mv = KanalJedro.Stevilo(V(p, "MV")) ?? 100,
                        Pisava = KanalJedro.Stevilo(V(p, "PISAVA")) ?? 2.5, PisavaNaslova = KanalJedro.Stevilo(V(p, "PISAVA_N")) ?? 3.5,
                        PisavaKot = KanalJedro.Stevilo(V(p, "PISAVA_K")),
                        ZOd = KanalJedro.Stevilo(V(p, "Z_OD")), ZDo = KanalJedro.Stevilo(V(p, "Z_DO")),
                        Vrstice = vr == "" ? null : vr == "-" ? new List<string>() : vr.Split(',').Select(x => x.Trim()).Where(x => x != "").ToList()
                    });
                }
                tr.Commit();
            }
            return s;
        }

        // Nastavitve profila zapise v xdata njegove oznacevalne tocke.
        static void ZapisiProfil(Database db, ProfilKanala pr)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Writing xdata needs the document lock; the transaction is committed only after the
            // whole scan.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    DBPoint mt = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                    if (mt == null) continue;
                    Dictionary<string, string> p = Podatki.Slovar(mt);
                    // Every marker point carrying this PROFIL label is updated, not only the first
                    // one found.
                    if (V(p, "VIR") != Vir || V(p, "VRSTA") != "PROFIL" || V(p, "PROFIL") != pr.Oznaka) continue;
                    // An empty Od or Do keeps the stored value, while every other field is
                    // overwritten from pr.
                    if (!string.IsNullOrEmpty(pr.Od)) p["OD"] = pr.Od;
                    if (!string.IsNullOrEmpty(pr.Do)) p["DO"] = pr.Do;
                    p["MH"] = Stev(pr.Mh); p["MV"] = Stev(pr.Mv);
                    p["PISAVA"] = Stev(pr.Pisava); p["PISAVA_N"] = Stev(pr.PisavaNaslova);
                    // A null optional is written as "", which XData leaves out, so it reads back
                    // as null in ProfiliVRisbi.
                    p["PISAVA_K"] = pr.PisavaKot.HasValue ? Stev(pr.PisavaKot.Value) : "";
                    p["Z_OD"] = pr.ZOd.HasValue ? Stev(pr.ZOd.Value) : "";
                    p["Z_DO"] = pr.ZDo.HasValue ? Stev(pr.ZDo.Value) : "";
                    p["VRSTICE"] = pr.Vrstice == null ? "" : pr.Vrstice.Count == 0 ? "-" : string.Join(",", pr.Vrstice);
                    // Points are opened for read during the scan and upgraded only when they
                    // match.
                    mt.UpgradeOpen();
                    mt.XData = XData(p);
                }
                tr.Commit();
            }
        }

        // Najde v risbi oznacevalno tocko izrisanih montaznih shem in vrne njen
        // polozaj, merilo, pisavo in stevilo stolpcev.
        static ShemeVoda ShemeVRisbi(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    DBPoint mt = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                    if (mt == null) continue;
                    Dictionary<string, string> p = Podatki.Slovar(mt);
                    if (V(p, "VIR") != Vir || V(p, "VRSTA") != "SHEME") continue;
                    // Only the first SHEME marker in model space is used. Stolpcev is truncated by
                    // the cast, so 3.7 becomes 3.
                    ShemeVoda v = new ShemeVoda { X = KanalJedro.Stevilo(V(p, "X")) ?? mt.Position.X, Y = KanalJedro.Stevilo(V(p, "Y")) ?? mt.Position.Y, Merilo = KanalJedro.Stevilo(V(p, "MERILO")) ?? 50, Pisava = KanalJedro.Stevilo(V(p, "PISAVA")) ?? 2.5, Stolpcev = (int)(KanalJedro.Stevilo(V(p, "STOLPCEV")) ?? 4) };
                    // The transaction is committed before the early return, so it is still closed
                    // properly.
                    tr.Commit(); return v;
                }
                tr.Commit();
            }
            // A null result means the drawing has no schematics marker.
            return null;
        }

        // Iz rezultata prebere pot do DXF z montaznimi shemami, pobrise stare sheme
        // in vrne ukaz za vstavitev novih.
        static string VstaviSheme(Database db, Jv izid, Editor ed, out int stevilo)
        {
            stevilo = 0;
            // With no "sheme" entry nothing is erased and the caller gets an empty command.
            if (!izid.Dobi("sheme", out Jv sh)) return "";
            string dxf = sh.NizPri("dxf");
            // On a reported error or a missing file, the old schematics stay in the drawing and
            // stevilo stays 0.
            if (sh.NizPri("napaka") != "" || !File.Exists(dxf)) { ed.WriteMessage("\nMontazne sheme niso narisane: {0}\n", sh.NizPri("napaka")); return ""; }
            stevilo = sh.Dobi("stevilo", out Jv n) ? (int)(n.Stevilo() ?? 0) : 0;
            // The old schematics are erased only after the new DXF is confirmed to exist.
            Pobrisi(db, new[] { SlojShem, SlojShemBesedilo, SlojShemKote });
            // Backslashes are turned into forward slashes, so C:\a\b.dxf becomes (zr:vstavi
            // "C:/a/b.dxf") followed by a space.
            return "(zr:vstavi \"" + dxf.Replace("\\", "/") + "\") ";
        }

        // Odstrani vse entitete na slojih profila, ki pripadajo profilu z dano oznako.
        static void PobrisiProfil(Database db, string oznaka)
        {
            List<ObjectId> ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // The layer prefix is matched case-insensitively, but the PROFIL value must
                    // match oznaka exactly, case included.
                    if (e != null && e.Layer.StartsWith(PredponaProfila, StringComparison.OrdinalIgnoreCase) && V(Podatki.Slovar(e), "PROFIL") == oznaka) ids.Add(id);
                }
                tr.Commit();
            }
            // The ids are collected first and erased later in a transaction opened by Pobrisi with
            // the document locked.
            Pobrisi(db, ids);
        }

        // ---- XData -------------------------------------------------------------------

        // Zapise podatke elementov v njihove xdata.
        static void Zapisi(Database db, List<Element> elementi)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The application name must be in the RegApp table before AutoCAD accepts xdata
                // under it.
                Registriraj(tr, db);
                foreach (Element e in elementi)
                    try { ((Entity)tr.GetObject(e.Id, OpenMode.ForWrite)).XData = XData(e.P); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                tr.Commit();
            }
        }

        static ResultBuffer XData(Dictionary<string, string> p)
        {
            // The buffer always starts with the application name and VIR=Vir. Any VIR key in p is
            // dropped so that it never appears twice.
            List<TypedValue> t = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, Aplikacija), new TypedValue((int)DxfCode.ExtendedDataAsciiString, "VIR=" + Vir) };
            // The remaining keys are written in ordinal order, and empty values are left out
            // entirely.
            foreach (string k in p.Keys.Where(x => x != "VIR").OrderBy(x => x, StringComparer.Ordinal))
                if (!string.IsNullOrEmpty(p[k]))
                {
                    string niz = k + "=" + p[k];
                    // XData je omejena na 255 znakov po nizu, zato se daljsi nizi odrezejo.
                    t.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, niz.Length > 250 ? niz.Substring(0, 250) : niz));
                }
            return new ResultBuffer(t.ToArray());
        }

        // Iz podatkov odstrani vse izracunane rezultate (kljuci s koncnico _IZR),
        // da ostanejo le vhodni podatki.
        static Dictionary<string, string> BrezRezultatov(Dictionary<string, string> p)
        {
            // Both the suffix test and the new dictionary are case-insensitive. For example, {Q,
            // Q_IZR, p_izr} keeps only Q.
            return p.Where(k => !k.Key.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);
        }

        static void Registriraj(Transaction tr, Database db)
        {
            RegAppTable rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The table is upgraded to write only when the name is missing, so repeated calls add
            // nothing.
            if (rt.Has(Aplikacija)) return;
            rt.UpgradeOpen();
            RegAppTableRecord rr = new RegAppTableRecord { Name = Aplikacija };
            rt.Add(rr); tr.AddNewlyCreatedDBObject(rr, true);
        }

        static void Pobrisi(Database db, IEnumerable<string> sloji)
        {
            // Layer names are compared case-insensitively.
            HashSet<string> s = new HashSet<string>(sloji, StringComparer.OrdinalIgnoreCase);
            List<ObjectId> ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null && s.Contains(e.Layer)) ids.Add(id);
                }
                tr.Commit();
            }
            Pobrisi(db, ids);
        }

        static void Pobrisi(Database db, IEnumerable<ObjectId> ids)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                    try { (tr.GetObject(id, OpenMode.ForWrite) as Entity)?.Erase(); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                tr.Commit();
            }
        }

        static void Pobrisi(string pot)
        {
            // A missing file is not an error, and I/O or permission failures are ignored.
            try { if (File.Exists(pot)) File.Delete(pot); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Vnos stevilske vrednosti kljuca: prazen vnos obdrzi staro vrednost, "-" jo pobrise.
        static bool Vnos(Editor ed, string poziv, Dictionary<string, string> p, string kljuc, Dictionary<string, string> nove)
        {
            string staro = V(p, kljuc);
            PromptResult r = ed.GetString(new PromptStringOptions(poziv + " <" + (staro == "" ? "prazno" : staro) + ", - pobrise>: "));
            if (r.Status != PromptStatus.OK) return false;
            string s = (r.StringResult ?? "").Trim();
            // Empty input copies the old value into nove (if there was one). A "-" leaves kljuc
            // out of nove, which is how a value gets removed.
            if (s == "") { if (staro != "") nove[kljuc] = staro; return true; }
            if (s == "-") return true;
            double? d = KanalJedro.Stevilo(s);
            // Input that is not a number prompts again recursively until a valid number or a
            // cancel.
            if (d == null) { ed.WriteMessage("\n" + s + " ni stevilo."); return Vnos(ed, poziv, p, kljuc, nove); }
            // The value is stored in canonical form through Stev, so "2.50" is stored as "2.5".
            nove[kljuc] = Stev(d.Value);
            return true;
        }

        // Ali kljuc podatka pripada dani vrsti elementa.
        static bool Ustreza(string tip, string kljuc)
        {
            // The types are compared case-sensitively in upper case. Connections, reservoirs and
            // stations accept only their own keys. For example, Ustreza("PRIKLJUCEK", "PE") is
            // false while Ustreza("HIDRANT", "PE") is true.
            switch (tip)
            {
                case "PRIKLJUCEK": return kljuc.StartsWith("P_BAR", StringComparison.Ordinal) || kljuc == "DN_OBST";
                case "VODOHRAN": return kljuc.StartsWith("GLADINA", StringComparison.Ordinal);
                case "HIDROPOSTAJA": return kljuc.StartsWith("HP_", StringComparison.Ordinal);
            }
            // For every other type, HP_ keys never apply, and the shaft keys apply only to
            // VODOMER.
            if (kljuc.StartsWith("HP_", StringComparison.Ordinal)) return false;
            if (kljuc == "DN_JASKA" || kljuc == "KD_JASKA") return tip == "VODOMER";
            return kljuc == "PE" || kljuc == "Q_DODATNI";
        }

        static string ImeVrste(string tip)
        {
            // Returns the spelling used in Vrste, so "HIDRANT" gives "Hidrant"; any unknown type
            // falls back to "Vozlisce".
            return Vrste.FirstOrDefault(v => string.Equals(v, tip, StringComparison.OrdinalIgnoreCase)) ?? "Vozlisce";
        }

        static string Beseda(Editor ed, string poziv, string[] besede, string privzeto)
        {
            PromptKeywordOptions o = new PromptKeywordOptions(poziv);
            foreach (string b in besede) o.Keywords.Add(b);
            o.Keywords.Default = privzeto;
            o.AllowNone = true;
            PromptResult r = ed.GetKeywords(o);
            // Enter gives the default, and a cancel or any other non-OK status gives null.
            if (r.Status == PromptStatus.None) return privzeto;
            if (r.Status != PromptStatus.OK) return null;
            return r.StringResult ?? privzeto;
        }

        static int Celo(Editor ed, string poziv, int privzeto)
        {
            // Zero and negatives are rejected by the prompt itself, so -1 cannot be a real answer.
            PromptIntegerOptions o = new PromptIntegerOptions(poziv + " <" + privzeto.ToString() + ">: ") { AllowNone = true, AllowNegative = false, AllowZero = false };
            PromptIntegerResult r = ed.GetInteger(o);
            if (r.Status == PromptStatus.None) return privzeto;
            if (r.Status != PromptStatus.OK) return -1;
            return r.Value;
        }

        static bool Dovoljeno(Editor ed)
        {
            // When the vodovod module is not licensed, the reason is printed and the caller gets
            // false.
            if (Licenca.ImaModul("vodovod")) return true;
            ed.WriteMessage("\n" + Licenca.BrezModula("vodovod") + "\n");
            return false;
        }

        static string V(Dictionary<string, string> p, string k)
        {
            // A null dictionary, a missing key and a null value all become "", so callers only
            // need to compare with "".
            if (p == null || !p.TryGetValue(k, out string v)) return "";
            return v ?? "";
        }

        static string Stev(double v)
        {
            // Uses at most three decimals with a dot separator: 2.5 gives "2.5", 1.23456 gives
            // "1.235" and 100.0 gives "100".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string StevAliNull(string s)
        {
            double? d = KanalJedro.Stevilo(s);
            // Text that is not a number becomes the bare word null rather than a quoted string.
            return d == null ? "null" : Stev(d.Value);
        }

        // Niz v narekovajih z ubezanimi narekovaji, poslevnicami in kontrolnimi znaki.
        static string Niz(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // ---- vmesnik -----------------------------------------------------------------

        static readonly string[] Vrste = { "Vozlisce", "Hidrant", "Vodomer", "Prikljucek", "Vodohran", "Zracnik", "Blatnik", "Hidropostaja" };
        /// <summary>
        /// Static defaults kept between command runs; IzberiCev reads and updates the first three.
        /// </summary>
        static string _material = "PE", _razred = "SDR11";
        static int _dn = 110;
        static int _merilo = 500;
        static double _pisava = 2;
        static string _zavihek = "VOZLISCA", _iskanje = "";
        static NovVodovod _novVod = new NovVodovod();

        // Vhodni podatki elementa (brez rezultatov), urejeni po kljucih, v enem nizu.
        static string Podpis(Element e)
        {
            // Leaves out _IZR results, sorts keys case-insensitively and upper-cases them. For
            // example, {q=1, A=2, Q_IZR=5} gives "A=2|Q=1", so elements with the same inputs get
            // equal strings.
            return string.Join("|", e.P.Where(kv => !kv.Key.EndsWith("_IZR", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key.ToUpperInvariant() + "=" + kv.Value));
        }

        internal static bool EnakeTocke(List<Tc> a, List<Tc> b) // vsebujeta a in b iste tocke v isti ali nasprotni smeri
        {
            // Lists of different length, or empty lists, never count as equal.
            if (a.Count != b.Count || a.Count == 0) return false;
            // poravnaj zacetek b na zacetek a (ali konec a)
            List<Tc> r = a[0].Do(b[0]) <= Dopust ? b : b.AsEnumerable().Reverse().ToList();
            // Compares point by point against Dopust, so a reversed b whose end does not match
            // a[0] gives false.
            return a.Zip(r, (x, y) => x.Do(y) <= Dopust).All(x => x);
        }

        /// <summary>
        /// One element read from the drawing: its entity id, its key=value data and its points.
        /// </summary>
        sealed class Element
        {
            public ObjectId Id;
            public Dictionary<string, string> P;
            public double X, Y;
            public string Rocaj = "", Vrsta = "";
            public List<Tc> Tocke = new List<Tc>();
        }

        /// <summary>
        /// Location and settings of the drawn schematics; the defaults match those applied in
        /// ShemeVRisbi.
        /// </summary>
        sealed class ShemeVoda
        {
            public double X, Y;
            public double Merilo = 50, Pisava = 2.5;
            public int Stolpcev = 4;
        }
    }
}
