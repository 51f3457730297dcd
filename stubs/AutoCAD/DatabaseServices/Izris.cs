// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): layouts and plot settings.
// There is no plot device here: the settings keep device, plot type, area, scale type and centring; nothing is plotted.
using System.Collections.Specialized;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Window = 4 }
    public enum PlotRotation { Degrees000 = 0 }
    public enum StdScaleType { ScaleToFit = 0 }

    public class PlotSettings : DBObject
    {
        internal string Naprava = "None";
        internal PlotType Vrsta;
        internal StdScaleType Merilo;
        internal bool Sredina;
        internal Extents2d Okno;
        public PlotSettings(bool modelType) { }
        internal override string DxfIme => "PLOTSETTINGS";

        public override void CopyFrom(RXObject source)
        {
            if (source is not PlotSettings p) throw new Exception("eWrongObjectType");
            Naprava = p.Naprava; Vrsta = p.Vrsta; Merilo = p.Merilo; Sredina = p.Sredina; Okno = p.Okno;
        }
    }

    public class Layout : PlotSettings
    {
        internal Layout() : base(false) { }
        internal override string DxfIme => "LAYOUT";
    }

    public class LayoutManager : RXObject
    {
        private LayoutManager() { }
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database Baza => AcApp.DocumentManager.MdiActiveDocument.Database;

        public string CurrentLayout
        {
            // Any paper-space state reads as "Layout1" here, whereas AutoCAD returns the name of
            // the active layout; the setter only toggles TileMode and never checks that the named
            // layout exists.
            get => Baza.TileMode ? "Model" : "Layout1";
            set => Baza.TileMode = string.Equals(value, "Model", System.StringComparison.OrdinalIgnoreCase);
        }

        public ObjectId GetLayoutId(string name)
        {
            var postavitve = (DBDictionary)Baza.Imeniki.GetAt("ACAD_LAYOUT").Objekt;
            return postavitve.Contains(name) ? postavitve.GetAt(name) : ObjectId.Null;
        }
    }

    public sealed class PlotSettingsValidator : RXObject
    {
        private PlotSettingsValidator() { }
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        /// <summary>
        /// This stub gives a fixed one-device list and, below, an empty media list, while AutoCAD
        /// reports the installed plot devices and their media.
        /// </summary>
        public StringCollection GetPlotDeviceList() => new StringCollection { "None" };
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet) => new StringCollection();
        public string GetLocaleMediaName(PlotSettings plotSet, string canonicalName) => canonicalName;
        public void RefreshLists(PlotSettings plotSet) { }
        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName) => plotSet.Naprava = plotDeviceName;
        /// <summary>
        /// These setters ignore their arguments here, and so do the rotation and standard-scale
        /// setters, unlike AutoCAD, which stores them in the settings.
        /// </summary>
        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName) { }
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.Sredina = isCentered;
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) { }
        public void SetPlotType(PlotSettings plotSet, PlotType plotAreaType) => plotSet.Vrsta = plotAreaType;
        public void SetPlotWindowArea(PlotSettings plotSet, Extents2d windowArea) => plotSet.Okno = windowArea;
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.Merilo = scaleType;
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) { }
    }
}
