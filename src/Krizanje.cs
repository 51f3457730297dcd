/*
 * Holds the data for one infrastructure crossing of a line object: position along it, point,
 * layer, angle, descriptive texts and colour. It is a plain holder with no behaviour.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    /// <summary>
    /// Ena infrastuktura, ki seka linijski objekt, s svojimi popisnimi podatki.
    /// </summary>
    public class Krizanje
    {
        public double Stacionaza { get; set; }
        public Point3d Tocka { get; set; }
        public string ImeSloja { get; set; }
        public double Kot { get; set; }
        /// <summary>
        /// The text fields start empty rather than null, and the colour starts at 7, until a caller
        /// sets them.
        /// </summary>
        public string Vrsta { get; set; } = "";
        public string Objekt { get; set; } = "";
        public string Dimenzija { get; set; } = "";
        public string Upravljavec { get; set; } = "";
        public string Natancnost { get; set; } = "";
        public string Napis { get; set; } = "";
        public short Barva { get; set; } = 7;
    }
}
