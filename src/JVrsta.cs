/*
 * Six value kinds numbered zero to five; Nic, at zero, is the default.
 */
namespace Galtalio
{
    public enum JVrsta
    {
        Nic = 0,
        Logicna = 1,
        Stevilo = 2,
        Niz = 3,
        Polje = 4,
        Objekt = 5,
    }
}
