using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galtalio
{
    /// <summary>Podatki GALTALIO, zapisani v XDATA entitete kot nizi "KLJUČ=vrednost".</summary>
    public static class Podatki
    {
        /// <summary>Ključi ne ločijo velikih in malih črk; brez XDATA je slovar prazen, nikoli null.</summary>
        public static Dictionary<string, string> Slovar(Entity ent) => Krizanja.Podatki(ent);
    }
}
