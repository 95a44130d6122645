/*
 * Shows a modal window that collects four print margins, a file-name pattern and a frame option
 * mode, and hands them back through read-only properties. The constructor fills the controls from
 * its arguments, but a JSON file in the user's application-data folder overrides them when it can
 * be read. ApplyCurrentValues turns the control text into the public properties. SaveDialogCache
 * then writes those properties back to the same file, so it must run after ApplyCurrentValues. The
 * OK button and every other way of closing the window both go through this apply-and-save path and
 * set DialogResult to true.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Net = Newtonsoft.Json;
using Form = System.Windows.Forms;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 批量打印设置窗口：边距 + 文件名规则 + 图框选项
    /// </summary>
    public partial class MultiFilePrintSettingsDialog : System.Windows.Window
    {
        /// <summary>
        /// Margins are filled only by ApplyCurrentValues through ReadMargin, so each is
        /// non-negative and stays 0 until the dialog is applied.
        /// </summary>
        public double MarginLeft { get; private set; }
        public double MarginRight { get; private set; }
        public double MarginTop { get; private set; }
        public double MarginBottom { get; private set; }
        /// <summary>
        /// This initial value is what callers see until ApplyCurrentValues runs; the text box
        /// content is not copied here before then.
        /// </summary>
        public string FileNamePattern { get; private set; } = "{图号}_{图名}_{图幅}";
        public string FrameOptionMode { get; private set; } = "默认图幅";
        private const string DefaultFileNamePattern = "{图号}_{图名}_{图幅}";
        /// <summary>
        /// Set only by the OK button, so OnClosing can tell an OK close from the window's close box
        /// and skip applying and saving a second time.
        /// </summary>
        private bool _accepted;

        /// <summary>
        /// Cached values take priority over the arguments: margins are taken from the cache
        /// unconditionally, while the pattern and mode are taken only when the cached text is not
        /// blank.
        /// </summary>
        public MultiFilePrintSettingsDialog(
            double left,
            double right,
            double top,
            double bottom,
            string pattern,
            string frameOptionMode)
        {
            InitializeComponent();

            var cache = LoadDialogCache();
            if (cache != null)
            {
                // If the file lacked a margin key, Json.NET leaves that property at 0, and 0
                // overwrites the argument.
                left = cache.MarginLeft;
                right = cache.MarginRight;
                top = cache.MarginTop;
                bottom = cache.MarginBottom;
                if (!string.IsNullOrWhiteSpace(cache.FileNamePattern))
                    pattern = cache.FileNamePattern;
                if (!string.IsNullOrWhiteSpace(cache.FrameOptionMode))
                    frameOptionMode = cache.FrameOptionMode;
            }

            // F1 shows one decimal place, e.g. a margin of 5 appears as 5.0.
            TxtMarginLeft.Text = left.ToString("F1");
            TxtMarginRight.Text = right.ToString("F1");
            TxtMarginTop.Text = top.ToString("F1");
            TxtMarginBottom.Text = bottom.ToString("F1");

            TxtFileNamePattern.Text = string.IsNullOrWhiteSpace(pattern)
                ? DefaultFileNamePattern
                : pattern;

            // The modes are added as plain strings, so assigning SelectedItem below selects by
            // string equality.
            CboFrameOptionMode.Items.Add("默认图幅");
            CboFrameOptionMode.Items.Add("浙江图幅");
            CboFrameOptionMode.Items.Add("自定义图幅");

            var mode = string.IsNullOrWhiteSpace(frameOptionMode)
                ? "默认图幅"
                : frameOptionMode;

            // A cached or passed mode that matches none of the three entries leaves SelectedIndex
            // at -1, so the first entry is selected instead.
            CboFrameOptionMode.SelectedItem = mode;
            if (CboFrameOptionMode.SelectedIndex < 0)
                CboFrameOptionMode.SelectedItem = "默认图幅";
        }

        /// <summary>
        /// Copies the controls into the public properties; a blank pattern and a missing selection
        /// each fall back to their defaults.
        /// </summary>
        private void ApplyCurrentValues()
        {
            MarginLeft = ReadMargin(TxtMarginLeft.Text);
            MarginRight = ReadMargin(TxtMarginRight.Text);
            MarginTop = ReadMargin(TxtMarginTop.Text);
            MarginBottom = ReadMargin(TxtMarginBottom.Text);
            // The text is trimmed before the emptiness test, so a pattern made only of spaces
            // becomes the default.
            FileNamePattern = (TxtFileNamePattern.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(FileNamePattern))
                FileNamePattern = DefaultFileNamePattern;
            FrameOptionMode = CboFrameOptionMode.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(FrameOptionMode))
                FrameOptionMode = "默认图幅";
        }

        /// <summary>
        /// Parses with the current culture; e.g. "-3" and "abc" both give 0, while a valid positive
        /// number is kept as is.
        /// </summary>
        private static double ReadMargin(string text)
        {
            double value;
            if (!double.TryParse(text, out value) || value < 0)
                value = 0;
            return value;
        }

        /// <summary>
        /// Apply comes before Save because SaveDialogCache reads the public properties, not the
        /// controls.
        /// </summary>
        private void BtnOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplyCurrentValues();
            SaveDialogCache();
            // The flag is set before Close, so the OnClosing that Close triggers skips its own
            // apply-and-save.
            _accepted = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Runs for every close, including the one started by the OK button, which the flag lets
        /// through unchanged.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_accepted)
            {
                // 关闭按钮也按“暂时保存”处理，避免用户改了边距却什么都没带回来。
                ApplyCurrentValues();
                SaveDialogCache();
                DialogResult = true;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// An error while opening the frame configuration is shown as a warning and does not leave
        /// the click handler.
        /// </summary>
        private void BtnFrameConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                FrameOptionConfigManager.OpenConfigFile();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "打开图幅配置失败: " + ex.Message,
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }


        private void BtnResetFrameConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 二次确认，避免误操作覆盖自定义配置
            var result = System.Windows.MessageBox.Show(
                "确定将图幅配置恢复为默认内容吗?",
                "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // Success and failure are both reported; the reset does not change the mode currently
            // selected in this dialog.
            try
            {
                FrameOptionConfigManager.ResetToDefault();
                System.Windows.MessageBox.Show(
                    "图幅配置已恢复默认。",
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "恢复默认失败: " + ex.Message,
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        #region 缓存

        /// <summary>
        /// Only builds the path; SaveDialogCache creates the folder before writing.
        /// </summary>
        private static string GetDialogCacheFile()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dir = System.IO.Path.Combine(appData, "AutoCadAgentPlugin");
            return System.IO.Path.Combine(dir, "multi_file_print_dialog_settings.json");
        }

        /// <summary>
        /// A missing file and any read or parse error both yield null, which the constructor treats
        /// as having no saved values.
        /// </summary>
        private static MultiFilePrintSettingsDialogCache LoadDialogCache()
        {
            try
            {
                var file = GetDialogCacheFile();
                if (!System.IO.File.Exists(file))
                    return null;
                var json = System.IO.File.ReadAllText(file);
                return Net.JsonConvert.DeserializeObject<MultiFilePrintSettingsDialogCache>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the whole cache as indented JSON, replacing the earlier file; any error is
        /// ignored, so the close goes on even when writing fails.
        /// </summary>
        private void SaveDialogCache()
        {
            try
            {
                var file = GetDialogCacheFile();
                var dir = Path.GetDirectoryName(file);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                var cache = new MultiFilePrintSettingsDialogCache
                {
                    MarginLeft = MarginLeft,
                    MarginRight = MarginRight,
                    MarginTop = MarginTop,
                    MarginBottom = MarginBottom,
                    FileNamePattern = FileNamePattern,
                    FrameOptionMode = FrameOptionMode
                };

                var json = Net.JsonConvert.SerializeObject(cache, Net.Formatting.Indented);
                System.IO.File.WriteAllText(file, json);
            }
            catch
            {
            }
        }

        #endregion
    }

    /// <summary>
    /// Shape of the JSON file: its property names are the keys written and read, so renaming one
    /// loses that value from files already saved.
    /// </summary>
    internal class MultiFilePrintSettingsDialogCache
    {
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public string FileNamePattern { get; set; }
        public string FrameOptionMode { get; set; }
    }
}
