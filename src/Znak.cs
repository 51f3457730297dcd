using System.Windows.Media;

namespace Galtalio
{
    /// <summary>
    /// Prepoznavna ikona Zarisa: crka "Z" z dvema rocajema v modri barvi.
    /// </summary>
    public static class Znak
    {
        /// <summary>Poteza crke Z (na platnu 24x24).</summary>
        public const string Crta = "M5 6 H19 L5 18 H19";
        /// <summary>Rocaja - kvadratka na koncih (na platnu 24x24).</summary>
        public const string Rocaja = "M3.4 4.4 H6.6 V7.6 H3.4 Z M17.4 16.4 H20.6 V19.6 H17.4 Z";
        /// <summary>Zarisova modrina (#4EA1FF).</summary>
        public static readonly Color Modra = Color.FromRgb(78, 161, 255);

        /// <summary>Znak v dani barvi: poteza Crta in polna Rocaja, platno 24x24 povecano na px tock.</summary>
        public static ImageSource Slika(int px, Color barva) => Ikone.Naredi("S2.2 " + Crta + " | F " + Rocaja, px, barva);
    }
}
