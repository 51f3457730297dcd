using System;

namespace Galtalio
{
    /// <summary>
    /// D96/TM (EPSG:3794) v WGS84 stopinje za spletne zemljevide. D96 je ETRS89, ki se od WGS84
    /// razlikuje za manj kot meter, zato zadošča obratna projekcija na GRS80.
    /// </summary>
    public static class D96Wgs
    {
        /// <summary>Obseg Slovenije v D96/TM z nekaj km roba.</summary>
        public static bool VSloveniji(double e, double n) =>
            e >= 360000 && e <= 630000 && n >= 20000 && n <= 200000;

        public static void VWgs(double e, double n, out double sirina, out double dolzina)
        {
            (sirina, dolzina) = Koordinate.IzTm(e, n, Koordinate.Grs80A, Koordinate.Grs80F);
        }

        /// <summary>
        /// Največja povečava Google (0-21), pri kateri obmocje sirinaM x visinaM metrov na
        /// geografski širini sirinaDeg gre v okno 800 x 500 pik; točka dobi 19.
        /// </summary>
        public static int PovecavaGoogle(double sirinaM, double visinaM, double sirinaDeg)
        {
            if (sirinaM < 1.0 && visinaM < 1.0) return 19;
            // Pri povečavi z je pika 156543.03392 * cos(širina) / 2^z metrov.
            double mNaPiko = Math.Max(sirinaM / 800.0, visinaM / 500.0);
            double z = Math.Log(156543.03392 * Math.Cos(sirinaDeg * Math.PI / 180.0) / mNaPiko, 2);
            return Math.Max(0, Math.Min(21, (int)Math.Floor(z)));
        }
    }
}
