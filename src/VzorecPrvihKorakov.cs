/*
 * Holds defaults for the first-steps window; PrviKoraki.Vzorec fills it from JSON and replaces
 * empty layers and non-positive Rob.
 */
using System.Collections.Generic;

namespace Galtalio
{
    /// <summary>Privzete vrednosti za okno prvih korakov.</summary>
    public sealed class VzorecPrvihKorakov
    {
        public string Ko { get; set; } = "";

        public string Parcela { get; set; } = "";

        public double Rob { get; set; } = 50.0;

        public List<string> Sloji { get; set; } = new List<string>();
    }
}
