using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(Galtalio.Zacetek))]

namespace Galtalio
{
    /// <summary>
    /// Začetek vtičnika: AutoCAD ga pokliče, ko naloži knjižnico. Namesti zavihek na traku in
    /// okno Prvi koraki ob prvem mirovanju.
    /// </summary>
    public class Zacetek : IExtensionApplication
    {
        public void Initialize()
        {
            Trak.Namesti();
            PrviKoraki.PrijaviObZagonu();
        }

        public void Terminate()
        {
        }
    }
}
