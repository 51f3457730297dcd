/*
 * Five enumerations name actions for separate groups. Every member has an explicit integer value,
 * counted up from zero with no gaps.
 */
namespace Galtalio
{
    public enum DejanjeGeodeta
    {
        Preklici = 0,
        Shrani = 1,
        Preberi = 2,
        Pokazi = 3,
        PokaziSum = 4,
    }

    /// <summary>
    /// Many names here repeat those in DejanjeVodovoda but at other values (Racun is 9 here and 10
    /// there), so an integer from one enum must not be cast to the other.
    /// </summary>
    public enum DejanjeKanala
    {
        Preklici = 0,
        Zapri = 1,
        Izberi = 2,
        Pokazi = 3,
        Vrini = 4,
        Premakni = 5,
        Odstrani = 6,
        Obrni = 7,
        Nadaljuj = 8,
        Racun = 9,
        Profil = 10,
        Profili = 11,
        MinNakloni = 12,
        IzbrisiKanal = 13,
        Prikljuci = 14,
        Odklopi = 15,
        Oznake = 16,
        Osvezi = 17,
        ObrniOs = 18,
        Napisi = 19,
        IzvozGis = 20,
    }

    public enum DejanjeProfila
    {
        Osvezi = 0,
        ZamenjajTraso = 1,
        Stacionaze = 2,
        Izbrisi = 3,
    }

    public enum DejanjePrvihKorakov
    {
        /// <summary>
        /// Nic is zero, which is the value an uninitialised field of this type takes.
        /// </summary>
        Nic = 0,
        Uvoz = 1,
        Paleta = 2,
    }

    public enum DejanjeVodovoda
    {
        Preklici = 0,
        Zapri = 1,
        Izberi = 2,
        Pokazi = 3,
        Nov = 4,
        Povezi = 5,
        Loci = 6,
        Premakni = 7,
        Odstrani = 8,
        Obrni = 9,
        Racun = 10,
        Profil = 11,
        Profili = 12,
        Sheme = 13,
        PrikljuciVod = 14,
        OdklopiVod = 15,
        IzbrisiVod = 16,
        Oznake = 17,
        Osvezi = 18,
        ObrniOs = 19,
        Napisi = 20,
        IzvozGis = 21,
    }
}
