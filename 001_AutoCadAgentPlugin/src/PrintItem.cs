/*
 * Holds one drawing sheet's extracted data and print state for binding in a WPF list. Descriptive
 * fields are plain auto-properties that raise no change notification, so a bound view does not
 * refresh if they change later. Selection, status, remark and resolved sheet-size properties raise
 * PropertyChanged. Each of these also re-raises the brush property derived from it, so a bound
 * colour updates together with its text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 单位图/打印项数据模型
    /// </summary>
    public class PrintItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New items start selected, so PreviewAdapter treats them as chosen until they are
        /// unchecked.
        /// </summary>
        private bool _isSelected = true;
        /// <summary>
        /// The initial status text is not one of the values StatusColor maps, so a new item shows
        /// gray.
        /// </summary>
        private string _printStatus = "待打印";
        private string _matchRemark = "";
        private string _outputFileName = "";
        private string _resolvedSheetSizeDisplay = "";
        private string _resolvedSheetSizeForFileName = "";
        private bool _isResolvedSheetSizeMissing;

        /// <summary>原始索引</summary>
        public int Index { get; set; }

        /// <summary>输出文件名</summary>
        public string OutputFileName
        {
            get => _outputFileName;
            // Like the other notifying setters, it raises PropertyChanged even when the value is
            // unchanged.
            set { _outputFileName = value; OnPropertyChanged(nameof(OutputFileName)); }
        }

        /// <summary>图纸名称（如 "2#安装图"）</summary>
        public string DrawingName { get; set; } = "";

        /// <summary>图号</summary>
        public string DrawingNo { get; set; } = "";

        /// <summary>子项号（分图号）</summary>
        public string SubItem { get; set; } = "";

        /// <summary>图幅（如 "A0+6"）</summary>
        public string SheetSize { get; set; } = "";

        /// <summary>空间名称（如 "1：图框[A2-6]"）</summary>
        public string SpaceName { get; set; } = "";

        /// <summary>空间类型（"模型空间" 或 "图纸空间"）</summary>
        public string SpaceType { get; set; } = "";

        /// <summary>插入点X坐标</summary>
        public double InsertX { get; set; }

        /// <summary>插入点Y坐标</summary>
        public double InsertY { get; set; }

        /// <summary>打印宽度（mm）</summary>
        public double PrintWidth { get; set; }

        /// <summary>打印高度（mm）</summary>
        public double PrintHeight { get; set; }

        /// <summary>旋转角度（度）</summary>
        public double Rotation { get; set; }

        /// <summary>图框缩放比例</summary>
        public double FrameScale { get; set; }

        /// <summary>匹配的块定义句柄</summary>
        public string BlockHandle { get; set; } = "";

        // ========== 打印窗口坐标（pt:2 原点/窗口起点）==========
        public double WindowX1 { get; set; }
        public double WindowY1 { get; set; }
        public double WindowX2 { get; set; }
        public double WindowY2 { get; set; }

        // ========== 图框蓝线四角外接矩形坐标（OCS局部坐标）==========
        // P0=左下（原点），P1=右下（X方向），P3=左上（Y方向）
        public double FrameP0X { get; set; }
        public double FrameP0Y { get; set; }
        public double FrameP1X { get; set; }
        public double FrameP1Y { get; set; }
        public double FrameP3X { get; set; }
        public double FrameP3Y { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public string PrintStatus
        {
            get => _printStatus;
            // StatusColor has no backing field, so it is announced here whenever the status text
            // changes.
            set { _printStatus = value; OnPropertyChanged(nameof(PrintStatus)); OnPropertyChanged(nameof(StatusColor)); }
        }

        public string MatchRemark
        {
            get => _matchRemark;
            set { _matchRemark = value; OnPropertyChanged(nameof(MatchRemark)); OnPropertyChanged(nameof(MatchRemarkColor)); }
        }

        public string ResolvedSheetSizeDisplay
        {
            get => _resolvedSheetSizeDisplay;
            set { _resolvedSheetSizeDisplay = value; OnPropertyChanged(nameof(ResolvedSheetSizeDisplay)); OnPropertyChanged(nameof(ResolvedSheetSizeColor)); }
        }

        public string ResolvedSheetSizeForFileName
        {
            get => _resolvedSheetSizeForFileName;
            set { _resolvedSheetSizeForFileName = value; OnPropertyChanged(nameof(ResolvedSheetSizeForFileName)); }
        }

        public bool IsResolvedSheetSizeMissing
        {
            get => _isResolvedSheetSizeMissing;
            // Both the display text and this flag feed ResolvedSheetSizeColor, so both setters
            // announce it.
            set { _isResolvedSheetSizeMissing = value; OnPropertyChanged(nameof(IsResolvedSheetSizeMissing)); OnPropertyChanged(nameof(ResolvedSheetSizeColor)); }
        }

        /// <summary>
        /// Red when the resolved size is flagged missing, gray otherwise.
        /// </summary>
        public Brush ResolvedSheetSizeColor => IsResolvedSheetSizeMissing ? Brushes.Red : Brushes.Gray;

        /// <summary>
        /// Exact string match: two remark values show red, and any other remark shows gray.
        /// </summary>
        public Brush MatchRemarkColor => MatchRemark switch
        {
            "非完整匹配" => Brushes.Red,
            "匹配错误" => Brushes.Red,
            _ => Brushes.Gray
        };

        /// <summary>
        /// Three status strings map to green, red and orange; any other status text, including the
        /// initial one, gives gray.
        /// </summary>
        public Brush StatusColor => PrintStatus switch
        {
            "已完成" => Brushes.Green,
            "失败" => Brushes.Red,
            "打印中" => Brushes.Orange,
            _ => Brushes.Gray
        };

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Protected, so derived classes can raise notifications for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
