namespace Galtalio;

/// <summary>Zadnja podatkovna zbirka, ki je bila uspešno uvožena v risbo.</summary>
/// <seealso cref="Galtalio.UvozOkno"/>
public sealed class NedavniUvoz
{
    /// <summary>Pot do zapisa in ime zbirke točk v njem, v obliki, ki jo zaznajo uvozna orodja.</summary>
    public string Zapis { get; set; } = "";

    /// <summary>Izpis o tem, kateri zapis ali zbirka je.</summary>
    public string Opis { get; set; } = "";

    /// <summary>Ime polilinije v risbi. Prazno pomeni, da je bil uvoz opravljen brez roba.</summary>
    public string Rob { get; set; } = "";
}
