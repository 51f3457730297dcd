using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio
{
    public static partial class UkaziVodovoda
    {
    }
}
