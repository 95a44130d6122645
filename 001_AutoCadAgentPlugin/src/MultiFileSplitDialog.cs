/*
 * Lists every document open in AutoCAD, counts the drawing sheets in each and splits the chosen
 * documents into separate files under an output folder. Scans and splits do not run inside the
 * window's event handlers. The dialog stores itself and the request in static fields and sends a
 * command string to the active document. ExecutePendingScanCommand and ExecutePendingSplitCommand
 * are the entry points that pick this stored work up. Both scanning and splitting make each row's
 * document active in turn and restore the earlier document at the end. The output folder, naming
 * pattern and frame mode are kept between sessions in a JSON file in the user's application-data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Form = System.Windows.Forms;
using Net = Newtonsoft.Json;
using WpfApp = System.Windows.Application;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 批量拆分文件设置界面。
    /// 复用主窗口的图纸扫描/拆分逻辑，逐个已打开文件执行拆分。
    /// </summary>
    public partial class MultiFileSplitDialog : Window
    {
        private const string DefaultFileNamePattern = "{图号}_{图名}_{图幅}";
        /// <summary>
        /// The window that last asked for a scan; ExecutePendingScanCommand reads it and does not
        /// clear it.
        /// </summary>
        private static MultiFileSplitDialog _pendingScanDialog;
        /// <summary>
        /// QueueSplit fills these fields and ExecutePendingSplitCommand reads them; the rows and
        /// settings are cleared when they are taken, so each queued request runs at most once.
        /// </summary>
        private static MultiFileSplitDialog _pendingDialog;
        private static List<MultiFileSplitItem> _pendingRows;
        private static MultiFileSplitSettings _pendingSettings;
        /// <summary>
        /// True while RunSplitCore loops; DoEvents lets button clicks through during the loop, and
        /// the row and batch handlers return early while this is set.
        /// </summary>
        private bool _isSplitting = false;
        private string _lastOutput = "";
        /// <summary>
        /// The pattern and mode live only in these fields and the cache; this window has no
        /// controls for them and changes them only through SplitFileNameSettingsDialog.
        /// </summary>
        private string _lastFileNamePattern = DefaultFileNamePattern;
        private string _lastFrameOptionMode = "默认图幅";

        public ObservableCollection<MultiFileSplitItem> Items { get; } = new ObservableCollection<MultiFileSplitItem>();

        /// <summary>
        /// Order matters here: the cache must load before RestoreCachedSelections copies the output
        /// path into the text box. The scan command is queued at background priority, so it is sent
        /// after the constructor has returned.
        /// </summary>
        public MultiFileSplitDialog()
        {
            InitializeComponent();
            FileList.ItemsSource = Items;

            LoadCachedSettings();
            RestoreCachedSelections();
            LoadOpenedDocuments();
            // Registered before the command is sent, so the scan entry point can find this window.
            _pendingScanDialog = this;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The trailing space ends the command string as Enter would. If no document is
                    // active, SendCommandToAutoCad throws and the message goes to the status line.
                    SendCommandToAutoCad("AIBT_SCAN_MULTI_FILE_SPLIT ");
                }
                catch (Exception ex)
                {
                    TxtStatus.Text = "扫描启动失败: " + ex.Message;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        internal static void ExecutePendingScanCommand()
        {
            var dialog = _pendingScanDialog;
            if (dialog == null)
                return;

            dialog.ScanOpenedDocumentsInCommandContext();
        }

        /// <summary>
        /// Copies all three fields, then clears the rows and settings before the null check, so a
        /// second call with no new request does nothing; _pendingDialog is kept.
        /// </summary>
        internal static void ExecutePendingSplitCommand()
        {
            var dialog = _pendingDialog;
            var rows = _pendingRows;
            var settings = _pendingSettings;

            _pendingRows = null;
            _pendingSettings = null;

            if (dialog == null || rows == null || settings == null)
                return;

            dialog.RunSplitCore(rows, settings);
        }

        private static string GetPluginConfigDirectory()
        {
            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "AutoCadAgentPlugin");
        }

        private static string GetCacheFile()
        {
            return Path.Combine(GetPluginConfigDirectory(), "multi_file_split_settings.json");
        }

        /// <summary>
        /// A blank pattern or mode in the file falls back to the defaults; any read or parse error
        /// leaves the field initializers in place.
        /// </summary>
        private void LoadCachedSettings()
        {
            try
            {
                var file = GetCacheFile();
                if (!File.Exists(file))
                    return;
                var raw = File.ReadAllText(file);
                var cache = Net.JsonConvert.DeserializeObject<MultiFileSplitCache>(raw);
                if (cache == null)
                    return;
                _lastOutput = cache.LastOutput ?? "";
                _lastFileNamePattern = string.IsNullOrWhiteSpace(cache.LastFileNamePattern)
                    ? DefaultFileNamePattern
                    : cache.LastFileNamePattern;
                _lastFrameOptionMode = string.IsNullOrWhiteSpace(cache.LastFrameOptionMode)
                    ? "默认图幅"
                    : cache.LastFrameOptionMode;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the output path from the text box when called, so when QueueSplit calls it the
        /// normalized path is saved. Write errors are ignored.
        /// </summary>
        private void SaveCachedSettings()
        {
            try
            {
                var dir = GetPluginConfigDirectory();
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var cache = new MultiFileSplitCache
                {
                    LastOutput = TxtOutputPath?.Text?.Trim() ?? "",
                    LastFileNamePattern = _lastFileNamePattern,
                    LastFrameOptionMode = _lastFrameOptionMode
                };

                File.WriteAllText(
                    GetCacheFile(),
                    Net.JsonConvert.SerializeObject(cache, Net.Formatting.Indented));
            }
            catch
            {
            }
        }

        private void RestoreCachedSelections()
        {
            if (!string.IsNullOrWhiteSpace(_lastOutput))
                TxtOutputPath.Text = _lastOutput;
        }

        /// <summary>
        /// Rebuilds the rows from the open documents; each row starts checked with a sheet count of
        /// 0 until the scan fills it in.
        /// </summary>
        private void LoadOpenedDocuments()
        {
            Items.Clear();

            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            foreach (Document doc in docs)
            {
                if (doc == null)
                    continue;

                Items.Add(new MultiFileSplitItem
                {
                    Document = doc,
                    FileName = GetDocumentDisplayName(doc),
                    Remark = "待扫描"
                });
            }

            TxtStatus.Text = $"已加载 {Items.Count} 个已打开文件，准备扫描";
        }

        /// <summary>
        /// Scans each row by making its document active and collecting its sheets. A failure in one
        /// row is written to that row's remark and the loop goes on; the earlier active document is
        /// restored afterwards.
        /// </summary>
        private void ScanOpenedDocumentsInCommandContext()
        {
            var previousDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // ToList takes a copy, so the loop walks a fixed set of rows rather than the bound
                // collection.
                foreach (var item in Items.ToList())
                {
                    if (item?.Document == null)
                        continue;

                    try
                    {
                        item.Remark = "扫描中";
                        TxtStatus.Text = $"正在扫描: {item.FileName}";
                        // Flushes pending UI work so the grid and status line repaint between
                        // documents during a long scan.
                        DoEvents();

                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = item.Document;
                        var items = CollectDocumentItems(item.Document);
                        item.SheetCount = items.Count;
                        item.Remark = items.Count > 0 ? "待拆分" : "无图纸";
                    }
                    catch (Exception ex)
                    {
                        item.SheetCount = 0;
                        item.Remark = $"扫描失败: {ex.Message}";
                        try
                        {
                            // Writes the full exception to that document's command line; the inner
                            // catch stops a logging error from leaving the loop.
                            item.Document?.Editor?.WriteMessage($"\n[批量拆分文件] 扫描失败: {item.FileName} | {ex}");
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Restores the earlier document even if a row threw; a failed restore is
                    // ignored, so the status line still shows that the scan finished.
                    if (previousDoc != null)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = previousDoc;
                }
                catch
                {
                }

                TxtStatus.Text = "扫描完成";
            }
        }

        /// <summary>
        /// The scan and the split both collect sheets through this call, so the counts shown after
        /// a scan come from the same source the split uses.
        /// </summary>
        private List<PrintItem> CollectDocumentItems(Document doc)
        {
            return BatchPrintCommands.CollectItemsFromDocument(doc);
        }


        /// <summary>
        /// Only an accepted child dialog changes the stored pattern and mode; blank answers revert
        /// to the defaults, and the result is saved at once.
        /// </summary>
        private void BtnFileNameSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SplitFileNameSettingsDialog(_lastFileNamePattern, _lastFrameOptionMode)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
                return;

            _lastFileNamePattern = string.IsNullOrWhiteSpace(dialog.FileNamePattern)
                ? DefaultFileNamePattern
                : dialog.FileNamePattern.Trim();
            _lastFrameOptionMode = string.IsNullOrWhiteSpace(dialog.FrameOptionMode)
                ? "默认图幅"
                : dialog.FrameOptionMode;
            SaveCachedSettings();
            TxtStatus.Text = "拆分文件名设置已保存";
        }

        private void BtnSelectPath_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder picker at the current path when there is one, and saves the cache
            // only when a folder is picked.
            using (var dlg = new Form.FolderBrowserDialog())
            {
                dlg.Description = "选择批量拆分输出文件夹";
                if (!string.IsNullOrWhiteSpace(TxtOutputPath.Text))
                    dlg.SelectedPath = TxtOutputPath.Text;
                if (dlg.ShowDialog() == Form.DialogResult.OK)
                {
                    TxtOutputPath.Text = dlg.SelectedPath;
                    SaveCachedSettings();
                }
            }
        }

        /// <summary>
        /// The row template binds each button's Tag to its row object, so this splits only that
        /// row's document.
        /// </summary>
        private void BtnSplitRow_Click(object sender, RoutedEventArgs e)
        {
            if (_isSplitting)
                return;

            if (!(sender is System.Windows.Controls.Button btn))
                return;

            if (!(btn.Tag is MultiFileSplitItem item) || item.Document == null)
                return;

            QueueSplit(new[] { item });
        }

        private void BtnMultiFileSplit_Click(object sender, RoutedEventArgs e)
        {
            if (_isSplitting)
                return;

            // Sends only the checked rows; QueueSplit rejects an empty list.
            var selectedRows = Items.Where(x => x.IsSelected).ToList();
            QueueSplit(selectedRows);
        }

        /// <summary>
        /// Checks and normalizes the output folder, drops rows without a document and saves the
        /// cache. It then stores the request in the static fields and sends the run command; the
        /// split itself happens later in RunSplitCore.
        /// </summary>
        private void QueueSplit(IEnumerable<MultiFileSplitItem> rows)
        {
            var outputPath = TxtOutputPath.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                System.Windows.MessageBox.Show("请先选择输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string prepareError;
            string normalizedOutputPath;
            // The normalized path is written back to the text box, e.g. a relative entry is shown
            // as an absolute path.
            if (!TryPrepareOutputDirectory(outputPath, out normalizedOutputPath, out prepareError))
            {
                System.Windows.MessageBox.Show(prepareError, "输出路径", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TxtOutputPath.Text = normalizedOutputPath;

            var selectedRows = (rows ?? Enumerable.Empty<MultiFileSplitItem>())
                .Where(x => x != null && x.Document != null)
                .ToList();

            if (selectedRows.Count == 0)
            {
                System.Windows.MessageBox.Show("请至少选择一个文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveCachedSettings();

            _pendingDialog = this;
            _pendingRows = selectedRows;
            // The settings are captured now, so a naming change made before the command runs does
            // not affect this batch.
            _pendingSettings = new MultiFileSplitSettings
            {
                RootOutputDir = normalizedOutputPath,
                FileNamePattern = _lastFileNamePattern,
                FrameOptionMode = _lastFrameOptionMode
            };
            TxtStatus.Text = "已提交批量拆分任务";
            SendCommandToAutoCad("AIBT_RUN_MULTI_FILE_SPLIT ");
        }

        /// <summary>
        /// For each row, makes its document active, collects its sheets, applies the naming pattern
        /// and splits the sheets into a subfolder named after the document. Errors are recorded per
        /// row and the loop continues; the finally block restores the flag and the active document.
        /// </summary>
        private void RunSplitCore(List<MultiFileSplitItem> selectedRows, MultiFileSplitSettings settings)
        {
            var previousDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _isSplitting = true;
            try
            {
                foreach (var item in selectedRows)
                {
                    item.Remark = "拆分中";
                    TxtStatus.Text = $"正在拆分: {item.FileName}";
                    DoEvents();

                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = item.Document;
                        var items = CollectDocumentItems(item.Document);

                        // 应用文件名设置
                        SelectPrintDialog.ApplyOutputFileNamePattern(items, settings.FileNamePattern, settings.FrameOptionMode);

                        // The count is set again here, so rows that were never scanned still show
                        // their sheet number.
                        item.SheetCount = items.Count;

                        if (items.Count == 0)
                        {
                            item.Remark = "无图纸";
                            continue;
                        }

                        // Each document gets its own subfolder, e.g. root D:\out and A-01.dwg give
                        // D:\out\A-01, and the same base name is passed to the split.
                        var fileOutputDir = Path.Combine(settings.RootOutputDir, GetDocumentBaseName(item.Document));
                        Directory.CreateDirectory(fileOutputDir);

                        var result = DrawingSplitService.SplitDocumentByFrames(
                            item.Document,
                            items,
                            fileOutputDir,
                            GetDocumentBaseName(item.Document));

                        // If any sheet fails, the remark shows the success and failure totals
                        // instead of a plain "done".
                        item.Remark = result.FailedCount > 0
                            ? $"部分失败，成功 {result.SuccessCount}，失败 {result.FailedCount}"
                            : "拆分完成";
                    }
                    catch (Exception ex)
                    {
                        item.Remark = $"失败: {ex.Message}";
                        try
                        {
                            item.Document?.Editor?.WriteMessage($"\n[批量拆分文件] {item.FileName} failed: {ex}");
                        }
                        catch
                        {
                        }
                    }

                    // Lets the grid show this row's final remark before the next document starts.
                    DoEvents();
                }
            }
            finally
            {
                try
                {
                    if (previousDoc != null)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = previousDoc;
                }
                catch
                {
                }

                TxtStatus.Text = "批量拆分完成";
                _isSplitting = false;
            }
        }

        /// <summary>
        /// Prefers the database file name and falls back to the document name when that is blank.
        /// If Path parsing throws on invalid characters, the raw document name is returned instead.
        /// </summary>
        private static string GetDocumentDisplayName(Document doc)
        {
            try
            {
                var filename = doc?.Database?.Filename;
                if (!string.IsNullOrWhiteSpace(filename))
                    return Path.GetFileName(filename);

                return Path.GetFileName(doc?.Name ?? "") ?? "";
            }
            catch
            {
                return doc?.Name ?? "";
            }
        }

        /// <summary>
        /// e.g. C:\dwg\A-01.dwg gives A-01; a blank result becomes a fixed placeholder name.
        /// </summary>
        private static string GetDocumentBaseName(Document doc)
        {
            var name = Path.GetFileNameWithoutExtension(GetDocumentDisplayName(doc));
            if (!string.IsNullOrWhiteSpace(name))
                return SanitizeFileName(name);

            return "未命名文件";
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore, e.g. a:b
        /// becomes a_b, then trims the result.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "未命名";

            foreach (var c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            return value.Trim();
        }

        /// <summary>
        /// Expands environment variables, makes the path absolute and creates the folder. It then
        /// writes and deletes a probe file with a unique name to prove the folder is writable. Any
        /// failure becomes the error text, which includes the normalized path.
        /// </summary>
        private static bool TryPrepareOutputDirectory(string path, out string normalizedPath, out string error)
        {
            normalizedPath = (path ?? "").Trim();
            error = "";

            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                error = "请先选择输出路径。";
                return false;
            }

            try
            {
                // e.g. %USERPROFILE%\out is expanded to the user's profile folder plus out and
                // then made absolute.
                normalizedPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(normalizedPath));
                Directory.CreateDirectory(normalizedPath);

                var probeFile = Path.Combine(
                    normalizedPath,
                    ".aibt_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probeFile, "ok");
                File.Delete(probeFile);
                return true;
            }
            catch (Exception ex)
            {
                error = "输出路径无法创建或写入：\n" + normalizedPath + "\n\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Throws when no document is active; the flags ask AutoCAD to activate the document and
        /// not to echo the command.
        /// </summary>
        private static void SendCommandToAutoCad(string command)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                throw new InvalidOperationException("No active document.");

            doc.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// Waits on an empty action queued at background priority, so all pending higher-priority
        /// work such as rendering and input runs first; exceptions are ignored.
        /// </summary>
        private static void DoEvents()
        {
            try
            {
                WpfApp.Current?.Dispatcher?.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shape of the split cache file; its property names are the JSON keys.
    /// </summary>
    internal sealed class MultiFileSplitCache
    {
        public string LastOutput { get; set; }
        public string LastFileNamePattern { get; set; }
        public string LastFrameOptionMode { get; set; }
    }

    /// <summary>
    /// A fixed snapshot of one queued split request, read by RunSplitCore.
    /// </summary>
    internal sealed class MultiFileSplitSettings
    {
        public string RootOutputDir { get; set; }
        public string FileNamePattern { get; set; }
        public string FrameOptionMode { get; set; }
    }

    /// <summary>
    /// Grid row: every setter raises PropertyChanged, so the bound columns refresh when the scan
    /// and split loops change a row.
    /// </summary>
    public class MultiFileSplitItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start checked, so the batch button splits every open document unless the user
        /// unchecks some.
        /// </summary>
        private bool _isSelected = true;
        private int _sheetCount = 0;
        private string _remark = "待扫描";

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

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
