using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galtalio
{
    /// <summary>
    /// Licenca, sejna prijava in žeton licenčnega strežnika.
    ///
    /// Ključ je "VSEBINA.PODPIS": VSEBINA je JSON v base64url (narocnik, eposta, oznaka, vrsta,
    /// izdano yyyy-MM-dd, do yyyy-MM-dd, moduli[], racun, naprave, po želji odtis, sol in geslo),
    /// PODPIS pa podpis izdajatelja (ECDSA P-256, SHA-256, IEEE P1363) nad bajti vsebine v base64url.
    /// Ključ velja le s podpisom, ki se ujema z javnim ključem spodaj; zasebnega ključa program nima.
    /// Žeton strežnika (zeton.txt) ima enako obliko: odtis, oznaka, izdano (UTC, ISO), potece.
    /// </summary>
    public static class Licenca
    {
        private const string JavniKljuc =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg9lQ5DVNz5V9GC3QpH4AERxcjtvzD2KvLXCr4uM4G6918iC82o4+fo2HwGbQldDhQj8s0jwaF60qY5058rpNuw==";
        private const double UrSeje = 168.0;
        private const int DniOpozorila = 14;

        public sealed class Vsebina
        {
            public string Narocnik { get; set; } = "";
            public string Eposta { get; set; } = "";
            public string OznakaLicence { get; set; } = "";
            public string Vrsta { get; set; } = "";
            public string Izdano { get; set; } = "";
            public DateTime Do { get; set; }
            public List<string> Moduli { get; set; } = new List<string>();
            public bool ImaRacun { get; set; }
            public int Naprave { get; set; }
            internal string OdtisNaprave { get; set; } = "";
            internal string Sol { get; set; } = "";
            internal string Geslo { get; set; } = "";
        }

        public sealed class Zeton
        {
            public DateTime IzdanoUtc { get; set; }
            public DateTime Potece { get; set; }
            internal string OdtisNaprave { get; set; } = "";
            internal string OznakaLicence { get; set; } = "";
        }

        // --- datoteke -----------------------------------------------------------------

        /// <summary>Mapa z licenco, sejo, žetonom in zapisi o različici (%APPDATA%\GALTALIO).</summary>
        public static string Mapa() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GALTALIO");

        private static string Pot(string ime) => Path.Combine(Mapa(), ime);

        private static void Zapisi(string ime, string besedilo)
        {
            Directory.CreateDirectory(Mapa());
            File.WriteAllText(Pot(ime), besedilo, Encoding.UTF8);
        }

        private static void Brisi(string ime)
        {
            if (File.Exists(Pot(ime))) File.Delete(Pot(ime));
        }

        private static string Beri(string ime) =>
            File.Exists(Pot(ime)) ? File.ReadAllText(Pot(ime), Encoding.UTF8).Trim() : "";

        // --- licenca ------------------------------------------------------------------

        /// <summary>Shranjeno besedilo ključa ("" brez njega).</summary>
        public static string Preberi() => Beri("licenca.txt");

        /// <summary>Shranjena licenca, ki je zdaj veljavna, sicer null. Prebere se ob vsakem klicu.</summary>
        public static Vsebina Veljavna() => Razlog(out Vsebina v).Length == 0 ? v : null;

        /// <summary>Shranjena licenca s podpisom izdajatelja, tudi potekla ali za drug računalnik.</summary>
        public static Vsebina Shranjena() => Preveri(Preberi(), out Vsebina v).Length == 0 ? v : null;

        /// <summary>Zakaj ni veljavne licence ("" če je).</summary>
        public static string Tezava() => Razlog(out _);

        public static bool Shrani(string kljuc, out string sporocilo)
        {
            kljuc = (kljuc ?? "").Trim();
            string r = Preveri(kljuc, out Vsebina v);
            if (r.Length == 0) r = TezavaVsebine(v);
            if (r.Length > 0) { sporocilo = r; return false; }
            Zapisi("licenca.txt", kljuc);
            sporocilo = "Licenca je shranjena: " + v.Narocnik + ", velja do " + DatumZaLjudi(v.Do) + ".";
            return true;
        }

        public static void Odstrani() => Brisi("licenca.txt");

        private static string Razlog(out Vsebina v)
        {
            string kljuc = Preberi();
            v = null;
            if (kljuc.Length == 0)
                return "Licenca ni vpisana. Prilepi licenčni ključ iz e-pošte ali začni 14-dnevni preizkus.";
            string r = Preveri(kljuc, out v);
            return r.Length > 0 ? r : TezavaVsebine(v);
        }

        /// <summary>Oblika in podpis ključa; v je vsebina, ko je podpis pravi.</summary>
        internal static string Preveri(string kljuc, out Vsebina v)
        {
            v = null;
            string r = Podpisano(kljuc, out Jv j);
            if (r.Length > 0) return "Licenčni ključ " + r;
            if (!DateTime.TryParseExact(j.NizPri("do"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return "Licenčni ključ nima datuma veljavnosti.";
            v = new Vsebina
            {
                Narocnik = j.NizPri("narocnik"), Eposta = j.NizPri("eposta"), OznakaLicence = j.NizPri("oznaka"),
                Vrsta = j.NizPri("vrsta"), Izdano = j.NizPri("izdano"), Do = d,
                ImaRacun = j.Dobi("racun", out Jv rac) && rac.Logicna() == true,
                Naprave = j.Dobi("naprave", out Jv n) ? (int)(n.Stevilo() ?? 0) : 0,
                OdtisNaprave = j.NizPri("odtis"), Sol = j.NizPri("sol"), Geslo = j.NizPri("geslo")
            };
            if (j.Dobi("moduli", out Jv m))
                foreach (Jv e in m.Elementi()) if (e.Niz() != null) v.Moduli.Add(e.Niz());
            return "";
        }

        /// <summary>Rok in naprava podpisane licence ("" ko velja tu in zdaj).</summary>
        internal static string TezavaVsebine(Vsebina v)
        {
            if (DateTime.Today > v.Do.Date)
                return "Licenca je potekla " + DatumZaLjudi(v.Do) + ". Vpiši nov ključ ali podaljšaj naročnino.";
            if (v.OdtisNaprave.Length > 0 && v.OdtisNaprave != Odtis())
                return "Licenca je izdana za drug računalnik (odtis " + v.OdtisNaprave + ", ta računalnik " + Odtis() + ").";
            return "";
        }

        /// <summary>Razčleni "VSEBINA.PODPIS" in preveri podpis izdajatelja; vrne razlog zavrnitve ali "".</summary>
        private static string Podpisano(string kljuc, out Jv j)
        {
            j = null;
            int pika = kljuc.IndexOf('.');
            byte[] vsebina = Base64Url(pika < 0 ? kljuc : kljuc.Substring(0, pika));
            try { if (vsebina != null) j = Json.Razclen(Encoding.UTF8.GetString(vsebina)); }
            catch (JsonNapaka) { }
            if (j == null || j.Vrsta != JVrsta.Objekt)
                return "ni v pravi obliki (vsebina in podpis, ločena s piko).";
            string podpis = pika < 0 ? "" : kljuc.Substring(pika + 1);
            if (podpis.Length == 0) return "nima podpisa izdajatelja, zato ne velja.";
            byte[] p = Base64Url(podpis);
            using (ECDsa ec = ECDsa.Create())
            {
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(JavniKljuc), out _);
                if (p == null || !ec.VerifyData(vsebina, p, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return "ima podpis, ki se ne ujema z vsebino: ključ je spremenjen ali ga ni izdal GALTALIO.";
            }
            return "";
        }

        private static byte[] Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            try { return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
            catch (FormatException) { return null; }
        }

        // --- moduli -------------------------------------------------------------------

        public static bool ImaModul(string modul)
        {
            Vsebina v = Veljavna();
            return v != null && v.Moduli.Exists(m => string.Equals(m, modul, StringComparison.OrdinalIgnoreCase));
        }

        public static string BrezModula(string modul)
        {
            Vsebina v = Veljavna();
            return "Modul " + ImeModula(modul) + (v == null
                ? " ni na voljo: " + Tezava()
                : " ni vključen v licenco " + v.OznakaLicence + ". Doda se z novim ključem (Račun > Zamenjaj licenco).");
        }

        public static string ImeModula(string modul) => (modul ?? "").ToLowerInvariant() switch
        {
            "kanal" => "Kanalizacija",
            "vodovod" => "Vodovod",
            "hidro" => "HEC-HMS",
            "hecras" => "HEC-RAS",
            _ => modul ?? ""
        };

        // --- seja ---------------------------------------------------------------------

        /// <summary>E-pošta prijave, dokler seja velja, sicer null.</summary>
        public static string VeljavnaSeja() => SejaDo() != null ? Beri("seja.txt").Split('\n')[0].Trim() : null;

        public static DateTime? SejaDo()
        {
            string[] v = Beri("seja.txt").Split('\n');
            return v.Length == 2 && DateTime.TryParse(v[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)
                   && d > DateTime.Now ? d : (DateTime?)null;
        }

        public static void ZapisiSejo(string eposta) =>
            Zapisi("seja.txt", (eposta ?? "").Trim() + "\n" + DateTime.Now.AddHours(UrSeje).ToString("o", CultureInfo.InvariantCulture));

        public static void OdjaviSejo() => Brisi("seja.txt");

        /// <summary>Geslo računa: PBKDF2-SHA256 (100000 ponovitev) s soljo iz licence; e-pošta brez razlike v velikosti črk.</summary>
        public static bool PreveriGeslo(Vsebina v, string eposta, string geslo)
        {
            if (v == null || !v.ImaRacun || v.Geslo.Length == 0) return false;
            if (!string.Equals((eposta ?? "").Trim(), v.Eposta, StringComparison.OrdinalIgnoreCase)) return false;
            byte[] sol = Base64Url(v.Sol), hranjeno = Base64Url(v.Geslo);
            if (sol == null || hranjeno == null) return false;
            byte[] izracun = Rfc2898DeriveBytes.Pbkdf2(geslo ?? "", sol, 100000, HashAlgorithmName.SHA256, hranjeno.Length);
            return CryptographicOperations.FixedTimeEquals(izracun, hranjeno);
        }

        // --- žeton --------------------------------------------------------------------

        /// <summary>Ta izdaja zahteva žeton licenčnega strežnika (potrditev naprave).</summary>
        public static bool ZetonVgrajen => true;

        /// <summary>Prebere žeton strežnika; vrne "" ko velja, sicer razlog (zeton je tedaj null).</summary>
        public static string TezavaZetona(out Zeton zeton)
        {
            zeton = null;
            string besedilo = Beri("zeton.txt");
            if (besedilo.Length == 0)
                return "Licenčni strežnik te naprave še ni potrdil (ni žetona). Za potrditev je potrebna internetna povezava.";
            string r = Podpisano(besedilo, out Jv j);
            if (r.Length > 0) return "Žeton licenčnega strežnika " + r;
            if (!DateTime.TryParse(j.NizPri("izdano"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime izdano)
                || !DateTime.TryParseExact(j.NizPri("potece"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime potece))
                return "Žeton licenčnega strežnika nima datumov.";
            var z = new Zeton { IzdanoUtc = izdano, Potece = potece, OdtisNaprave = j.NizPri("odtis"), OznakaLicence = j.NizPri("oznaka") };
            if (z.OdtisNaprave != Odtis()) return "Žeton licenčnega strežnika je izdan za drug računalnik.";
            Vsebina l = Shranjena();
            if (l == null || l.OznakaLicence != z.OznakaLicence) return "Žeton licenčnega strežnika je izdan za drugo licenco.";
            if (DateTime.Today > z.Potece.Date)
                return "Žeton licenčnega strežnika je potekel " + DatumZaLjudi(z.Potece) + "; poveži se z internetom, da ga osveži.";
            zeton = z;
            return "";
        }

        /// <summary>Žeton, ki ga ni treba osvežiti: izdan v zadnjih 24 urah.</summary>
        public static bool ZetonSvez(Zeton z) => z != null && DateTime.UtcNow - z.IzdanoUtc < TimeSpan.FromHours(24);

        // --- besedila -----------------------------------------------------------------

        /// <summary>Odtis računalnika: SHA-256 imena računalnika in uporabnika, 16 šestnajstiških znakov v skupinah po 4.</summary>
        public static string Odtis()
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(
                Environment.MachineName.ToUpperInvariant() + "|" + Environment.UserName.ToLowerInvariant()));
            string hex = Convert.ToHexString(h, 0, 8);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        /// <summary>Dni do izteka (zadnji dan veljavnosti je Do); negativno, ko je licenca potekla.</summary>
        public static int Dni(Vsebina v) => (v.Do.Date - DateTime.Today).Days;

        /// <summary>"še 1 dan", "še 2 dneva", "še 3 dnevi", "še 5 dni"; 0 je "še danes".</summary>
        public static string SeDni(int dni)
        {
            if (dni < 0) return "poteklo";
            if (dni == 0) return "še danes";
            int o = dni % 100;
            return "še " + dni.ToString(CultureInfo.InvariantCulture) + " "
                   + (o == 1 ? "dan" : o == 2 ? "dneva" : o == 3 || o == 4 ? "dnevi" : "dni");
        }

        public static string DatumZaLjudi(DateTime datum) => datum.ToString("d. M. yyyy", CultureInfo.InvariantCulture);

        /// <summary>Opis poteka, ko se licenca izteka ali je potekla; "" sicer ali brez licence.</summary>
        public static string OpisPoteka(Vsebina v)
        {
            if (v == null) return "";
            int d = Dni(v);
            if (d < 0) return "Licenca je potekla " + DatumZaLjudi(v.Do) + ". Za nadaljevanje vpiši nov ključ (Račun > Zamenjaj licenco).";
            if (d > DniOpozorila) return "";
            return (v.Vrsta == "preizkus" ? "Preizkus se izteče " : "Licenca poteče ") + DatumZaLjudi(v.Do)
                   + " (" + SeDni(d) + "). Podaljšaj jo pravočasno, da ukazi ne obstanejo.";
        }

        /// <summary>Besedilo pasu v paleti ("" skrije pas); nevarno, ko ostanejo 3 dnevi ali manj.</summary>
        public static string KratekPotek(Vsebina v, out bool nevarno)
        {
            nevarno = false;
            if (v == null) return "";
            int d = Dni(v);
            if (d > DniOpozorila) return "";
            nevarno = d <= 3;
            return d < 0 ? "Licenca je potekla" : (v.Vrsta == "preizkus" ? "Preizkus: " : "Licenca: ") + SeDni(d);
        }

        /// <summary>Opozorilo o izteku veljavne licence ("" brez njega); enkrat na dan ga izpiše Prijava.Opozori.</summary>
        public static string Opozorilo() => OpisPoteka(Veljavna());
    }
}
