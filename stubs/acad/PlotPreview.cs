// Stand-in for the end of a plot preview page (PreviewEndPlotInfo, PreviewEndPlotStatus), written
// from what the project's files call; not the maker's code. The host's preview window is where the
// user closes the preview or turns to the next or previous sheet; here that choice is the next
// answer of the host input: N next, P previous (each only where the engine's flags offer it),
// X cancel, Enter closes.
using System;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum PreviewEndPlotStatus { Normal = 0, Plot = 1, Cancel = 2, Next = 3, Previous = 4 }

    public partial class PreviewEndPlotInfo
    {
        public PreviewEndPlotStatus Status { get; set; } = PreviewEndPlotStatus.Normal;
    }

    public partial class PlotEngine
    {
        internal PreviewEngineFlags PreviewFlags { get; set; }

        public void EndPage(PreviewEndPlotInfo info)
        {
            EndPage((object)info);
            if (!_preview || info == null) return;
            bool next = PreviewFlags.HasFlag(PreviewEngineFlags.NextSheet), previous = PreviewFlags.HasFlag(PreviewEngineFlags.PreviousSheet);
            Host.Write("\n预览 [" + (next ? "下一张(N)/" : "") + (previous ? "上一张(P)/" : "") + "退出(X)] <关闭>: ");
            var answer = (Host.NextInput() ?? "").Trim().ToUpperInvariant();
            info.Status = answer == Host.CancelInput.ToUpperInvariant() || answer == "X" ? PreviewEndPlotStatus.Cancel
                : answer == "N" && next ? PreviewEndPlotStatus.Next
                : answer == "P" && previous ? PreviewEndPlotStatus.Previous
                : PreviewEndPlotStatus.Normal;
        }
    }
}
