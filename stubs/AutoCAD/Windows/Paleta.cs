// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): a palette set; nothing is shown.
namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        public PaletteSet(string name) { }

        public void AddVisual(string name, System.Windows.Media.Visual control) { }

        public bool Visible { get; set; }
    }
}
