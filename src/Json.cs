/*
 * Parses JSON text into a Jv tree with the recursive-descent Bralnik, maps objects onto plain
 * classes through reflection, and writes such classes back as text. Reading goes from Razclen to
 * Bralnik.Vrednost, which dispatches on the first character to Objekt, Polje, Niz, Beseda or
 * Stevilo while carrying a depth counter. Preslikaj and Napolni then copy matching keys into
 * public read-write properties using Najdi and Pretvori. Writing goes ZapisiObjekt →
 * ZapisiVrednost → ZapisiNiz and covers the same property types that Pretvori reads: string, bool,
 * int, double and List<string>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Galtalio
{
    /// <summary>
    /// Majhen bralnik in zapisovalnik JSON po predpisih (RFC 8259).
    ///
    /// Bralnik: objekti, polja, nizi z ubeznimi zaporedji \" \\ \/ \b \f \n \r \t in \uXXXX,
    /// stevila, true/false/null. Ugnezditev je omejena na 64 ravni, velikost besedila na
    /// 64 M znakov; napake so JsonNapaka. Stevila se berejo s CultureInfo.InvariantCulture.
    ///
    /// Zapisovalnik: decimalna tocka (InvariantCulture) in round trip natancnost "R".
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Najvecja dopustna dolzina besedila v znakih.
        /// </summary>
        public const int NajvecZnakov = 64 * 1024 * 1024;

        /// <summary>
        /// Najvecja dopustna ugnezditev (polja v objektih v poljih).
        /// </summary>
        public const int NajvecGlobine = 64;


        // --- Bralnik -----------------------------------------------------------------

        /// <summary>
        /// Razclani JSON-besedilo in vrni drevo vrednosti. Napaka: JsonNapaka.
        /// </summary>
        public static Jv Razclen(string besedilo)
        {
            // Null input and text longer than NajvecZnakov both throw JsonNapaka before any
            // parsing starts.
            if (besedilo == null)
            {
                throw new JsonNapaka("ni vsebine");
            }
            if (besedilo.Length > NajvecZnakov)
            {
                throw new JsonNapaka("datoteka je prevelika za branje");
            }
            // Exactly one value is parsed, starting at depth 0; whitespace and byte-order marks
            // around it are skipped.
            Bralnik bralnik = new Bralnik(besedilo);
            bralnik.PreskociPrazno();
            Jv koren = bralnik.Vrednost(0);
            bralnik.PreskociPrazno();
            // Anything left after the root value is an error, e.g. "{} x" throws and reports
            // position 3.
            if (!bralnik.Konec)
            {
                throw new JsonNapaka($"odvecna vsebina na mestu {bralnik.Mesto}");
            }
            return koren;
        }

        /// <summary>
        /// Preslikaj objekt v poljubno telo z javnimi lastnostmi; imena se ujemajo brez
        /// razlikovanja velikosti crk. Tuji kljuci se prezrejo, manjkajoci kljuci
        /// pustijo privzeto vrednost. Ce vrednost ni objekt, vrne privzeto vrednost tipa.
        /// </summary>
        public static T Preslikaj<T>(Jv v) where T : new()
        {
            // Arrays, scalars and JSON null give default(T), which is null for class types;
            // BeriSeznam relies on this to drop such elements.
            if (v == null || v.Vrsta != JVrsta.Objekt)
            {
                return default;
            }
            // Properties with no matching key keep the values set by T's constructor.
            T cilj = new T();
            Napolni(cilj, v);
            return cilj;
        }

        /// <summary>
        /// Razclani in preslikaj v tip; privzeta vrednost, ce koren ni objekt.
        /// </summary>
        public static T Beri<T>(string besedilo) where T : new()
        {
            // Errors in the text still throw; only a well-formed root that is not an object gives
            // default(T).
            return Preslikaj<T>(Razclen(besedilo));
        }
        /// <summary>
        /// Razclani vrhovno polje objektov v seznam telesc. Elementi, ki niso objekti
        /// (null, nizi, stevila: JSON jih sme ponuditi tudi v polju objektov), se
        /// preskocijo.
        /// </summary>
        public static List<T> BeriSeznam<T>(string besedilo) where T : new()
        {
            // Malformed text throws here; a well-formed root that is not an array gives an empty
            // list.
            Jv v = Razclen(besedilo);
            List<T> izhod = new List<T>();
            if (v.Vrsta != JVrsta.Polje)
            {
                return izhod;
            }
            foreach (Jv el in v.Elementi())
            {
                T telo = Preslikaj<T>(el);
                if (telo != null)
                {
                    izhod.Add(telo);
                }
            }
            return izhod;
        }

        /// <summary>
        /// Kopira vrednosti JSON-objekta v javne lastnosti cilja; kljuci, ki se ne ujemajo,
        /// in neujemajoce se vrste se preskocijo, lastnost pa ostane na privzeti vrednosti.
        /// </summary>
        private static void Napolni(object cilj, Jv v)
        {
            // Only public instance properties with both a getter and a setter are filled, the same
            // set the writer emits.
            foreach (PropertyInfo p in cilj.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanWrite || !p.CanRead)
                {
                    continue;
                }
                Jv el = Najdi(v, p.Name);
                if (el == null)
                {
                    continue;
                }
                // A null conversion leaves the property untouched. That covers a wrong JSON kind,
                // an unsupported property type and an int out of range.
                object pretvorjeno = Pretvori(el, p.PropertyType);
                if (pretvorjeno == null)
                {
                    continue;
                }
                // A failing SetValue is swallowed, so one bad property does not stop the others.
                try
                {
                    p.SetValue(cilj, pretvorjeno);
                }
                catch (Exception)
                {
                    // neujemajoca se vrsta: ostane privzeta vrednost
                }
            }
        }

        /// <summary>
        /// Najdi kljuc; najprej tocno ujemanje, nato brez razlikovanja velikosti crk.
        /// </summary>
        private static Jv Najdi(Jv objekt, string ime)
        {
            // The exact lookup uses the ordinal index. Only on a miss are the pairs scanned in
            // insertion order, ignoring case, so for property Name with keys "NAME" then "name",
            // "NAME" wins.
            if (objekt.Dobi(ime, out Jv tocno))
            {
                return tocno;
            }
            foreach (KeyValuePair<string, Jv> par in objekt.Pari())
            {
                if (string.Equals(par.Key, ime, StringComparison.OrdinalIgnoreCase))
                {
                    return par.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Pretvori vrednost v tip lastnosti; null, ce pretvorba ni mogoca.
        /// </summary>
        private static object Pretvori(Jv v, Type vrsta)
        {
            // A JSON number never becomes a string and a string never becomes a number. The
            // nullable results of Logicna and Stevilo box to null when the kind differs.
            if (vrsta == typeof(string))
            {
                return v.Vrsta == JVrsta.Niz ? v.Niz() : null;
            }
            if (vrsta == typeof(bool))
            {
                return v.Logicna();
            }
            if (vrsta == typeof(double))
            {
                return v.Stevilo();
            }
            if (vrsta == typeof(int))
            {
                double? d = v.Stevilo();
                // The range is checked before rounding, and Math.Round rounds halves to even, so
                // 2.5 becomes 2 and 3.5 becomes 4.
                return d is null || d < -2147483648.0 || d > 2147483647.0
                    ? null
                    : (object)(int)Math.Round(d.Value);
            }
            // Only the exact type List<string> is filled, and elements that are not strings are
            // dropped, so ["a",1,"b"] gives a list of two.
            if (vrsta == typeof(List<string>))
            {
                if (v.Vrsta != JVrsta.Polje)
                {
                    return null;
                }
                List<string> seznam = new List<string>();
                foreach (Jv el in v.Elementi())
                {
                    if (el.Vrsta == JVrsta.Niz)
                    {
                        seznam.Add(el.Niz());
                    }
                }
                return seznam;
            }
            // Any other property type yields null, so Napolni skips it.
            return null;
        }

        // --- Zapisovalnik ------------------------------------------------------------

        /// <summary>
        /// Zapisi javne lastnosti objekta kot JSON z decimalno tocko (InvariantCulture) in
        /// round trip natancnostjo "R". Zapisljive so lastnosti tipa string, bool, int,
        /// double in List&lt;string&gt;; druge se preskocijo.
        /// </summary>
        public static string Zapisi(object o, bool lepo = true)
        {
            // With lepo, output has newlines and two spaces of indent per level; without it, no
            // whitespace at all.
            StringBuilder sb = new StringBuilder();
            ZapisiObjekt(sb, o, lepo, 0);
            return sb.ToString();
        }

        private static void ZapisiObjekt(StringBuilder sb, object o, bool lepo, int raven)
        {
            PropertyInfo[] zapisljive = o.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // At level 0, members are indented two spaces and the closing brace not at all; each
            // nested level adds two more.
            string razmik     = lepo ? new string(' ', (raven + 1) * 2) : "";
            string razmikKonca = lepo ? new string(' ', raven * 2)      : "";
            sb.Append('{');
            bool prvi = true;
            foreach (PropertyInfo p in zapisljive)
            {
                if (!p.CanRead || !p.CanWrite)
                {
                    continue;
                }
                object v;
                try
                {
                    // A getter that throws only drops that property from the output.
                    v = p.GetValue(o);
                }
                catch (Exception)
                {
                    continue;
                }
                // The type check comes after GetValue, so getters of skipped properties still run.
                if (!Zapisljiva(p.PropertyType))
                {
                    continue;
                }
                // Commas go before every member except the first, so none trails the last one.
                if (!prvi)
                {
                    sb.Append(',');
                }
                prvi = false;
                if (lepo)
                {
                    sb.Append('\n');
                    sb.Append(razmik);
                }
                ZapisiNiz(sb, p.Name);
                sb.Append(':');
                if (lepo)
                {
                    sb.Append(' ');
                }
                ZapisiVrednost(sb, v, lepo, raven + 1);
            }
            // An object with no written members stays "{}" even in pretty mode.
            if (lepo && !prvi)
            {
                sb.Append('\n');
                sb.Append(razmikKonca);
            }
            sb.Append('}');
        }

        /// <summary>
        /// Zapisljivi tipi lastnosti so string, bool, int, double in List&lt;string&gt;.
        /// </summary>
        private static bool Zapisljiva(Type t)
        {
            return t == typeof(string) || t == typeof(bool) || t == typeof(int)
                || t == typeof(double) || t == typeof(List<string>);
        }

        private static void ZapisiVrednost(StringBuilder sb, object v, bool lepo, int raven)
        {
            if (v is null)
            {
                sb.Append("null");
            }
            else if (v is string s)
            {
                ZapisiNiz(sb, s);
            }
            else if (v is bool b)
            {
                sb.Append(b ? "true" : "false");
            }
            else if (v is int i)
            {
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
            }
            else if (v is double d)
            {
                // JSON has no NaN or infinity, and Bralnik.Stevilo would reject them on reading,
                // so they are written as 0.
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    sb.Append('0');
                }
                else
                {
                    // "R" gives text that parses back to the same double.
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            else if (v is IEnumerable seznam)
            {
                // Strings were matched above, so this branch receives lists. Elements are indented
                // one level deeper than the bracket, and an empty list stays "[]".
                string razmik     = lepo ? new string(' ', (raven + 1) * 2) : "";
                string razmikKonca = lepo ? new string(' ', raven * 2)        : "";
                sb.Append('[');
                bool prvi = true;
                foreach (object el in seznam)
                {
                    if (!prvi)
                    {
                        sb.Append(',');
                    }
                    prvi = false;
                    if (lepo)
                    {
                        sb.Append('\n');
                        sb.Append(razmik);
                    }
                    ZapisiVrednost(sb, el, lepo, raven + 1);
                }
                if (lepo && !prvi)
                {
                    sb.Append('\n');
                    sb.Append(razmikKonca);
                }
                sb.Append(']');
            }
            else
            {
                // Any other value, such as a nested object, is written as null.
                sb.Append("null");
            }
        }

        /// <summary>
        /// Zapisi niz v narekovajih z ubeznimi zaporedji po RFC 8259; ostali krmilni
        /// znaki se zapisejo kot \uXXXX.
        /// </summary>
        private static void ZapisiNiz(StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string is written as an empty quoted string, not as null.
            string niz = s ?? "";
            for (int i = 0; i < niz.Length; i++)
            {
                char c = niz[i];
                // Quote, backslash and the five named control characters use their two-character
                // escapes.
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        continue;
                    case '\\':
                        sb.Append("\\\\");
                        continue;
                    case '\b':
                        sb.Append("\\b");
                        continue;
                    case '\f':
                        sb.Append("\\f");
                        continue;
                    case '\n':
                        sb.Append("\\n");
                        continue;
                    case '\r':
                        sb.Append("\\r");
                        continue;
                    case '\t':
                        sb.Append("\\t");
                        continue;
                }
                if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            sb.Append('"');
        }

        // --- Rekurzivni spust ----------------------------------------------------------

        private sealed class Bralnik
        {
            /// <summary>
            /// Whole input text; _i below is the cursor, and each parse method leaves it just past
            /// what it consumed.
            /// </summary>
            private readonly string _s;
            private int _i;

            public Bralnik(string s)
            {
                this._s = s;
                this._i = 0;
            }

            public bool Konec => this._i >= this._s.Length;
            public int Mesto => this._i;

            /// <summary>
            /// Skips the four JSON whitespace characters and also U+FEFF, so a byte-order mark is
            /// accepted at the start and between tokens.
            /// </summary>
            public void PreskociPrazno()
            {
                while (this._i < this._s.Length)
                {
                    char c = this._s[this._i];
                    if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                    {
                        this._i++;
                    }
                    else if (c == '\uFEFF') // BOM
                    {
                        this._i++;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Every read that needs a character goes through here, so truncated input raises
            /// JsonNapaka instead of an index error.
            /// </summary>
            private char Trenutni() =>
                this._i < this._s.Length
                    ? this._s[this._i]
                    : throw new JsonNapaka("vsebina se je koncala prezgodaj");

            public Jv Vrednost(int globina)
            {
                // The root is depth 0 and each array element or object member adds one, so a value
                // reached at depth 65 throws.
                if (globina > NajvecGlobine)
                {
                    throw new JsonNapaka($"vec kot {NajvecGlobine} ravni gnezdenja");
                }
                this.PreskociPrazno();
                switch (this.Trenutni())
                {
                    case '{':
                        return this.Objekt(globina);
                    case '[':
                        return this.Polje(globina);
                    case '"':
                        return Jv.ZaNiz(this.Niz());
                    case 't':
                        this.Beseda("true");
                        return Jv.ZaLogicno(true);
                    case 'f':
                        this.Beseda("false");
                        return Jv.ZaLogicno(false);
                    case 'n':
                        this.Beseda("null");
                        return Jv.Nic();
                    // Any other first character is treated as the start of a number; Stevilo
                    // throws if it cannot read one.
                    default:
                        return this.Stevilo();
                }
            }

            private void Beseda(string b)
            {
                // Compares the whole literal ordinally, so "tru" at the end of the text or "nul!"
                // throws. Characters after a complete literal are left for the caller to reject.
                if (this._i + b.Length > this._s.Length ||
                    string.CompareOrdinal(this._s, this._i, b, 0, b.Length) != 0)
                {
                    throw new JsonNapaka($"neznana beseda na mestu {this._i}");
                }
                this._i += b.Length;
            }

            /// <summary>
            /// Called with _i on '{'; an empty object returns at once. Repeated keys are resolved
            /// by Jv.Dodaj.
            /// </summary>
            private Jv Objekt(int globina)
            {
                Jv objekt = Jv.Prazna(JVrsta.Objekt);
                this._i++; // {
                this.PreskociPrazno();
                if (this.Trenutni() == '}')
                {
                    this._i++;
                    return objekt;
                }
                while (true)
                {
                    this.PreskociPrazno();
                    // After a comma a key must follow, so a trailing comma as in {"a":1,} throws
                    // here.
                    if (this.Trenutni() != '"')
                    {
                        throw new JsonNapaka($"kljuc mora biti niz (mesto {this._i})");
                    }
                    string kljuc = this.Niz();
                    this.PreskociPrazno();
                    if (this.Trenutni() != ':')
                    {
                        throw new JsonNapaka($"za kljucem manjka dvopicje (mesto {this._i})");
                    }
                    this._i++;
                    // Each member value is parsed one level deeper than its object.
                    objekt.Dodaj(kljuc, this.Vrednost(globina + 1));
                    this.PreskociPrazno();
                    char c = this.Trenutni();
                    if (c == ',')
                    {
                        this._i++;
                        continue;
                    }
                    if (c == '}')
                    {
                        this._i++;
                        return objekt;
                    }
                    throw new JsonNapaka($"pricakoval sem , ali }} (mesto {this._i})");
                }
            }

            /// <summary>
            /// Called with _i on '['. A trailing comma as in [1,] sends ']' to Stevilo, which finds
            /// nothing to read and throws.
            /// </summary>
            private Jv Polje(int globina)
            {
                Jv polje = Jv.Prazna(JVrsta.Polje);
                this._i++; // [
                this.PreskociPrazno();
                if (this.Trenutni() == ']')
                {
                    this._i++;
                    return polje;
                }
                while (true)
                {
                    polje.Dodaj(this.Vrednost(globina + 1));
                    this.PreskociPrazno();
                    char c = this.Trenutni();
                    if (c == ',')
                    {
                        this._i++;
                        continue;
                    }
                    if (c == ']')
                    {
                        this._i++;
                        return polje;
                    }
                    throw new JsonNapaka($"pricakoval sem , ali ] (mesto {this._i})");
                }
            }

            /// <summary>
            /// Called with _i on the opening quote and returns with _i after the closing quote. All
            /// characters other than quote and backslash, raw control characters included, are
            /// copied as they are.
            /// </summary>
            private string Niz()
            {
                this._i++; // "
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (this._i >= this._s.Length)
                    {
                        throw new JsonNapaka("niz ni zakljucen");
                    }
                    char c = this._s[this._i++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (this._i >= this._s.Length)
                    {
                        throw new JsonNapaka("niz ni zakljucen");
                    }
                    // A backslash must be followed by one of the letters handled below; anything
                    // else, e.g. \x, throws after the switch.
                    char e = this._s[this._i++];
                    switch (e)
                    {
                        case '"':
                            sb.Append('"');
                            continue;
                        case '\\':
                            sb.Append('\\');
                            continue;
                        case '/':
                            sb.Append('/');
                            continue;
                        case 'b':
                            sb.Append('\b');
                            continue;
                        case 'f':
                            sb.Append('\f');
                            continue;
                        case 'n':
                            sb.Append('\n');
                            continue;
                        case 'r':
                            sb.Append('\r');
                            continue;
                        case 't':
                            sb.Append('\t');
                            continue;
                        case 'u':
                            if (this._i + 4 > this._s.Length)
                            {
                                throw new JsonNapaka("okrnjen zapis \\u");
                            }
                            string znaki = this._s[this._i..(this._i + 4)];
                            if (!int.TryParse(znaki, NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int kod))
                            {
                                throw new JsonNapaka("neveljaven zapis \\u" + znaki);
                            }
                            sb.Append((char)kod);
                            this._i += 4;
                            continue;
                    }
                    throw new JsonNapaka($"neznano ubezno zaporedje \\{e}");
                }
            }

            /// <summary>
            /// Gathers a loose run of an optional sign, digits, '.', 'e', 'E', '+' and '-', then
            /// lets double.TryParse with the invariant culture decide. So "1-2" is gathered and
            /// then rejected, and a leading '+' is accepted.
            /// </summary>
            private Jv Stevilo()
            {
                int zacetek = this._i;
                if (this._i < this._s.Length && (this._s[this._i] == '-' || this._s[this._i] == '+'))
                {
                    this._i++;
                }
                while (this._i < this._s.Length)
                {
                    char c = this._s[this._i];
                    if ((c >= '0' && c <= '9') || c == '.' || c == 'e' || c == 'E' ||
                        c == '+' || c == '-')
                    {
                        this._i++;
                        continue;
                    }
                    break;
                }
                string s = this._s[zacetek..this._i];
                // An empty run means the value began with a character no branch of Vrednost
                // accepts, e.g. 'x' or ']'.
                if (s.Length == 0)
                {
                    throw new JsonNapaka($"nepricakovan znak na mestu {zacetek}");
                }
                if (!double.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d))
                {
                    throw new JsonNapaka($"neveljavno stevilo '{s}'");
                }
                // Overflowing input such as 1e999 is rejected, either by the parse check above or
                // here when the parse returns infinity.
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    throw new JsonNapaka($"stevilo '{s}' ni koncno");
                }
                return Jv.ZaStevilo(d);
            }
        }

    }
}
