/*
 * Keeps a list of DWG paths gathered from a file picker or drag-and-drop and opens them in the
 * host one per command step, then repairs the text-style fonts of each opened drawing. A batch
 * starts in BtnMultiFileOpen_Click, which copies the rows and font settings into static pending
 * fields and queues a command string; ExecutePendingOpenCommand reads those statics and calls
 * RunNextMultiFileOpen, which opens one file and queues the next step until the rows run out.
 * While each file opens, AutoCadOpenSuppressionScope turns off dialogs and sets fallback fonts,
 * then restores the old values. Missing-font checks combine the host's file search, the configured
 * font folders, a scan of the Windows font folders and the registry font list, with results cached
 * in statics for the life of the process. Font settings are loaded at construction, gain default
 * font names when blank, and are written back as indented JSON under the roaming application-data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    public partial class MultiFileOpenDialog : Window
    {
        /// <summary>
        /// Maps a file name to the host's FindFile result, compared case-insensitively; empty
        /// results are cached too, so a font that was not found stays not found until the process
        /// restarts.
        /// </summary>
        private static readonly Dictionary<string, string> _findFileCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one font-name index per distinct set of folders, keyed by the sorted folder list,
        /// so the same folders given in another order reuse the same index.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _regularFontIndexCache =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These pending statics carry a batch between command invocations; they are set together
        /// when a batch starts and cleared together in FinishMultiFileOpen, and _pendingIndex is
        /// the position of the next row to open.
        /// </summary>
        private static MultiFileOpenDialog _pendingDialog;
        private static List<MultiFileOpenItem> _pendingRows;
        private static FontSubstitutionSettings _pendingFontSettings;
        private static int _pendingIndex = 0;
        /// <summary>
        /// Per-window guard that makes a second click ignored while a batch is in progress; only
        /// FinishMultiFileOpen clears it.
        /// </summary>
        private bool _isOpening = false;
        private FontSubstitutionSettings _fontSettings = new FontSubstitutionSettings();

        /// <summary>
        /// Items is created by its property initializer before this body runs, so it can be bound
        /// at once; the placeholder row is added last so the empty grid shows a drop hint and index
        /// 0.
        /// </summary>
        public MultiFileOpenDialog()
        {
            InitializeComponent();
            FileList.ItemsSource = Items;
            _fontSettings = LoadSettings();
            EnsurePlaceholderRow();
        }

        public ObservableCollection<MultiFileOpenItem> Items { get; } = new ObservableCollection<MultiFileOpenItem>();

        /// <summary>
        /// Does nothing unless a batch has been started; a null settings object is replaced with
        /// empty settings, which OpenOne needs because it reads ReplacementMode without a null
        /// check.
        /// </summary>
        internal static void ExecutePendingOpenCommand()
        {
            var dialog = _pendingDialog;
            var rows = _pendingRows;
            var settings = _pendingFontSettings;
            if (dialog == null || rows == null) return;
            dialog.RunNextMultiFileOpen(rows, settings ?? new FontSubstitutionSettings());
        }

        /// <summary>
        /// Settings change only when the dialog returns true; a null result is replaced by empty
        /// settings, which are saved as they are and make the open button refuse to start until
        /// fonts are chosen.
        /// </summary>
        private void BtnFontSubstitution_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FontSubstitutionDialog(_fontSettings) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _fontSettings = dialog.Settings ?? new FontSubstitutionSettings();
                SaveSettings(_fontSettings);
                TxtStatus.Text = "字体替换设置已保存";
            }
        }

        /// <summary>
        /// The current settings are persisted first, then the same settings instance is handed to
        /// the font-replace dialog for the active drawing.
        /// </summary>
        private void BtnReplaceCurrentFonts_Click(object sender, RoutedEventArgs e)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("没有当前打开的CAD文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveSettings(_fontSettings);
            var dlg = new CurrentFileFontReplaceDialog(doc, _fontSettings) { Owner = this };
            dlg.ShowDialog();
        }

        private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "DWG 文件 (*.dwg)|*.dwg",
                Multiselect = true,
                Title = "选择要打开的DWG文件"
            };
            if (dlg.ShowDialog() != true) return;
            AddFiles(dlg.FileNames);
        }

        /// <summary>
        /// Shows the copy cursor only for file drops; marking the event handled stops the grid from
        /// applying its own drag feedback.
        /// </summary>
        private void FileList_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void FileList_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The cast yields null for other payloads, and AddFiles returns early on null.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            AddFiles(files);
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.Tag as MultiFileOpenItem;
            // The placeholder row also carries a delete button through the template, so it is
            // ignored here to keep the drop hint in place.
            if (item == null || item.IsPlaceholder) return;
            Items.Remove(item);
            RefreshIndexes();
            EnsurePlaceholderRow();
        }

        private void BtnMultiFileOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_isOpening) return;

            // Takes a snapshot of the real rows, so rows added or deleted in the grid during the
            // batch do not change what gets opened; the row objects themselves are shared, so
            // remarks still update in the grid.
            var rows = Items.Where(x => x != null && !x.IsPlaceholder && !string.IsNullOrWhiteSpace(x.FilePath)).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("请先添加DWG文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A batch is refused when neither a regular nor a big font is set, so the suppression
            // scope and style repair always have at least one font to apply.
            if (!HasFontReplacementSettings(_fontSettings))
            {
                MessageBox.Show("请先点击上方「字体替换」按钮进行字体设置，避免打开文件时出现缺失字体。",
                    "字体替换", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SaveSettings(_fontSettings);

            // The statics are filled before the command is queued, because
            // ExecutePendingOpenCommand returns early while the dialog or rows are still null. The
            // trailing space in the command string acts as Enter on the host command line.
            _pendingDialog = this;
            _pendingRows = rows;
            _pendingFontSettings = _fontSettings;
            _pendingIndex = 0;
            _isOpening = true;
            TxtStatus.Text = "已提交多文件打开任务";
            SendCommandOrFinish("AIBT_RUN_MULTI_FILE_OPEN ");
        }

        /// <summary>
        /// Keeps only non-blank paths ending in .dwg in any letter case and skips paths already
        /// listed, compared case-insensitively; for example dropping a folder and two drawings, one
        /// already listed, adds one row. The remark reflects whether the file existed when it was
        /// added.
        /// </summary>
        private void AddFiles(IEnumerable<string> files)
        {
            if (files == null) return;

            int added = 0;
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                var path = file.Trim();
                if (!string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase)) continue;
                if (Items.Any(x => !x.IsPlaceholder && string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
                // The placeholder is removed before the first real row is added so it never sits
                // between real rows; EnsurePlaceholderRow puts it back at the end.
                RemovePlaceholderRows();
                Items.Add(new MultiFileOpenItem
                {
                    FilePath = path,
                    Remark = File.Exists(path) ? "待打开" : "文件不存在"
                });
                added++;
            }
            RefreshIndexes();
            EnsurePlaceholderRow();
            TxtStatus.Text = "已添加 " + added + " 个DWG文件";
        }

        /// <summary>
        /// Opens exactly one row per call. The index is advanced before opening, so a row that
        /// throws is still passed over and the batch cannot repeat the same file.
        /// </summary>
        private void RunNextMultiFileOpen(List<MultiFileOpenItem> rows, FontSubstitutionSettings settings)
        {
            if (rows == null || _pendingIndex >= rows.Count)
            {
                FinishMultiFileOpen();
                return;
            }

            var item = rows[_pendingIndex++];
            // The scope is disposed right after this one file opens, so the dialog and font system
            // variables are back to their old values before the next step is queued.
            using (new AutoCadOpenSuppressionScope(settings))
            {
                OpenOne(item, settings);
            }

            DoEvents();
            // The next step is posted through the dispatcher, so this call returns before the
            // command string for the next file is sent; with three rows this runs three times, and
            // the third call finishes the batch.
            if (_pendingIndex < rows.Count)
            {
                BeginSendCommandToAutoCad("AIBT_RUN_MULTI_FILE_OPEN ");
            }
            else
            {
                FinishMultiFileOpen();
            }
        }

        /// <summary>
        /// Clearing every pending static makes a later ExecutePendingOpenCommand a no-op and lets
        /// the button start a new batch.
        /// </summary>
        private void FinishMultiFileOpen()
        {
            _pendingDialog = null;
            _pendingRows = null;
            _pendingFontSettings = null;
            _pendingIndex = 0;
            _isOpening = false;
            TxtStatus.Text = "多文件打开完成";
        }

        /// <summary>
        /// Sets the row remark to one of missing, already open, opened or failed, and never throws;
        /// host errors are also written to the active editor when one exists.
        /// </summary>
        private void OpenOne(MultiFileOpenItem row, FontSubstitutionSettings settings)
        {
            try
            {
                if (row == null) return;
                var path = row.FilePath;
                // Existence is checked again here because the file may have moved since it was
                // added.
                if (!File.Exists(path))
                {
                    row.Remark = "文件不存在";
                    return;
                }

                var existingDoc = FindOpenDocument(path);
                if (existingDoc != null)
                {
                    row.Remark = "已打开";
                    return;
                }

                row.Remark = "打开中";
                TxtStatus.Text = "正在打开: " + row.FileName;
                // Pumps the dispatcher so the new remark and status text are drawn before the
                // blocking open call.
                DoEvents();

                // The second argument opens the drawing for writing, which the style repair below
                // needs.
                var doc = Application.DocumentManager.Open(path, false);
                if (doc != null)
                {
                    bool changed = false;
                    // Only the exact word Permanent, in any case, replaces missing regular and big
                    // fonts in the drawing's styles; any other value, including null, only fills
                    // in blank big fonts on SHX styles.
                    if (string.Equals(settings.ReplacementMode, "Permanent", StringComparison.OrdinalIgnoreCase))
                    {
                        changed = TryApplyFontsToTextStyles(doc, settings);
                    }
                    else
                    {
                        changed = TryApplyTemporaryBigFontToTextStyles(doc, settings);
                    }

                    if (changed)
                    {
                        RefreshDocumentView(doc);
                    }

                    row.Remark = "已打开";
                }
                else
                {
                    row.Remark = "打开失败";
                }
            }
            catch (Exception ex)
            {
                row.Remark = "打开失败: " + ex.Message;
                try
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                        "\n[MultiFileOpen] failed: " + ex);
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively, so a relative path or different letter case
        /// still matches an open drawing; a document whose name cannot be resolved is skipped
        /// rather than stopping the search.
        /// </summary>
        private static Document FindOpenDocument(string path)
        {
            foreach (Document d in Application.DocumentManager)
            {
                try
                {
                    if (d != null && string.Equals(Path.GetFullPath(d.Name), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        return d;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Walks every text style in one locked transaction and rewrites font file names that
        /// IsMissingFont reports as unavailable. Returns true only when at least one style was
        /// changed, so the caller refreshes the view only then; any failure ends with false and the
        /// transaction is disposed without commit.
        /// </summary>
        internal static bool TryApplyFontsToTextStyles(Document doc, FontSubstitutionSettings settings)
        {
            if (doc == null || settings == null) return false;
            // The directory, when it holds the file, turns the name into a full path; otherwise
            // only the bare file name is written into the style.
            string regular = NormalizeFontValue(settings.RegularFont, settings.RegularFontPath);
            string big = NormalizeFontValue(settings.BigFont, settings.BigFontPath);
            if (string.IsNullOrWhiteSpace(regular) && string.IsNullOrWhiteSpace(big)) return false;

            try
            {
                bool anyChanged = false;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var table = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        bool styleChanged = false;

                        if (!string.IsNullOrWhiteSpace(regular) &&
                            IsMissingFont(style.FileName, false, settings.FontPaths))
                        {
                            style.UpgradeOpen();
                            style.FileName = regular;
                            styleChanged = true;
                            anyChanged = true;
                        }

                        // A big font is also written when the style has none but uses an SHX
                        // regular font. styleChanged avoids a second UpgradeOpen on a style
                        // already opened for write by the regular-font step.
                        if (!string.IsNullOrWhiteSpace(big) &&
                            (IsMissingFont(style.BigFontFileName, true, settings.FontPaths) || StyleNeedsBigFont(style)))
                        {
                            if (!styleChanged) style.UpgradeOpen();
                            style.BigFontFileName = big;
                            anyChanged = true;
                        }
                    }
                    tr.Commit();
                }
                return anyChanged;
            }
            catch (Exception ex)
            {
                try { doc.Editor?.WriteMessage("\n[MultiFileOpen] font style replacement failed: " + ex.Message); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Leaves regular fonts alone and only adds the configured big font to styles that
        /// StyleNeedsBigFont selects; returns false when no big font is configured or nothing
        /// changed.
        /// </summary>
        internal static bool TryApplyTemporaryBigFontToTextStyles(Document doc, FontSubstitutionSettings settings)
        {
            if (doc == null || settings == null) return false;
            string big = NormalizeFontValue(settings.BigFont, settings.BigFontPath);
            if (string.IsNullOrWhiteSpace(big)) return false;

            try
            {
                bool anyChanged = false;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var table = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (!StyleNeedsBigFont(style)) continue;

                        style.UpgradeOpen();
                        style.BigFontFileName = big;
                        anyChanged = true;
                    }
                    tr.Commit();
                }
                return anyChanged;
            }
            catch (Exception ex)
            {
                try { doc.Editor?.WriteMessage("\n[MultiFileOpen] temporary big font replacement failed: " + ex.Message); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Each step is guarded on its own, so a failure to activate the drawing does not prevent
        /// the regen, the screen update or the dispatcher pump.
        /// </summary>
        internal static void RefreshDocumentView(Document doc)
        {
            if (doc == null) return;

            try
            {
                Application.DocumentManager.MdiActiveDocument = doc;
            }
            catch { }

            try { doc.Editor.Regen(); }
            catch { }

            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); }
            catch { }
            DoEvents();
        }

        /// <summary>
        /// True only for a style with no big font whose regular font is not a TrueType or OpenType
        /// file; for example txt.shx, or a name with no extension, qualifies, while arial.ttf or an
        /// existing big font does not.
        /// </summary>
        internal static bool StyleNeedsBigFont(TextStyleTableRecord style)
        {
            if (style == null || !string.IsNullOrWhiteSpace(style.BigFontFileName)) return false;
            var file = style.FileName;
            if (string.IsNullOrWhiteSpace(file)) return false;
            return !IsTrueTypeFontExtension(Path.GetExtension(file));
        }

        internal static bool IsMissingFont(string font, bool bigFont)
        {
            return IsMissingFont(font, bigFont, null);
        }

        /// <summary>
        /// A blank name counts as present, so empty style fields are never replaced, and a rooted
        /// path is judged only by whether that file exists.
        /// </summary>
        internal static bool IsMissingFont(string font, bool bigFont, IEnumerable<string> searchPaths)
        {
            if (string.IsNullOrWhiteSpace(font)) return false;
            if (Path.IsPathRooted(font)) return !File.Exists(font);

            string name = Path.GetFileName(font.Trim());
            // 大字体必须走 AutoCAD 字体查找逻辑。手写 ttf 路径检查会把
            // 真实存在但不是 SHX bigfont 的文件错误判定为有效。
            if (bigFont) return string.IsNullOrWhiteSpace(FindFontWithAutoCad(name, searchPaths, true));

            // For regular fonts a host match is enough; otherwise TrueType names and names without
            // an extension fall back to the folder and registry index, and any other extension is
            // looked up among the SHX files the folder scan finds.
            if (!string.IsNullOrWhiteSpace(FindFontWithAutoCad(name, searchPaths, false))) return false;

            string ext = Path.GetExtension(name);
            if (IsTrueTypeFontExtension(ext) || string.IsNullOrWhiteSpace(ext))
            {
                // True Type 在 AutoCAD 字体对话框里没有扩展名；这里再用注册表
                // 文件名索引兜底，避免装了字体却被误判为无效。
                return !GetRegularFontIndex(searchPaths).Contains(NormalizeFontNameForCompare(name));
            }

            return !FindCadFonts(false, searchPaths).Any(x => FontNamesMatch(x.Name, name));
        }

        /// <summary>
        /// Two blank names never match, even though both normalize to an empty string.
        /// </summary>
        internal static bool FontNamesMatch(string availableFontName, string requestedFontName)
        {
            var available = NormalizeFontNameForCompare(availableFontName);
            var requested = NormalizeFontNameForCompare(requestedFontName);
            return !string.IsNullOrWhiteSpace(available) &&
                string.Equals(available, requested, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips the folder and any font extension in any case, so a path ending in txt.SHX and
        /// the name txt compare equal; other extensions are kept as part of the name.
        /// </summary>
        private static string NormalizeFontNameForCompare(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return "";
            string name = Path.GetFileName(fontName.Trim());
            string ext = Path.GetExtension(name);
            if (string.Equals(ext, ".shx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".ttf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".otf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".ttc", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".otc", StringComparison.OrdinalIgnoreCase))
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            return name;
        }

        private static bool IsTrueTypeFontExtension(string ext)
        {
            return string.Equals(ext, ".ttf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".otf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".ttc", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".otc", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the name as given, and when it has no extension also with .shx and, for regular
        /// fonts, the TrueType extensions. Each candidate goes first to the host search, then to
        /// every configured folder in order; the first hit that passes the big-font test wins, and
        /// an empty string means none.
        /// </summary>
        private static string FindFontWithAutoCad(string fontName, IEnumerable<string> searchPaths, bool bigFont)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return "";
            var candidates = new List<string>();
            string ext = Path.GetExtension(fontName);
            candidates.Add(fontName);
            if (string.IsNullOrWhiteSpace(ext))
            {
                candidates.Add(fontName + ".shx");
                if (!bigFont)
                {
                    candidates.Add(fontName + ".ttf");
                    candidates.Add(fontName + ".otf");
                    candidates.Add(fontName + ".ttc");
                    candidates.Add(fontName + ".otc");
                }
            }

            foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var found = FindFileCached(candidate);
                if (!string.IsNullOrWhiteSpace(found) && (!bigFont || IsBigFontFile(found))) return found;

                foreach (var folder in searchPaths ?? Enumerable.Empty<string>())
                {
                    try
                    {
                        var p = Path.Combine(folder, candidate);
                        if (File.Exists(p) && (!bigFont || IsBigFontFile(p))) return p;
                    }
                    catch { }
                }
            }
            return "";
        }

        /// <summary>
        /// Uses the active drawing's database when one exists and asks the host to resolve the
        /// name; failures and null results are stored as an empty string.
        /// </summary>
        private static string FindFileCached(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "";
            if (_findFileCache.TryGetValue(fileName, out var cached)) return cached;

            string found = "";
            try
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Database;
                found = HostApplicationServices.Current.FindFile(
                    fileName, db, FindFileHint.Default) ?? "";
            }
            catch
            {
            }
            _findFileCache[fileName] = found;
            return found;
        }

        /// <summary>
        /// Merges the host font folders, the configured folders and the Windows font folders,
        /// keeping only folders that exist, before building the cache key.
        /// </summary>
        private static HashSet<string> GetRegularFontIndex(IEnumerable<string> searchPaths)
        {
            var dirs = GetCadFontDirectories()
                .Concat(searchPaths ?? Enumerable.Empty<string>())
                .Concat(GetWindowsFontDirectories())
                .Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string cacheKey = string.Join("|", dirs);
            if (_regularFontIndexCache.TryGetValue(cacheKey, out var cached)) return cached;

            var index = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fontExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".ttf", ".otf", ".ttc", ".otc"
            };
            // Each font file is indexed under both its full file name and its name without
            // extension; a folder that cannot be listed is skipped.
            foreach (var dir in dirs)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        if (!fontExtensions.Contains(Path.GetExtension(file))) continue;
                        AddFontIndexName(index, Path.GetFileName(file));
                        AddFontIndexName(index, Path.GetFileNameWithoutExtension(file));
                    }
                }
                catch { }
            }

            // Registry entries are added only when a new index is built, so fonts installed later
            // are not seen for a folder set already cached.
            AddRegistryFonts(index);
            _regularFontIndexCache[cacheKey] = index;
            return index;
        }

        private static IEnumerable<string> GetWindowsFontDirectories()
        {
            var dirs = new List<string>();
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrWhiteSpace(fonts)) dirs.Add(fonts);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windows)) dirs.Add(Path.Combine(windows, "Fonts"));
            return dirs;
        }

        private static void AddRegistryFonts(HashSet<string> index)
        {
            AddRegistryFontsFromHive(index, Registry.LocalMachine);
            AddRegistryFontsFromHive(index, Registry.CurrentUser);
        }

        /// <summary>
        /// Each registry entry contributes its value name, its stored value, and that value's file
        /// name with and without extension, so a font can be matched by family name or by file.
        /// </summary>
        private static void AddRegistryFontsFromHive(HashSet<string> index, RegistryKey hive)
        {
            try
            {
                using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    if (key == null) return;
                    foreach (var valueName in key.GetValueNames())
                    {
                        AddFontIndexName(index, valueName);
                        var value = key.GetValue(valueName)?.ToString();
                        AddFontIndexName(index, value);
                        AddFontIndexName(index, Path.GetFileName(value ?? ""));
                        AddFontIndexName(index, Path.GetFileNameWithoutExtension(value ?? ""));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Text from the first opening parenthesis on is dropped when it is not at the start, so
        /// Some Font (TrueType) is indexed as Some Font; the result then has its font extension
        /// stripped.
        /// </summary>
        private static void AddFontIndexName(HashSet<string> index, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var normalized = name.Trim();
            int suffixIndex = normalized.IndexOf("(", StringComparison.Ordinal);
            if (suffixIndex > 0) normalized = normalized.Substring(0, suffixIndex).Trim();
            var fileName = NormalizeFontNameForCompare(normalized);
            if (!string.IsNullOrWhiteSpace(fileName)) index.Add(fileName);
        }

        internal static List<string> FindCadFontFiles()
        {
            return FindCadFontInfos()
                .Select(x => x.FullPath)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static List<CadFontInfo> FindCadFonts(bool bigFont)
        {
            return FindCadFonts(bigFont, null);
        }

        /// <summary>
        /// Combines the host font folders with the given folders, removes repeated full paths,
        /// keeps only the requested kind, and sorts by folder then by name.
        /// </summary>
        internal static List<CadFontInfo> FindCadFonts(bool bigFont, IEnumerable<string> searchPaths)
        {
            return FindCadFontInfos()
                .Concat(FindCadFontInfos(searchPaths))
                .GroupBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Where(x => x.IsBigFont == bigFont)
                .OrderBy(x => x.Directory, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<CadFontInfo> FindCadFontInfos()
        {
            return FindCadFontInfos(GetCadFontDirectories());
        }

        /// <summary>
        /// Lists only the top level of each existing folder and keeps files with SHX or
        /// TrueType-family extensions; a folder that cannot be read is skipped.
        /// </summary>
        private static List<CadFontInfo> FindCadFontInfos(IEnumerable<string> directories)
        {
            var dirs = (directories ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".shx", ".ttf", ".otf", ".ttc", ".otc"
            };
            var result = new List<CadFontInfo>();
            foreach (var dir in dirs)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        if (!extensions.Contains(Path.GetExtension(file))) continue;
                        if (result.Any(x => string.Equals(x.FullPath, file, StringComparison.OrdinalIgnoreCase))) continue;
                        var name = Path.GetFileName(file);
                        result.Add(new CadFontInfo
                        {
                            Name = name,
                            Directory = dir,
                            FullPath = file,
                            IsBigFont = IsBigFontFile(file)
                        });
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Only SHX files are read; the file counts as a big font when the ASCII text of its first
        /// 96 bytes, lowercased, contains bigfont, and every other result, including read errors,
        /// is false.
        /// </summary>
        private static bool IsBigFontFile(string file)
        {
            // SHX 字体本身是单字节/特殊格式文件，不是可直接解析的 TTF/OTF，
            // 不能靠 PrivateFontCollection.GetFamilies 判断。
            if (!string.Equals(Path.GetExtension(file ?? ""), ".shx", StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                var bytes = File.ReadAllBytes(file);
                int length = Math.Min(bytes.Length, 96);
                var head = System.Text.Encoding.ASCII.GetString(bytes, 0, length).ToLowerInvariant();
                if (head.Contains("bigfont")) return true;
                if (head.Contains("unifont")) return false;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collects folders in order: the host's install folder's Fonts subfolder, the install
        /// folder, each support path entry and its Fonts subfolder, then ACADPREFIX entries; only
        /// existing folders are kept, each once. A failure in the first block skips the rest of
        /// that block but not the ACADPREFIX step.
        /// </summary>
        internal static List<string> GetDefaultCadFontDirectories()
        {
            var dirs = new List<string>();
            void AddDir(string dir)
            {
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) &&
                    !dirs.Any(x => string.Equals(x, dir, StringComparison.OrdinalIgnoreCase)))
                    dirs.Add(dir);
            }

            try
            {
                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                string supportPath = acadApp.Path;
                AddDir(Path.Combine(supportPath, "Fonts"));
                AddDir(supportPath);

                dynamic preferences = acadApp.Preferences;
                string files = preferences.Files.SupportPath;
                foreach (var dir in SplitSearchPath(files))
                {
                    AddDir(dir);
                    AddDir(Path.Combine(dir, "Fonts"));
                }
            }
            catch { }

            try
            {
                var prefix = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX")?.ToString();
                foreach (var dir in SplitSearchPath(prefix))
                    AddDir(dir);
            }
            catch { }

            return dirs;
        }

        private static List<string> GetCadFontDirectories()
        {
            return GetDefaultCadFontDirectories();
        }

        /// <summary>
        /// Splits a semicolon list, dropping empty parts and trimming the rest; null or blank input
        /// gives no entries.
        /// </summary>
        private static IEnumerable<string> SplitSearchPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) yield break;
            foreach (var part in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                yield return part.Trim();
        }

        private void RemovePlaceholderRows()
        {
            // Walks backwards so removing a row does not shift the rows still to be checked.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].IsPlaceholder) Items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps exactly one placeholder at the end when the last row is not one already, then
        /// renumbers.
        /// </summary>
        private void EnsurePlaceholderRow()
        {
            if (Items.Count == 0 || !Items[Items.Count - 1].IsPlaceholder)
                Items.Add(new MultiFileOpenItem { IsPlaceholder = true, Remark = "拖入DWG文件" });
            RefreshIndexes();
        }

        /// <summary>
        /// Real rows are numbered from 1 in grid order and the placeholder always gets 0.
        /// </summary>
        private void RefreshIndexes()
        {
            int i = 1;
            foreach (var item in Items)
                item.Index = item.IsPlaceholder ? 0 : i++;
        }

        private static string GetSettingsFile()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoCadAgentPlugin");
            return Path.Combine(dir, "multi_file_open_settings.json");
        }

        /// <summary>
        /// A missing file gives defaults, and unreadable or invalid JSON gives empty settings; both
        /// paths pass through ApplyDefaultFontSettings, so callers never get null.
        /// </summary>
        internal static FontSubstitutionSettings LoadSettings()
        {
            FontSubstitutionSettings settings;
            try
            {
                string file = GetSettingsFile();
                if (!File.Exists(file)) return ApplyDefaultFontSettings(new FontSubstitutionSettings());
                settings = JsonConvert.DeserializeObject<FontSubstitutionSettings>(File.ReadAllText(file))
                           ?? new FontSubstitutionSettings();
            }
            catch
            {
                settings = new FontSubstitutionSettings();
            }

            return ApplyDefaultFontSettings(settings);
        }

        internal static bool HasFontReplacementSettings(FontSubstitutionSettings settings)
        {
            if (settings == null) return false;
            return !string.IsNullOrWhiteSpace(settings.RegularFont) ||
                   !string.IsNullOrWhiteSpace(settings.BigFont);
        }

        /// <summary>
        /// Creates the folder when needed; write errors are swallowed, so settings may quietly not
        /// persist.
        /// </summary>
        internal static void SaveSettings(FontSubstitutionSettings settings)
        {
            try
            {
                string file = GetSettingsFile();
                string dir = Path.GetDirectoryName(file);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(file, JsonConvert.SerializeObject(settings ?? new FontSubstitutionSettings(), Formatting.Indented));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills empty font folders with the host font folders, then gives the regular and big font
        /// the named defaults only when they are blank.
        /// </summary>
        internal static FontSubstitutionSettings ApplyDefaultFontSettings(FontSubstitutionSettings settings)
        {
            settings = settings ?? new FontSubstitutionSettings();
            if (settings.FontPaths == null || settings.FontPaths.Count == 0)
                settings.FontPaths = GetDefaultCadFontDirectories();

            ApplyDefaultFontValue(settings, false, "Tssdeng.shx");
            ApplyDefaultFontValue(settings, true, "Tssdchn.shx");
            return settings;
        }

        private static void ApplyDefaultFontValue(FontSubstitutionSettings settings, bool bigFont, string fontName)
        {
            if (settings == null || string.IsNullOrWhiteSpace(fontName)) return;

            if (!bigFont && !string.IsNullOrWhiteSpace(settings.RegularFont)) return;
            if (bigFont && !string.IsNullOrWhiteSpace(settings.BigFont)) return;

            // The stored path is the folder where the default font was found; when none is found
            // an existing path is kept, or an empty string is used.
            var found = FindCadFonts(bigFont, settings.FontPaths)
                .FirstOrDefault(x => FontNamesMatch(x.Name, fontName));
            if (!bigFont)
            {
                settings.RegularFont = fontName;
                settings.RegularFontPath = found?.Directory ?? settings.RegularFontPath ?? "";
            }
            else
            {
                settings.BigFont = fontName;
                settings.BigFontPath = found?.Directory ?? settings.BigFontPath ?? "";
            }
        }

        /// <summary>
        /// Returns the bare file name unless the directory holds that file, in which case the full
        /// path is returned; for example y.shx with a directory that contains it gives that
        /// directory joined with y.shx, and blank input gives an empty string.
        /// </summary>
        internal static string NormalizeFontValue(string value, string directory = "")
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string fileName = Path.GetFileName(value.Trim());
            if (!string.IsNullOrWhiteSpace(directory))
            {
                try
                {
                    var candidate = Path.Combine(directory, fileName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return fileName;
        }

        /// <summary>
        /// Records each system variable's value before its first change and restores all recorded
        /// values on dispose, so several sets of the same variable still restore the original.
        /// </summary>
        internal sealed class AutoCadOpenSuppressionScope : IDisposable
        {
            private readonly Dictionary<string, object> _oldValues =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public AutoCadOpenSuppressionScope(FontSubstitutionSettings settings)
            {
                // Turning off FILEDIA, CMDDIA and ATTDIA and raising EXPERT keep file, command and
                // attribute dialogs and confirmation prompts from stopping the open; PROXYNOTICE 0
                // hides the proxy notice.
                SetSystemVariable("FILEDIA", 0);
                SetSystemVariable("CMDDIA", 0);
                SetSystemVariable("ATTDIA", 0);
                SetSystemVariable("EXPERT", 5);
                SetSystemVariable("PROXYNOTICE", 0);

                string regular = NormalizeFontValue(settings?.RegularFont, settings?.RegularFontPath);
                string big = NormalizeFontValue(settings?.BigFont, settings?.BigFontPath);
                // FONTALT and BIGFONT are set only when a font is configured, so blank settings
                // leave the host values untouched.
                if (!string.IsNullOrWhiteSpace(regular))
                    SetSystemVariable("FONTALT", regular);
                if (!string.IsNullOrWhiteSpace(big))
                    SetSystemVariable("BIGFONT", big);
            }

            private void SetSystemVariable(string name, object value)
            {
                try
                {
                    // If reading the old value throws, nothing is recorded and the variable is not
                    // changed.
                    if (!_oldValues.ContainsKey(name))
                        _oldValues[name] = Application.GetSystemVariable(name);
                    Application.SetSystemVariable(name, value);
                }
                catch { }
            }

            public void Dispose()
            {
                foreach (var kv in _oldValues)
                {
                    try { Application.SetSystemVariable(kv.Key, kv.Value); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Throws when no drawing is active; the flags activate the document, do not wrap up an
        /// inactive document and do not echo the command.
        /// </summary>
        private static void SendCommandToAutoCad(string command)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("No active document.");
            doc.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// A send that fails, e.g. with no active drawing, finishes the batch so the button works
        /// again.
        /// </summary>
        private void SendCommandOrFinish(string command)
        {
            try
            {
                SendCommandToAutoCad(command);
            }
            catch (Exception ex)
            {
                FinishMultiFileOpen();
                TxtStatus.Text = "提交多文件打开任务失败: " + ex.Message;
            }
        }

        private void BeginSendCommandToAutoCad(string command)
        {
            Dispatcher.BeginInvoke((Action)(() => SendCommandOrFinish(command)),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Invoking an empty delegate at Background priority lets queued work of higher priority,
        /// such as layout and rendering, run first; it is skipped when there is no WPF application
        /// object.
        /// </summary>
        private static void DoEvents()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Background, (Action)delegate { });
            }
            catch
            {
            }
        }
    }
}
