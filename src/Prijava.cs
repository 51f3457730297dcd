/*
 * Gates CAD commands behind a license and a session check, and hosts the login window those checks
 * open. Zahtevaj is the entry point: it may first refresh an embedded token through the Python CLI
 * module, then accepts an existing valid session or a license without an account, and otherwise
 * shows PrijavaOkno modally and re-reads the license state afterwards. Every path that returns
 * true first passes PreveriZeton and then runs Opozori. Opozori runs NovaRazlicica once per
 * process and the expiry warning at most once per day, using two static fields. PrijavaOkno only
 * writes the session through Licenca.ZapisiSejo, and Zahtevaj judges the result from Licenca, not
 * from the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    // Prijava uporabnika in preverjanje licence pred ukazi.
    public static class Prijava
    {
        /// <summary>
        /// Set at the start of the first NovaRazlicica call, before any check, so the update prompt
        /// is tried only once per process, even when reading the file fails.
        /// </summary>
        private static bool _razlicicaPreverjena;

        /// <summary>
        /// Zagotovi veljavno sejo: ali je že prijava, ali pa odpre okno za vnos. Vrne true, če
        /// je uporabnik prijavljen; false, če je prijava preklicana ali zavrnjena.
        /// </summary>
        public static bool Zahtevaj()
        {
            // When no valid license is loaded but one is stored and a token is embedded, a token
            // refresh runs first (30 s limit), so the checks below can see the license; its output
            // and exit code are ignored here.
            if (Licenca.Veljavna() == null && Licenca.Shranjena() != null && Licenca.ZetonVgrajen)
                PozeniPython("--zeton", 30000, out _);

            // Fast path: with both a valid license and a valid session, no window is shown.
            if (Licenca.Veljavna() != null && Licenca.VeljavnaSeja() != null)
            {
                if (!PreveriZeton()) return false;
                Opozori();              // opozorilo, če se licenca izteka
                return true;            // seja še velja
            }

            var licenca = Licenca.Veljavna();
            // A license with ImaRacun false needs no password, so the session is written under the
            // subscriber name.
            if (licenca != null && !licenca.ImaRacun)
            {
                // Licenca brez računa: seja se zapiše brez prijavnega okna.
                Licenca.ZapisiSejo(licenca.Narocnik);
                if (!PreveriZeton()) return false;
                Opozori();
                return true;
            }

            // Creating and showing the window are wrapped separately so the message names the step
            // that failed; either failure returns false.
            PrijavaOkno okno;
            try { okno = new PrijavaOkno(); }
            catch (Exception e) { Javi("prijavnega okna ni bilo mogoce ustvarit", e); return false; }
            try { Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno); }
            catch (Exception e) { Javi("prijavnega okna ni bilo mogoce prikazat", e); return false; }
            // The window's DialogResult is not read: cancel, three wrong passwords or a closed
            // window all end here, and success depends only on a valid license and session
            // existing now.
            bool ok = Licenca.Veljavna() != null && Licenca.VeljavnaSeja() != null;
            if (ok && !PreveriZeton()) return false;
            if (ok) Opozori();
            return ok;
        }

        // Preveri vgrajeni žeton licence; če ga ni ali ni svež, ga poskusi osvežiti in ob težavi pove razlog.
        internal static bool PreveriZeton()
        {
            // Without an embedded token there is nothing to check.
            if (!Licenca.ZetonVgrajen) return true;
            // A token with no reported problem that is also fresh passes without starting a
            // process.
            if (Licenca.TezavaZetona(out Licenca.Zeton zeton).Length == 0 && Licenca.ZetonSvez(zeton)) return true;
            // Otherwise a refresh is attempted and the token is checked again; after the refresh
            // only an empty problem text is required, not freshness.
            string izhod = PozeniPython("--zeton", 30000, out _);
            string tezava = Licenca.TezavaZetona(out zeton);
            if (tezava.Length == 0) return true;
            // The process output is preferred when it has text; otherwise the reason from
            // TezavaZetona is used. It goes to a dialog and to the command line, and a dialog
            // failure is swallowed so the command line still gets it.
            string sporocilo = izhod.Length > 0 ? izhod : tezava;
            try { MessageBox.Show(sporocilo, "GALTALIO - licenca", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception) { }
            Izpisi(sporocilo);
            return false;
        }

        // Požene modul programa v okolju Python in vrne njegov izpis (ali napako), koda je izhodna koda procesa.
        internal static string PozeniPython(string argumenti, int ms, out int koda)
        {
            // Stays -1 when the process is missing, cannot start, or times out; only a finished
            // process sets the real exit code.
            koda = -1;
            string python = Katalog.Python();
            if (!File.Exists(python))
                return "Ne najdem okolja " + python + " - zazeni NAMESTI.bat v mapi programa.";
            // Runs the kaprostor.cli module from the program root with output redirected and
            // decoded as UTF-8; PYTHONIOENCODING makes Python write the same encoding.
            var zagon = new ProcessStartInfo(python, "-m kaprostor.cli " + argumenti)
            {
                WorkingDirectory = Katalog.Koren(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            zagon.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            try
            {
                using (Process proces = Process.Start(zagon))
                {
                    if (proces == null) return "Pythona ni bilo mogoce zagnati.";
                    // Both streams are read asynchronously before waiting, because waiting first
                    // could block if the child fills a pipe buffer.
                    Task<string> izhod = proces.StandardOutput.ReadToEndAsync();
                    Task<string> napake = proces.StandardError.ReadToEndAsync();
                    if (!proces.WaitForExit(ms))
                    {
                        // A failing Kill is ignored, for example when the process exits just after
                        // the timeout.
                        try { proces.Kill(); } catch (Exception) { }
                        return "Licencni streznik se ni odzval pravocasno. Poskusi znova cez nekaj minut.";
                    }
                    koda = proces.ExitCode;
                    // Standard output wins; standard error is returned only when the trimmed
                    // output is empty, e.g. empty stdout and a Python traceback on stderr returns
                    // the traceback.
                    string besedilo = (izhod.Result ?? "").Trim();
                    return besedilo.Length > 0 ? besedilo : (napake.Result ?? "").Trim();
                }
            }
            catch (Exception e) { return "Pythona ni bilo mogoce zagnati: " + e.Message; }
        }

        private static void Izpisi(string besedilo)
        {
            try
            {
                // With no active document nothing is written; errors are swallowed.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nGALTALIO: " + besedilo + "\n");
            }
            catch (Exception) { }
        }

        // Opozorilo o izteku licence v ukazni vrstici, največ enkrat na dan.
        internal static void Opozori()
        {
            NovaRazlicica();
            // _opozorjeno starts at DateTime.MinValue, so the first warning shows; it is set only
            // after a successful write, so without a document the warning is retried on the next
            // call.
            if (_opozorjeno.Date == DateTime.Today) return;
            string opozorilo = Licenca.Opozorilo();
            if (string.IsNullOrEmpty(opozorilo)) return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                doc.Editor.WriteMessage("\nGALTALIO: " + opozorilo + "\n");
                _opozorjeno = DateTime.Today;
            }
            catch (Exception) { }
        }

        // Če zapis o zadnji različici pove, da je na voljo novejša, ponudi odpiranje strani za prenos:
        //   zadnja_razlicica.json    novejsa (logicna), razlicica, datum, povezava, novosti
        //   zadnja_prikazana.txt     zadnja različica, za katero je bilo okno že prikazano
        internal static void NovaRazlicica()
        {
            if (_razlicicaPreverjena) return;
            _razlicicaPreverjena = true;
            try
            {
                string dat = Path.Combine(Licenca.Mapa(), "zadnja_razlicica.json");
                if (!File.Exists(dat)) return;
                var m = Json.Razclen(File.ReadAllText(dat, Encoding.UTF8));
                // Continues only when the key "novejsa" exists and is boolean true; a missing
                // file, unparsable text or any other value ends silently.
                if (m == null || !m.Dobi("novejsa", out Jv n) || n.Logicna() != true) return;
                string rz = m.NizPri("razlicica") ?? "";
                if (rz.Length == 0) return;
                string videno = Path.Combine(Licenca.Mapa(), "zadnja_prikazana.txt");
                // The version is written before asking, so answering No does not bring the prompt
                // back for the same version; a different version string shows it again.
                if (File.Exists(videno) && File.ReadAllText(videno).Trim() == rz) return;
                File.WriteAllText(videno, rz);      // prikazano, po vprašanju ali ne: okno imamo za vsako različico le enkrat

                var sp = new StringBuilder();
                sp.Append("Na voljo je GALTALIO ").Append(rz);
                string dat2 = m.NizPri("datum") ?? "";
                if (dat2.Length > 0) sp.Append(" (").Append(dat2).Append(")");
                sp.Append(".");
                // The "Novosti:" heading is added only once at least one element exists; null
                // entries become empty lines.
                if (m.Dobi("novosti", out Jv lis))
                {
                    bool prvi = true;
                    foreach (var pod in lis.Elementi())
                    {
                        if (prvi) { sp.Append(Environment.NewLine).Append(Environment.NewLine).Append("Novosti:"); prvi = false; }
                        sp.Append(Environment.NewLine).Append("- ").Append(pod.Niz() ?? "");
                    }
                }
                sp.Append(Environment.NewLine).Append(Environment.NewLine)
                  .Append("Odprem stran za prenos? Po prenosu zaprite CAD in zaženite preneseno datoteko; ")
                  .Append("licenca in nastavitve ostanejo.");

                // Yes is the default button; any other result ends without opening anything.
                if (MessageBox.Show(sp.ToString(), "GALTALIO - nova različica",
                        MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) != MessageBoxResult.Yes) return;
                string pov = m.NizPri("povezava") ?? "";
                // Only an https link from the file is opened (case-insensitive check); anything
                // else is replaced by the fixed download address.
                if (!pov.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    pov = "https://prenos.example/prenos";
                // UseShellExecute lets the operating system open the link in the default browser.
                Process.Start(new ProcessStartInfo(pov) { UseShellExecute = true });
            }
            catch (Exception) { /* brez razlicice ni napak ob zagonu */ }
        }

        /// <summary>E-pošta prijavljenega, ali null.</summary>
        public static string Kdo() => Licenca.VeljavnaSeja();

        /// <summary>Ime naročila prijavljenega, ali null, če prijave ni.</summary>
        public static string Narocnik()
        {
            var p = Licenca.Veljavna();
            return p == null ? null : p.Narocnik;
        }


        /// <summary>Število dni do izteka licence, -1 če licence ni.</summary>
        public static int Dni()
        {
            var p = Licenca.Veljavna();
            // -1 separates "no license" from a license with zero days left.
            return p == null ? -1 : Licenca.Dni(p);
        }

        /// <summary>Zapre sejo.</summary>
        public static void Odjavi() => Licenca.OdjaviSejo();

        /// <summary>Odstrani licenco.</summary>
        public static void OdstraniLicenco() => Licenca.Odstrani();

        /// <summary>Okno z računom; odpre se tudi brez licence, saj se v njem licenca zamenja.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("ZRRACUN")]
        public static void UkazRacun()
        {
            // Does not call Zahtevaj, so the account window opens even without a valid license.
            try { Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(new RacunOkno()); }
            catch (Exception e) { Javi("okna Racun ni bilo mogoce prikazat", e); }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("ZRODJAVA")]
        public static void UkazOdjava()
        {
            // With no session left, the next Zahtevaj opens the login window, unless the license
            // has no account.
            Odjavi();
            Izpisi("odjavljen. Naslednji ukaz bo vprasal za e-posto in geslo.");
        }

        /// <summary>
        /// Writes the message, up to three exceptions along the InnerException chain, and the first
        /// stack-trace line that contains "Galtalio.". Example: an exception with two inner ones
        /// gives three type and message lines.
        /// </summary>
        internal static void Javi(string kaj, Exception e)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("\nGALTALIO: ").Append(kaj);
                Exception x = e;
                for (int i = 0; x != null && i < 3; x = x.InnerException, i++)
                    sb.Append("\n  ").Append(x.GetType().FullName).Append(": ").Append(x.Message);
                string[] vrstice = (e.StackTrace ?? "").Split('\n');
                foreach (string v in vrstice)
                    if (v.Contains("Galtalio."))
                    { sb.Append("\n  pri ").Append(v.Trim()); break; }
                sb.Append("\n");
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(sb.ToString());
            }
            catch (Exception) { /* diagnostika, ne sme sama odpovedati */ }
        }

        /// <summary>
        /// Date the expiry warning was last written; shared by all Opozori calls.
        /// </summary>
        private static DateTime _opozorjeno = DateTime.MinValue;
    }

    // Okno za prijavo z e-pošto in geslom.
    public partial class PrijavaOkno : Window
    {
        public string Uporabnik       { get; private set; } = "";
        /// <summary>
        /// Wrong-password attempts in this window instance; the third closes the window with
        /// DialogResult false.
        /// </summary>
        int      _zgresenih;

        public PrijavaOkno()
        {
            // The style dictionary is merged before InitializeComponent so resources used by the
            // markup resolve.
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Logo.Source = Znak.Slika(24, Znak.Modra);
            Icon = Znak.Slika(32, Znak.Modra);
            // With a license, its description and email are prefilled; otherwise the reason there
            // is none is shown.
            var licenca = Licenca.Veljavna();
            if (licenca != null)
            {
                OpisiLicenco(licenca);
                PoljeEposta.Text = licenca.Eposta;
            }
            else
            {
                Pokazi(Licenca.Tezava());
            }
            Opomba.Text = string.Format(CultureInfo.CurrentCulture,
                "Prijava velja {0:0} ur in odklene tudi ukaze v ukazni vrstici.", 168.0);
            // Focus is set once the window has loaded: to the password when the email is already
            // filled, else to the email.
            Loaded += delegate
            {
                if (PoljeEposta.Text.Length > 0) PoljeGeslo.Focus(); else PoljeEposta.Focus();
            };
        }

        void Polje_KeyDown(object posiljatelj, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter in the email field moves to the password; Enter in any other field using this
            // handler attempts login.
            if (posiljatelj == PoljeEposta) { PoljeGeslo.Focus(); e.Handled = true; }
            else { Poskusi(); e.Handled = true; }
        }

        void Prijava_Click(object posiljatelj, RoutedEventArgs e) => Poskusi();

        void Poskusi()
        {
            Napaka.Visibility = Visibility.Collapsed;
            // The license is read again on every attempt because Licenca_Click can replace it
            // while the window is open.
            var licenca = Licenca.Veljavna();
            if (licenca == null) { Pokazi(Licenca.Tezava()); return; }
            if (!licenca.ImaRacun)
            {
                Uporabnik = licenca.Narocnik;
                Licenca.ZapisiSejo(Uporabnik);
                DialogResult = true;
                return;
            }
            // On a wrong password the counter rises; at 3 the window closes, otherwise the
            // password is cleared for another try.
            if (!Licenca.PreveriGeslo(licenca, PoljeEposta.Text, PoljeGeslo.Password))
            {
                _zgresenih++;
                if (_zgresenih >= 3) { DialogResult = false; return; }
                Pokazi("Napacna e-posta ali geslo.");
                PoljeGeslo.Clear(); PoljeGeslo.Focus();
                return;
            }
            Uporabnik = (PoljeEposta.Text ?? "").Trim().ToLowerInvariant();
            Licenca.ZapisiSejo(Uporabnik);
            DialogResult = true;
        }

        void Licenca_Click(object posiljatelj, RoutedEventArgs e)
        {
            try { new LicencaOkno { Owner = this }.ShowDialog(); }
            catch (Exception ex) { Pokazi("Okna za licenco ni bilo mogoce odpret: " + ex.Message); return; }
            var licenca = Licenca.Veljavna();
            if (licenca == null) return;
            // Closes only when a session already exists; a new license without an account and
            // without a session keeps the window open until Prijava writes the session.
            if (!licenca.ImaRacun && Licenca.VeljavnaSeja() != null)
            {
                // Licenca brez računa s shranjeno sejo: prijava je opravljena.
                Uporabnik = licenca.Narocnik;
                DialogResult = true;
                return;
            }
            Napaka.Visibility = Visibility.Collapsed;
            OpisiLicenco(licenca);
            // Fills the email only when empty, so text the user typed is kept.
            if (PoljeEposta.Text.Length == 0) PoljeEposta.Text = licenca.Eposta;
            PoljeGeslo.Focus();
        }

        void OpisiLicenco(Licenca.Vsebina p)
        {
            // Opis poteka licence, če ga licenca ima, sicer datum izteka.
            string odspleta = Licenca.OpisPoteka(p);
            // Uses the license's own validity text when it is non-empty, otherwise the expiry date
            // with the remaining days.
            Narocnik.Text = odspleta.Length > 0
                ? "Licenca: " + p.Narocnik + "\n" + odspleta
                : string.Format(CultureInfo.CurrentCulture,
                    "Licenca: {0}\nVelja do {1} ({2}).",
                    p.Narocnik, Licenca.DatumZaLjudi(p.Do), Licenca.SeDni(Licenca.Dni(p)));
        }

        /// <summary>
        /// Closing with false does not decide the result; Zahtevaj still checks the license state.
        /// </summary>
        void Preklici_Click(object posiljatelj, RoutedEventArgs e) => DialogResult = false;

        void Pokazi(string sporocilo)
        {
            Napaka.Text = sporocilo;
            Napaka.Visibility = Visibility.Visible;
        }
    }
}
