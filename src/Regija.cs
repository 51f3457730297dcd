/*
 * Holds one region's number, name, scale, rotation and east/north offsets; Prikaz joins number and
 * name, for example 3 and "X" give "3 - X".
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galtalio
{
    /// <summary>Regija (prostorska enota).</summary>
    public class Regija
    {
        public int Stevilka { get; set; }
        public string Naziv { get; set; }
        public double Merilo { get; set; }
        public double Zasuk { get; set; }
        public double PomikE { get; set; }
        public double PomikN { get; set; }
        public string Prikaz => $"{Stevilka} - {Naziv}";
    }
}
