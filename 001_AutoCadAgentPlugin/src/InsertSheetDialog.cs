/*
 * Runs the sheet-size picker: the standard tab lists fixed sizes, and the custom tab edits a list
 * of named sizes that persists between sessions. On open, the saved custom sizes are loaded, sizes
 * found in the active drawing are merged in, and the grid is filled. Every add, update or delete
 * copies the list into the cache, writes the papers through PlotterCustomPaperService and saves
 * the cache. A change in size or a delete also removes that sheet's frames from the active
 * drawing. After OK, the caller reads SelectedSheet, IsLandscape, Rotation and Scale.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace AutoCadAgentPlugin
{
    public partial class InsertSheetDialog : Window
    {
        /// <summary>
        /// Backs the custom grid and is the working copy; the cache only sees its contents when
        /// SaveAndSyncCustomSheets runs.
        /// </summary>
        public ObservableCollection<CustomSheetSizeItem> CustomSheets { get; } = new ObservableCollection<CustomSheetSizeItem>();
        public SheetSize SelectedSheet { get; private set; }
        public bool IsLandscape => RadioLandscape.IsChecked == true;
        public double Rotation
        {
            get
            {
                // TryParse sets r to 0 on failure, so empty or non-numeric text gives a rotation
                // of 0.
                double.TryParse(RotationBox.Text, out var r);
                return r;
            }
        }

        public double Scale
        {
            get
            {
                // Zero, negative or unparsable text falls back to 100; for example, "-5" gives
                // 100, and "abc" parses to 0 and also gives 100.
                double.TryParse(ScaleBox.Text, out var s);
                return s > 0 ? s : 100;
            }
        }

        /// <summary>
        /// Loaded once in the constructor; its Items list is replaced as a whole on each save.
        /// </summary>
        private readonly CustomSheetSizeCache _customCache;

        public InsertSheetDialog()
        {
            InitializeComponent();
            StandardList.ItemsSource = SheetSize.StandardSizes;
            // The handler is already wired by InitializeComponent, so this fires
            // StandardList_SelectionChanged and sets SelectedSheet to the first standard size.
            StandardList.SelectedIndex = 0;
            _customCache = CustomSheetSizeStore.LoadCache();
            // Runs before the grid is filled, so sizes merged from the drawing show up in the
            // list.
            CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(_customCache, true);
            foreach (var item in _customCache.Items)
                CustomSheets.Add(item);
            CustomList.ItemsSource = CustomSheets;
            if (CustomSheets.Count > 0)
                CustomList.SelectedIndex = 0;
        }

        private void StandardList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Falls back to A4 (210 × 297) when the selection is cleared.
            SelectedSheet = StandardList.SelectedItem as SheetSize ?? new SheetSize("A4", 210, 297);
        }

        private void CustomList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Fills the input boxes so that a following add/update click edits this entry. The
            // "0.###" format keeps up to three decimals, so 420.5 shows as "420.5".
            if (CustomList.SelectedItem is CustomSheetSizeItem item)
            {
                CustomName.Text = item.Name;
                CustomWidth.Text = item.Width.ToString("0.###");
                CustomHeight.Text = item.Height.ToString("0.###");
            }
        }

        private void AddCustom_Click(object sender, RoutedEventArgs e)
        {
            var item = ReadCustomInput();
            if (item == null) return;

            // Names match case-insensitively, so "a3x" updates an entry named "A3X" instead of
            // adding a second one.
            var existing = CustomSheets.FirstOrDefault(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                double oldWidth = existing.Width;
                double oldHeight = existing.Height;
                // Frames are removed only when a side changes by more than 0.01, and the old width
                // and height are passed along; a resave with the same size leaves the drawing
                // untouched.
                if (Math.Abs(oldWidth - item.Width) > 0.01 || Math.Abs(oldHeight - item.Height) > 0.01)
                    CustomSheetFrameService.DeleteCustomSheetFramesFromActiveDocument(existing, oldWidth, oldHeight);
                existing.Width = item.Width;
                existing.Height = item.Height;
                existing.FrameSheetNames = item.FrameSheetNames;
                // Redraws the rows so the edited width and height appear for the existing item.
                CustomList.Items.Refresh();
                CustomList.SelectedItem = existing;
            }
            else
            {
                CustomSheets.Add(item);
                CustomList.SelectedItem = item;
            }

            // false suppresses the success message, but any paper-sync warnings are still shown.
            SaveAndSyncCustomSheets(false);
        }

        private void DeleteCustom_Click(object sender, RoutedEventArgs e)
        {
            // The row's delete button carries its item in Tag through the XAML binding.
            if ((sender as FrameworkElement)?.Tag is CustomSheetSizeItem item)
            {
                CustomSheets.Remove(item);
                if (CustomSheets.Count == 0)
                {
                    CustomName.Text = "";
                    CustomWidth.Text = "";
                    CustomHeight.Text = "";
                }
                // Passes no old size, unlike the update path, which passes the previous width and
                // height.
                CustomSheetFrameService.DeleteCustomSheetFramesFromActiveDocument(item, null, null);
                SaveAndSyncCustomSheets(false);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 is the custom tab.
            if (MainTab.SelectedIndex == 1)
            {
                // An empty custom list with nothing typed closes the dialog as cancelled even
                // though OK was pressed.
                if (CustomSheets.Count == 0 &&
                    string.IsNullOrWhiteSpace(CustomName.Text) &&
                    string.IsNullOrWhiteSpace(CustomWidth.Text) &&
                    string.IsNullOrWhiteSpace(CustomHeight.Text))
                {
                    DialogResult = false;
                    Close();
                    return;
                }
                var selected = CustomList.SelectedItem as CustomSheetSizeItem;
                // With no row selected, the typed values are added or merged by name, using the
                // same rules as AddCustom_Click, and then become the result.
                if (selected == null)
                {
                    var typed = ReadCustomInput();
                    if (typed == null) return;
                    var existing = CustomSheets.FirstOrDefault(x => string.Equals(x.Name, typed.Name, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        CustomSheets.Add(typed);
                        SaveAndSyncCustomSheets(false);
                    }
                    else
                    {
                        double oldWidth = existing.Width;
                        double oldHeight = existing.Height;
                        if (Math.Abs(oldWidth - typed.Width) > 0.01 || Math.Abs(oldHeight - typed.Height) > 0.01)
                            CustomSheetFrameService.DeleteCustomSheetFramesFromActiveDocument(existing, oldWidth, oldHeight);
                        existing.Width = typed.Width;
                        existing.Height = typed.Height;
                        existing.FrameSheetNames = typed.FrameSheetNames;
                        // Switches to the list's own instance so the result refers to the stored
                        // entry, not the temporary one.
                        typed = existing;
                        CustomList.Items.Refresh();
                        SaveAndSyncCustomSheets(false);
                    }
                    selected = typed;
                }
                SelectedSheet = selected.ToSheetSize();
            }
            else
            {
                // Reads the selection directly instead of trusting the value the handler last set.
                SelectedSheet = StandardList.SelectedItem as SheetSize;
                if (SelectedSheet == null)
                {
                    MessageBox.Show("请选择一个图幅。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            DialogResult = true;
            Close();
        }

        private CustomSheetSizeItem ReadCustomInput()
        {
            var name = (CustomName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请输入图幅名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }

            // Rejects text that does not parse as a number in the current culture, and sizes that
            // are zero or negative.
            if (!double.TryParse(CustomWidth.Text, out var rawWidth) ||
                !double.TryParse(CustomHeight.Text, out var rawHeight) ||
                rawWidth <= 0 || rawHeight <= 0)
            {
                MessageBox.Show("请输入有效的宽度和高度。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }

            // The stored width and height are the normalized outputs, not the raw input.
            PlotterCustomPaperService.NormalizePaperSize(rawWidth, rawHeight, out var width, out var height);
            return new CustomSheetSizeItem { Name = name, Width = width, Height = height };
        }

        private void SaveAndSyncCustomSheets(bool showSuccess)
        {
            // The order is: replace the cache items, write the papers, then save. The cache is
            // saved even when the sync returns warnings.
            _customCache.Items = CustomSheets.ToList();
            var warnings = PlotterCustomPaperService.SyncCustomPapers(_customCache);
            CustomSheetSizeStore.SaveCache(_customCache);

            if (warnings.Count > 0)
            {
                // Returning here means warnings replace the success message.
                MessageBox.Show("自定义图幅已保存，但写入打印机纸张时有提示：\n\n" + string.Join("\n", warnings), "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (showSuccess)
                MessageBox.Show("自定义图幅已保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
