/*
 * Exercises the licence checks in Licenca against files written into Licenca.Mapa(). The cases are
 * unsigned, foreign-signed and malformed keys, expiry and device binding of a Vsebina, module
 * gating and its message, the session file, the password check and the token file. Keys are built
 * as the base64url JSON payload, optionally followed by a dot and a base64url P-256 signature.
 * Tests that need an empty state call Licenca.Odstrani first, so they do not depend on files an
 * earlier test left behind.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Galtalio;
using Xunit;

namespace GaltalioPalette.Tests;

// Licenca, seja in žeton. Licenca.Mapa() je v začasni mapi nastavitev (Skupno.ZacasnaMapa).
public class LicencaTests
{
    /// <summary>
    /// Payload whose expiry lies far ahead and which lists four module keys, so in the tests below
    /// only the signature decides whether the key is rejected.
    /// </summary>
    const string Vsebina = "{\"narocnik\":\"Firma\",\"eposta\":\"a@b.si\",\"oznaka\":\"L-1\",\"vrsta\":\"letna\","
        + "\"izdano\":\"2025-01-01\",\"do\":\"2099-01-01\",\"moduli\":[\"kanal\",\"vodovod\",\"hidro\",\"hecras\"]}";

    static string Pot(string ime) => Path.Combine(Licenca.Mapa(), ime);
    /// <summary>
    /// Base64url without padding: trailing '=' is removed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Kljuc() => B64(Encoding.UTF8.GetBytes(Vsebina));

    static void Vpisi(string ime, string besedilo)
    {
        // The folder is created first so the write does not fail when the settings folder does not
        // exist yet.
        Directory.CreateDirectory(Licenca.Mapa());
        File.WriteAllText(Pot(ime), besedilo);
    }

    [Fact]
    public void Kljuc_brez_podpisa_je_zavrnjen()
    {
        Licenca.Odstrani();
        Assert.Contains("ni vpisana", Licenca.Tezava());
        // Shrani refuses a payload with no signature part and stores nothing, which is why Preberi
        // then returns an empty string.
        Assert.False(Licenca.Shrani(Kljuc(), out string sporocilo));
        Assert.Contains("nima podpisa", sporocilo);
        Assert.Equal("", Licenca.Preberi());
        // Ključ, ki bi ga zapisalo orodje mimo okna, tudi ne šteje.
        Vpisi("licenca.txt", Kljuc());
        // Writing the file directly bypasses Shrani, yet Veljavna and Shranjena still reject the
        // key and Tezava gives the same missing-signature reason.
        Assert.Null(Licenca.Veljavna());
        Assert.Null(Licenca.Shranjena());
        Assert.Contains("nima podpisa", Licenca.Tezava());
    }

    [Fact]
    public void Tuj_podpis_in_napacna_oblika_sta_zavrnjena()
    {
        // Pravilen podpis P-256 nad vsebino, a s ključem, ki ni izdajateljev.
        using var tuj = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The IEEE P1363 format gives the fixed-length r||s signature rather than DER, so the
        // signature is well formed and the rejection can only come from the key not matching.
        byte[] podpis = tuj.SignData(Encoding.UTF8.GetBytes(Vsebina), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        Vpisi("licenca.txt", Kljuc() + "." + B64(podpis));
        Assert.Null(Licenca.Veljavna());
        Assert.Contains("se ne ujema z vsebino", Licenca.Tezava());
        // "ni.kljuc" has the payload.signature shape but is still reported as being in the wrong
        // format.
        Assert.False(Licenca.Shrani("ni.kljuc", out string sporocilo));
        Assert.Contains("ni v pravi obliki", sporocilo);
    }

    [Fact]
    public void Potekla_licenca_in_drug_racunalnik()
    {
        // A Vsebina can be built directly, so the expiry rules are checked without signing; Do one
        // day back counts as expired.
        var v = new Licenca.Vsebina { Vrsta = "letna", Do = DateTime.Today.AddDays(-1) };
        Assert.Contains("potekla", Licenca.TezavaVsebine(v));
        // The out flag marks the short text as a warning.
        Assert.Equal("Licenca je potekla", Licenca.KratekPotek(v, out bool nevarno));
        Assert.True(nevarno);
        Assert.Contains("potekla", Licenca.OpisPoteka(v));
        v.Do = DateTime.Today;                       // zadnji dan še velja
        Assert.Equal("", Licenca.TezavaVsebine(v));
        // A fingerprint that does not match this device makes an otherwise valid payload fail with
        // the other-computer message.
        v.OdtisNaprave = "0000-0000-0000-0000";
        Assert.Contains("drug računalnik", Licenca.TezavaVsebine(v));
        v.Do = DateTime.Today.AddDays(30);           // daleč od izteka: pas v paleti je skrit
        Assert.Equal("", Licenca.KratekPotek(v, out nevarno));
    }

    [Fact]
    public void Brez_licence_ni_modulov()
    {
        Licenca.Odstrani();
        // With no licence, every module listed in the payload above is reported as unavailable.
        foreach (var m in new[] { "kanal", "vodovod", "hidro", "hecras" }) Assert.False(Licenca.ImaModul(m));
        string sporocilo = Licenca.BrezModula("kanal");
        Assert.Contains("Kanalizacija", sporocilo);
        // BrezModula combines the module's display name with the current Tezava reason.
        Assert.Contains(Licenca.Tezava(), sporocilo);
    }

    [Fact]
    public void Ima_modul_iz_Lispa_vrne_nil_in_izpise_razlog()
    {
        Licenca.Odstrani();
        var izhod = new StringWriter();
        var prej = Editor.Izhod;
        // The output writer is swapped for a StringWriter and restored in finally, so later tests
        // keep their writer even if the assert throws.
        Editor.Izhod = izhod;
        // 5005 is the result-buffer type code for a string argument.
        try { Assert.Null(Zagon.ImaModulIzLispa(new ResultBuffer(new TypedValue(5005, "vodovod")))); }
        finally { Editor.Izhod = prej; }
        Assert.Contains(Licenca.BrezModula("vodovod"), izhod.ToString());
    }

    [Fact]
    public void Seja_se_zapise_potece_in_odjavi()
    {
        // The surrounding whitespace is trimmed, and the session lasts seven days, which gives the
        // 167.9 to 168 hour window.
        Licenca.ZapisiSejo(" a@b.si ");
        Assert.Equal("a@b.si", Licenca.VeljavnaSeja());
        Assert.InRange(Licenca.SejaDo().Value, DateTime.Now.AddHours(167.9), DateTime.Now.AddHours(168));
        // The file holds the address line and then a round-trip time; an end time one minute in
        // the past makes both VeljavnaSeja and SejaDo return null.
        Vpisi("seja.txt", "a@b.si\n" + DateTime.Now.AddMinutes(-1).ToString("o"));
        Assert.Null(Licenca.VeljavnaSeja());
        Assert.Null(Licenca.SejaDo());
        Licenca.ZapisiSejo("a@b.si");
        Prijava.UkazOdjava();                        // ZRODJAVA
        Assert.Null(Licenca.VeljavnaSeja());
    }

    [Fact]
    public void Geslo_se_preveri_s_soljo_iz_licence()
    {
        // PBKDF2-HMAC-SHA256 with 100000 iterations and a 32-byte output; the salt and hash travel
        // as base64url, and PreveriGeslo accepts only a password that derives the same hash.
        byte[] sol = RandomNumberGenerator.GetBytes(16);
        byte[] zgosceno = Rfc2898DeriveBytes.Pbkdf2("Geslo-1", sol, 100000, HashAlgorithmName.SHA256, 32);
        var v = new Licenca.Vsebina { ImaRacun = true, Eposta = "a@b.si", Sol = B64(sol), Geslo = B64(zgosceno) };
        // The e-mail comparison ignores case and surrounding spaces, while the password is
        // case-sensitive.
        Assert.True(Licenca.PreveriGeslo(v, " A@B.si", "Geslo-1"));
        Assert.False(Licenca.PreveriGeslo(v, "a@b.si", "geslo-1"));
    }

    [Fact]
    public void Zeton_brez_streznika_ne_velja()
    {
        // Deleting any leftover token first makes the missing-token message certain.
        if (File.Exists(Pot("zeton.txt"))) File.Delete(Pot("zeton.txt"));
        Assert.Contains("ni žetona", Licenca.TezavaZetona(out Licenca.Zeton zeton));
        Assert.Null(zeton);
        Vpisi("zeton.txt", Kljuc());
        Assert.Contains("nima podpisa", Licenca.TezavaZetona(out zeton));
        // The freshness limit lies between 23 and 25 hours since IzdanoUtc.
        Assert.True(Licenca.ZetonSvez(new Licenca.Zeton { IzdanoUtc = DateTime.UtcNow.AddHours(-23) }));
        Assert.False(Licenca.ZetonSvez(new Licenca.Zeton { IzdanoUtc = DateTime.UtcNow.AddHours(-25) }));
    }

    [Fact]
    public void Besedila_o_dnevih_in_datumih()
    {
        // Slovenian day forms: 1 is singular, 2 dual, 3 and 4 plural, 5 and more genitive plural;
        // 102 takes the dual, so the form follows the last two digits.
        Assert.Equal("še danes", Licenca.SeDni(0));
        Assert.Equal("še 1 dan", Licenca.SeDni(1));
        Assert.Equal("še 2 dneva", Licenca.SeDni(2));
        Assert.Equal("še 4 dnevi", Licenca.SeDni(4));
        Assert.Equal("še 5 dni", Licenca.SeDni(5));
        Assert.Equal("še 102 dneva", Licenca.SeDni(102));
        // Dates are written as day. month. year without leading zeros.
        Assert.Equal("3. 7. 2025", Licenca.DatumZaLjudi(new DateTime(2025, 7, 3)));
    }
}
