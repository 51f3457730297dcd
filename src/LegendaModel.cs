using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Galtalio
{
    /// <summary>Šrafura vrstice legende: vzorec AutoCAD-a v barvi sloja.</summary>
    public class Srafura
    {
        /// <summary>
        /// The defaults give a predefined solid fill at scale 1 and angle 0.
        /// </summary>
        public string Vzorec = "SOLID";
        public HatchPatternType Vrsta = HatchPatternType.PreDefined;
        public double Kot;
        public double Merilo = 1.0;
        /// <summary>
        /// When this is null, the colour is left to the drawing side; only the layer-colour
        /// fallback is stated here.
        /// </summary>
        public Autodesk.AutoCAD.Colors.Color Barva;
        public LineWeight Debelina = LineWeight.ByLayer;
        public Transparency Prosojnost;
    }

    /// <summary>Vrstica legende: sloj s projektnim imenom, barva in tip črte izrisa.</summary>
    public class VrsticaLegende
    {
        public string Sloj = "";
        public string Naziv = "";
        /// <summary>
        /// ACI 7 matches the fallback colour used by BarvaSloja.
        /// </summary>
        public short Barva = 7;
        /// <summary>
        /// True marks an area row drawn with Polnilo; otherwise the row is a line in TipCrte.
        /// </summary>
        public bool Ploskev;
        public string TipCrte = "Continuous";
        public LineWeight Debelina = LineWeight.ByLayer;
        public Srafura Polnilo;
    }

    /// <summary>Ena legenda: naslov in sloji, ki se izrišejo skupaj.</summary>
    public class BlokLegende
    {
        public string Naslov = "";
        public List<VrsticaLegende> Vrstice = new List<VrsticaLegende>();
    }
}
