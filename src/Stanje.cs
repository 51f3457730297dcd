using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Galtalio;

/// <summary>Zadnje znano stanje ene skupine storitev. Stanje govori, ali uvozi s te storitve lahko uspejo.</summary>
public sealed class StanjeSkupine
{
    public string Ime = "";
    /// <summary>ok | ne | pocasi | delno | staro | neznano | preverjam</summary>
    public string Stanje = "neznano";
    public string Opis = "";
    /// <summary>Kdaj je stanje preverjeno, za prikaz (HH:mm ali dan in ura).</summary>
    public string Ura = "";
    public string Vir = "";
    /// <summary>Ali je stanje mlajše od StanjeStoritev.Svez.</summary>
    public bool Svez = true;
}

/// <summary>
/// Stanje strežnikov uvoza po skupinah (GURS, ARSO, DRSV). Živo preverjanje zažene skripto
/// v ozadju; izid se prebere iz datoteke stanja. Ob preverjanju se najprej javi "preverjam",
/// ko skripta konča, pa izid.
/// </summary>
public static class StanjeStoritev
{
    public static readonly string[] Skupine = { "GURS", "ARSO", "DRSV" };
    /// <summary>
    /// Younger than 10 minutes means fresh; between 10 and 60 means shown but not fresh; older than
    /// 60 becomes "staro".
    /// </summary>
    public static readonly TimeSpan Svez = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Zastara = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Every access to _zadnje, _casDatoteke, _tece and _preverjenoVSeji goes through this lock,
    /// because the background task reads and writes them.
    /// </summary>
    private static readonly object Zaklep = new();
    private static Dictionary<string, StanjeSkupine> _zadnje = Prazno("neznano");
    private static DateTime _casDatoteke = DateTime.MinValue;
    private static bool _tece;
    private static bool _preverjenoVSeji;

    /// <summary>Sproženo, ko se stanje spremeni; lahko iz niti v ozadju.</summary>
    public static event EventHandler? Spremenjeno;

    /// <summary>Pot do datoteke stanja v mapi uporabnika.</summary>
    public static string Pot() => Path.Combine(PrviKoraki.MapaUporabnika(), "stanje_storitev.json");

    /// <summary>Zadnje znano stanje po skupinah; ne sproža preverjanja.</summary>
    public static List<StanjeSkupine> Zadnje()
    {
        lock (Zaklep)
            return Skupine.Select(s => _zadnje[s]).ToList();
    }

    private static Dictionary<string, StanjeSkupine> Prazno(string stanje)
        => Skupine.ToDictionary(s => s, s => new StanjeSkupine { Ime = s, Stanje = stanje });

    /// <summary>Ob odprtju palete: najprej kar je v datoteki, živo preverjanje le prvič v seji, če ni svežega stanja.</summary>
    public static void ObOdprtju()
    {
        // Reads the file first. Its return value says whether any group has a fresh, known state.
        bool svezo = Preberi(DateTime.Now);
        bool prviKrat;
        lock (Zaklep)
        {
            // A live check runs only once per session, and only when the file had nothing fresh.
            prviKrat = !_preverjenoVSeji && !svezo;
            _preverjenoVSeji = true;
        }
        if (prviKrat)
            Preveri();
    }

    /// <summary>
    /// Datoteko stanja prebere znova, če se je spremenila in preverjanje ne teče.
    /// </summary>
    public static void OsveziCeTreba()
    {
        DateTime cas;
        try
        {
            cas = File.Exists(Pot()) ? File.GetLastWriteTime(Pot()) : DateTime.MinValue;
        }
        catch (Exception)
        {
            return;
        }
        bool potreben;
        lock (Zaklep)
            potreben = cas != _casDatoteke && !_tece;
        if (potreben)
            Preberi(DateTime.Now);
    }

    /// <summary>Zažene živo preverjanje v ozadju.</summary>
    public static void Preveri()
    {
        lock (Zaklep)
        {
            // Only one check runs at a time; a second call returns without changing anything.
            if (_tece)
                return;
            _tece = true;
            foreach (string s in Skupine)
                _zadnje[s] = new StanjeSkupine { Ime = s, Stanje = "preverjam" };
        }
        Javi();
        Task.Run(() =>
        {
            try
            {
                // Errors and timeouts of the script, with a 60000 ms limit, are swallowed; the
                // outcome is judged only from the state file.
                Prijava.PozeniPython("--stanje-storitev", 60000, out _);
            }
            catch (Exception)
            {
            }
            // _tece is cleared before reading, otherwise Preberi would skip publishing the result.
            lock (Zaklep) _tece = false;
            if (!Preberi(DateTime.Now))
            {
                // When nothing fresh was read, groups still marked "preverjam" go back to
                // "neznano", so the indicator never stays stuck.
                lock (Zaklep)
                    foreach (string s in Skupine)
                        if (_zadnje[s].Stanje == "preverjam")
                            _zadnje[s] = new StanjeSkupine { Ime = s };
                Javi();
            }
        });
    }

