// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): a palette set keeps its contents; nothing is shown.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        internal readonly string Ime;
        internal readonly List<KeyValuePair<string, object>> Vsebina = new List<KeyValuePair<string, object>>();

        public PaletteSet(string name) { Ime = name; }

        public void AddVisual(string name, System.Windows.Media.Visual control) =>
            Vsebina.Add(new KeyValuePair<string, object>(name, control));

        public bool Visible { get; set; }
    }
}
