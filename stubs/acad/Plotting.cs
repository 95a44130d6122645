// Stand-in for the CAD host's plotting services (Autodesk.AutoCAD.PlottingServices), written from
// what the project's files call; not the maker's code.
namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, BackgroundPlotting = 1, ForegroundPlotting = 2 }

    public static partial class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; } = ProcessPlotState.NotPlotting;
    }
}
