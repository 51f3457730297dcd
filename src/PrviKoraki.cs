using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio
{
    /// <summary>
    /// Sprejemno okno ob prvem zagonu: uvoz podatkov za izbrano katastrsko občino in parcelo
    /// v novo risbo ali odprtje palete.
    /// </summary>
    public static class PrviKoraki
    {
        /// <summary>
        /// True while the Idle handler is registered, so repeated calls add it only once.
        /// </summary>
        private static bool _cakamo;

        public static string MapaUporabnika()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALTALIO");
        }

        /// <summary>Datoteka, ki okno po prvem zagonu izklopi.</summary>
        public static string PotSkrij()
        {
            return Path.Combine(MapaUporabnika(), "prvi_koraki_skrij.txt");
        }

        /// <summary>Datoteka, ki pove, da je bil prvi uvoz opravljen.</summary>
        public static string PotUvoza()
        {
            return Path.Combine(MapaUporabnika(), "prvi_uvoz.txt");
        }

        public static bool UvozOpravljen()
        {
            return File.Exists(PotUvoza());
        }

        public static bool Skrito()
        {
            return File.Exists(PotSkrij());
        }

        /// <summary>Ali okno ob zagonu pokažemo.</summary>
        public static bool ObZagonu()
        {
            // Shown at startup only until the first import is done and only if the user has not
            // hidden it.
            return !UvozOpravljen() && !Skrito();
        }

        public static void NastaviSkrij(bool skrij)
        {
            try
            {
                if (skrij)
                {
                    Directory.CreateDirectory(MapaUporabnika());
                    // Only the file's existence matters; its content is just a timestamp. Failures
                    // to write or delete are ignored, and the window then shows again.
                    File.WriteAllText(PotSkrij(), DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                }
                else if (File.Exists(PotSkrij()))
                    File.Delete(PotSkrij());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Okno se ob zagonu pokaže šele, ko AutoCAD prvič miruje; prijava se ne podvoji.
        /// </summary>
        public static void PrijaviObZagonu()
        {
            if (!ObZagonu() || _cakamo) return;
            _cakamo = true;
            Application.Idle += ObMirovanju;
        }

        private static void ObMirovanju(object sender, EventArgs e)
        {
            // Unsubscribed at once so the window opens on the first idle only. The check is
            // repeated because the state may change before idle.
            Application.Idle -= ObMirovanju;
            _cakamo = false;
            if (ObZagonu()) Odpri();
        }

        [CommandMethod(@"ZRPRVIKORAKI", CommandFlags.Session)]
        public static void Ukaz()
        {
            Odpri();
        }

        public static void Odpri()
        {
            PrviKorakiOkno okno;
            try
            {
                okno = new PrviKorakiOkno(Vzorec());
                Application.ShowModalWindow(okno);
            }
            catch (System.Exception ex)
            {
                Prijava.Javi(@"okna Prvi koraki ni bilo mogoce prikazat", ex);
                return;
            }

            // The "do not show again" choice is saved even when the user closes the window without
            // an action.
            NastaviSkrij(okno.NePrikazujVec);

            if (okno.Dejanje == DejanjePrvihKorakov.Uvoz)
                Uvozi(okno.Ko, okno.Parcela, okno.Rob, okno.Sloji);
            else if (okno.Dejanje == DejanjePrvihKorakov.Paleta)
            {
                var d = Application.DocumentManager.MdiActiveDocument;
                if (d != null) Lisp.Poslji(d, "_ZRPALETA ");
            }
        }

        /// <summary>Vzorec iz <c>kaprostor/prvi_koraki.json</c>, ob manjkajočih delih smiselni privzeti.</summary>
        public static VzorecPrvihKorakov Vzorec()
        {
            var v = new VzorecPrvihKorakov();
            try
            {
                string pot = Path.Combine(Katalog.Koren(), @"kaprostor", @"prvi_koraki.json");
                if (File.Exists(pot))
                    v = Json.Beri<VzorecPrvihKorakov>(File.ReadAllText(pot, Encoding.UTF8)) ?? v;
            }
            catch (IOException) { /* vzorec je le nasvet, ne težava */ }
            catch (JsonNapaka) { /* vzorec je le nasvet, ne težava */ }

            // Parish and parcel are taken from the settings only as a pair, so a half-filled
            // sample is never mixed with saved values.
            if (string.IsNullOrWhiteSpace(v.Ko) || string.IsNullOrWhiteSpace(v.Parcela))
            {
                var nast = Nastavitve.Preberi();
                if (!string.IsNullOrWhiteSpace(nast.Ko) && !string.IsNullOrWhiteSpace(nast.Parcela))
                {
                    v.Ko = nast.Ko;
                    v.Parcela = nast.Parcela;
                }
            }

            if (v.Sloji == null || v.Sloji.Count == 0) v.Sloji = Katalog.Privzeto();
            if (v.Rob <= 0) v.Rob = 50.0;
            return v;
        }

        /// <summary>
        /// Odpre novo risbo in v njej zažene Lisp <c>zr:prvi-uvoz</c>; zadnji argument pove,
        /// ali je bila risba na novo odprta.
        /// </summary>
        public static void Uvozi(string ko, string parcela, double rob, string sloji)
        {
            var prej = Application.DocumentManager.MdiActiveDocument;
            // The previous document is remembered so the Lisp argument can tell whether a new
            // drawing really became active.
            bool nova = NovaRisba();
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null)
            {
                MessageBox.Show(
                    @"Nove risbe ni bilo mogoce odpreti. Odpri ali naredi risbo in ponovi ukaz ZRPRVIKORAKI.",
                    @"GALTALIO - prvi koraki");
                return;
            }

            // The final argument is T only if a new drawing opened and is the active one,
            // otherwise nil.
            Lisp.Poslji(dok, Izraz(ko, parcela, rob, sloji, nova && !ReferenceEquals(dok, prej)));
        }

        /// <summary>
        /// Okno za uvoz po katastrski občini in parceli (gumb Parcela na traku); izbiro preda
        /// Lispu <c>zr:prvi-uvoz</c> v tekoči risbi.
        /// </summary>
        [CommandMethod(@"ZRUVOZ")]
        public static void Uvoz()
        {
            if (!Prijava.Zahtevaj()) return;
            var okno = new UvozOkno();
            if (Application.ShowModalWindow(okno) != true) return;
            Lisp.Poslji(Izraz(okno.Ko, okno.Parcela, okno.Rob, okno.Sloji, false));
        }

        /// <summary>
        /// <c>(zr:prvi-uvoz "KO" "parc" rob "k1,k2" T|nil)</c>; the trailing space makes the
        /// command line run the expression.
        /// </summary>
        internal static string Izraz(string ko, string parcela, double rob, string sloji, bool nova)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                @"(zr:prvi-uvoz ""{0}"" ""{1}"" {2} ""{3}"" {4}) ",
                ZaLisp(ko), ZaLisp(parcela), rob.ToString(@"0.###", CultureInfo.InvariantCulture),
                ZaLisp(sloji), nova ? @"T" : @"nil");
        }

        /// <summary>Odpre in aktivira novo risbo prek COM; ob neuspehu vrne false.</summary>
        private static bool NovaRisba()
        {
            try
            {
                var acad = typeof(Application).GetProperty(@"AcadApplication", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null, null);
                if (acad == null) return false;
                var docs = acad.GetType().InvokeMember(@"Documents", BindingFlags.GetProperty, null, acad, null);
                object noviDok;
                // Add is first called without arguments. If that throws, it is called again with
                // Type.Missing for the optional template argument.
                try { noviDok = docs.GetType().InvokeMember(@"Add", BindingFlags.InvokeMethod, null, docs, null); }
                catch (System.Reflection.TargetInvocationException)
                {
                    noviDok = docs.GetType().InvokeMember(@"Add", BindingFlags.InvokeMethod, null, docs, new object[] { Type.Missing });
                }
                if (noviDok == null) return false;
                noviDok.GetType().InvokeMember(@"Activate", BindingFlags.InvokeMethod, null, noviDok, null);
                return true;
            }
            catch (System.Exception) { return false; }
        }

        private static string ZaLisp(string besedilo)
        {
            // Quotes, backslashes and parentheses are removed so the value cannot close the Lisp
            // string or expression it is placed in.
            return (besedilo ?? @"").Replace(@"""", @"").Replace(@"\", @"").Replace(@"(", @"").Replace(@")", @"").Trim();
        }
    }
}
