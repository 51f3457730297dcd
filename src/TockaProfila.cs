/*
 * Optional values use sentinels: a null or empty Naziv means the point is not a named station, and
 * Visina or VisinaDmr left at NaN means that height is absent, as tested with double.IsNaN.
 */
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>Tocka vzdolznega profila.</summary>
    public class TockaProfila
    {
        public double Stacionaza { get; set; }
        public Point3d Lega { get; set; }
        public string Naziv { get; set; }
        public bool Lomna { get; set; }
        public bool JeStacionaza { get { return !string.IsNullOrEmpty(Naziv); } }
        public bool ImaVisino { get { return !double.IsNaN(Visina); } }
        public bool ImaDmr { get { return !double.IsNaN(VisinaDmr); } }
        public double Visina { get; set; } = double.NaN;
        public double VisinaDmr { get; set; } = double.NaN;
    }
}
