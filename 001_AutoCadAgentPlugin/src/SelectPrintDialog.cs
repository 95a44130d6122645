/*
 * Lists the drawing frames found in the active AutoCAD drawing and lets the user choose a plotter
 * configuration, plot style, output folder and sheet-size mode. It then does one of three things:
 * hands a PrintParameters object back to the caller, previews the frames one at a time through the
 * AutoCAD preview engine, or inserts a catalogue table into model space. Static fields hold the
 * last-used settings; the static constructor loads them from a JSON file, and SaveCache rewrites
 * the whole file when a control changes after start-up. The constructor fills the combo lists,
 * copies the items and restores cached choices, but leaves the frame-mode combo to the Loaded
 * event, which also ends the phase in which saves are suppressed. Each frame's plot window comes
 * from closed polylines on two named layers inside its block, searched through nested blocks; the
 * preview turns those corners and the margins into a window whose aspect matches a paper size read
 * from the PC3.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using SystemWindow = System.Windows.Window;
using Forms = System.Windows.Forms;

namespace AutoCadAgentPlugin
{
    public partial class SelectPrintDialog : SystemWindow
    {
        /// <summary>
        /// JSON file with the last plotter, style, output folder, margins, file name pattern, frame
        /// mode and two flags. It lives under the per-user roaming application data folder; static
        /// field initialisers run before the static constructor body, so this path is set by the
        /// time that body reads it.
        /// </summary>
        private static readonly string _cacheFile = Path.Combine(GetPluginConfigDirectory(), "print_settings.json");
        // 按文档缓存合并 PDF 文件名；仅本次 CAD 会话写入的条目有效
        private static readonly string _mergePdfCacheFile = Path.Combine(GetPluginConfigDirectory(), "merge_pdf_documents.json");
        /// <summary>
        /// A new random id each time the type is initialised. Entries in the merge PDF cache file
        /// that carry an id from an earlier AutoCAD process never match it, so they are ignored on
        /// load.
        /// </summary>
        private static readonly string _sessionId = Guid.NewGuid().ToString("N");
        
        /// <summary>
        /// These last-used values are static and shared by every instance of the dialog in the
        /// process. The defaults here apply until the static constructor replaces them from the
        /// cache file, and SaveCache writes them back.
        /// </summary>
        private static string _lastPrinter = "";
        private static string _lastStyle = "";
        private static string _lastOutput = "";
        /// <summary>
        /// Margins are multiplied by each frame's FrameScale in the preview to get drawing units.
        /// For example, 2.0 at scale 100 widens the plot window by 200 units on that side.
        /// </summary>
        private static double _lastMarginLeft = 2.0;
        private static double _lastMarginRight = 2.0;
        private static double _lastMarginTop = 2.0;
        private static double _lastMarginBottom = 2.0;
        /// <summary>
        /// Placeholders that BuildOutputFileName replaces with the drawing number, drawing name,
        /// resolved sheet size and, when present, {子项} for the sub-item.
        /// </summary>
        private static string _lastFileNamePattern = "{图号}_{图名}_{图幅}";
        /// <summary>
        /// Loaded from the cache, written back by SaveCache and copied into PrintParameters when
        /// printing; no handler in this window assigns them.
        /// </summary>
        private static bool _lastMergePdf = false;
        private static bool _lastPrintObjectLineweights = true;
        
        // 缓存的图幅范围口径模式
        private static string _lastFrameOptionMode = "默认图幅";
        /// <summary>
        /// Per-instance frame mode that drives sheet-size resolution and file naming; it is copied
        /// to the static field only when the user changes the combo.
        /// </summary>
        private string _currentFrameOptionMode = "默认图幅";
        
        // 初始化标志：防止在窗口加载过程中触发事件覆盖缓存
        private bool _isInitializingFrameOptionMode = false;
        
        // 标志：当程序回填缓存选择打印格式/打印样式时抑制保存
        private bool _isRestoringCachedSelections = false;
        // 初始化阶段抑制所有缓存保存
        private bool _isInitializingCacheControls = true;
        
        // P/Invoke声明获取窗口焦点
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        /// <summary>
        /// Maps each name shown in the print format combo to its full .pc3 path. An installed
        /// Windows printer is mapped to its own name, which is how BtnEditPlotConfig tells the two
        /// kinds apart.
        /// </summary>
        private readonly Dictionary<string, string> _printerPaths = new Dictionary<string, string>();
        /// <summary>
        /// Maps each shown style name to its full .ctb or .stb path; the "（无）" entry maps to an
        /// empty string, so choosing it means no style sheet.
        /// </summary>
        private readonly Dictionary<string, string> _stylePaths = new Dictionary<string, string>();
        /// <summary>
        /// Licence state as of start-up or the last successful activation; BtnPrint also checks
        /// LicenseManager again before printing.
        /// </summary>
        private bool _isLicensed = false;
        /// <summary>
        /// A single direction flag shared by all three sort buttons, toggled after every sort. A
        /// click on any column therefore sorts the opposite way to the previous click, whichever
        /// column that was.
        /// </summary>
        private bool _sortAscending = true;
        
        /// <summary>
        /// Bound to PrintList; reloads clear and refill this same collection rather than replacing
        /// it, so the binding stays attached.
        /// </summary>
        public ObservableCollection<PrintItem> Items { get; } = new ObservableCollection<PrintItem>();

        private static string GetPluginConfigDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoCadAgentPlugin");
        }
        
        /// <summary>
        /// Runs once, when the type is first used. A missing file leaves the defaults silently. Any
        /// read or parse error also leaves the defaults and only prints a message, because an
        /// exception escaping a static constructor would make the type unusable for the rest of the
        /// process.
        /// </summary>
        static SelectPrintDialog()
        {
            try
            {
                if (File.Exists(_cacheFile))
                {
                    var json = File.ReadAllText(_cacheFile);
                    // A file containing the JSON literal null deserialises to null, which skips
                    // the block and keeps all defaults.
                    var cache = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintSettingsCache>(json);
                    if (cache != null)
                    {
                        _lastPrinter = cache.LastPrinter ?? "";
                        _lastStyle = cache.LastStyle ?? "";
                        _lastOutput = cache.LastOutput ?? "";
                        // A file without margin fields deserialises to four zeros. The check below
                        // treats "all four zero" as unset and restores 2.0 each, but a single zero
                        // next to non-zero margins is kept.
                        _lastMarginLeft = cache.LastMarginLeft;
                        _lastMarginRight = cache.LastMarginRight;
                        _lastMarginTop = cache.LastMarginTop;
                        _lastMarginBottom = cache.LastMarginBottom;
                        // 如果四个值全为0，设置默认值2
                        if (_lastMarginLeft == 0 && _lastMarginRight == 0 && 
                            _lastMarginTop == 0 && _lastMarginBottom == 0)
                        {
                            _lastMarginLeft = 2.0;
                            _lastMarginRight = 2.0;
                            _lastMarginTop = 2.0;
                            _lastMarginBottom = 2.0;
                        }
                        // An empty pattern would make every output name "未命名", so it falls back to
                        // the default pattern.
                        _lastFileNamePattern = string.IsNullOrEmpty(cache.LastFileNamePattern) ? "{图号}_{图名}_{图幅}" : cache.LastFileNamePattern;
                        _lastFrameOptionMode = string.IsNullOrWhiteSpace(cache.LastFrameOptionMode) ? "默认图幅" : cache.LastFrameOptionMode;
                        // Missing boolean fields deserialise as false, so an older or partial file
                        // turns both flags off.
                        _lastMergePdf = cache.LastMergePdf;
                        _lastPrintObjectLineweights = cache.LastPrintObjectLineweights;
                        
                        // 调试：输出缓存加载结果
                        try
                        {
                            // Logging goes through the active document's editor; with no document
                            // open the null-conditional chain does nothing, and the empty catch
                            // keeps a logging failure from affecting the load.
                            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                            ed?.WriteMessage($"\n[PrintCache] Static ctor loaded: _lastFrameOptionMode={_lastFrameOptionMode}");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // 输出调试信息到AutoCAD命令行
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n[PrintCache] Load cache failed: {_cacheFile} | {ex.Message}");
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Updates the three static fields from the arguments, then serialises every static setting
        /// into the file. Callers must therefore assign margins, pattern and frame mode to their
        /// static fields before calling, or the old values are written. Each call rewrites the
        /// whole file; failures only print a message to the command line.
        /// </summary>
        private static void SaveCache(string printer, string style, string output)
        {
            try
            {
                _lastPrinter = printer ?? "";
                _lastStyle = style ?? "";
                _lastOutput = output ?? "";
                
                // The folder may not exist on first use; the file write below would fail without
                // it.
                var dir = Path.GetDirectoryName(_cacheFile);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                
                // The file gets the raw arguments, which may be null, while the static fields
                // above hold their empty-string forms.
                var cache = new PrintSettingsCache
                {
                    LastPrinter = printer,
                    LastStyle = style,
                    LastOutput = output,
                    LastMarginLeft = _lastMarginLeft,
                    LastMarginRight = _lastMarginRight,
                    LastMarginTop = _lastMarginTop,
                    LastMarginBottom = _lastMarginBottom,
                    LastFileNamePattern = _lastFileNamePattern,
                    LastFrameOptionMode = _lastFrameOptionMode,
                    LastMergePdf = _lastMergePdf,
                    LastPrintObjectLineweights = _lastPrintObjectLineweights
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(cache, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(_cacheFile, json);

                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n[PrintCache] Saved: {_cacheFile} | printer={printer} | style={style} | output={output}");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n[PrintCache] Save failed: {_cacheFile} | {ex.Message}");
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Reads the per-document cache; entries written by another session are dropped, and any
        /// read error gives an empty cache.
        /// </summary>
        private static MergePdfDocumentCacheFile LoadMergePdfCache()
        {
            // The result always carries this session's id and a case-insensitive dictionary, so
            // document paths that differ only in letter case share one entry; the comparer of the
            // dictionary read from disk is not reused.
            var cache = new MergePdfDocumentCacheFile { CurrentSessionId = _sessionId, Documents = new Dictionary<string, MergePdfDocumentCacheEntry>(StringComparer.OrdinalIgnoreCase) };
            try
            {
                if (!File.Exists(_mergePdfCacheFile)) return cache;
                var file = Newtonsoft.Json.JsonConvert.DeserializeObject<MergePdfDocumentCacheFile>(File.ReadAllText(_mergePdfCacheFile));
                // A file whose content or Documents value is null contributes nothing, leaving the
                // empty cache built above.
                foreach (var kv in file?.Documents ?? new Dictionary<string, MergePdfDocumentCacheEntry>())
                {
                    // Only entries stamped with this session's id are copied. Any later
                    // SaveMergePdfCache call therefore also removes stale entries from disk.
                    if (kv.Value != null && kv.Value.SessionId == _sessionId) cache.Documents[kv.Key] = kv.Value;
                }
            }
            catch { }
            // Any read or parse error is swallowed, so callers always get a usable, possibly empty
            // cache.
            return cache;
        }

        /// <summary>
        /// Writes the whole cache; errors are swallowed, so a failed write only means the name is
        /// forgotten next time.
        /// </summary>
        private static void SaveMergePdfCache(MergePdfDocumentCacheFile cache)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_mergePdfCacheFile));
                File.WriteAllText(_mergePdfCacheFile, Newtonsoft.Json.JsonConvert.SerializeObject(cache, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// The merged PDF name kept for the document in this session, else the drawing's own name.
        /// </summary>
        private static string GetDocumentMergePdfFileName(string documentName)
        {
            // For example, a document named C:\p\Plan.dwg with no entry from this session gives
            // "Plan". A null name is looked up under the empty key and falls back to an empty
            // string.
            if (LoadMergePdfCache().Documents.TryGetValue(documentName ?? "", out var entry) && !string.IsNullOrWhiteSpace(entry.MergePdfFileName))
                return entry.MergePdfFileName;
            return Path.GetFileNameWithoutExtension(documentName ?? "");
        }

        private static void SetDocumentMergePdfFileName(string documentName, string mergePdfFileName)
        {
            // Blank names are not stored, so a print with no active document leaves the cache file
            // untouched.
            if (string.IsNullOrWhiteSpace(documentName)) return;
            var cache = LoadMergePdfCache();
            // Load-modify-save: reading first keeps other documents' entries from this session.
            // UpdatedAtUtc is refreshed on every print, even when the name is unchanged.
            cache.Documents[documentName] = new MergePdfDocumentCacheEntry { MergePdfFileName = mergePdfFileName, SessionId = _sessionId, UpdatedAtUtc = DateTime.UtcNow };
            SaveMergePdfCache(cache);
        }

        /// <summary>
        /// Drops a closed document's entry from the merge PDF cache.
        /// </summary>
        public static void RemoveDocumentMergePdfCache(string documentName)
        {
            // The file is written only when an entry was actually removed; entries from other
            // sessions are dropped from memory on load either way.
            var cache = LoadMergePdfCache();
            if (cache.Documents.Remove(documentName ?? "")) SaveMergePdfCache(cache);
        }

        /// <summary>
        /// Set only by BtnPrint just before the window closes with DialogResult true; it stays null
        /// after a cancel or a preview.
        /// </summary>
        public PrintParameters PrintParameters { get; private set; }
        /// <summary>
        /// Set at the end of a preview run, which closes the window without setting DialogResult,
        /// so callers use this flag to tell a preview from a cancel.
        /// </summary>
        public bool PreviewCompleted { get; private set; }

        /// <summary>
        /// Order matters here. The combo lists must be filled before RestoreLastSettings can select
        /// cached names, and the items must be in Items before the naming pass inside it runs.
        /// Selection changes raised meanwhile do not save, because _isInitializingCacheControls
        /// stays true until the Loaded handler clears it.
        /// </summary>
        public SelectPrintDialog(List<PrintItem> items)
        {
            InitializeComponent();

            // 调试：输出构造函数中的缓存值
            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n[PrintCache] Constructor: _lastFrameOptionMode={_lastFrameOptionMode}, _lastPrinter={_lastPrinter}, _lastStyle={_lastStyle}");
            }
            catch { }

            // 初始化图幅范围口径配置
            FrameOptionConfigManager.EnsureConfigExists();
            
            // Binding before filling means each added item appears in the list as it is added.
            PrintList.ItemsSource = Items;

            LoadPrinterList();
            LoadPrintStyleList();

            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            // Restores printer, style, output folder and pattern, and names the items with the
            // cached frame mode; the frame-mode combo itself is set later in Loaded.
            RestoreLastSettings();
            this.Loaded += SelectPrintDialog_Loaded; // 延迟恢复图幅口径，避免覆盖窗口初始化
            // The status line is computed from the items' IsSelected values as they arrived,
            // before any user change.
            UpdateStatus();
            InitLicense();
        }
        
        private void InitLicense()
        {
            // Both codes are shown so the user can send them for activation; activation later
            // reads the machine code back from this text box.
            TxtMachineCode.Text = LicenseManager.GetMachineCode();
            TxtMachineFingerprint.Text = LicenseManager.GetMachineFingerprint();
            // Stored once here; BtnActivate sets it after a successful activation, and BtnPrint
            // resets it when the live check fails.
            _isLicensed = LicenseManager.IsLicensed();
            UpdateLicenseStatus();
        }

        private void BtnCopyFingerprint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the text from the box rather than calling LicenseManager again, so the
                // clipboard gets exactly what the user sees.
                string text = TxtMachineFingerprint.Text?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    MessageBox.Show("当前没有可复制的完整机器指纹。", "提示");
                    return;
                }

                bool copiedToClipboard = false;
                Exception lastError = null;

                // 方案A：优先使用本地 Windows 剪贴板
                try
                {
                    // The WPF clipboard can throw when another process holds it open; that error
                    // is kept and the clip.exe route is tried next.
                    System.Windows.Clipboard.SetText(text);
                    copiedToClipboard = true;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }

                // 方案B：通过 clip.exe 兜底（文本经标准输入传入）
                if (!copiedToClipboard)
                {
                    try
                    {
                        // Fallback: the text is piped to clip.exe through standard input, with no
                        // window shown.
                        var psi = new ProcessStartInfo
                        {
                            FileName = "clip.exe",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardInput = true
                        };

                        using (Process proc = Process.Start(psi))
                        {
                            if (proc != null)
                            {
                                proc.StandardInput.Write(text);
                                proc.StandardInput.Close();
                                // Waits at most 400 ms. The success flag below is set once the
                                // text has been written, without looking at the exit code.
                                proc.WaitForExit(400);
                            }
                        }

                        copiedToClipboard = true;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                    }
                }

                // 均失败则报错
                if (!copiedToClipboard)
                {
                    // Rethrown so that both failure paths end in the single warning box of the
                    // outer catch.
                    throw new Exception(lastError != null ? lastError.Message : "无法访问剪贴板");
                }

                MessageBox.Show("完整机器指纹已复制到剪贴板。", "提示");
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateLicenseStatus()
        {
            if (_isLicensed)
            {
                TxtLicenseStatus.Text = "✓ 已授权";
                TxtLicenseStatus.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                // Text shown when the licence is missing; BtnPrint blocks printing in this state,
                // while preview and catalogue generation do not check the licence.
                TxtLicenseStatus.Text = "✗ 未授权（无法打印）";
                TxtLicenseStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string machineCode = TxtMachineCode.Text?.Trim();
            string authCode = TxtAuthCode.Text?.Trim();
            // Only the authorisation text is required; the machine code is taken from the
            // read-only box filled in InitLicense.
            if (string.IsNullOrEmpty(authCode))
            {
                MessageBox.Show("请输入授权内容（license JSON 或 Base64(JSON)）。\n\n授权区在面板下方橙色高亮区域。", "提示");
                return;
            }

            // Item1 is success and Item2 the failure message. On success the text box is cleared
            // and the dialog unlocks printing without being reopened.
            var result = LicenseManager.ValidateAndSave(machineCode, authCode);
            if (result.Item1)
            {
                _isLicensed = true;
                UpdateLicenseStatus();
                TxtAuthCode.Text = "";
                MessageBox.Show("授权成功！\n\n机器码：" + machineCode + "\n\n授权文件已保存至：\n" + LicenseManager.GetLicenseFilePath(), "提示");
            }
            else
            {
                MessageBox.Show("授权失败：\n\n" + result.Item2, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds the list of plotter-configuration folders. The first source is the Files
        /// preferences object, reached through late-bound COM; the second is the PRINTERCONFIGDIR
        /// system variable. Each source may fail on its own and is then skipped. Only existing
        /// folders are returned, in source order, and folders from the system variable that are
        /// already listed are not added again.
        /// </summary>
        private static List<string> GetAcadPrinterDirs()
        {
            var dirs = new List<string>();
            
            try
            {
                // 优先通过 AutoCAD 偏好设置的 PrinterConfigPath 获取
                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                var prefs = acadApp.Preferences;
                var files = prefs.Files;
                string configPath = files.PrinterConfigPath;
                // The preference value may hold several paths separated by semicolons; empty
                // pieces are dropped.
                if (!string.IsNullOrEmpty(configPath))
                {
                    // PrinterConfigPath 可能是多路径分号分隔
                    dirs.AddRange(configPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch { }
            
            // 兜底：然后通过系统变量 PRINTERCONFIGDIR 获取
            try
            {
                string sysVar = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PRINTERCONFIGDIR");
                if (!string.IsNullOrEmpty(sysVar))
                {
                    foreach (var p in sysVar.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The duplicate test is ordinal and case-sensitive, so the same folder
                        // written in different letter case can appear twice. That does no harm,
                        // because LoadPrinterList skips file names it has already listed.
                        if (!dirs.Contains(p)) dirs.Add(p);
                    }
                }
            }
            catch { }
            
            // 仅保留存在的目录
            return dirs.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Same two-source lookup as for plotter folders, but it reads the style-sheet path
        /// preference and the STYLESDIR system variable.
        /// </summary>
        private static List<string> GetAcadStyleDirs()
        {
            var dirs = new List<string>();
            
            try
            {
                // 优先通过 AutoCAD 偏好设置的 PrinterStyleSheetPath 获取
                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                var prefs = acadApp.Preferences;
                var files = prefs.Files;
                string sheetPath = files.PrinterStyleSheetPath;
                if (!string.IsNullOrEmpty(sheetPath))
                {
                    dirs.AddRange(sheetPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch { }
            
            // 兜底：然后通过系统变量 STYLESDIR 获取
            try
            {
                string sysVar = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("STYLESDIR");
                if (!string.IsNullOrEmpty(sysVar))
                {
                    foreach (var p in sysVar.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!dirs.Contains(p)) dirs.Add(p);
                    }
                }
            }
            catch { }
            
            // 仅保留存在的目录
            return dirs.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Fills the print format combo. Only .pc3 files and installed printers whose names contain
        /// "批量" are offered. When several folders hold the same file name, the one from the
        /// earliest folder wins. Within one folder, files are sorted by full path.
        /// </summary>
        private void LoadPrinterList()
        {
            CboPrintFormat.Items.Clear();
            _printerPaths.Clear();
            
            // 优先从 AutoCAD 配置目录加载 .pc3 文件（按完整路径记录）
            foreach (var dir in GetAcadPrinterDirs())
            {
                // Only the top level of each folder is searched; configurations in subfolders are
                // not offered.
                foreach (var file in Directory.GetFiles(dir, "*.pc3", SearchOption.TopDirectoryOnly).OrderBy(x => x))
                {
                    string name = Path.GetFileName(file);
                    if (name.IndexOf("批量", StringComparison.OrdinalIgnoreCase) >= 0 && !_printerPaths.ContainsKey(name))
                    {
                        _printerPaths[name] = file;
                        CboPrintFormat.Items.Add(name);
                    }
                }
            }

            // 兜底：加载系统安装打印机（如果不在 AutoCAD 配置目录中）
            try
            {
                // Installed printers are keyed by their own name, so a printer named like an
                // already listed .pc3 file is skipped. Any error while enumerating them is
                // ignored.
                foreach (string printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    if (printerName.IndexOf("批量", StringComparison.OrdinalIgnoreCase) >= 0 && !_printerPaths.ContainsKey(printerName))
                    {
                        _printerPaths[printerName] = printerName;
                        CboPrintFormat.Items.Add(printerName);
                    }
                }
            }
            catch { }

            // Selecting the first item makes it the default when no cached printer matches. The
            // change event it raises does not save during initialisation.
            if (CboPrintFormat.Items.Count > 0)
                CboPrintFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the style combo with "（无）" first, then every .ctb and .stb file from the style
        /// folders, sorted together by full path. Later duplicate file names are skipped.
        /// </summary>
        private void LoadPrintStyleList()
        {
            CboPrintStyle.Items.Clear();
            _stylePaths.Clear();

            // 添加"无"选项
            CboPrintStyle.Items.Add("（无）");
            // The empty path tells BtnEditStyle there is nothing to open and makes the preview
            // skip setting a style sheet.
            _stylePaths["（无）"] = "";

            // 从所有配置目录加载 .ctb / .stb 文件（按完整路径记录）
            foreach (var dir in GetAcadStyleDirs())
            {
                foreach (var file in Directory.GetFiles(dir, "*.ctb", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(dir, "*.stb", SearchOption.TopDirectoryOnly))
                    .OrderBy(x => x))
                {
                    string name = Path.GetFileName(file);
                    if (!_stylePaths.ContainsKey(name))
                    {
                        _stylePaths[name] = file;
                        CboPrintStyle.Items.Add(name);
                    }
                }
            }

            // The list always holds at least "（无）", so "（无）" is selected unless a cached style is
            // restored.
            if (CboPrintStyle.Items.Count > 0)
                CboPrintStyle.SelectedIndex = 0;
        }

        private ComboBox GetFrameOptionModeComboBox()
        {
            try
            {
                // Looked up by name at run time, so a layout without a control of this name gives
                // null and the frame-mode restore simply skips the combo.
                return this.FindName("CboFrameOptionMode") as ComboBox;
            }
            catch
            {
                return null;
            }
        }

        // 窗口加载完毕后修正图幅口径选择（事件驱动）
        private void SelectPrintDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised more than once for a window; unsubscribing limits the restore
            // and the enabling of saves to the first time.
            this.Loaded -= SelectPrintDialog_Loaded;
            // The finally makes sure cache saves are switched on even if the restore throws; the
            // exception itself still propagates.
            try
            {
                RestoreFrameOptionModeAfterLoaded();
            }
            finally
            {
                // 初始化完成，允许保存缓存
                _isInitializingCacheControls = false;
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage("\n[PrintCache] Initialization completed; cache-saving events enabled.");
                }
                catch { }
            }
        }

        private void RestoreFrameOptionModeAfterLoaded()
        {
            // Setting SelectedItem below raises SelectionChanged; this flag makes that handler
            // return without saving or overwriting the cached mode.
            _isInitializingFrameOptionMode = true;
            try
            {
                // A blank cached mode falls back to "默认图幅". The value chosen here drives naming
                // even when no combo item matches it.
                _currentFrameOptionMode = string.IsNullOrWhiteSpace(_lastFrameOptionMode) ? "默认图幅" : _lastFrameOptionMode;
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n[FrameOption] RestoreAfterLoaded: _lastFrameOptionMode={_lastFrameOptionMode} -> _currentFrameOptionMode={_currentFrameOptionMode}");
                }
                catch { }

                var combo = GetFrameOptionModeComboBox();
                if (combo != null)
                {
                    foreach (var wi in combo.Items)
                    {
                        // Only ComboBoxItem entries are compared, by their Content text and
                        // ignoring letter case; the first match is selected.
                        if (wi is ComboBoxItem item && string.Equals(item.Content?.ToString(), _currentFrameOptionMode, StringComparison.OrdinalIgnoreCase))
                        {
                            combo.SelectedItem = item;
                            try
                            {
                                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                                ed?.WriteMessage($"\n[FrameOption] Set ComboBox to: {item.Content}");
                            }
                            catch { }
                            break;
                        }
                    }
                }

                // Re-names every item with the mode now in force, since items may have been named
                // before Loaded ran.
                UpdateOutputFileNames();
            }
            finally
            {
                _isInitializingFrameOptionMode = false;
            }
        }

        private void RestoreLastSettings()
        {
            // Suppresses saving while cached values are pushed into the combos and the text box;
            // the finally below clears it even on error.
            _isRestoringCachedSelections = true;
            try
            {
                // 1) 恢复打印格式
                if (!string.IsNullOrWhiteSpace(_lastPrinter))
                {
                    // Accepts either the exact cached text or its file name. For example, a cached
                    // "D:\cfg\A批量.pc3" still selects a list entry "A批量.pc3". With no match, the
                    // first entry chosen by LoadPrinterList stays selected.
                    string target = (_lastPrinter ?? string.Empty).Trim();
                    string targetName = System.IO.Path.GetFileName(target);

                    for (int i = 0; i < CboPrintFormat.Items.Count; i++)
                    {
                        string itemText = CboPrintFormat.Items[i]?.ToString()?.Trim() ?? string.Empty;
                        string itemName = System.IO.Path.GetFileName(itemText);

                        if (string.Equals(itemText, target, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(itemName, targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            CboPrintFormat.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // 2) 恢复打印样式
                if (!string.IsNullOrWhiteSpace(_lastStyle))
                {
                    // Same matching for the style, so a cached full style path still selects its
                    // file name in the list.
                    string target = (_lastStyle ?? string.Empty).Trim();
                    string targetName = System.IO.Path.GetFileName(target);

                    for (int i = 0; i < CboPrintStyle.Items.Count; i++)
                    {
                        string itemText = CboPrintStyle.Items[i]?.ToString()?.Trim() ?? string.Empty;
                        string itemName = System.IO.Path.GetFileName(itemText);

                        if (string.Equals(itemText, target, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(itemName, targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            CboPrintStyle.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // 3) 恢复输出路径
                if (!string.IsNullOrWhiteSpace(_lastOutput) && Directory.Exists(_lastOutput))
                {
                    // Only an existing folder is restored; a folder deleted since the last run
                    // leaves the box as it was.
                    TxtOutputPath.Text = _lastOutput;
                }

                // 4) 恢复文件名格式
                if (string.IsNullOrWhiteSpace(_lastFileNamePattern))
                {
                    // Guards against a blank pattern held in the static field, so naming always
                    // has a pattern.
                    _lastFileNamePattern = "{图号}_{图名}_{图幅}";
                }

                // 5) 恢复图框范围口径
                _currentFrameOptionMode = string.IsNullOrWhiteSpace(_lastFrameOptionMode)
                    ? "默认图幅"
                    : _lastFrameOptionMode;

                // 5.1) 强制刷新实际图幅和输出文件名
                UpdateOutputFileNames();
            }
            finally
            {
                // After this, user changes to the two combos and the text box save again, once the
                // Loaded handler has also cleared the initialisation flag.
                _isRestoringCachedSelections = false;
            }
        }

        private void UpdateStatus()
        {
            // Counts from Items, not from the list view, so the total matches the collection
            // regardless of any view filtering.
            int total = Items.Count;
            int selected = 0;
            foreach (var item in Items)
                if (item.IsSelected) selected++;
            TxtStatus.Text = string.Format("共 {0} 个图框，已选 {1} 个", total, selected);
        }

        private void ChkAll_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state counts as unchecked and clears every item's
            // selection.
            bool? val = ChkAll.IsChecked;
            foreach (var item in Items)
                item.IsSelected = val == true;
            UpdateStatus();
        }

        private void UpdateOutputFileNames()
        {
            // Applies the static pattern and this instance's frame mode to a snapshot list of all
            // items, selected or not.
            ApplyOutputFileNamePattern(Items.ToList(), _lastFileNamePattern, _currentFrameOptionMode);
        }

        /// <summary>
        /// Resolves each item's sheet size for the frame mode, then names its output file by the
        /// pattern; the multi-file print and split windows call this for their own item lists.
        /// </summary>
        public static void ApplyOutputFileNamePattern(List<PrintItem> items, string pattern, string frameOptionMode)
        {
            foreach (var item in items)
            {
                // Resolve maps the item's raw sheet size through the chosen frame mode, giving a
                // display value, a value for file names and a missing flag.
                FrameOptionConfigManager.ResolveResult result = FrameOptionConfigManager.Resolve(item.SheetSize, frameOptionMode);
                item.ResolvedSheetSizeDisplay = result.DisplayValue;
                item.ResolvedSheetSizeForFileName = result.FileNameValue;
                item.IsResolvedSheetSizeMissing = result.IsMissing;
                // Must run after the resolved fields are set, because BuildOutputFileName reads
                // ResolvedSheetSizeForFileName.
                string fileName = BuildOutputFileName(item, pattern);
                item.OutputFileName = fileName;
            }
        }

        /// <summary>
        /// Replaces the four known placeholders; any other brace text in the pattern stays
        /// literally in the name. An empty pattern uses the default.
        /// </summary>
        private static string BuildOutputFileName(PrintItem item, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                pattern = "{图号}_{图名}_{图幅}";
            }

            string fileName = pattern;
            fileName = fileName.Replace("{图号}", string.IsNullOrEmpty(item.DrawingNo) ? "" : item.DrawingNo);
            fileName = fileName.Replace("{图名}", string.IsNullOrEmpty(item.DrawingName) ? "" : item.DrawingName);
            // Prefers the resolved size for file names, then the raw SheetSize, then an empty
            // string.
            fileName = fileName.Replace("{图幅}", string.IsNullOrEmpty(item.ResolvedSheetSizeForFileName) ? (string.IsNullOrEmpty(item.SheetSize) ? "" : item.SheetSize) : item.ResolvedSheetSizeForFileName);
            fileName = fileName.Replace("{子项}", string.IsNullOrEmpty(item.SubItem) ? "" : item.SubItem);

            // 清理多余下划线
            while (fileName.Contains("__"))
                fileName = fileName.Replace("__", "_");
            // Example: pattern "{图号}_{图名}_{图幅}" with number "S-01", empty name and size "A1" gives
            // "S-01__A1", which becomes "S-01_A1". Doubled underscores inside the values
            // themselves are collapsed too, and leading or trailing underscores are trimmed.
            fileName = fileName.Trim('_');

            // When every placeholder is empty, the pattern "{图号}_{图名}_{图幅}" shrinks to "_", which
            // trims to empty and becomes "未命名".
            return string.IsNullOrEmpty(fileName) ? "未命名" : fileName;
        }

        /// <summary>
        /// 图幅范围口径选择变更时的保存处理
        /// </summary>
        private void CboFrameOptionMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // 初始化阶段或初始化标志触发时跳过 - 防止覆盖从缓存恢复的值
            if (_isInitializingCacheControls || _isInitializingFrameOptionMode)
                return;

            // Only a ComboBoxItem selection is read; anything else, or a null Content, falls back
            // to "默认图幅".
            if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item)
            {
                _currentFrameOptionMode = item.Content?.ToString() ?? "默认图幅";
            }
            else
            {
                _currentFrameOptionMode = "默认图幅";
            }

            // The static copy must be set before SaveCache, which serialises _lastFrameOptionMode,
            // and it lets the next dialog instance start with this mode.
            _lastFrameOptionMode = _currentFrameOptionMode;

            UpdateOutputFileNames();

            // Printer, style and output folder are re-read from the controls, so the save keeps
            // their current values alongside the new mode.
            SaveCache(
                CboPrintFormat?.SelectedItem?.ToString() ?? "",
                CboPrintStyle?.SelectedItem?.ToString() ?? "",
                TxtOutputPath?.Text?.Trim() ?? ""
            );
        }

        /// <summary>
        /// 打印格式（绘图仪）选择变更时立即保存缓存
        /// </summary>
        private void CboPrintFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 初始化阶段抑制保存
            if (_isInitializingCacheControls)
                return;

            // 程序回填缓存时抑制保存
            if (_isRestoringCachedSelections)
                return;

            // Saves on every user change of the print format, writing all settings together; it
            // reads the controls rather than the event arguments.
            SaveCache(
                CboPrintFormat?.SelectedItem?.ToString() ?? "",
                CboPrintStyle?.SelectedItem?.ToString() ?? "",
                TxtOutputPath?.Text?.Trim() ?? ""
            );
        }

        /// <summary>
        /// 打印样式选择变更时立即保存缓存
        /// </summary>
        private void CboPrintStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 初始化阶段抑制保存
            if (_isInitializingCacheControls)
                return;

            // 程序回填缓存时抑制保存
            if (_isRestoringCachedSelections)
                return;

            // Same full save for a style change; the chosen style is stored by its display name,
            // not its path.
            SaveCache(
                CboPrintFormat?.SelectedItem?.ToString() ?? "",
                CboPrintStyle?.SelectedItem?.ToString() ?? "",
                TxtOutputPath?.Text?.Trim() ?? ""
            );
        }

        /// <summary>
        /// 输出路径文本变更时立即保存缓存
        /// </summary>
        private void TxtOutputPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 初始化阶段抑制保存
            if (_isInitializingCacheControls)
                return;

            // 程序回填缓存时抑制保存
            if (_isRestoringCachedSelections)
                return;

            // Saves on every text change, so typing a path rewrites the file once per keystroke,
            // storing the trimmed text even if the folder does not exist.
            SaveCache(
                CboPrintFormat?.SelectedItem?.ToString() ?? "",
                CboPrintStyle?.SelectedItem?.ToString() ?? "",
                TxtOutputPath?.Text?.Trim() ?? ""
            );
        }

        /// <summary>
        /// 打开样式编辑器
        /// </summary>
        private void BtnEditStyle_Click(object sender, RoutedEventArgs e)
        {
            string styleName = CboPrintStyle.SelectedItem?.ToString();
            // "（无）" is excluded because it maps to an empty path and there is no file to open.
            if (string.IsNullOrEmpty(styleName) || styleName == "（无）")
            {
                MessageBox.Show("请先选择一个打印样式", "提示");
                return;
            }

            // 从路径缓存中获取完整路径
            if (_stylePaths.TryGetValue(styleName, out string stylePath) && !string.IsNullOrEmpty(stylePath))
            {
                // Opened through the shell's file association. A name missing from the map, or an
                // empty path, does nothing without any message.
                try
                {
                    // 使用系统默认程序打开样式文件（通常是 AutoCAD 的样式管理器）
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = stylePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"无法打开样式文件: {ex.Message}", "错误");
                }
            }
        }

        /// <summary>
        /// 打开打印机配置编辑器（仅 pc3 文件）
        /// </summary>
        private void BtnEditPlotConfig_Click(object sender, RoutedEventArgs e)
        {
            // Uses the combo text as the key into _printerPaths to find the file behind it.
            string printerName = CboPrintFormat.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(printerName))
            {
                MessageBox.Show("请先选择一个打印格式", "提示");
                return;
            }

            // 从路径缓存中获取完整路径
            if (_printerPaths.TryGetValue(printerName, out string configPath) && !string.IsNullOrEmpty(configPath))
            {
                // 检查是否为 pc3 文件（系统打印机可能没有文件路径）
                if (!configPath.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
                {
                    // Installed printers are stored with their own name as the path, which never
                    // ends in .pc3, so they land here.
                    MessageBox.Show("只能编辑 PC3 配置文件，系统打印机无法直接编辑", "提示");
                    return;
                }

                // The path was recorded when the list was built; the file may have been removed
                // since then.
                if (!File.Exists(configPath))
                {
                    MessageBox.Show($"配置文件不存在: {configPath}", "错误");
                    return;
                }

                try
                {
                    // 使用系统默认程序打开配置文件（通常是 绘图仪管理器）
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = configPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"无法打开配置文件: {ex.Message}", "错误");
                }
            }
        }

        private void BtnSelectPath_Click(object sender, RoutedEventArgs e)
        {
            // WinForms folder browser, since WPF has no folder picker. The current box text seeds
            // the starting folder.
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择输出目录";
                if (!string.IsNullOrEmpty(TxtOutputPath.Text))
                    dialog.SelectedPath = TxtOutputPath.Text;
                
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    TxtOutputPath.Text = dialog.SelectedPath;
                    // The assignment above already raised TextChanged, which saves as well; this
                    // explicit call writes the same values again.
                    SaveCache(
                        CboPrintFormat?.SelectedItem?.ToString() ?? "",
                        CboPrintStyle?.SelectedItem?.ToString() ?? "",
                        TxtOutputPath.Text?.Trim() ?? ""
                    );
                }
            }
        }

        private void BtnGenerateCatalog_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = new List<PrintItem>();
            // Walks PrintList.Items, i.e. the current view order, so table rows follow the
            // on-screen order after sorting.
            foreach (PrintItem item in PrintList.Items)
            {
                if (item.IsSelected) selectedItems.Add(item);
            }
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要生成目录的图纸", "提示");
                return;
            }

            // 隐藏窗口，让 AutoCAD 获得焦点
            this.Hide();
            // The window is hidden and AutoCAD's main window brought to front so the point prompt
            // receives the user's click.
            IntPtr mainWindowHandle = AcadApp.MainWindow.Handle;
            SetForegroundWindow(mainWindowHandle);
            
            // 获取当前 AutoCAD 文档和编辑器
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // 交互式选择插入点
            var psr = ed.GetPoint("\n点选目录表格插入位置: ");
            // A cancelled or failed pick restores the window and leaves the drawing untouched.
            if (psr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                this.Show();
                TxtStatus.Text = "就绪";
                return;
            }
            var insertPoint = psr.Value;

            // 使用 AutoCAD DatabaseServices.Table 创建原生表格
            using (var docLock = doc.LockDocument())
            {
                // Model space is changed only under a document lock and inside a transaction;
                // nothing is added unless Commit is reached.
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
                    var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], DatabaseServices.OpenMode.ForWrite);

                    var table = new DatabaseServices.Table();
                    // One header row plus one row per selected item; for example, 3 selected
                    // frames give a 4-row, 4-column table.
                    int rows = selectedItems.Count + 1; // +1 为表头
                    int cols = 4;

                    // 表格尺寸设置
                    table.SetSize(rows, cols);
                    // Sizes are in drawing units: rows 600 high, columns 1500, 9000, 22500 and
                    // 4500 wide (37500 in total), with text height 350 in every cell.
                    table.SetRowHeight(600);
                    table.Columns[0].Width = 1500;
                    table.Columns[1].Width = 9000;   // 图号
                    table.Columns[2].Width = 22500;  // 图名
                    table.Columns[3].Width = 4500;

                    // 设置表头
                    table.Cells[0, 0].TextString = "序号";
                    table.Cells[0, 1].TextString = "图号";
                    table.Cells[0, 2].TextString = "图名";
                    table.Cells[0, 3].TextString = "图幅";
                    
                    // 表头对齐方式
                    table.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[0, 1].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[0, 2].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[0, 3].Alignment = CellAlignment.MiddleCenter;
                    
                    // 表头文字样式
                    table.Cells[0, 0].TextHeight = 350;
                    table.Cells[0, 1].TextHeight = 350;
                    table.Cells[0, 2].TextHeight = 350;
                    table.Cells[0, 3].TextHeight = 350;

                    // 填写数据
                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        var item = selectedItems[i];
                        // Numbers rows 1..n in table order, independent of each item's Index.
                        table.Cells[i + 1, 0].TextString = (i + 1).ToString();
                        table.Cells[i + 1, 1].TextString = item.DrawingNo ?? "";
                        table.Cells[i + 1, 2].TextString = item.DrawingName ?? "";
                        // Uses the raw SheetSize from the frame, not the value resolved by the
                        // frame mode that file names use.
                        table.Cells[i + 1, 3].TextString = item.SheetSize ?? "";
                        
                        // 数据行对齐方式
                        table.Cells[i + 1, 0].Alignment = CellAlignment.MiddleCenter;
                        table.Cells[i + 1, 1].Alignment = CellAlignment.MiddleCenter;
                        table.Cells[i + 1, 2].Alignment = CellAlignment.MiddleLeft;
                        table.Cells[i + 1, 3].Alignment = CellAlignment.MiddleCenter;
                        
                        // 数据行文字样式
                        table.Cells[i + 1, 0].TextHeight = 350;
                        table.Cells[i + 1, 1].TextHeight = 350;
                        table.Cells[i + 1, 2].TextHeight = 350;
                        table.Cells[i + 1, 3].TextHeight = 350;
                    }

                    // 设置插入位置
                    table.Position = insertPoint;

                    // 添加到模型空间
                    btr.AppendEntity(table);
                    // The new table must be registered with the transaction after being appended,
                    // or it is not committed with it.
                    tr.AddNewlyCreatedDBObject(table, true);

                    tr.Commit();
                }
            }

            this.Show();
            // The status reports the row count; the window is shown again only on this success
            // path and on cancel.
            TxtStatus.Text = string.Format("已生成目录表，共 {0} 项", selectedItems.Count);
        }

        private void BtnSelectFrames_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "请在 CAD 中框选图框...";

            // Same hide-and-focus step as the catalogue, so the two corner prompts go to the
            // drawing.
            this.Hide();
            IntPtr mainWindowHandle = AcadApp.MainWindow.Handle;
            SetForegroundWindow(mainWindowHandle);

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            PromptPointResult ppr1 = ed.GetPoint("\n框选打印范围 - 指定第一个角点: ");
            PromptResult status = ppr1;
            if (status.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                Show();
                TxtStatus.Text = "就绪";
                return;
            }

            // The second corner is rubber-banded from the first point, and the crossing selection
            // below picks any object that touches the box, not only those fully inside it.
            var cornerOpts = new PromptCornerOptions("\n框选打印范围 - 指定对角点: ", ppr1.Value);
            PromptPointResult ppr2 = ed.GetCorner(cornerOpts);
            status = ppr2;
            if (status.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                Show();
                TxtStatus.Text = "就绪";
                return;
            }

            PromptSelectionResult selResult = ed.SelectCrossingWindow(ppr1.Value, ppr2.Value);
            // Nothing selected or a cancelled selection restores the window and keeps the current
            // list.
            if (selResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || selResult.Value == null)
            {
                Show();
                TxtStatus.Text = "就绪";
                return;
            }

            // New items are collected separately so the existing list survives a pick that finds
            // no frames.
            var items = new List<PrintItem>();
            int index = 1;

            // Opened read-only; nothing in the drawing is changed while the frames are read.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject selectedObject in selResult.Value)
                {
                    if (selectedObject == null)
                        continue;

                    // 先尝试当作 BlockReference（标准图框块）
                    var br = tr.GetObject(selectedObject.ObjectId, DatabaseServices.OpenMode.ForRead) as DatabaseServices.BlockReference;
                    // Only block references are considered; every other entity type is skipped.
                    if (br != null)
                    {
                        // 获取块名（匿名块处理）
                        string blockName = br.Name;
                        // Dynamic block instances carry anonymous names starting with "*"; their
                        // dynamic definition gives the name the prefix test below needs.
                        if (blockName.StartsWith("*"))
                        {
                            var btr = (BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, DatabaseServices.OpenMode.ForRead);
                            blockName = btr.Name;
                        }

                        // Only blocks whose name starts with "AI图框-" are treated as frames.
                        if (blockName.StartsWith("AI图框-"))
                        {
                            // 解析块名获取图幅信息
                            string sheetSize = "";
                            double printWidth = 0;
                            double printHeight = 0;
                            double frameScale = 100;
                            try
                            {
                                // The name is read as prefix-size-WxH-scale; for example,
                                // "AI图框-A1-841x594-100" gives size "A1", width 841, height 594 and
                                // scale 100. With fewer than four parts, the defaults 0, 0 and 100
                                // stay. A field that does not parse becomes 0, the scale included,
                                // because TryParse writes 0 on failure.
                                string[] parts = blockName.Split('-');
                                if (parts.Length >= 4)
                                {
                                    sheetSize = parts[1];
                                    var dims = parts[2].Split('x');
                                    if (dims.Length == 2)
                                    {
                                        double.TryParse(dims[0], out printWidth);
                                        double.TryParse(dims[1], out printHeight);
                                    }
                                    double.TryParse(parts[3], out frameScale);
                                }
                            }
                            catch { }

                            // 优先从块属性读取元数据
                            SheetInfoRecord rec = SheetInfoStore.GetFromBlockRef(br.ObjectId, tr);
                            // 属性中无图幅时从块名取
                            if (string.IsNullOrEmpty(rec.SheetSize))
                                rec.SheetSize = sheetSize;

                            // Texts read from the info block override the stored record, but only
                            // when they are non-empty.
                            string bName = InfoBlockManager.ExtractTextFromInfoBlock(br.ObjectId, "Name");
                            string bNumber = InfoBlockManager.ExtractTextFromInfoBlock(br.ObjectId, "Number");
                            string bSubItem = InfoBlockManager.ExtractTextFromInfoBlock(br.ObjectId, "SubItem");
                            if (!string.IsNullOrEmpty(bName)) rec.DrawingName = bName;
                            if (!string.IsNullOrEmpty(bNumber)) rec.DrawingNo = bNumber;
                            if (!string.IsNullOrEmpty(bSubItem)) rec.SubItem = bSubItem;

                            // ---- 内置算法：照图套框（精准计算非打印边界） ----
                            StringBuilder dbg = new StringBuilder();
                            double winX1, winY1, winX2, winY2;
                            Point3d outP0, outP1, outP3;
                            // On a hit, the window is the axis-aligned WCS box around the chosen
                            // frame polyline, and the three outputs are its corner anchors.
                            bool hit = TryGetFrameWindowFromBlock(br, tr, printWidth, printHeight, out winX1, out winY1, out winX2, out winY2, out outP0, out outP1, out outP3, dbg);
                            if (!hit)
                            {
                                // fallback: 理论值
                                Point3d ip = br.Position;
                                // Fallback: an unrotated box of the block-name size placed at the
                                // insertion point. The corner outputs stay at the origin, and the
                                // preview detects this case and uses this box instead.
                                winX1 = ip.X; winY1 = ip.Y;
                                winX2 = ip.X + printWidth; winY2 = ip.Y + printHeight;
                            }

                            // InsertX and InsertY take the polyline's first corner, not the block
                            // position, so in the fallback case they are 0. OutputFileName comes
                            // from BuildOutputName at this point.
                            items.Add(new PrintItem
                            {
                                Index = index++,
                                DrawingName = rec.DrawingName,
                                DrawingNo = rec.DrawingNo,
                                SubItem = rec.SubItem,
                                SheetSize = string.IsNullOrEmpty(rec.SheetSize) ? sheetSize : rec.SheetSize,
                                OutputFileName = BuildOutputName(rec, blockName),
                                IsSelected = true,
                                PrintStatus = "待打印",
                                BlockHandle = br.Handle.ToString(),
                                InsertX = outP0.X,
                                InsertY = outP0.Y,
                                PrintWidth = printWidth,
                                PrintHeight = printHeight,
                                Rotation = br.Rotation,
                                FrameScale = frameScale,
                                WindowX1 = winX1,
                                WindowY1 = winY1,
                                WindowX2 = winX2,
                                WindowY2 = winY2,
                                FrameP0X = outP0.X,
                                FrameP0Y = outP0.Y,
                                FrameP1X = outP1.X,
                                FrameP1Y = outP1.Y,
                                FrameP3X = outP3.X,
                                FrameP3Y = outP3.Y,
                            });
                        }
                    }
                }

                tr.Commit();
            }

            Show();

            // When the box holds no frames, the status says so and the previous list is kept.
            if (items.Count == 0)
            {
                TxtStatus.Text = "框选范围内未找到图框";
                return;
            }

            // Items are replaced in place so the list binding sees the new frames, numbered from 1
            // in selection order.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            UpdateStatus();
            TxtStatus.Text = string.Format("已重新加载 {0} 个图框", items.Count);
        }

        /// <summary>
        /// Example: number "S-01" and name "Plan" give "S-01_Plan"; only one of them gives that one
        /// alone; neither gives the block name. Both are trimmed first.
        /// </summary>
        private static string BuildOutputName(SheetInfoRecord rec, string blockName)
        {
            string number = rec.DrawingNo?.Trim();
            string name = rec.DrawingName?.Trim();
            if (!string.IsNullOrEmpty(number) && !string.IsNullOrEmpty(name)) return number + "_" + name;
            if (!string.IsNullOrEmpty(number)) return number;
            if (!string.IsNullOrEmpty(name)) return name;
            return blockName;
        }

        /// <summary>
        /// Searches the block and its nested blocks for the frame polyline that wins the ranking in
        /// CollectFramePolylineExtentsRecursive. It returns that polyline's WCS box and three
        /// corner anchors. The expected width and height are accepted but play no part in the
        /// choice. Any exception returns false, and the caller then uses the fallback window.
        /// </summary>
        private static bool TryGetFrameWindowFromBlock(
            BlockReference bref,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            double expectedWidth, double expectedHeight,
            out double minX, out double minY, out double maxX, out double maxY,
            out Point3d outP0, out Point3d outP1, out Point3d outP3,
            StringBuilder debug)
        {
            // Every out value is zeroed first, so a false result hands back zeros and origin
            // points.
            minX = minY = maxX = maxY = 0;
            outP0 = Point3d.Origin; outP1 = Point3d.Origin; outP3 = Point3d.Origin;
            try
            {
                bool found = false;
                double bestArea = -1.0;
                Extents3d bestExt = new Extents3d();
                Point3d bestP0 = Point3d.Origin, bestP1 = Point3d.Origin, bestP3 = Point3d.Origin;
                string bestLayer = "";

                // BlockTransform maps block-definition coordinates to WCS, including insertion
                // point, scale and rotation; nested blocks extend it as the search descends.
                Matrix3d worldTransform = bref.BlockTransform;
                debug.Append("\n[DEBUG] 块插入点(WCS)=(" + bref.Position.X + "," + bref.Position.Y + ")");
                debug.Append("\n[DEBUG] 块旋转=" + bref.Rotation.ToString("F6"));

                CollectFramePolylineExtentsRecursive(
                    bref.BlockTableRecord,
                    worldTransform,
                    tr,
                    0,
                    ref found,
                    ref bestArea,
                    ref bestExt,
                    ref bestP0,
                    ref bestP1,
                    ref bestP3,
                    ref bestLayer,
                    debug
                );

                if (!found)
                {
                    debug.Append("\n[DEBUG] 未找到候选外框 polyline");
                    return false;
                }

                // Extents3d already orders its corners, so these Min/Max calls only restate it;
                // the result is an axis-aligned box in WCS.
                minX = Math.Min(bestExt.MinPoint.X, bestExt.MaxPoint.X);
                minY = Math.Min(bestExt.MinPoint.Y, bestExt.MaxPoint.Y);
                maxX = Math.Max(bestExt.MinPoint.X, bestExt.MaxPoint.X);
                maxY = Math.Max(bestExt.MinPoint.Y, bestExt.MaxPoint.Y);
                
                debug.Append($"\n[DEBUG] 顶点方向锚点 p0=({bestP0.X:F1},{bestP0.Y:F1}) p1=({bestP1.X:F1},{bestP1.Y:F1}) p3=({bestP3.X:F1},{bestP3.Y:F1})");
                debug.Append($"\n[DEBUG] 真实 extents 窗口=({minX:F1},{minY:F1})-({maxX:F1},{maxY:F1}) 宽高=({maxX-minX:F1}x{maxY-minY:F1})");

                outP0 = bestP0;
                outP1 = bestP1;
                outP3 = bestP3;

                return true;
            }
            catch (Exception ex)
            {
                // The debug builder records the failure; returning false lets the caller fall back
                // to the block-name size.
                debug.Append("\n[DEBUG] TryGetFrameWindowFromBlock 异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks every entity of one block definition. Closed polylines with at least four vertices
        /// on either frame layer are candidates. Block references are searched recursively with the
        /// combined transform. The best candidate so far travels in the ref parameters, so the
        /// result does not depend on the depth at which a polyline sits.
        /// </summary>
        private static void CollectFramePolylineExtentsRecursive(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            DatabaseServices.Transaction tr,
            int depth,
            ref bool found,
            ref double bestArea,
            ref Extents3d bestExt,
            ref Point3d bestP0, ref Point3d bestP1, ref Point3d bestP3,
            ref string bestLayer,
            StringBuilder debug)
        {
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);
            string btrName = btr.Name;

            foreach (ObjectId entId in btr)
            {
                Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null) continue;

                Polyline pl = ent as Polyline;
                if (pl != null)
                {
                    // Layer names are compared ignoring letter case; polylines on any other layer
                    // are not candidates.
                    bool isPrintLayer = string.Equals(pl.Layer, "AI打印图框", StringComparison.OrdinalIgnoreCase);
                    bool isNonPrintLayer = string.Equals(pl.Layer, "AI打印图框_非打印", StringComparison.OrdinalIgnoreCase);
                    bool layerMatch = isPrintLayer || isNonPrintLayer;
                    if (layerMatch && pl.NumberOfVertices >= 4 && pl.Closed)
                    {
                        try
                        {
                            bool have = false;
                            double localMinX = 0, localMinY = 0, localMaxX = 0, localMaxY = 0;
                            List<Point3d> wcsPts = new List<Point3d>();
                            debug.Append(string.Format("\n[DEBUG] 候选 polyline depth={0} block={1} verts={2} layer={3}", depth, btrName, pl.NumberOfVertices, pl.Layer));

                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                // Only vertex positions are used; bulges are not evaluated, so the
                                // box spans the vertices alone. Each 2D vertex is lifted to z=0
                                // and mapped through the accumulated transform.
                                Point2d p2 = pl.GetPoint2dAt(i);
                                Point3d p3 = new Point3d(p2.X, p2.Y, 0).TransformBy(worldTransform);
                                wcsPts.Add(p3);
                                debug.Append($"\n        v{i}: local=({p2.X:F1},{p2.Y:F1}) wcs=({p3.X:F1},{p3.Y:F1})");
                                if (!have)
                                {
                                    have = true;
                                    localMinX = localMaxX = p3.X;
                                    localMinY = localMaxY = p3.Y;
                                }
                                else
                                {
                                    if (p3.X < localMinX) localMinX = p3.X;
                                    if (p3.Y < localMinY) localMinY = p3.Y;
                                    if (p3.X > localMaxX) localMaxX = p3.X;
                                    if (p3.Y > localMaxY) localMaxY = p3.Y;
                                }
                            }

                            if (have)
                            {
                                Extents3d ext = new Extents3d(
                                    new Point3d(localMinX, localMinY, 0),
                                    new Point3d(localMaxX, localMaxY, 0));

                                double width = localMaxX - localMinX;
                                double height = localMaxY - localMinY;
                                // Area of the axis-aligned box, not of the polyline itself; for a
                                // rotated rectangle it is larger than the rectangle's true area.
                                double area = Math.Abs(width * height);

                                debug.Append($"\n        ext=({localMinX:F1},{localMinY:F1})-({localMaxX:F1},{localMaxY:F1}) area={area:F1}");

                                // Ranking: any polyline on the print layer beats any on the
                                // non-print layer, and within the same layer a larger box area
                                // wins, with the first found kept on ties. Example: non-print area
                                // 1000 is taken first, a print-layer area 500 then replaces it,
                                // and a later non-print area 2000 is rejected.
                                bool accept = false;
                                if (isPrintLayer && (!found || bestLayer != "AI打印图框")) {
                                    // 打印图框图层优先于非打印图层
                                    accept = true;
                                } else if (isNonPrintLayer && !found) {
                                    accept = true;
                                } else if (isNonPrintLayer && bestLayer != "AI打印图框" && area > bestArea) {
                                    accept = true;
                                } else if (isPrintLayer && bestLayer == "AI打印图框" && area > bestArea) {
                                    accept = true; // 同为打印图框图层时取最大面积
                                }

                                if (accept)
                                {
                                    // All best-so-far values are replaced together, so box, layer
                                    // and corners always describe the same polyline.
                                    found = true;
                                    bestArea = area;
                                    bestExt = ext;
                                    bestLayer = isPrintLayer ? "AI打印图框" : "AI打印图框_非打印";

                                    // Always true here, because only polylines with at least four
                                    // vertices reach this point.
                                    if (wcsPts.Count >= 4)
                                    {
                                        // 按 Y、X 排序：Y 最小的两点按 X 取 P0、P1，其余点中 X 最小者为 P3
                                        var sortedY = wcsPts.OrderBy(pt => pt.Y).ThenBy(pt => pt.X).ToList();
                                        var topPts = sortedY.Take(2).OrderBy(pt => pt.X).ThenBy(pt => pt.Y).ToList();
                                        var bottomPts = sortedY.Skip(2).OrderBy(pt => pt.X).ThenBy(pt => pt.Y).ToList();

                                        // Example: an unrotated rectangle
                                        // (0,0),(841,0),(841,594),(0,594) gives P0=(0,0) and
                                        // P1=(841,0) from the two lowest points, and P3=(0,594)
                                        // from the rest. So P0→P1 runs along the lower edge and
                                        // P0→P3 up the side.
                                        bestP0 = topPts[0];
                                        bestP1 = topPts[1];
                                        bestP3 = bottomPts[0];
                                        debug.Append($" [SELECTED p0=({bestP0.X:F1},{bestP0.Y:F1}) p1=({bestP1.X:F1},{bestP1.Y:F1}) p3=({bestP3.X:F1},{bestP3.Y:F1})]");
                                    }
                                    else if (wcsPts.Count > 0)
                                    {
                                        bestP0 = wcsPts[0];
                                        if (wcsPts.Count > 1) bestP1 = wcsPts[1];
                                        if (wcsPts.Count > 3) bestP3 = wcsPts[3];
                                        debug.Append($" [SELECTED fallback-order]");
                                    }
                                }
                            }
                        }
                        catch (Exception ex_pl)
                        {
                            debug.Append("\n        [DEBUG] 候选 polyline 处理异常: " + ex_pl.Message);
                        }
                    }
                    // Polylines never lead into recursion; control moves straight to the next
                    // entity.
                    continue;
                }

                BlockReference childBref = ent as BlockReference;
                if (childBref != null)
                {
                    try
                    {
                        // PreMultiplyBy gives worldTransform × child transform, so child points
                        // first go into the parent block's space and then to WCS.
                        Matrix3d childWorld = childBref.BlockTransform.PreMultiplyBy(worldTransform);
                        debug.Append($"\n[DEBUG] 进入嵌套块 depth={depth+1} name={childBref.Name}");
                        CollectFramePolylineExtentsRecursive(childBref.BlockTableRecord, childWorld, tr, depth + 1, ref found, ref bestArea, ref bestExt, ref bestP0, ref bestP1, ref bestP3, ref bestLayer, debug);
                    }
                    catch (Exception ex_child)
                    {
                        // A failing nested block is logged and skipped; the search goes on with
                        // the remaining entities.
                        debug.Append("\n[DEBUG] 嵌套块处理异常: " + ex_child.Message);
                    }
                }
            }
        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = new List<PrintItem>();
            foreach (var item in Items)
            {
                if (item.IsSelected)
                    selectedItems.Add(item);
            }
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请至少勾选一个图框", "提示");
                return;
            }

            // Display names are mapped to full paths below; names missing from the maps are passed
            // through unchanged.
            string printFormat = CboPrintFormat.SelectedItem?.ToString() ?? "";
            string printStyle = CboPrintStyle.SelectedItem?.ToString() ?? "";
            string outputPath = TxtOutputPath.Text?.Trim() ?? "";

            // 获取实际路径
            string printerName = _printerPaths.TryGetValue(printFormat, out string printerPath) ? printerPath : printFormat;
            string styleSheet = _stylePaths.TryGetValue(printStyle, out string stylePath) ? stylePath : printStyle;

            // Settings are saved before previewing, so they persist even if the preview fails.
            SaveCache(printFormat, printStyle, outputPath);

            // 收起窗口并让 AutoCAD 获得焦点以执行预览
            this.Visibility = System.Windows.Visibility.Collapsed;
            // Collapsing the window and focusing AutoCAD lets the preview window come up in front;
            // the preview method closes this window when it finishes.
            IntPtr mainWindowHandle = AcadApp.MainWindow.Handle;
            SetForegroundWindow(mainWindowHandle);

            // 在 AutoCAD 文档线程上执行 PlotEngine
            PreviewPrintOnDocThread(selectedItems, printerName, styleSheet, _lastMarginLeft, _lastMarginRight, _lastMarginTop, _lastMarginBottom);
        }

        /// <summary>
        /// 在 AutoCAD 文档线程上执行预览打印（PlotEngine.BeginPreview + Run + EndPreview）
        /// </summary>
        private void PreviewPrintOnDocThread(IList<PrintItem> items, string printerName, string styleSheet,
            double marginLeft, double marginRight, double marginTop, double marginBottom)
        {
            // Runs synchronously in the calling thread. Each page gets its own preview engine, and
            // the page index moves by the preview window's end status: Next goes forward, Previous
            // back, and closing ends the loop. A page that cannot be matched to paper, or that
            // throws, is marked failed and skipped forward. The method waits for the plot engine
            // to go idle and then closes the dialog.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // 取配置名（去掉路径只保留文件名）
            string pc3Name = System.IO.Path.GetFileName(printerName);
            // A .pc3 file is referred to by file name alone. An installed printer keeps its full
            // name, for example "Printer批量" stays "Printer批量".
            if (!pc3Name.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
                pc3Name = printerName;

            // Only the file name is passed to SetCurrentStyleSheet; an empty value skips setting a
            // style.
            string styleName = string.IsNullOrEmpty(styleSheet) ? "" : System.IO.Path.GetFileName(styleSheet);

            int pageIndex = 0;
            bool userCancelled = false;

            while (!userCancelled && pageIndex < items.Count)
            {
                var item = items[pageIndex];
                item.PrintStatus = "预览中";
                // Declared outside the try so the catch below can dispose a half-built settings
                // object.
                DatabaseServices.PlotSettings plSet = null;

                try
                {
                    // 确保前一页已完成 sheet 收尾，解除 PlotEngine 文档/回话锁定
                    while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                    {
                        // Polls every 100 ms until the plot engine reports NotPlotting; the
                        // previous page's engine must have fully finished before a new one is
                        // created.
                        System.Threading.Thread.Sleep(100);
                    }

                    // Flags decide which navigation buttons the preview shows; for three pages:
                    // page 0 gets Plot|NextSheet, page 1 gets Plot|PreviousSheet|NextSheet, page 2
                    // gets Plot|PreviousSheet.
                    int flags = (int)PreviewEngineFlags.Plot;
                    if (pageIndex > 0)
                        flags |= (int)PreviewEngineFlags.PreviousSheet;
                    if (pageIndex < items.Count - 1)
                        flags |= (int)PreviewEngineFlags.NextSheet;

                    var engine = PlotFactory.CreatePreviewEngine(flags);
                    // Disposing at the end of each iteration, the continue path included, releases
                    // the engine before the next page's engine is created.
                    using (var engine_dispose = engine)
                    {
                        // DWG 标准介质名
                        string media = SheetSize.GetPrinterMediaName(item.SheetSize);
                        // With no known media name, the raw sheet size is used; matching itself
                        // goes by the frame's dimensions.
                        if (string.IsNullOrEmpty(media))
                        {
                            media = item.SheetSize;
                        }

                        // 计算打印窗口矩形（四角顶点安全包络）
                        double x1 = Math.Min(item.WindowX1, item.WindowX2);
                        // The window corners are normalised so x1,y1 is the lower-left and x2,y2
                        // the upper-right, whatever order they were stored in.
                        double y1 = Math.Min(item.WindowY1, item.WindowY2);
                        double x2 = Math.Max(item.WindowX1, item.WindowX2);
                        double y2 = Math.Max(item.WindowY1, item.WindowY2);

                        // Used later only to pick landscape or portrait, comparing w against h.
                        double w = Math.Abs(x2 - x1);
                        double h = Math.Abs(y2 - y1);

                        var currentView = ed.GetCurrentView();
                        // viewCx, viewCy hold the minimum corner and viewW, viewH the maximum
                        // corner of the window, not a centre and a size.
                        double viewCx = x1;
                        double viewCy = y1;
                        double viewW = x2;
                        double viewH = y2;

                        // 将非打印边距外圈加入套框
                        if (marginLeft > 0 || marginRight > 0 || marginTop > 0 || marginBottom > 0)
                        {
                            double scale = item.FrameScale;
                            double ml_wcs = marginLeft * scale;
                            double mr_wcs = marginRight * scale;
                            double mt_wcs = marginTop * scale;
                            double mb_wcs = marginBottom * scale;
                            viewCx = x1 - ml_wcs;
                            viewCy = y1 - mb_wcs;
                            viewW = x2 + mr_wcs;
                            viewH = y2 + mt_wcs;
                        }

                        // Corner anchors chosen by CollectFramePolylineExtentsRecursive; all three
                        // are at the origin when the fallback window was used.
                        Point3d p0 = new Point3d(item.FrameP0X, item.FrameP0Y, 0);
                        Point3d p1 = new Point3d(item.FrameP1X, item.FrameP1Y, 0);
                        Point3d p3 = new Point3d(item.FrameP3X, item.FrameP3Y, 0);

                        double edgeX = p1.X - p0.X;
                        double edgeY = p1.Y - p0.Y;
                        
                        double edgeXS = p3.X - p0.X;
                        double edgeYS = p3.Y - p0.Y;
                        // P2 completes the parallelogram from P1 along the P0→P3 edge; for
                        // example, P0=(0,0), P1=(841,0), P3=(0,594) give P2=(841,594).
                        Point3d p2 = new Point3d(p1.X + edgeXS, p1.Y + edgeYS, 0);
                        Point3d[] rp = new Point3d[] { p0, p1, p2, p3 };
                        
                        // 坐标系逆向旋转！将这组四点以它自身的最初左下角 P0 为原点原地摆正
                        double angle = -Math.Atan2(edgeY, edgeX);
                        // Rotating about P0 by minus the angle of the P0→P1 edge lays that edge
                        // along +X. A frame rotated by 30° therefore becomes an upright box
                        // starting at P0, the size of the frame.
                        Point3d origin = p0;
                        Matrix3d rotMatrix = Matrix3d.Rotation(angle, Vector3d.ZAxis, origin);
                        Point3d np0 = p0.TransformBy(rotMatrix);
                        Point3d np1 = p1.TransformBy(rotMatrix);
                        Point3d np2 = p2.TransformBy(rotMatrix);
                        Point3d np3 = p3.TransformBy(rotMatrix);

                        // Without a frame polyline the corner points are all at the origin, so the
                        // window computed from the block insertion point is kept instead.
                        Point3d[] validRp = (edgeX != 0 || edgeY != 0)
                            ? new Point3d[] { np0, np1, np2, np3 }
                            : new Point3d[] { new Point3d(x1, y1, 0), new Point3d(x2, y2, 0) };
                        // The window becomes the box around the straightened corners; for the
                        // upright 841×594 frame at the origin that is (0,0)-(841,594).
                        viewCx = validRp.Min(p => p.X);
                        viewCy = validRp.Min(p => p.Y);
                        viewW = validRp.Max(p => p.X);
                        viewH = validRp.Max(p => p.Y);

                        // 将非打印边距外圈加入套框
                        if (marginLeft > 0 || marginRight > 0 || marginTop > 0 || marginBottom > 0)
                        {
                            // Margins are scaled into drawing units and added outside the box.
                            // With 2 on every side and FrameScale 100, (0,0)-(841,594) becomes
                            // (-200,-200)-(1041,794).
                            double scale = item.FrameScale;
                            double ml_wcs = marginLeft * scale;
                            double mr_wcs = marginRight * scale;
                            double mt_wcs = marginTop * scale;
                            double mb_wcs = marginBottom * scale;
                            viewCx = viewCx - ml_wcs;
                            viewCy = viewCy - mb_wcs;
                            viewW = viewW + mr_wcs;
                            viewH = viewH + mt_wcs;
                        }

                        var windowExtents = new Extents3d(
                            new Point3d(viewCx, viewCy, 0), 
                            new Point3d(viewW, viewH, 0)
                        );
                        
                        // Builds the display-to-world matrix from the current view direction,
                        // target and twist, then inverts it, so the window is expressed in the
                        // display coordinates that plot windows use.
                        Matrix3d m = Matrix3d.PlaneToWorld(currentView.ViewDirection);
                        m = Matrix3d.Displacement(currentView.Target - Point3d.Origin) * m;
                        m = Matrix3d.Rotation(-currentView.ViewTwist, currentView.ViewDirection, currentView.Target) * m;
                        m = m.Inverse();
                        // Extents3d is a struct; calling TransformBy on this local variable
                        // changes it in place.
                        windowExtents.TransformBy(m);
                        
                        double testMinX = windowExtents.MinPoint.X;
                        double testMinY = windowExtents.MinPoint.Y;
                        double testMaxX = windowExtents.MaxPoint.X;
                        double testMaxY = windowExtents.MaxPoint.Y;

                        double testDrawW = Math.Abs(testMaxX - testMinX);
                        double testDrawH = Math.Abs(testMaxY - testMinY);
                        double twist = currentView.ViewTwist;
                        double intendedW = Math.Abs(viewW - viewCx);
                        double intendedH = Math.Abs(viewH - viewCy);
                        double centeredIntendedW = intendedW;
                        double centeredIntendedH = intendedH;

                        // Rotates the half-diagonal of the intended window by the view twist and
                        // shifts the transformed box by the difference. With no twist, dx and dy
                        // equal the half sizes and the shift is zero. At 90° with half sizes 620.5
                        // and 497, dx=-497 and dy=620.5, giving shifts of 1117.5 and -123.5.
                        double halfWScale = intendedW / 2.0;
                        double halfHScale = intendedH / 2.0;
                        double cosT = Math.Cos(twist);
                        double sinT = Math.Sin(twist);
                        double dx = halfWScale * cosT - halfHScale * sinT;
                        double dy = halfWScale * sinT + halfHScale * cosT;
                        double shiftX = halfWScale - dx;
                        double shiftY = halfHScale - dy;
                        testMinX += shiftX;
                        testMaxX += shiftX;
                        testMinY += shiftY;
                        testMaxY += shiftY;
                        
                        // Centre of the shifted box in display coordinates; the final window is
                        // built symmetrically around it.
                        double actualCenterX = (testMinX + testMaxX) / 2.0;
                        double actualCenterY = (testMinY + testMaxY) / 2.0;

                        // testDrawW divided by testDrawW/intendedW gives intendedW back whenever
                        // testDrawW is non-zero, so the window keeps the world width and height
                        // worked out above, for example 1241×994.
                        double scaleX = testDrawW / centeredIntendedW;
                        double scaleY = testDrawH / centeredIntendedH;
                        double safeDrawW = testDrawW / scaleX;
                        double safeDrawH = testDrawH / scaleY;

                        // 获取当前布局和纸张
                        ObjectId layoutId;
                        // The current layout's settings are copied into a fresh PlotSettings while
                        // this transaction is open; only the copy is changed, so the layout itself
                        // keeps its settings.
                        using (var layoutTr = db.TransactionManager.StartTransaction())
                        {
                            var layout = GetCurrentLayout(db);
                            layoutId = layout.ObjectId;
                            plSet = new DatabaseServices.PlotSettings(layout.ModelType);
                            plSet.CopyFrom(layout);
                            layoutTr.Commit();
                        }
                        var plSetVdr = DatabaseServices.PlotSettingsValidator.Current;
                        // Lists are refreshed before the device is set, so the validator works
                        // from the current device and media data.
                        plSetVdr.RefreshLists(plSet);

                        // 先设置配置
                        plSetVdr.SetPlotConfigurationName(plSet, pc3Name, null);
                        // Canonical media names of the chosen device; the PC3 custom sizes read
                        // below are what the size matching actually compares.
                        var mediaList = plSetVdr.GetCanonicalMediaNameList(plSet);
                        var mediaListStrings = new List<string>();
                        foreach (string mediaName in mediaList) mediaListStrings.Add(mediaName);

                        // PC3 自定义纸张查找
                        var pc3Sizes = GetCustomPaperSizesFromPC3(pc3Name, ed);

                        // 匹配介质（按尺寸匹配）
                        string softMatchReason = "";
                        // Matches by the frame size parsed from the block name; softMatchReason
                        // comes back as "L1", "L3" or empty.
                        string foundMedia = FindMatchingMedia(media, plSetVdr, plSet, mediaListStrings,
                            item.PrintWidth, item.PrintHeight,
                            item.PrintWidth >= item.PrintHeight, ed, pc3Sizes, out softMatchReason);

                        // No usable paper: the page is marked failed and the loop moves to the
                        // next index. The using statement still disposes the engine on the way
                        // out.
                        if (string.IsNullOrEmpty(foundMedia))
                        {
                            item.MatchRemark = "匹配错误";
                            item.PrintStatus = "失败";
                            plSet.Dispose();
                            pageIndex++;
                            continue;
                        }

                        // 匹配结果备注（软匹配标记）
                        item.MatchRemark = (softMatchReason == "L3") ? "非完整匹配" : "";

                        // 设置纸张
                        plSetVdr.SetPlotConfigurationName(plSet, pc3Name, foundMedia);

                        // 获取实际纸张尺寸
                        double sheetW = 0, sheetH = 0;
                        // Reads the paper size from the media name; when nothing parses, both stay
                        // 0 and the aspect correction below is skipped.
                        TryParseMediaSize(foundMedia, out sheetW, out sheetH);

                        // Landscape is chosen from the frame window's own proportions, before
                        // margins, and the paper dimensions are swapped to match.
                        bool shouldLandscape = w > h;
                        double ratioW = shouldLandscape ? sheetH : sheetW;
                        double ratioH = shouldLandscape ? sheetW : sheetH;

                        // 按纸张比例修正打印窗口宽度
                        double finalDrawW = safeDrawW;
                        double finalDrawH = safeDrawH;

                        // The window only grows, in width or height, so that it has the same
                        // aspect ratio as the paper and the whole frame stays inside. For example, a
                        // 297×210 sheet in landscape gives a target ratio of 210/297≈0.707. A
                        // window of 100×100 then becomes 141.4 tall, centred on the same point. If
                        // the media name has no parseable size, sheetW and sheetH stay 0 and the
                        // window is left as computed.
                        if (sheetW > 0 && sheetH > 0)
                        {
                            // The 0.001 tolerance avoids resizing when the ratios already agree to
                            // within rounding.
                            double targetRatio = ratioW / ratioH;
                            if (Math.Abs(safeDrawW / safeDrawH - targetRatio) > 0.001)
                            {
                                if (safeDrawW / safeDrawH > targetRatio)
                                    finalDrawH = safeDrawW / targetRatio;
                                else
                                    finalDrawW = safeDrawH * targetRatio;
                            }
                        }
                        
                        // The final window is centred on the shifted centre, so growing one side
                        // spreads the extra room equally on both sides.
                        double fMinX = actualCenterX - finalDrawW / 2.0;
                        double fMaxX = actualCenterX + finalDrawW / 2.0;
                        double fMinY = actualCenterY - finalDrawH / 2.0;
                        double fMaxY = actualCenterY + finalDrawH / 2.0;

                        // 设置样式表（软失败：找不到就不用样式）
                        if (!string.IsNullOrEmpty(styleName))
                        {
                            // The name must be one AutoCAD's style folders know; it was listed
                            // from those folders.
                            plSetVdr.SetCurrentStyleSheet(plSet, styleName);
                        }

                        // 以毫米为单位设置打印窗口
                        plSetVdr.SetPlotPaperUnits(plSet, DatabaseServices.PlotPaperUnit.Millimeters);
                        // Refreshing after the unit change lets the window area below be validated
                        // against the current media.
                        plSetVdr.RefreshLists(plSet);
                        // The window is given in the display coordinates computed above, not in
                        // WCS.
                        plSetVdr.SetPlotWindowArea(plSet,
                            new DatabaseServices.Extents2d(fMinX, fMinY, fMaxX, fMaxY));

                        // 窗口打印
                        plSetVdr.SetPlotType(plSet, DatabaseServices.PlotType.Window);

                        // 居中打印
                        plSetVdr.SetPlotCentered(plSet, true);

                        // 使用标准比例：布满图纸
                        plSetVdr.SetUseStandardScale(plSet, true);
                        // Scale-to-fit together with centring fills the paper with the window.
                        plSetVdr.SetStdScaleType(plSet, DatabaseServices.StdScaleType.ScaleToFit);

                        // 【关键】强制放大视口铺满打印机可打印区域
                        plSetVdr.SetZoomToPaperOnUpdate(plSet, true);

                        // 设置旋转
                        DatabaseServices.PlotRotation rot = (w > h)
                            ? DatabaseServices.PlotRotation.Degrees090
                            : DatabaseServices.PlotRotation.Degrees000;
                        // Rotates 90° when the frame is wider than tall, so the frame's long side
                        // runs along the paper's long side.
                        plSetVdr.SetPlotRotation(plSet, rot);

                        plSetVdr.RefreshLists(plSet);

                        // Units are set again after the refresh, in case the refresh changed them.
                        plSetVdr.SetPlotPaperUnits(plSet, DatabaseServices.PlotPaperUnit.Millimeters);

                        // 构建 PlotInfo
                        var pageInfo = new PlotInfo();
                        // The page plots the current layout, with the modified copy passed as an
                        // override so the stored layout stays unchanged.
                        pageInfo.Layout = layoutId;
                        pageInfo.OverrideSettings = plSet;

                        var piv = new PlotInfoValidator();
                        // MatchEnabled lets validation pick close media when the exact one fails;
                        // Validate must run before the engine uses the PlotInfo.
                        piv.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                        piv.Validate(pageInfo);

                        // 进度条
                        var ppd = new PlotProgressDialog(false, 1, true);
                        try
                        {
                            ppd.OnBeginPlot();
                            ppd.IsVisible = true;
                            ppd.OnBeginSheet();
                            ppd.LowerSheetProgressRange = 0;
                            ppd.UpperSheetProgressRange = items.Count;
                            // The progress position shows which page of the selection is being
                            // previewed.
                            ppd.PlotProgressPos = pageIndex;

                            // 预览强制前台前锁掉，防止在后台打印队列导致卡死
                            object oldBgPlot = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
                            // Foreground plotting is forced for the preview and the previous value
                            // restored in the finally; a null previous value is left unrestored.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);

                            // 预览循环
                            PreviewEndPlotInfo endInfo = new PreviewEndPlotInfo();
                            // Stays Normal if the engine throws; the exception then skips the
                            // switch and reaches the outer catch, which marks the page failed.
                            PreviewEndPlotStatus status = PreviewEndPlotStatus.Normal;
                            try
                            {
                                // One document with one page per engine: begin plot, document,
                                // page, graphics, then end them in reverse order. The preview
                                // window stays open inside this sequence until the user leaves it.
                                engine.BeginPlot(ppd, null);
                                engine.BeginDocument(pageInfo, doc.Name, null, 1, false, null);

                                PlotPageInfo pi = new PlotPageInfo();
                                engine.BeginPage(pi, pageInfo, true, null);
                                engine.BeginGenerateGraphics(null);
                                engine.EndGenerateGraphics(null);
                                engine.EndPage(endInfo);

                                engine.EndDocument(null);
                                engine.EndPlot(null);
                                status = endInfo.Status;
                            }
                            finally
                            {
                                try
                                {
                                    if (oldBgPlot != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", oldBgPlot);
                                }
                                catch { }
                            }
                            
                            // Normal and Cancel both end the run. Next and Previous move the
                            // index, with Previous kept at 0 or above. Any other status, Plot
                            // included, ends the run without marking the page previewed.
                            switch (status)
                            {
                                case PreviewEndPlotStatus.Normal:
                                case PreviewEndPlotStatus.Cancel:
                                    // 预览窗口被关闭，结束预览
                                    userCancelled = true;
                                    item.PrintStatus = "已预览";
                                    break;
                                case PreviewEndPlotStatus.Next:
                                    // 下一张
                                    item.PrintStatus = "已预览";
                                    pageIndex++;
                                    break;
                                case PreviewEndPlotStatus.Previous:
                                    item.PrintStatus = "已预览";
                                    pageIndex--;
                                    if (pageIndex < 0) pageIndex = 0;
                                    break;
                                default:
                                    userCancelled = true;
                                    break;
                            }
                        }
                        finally
                        {
                            // Each cleanup call is wrapped alone so a failure in one does not skip
                            // the others; plSet is disposed here on the normal path.
                            try { ppd.OnEndSheet(); } catch { }
                            try { ppd.OnEndPlot(); } catch { }
                            try { ppd.Dispose(); } catch { }
                            try { plSet.Dispose(); plSet = null; } catch { }
                        }
                    } // end using engine
                }
                catch (Exception)
                {
                    // Any other failure disposes the settings and marks the page failed. The loop
                    // moves forward, so the run goes on with the next frame.
                    try { plSet?.Dispose(); } catch { }
                    item.PrintStatus = "失败";
                    pageIndex++;
                }
            }

            // 等待打印引擎空闲
            for (int i = 0; PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && i < 50; i++)
            {
                // Waits at most 50 × 100 ms = 5 s for the engine to go idle, then a further 500 ms
                // before closing.
                System.Threading.Thread.Sleep(100);
            }
            System.Threading.Thread.Sleep(500);

            // The flag must be set before Close so the caller can read it once the dialog returns.
            PreviewCompleted = true;
            this.Close();
        }

        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog is modal and starts from the current margins and pattern; Cancel
            // changes nothing.
            var dialog = new PrintSettingsDialog(_lastMarginLeft, _lastMarginRight, _lastMarginTop, _lastMarginBottom, _lastFileNamePattern);
            if (dialog.ShowDialog() == true)
            {
                _lastMarginLeft = dialog.MarginLeft;
                _lastMarginRight = dialog.MarginRight;
                _lastMarginTop = dialog.MarginTop;
                _lastMarginBottom = dialog.MarginBottom;
                // A blank pattern falls back to the default; others are stored trimmed.
                _lastFileNamePattern = string.IsNullOrWhiteSpace(dialog.FileNamePattern) ? "{图号}_{图名}_{图幅}" : dialog.FileNamePattern.Trim();

                // Items are re-named right away so the list shows names from the new pattern.
                UpdateOutputFileNames();

                // SaveCache writes the margins and pattern from the static fields assigned above.
                SaveCache(
                    CboPrintFormat.SelectedItem?.ToString() ?? "",
                    CboPrintStyle.SelectedItem?.ToString() ?? "",
                    TxtOutputPath.Text?.Trim() ?? ""
                );
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The licence is checked live at every print; a failure also updates this window's
            // status text.
            if (!LicenseManager.IsLicensed())
            {
                _isLicensed = false;
                UpdateLicenseStatus();
                MessageBox.Show("当前未授权或授权已失效，无法打印。", "授权提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reached only when the live check passes but this instance never recorded a licence,
            // for example because the licence file appeared after the window opened.
            if (!_isLicensed)
            {
                MessageBox.Show("请先完成授权后再打印。\n\n机器码: " + TxtMachineCode.Text, "未授权");
                return;
            }

            // Only emptiness is checked here; the folder is not tested for existence.
            string outputPath = TxtOutputPath.Text?.Trim();
            if (string.IsNullOrEmpty(outputPath))
            {
                MessageBox.Show("请先选择输出路径", "提示");
                return;
            }

            var selectedItems = new List<PrintItem>();
            foreach (var item in Items)
            {
                if (item.IsSelected) selectedItems.Add(item);
            }
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("请至少勾选一个图框", "提示");
                return;
            }

            string printFormat = CboPrintFormat.SelectedItem?.ToString() ?? "";
            string printStyle = CboPrintStyle.SelectedItem?.ToString() ?? "";

            // Display names become full paths where known; an installed printer stays its own
            // name.
            string printerName = _printerPaths.TryGetValue(printFormat, out string printerPath) ? printerPath : printFormat;
            string styleSheet = _stylePaths.TryGetValue(printStyle, out string stylePath) ? stylePath : printStyle;
            string documentName = AcadApp.DocumentManager.MdiActiveDocument?.Name;
            // Reuses the merged PDF name stored for this document during this AutoCAD session,
            // else the drawing's file name; without an active document it is empty.
            string mergePdfFileName = GetDocumentMergePdfFileName(documentName);

            // Items holds the selected frames in list order; all other values are the settings now
            // in force.
            PrintParameters = new PrintParameters
            {
                Items = selectedItems,
                PrinterPath = printerName,
                StylePath = styleSheet,
                OutputDir = outputPath,
                MarginLeft = _lastMarginLeft,
                MarginRight = _lastMarginRight,
                MarginTop = _lastMarginTop,
                MarginBottom = _lastMarginBottom,
                FileNamePattern = _lastFileNamePattern,
                MergePdf = _lastMergePdf,
                MergePdfFileName = mergePdfFileName,
                PrintObjectLineweights = _lastPrintObjectLineweights
            };
            // Stored again so a later print of the same document in this session finds the entry;
            // blank document names are skipped.
            SetDocumentMergePdfFileName(documentName, mergePdfFileName);
            SaveCache(printFormat, printStyle, outputPath);
            // Setting DialogResult true signals that PrintParameters is ready; Close then ends the
            // dialog.
            DialogResult = true;
            Close();
        }

        private void BtnSortDrawingNo_Click(object sender, RoutedEventArgs e)
        {
            SortItems(x => x.DrawingNo);
        }

        private void BtnSortDrawingName_Click(object sender, RoutedEventArgs e)
        {
            SortItems(x => x.DrawingName);
        }

        private void BtnSortOutputFileName_Click(object sender, RoutedEventArgs e)
        {
            SortItems(x => x.OutputFileName);
        }

        private void SortItems(Func<PrintItem, string> keySelector)
        {
            // OrderBy is stable, so equal keys keep their current order. Null keys sort before
            // other values in ascending order.
            var sorted = _sortAscending 
                ? Items.OrderBy(keySelector).ToList()
                : Items.OrderByDescending(keySelector).ToList();

            Items.Clear();
            int newIndex = 1;
            foreach (var item in sorted)
            {
                // Index is renumbered 1..n to follow the new order, as shown in the list.
                item.Index = newIndex++;
                Items.Add(item);
            }
            // The flip happens after sorting, so the first click sorts ascending and the next
            // click, on any button, sorts descending.
            _sortAscending = !_sortAscending;
            UpdateStatus();
        }

        // === 辅助方法 ===
        private static Layout GetCurrentLayout(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayoutManager lm = LayoutManager.Current;
                // The current layout name is turned into its ObjectId; in model space this is the
                // Model layout.
                ObjectId layoutId = lm.GetLayoutId(lm.CurrentLayout);
                Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                // The object stays usable only inside a transaction opened by the caller.
                tr.Commit();
                return layout;
            }
        }

        /// <summary>
        /// 从 PC3 文件读取自定义纸张尺寸
        /// </summary>
        private static Dictionary<string, (double w, double h)> GetCustomPaperSizesFromPC3(string pc3Name, Editor editor)
        {
            // Keys ignore letter case; the dictionary is empty when the name is blank, the config
            // cannot be set, or it lists no media.
            var result = new Dictionary<string, (double w, double h)>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(pc3Name)) return result;
            try
            {
                // Makes this PC3 or printer the current plot configuration and returns it for
                // reading its media.
                var config = Autodesk.AutoCAD.PlottingServices.PlotConfigManager.SetCurrentConfig(pc3Name);
                if (config == null)
                {
                    editor.WriteMessage($"\n[PC3] SetCurrentConfig failed");
                    return result;
                }
                var mediaNames = config.CanonicalMediaNames;
                if (mediaNames == null || mediaNames.Count == 0)
                {
                    return result;
                }
                int count = 0;
                foreach (string mn in mediaNames)
                {
                    try
                    {
                        // PageSize gives each medium's full width and height; a medium that fails
                        // to report bounds is skipped.
                        var mb = config.GetMediaBounds(mn);
                        Point2d ps = mb.PageSize;
                        double pw = ps.X;
                        double ph = ps.Y;
                        // 只收带 UserDefined 的名称（跳过普通标准纸张名）
                        bool isCustom = mn.IndexOf("UserDefined", StringComparison.OrdinalIgnoreCase) >= 0;
                        // Only media whose names contain "UserDefined" and that have a positive
                        // size are kept, so standard paper names never reach FindMatchingMedia.
                        if (pw > 0 && ph > 0 && isCustom)
                        {
                            result[mn] = (pw, ph);
                            count++;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\n[PC3] error: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// 按 PC3 自定义纸张尺寸多层匹配介质名（原方向、旋转方向、尺寸近似回退）
        /// </summary>
        private static string FindMatchingMedia(string targetMedia,
            DatabaseServices.PlotSettingsValidator validator,
            DatabaseServices.PlotSettings plSet,
            List<string> mediaList,
            double targetW, double targetH, bool isLandscape,
            Editor editor,
            Dictionary<string, (double w, double h)> pc3Sizes,
            out string matchLayer)
        {
            // Tries three levels against the PC3 custom sizes. L1 matches the frame size within 5
            // in each direction. L2 does the same with the sizes swapped. L3 takes the
            // smallest-area paper that holds the frame to within 2, in either orientation.
            // matchLayer is set only for L1 and L3.
            matchLayer = "";
            if (targetW > 0 && targetH > 0)
            {
                // With a positive frame size and no custom sizes, no match is possible, so an
                // empty name is returned.
                if (pc3Sizes == null || pc3Sizes.Count == 0)
                {
                    // PC3 里一个自定义纸张都没读到，降级只报错
                    return "";
                }
            }
            // L1：原始方向
            foreach (var kvp in pc3Sizes)
            {
                double pw = kvp.Value.Item1;
                double ph = kvp.Value.Item2;
                if (pw <= 0 || ph <= 0) continue;
                // Example: frame 841×594 and paper 843×592 differ by 2 each, which is within 5, so
                // this is an L1 hit; the first hit in dictionary order wins.
                if (Math.Abs(pw - targetW) <= 5 && Math.Abs(ph - targetH) <= 5)
                {
                    matchLayer = "L1";
                    editor.WriteMessage($"     [L1-hit] {kvp.Key}={pw}x{ph}mm");
                    return kvp.Key;
                }
            }
            // L2：旋转方向
            foreach (var kvp in pc3Sizes)
            {
                double pw = kvp.Value.Item1;
                double ph = kvp.Value.Item2;
                if (pw <= 0 || ph <= 0) continue;
                // Example: paper 594×841 for an 841×594 frame matches here; matchLayer stays
                // empty, so the item carries no soft-match remark.
                if (Math.Abs(pw - targetH) <= 5 && Math.Abs(ph - targetW) <= 5)
                {
                    editor.WriteMessage($"     [L2-hit] {kvp.Key}={pw}x{ph}mm(rot)");
                    return kvp.Key;
                }
            }
            // L3-近似：≥ 容差，取最小面积
            double minArea = double.MaxValue;
            string bestName = "";
            foreach (var kvp in pc3Sizes)
            {
                double pw = kvp.Value.Item1;
                double ph = kvp.Value.Item2;
                if (pw <= 0 || ph <= 0) continue;
                // Example: for an 841×594 frame, papers 900×600 (area 540000) and 1189×841 both
                // fit, so 900×600 is chosen. With a zero width or height every paper passes, and
                // the smallest one is returned.
                bool ok = (pw >= targetW - 2 && ph >= targetH - 2)
                       || (pw >= targetH - 2 && ph >= targetW - 2);
                if (ok && (pw * ph) < minArea) { minArea = pw * ph; bestName = kvp.Key; }
            }
            if (!string.IsNullOrEmpty(bestName))
            {
                matchLayer = "L3";
                return bestName;
            }
            return "";
        }

        /// <summary>
        /// 从纸张名称中提取实际尺寸
        /// 例如 "ISO_expand_A4_(297.00_x_210.00_mm)" → (297.0, 210.0)
        /// </summary>
        private static bool TryParseMediaSize(string mediaName, out double paperW, out double paperH)
        {
            paperW = paperH = 0;
            if (string.IsNullOrEmpty(mediaName)) return false;
            try
            {
                // Reads the first "(" followed by a number, optional spaces or underscores, an "x"
                // or "_", and a second number; for example "(420 x 297)" gives 420 and 297.
                var m = System.Text.RegularExpressions.Regex.Match(mediaName, @"\((\d+\.?\d*)[\s_]*[x_][\s_]*(\d+\.?\d*)");
                if (!m.Success) return false;
                double.TryParse(m.Groups[1].Value, out paperW);
                double.TryParse(m.Groups[2].Value, out paperH);
                // Returns true only when both numbers parsed as positive; otherwise the out values
                // may still hold partial results.
                return paperW > 0 && paperH > 0;
            }
            catch { }
            return false;
        }
    }
}
