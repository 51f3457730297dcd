// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): plotting does nothing; there is no device.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum MatchingPolicy { MatchEnabled = 2 }

    public enum ProcessPlotState { NotPlotting = 0 }

    public static class PlotFactory
    {
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
        public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;
    }

    public class PlotEngine : DisposableWrapper
    {
        internal PlotEngine() { }
        /// <summary>
        /// Every plotting step is empty, so nothing is produced, unlike AutoCAD's engine, which
        /// plots the pages.
        /// </summary>
        public void BeginPlot(PlotProgressDialog plotProgress, object parameters) { }
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName) { }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters) { }
        public void EndPlot(object parameters) { }
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
    }

    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        public void Validate(PlotInfo info) { }
    }

    public class PlotPageInfo { }

    public class PlotProgressDialog
    {
        internal PlotProgressDialog() { }
    }
}