    /// <summary>Prebere datoteko stanja in ga objavi. Ko teče preverjanje, ne pokvari njegove sledi.</summary>
    private static bool Preberi(DateTime zdaj)
    {
        string? besedilo = null;
        DateTime cas = DateTime.MinValue;
        try
        {
            if (File.Exists(Pot()))
            {
                cas = File.GetLastWriteTime(Pot());
                besedilo = File.ReadAllText(Pot(), Encoding.UTF8);
            }
        }
        catch (Exception)
        {
        }
        var poSkupinah = Razberi(besedilo, zdaj);
        // "staro" and "neznano" never count as fresh, even if Svez is still true.
        bool svez = poSkupinah.Values.Any(s => s.Svez && s.Stanje is not ("staro" or "neznano"));
        lock (Zaklep)
        {
            // A running check keeps its "preverjam" state. The file timestamp is left unchanged
            // too, so the file is read again later.
            if (_tece)
                return svez;
            _zadnje = poSkupinah;
            _casDatoteke = cas;
        }
        Javi();
        return svez;
    }

    /// <summary>Razčleni besedilo datoteke stanja v stanja po skupinah.</summary>
    public static Dictionary<string, StanjeSkupine> Razberi(string? besedilo, DateTime zdaj)
    {
        // Missing, empty or invalid text gives "neznano" for every group, never an exception.
        var poSkupinah = Prazno("neznano");
        if (string.IsNullOrWhiteSpace(besedilo))
            return poSkupinah;
        Jv zapis;
        try
        {
            zapis = Json.Razclen(besedilo);
        }
        catch (JsonNapaka)
        {
            return poSkupinah;
        }
        foreach (string ime in Skupine)
        {
            if (!zapis.Dobi(ime, out Jv enota))
                continue;
            var stanje = new StanjeSkupine
            {
                Ime = ime,
                Stanje = enota.NizPri("stanje"),
                Opis = enota.NizPri("opis"),
                Vir = enota.NizPri("vir"),
            };
            // The time must match exactly, in local time with no zone. Any other form marks the
            // group "neznano", whatever state the file says.
            if (DateTime.TryParseExact(enota.NizPri("cas"), "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime kdaj))
            {
                // The same day shows only the time ("14:05"); another day adds day and month ("5.
                // 3. 14:05").
                stanje.Ura = kdaj.Date == zdaj.Date
                    ? kdaj.ToString("HH:mm", CultureInfo.InvariantCulture)
                    : kdaj.ToString("d. M. HH:mm", CultureInfo.InvariantCulture);
                TimeSpan starost = zdaj - kdaj;
                if (starost > Zastara)
                    stanje.Stanje = "staro";
                else if (starost > Svez)
                    stanje.Svez = false;
            }
            else
            {
                stanje.Stanje = "neznano";
            }
            poSkupinah[ime] = stanje;
        }
        return poSkupinah;
    }

    /// <summary>Opomba v dialogu - kaj barva kroglice pove v besedah.</summary>
    public static string Namig(StanjeSkupine s)
    {
        // Without a time, the source line is left out. Vir "uvoz" means the state was found during
        // an import.
        string vir = s.Ura.Length == 0 ? "" : "\n" +
            (s.Vir == "uvoz" ? "Ugotovljeno pri delu" : "Preverjeno") + " ob " + s.Ura + "; klik preveri znova.";
        string opis = s.Opis.Length > 0 ? "\n" + s.Opis : "";
        return s.Stanje switch
        {
            "ok" => s.Ime + " dela." + opis + vir,
            "pocasi" => s.Ime + " odgovarja počasi - uvoz bo trajal dlje." + opis + vir,
            "delno" => s.Ime + " dela le delno - del slojev morda ne bo uvožen." + opis + vir,
            "ne" => s.Ime + " ne odgovarja. Uvoz s tega strežnika ta čas ne bo uspel; GALTALIO ni kriv." + opis + vir,
            "staro" => "Zadnje znano stanje " + s.Ime + " je staro (ob " + s.Ura + "). Klik preveri znova.",
            "preverjam" => "Preverjam " + s.Ime + " ...",
            _ => "Stanje " + s.Ime + " še ni znano - pokaže ga prvi uvoz ali klik.",
        };
    }

    private static void Javi()
    {
        try
        {
            // Subscriber exceptions are swallowed, because the event can fire on a background
            // thread where nothing would catch them.
            Spremenjeno?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
