/*
 * Lists every open drawing in a WPF window, counts each one's printable sheets, and batch-plots
 * the selected drawings one after another, each into its own subfolder of the chosen output root.
 * Button handlers never plot directly. They store the dialog, the rows and a settings snapshot in
 * static fields, then queue a command string with SendStringToExecute, and the static
 * ExecutePending methods later pick that state up and run the scan or plot. Scanning and plotting
 * both switch the active document for each row and restore the original afterwards. Printer,
 * style, folder, options and margins are kept in a JSON file under the user's application data
 * folder, which is rewritten whenever a setting changes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutoCadAgentPlugin
{
    public partial class MultiFilePrintDialog : Window
    {
        /// <summary>
        /// Only plotters whose .pc3 file name or Windows printer name contains this keyword are
        /// offered in the printer list.
        /// </summary>
        private const string BatchPrinterKeyword = "批量";
        /// <summary>
        /// Display entry for "no plot style"; _stylePaths maps it to an empty path, so choosing it
        /// sends an empty StyleFull to the plot.
        /// </summary>
        private const string NoneStyleName = "（无）";
        private const string DefaultFileNamePattern = "{图号}_{图名}_{图幅}";

        /// <summary>
        /// These static slots carry state from a button handler to the later ExecutePending call.
        /// They must be filled before the command string is queued, because the queued command may
        /// run only after the handler has returned.
        /// </summary>
        private static MultiFilePrintDialog _pendingDialog;
        private static MultiFilePrintDialog _pendingScanDialog;
        private static List<MultiFilePrintItem> _pendingRows;
        private static MultiFilePrintItem _pendingSingleRow;
        private static MultiFilePrintJobSettings _pendingSettings;

        /// <summary>
        /// Bound to the FileList grid; each row holds a Document plus the SheetCount and Remark
        /// texts that scanning and printing update.
        /// </summary>
        public ObservableCollection<MultiFilePrintItem> Items { get; } = new ObservableCollection<MultiFilePrintItem>();

        /// <summary>
        /// Both maps are case-insensitive and turn a combo entry into what the plot needs: a full
        /// .pc3 or style file path, or, for a Windows printer, the printer name itself.
        /// </summary>
        private readonly Dictionary<string, string> _printerPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _stylePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Margins start at 2 on every side; LoadCachedSettings and the settings dialog overwrite
        /// them.
        /// </summary>
        private double _marginLeft = 2;
        private double _marginRight = 2;
        private double _marginTop = 2;
        private double _marginBottom = 2;
        private string _lastPrinter = "";
        private string _lastStyle = "";
        private string _lastOutput = "";
        private string _lastFileNamePattern = DefaultFileNamePattern;
        private string _lastFrameOptionMode = "默认图幅";
        private bool _lastMergePdf;
        private bool _lastPrintObjectLineweights = true;
        /// <summary>
        /// Set for the whole of RunMultiFilePrintCore. Both print buttons return at once while it
        /// is set, because DoEvents pumps UI input during plotting and could otherwise start a
        /// second job.
        /// </summary>
        private bool _isPrinting;

        public MultiFilePrintDialog()
        {
            InitializeComponent();
            FileList.ItemsSource = Items;
            // Cached values are read before the lists are filled, but they can only be applied
            // afterwards by RestoreCachedSelections, because SelectComboValue needs the combo
            // items to exist.
            LoadCachedSettings();
            LoadPrinterList();
            LoadPrintStyleList();
            RestoreCachedSelections();
            LoadOpenedDocuments();
            // Hooked last, so that filling the combos and restoring the saved selections does not
            // trigger repeated cache writes partway through setup.
            HookSettingEvents();
            _pendingScanDialog = this;
            // The scan is deferred at Background priority so the window can finish loading and
            // render its "ready to scan" rows before the command is queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    SendCommandToAutoCad("AIBT_SCAN_MULTI_FILE_PRINT ");
                }
                catch (Exception ex)
                {
                    TxtStatus.Text = "扫描启动失败: " + ex.Message;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// The single row is cleared before the null check, so each queued command consumes its row
        /// at most once and cannot replay an older one. _pendingDialog is left in place.
        /// </summary>
        internal static void ExecutePendingSingleBatchPrintCommand()
        {
            var dialog = _pendingDialog;
            var row = _pendingSingleRow;
            _pendingSingleRow = null;
            if (dialog == null || row == null) return;
            dialog.RunSingleDocumentBatchPrint(row);
        }

        /// <summary>
        /// Rows and settings are taken and cleared together; if either is missing, for example
        /// because the command has already consumed them, nothing runs.
        /// </summary>
        internal static void ExecutePendingMultiFilePrintCommand()
        {
            var dialog = _pendingDialog;
            var rows = _pendingRows;
            var settings = _pendingSettings;
            _pendingRows = null;
            _pendingSettings = null;
            if (dialog == null || rows == null || settings == null) return;
            dialog.RunMultiFilePrintCore(rows, settings);
        }

        /// <summary>
        /// _pendingScanDialog is never cleared here, so each call rescans every row of the last
        /// dialog that was constructed.
        /// </summary>
        internal static void ExecutePendingScanCommand()
        {
            var dialog = _pendingScanDialog;
            if (dialog == null) return;
            dialog.ScanOpenedDocumentsInCommandContext();
        }

        private static string GetPluginConfigDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoCadAgentPlugin");
        }

        private static string GetCacheFile()
        {
            return Path.Combine(GetPluginConfigDirectory(), "multi_file_print_settings.json");
        }

        /// <summary>
        /// Any read or parse error is swallowed and leaves the field defaults in place. Null text
        /// values become empty strings, and a blank pattern or frame mode falls back to its
        /// default.
        /// </summary>
        private void LoadCachedSettings()
        {
            try
            {
                var cacheFile = GetCacheFile();
                if (!File.Exists(cacheFile)) return;
                var cache = JsonConvert.DeserializeObject<PrintSettingsCache>(File.ReadAllText(cacheFile));
                if (cache == null) return;
                _lastPrinter = cache.LastPrinter ?? "";
                _lastStyle = cache.LastStyle ?? "";
                _lastOutput = cache.LastOutput ?? "";
                _lastFileNamePattern = string.IsNullOrWhiteSpace(cache.LastFileNamePattern) ? DefaultFileNamePattern : cache.LastFileNamePattern;
                _lastFrameOptionMode = string.IsNullOrWhiteSpace(cache.LastFrameOptionMode) ? "默认图幅" : cache.LastFrameOptionMode;
                _marginLeft = cache.LastMarginLeft;
                _marginRight = cache.LastMarginRight;
                _marginTop = cache.LastMarginTop;
                _marginBottom = cache.LastMarginBottom;
                // All four margins at zero is treated as "never saved" rather than a real choice,
                // e.g. a cache without margin fields deserializes to 0,0,0,0 and is reset to
                // 2,2,2,2. A single zero margin such as 0,2,2,2 is kept.
                if (_marginLeft == 0 && _marginRight == 0 && _marginTop == 0 && _marginBottom == 0)
                {
                    _marginLeft = _marginRight = _marginTop = _marginBottom = 2;
                }
                _lastMergePdf = cache.LastMergePdf;
                _lastPrintObjectLineweights = cache.LastPrintObjectLineweights;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the live controls through null-conditionals and writes the whole cache each time.
        /// Failures are ignored, so a read-only profile only loses persistence.
        /// </summary>
        private void SaveCachedSettings()
        {
            try
            {
                var dir = GetPluginConfigDirectory();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // LastPrintObjectLineweights uses "!= false", so an indeterminate check box is
                // stored as true.
                var cache = new PrintSettingsCache
                {
                    LastPrinter = CboPrintFormat?.SelectedItem?.ToString() ?? "",
                    LastStyle = CboPrintStyle?.SelectedItem?.ToString() ?? "",
                    LastOutput = TxtOutputPath?.Text?.Trim() ?? "",
                    LastMarginLeft = _marginLeft,
                    LastMarginRight = _marginRight,
                    LastMarginTop = _marginTop,
                    LastMarginBottom = _marginBottom,
                    LastFileNamePattern = _lastFileNamePattern,
                    LastFrameOptionMode = _lastFrameOptionMode,
                    LastMergePdf = ChkMergePdf?.IsChecked == true,
                    LastPrintObjectLineweights = ChkPrintObjectLineweights?.IsChecked != false
                };
                File.WriteAllText(GetCacheFile(), JsonConvert.SerializeObject(cache, Formatting.Indented));
            }
            catch
            {
            }
        }

        private void HookSettingEvents()
        {
            CboPrintFormat.SelectionChanged += SettingsChanged;
            CboPrintStyle.SelectionChanged += SettingsChanged;
            ChkMergePdf.Checked += SettingsChanged;
            ChkMergePdf.Unchecked += SettingsChanged;
            ChkPrintObjectLineweights.Checked += SettingsChanged;
            ChkPrintObjectLineweights.Unchecked += SettingsChanged;
            TxtOutputPath.TextChanged += SettingsChanged;
        }

        private void SettingsChanged(object sender, EventArgs e)
        {
            SaveCachedSettings();
        }

        private void RestoreCachedSelections()
        {
            SelectComboValue(CboPrintFormat, _lastPrinter);
            SelectComboValue(CboPrintStyle, _lastStyle);
            if (!string.IsNullOrWhiteSpace(_lastOutput)) TxtOutputPath.Text = _lastOutput;
            ChkMergePdf.IsChecked = _lastMergePdf;
            ChkPrintObjectLineweights.IsChecked = _lastPrintObjectLineweights;
        }

        /// <summary>
        /// A saved value matches an item either exactly or by its file-name part, ignoring case,
        /// e.g. a cached "C:\cfg\plot.pc3" selects the item "plot.pc3". The first match wins; if
        /// nothing matches, the current selection (index 0 after loading) stays.
        /// </summary>
        private static void SelectComboValue(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            var wanted = Path.GetFileName(value.Trim());
            for (var i = 0; i < combo.Items.Count; i++)
            {
                var item = combo.Items[i]?.ToString()?.Trim() ?? "";
                var itemName = Path.GetFileName(item);
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemName, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Rows start as "pending scan" with no sheet count; the counts come only from the deferred
        /// scan command.
        /// </summary>
        private void LoadOpenedDocuments()
        {
            Items.Clear();
            foreach (Document doc in AcApp.DocumentManager)
            {
                if (doc == null) continue;
                Items.Add(new MultiFilePrintItem
                {
                    Document = doc,
                    FileName = GetDocumentDisplayName(doc),
                    Remark = "待扫描"
                });
            }
            TxtStatus.Text = "已加载 " + Items.Count + " 个已打开文件，准备扫描";
        }

        /// <summary>
        /// Each row makes its drawing the active document before its sheets are collected, and the
        /// original active document is restored in finally even if a row throws.
        /// </summary>
        private void ScanOpenedDocumentsInCommandContext()
        {
            var originalActiveDocument = AcApp.DocumentManager.MdiActiveDocument;
            try
            {
                // Enumerates a snapshot, because DoEvents lets the UI run during the loop, and
                // iterating the live collection could fail if it changed then.
                foreach (var row in Items.ToList())
                {
                    if (row?.Document == null) continue;
                    // The try is per row, so one drawing that fails is marked with its error
                    // message and logged to that drawing's command line while the remaining rows
                    // are still scanned.
                    try
                    {
                        row.Remark = "扫描中";
                        TxtStatus.Text = "正在扫描: " + row.FileName;
                        // Pumps the dispatcher so the "scanning" remark and status text repaint
                        // before the possibly slow collection starts.
                        DoEvents();
                        AcApp.DocumentManager.MdiActiveDocument = row.Document;
                        var items = CollectDocumentItems(row.Document);
                        row.SheetCount = items.Count;
                        row.Remark = items.Count > 0 ? "待打印" : "无图纸";
                    }
                    catch (Exception ex)
                    {
                        row.SheetCount = 0;
                        row.Remark = "扫描失败: " + ex.Message;
                        try
                        {
                            row.Document?.Editor?.WriteMessage("\n[多文件打印] 扫描失败: " + row.FileName + " | " + ex);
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
                    if (originalActiveDocument != null)
                    {
                        AcApp.DocumentManager.MdiActiveDocument = originalActiveDocument;
                    }
                }
                catch
                {
                }
                TxtStatus.Text = "扫描完成";
            }
        }

        private List<PrintItem> CollectDocumentItems(Document doc)
        {
            return BatchPrintCommands.CollectItemsFromDocument(doc);
        }

        /// <summary>
        /// Falls back to "Untitled" when the name is blank or reading it throws.
        /// </summary>
        private static string GetDocumentDisplayName(Document doc)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(doc?.Name)) return Path.GetFileName(doc.Name);
            }
            catch
            {
            }
            return "Untitled";
        }

        /// <summary>
        /// Builds the per-drawing folder name and merged-PDF name: the extension is dropped and
        /// every invalid file-name character becomes '_', e.g. "Plan*A.dwg" becomes "Plan_A".
        /// </summary>
        private static string GetDocumentBaseName(Document doc)
        {
            var name = Path.GetFileNameWithoutExtension(GetDocumentDisplayName(doc));
            if (string.IsNullOrWhiteSpace(name)) name = "Untitled";
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return name.Trim();
        }

        /// <summary>
        /// Only succeeds if the folder can really be written. Environment variables are expanded
        /// and the path is made absolute, e.g. "%TEMP%\plots" becomes a full path under the temp
        /// folder, then the folder is created. A uniquely named probe file is written and deleted
        /// there, and the normalized path is returned through normalizedPath.
        /// </summary>
        private static bool TryPrepareOutputDirectory(string path, out string normalizedPath, out string error)
        {
            normalizedPath = (path ?? "").Trim();
            error = "";
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                error = "Please select output folder first.";
                return false;
            }
            try
            {
                normalizedPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(normalizedPath));
                Directory.CreateDirectory(normalizedPath);
                var probe = Path.Combine(normalizedPath, ".aibt_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                error = "Output folder cannot be created or written:\n" + normalizedPath + "\n\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Merges the plotter configuration search path from the application Preferences, read
        /// late-bound through dynamic COM, with the PRINTERCONFIGDIR system variable. Each source
        /// has its own try, so one failing does not lose the other. Duplicates are skipped by
        /// exact, case-sensitive string match, and folders that do not exist are dropped.
        /// </summary>
        private static List<string> GetAcadPrinterDirs()
        {
            var dirs = new List<string>();
            try
            {
                dynamic acApp = AcApp.AcadApplication;
                dynamic prefs = acApp.Preferences;
                var dirString = (string)prefs.Files.PrinterConfigPath;
                if (!string.IsNullOrEmpty(dirString))
                {
                    dirs.AddRange(dirString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch { }
            try
            {
                var sysdir = (string)AcApp.GetSystemVariable("PRINTERCONFIGDIR");
                if (!string.IsNullOrEmpty(sysdir))
                {
                    foreach (var d in sysdir.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!dirs.Contains(d)) dirs.Add(d);
                    }
                }
            }
            catch { }
            return dirs.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Same merge as GetAcadPrinterDirs, but for plot style folders from the Preferences style
        /// sheet path and the STYLESDIR system variable.
        /// </summary>
        private static List<string> GetAcadStyleDirs()
        {
            var dirs = new List<string>();
            try
            {
                dynamic acApp = AcApp.AcadApplication;
                dynamic prefs = acApp.Preferences;
                var dirString = (string)prefs.Files.PrinterStyleSheetPath;
                if (!string.IsNullOrEmpty(dirString))
                    dirs.AddRange(dirString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch { }
            try
            {
                var sysdir = (string)AcApp.GetSystemVariable("STYLESDIR");
                if (!string.IsNullOrEmpty(sysdir))
                {
                    foreach (var d in sysdir.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!dirs.Contains(d)) dirs.Add(d);
                    }
                }
            }
            catch { }
            return dirs.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// .pc3 files come first, sorted by full path within each folder. On a duplicate name,
        /// ignoring case, the first folder wins.
        /// </summary>
        private void LoadPrinterList()
        {
            CboPrintFormat.Items.Clear();
            _printerPaths.Clear();

            foreach (var dir in GetAcadPrinterDirs())
            {
                var files = Directory.GetFiles(dir, "*.pc3", SearchOption.TopDirectoryOnly);
                foreach (var f in files.OrderBy(x => x))
                {
                    var name = Path.GetFileName(f);
                    if (name.IndexOf(BatchPrinterKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (_printerPaths.ContainsKey(name)) continue;
                    _printerPaths[name] = f;
                    CboPrintFormat.Items.Add(name);
                }
            }

            // Windows printers are added after the .pc3 files and map to their own name as the
            // "path". A printer whose name equals an existing entry is skipped.
            try
            {
                foreach (string p in PrinterSettings.InstalledPrinters)
                {
                    if (p.IndexOf(BatchPrinterKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (_printerPaths.ContainsKey(p)) continue;
                    _printerPaths[p] = p;
                    CboPrintFormat.Items.Add(p);
                }
            }
            catch
            {
            }

            if (CboPrintFormat.Items.Count > 0) CboPrintFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// The none entry is always first. .ctb and .stb files from every style folder are merged,
        /// sorted by full path, and deduplicated by file name.
        /// </summary>
        private void LoadPrintStyleList()
        {
            CboPrintStyle.Items.Clear();
            _stylePaths.Clear();
            CboPrintStyle.Items.Add(NoneStyleName);
            _stylePaths[NoneStyleName] = "";

            foreach (var dir in GetAcadStyleDirs())
            {
                var files = Directory.GetFiles(dir, "*.ctb", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(dir, "*.stb", SearchOption.TopDirectoryOnly));
                foreach (var f in files.OrderBy(x => x))
                {
                    var name = Path.GetFileName(f);
                    if (_stylePaths.ContainsKey(name)) continue;
                    _stylePaths[name] = f;
                    CboPrintStyle.Items.Add(name);
                }
            }
            if (CboPrintStyle.Items.Count > 0) CboPrintStyle.SelectedIndex = 0;
        }

        /// <summary>
        /// A chosen folder also reaches the cache through the TextChanged hook; the explicit save
        /// here writes it again.
        /// </summary>
        private void BtnSelectPath_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select output folder";
                if (!string.IsNullOrWhiteSpace(TxtOutputPath.Text)) dlg.SelectedPath = TxtOutputPath.Text;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TxtOutputPath.Text = dlg.SelectedPath;
                    SaveCachedSettings();
                }
            }
        }

        /// <summary>
        /// The new values are adopted only when the settings dialog returns true. A blank file-name
        /// pattern or frame mode falls back to its default, and the result is saved at once.
        /// </summary>
        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new MultiFilePrintSettingsDialog(_marginLeft, _marginRight, _marginTop, _marginBottom, _lastFileNamePattern, _lastFrameOptionMode)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                _marginLeft = dlg.MarginLeft;
                _marginRight = dlg.MarginRight;
                _marginTop = dlg.MarginTop;
                _marginBottom = dlg.MarginBottom;
                _lastFileNamePattern = string.IsNullOrWhiteSpace(dlg.FileNamePattern) ? DefaultFileNamePattern : dlg.FileNamePattern.Trim();
                _lastFrameOptionMode = string.IsNullOrWhiteSpace(dlg.FrameOptionMode) ? "默认图幅" : dlg.FrameOptionMode;
                SaveCachedSettings();
            }
        }

        /// <summary>
        /// Opens the style file with whatever program the shell associates with it; the none entry,
        /// or a name with no stored path, does nothing.
        /// </summary>
        private void BtnEditStyle_Click(object sender, RoutedEventArgs e)
        {
            var name = CboPrintStyle.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(name) || name == NoneStyleName)
            {
                MessageBox.Show("Please select a plot style first.", "Info");
                return;
            }
            if (_stylePaths.TryGetValue(name, out var path) && !string.IsNullOrEmpty(path))
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Cannot open style file: " + ex.Message, "Error");
                }
            }
        }

        private void BtnEditPlotConfig_Click(object sender, RoutedEventArgs e)
        {
            var printer = CboPrintFormat.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show("Please select a plotter first.", "Info");
                return;
            }
            // For a Windows printer the stored "path" is just the printer name, and that is what
            // is passed on.
            if (_printerPaths.TryGetValue(printer, out var path) && !string.IsNullOrEmpty(path))
            {
                PlotterConfigEditor.OpenForSelectedPc3(path);
            }
        }

        /// <summary>
        /// The grid's button Tag is bound to its whole row item, which is how the clicked row is
        /// found here.
        /// </summary>
        private void BtnOpenBatchPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_isPrinting) return;
            var row = ((Button)sender).Tag as MultiFilePrintItem;
            if (row == null || row.Document == null) return;

            try
            {
                _pendingDialog = this;
                _pendingSingleRow = row;
                SendCommandToAutoCad("AIBT_RUN_SINGLE_FILE_BATCH_PRINT ");
            }
            catch (Exception ex)
            {
                row.Remark = "Open failed: " + ex.Message;
                MessageBox.Show("Open batch print panel failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Hides this window while the sheet selection dialog is open, and Show/Activate in finally
        /// restore it on every exit path, including the early return when there are no sheets.
        /// </summary>
        private void RunSingleDocumentBatchPrint(MultiFilePrintItem row)
        {
            try
            {
                Hide();
                AcApp.DocumentManager.MdiActiveDocument = row.Document;
                var list = CollectDocumentItems(row.Document);
                if (list.Count == 0)
                {
                    row.Remark = "无图纸";
                    return;
                }

                var selectDlg = new SelectPrintDialog(list);
                if (AcApp.ShowModalWindow(selectDlg) == true && selectDlg.PrintParameters != null)
                {
                    var p = selectDlg.PrintParameters;
                    // Reapplied after the modal dialog closes, so plotting targets this row's
                    // drawing, which is kept locked for the entire plot run.
                    AcApp.DocumentManager.MdiActiveDocument = row.Document;
                    using (row.Document.LockDocument())
                    {
                        PlotRunner.BatchPlot(
                            p.Items, p.PrinterPath, p.StylePath, p.OutputDir,
                            p.MarginLeft, p.MarginRight, p.MarginTop, p.MarginBottom,
                            p.MergePdf, p.MergePdfFileName, p.PrintObjectLineweights, null);
                    }
                    row.Remark = "打印完成";
                }

                // Recounted after every pass, including a cancelled selection, so the grid
                // reflects the drawing's current sheets.
                row.SheetCount = CollectDocumentItems(row.Document).Count;
            }
            catch (Exception ex)
            {
                row.Remark = "失败: " + ex.Message;
                try
                {
                    row.Document?.Editor?.WriteMessage("\n[MultiFilePrint] single batch failed: " + ex);
                }
                catch
                {
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Checks run in this order: busy flag, integrity check, licence, output folder, row
        /// selection. The first that fails shows its message, where it has one, and nothing is
        /// queued.
        /// </summary>
        private void BtnMultiFilePrint_Click(object sender, RoutedEventArgs e)
        {
            if (_isPrinting) return;
            if (!IntegrityManager.DemandValidForProtectedAction("多文件打印"))
            {
                return;
            }

            if (!LicenseManager.IsLicensed())
            {
                MessageBox.Show("License is invalid. Cannot print.", "License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var rootOutput = TxtOutputPath.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(rootOutput))
            {
                MessageBox.Show("Please select output folder first.", "Info");
                return;
            }
            if (!TryPrepareOutputDirectory(rootOutput, out rootOutput, out var outputError))
            {
                MessageBox.Show(outputError, "Output folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Writes back the expanded, absolute path so the user sees, and the cache stores, the
            // folder that will really be used.
            TxtOutputPath.Text = rootOutput;

            var selectedRows = Items.Where(x => x.IsSelected).ToList();
            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one file.", "Info");
                return;
            }
            SaveCachedSettings();

            var printerSelect = CboPrintFormat.SelectedItem?.ToString() ?? "";
            var styleSelect = CboPrintStyle.SelectedItem?.ToString() ?? "";

            _pendingDialog = this;
            _pendingRows = selectedRows;
            // A snapshot of the UI at submit time, so changing the controls before the queued
            // command runs does not alter this job. An unmapped printer or style name is passed
            // through as typed.
            _pendingSettings = new MultiFilePrintJobSettings
            {
                RootOutputDir = rootOutput,
                PrinterFull = _printerPaths.TryGetValue(printerSelect, out var printerFull) ? printerFull : printerSelect,
                StyleFull = _stylePaths.TryGetValue(styleSelect, out var styleFull) ? styleFull : styleSelect,
                MergePdf = ChkMergePdf.IsChecked == true,
                PrintObjectLineweights = ChkPrintObjectLineweights.IsChecked != false,
                MarginLeft = _marginLeft,
                MarginRight = _marginRight,
                MarginTop = _marginTop,
                MarginBottom = _marginBottom,
                FileNamePattern = _lastFileNamePattern,
                FrameOptionMode = _lastFrameOptionMode
            };
            TxtStatus.Text = "已提交多文件打印任务";
            SendCommandToAutoCad("AIBT_RUN_MULTI_FILE_PRINT ");
        }

        /// <summary>
        /// Each selected drawing is plotted into RootOutputDir\baseName, e.g. root "D:\out" and
        /// drawing "Plan A.dwg" give "D:\out\Plan A". The same base name names the merged PDF.
        /// </summary>
        private void RunMultiFilePrintCore(List<MultiFilePrintItem> selectedRows, MultiFilePrintJobSettings settings)
        {
            var originalActiveDocument = AcApp.DocumentManager.MdiActiveDocument;
            _isPrinting = true;
            try
            {
                foreach (var row in selectedRows)
                {
                    row.Remark = "打印中";
                    TxtStatus.Text = "正在打印: " + row.FileName;
                    DoEvents();

                    try
                    {
                        // Sheets are re-collected at print time rather than reusing the scan
                        // count, and the file-name pattern is applied to them before plotting.
                        AcApp.DocumentManager.MdiActiveDocument = row.Document;
                        var docItems = CollectDocumentItems(row.Document);
                        SelectPrintDialog.ApplyOutputFileNamePattern(docItems, settings.FileNamePattern, settings.FrameOptionMode);
                        row.SheetCount = docItems.Count;
                        if (docItems.Count == 0)
                        {
                            row.Remark = "无图纸";
                            continue;
                        }

                        var docOutput = Path.Combine(settings.RootOutputDir, GetDocumentBaseName(row.Document));
                        Directory.CreateDirectory(docOutput);

                        using (row.Document.LockDocument())
                        {
                            PlotRunner.BatchPlot(
                                docItems,
                                settings.PrinterFull,
                                settings.StyleFull,
                                docOutput,
                                settings.MarginLeft,
                                settings.MarginRight,
                                settings.MarginTop,
                                settings.MarginBottom,
                                settings.MergePdf,
                                GetDocumentBaseName(row.Document),
                                settings.PrintObjectLineweights,
                                (printItem, status) => DoEvents());
                        }

                        // A row counts as partly failed if any sheet ended with either failure
                        // status text; anything else counts as complete.
                        var failed = docItems.Any(x =>
                            string.Equals(x.PrintStatus, "失败", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.PrintStatus, "合并失败", StringComparison.OrdinalIgnoreCase));
                        row.Remark = failed ? "部分失败" : "打印完成";
                    }
                    catch (Exception ex)
                    {
                        row.Remark = "失败: " + ex.Message;
                        try
                        {
                            row.Document?.Editor?.WriteMessage("\n[MultiFilePrint] " + row.FileName + " failed: " + ex);
                        }
                        catch
                        {
                        }
                    }
                    DoEvents();
                }
            }
            finally
            {
                // Restores the original active document and always clears _isPrinting, so the
                // buttons work again even after an exception.
                try
                {
                    if (originalActiveDocument != null)
                    {
                        AcApp.DocumentManager.MdiActiveDocument = originalActiveDocument;
                    }
                }
                catch
                {
                }
                TxtStatus.Text = "多文件打印完成";
                _isPrinting = false;
            }
        }

        /// <summary>
        /// Queues the command on the active document, which is activated without echoing the
        /// command. The trailing space in each command string ends the command the same way Enter
        /// would. Throws if no drawing is active; the callers report this in the status text or a
        /// message box, or the exception propagates.
        /// </summary>
        private static void SendCommandToAutoCad(string command)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("No active document.");
            doc.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// A synchronous Invoke of an empty action at Background priority returns only after
        /// higher-priority queued work, such as layout, rendering and input, has run. Errors are
        /// ignored.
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
