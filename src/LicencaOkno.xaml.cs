/*
 * Runs the licence dialog, where the user either saves a licence key or starts a trial confirmed
 * by an e-mailed code, and shows the current licence state. Osvezi reads Licenca.Veljavna and sets
 * the status text, the save button label and whether the trial panel is shown; each successful
 * path calls it before closing. The trial takes two steps in order. Koda_Click starts it through
 * the Python program and keeps the returned id in _idPreizkusa, then Preizkus_Click confirms the
 * code against that id.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Windows_x=System.Windows;

namespace Galtalio
{
    /// <summary>
    /// Okno za vpis licence in za začetek preizkusa.
    /// </summary>
    public partial class LicencaOkno : Window
    {
        public LicencaOkno()
        {
            // The dictionary is merged before InitializeComponent so its resources already exist
            // when the XAML loads and when FindResource("BesediloTiho") is called later.
            Resources.MergedDictionaries.Add(Slog.Slovar());
            InitializeComponent();
            Logo.Source = Znak.Slika(24, Znak.Modra);
            Icon = Znak.Slika(32, Znak.Modra);
            // Osvezi writes to named controls, so it must run after InitializeComponent.
            Osvezi();
            Opomba.Text = "Odtis tega racunalnika: " + Licenca.Odtis();
            Loaded += delegate { Polje.Focus(); };
        }

        private void Osvezi()
        {
            // A null result means there is no valid licence; the else branch then shows the reason
            // from Licenca.Tezava.
            Licenca.Vsebina info = Licenca.Veljavna();
            if (info != null)
            {
                // Placeholder {5} sits right after the type, so with one module "kanal" the line
                // reads "Vrsta: X + modul " followed by ImeModula("kanal"); with no modules it
                // adds nothing.
                Stanje.Text = string.Format(
                    "Licenca je veljavna.\nNarocnik: {0}\nOznaka: {1}\nVrsta: {2}{5}\nVelja do: {3}  ({4})",
                    info.Narocnik, info.OznakaLicence, info.Vrsta,
                    Licenca.DatumZaLjudi(info.Do), Licenca.SeDni(Licenca.Dni(info)),
                    info.Moduli.Count > 0
                        ? " + modul " + string.Join(", ", info.Moduli.ConvertAll(Licenca.ImeModula))
                        : "");
                string opomba = Licenca.OpisPoteka(info);
                if (opomba.Length > 0) Stanje.Text += "\n\n" + opomba;
                TipkaShrani.Content = "Zamenjaj licenco";
                PloscaPreizkus.Visibility = Visibility.Collapsed;   // ključ je že vpisan
            }
            else
            {
                Stanje.Text = Licenca.Tezava();
                TipkaShrani.Content = "Shrani licenco";
                PloscaPreizkus.Visibility = Visibility.Visible;     // brez ključa: ponudi preizkus
            }
        }
        // pomočniki za klic Python programa (zadnja vrstica izhoda je JSON)
        private static Jv Klic(string argumenti)
        {
            int koda;
            string izhod = Prijava.PozeniPython(argumenti, 40000, out koda);
            // Trim drops the trailing newline, so the last element is the last printed line:
            // output "log\n{...}\n" gives ["log", "{...}"]. Any '\r' left by the split is removed
            // on the next line.
            string[] vrstice = (izhod ?? "").Trim().Split('\n');
            string zadnja = vrstice[vrstice.Length - 1].Trim();
            // If the last line is not an object or does not parse, the fallback builds
            // {"ok":false,"sporocilo":...} from the whole output, so callers can always read "ok"
            // and "sporocilo".
            try { if (zadnja.StartsWith("{", StringComparison.Ordinal)) return Json.Razclen(zadnja); } catch (JsonNapaka) { }
            return Json.Razclen("{\"ok\":false,\"sporocilo\":" + Niz(izhod.Length > 0 ? izhod : "Program ni odgovoril.") + "}");
        }
        private static string Niz(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the added escapes are not
            // doubled again: a"b\c becomes "a\"b\\c". Line breaks become spaces so the value stays
            // one JSON string.
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }
        private void PokaziPreizkus(string besedilo, bool napaka)
        {
            SporociloPreizkus.Text = besedilo;
            SporociloPreizkus.Foreground = napaka
                ? new SolidColorBrush(Color.FromRgb(255, 107, 107))
                : (Windows_x.Media.Brush)FindResource("BesediloTiho");
            SporociloPreizkus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Trial id from the last successful start. It stays 0 until then, and Preizkus_Click
        /// refuses to confirm while it is 0 or less.
        /// </summary>
        private int _idPreizkusa;

        private async void Koda_Click(object posiljatelj, RoutedEventArgs e)
        {
            string eposta = (PoljePreizkusEposta.Text ?? "").Trim();
            if (eposta.IndexOf('@') < 1 || eposta.IndexOf(' ') >= 0) { PokaziPreizkus("Vpiši veljaven e-poštni naslov.", true); return; }
            TipkaKoda.IsEnabled = false;
            PokaziPreizkus("Pošiljam ...", false);
            // Quotes are stripped so the address cannot close its quoted argument. The button
            // stays disabled until the background call returns, which blocks a second parallel
            // start.
            Jv d = await System.Threading.Tasks.Task.Run(() => Klic("--preizkus-zacni \"" + eposta.Replace("\"", "") + "\""));
            TipkaKoda.IsEnabled = true;
            Jv ok;
            if (d.Dobi("ok", out ok) && ok.Logicna().GetValueOrDefault())
            {
                // A missing or non-numeric id leaves 0, and that blocks confirmation later.
                _idPreizkusa = (int)(d.Dobi("id", out Jv i) ? (i.Stevilo() ?? 0) : 0);
                VrsticaKoda.Visibility = Visibility.Visible;
                TipkaKoda.Content = "Pošlji znova";
                PokaziPreizkus(d.NizPri("sporocilo") + " Vpiši 6-mestno kodo.", false);
                PoljeKoda.Focus();
            }
            else PokaziPreizkus(d.NizPri("sporocilo"), true);
        }

        private async void Preizkus_Click(object posiljatelj, RoutedEventArgs e)
        {
            // Inner spaces are removed, so "123 456" becomes "123456" and passes the length check.
            string koda = (PoljeKoda.Text ?? "").Replace(" ", "").Trim();
            if (koda.Length != 6 || !koda.All(char.IsLetterOrDigit) || _idPreizkusa <= 0) { PokaziPreizkus("Vpiši 6-mestno kodo iz e-pošte.", true); return; }
            TipkaPreizkus.IsEnabled = false;
            PokaziPreizkus("Preverjam ...", false);
            Jv d = await System.Threading.Tasks.Task.Run(() => Klic("--preizkus-potrdi " + _idPreizkusa + " " + koda));
            TipkaPreizkus.IsEnabled = true;
            Jv ok;
            // An ok reply alone does not close the dialog. Licenca.Veljavna must now also return a
            // licence.
            if (d.Dobi("ok", out ok) && ok.Logicna().GetValueOrDefault() && Licenca.Veljavna() != null)
            {
                Osvezi();
                Trak.OsveziModule();
                MessageBox.Show(this, d.NizPri("sporocilo") + "\n\nGALTALIO lahko zdaj uporabljaš.", "GALTALIO - preizkus", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            else PokaziPreizkus(d.NizPri("sporocilo"), true);
        }

        private void Shrani_Click(object posiljatelj, RoutedEventArgs e)
        {
            Napaka.Visibility = Visibility.Collapsed;
            string vnos = (Polje.Text ?? "").Trim();
            if (vnos.Length == 0) { Pokazi("Polje je prazno - prilepi licencni kljuc."); return; }
            // Ocisti keeps only ASCII letters, digits, '-', '_' and '.', so "\"AB-12.x\" " becomes
            // "AB-12.x".
            vnos = Ocisti(vnos);
            string sporocilo;
            // On failure the typed text stays in the field so the user can correct it.
            if (!Licenca.Shrani(vnos, out sporocilo)) { Pokazi(sporocilo); return; }
            Osvezi();
            Polje.Text = "";
            Trak.OsveziModule();
            DialogResult = true;
        }

        private void Odtis_Click(object posiljatelj, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw, for example when another process holds the
                // clipboard. The catch then shows the fingerprint for manual copying.
                Clipboard.SetText(Licenca.Odtis());
                Opomba.Text = "Odtis je prekopiran: " + Licenca.Odtis();
            }
            catch (Exception) { Opomba.Text = "Odtis: " + Licenca.Odtis() + " (prepisi rocno)"; }
        }

        private void Zapri_Click(object posiljatelj, RoutedEventArgs e)
        {
            // Closing returns true whenever a valid licence exists, even if nothing new was saved.
            DialogResult = Licenca.Veljavna() != null;
        }

        /// <summary>Skopiran ključ pogosto spremljajo narekovaji, oklepaji in presledki.</summary>
        internal static string Ocisti(string niz)
        {
            StringBuilder sb = new StringBuilder();
            string s = niz ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                    c == '-' || c == '_' || c == '.') sb.Append(c);
            }
            return sb.ToString();
        }

        private void Pokazi(string sporocilo)
        {
            // Shrani_Click hides this text at its start, so an old error does not remain after a
            // new attempt.
            Napaka.Text = sporocilo;
            Napaka.Visibility = Visibility.Visible;
        }
    }
}
