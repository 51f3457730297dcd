/*
 * Od and Do are stations along the profile, Dolzina is their difference, and Stevilka and Ko fall
 * back to empty strings when Parcela is null.
 */
namespace Galtalio
{
    /// <summary>Del profila, ki poteka cez eno parcelo.</summary>
    public class OdsekParcele
    {
        public double Od { get; set; }
        public double Do { get; set; }
        public Parcela Parcela { get; set; }
        public double Dolzina { get { return Do - Od; } }
        public string Stevilka { get { return Parcela?.Stevilka ?? ""; } }
        public string Ko { get { return Parcela?.Ko ?? ""; } }
    }
}
