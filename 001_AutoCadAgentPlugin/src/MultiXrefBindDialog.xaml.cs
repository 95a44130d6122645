/*
 * Lists the open drawings that are saved as .dwg files in a grid, and binds their external
 * references one row at a time. A button click checks the rows and the mode, stores the batch in
 * static fields and sends a command string to the active AutoCAD document. Each later call to
 * ExecutePendingBindCommand binds the next row through RunNextBind and BindOne, then queues the
 * command again until the list is used up, and FinishBind then clears the state. In save-as mode
 * each drawing gets an undo mark, is bound and written to the output folder, and is then undone so
 * the open drawing returns to its earlier state. Each row's status and remark report the outcome.
 */
using Autodesk.AutoCAD.ApplicationServices;
using AutoCadAgentPlugin;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Row model for the grid. Every setter raises PropertyChanged so the bound columns refresh
    /// while a batch runs, and every string setter turns null into an empty string.
    /// </summary>
    public class MultiXrefBindItem : INotifyPropertyChanged
    {
        private int _index;
        public int Index
        {
            get => _index;
            set { _index = value; OnPropertyChanged(nameof(Index)); }
        }

        private string _fileName = "";
        public string FileName
        {
            get => _fileName;
            set { _fileName = value ?? ""; OnPropertyChanged(nameof(FileName)); }
        }

        private string _filePath = "";
        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value ?? "";
                // Setting the path also sets the displayed name, e.g. C:\work\plan.dwg gives
                // plan.dwg. A blank path clears the name.
                FileName = string.IsNullOrWhiteSpace(_filePath) ? "" : Path.GetFileName(_filePath);
                OnPropertyChanged(nameof(FilePath));
            }
        }

        /// <summary>
        /// New rows start in the pending status shown in the grid.
        /// </summary>
        private string _bindStatus = "待绑定";
        public string BindStatus
        {
            get => _bindStatus;
            set { _bindStatus = value ?? ""; OnPropertyChanged(nameof(BindStatus)); }
        }

        private string _remark = "";
        public string Remark
        {
            get => _remark;
            set { _remark = value ?? ""; OnPropertyChanged(nameof(Remark)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds a list of model names, set up empty so readers never get null.
    /// </summary>
    public class PlanModels
    {
        public List<string> Models { get; set; } = new List<string>();
    }

    public partial class MultiXrefBindDialog : Window
    {
        /// <summary>
        /// Source of the grid. Its order sets the one-based numbers that RefreshIndexes writes.
        /// </summary>
        public ObservableCollection<MultiXrefBindItem> Items { get; } = new ObservableCollection<MultiXrefBindItem>();

        public MultiXrefBindDialog()
        {
            InitializeComponent();
            FileList.ItemsSource = Items;
            // Fills the grid at once from the documents that are open when the dialog is created.
            LoadOpenDocuments();
        }

        /// <summary>
        /// Batch state is static so that the parameterless static ExecutePendingBindCommand can
        /// reach the dialog and rows stored by QueueBind. _pendingIndex points at the next row to
        /// bind.
        /// </summary>
        private static MultiXrefBindDialog _pendingDialog;
        private static List<MultiXrefBindItem> _pendingRows;
        private static int _pendingIndex;
        private static XrefBindMode _pendingMode;
        /// <summary>
        /// True from queuing until FinishBind. The bind buttons ignore clicks while it is set, so a
        /// second batch cannot overwrite the static state.
        /// </summary>
        private bool _isBinding;

        /// <summary>
        /// Returns without doing anything when no batch is stored, e.g. after FinishBind has
        /// cleared the fields.
        /// </summary>
        internal static void ExecutePendingBindCommand()
        {
            var dialog = _pendingDialog;
            var rows = _pendingRows;
            if (dialog == null || rows == null)
            {
                return;
            }

            dialog.RunNextBind(rows);
        }

        /// <summary>
        /// Keeps the two checkboxes exclusive: checking one unchecks the other, and if both end up
        /// unchecked the bind-to-current mode is restored. It returns early until the window is
        /// initialised and both checkboxes exist.
        /// </summary>
        private void BindMode_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized || ChkBindCurrent == null || ChkBindSaveAs == null)
            {
                return;
            }

            if (sender == ChkBindCurrent)
            {
                ChkBindSaveAs.IsChecked = !(ChkBindCurrent.IsChecked ?? false);
            }
            else if (sender == ChkBindSaveAs)
            {
                ChkBindCurrent.IsChecked = !(ChkBindSaveAs.IsChecked ?? false);
            }

            if (!(ChkBindCurrent.IsChecked ?? false) && !(ChkBindSaveAs.IsChecked ?? false))
            {
                ChkBindCurrent.IsChecked = true;
            }
        }

        /// <summary>
        /// Collects paths of open documents that point to existing .dwg files, so unsaved new
        /// drawings are left out. A document whose path lookup throws is skipped. The status line
        /// that AddFiles writes is then replaced by a count of the files found.
        /// </summary>
        private void LoadOpenDocuments()
        {
            var files = new List<string>();
            foreach (Document doc in Application.DocumentManager)
            {
                try
                {
                    var path = GetDocumentPath(doc);
                    if (!string.IsNullOrWhiteSpace(path) &&
                        string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(path))
                    {
                        files.Add(path);
                    }
                }
                catch
                {
                }
            }

            Items.Clear();
            AddFiles(files);
            TxtStatus.Text = files.Count == 0 ? "当前没有已保存的打开DWG文件" : "已自动加载当前打开文件 " + files.Count + " 个";
        }

        /// <summary>
        /// Opens the folder picker in the current output folder only when that text names an
        /// existing directory. Cancelling leaves the text unchanged.
        /// </summary>
        private void BtnSelectOutputPath_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "选择批量参照绑定输出路径";
                if (!string.IsNullOrWhiteSpace(TxtOutputPath.Text) && Directory.Exists(TxtOutputPath.Text))
                {
                    dlg.SelectedPath = TxtOutputPath.Text;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TxtOutputPath.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// The button's Tag is bound to the row item itself, so the row is removed directly and the
        /// remaining rows are renumbered from one.
        /// </summary>
        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            var row = ((Button)sender).Tag as MultiXrefBindItem;
            if (row == null)
            {
                return;
            }

            Items.Remove(row);
            RefreshIndexes();
        }

        /// <summary>
        /// Binds just this row through the same queued path that the batch button uses.
        /// </summary>
        private void BtnBindRow_Click(object sender, RoutedEventArgs e)
        {
            if (_isBinding)
            {
                return;
            }

            var row = ((Button)sender).Tag as MultiXrefBindItem;
            if (row == null)
            {
                return;
            }

            QueueBind(new[] { row });
        }

        private void BtnBatchBind_Click(object sender, RoutedEventArgs e)
        {
            if (_isBinding)
            {
                return;
            }

            QueueBind(Items.ToList());
        }

        /// <summary>
        /// Adds trimmed .dwg paths and skips blanks, other extensions and paths already listed
        /// under SamePath, so the same drawing loaded twice gives one row. When no output folder is
        /// set, the first added file's folder becomes the default.
        /// </summary>
        private void AddFiles(IEnumerable<string> files)
        {
            if (files == null)
            {
                return;
            }

            int added = 0;
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file))
                {
                    continue;
                }

                var path = file.Trim();
                if (!string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (Items.Any(x => SamePath(x.FilePath, path)))
                {
                    continue;
                }

                // A missing file still gets a row, and its remark marks it as missing.
                Items.Add(new MultiXrefBindItem
                {
                    FilePath = path,
                    BindStatus = "待绑定",
                    Remark = File.Exists(path) ? "" : "文件不存在"
                });
                added++;

                if (string.IsNullOrWhiteSpace(TxtOutputPath.Text))
                {
                    var dir = SafeDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        TxtOutputPath.Text = dir;
                    }
                }
            }

            RefreshIndexes();
            TxtStatus.Text = "已添加 " + added + " 个DWG文件";
        }

        /// <summary>
        /// Drops null rows and rows without a path. It refuses to start when no rows remain, or
        /// when save-as mode has no output folder, then records the batch and sends the command. No
        /// row is bound here; binding happens in RunNextBind.
        /// </summary>
        private void QueueBind(IEnumerable<MultiXrefBindItem> rows)
        {
            var items = (rows ?? Enumerable.Empty<MultiXrefBindItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.FilePath))
                .ToList();
            if (items.Count == 0)
            {
                MessageBox.Show("当前没有已保存的打开DWG文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var mode = GetBindMode();
            if (mode == XrefBindMode.SaveAs && string.IsNullOrWhiteSpace(TxtOutputPath.Text))
            {
                MessageBox.Show("请先选择绑定另存的输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _pendingDialog = this;
            _pendingRows = items;
            _pendingIndex = 0;
            _pendingMode = mode;
            _isBinding = true;
            TxtStatus.Text = "已提交参照绑定任务";
            // The trailing space ends the command string, as Enter would on the AutoCAD command
            // line.
            SendCommandOrFinish("AIBT_RUN_MULTI_XREF_BIND ");
        }

        /// <summary>
        /// Binds one row per call and moves the shared index on before binding, so a row that fails
        /// is not retried. While rows remain, the next command is posted through the dispatcher
        /// instead of binding in a loop. Example: with three rows, three calls bind rows 0, 1 and
        /// 2, and the third call also finishes the batch.
        /// </summary>
        private void RunNextBind(List<MultiXrefBindItem> rows)
        {
            if (rows == null || _pendingIndex >= rows.Count)
            {
                FinishBind();
                return;
            }

            BindOne(rows[_pendingIndex++], _pendingMode);
            // Lets the grid show the row's final status before the next command is queued.
            DoEvents();
            if (_pendingIndex < rows.Count)
            {
                BeginSendCommandToAutoCad("AIBT_RUN_MULTI_XREF_BIND ");
            }
            else
            {
                FinishBind();
            }
        }

        /// <summary>
        /// Clears the static batch state and the busy flag so a new batch can be queued.
        /// </summary>
        private void FinishBind()
        {
            _pendingDialog = null;
            _pendingRows = null;
            _pendingIndex = 0;
            _pendingMode = XrefBindMode.BindCurrent;
            _isBinding = false;
            TxtStatus.Text = "批量参照绑定完成";
        }

        /// <summary>
        /// Does not throw: every failure, including exceptions from the bind service, ends as a
        /// failed status with the message in the remark.
        /// </summary>
        private void BindOne(MultiXrefBindItem row, XrefBindMode mode)
        {
            if (row == null)
            {
                return;
            }

            Document oldActive = null;
            string protectResult = "";
            try
            {
                row.BindStatus = "绑定中";
                row.Remark = "";
                TxtStatus.Text = "正在绑定: " + row.FileName;
                // Pumps the dispatcher so the in-progress status is drawn before the bind work
                // blocks the UI thread.
                DoEvents();

                if (!File.Exists(row.FilePath))
                {
                    row.BindStatus = "失败";
                    row.Remark = "文件不存在";
                    return;
                }

                var doc = FindOpenDocument(row.FilePath);
                if (doc == null)
                {
                    row.BindStatus = "失败";
                    row.Remark = "未找到已打开的对应DWG文档";
                    return;
                }

                // The target document is made active for the bind, and the earlier active document
                // is restored afterwards. A failed switch is ignored and binding goes on.
                oldActive = Application.DocumentManager.MdiActiveDocument;
                try
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                }
                catch
                {
                }

                var isSaveAs = mode == XrefBindMode.SaveAs;
                var outputPath = "";
                if (isSaveAs)
                {
                    var outputDir = TxtOutputPath.Text?.Trim() ?? "";
                    // Creates the output folder if needed. An invalid folder throws here, so the
                    // row fails before the drawing is touched.
                    Directory.CreateDirectory(outputDir);
                    outputPath = BuildOutputPath(row.FilePath, outputDir);
                }

                XrefBindResult result;
                // The document lock covers the undo mark, the bind and the undo back, so all three
                // run against the same locked drawing.
                using (doc.LockDocument())
                {
                    // In save-as mode an undo mark is required. Without one, the bind is replaced
                    // by a failed result so the open drawing is not left changed.
                    var mark = isSaveAs && BeginUndoMark(doc);
                    if (isSaveAs && !mark)
                    {
                        result = new XrefBindResult();
                        result.Issues.Add(new XrefBindIssue
                        {
                            Kind = XrefBindIssueKind.BindFailed,
                            Message = "无法建立回退点，已取消绑定另存，避免改变当前打开图纸。"
                        });
                    }
                    else
                    {
                        try
                        {
                            result = XrefBindService.BindOpenDocument(
                                doc,
                                outputPath,
                                isSaveAs,
                                new XrefBindOptions
                                {
                                    InsertBind = false,
                                    TryReloadBeforeBind = true,
                                    SaveEvenWhenNoXrefs = true,
                                    ResolveMissingPath = null
                                });
                        }
                        finally
                        {
                            // Runs even if the bind throws, and rolls the drawing back to the mark
                            // so only the saved copy keeps the bound references. A failed rollback
                            // is reported at the front of the row's remark.
                            if (isSaveAs && mark && !UndoBack(doc))
                            {
                                protectResult = "绑定后回退到绑定前状态失败，请手动检查当前图纸";
                            }
                        }
                    }
                }

                try
                {
                    if (oldActive != null)
                    {
                        Application.DocumentManager.MdiActiveDocument = oldActive;
                    }
                }
                catch
                {
                }

                // The success remark says either that no references were found, or gives the
                // counts found, bound and relinked, plus proxy details and where the result went.
                if (result.Success)
                {
                    row.BindStatus = "成功";
                    var proxy = result.ProxyObjectCount > 0 ? "，代理对象 " + result.ProxyObjectCount + " 个" + XrefBindService.FormatProxySources(result.ProxySources) : "";
                    var outcome = isSaveAs ? "，已另存为 " + outputPath : "，已绑定到当前图纸";
                    var detail = result.XrefCount == 0
                        ? "未发现外部参照"
                        : "发现 " + result.XrefCount + " 个，绑定 " + result.BoundCount + " 个，修复路径 " + result.RelinkedCount + " 个" + proxy + outcome;
                    row.Remark = CombineRemark(protectResult, detail);
                }
                else
                {
                    row.BindStatus = "失败";
                    row.Remark = CombineRemark(protectResult, BuildIssueText(result));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (oldActive != null)
                    {
                        Application.DocumentManager.MdiActiveDocument = oldActive;
                    }
                }
                catch
                {
                }

                row.BindStatus = "失败";
                row.Remark = CombineRemark(protectResult, ex.Message);
            }
        }

        /// <summary>
        /// Example: D:\in\plan.dwg with output E:\out gives E:\out\plan plus a fixed suffix and
        /// .dwg, so the copy never takes the source name.
        /// </summary>
        private static string BuildOutputPath(string sourcePath, string outputDir)
        {
            var name = Path.GetFileNameWithoutExtension(sourcePath);
            return Path.Combine(outputDir, name + "_绑定外参.dwg");
        }

        /// <summary>
        /// Builds a failure text from at most the first three issues, each written as Name:
        /// Message. It falls back to the kind name when the message is null, and to Summary when
        /// there are no issues. The proxy count is appended unless the issue text already mentions
        /// proxy objects.
        /// </summary>
        private static string BuildIssueText(XrefBindResult result)
        {
            if (result == null)
            {
                return "未知错误";
            }

            if (result.Issues == null || result.Issues.Count == 0)
            {
                return result.Summary ?? "未知错误";
            }

            var text = string.Join("; ", result.Issues
                .Take(3)
                .Select(x => (string.IsNullOrWhiteSpace(x.Name) ? "" : x.Name + ": ") + (x.Message ?? x.Kind.ToString())));
            if (result.ProxyObjectCount > 0 && text.IndexOf("代理对象", StringComparison.OrdinalIgnoreCase) < 0)
            {
                text += "；检测到代理对象 " + result.ProxyObjectCount + " 个" + XrefBindService.FormatProxySources(result.ProxySources);
            }

            return text;
        }

        /// <summary>
        /// Returns save-as only when its box is checked. Anything else, including an unset box,
        /// means binding in place.
        /// </summary>
        private XrefBindMode GetBindMode()
        {
            return ChkBindSaveAs?.IsChecked == true
                ? XrefBindMode.SaveAs
                : XrefBindMode.BindCurrent;
        }

        /// <summary>
        /// Returns the first open document whose path matches under SamePath, or null. Documents
        /// whose path lookup throws are skipped.
        /// </summary>
        private static Document FindOpenDocument(string filePath)
        {
            foreach (Document doc in Application.DocumentManager)
            {
                try
                {
                    if (SamePath(GetDocumentPath(doc), filePath))
                    {
                        return doc;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the database file name first and falls back to the document name when that is
        /// blank.
        /// </summary>
        private static string GetDocumentPath(Document doc)
        {
            var path = doc?.Database?.Filename;
            if (string.IsNullOrWhiteSpace(path))
            {
                path = doc?.Name;
            }

            return path;
        }

        /// <summary>
        /// Runs UNDO MARK through the editor's Command method, called late-bound. Any exception
        /// means there is no mark, and the method returns false.
        /// </summary>
        private static bool BeginUndoMark(Document doc)
        {
            try
            {
                ((dynamic)doc.Editor).Command("_.UNDO", "_MARK");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes back to the mark set by BeginUndoMark. Returns false if the command throws.
        /// </summary>
        private static bool UndoBack(Document doc)
        {
            try
            {
                ((dynamic)doc.Editor).Command("_.UNDO", "_BACK");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void RefreshIndexes()
        {
            int i = 1;
            foreach (var item in Items)
            {
                item.Index = i++;
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing for blank or malformed paths.
        /// </summary>
        private static string SafeDirectoryName(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) ? "" : Path.GetDirectoryName(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Compares full, normalised paths without regard to case, so C:\Work\A.dwg and
        /// c:/work/a.DWG match. If normalising throws, the strings are compared without full
        /// normalisation. Blank input never matches.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                left = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                right = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins two remark parts with a full-width semicolon and drops a blank side: ("", "x")
        /// gives "x", and ("a", "b") gives "a；b".
        /// </summary>
        private static string CombineRemark(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left))
            {
                return right ?? "";
            }

            if (string.IsNullOrWhiteSpace(right))
            {
                return left;
            }

            return left + "；" + right;
        }

        /// <summary>
        /// Throws when no document is active, because the command string has to be queued on a
        /// document.
        /// </summary>
        private static void SendCommandToAutoCad(string command)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("No active document.");
            }

            doc.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// Posts the send at background priority so it runs after the current call stack has
        /// returned.
        /// </summary>
        private void BeginSendCommandToAutoCad(string command)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SendCommandOrFinish(command);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// A send that fails, e.g. with no active document, finishes the batch so the bind button
        /// works again.
        /// </summary>
        private void SendCommandOrFinish(string command)
        {
            try
            {
                SendCommandToAutoCad(command);
            }
            catch (Exception ex)
            {
                FinishBind();
                TxtStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Runs an empty action at background priority and waits for it. The dispatcher first
        /// handles pending higher-priority work such as layout and rendering. Failures are ignored.
        /// </summary>
        private static void DoEvents()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }
            catch
            {
            }
        }
    }
}
