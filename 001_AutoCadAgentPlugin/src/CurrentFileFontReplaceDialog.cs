/*
 * Scans the open drawing's text styles for regular or big fonts that can't be found under the
 * configured font paths. Each affected style becomes a selectable grid row with a suggested
 * replacement, and the chosen fonts are written back into the style records. The constructor
 * applies settings and fallback fonts, restores the replacement mode and runs the scan. The
 * replace button updates all selected styles in one transaction, regenerates the view and rescans,
 * so the grid keeps only styles that still lack a font. With uniform mode on, choosing a
 * replacement in one row copies it to every other row where that font is missing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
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

namespace AutoCadAgentPlugin
{
    public partial class CurrentFileFontReplaceDialog : Window
    {
        /// <summary>
        /// Drawing whose text style table is scanned and edited; every read and write goes through
        /// its Database.
        /// </summary>
        private readonly Document _doc;
        private readonly FontSubstitutionSettings _settings;
        /// <summary>
        /// Default replacement fonts derived from the settings; only their file names are used, as
        /// the preselected value for rows whose font is missing.
        /// </summary>
        private readonly string _regularFallback;
        private readonly string _bigFallback;
        /// <summary>
        /// Set while Item_PropertyChanged copies a value to other rows, so the PropertyChanged
        /// events raised by those copies are ignored instead of starting another sync.
        /// </summary>
        private bool _syncingRows;

        /// <summary>
        /// Bound as the grid's ItemsSource and rebuilt by every scan.
        /// </summary>
        public ObservableCollection<CurrentFileFontReplaceItem> Items { get; } = new ObservableCollection<CurrentFileFontReplaceItem>();

        public CurrentFileFontReplaceDialog(Document doc, FontSubstitutionSettings settings)
        {
            // InitializeComponent must run first because RestoreReplacementMode and
            // LoadMissingTextStyles use the named checkboxes, grid and status text.
            InitializeComponent();
            _doc = doc;
            // A null settings argument is replaced by a new settings object before defaults are
            // applied.
            _settings = MultiFileOpenDialog.ApplyDefaultFontSettings(settings ?? new FontSubstitutionSettings());
            _regularFallback = MultiFileOpenDialog.NormalizeFontValue(_settings.RegularFont, _settings.RegularFontPath);
            _bigFallback = MultiFileOpenDialog.NormalizeFontValue(_settings.BigFont, _settings.BigFontPath);
            FontList.ItemsSource = Items;
            RestoreReplacementMode();
            LoadMissingTextStyles();
        }

        private void LoadMissingTextStyles()
        {
            Items.Clear();
            foreach (var item in Items)
                item.PropertyChanged -= Item_PropertyChanged;
            // Both option lists are deduplicated and sorted case-insensitively, and the same list
            // instances are shared by every row built below.
            var availableRegularFonts = MultiFileOpenDialog.FindCadFonts(false, _settings.FontPaths)
                .Select(x => x.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var availableBigFonts = MultiFileOpenDialog.FindCadFonts(true, _settings.FontPaths)
                .Select(x => x.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            try
            {
                using (var tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    var table = (TextStyleTable)tr.GetObject(_doc.Database.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // A style with no regular font file name never counts as missing its
                        // regular font.
                        bool regularMissing = !string.IsNullOrWhiteSpace(style.FileName) &&
                                              MultiFileOpenDialog.IsMissingFont(style.FileName, false, _settings.FontPaths);
                        bool hasBigFont = !string.IsNullOrWhiteSpace(style.BigFontFileName);
                        // The big font counts as missing either when a named big font file can't
                        // be found or when StyleNeedsBigFont reports the style needs one, so a
                        // style with no big font at all can still get a row.
                        bool bigMissing = (hasBigFont && MultiFileOpenDialog.IsMissingFont(style.BigFontFileName, true, _settings.FontPaths)) ||
                                          MultiFileOpenDialog.StyleNeedsBigFont(style);
                        // Styles whose fonts are all present get no row.
                        if (!regularMissing && !bigMissing)
                            continue;

                        // Rows without a missing big font get '常规' as their only option and as
                        // their value, which BtnReplaceAll_Click treats as no big font change; the
                        // original columns show '常规' when no big font is set and '未设置' when no
                        // regular font is set.
                        var item = new CurrentFileFontReplaceItem
                        {
                            TextStyleId = id,
                            StyleName = style.Name,
                            OriginalRegularFont = string.IsNullOrWhiteSpace(style.FileName) ? "未设置" : Path.GetFileName(style.FileName),
                            OriginalBigFont = hasBigFont ? Path.GetFileName(style.BigFontFileName) : "常规",
                            RegularFontMissing = regularMissing,
                            BigFontMissing = bigMissing,
                            HasBigFont = hasBigFont,
                            RegularFontOptions = availableRegularFonts,
                            BigFontOptions = bigMissing ? availableBigFonts : new List<string> { "常规" },
                            ReplacementRegularFont = regularMissing ? Path.GetFileName(_regularFallback) : "",
                            ReplacementBigFont = bigMissing ? Path.GetFileName(_bigFallback) : "常规",
                            IsSelected = true
                        };
                        // Falls back to the first available font when the settings gave no regular
                        // fallback. This also fills rows whose regular font isn't missing, but
                        // BtnReplaceAll_Click ignores that value because it checks
                        // RegularFontMissing first.
                        if (string.IsNullOrWhiteSpace(item.ReplacementRegularFont) && availableRegularFonts.Count > 0)
                            item.ReplacementRegularFont = availableRegularFonts[0];
                        if (item.BigFontMissing && string.IsNullOrWhiteSpace(item.ReplacementBigFont) && availableBigFonts.Count > 0)
                            item.ReplacementBigFont = availableBigFonts[0];
                        // Subscribed before the row is added, so uniform syncing covers every row.
                        item.PropertyChanged += Item_PropertyChanged;
                        Items.Add(item);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // On failure, rows added before the exception stay in the grid and the status
                // shows the error.
                TxtStatus.Text = "扫描失败: " + ex.Message;
                return;
            }

            if (Items.Count > 0)
                TxtStatus.Text = "发现 " + Items.Count + " 个缺失字体样式";
            else
                TxtStatus.Text = "当前文件未发现缺失字体样式";
        }

        /// <summary>
        /// Copies a replacement font edited in one row to every other row when uniform mode is
        /// checked. Only the two replacement properties trigger it, and a target row takes the
        /// value only if that font is missing there. For example, picking a big font on one row
        /// updates every row with BigFontMissing and leaves the rest at '常规'.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_syncingRows || ChkUniform?.IsChecked != true)
                return;
            var changed = sender as CurrentFileFontReplaceItem;
            if (changed == null)
                return;
            if (e.PropertyName != nameof(CurrentFileFontReplaceItem.ReplacementRegularFont) &&
                e.PropertyName != nameof(CurrentFileFontReplaceItem.ReplacementBigFont))
                return;

            // The flag is set before assigning because each assignment raises PropertyChanged on
            // the target row and would otherwise rerun this handler. The finally block clears it
            // even if a setter throws.
            _syncingRows = true;
            try
            {
                foreach (var item in Items)
                {
                    if (ReferenceEquals(item, changed))
                        continue;
                    if (e.PropertyName == nameof(CurrentFileFontReplaceItem.ReplacementRegularFont) && item.RegularFontMissing)
                        item.ReplacementRegularFont = changed.ReplacementRegularFont;
                    if (e.PropertyName == nameof(CurrentFileFontReplaceItem.ReplacementBigFont) && item.BigFontMissing)
                        item.ReplacementBigFont = changed.ReplacementBigFont;
                }
            }
            finally
            {
                _syncingRows = false;
            }
        }

        /// <summary>
        /// Writes the chosen fonts of every selected row inside one locked transaction, so an
        /// exception before Commit leaves every style unchanged. In permanent mode the stored value
        /// is the full path found by ResolveReplacementFont; in temporary mode it is the bare name
        /// chosen in the grid. The counters count styles changed, not text objects.
        /// </summary>
        private void BtnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            int replacedRegular = 0;
            int replacedBig = 0;
            bool permanent = ChkPermanent.IsChecked == true;
            try
            {
                using (_doc.LockDocument())
                using (var tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var item in Items.Where(x => x.IsSelected))
                    {
                        // Each record is opened for read and upgraded only when something will
                        // change; upgradeOpened stops a second UpgradeOpen call when both fonts
                        // are replaced.
                        var style = (TextStyleTableRecord)tr.GetObject(item.TextStyleId, OpenMode.ForRead);
                        bool upgradeOpened = false;
                        if (item.RegularFontMissing && !string.IsNullOrWhiteSpace(item.ReplacementRegularFont))
                        {
                            style.UpgradeOpen();
                            style.FileName = permanent ? ResolveReplacementFont(item.ReplacementRegularFont, false) : item.ReplacementRegularFont;
                            upgradeOpened = true;
                            replacedRegular++;
                        }
                        // '常规' stands for no big font and is never written as a file name.
                        if (item.BigFontMissing && !string.IsNullOrWhiteSpace(item.ReplacementBigFont) && item.ReplacementBigFont != "常规")
                        {
                            if (!upgradeOpened)
                                style.UpgradeOpen();
                            style.BigFontFileName = permanent ? ResolveReplacementFont(item.ReplacementBigFont, true) : item.ReplacementBigFont;
                            replacedBig++;
                        }
                    }
                    tr.Commit();
                }
                TxtStatus.Text = "已替换常规字体 " + replacedRegular + " 处，大字体 " + replacedBig + " 处";
                // The view is regenerated so text redraws with the new fonts, then the scan
                // reruns, and styles whose fonts now resolve drop out of the grid.
                RefreshCurrentView();
                LoadMissingTextStyles();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "替换失败: " + ex.Message;
            }
        }

        private void RefreshCurrentView()
        {
            // Both refresh calls swallow exceptions, so a failed redraw never turns a committed
            // replacement into a reported failure.
            try { _doc.Editor.Regen(); } catch { }
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
        }

        /// <summary>
        /// Maps a font name from the grid to the full path of the first font under the configured
        /// font paths that FontNamesMatch pairs with it. If none matches, the bare file name is
        /// returned; blank input gives ''.
        /// </summary>
        private string ResolveReplacementFont(string fontName, bool bigFont)
        {
            if (string.IsNullOrWhiteSpace(fontName))
                return "";
            string normalized = Path.GetFileName(fontName);
            var replacement = MultiFileOpenDialog.FindCadFonts(bigFont, _settings.FontPaths)
                .FirstOrDefault(x => MultiFileOpenDialog.FontNamesMatch(x.Name, normalized));
            return replacement?.FullPath ?? normalized;
        }

        private void RestoreReplacementMode()
        {
            // Any stored mode other than 'Permanent' (any casing), including null, selects
            // temporary.
            bool permanent = string.Equals(_settings.ReplacementMode, "Permanent", StringComparison.OrdinalIgnoreCase);
            ChkPermanent.IsChecked = permanent;
            ChkTemporary.IsChecked = !permanent;
        }

        /// <summary>
        /// Keeps the two mode checkboxes mutually exclusive when one is checked. The null check
        /// covers the handler firing before the other checkbox field is assigned during loading.
        /// </summary>
        private void ChkTemporary_Checked(object sender, RoutedEventArgs e)
        {
            if (ChkPermanent != null)
                ChkPermanent.IsChecked = false;
        }

        private void ChkPermanent_Checked(object sender, RoutedEventArgs e)
        {
            if (ChkTemporary != null)
                ChkTemporary.IsChecked = false;
        }
    }

    /// <summary>
    /// One grid row per text style with a missing font. Ids, flags and option lists are set once at
    /// scan time without change notification; the string and selection properties raise
    /// PropertyChanged, which the grid bindings and Item_PropertyChanged rely on.
    /// </summary>
    public class CurrentFileFontReplaceItem : INotifyPropertyChanged
    {
        private string _styleName = "";
        private string _originalRegularFont = "";
        private string _originalBigFont = "";
        private string _replacementRegularFont = "";
        private string _replacementBigFont = "";
        private bool _isSelected = true;

        public ObjectId TextStyleId { get; set; }
        public bool RegularFontMissing { get; set; }
        public bool BigFontMissing { get; set; }
        public bool HasBigFont { get; set; }
        public List<string> RegularFontOptions { get; set; } = new List<string>();
        public List<string> BigFontOptions { get; set; } = new List<string>();
        /// <summary>
        /// Setters turn null into '', so a ComboBox clearing its selection stores an empty string,
        /// which the replace step skips.
        /// </summary>
        public string StyleName { get => _styleName; set { _styleName = value ?? ""; OnPropertyChanged(); } }
        public string OriginalRegularFont { get => _originalRegularFont; set { _originalRegularFont = value ?? ""; OnPropertyChanged(); } }
        public string OriginalBigFont { get => _originalBigFont; set { _originalBigFont = value ?? ""; OnPropertyChanged(); } }
        public string ReplacementRegularFont { get => _replacementRegularFont; set { _replacementRegularFont = value ?? ""; OnPropertyChanged(); } }
        public string ReplacementBigFont { get => _replacementBigFont; set { _replacementBigFont = value ?? ""; OnPropertyChanged(); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, which must equal the nameof
        /// values Item_PropertyChanged compares against.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
