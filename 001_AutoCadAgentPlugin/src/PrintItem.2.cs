/*
 * Holds one drawing row of a print list for WPF binding. Properties with backing fields raise
 * PropertyChanged in their setters. Where a brush is computed from a property, the setter also
 * raises the brush, because brushes are derived from strings and flags rather than stored.
 * Auto-properties such as the names, handle, coordinates and frame corners raise nothing, so a
 * bound view will not refresh if they change after binding.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    public class PrintItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New items start selected. PreviewAdapter takes the first item whose flag is still true.
        /// </summary>
        private bool _isSelected = true;
        /// <summary>
        /// The initial status matches none of the cases in StatusColor, so a fresh item shows gray.
        /// </summary>
        private string _printStatus = "待打印";
        private string _matchRemark = "";
        private string _outputFileName = "";
        private string _resolvedSheetSizeDisplay = "";
        private string _resolvedSheetSizeForFileName = "";
        /// <summary>
        /// Defaults to false, which gives a gray size brush until a caller marks the size as
        /// missing.
        /// </summary>
        private bool _isResolvedSheetSizeMissing;

        /// <summary>
        /// From here down to the frame corners, the properties are plain auto-properties that never
        /// raise PropertyChanged.
        /// </summary>
        public int Index { get; set; }
        public string DrawingName { get; set; } = "";
        public string DrawingNo { get; set; } = "";
        public string SubItem { get; set; } = "";
        public string SheetSize { get; set; } = "";

        public string OutputFileName
        {
            get { return _outputFileName; }
            set
            {
                _outputFileName = value;
                OnPropertyChanged(nameof(OutputFileName));
            }
        }

        public string BlockHandle { get; set; } = "";
        public double InsertX { get; set; }
        public double InsertY { get; set; }
        public double PrintWidth { get; set; }
        public double PrintHeight { get; set; }
        public double Rotation { get; set; }
        public double FrameScale { get; set; }
        public double WindowX1 { get; set; }
        public double WindowY1 { get; set; }
        public double WindowX2 { get; set; }
        public double WindowY2 { get; set; }

        /// <summary>
        /// 图纸边框的 3 个角点（绿色框的 p0、p1、p3）
        /// p0 = (WindowX1, WindowY1) 已有
        /// p1 = (p0.x + width, p0.y)     水平向右
        /// p3 = (p0.x, p0.y + height)    垂直向上（高度 = FrameScale × PrintHeight）
        /// </summary>
        public double FrameP0X { get; set; }
        public double FrameP0Y { get; set; }
        public double FrameP1X { get; set; }
        public double FrameP1Y { get; set; }
        public double FrameP3X { get; set; }
        public double FrameP3Y { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string PrintStatus
        {
            get { return _printStatus; }
            set
            {
                _printStatus = value;
                OnPropertyChanged(nameof(PrintStatus));
                // StatusColor is derived from PrintStatus, so it has to be announced here too, or
                // a bound brush would keep showing the old color.
                OnPropertyChanged(nameof(StatusColor));
            }
        }

        public string MatchRemark
        {
            get { return _matchRemark; }
            set
            {
                _matchRemark = value;
                OnPropertyChanged(nameof(MatchRemark));
                // MatchRemarkColor is computed from the remark text, so it is re-announced
                // whenever the text changes.
                OnPropertyChanged(nameof(MatchRemarkColor));
            }
        }

        public string ResolvedSheetSizeDisplay
        {
            get { return _resolvedSheetSizeDisplay; }
            set
            {
                _resolvedSheetSizeDisplay = value;
                OnPropertyChanged(nameof(ResolvedSheetSizeDisplay));
                // ResolvedSheetSizeColor is raised here as well, although its value depends only
                // on IsResolvedSheetSizeMissing and not on this text.
                OnPropertyChanged(nameof(ResolvedSheetSizeColor));
            }
        }

        public string ResolvedSheetSizeForFileName
        {
            get { return _resolvedSheetSizeForFileName; }
            set
            {
                _resolvedSheetSizeForFileName = value;
                OnPropertyChanged(nameof(ResolvedSheetSizeForFileName));
            }
        }

        public bool IsResolvedSheetSizeMissing
        {
            get { return _isResolvedSheetSizeMissing; }
            set
            {
                _isResolvedSheetSizeMissing = value;
                OnPropertyChanged(nameof(IsResolvedSheetSizeMissing));
                // This flag is what actually switches ResolvedSheetSizeColor between red and gray.
                OnPropertyChanged(nameof(ResolvedSheetSizeColor));
            }
        }

        public Brush ResolvedSheetSizeColor
        {
            // Red when the resolved size is flagged missing, otherwise gray. The brush has no
            // state of its own.
            get { return IsResolvedSheetSizeMissing ? Brushes.Red : Brushes.Gray; }
        }

        public Brush MatchRemarkColor
        {
            get
            {
                // Uses an exact string match. Either of the two listed remarks yields red; the
                // empty default or any other text yields gray.
                switch (MatchRemark)
                {
                    case "非完整匹配":
                        return Brushes.Red;
                    case "匹配错误":
                        return Brushes.Red;
                    default:
                        return Brushes.Gray;
                }
            }
        }

        public Brush StatusColor
        {
            get
            {
                // Matches the status text exactly. For example, the default pending text or any
                // unlisted status falls through to gray.
                switch (PrintStatus)
                {
                    case "已完成":
                        return Brushes.Green;
                    case "失败":
                        return Brushes.Red;
                    case "打印中":
                        return Brushes.Orange;
                    default:
                        return Brushes.Gray;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // With no subscribers, the null-conditional call makes this a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
