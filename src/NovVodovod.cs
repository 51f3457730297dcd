/*
 * Holds the settings for drawing a new water pipe: source polyline handling, material, class, line
 * label, DN, and whether editing opens afterwards.
 */
using Microsoft.Win32;

namespace Galtalio
{
    /// <summary>Nastavitve za risanje novega vodovoda.</summary>
    public sealed class NovVodovod
    {
        public bool IzPolilinije;
        public bool PobrisiPolilinijo;
        public string Material = "PE";
        public string Razred = "SDR11";
        public string Vod = "";
        public int Dn = 110;
        public bool OdpriUrejanje = true;
    }
}
