/*
 * Holds the data for a multi-file print job. A settings object gathers the output folder, printer,
 * plot style, PDF merge, lineweight, margin, naming-pattern and frame-mode choices. A row type
 * represents one open document in a grid. Each set of a row's selection, sheet count or remark
 * raises PropertyChanged, so bound columns update as work goes on. A new row starts selected, with
 * a count of 0 and its initial remark.
 */
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Form = System.Windows.Forms;
using Net = Newtonsoft.Json;
using WinShell = System.Windows;
using WpfApp = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 多文件打印任务设置
    /// </summary>
    internal class MultiFilePrintJobSettings
    {
        public string RootOutputDir { get; set; }
        public string PrinterFull { get; set; }
        public string StyleFull { get; set; }
        public bool MergePdf { get; set; }
        public bool PrintObjectLineweights { get; set; }
        /// <summary>
        /// The margins are plain values here; nothing in this type keeps them non-negative or in a
        /// particular unit.
        /// </summary>
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public string FileNamePattern { get; set; }
        public string FrameOptionMode { get; set; }
    }

    /// <summary>
    /// 多文件打印项 - 用于 DataGrid 绑定
    /// </summary>
    public class MultiFilePrintItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected, so a job covers every listed document unless the user unchecks
        /// some.
        /// </summary>
        private bool _isSelected = true;
        private int _sheetCount = 0;
        private string _remark = "待打印";

        public Document Document { get; set; }
        public string FileName { get; set; } = "";

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public int SheetCount
        {
            get => _sheetCount;
            set { _sheetCount = value; OnPropertyChanged(nameof(SheetCount)); }
        }

        public string Remark
        {
            get => _remark;
            set { _remark = value; OnPropertyChanged(nameof(Remark)); }
        }

        /// <summary>
        /// Raised on every set, even when the value is unchanged, which keeps the grid in step with
        /// any code that updates a row.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
