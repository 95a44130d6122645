/*
 * The rest of smart recognition's progress window (its fields are in BatchPrintCommands.5.cs): a
 * modeless window built in code with the recognition settings at the top (spaces, xrefs, frame
 * source, frame layers), a summary line, a progress bar and one grid row per kept candidate.
 * Every settings change is saved at once, since each run loads the settings from their file; the
 * rerun button hands this window to the rerun action, which clears the earlier frames, recognizes
 * again and replaces the rows. UpdateSummary lets the window draw between inserts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        private partial class SmartRecognizeProgressWindow
        {
            private readonly CheckBox _modelSpaceBox = new CheckBox { Content = "模型空间", Margin = new Thickness(0, 0, 12, 0) };
            private readonly CheckBox _layoutBox = new CheckBox { Content = "布局", Margin = new Thickness(0, 0, 12, 0) };
            private readonly CheckBox _xrefBox = new CheckBox { Content = "外部参照", Margin = new Thickness(0, 0, 12, 0) };
            private readonly ComboBox _sourceModeBox = new ComboBox { Width = 150 };
            private readonly TextBox _layerText = new TextBox { MinWidth = 360, Margin = new Thickness(0, 0, 8, 0) };
            private readonly ComboBox _layerChoice = new ComboBox { Width = 160 };
            private readonly Button _rerunButton = new Button { Content = "重新识图", Width = 90 };

            public SmartRecognizeProgressWindow(
                List<SmartRecognizeResultItem> items,
                SmartRecognizeSettings settings,
                List<string> layerNames,
                Action<SmartRecognizeProgressWindow> rerunAction)
            {
                _items = new List<SmartRecognizeResultItem>(items ?? new List<SmartRecognizeResultItem>());
                _settings = settings ?? SmartRecognizeSettings.Load();
                _rerunAction = rerunAction;

                // The order follows the enum's numbers, so SelectedIndex is the mode.
                _sourceModeBox.Items.Add("默认（多段线和图块）");
                _sourceModeBox.Items.Add("仅多段线");
                _sourceModeBox.Items.Add("仅图块");
                foreach (string name in layerNames ?? new List<string>())
                    _layerChoice.Items.Add(name);

                _modelSpaceBox.Click += (s, e) => OnSettingsChanged();
                _layoutBox.Click += (s, e) => OnSettingsChanged();
                _xrefBox.Click += (s, e) => OnSettingsChanged();
                _sourceModeBox.SelectionChanged += (s, e) => OnSettingsChanged();
                _layerText.TextChanged += (s, e) => OnSettingsChanged();
                _layerText.GotFocus += (s, e) => { if (_layerPlaceholderActive) ShowLayerText(null, false); };
                _layerText.LostFocus += (s, e) => ShowLayerText(_settings.FrameLayers);
                _layerChoice.SelectionChanged += (s, e) => OnLayerChosen();
                _rerunButton.Click += (s, e) => Rerun();

                var options = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                options.Children.Add(_modelSpaceBox);
                options.Children.Add(_layoutBox);
                options.Children.Add(_xrefBox);
                options.Children.Add(new TextBlock { Text = "图框来源：", Margin = new Thickness(0, 0, 4, 0) });
                options.Children.Add(_sourceModeBox);
                var layers = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                DockPanel.SetDock(_rerunButton, Dock.Right);
                layers.Children.Add(_rerunButton);
                layers.Children.Add(new TextBlock { Text = "图框图层：", Margin = new Thickness(0, 0, 4, 0) });
                layers.Children.Add(_layerText);
                layers.Children.Add(_layerChoice);

                _summaryText = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
                _progressBar = new ProgressBar { Height = 14, Minimum = 0, Margin = new Thickness(0, 0, 0, 6) };
                _dataGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = _items };
                AddColumn("序号", "Index");
                AddColumn("图幅", "SheetName");
                AddColumn("方向", "Orientation");
                AddColumn("比例", "ScaleText");
                AddColumn("来源", "SourceType");
                AddColumn("匹配方式", "MatchSource");
                AddColumn("位置", "AnchorText");
                AddColumn("结果", "ResultText");

                var top = new StackPanel();
                top.Children.Add(options);
                top.Children.Add(layers);
                top.Children.Add(_summaryText);
                top.Children.Add(_progressBar);
                var root = new DockPanel { Margin = new Thickness(10) };
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
                root.Children.Add(_dataGrid);

                _window = new Window
                {
                    Title = "智能识图",
                    Width = 900,
                    Height = 560,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = root
                };
                LoadSettingsIntoControls();
            }

            private void AddColumn(string header, string property)
            {
                _dataGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(property) });
            }

            /// <summary>
            /// Modeless, so the drawing stays usable; showing it again brings it to the front.
            /// </summary>
            public void Show()
            {
                if (_window.IsVisible)
                    _window.Activate();
                else
                    AcApp.ShowModelessWindow(_window);
                _dataGrid.Items.Refresh();
            }

            public void ReplaceItems(List<SmartRecognizeResultItem> items)
            {
                _items.Clear();
                if (items != null)
                    _items.AddRange(items);
                _dataGrid.Items.Refresh();
            }

            /// <summary>
            /// found: candidates before removing repeats; kept: after; processed of total inserted so
            /// far.
            /// </summary>
            public void UpdateSummary(int found, int kept, int inserted, int duplicates, int failures, int processed, int total)
            {
                _rerunButton.IsEnabled = false;
                _summaryText.Text = string.Format("识别 {0} 个，去重后 {1} 个；已插入 {2}，已存在 {3}，失败 {4}（{5}/{6}）",
                    found, kept, inserted, duplicates, failures, processed, total);
                _progressBar.Maximum = Math.Max(1, total);
                _progressBar.Value = processed;
                _dataGrid.Items.Refresh();
                DoEvents();
            }

            public void Finish(int found, int kept, int inserted, int duplicates, int failures)
            {
                _summaryText.Text = string.Format("识图完成：识别 {0} 个，去重后 {1} 个；已插入 {2}，已存在 {3}，失败 {4}",
                    found, kept, inserted, duplicates, failures);
                _progressBar.Maximum = 1;
                _progressBar.Value = 1;
                _dataGrid.Items.Refresh();
                _rerunButton.IsEnabled = true;
            }

            private void LoadSettingsIntoControls()
            {
                _isInitializingSettings = true;
                try
                {
                    _modelSpaceBox.IsChecked = _settings.RecognizeModelSpace;
                    _layoutBox.IsChecked = _settings.RecognizeLayoutFrames;
                    _xrefBox.IsChecked = _settings.RecognizeExternalReferences;
                    _sourceModeBox.SelectedIndex = (int)_settings.SourceMode;
                    if (!_layerText.IsKeyboardFocused)
                        ShowLayerText(_settings.FrameLayers);
                }
                finally
                {
                    _isInitializingSettings = false;
                }
            }

            /// <summary>
            /// Empty layer text shows the placeholder in grey; the placeholder is never taken as
            /// layers.
            /// </summary>
            private void ShowLayerText(string text, bool placeholderWhenEmpty = true)
            {
                bool wasInitializing = _isInitializingSettings;
                _isInitializingSettings = true;
                _layerPlaceholderActive = placeholderWhenEmpty && string.IsNullOrWhiteSpace(text);
                _layerText.Text = _layerPlaceholderActive ? LayerPlaceholderText : (text ?? "");
                _layerText.Foreground = _layerPlaceholderActive ? Brushes.Gray : Brushes.Black;
                _isInitializingSettings = wasInitializing;
            }

            /// <summary>
            /// Saving validates too, so turning off both spaces turns model space back on, and the
            /// boxes show that.
            /// </summary>
            private void OnSettingsChanged()
            {
                if (_isInitializingSettings) return;
                _settings.RecognizeModelSpace = _modelSpaceBox.IsChecked == true;
                _settings.RecognizeLayoutFrames = _layoutBox.IsChecked == true;
                _settings.RecognizeExternalReferences = _xrefBox.IsChecked == true;
                if (_sourceModeBox.SelectedIndex >= 0)
                    _settings.SourceMode = (SmartRecognizeFrameSourceMode)_sourceModeBox.SelectedIndex;
                if (!_layerPlaceholderActive)
                    _settings.FrameLayers = _layerText.Text;
                _settings.Save();
                LoadSettingsIntoControls();
            }

            /// <summary>
            /// A chosen layer is added to the layer text and the choice box is cleared for the next.
            /// </summary>
            private void OnLayerChosen()
            {
                if (_isInitializingSettings || _layerChoice.SelectedItem == null) return;
                string current = _layerPlaceholderActive ? "" : _layerText.Text;
                _settings.FrameLayers = SmartRecognizeSettings.NormalizeLayerText(current + "|" + _layerChoice.SelectedItem);
                _settings.Save();
                _isInitializingSettings = true;
                _layerChoice.SelectedIndex = -1;
                _isInitializingSettings = false;
                ShowLayerText(_settings.FrameLayers);
            }

            private void Rerun()
            {
                _settings.Save();
                try
                {
                    _rerunAction?.Invoke(this);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("智能识图失败: " + ex.Message, "智能识图");
                    _rerunButton.IsEnabled = true;
                }
            }

            private static void DoEvents()
            {
                try
                {
                    Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                }
                catch
                {
                }
            }
        }
    }
}
