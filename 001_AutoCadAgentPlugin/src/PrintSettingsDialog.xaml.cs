/*
 * Edits four margins and an output file-name pattern as text. The values reach the public
 * properties only through ApplyCurrentValues. That method runs on OK, and also in OnClosing when
 * OK was not used, so closing the window any other way still applies the values and sets
 * DialogResult to true. Two further buttons pass frame-configuration work to
 * FrameOptionConfigManager and show any error in a message box.
 */
using System;
using System.Windows;

namespace AutoCadAgentPlugin
{
    public partial class PrintSettingsDialog : Window
    {
        /// <summary>
        /// Set only by OK, so OnClosing does not parse and apply the fields a second time.
        /// </summary>
        private bool _accepted = false;

        /// <summary>
        /// 边距（单位：毫米）
        /// </summary>
        public double MarginLeft { get; private set; }
        public double MarginRight { get; private set; }
        public double MarginTop { get; private set; }
        public double MarginBottom { get; private set; }

        /// <summary>
        /// 输出文件名模板（可用占位符：{图号} {图名} {图幅}）
        /// </summary>
        public string FileNamePattern { get; private set; } = "{图号}_{图名}_{图幅}";

        public PrintSettingsDialog(double left, double right, double top, double bottom, string pattern = "")
        {
            InitializeComponent();
            // F1 shows one decimal, so 5 appears as 5.0; ApplyCurrentValues parses it back with
            // the same current culture.
            TxtMarginLeft.Text = left.ToString("F1");
            TxtMarginRight.Text = right.ToString("F1");
            TxtMarginTop.Text = top.ToString("F1");
            TxtMarginBottom.Text = bottom.ToString("F1");
            TxtFileNamePattern.Text = string.IsNullOrEmpty(pattern) ? "{图号}_{图名}_{图幅}" : pattern;
        }

        /// <summary>
        /// Worked example: text abc fails to parse and becomes 0; text -3 parses to -3 and is then
        /// clamped to 0 below.
        /// </summary>
        private void ApplyCurrentValues()
        {
            // 解析边距（解析失败默认为 0）
            if (double.TryParse(TxtMarginLeft.Text, out double left))
                MarginLeft = left;
            else
                MarginLeft = 0;

            if (double.TryParse(TxtMarginRight.Text, out double right))
                MarginRight = right;
            else
                MarginRight = 0;

            if (double.TryParse(TxtMarginTop.Text, out double top))
                MarginTop = top;
            else
                MarginTop = 0;

            if (double.TryParse(TxtMarginBottom.Text, out double bottom))
                MarginBottom = bottom;
            else
                MarginBottom = 0;

            // 确保边距非负
            if (MarginLeft < 0) MarginLeft = 0;
            if (MarginRight < 0) MarginRight = 0;
            if (MarginTop < 0) MarginTop = 0;
            if (MarginBottom < 0) MarginBottom = 0;

            // Trimmed first, so a pattern made only of spaces falls back to the default on the
            // next line.
            FileNamePattern = (TxtFileNamePattern.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(FileNamePattern))
                FileNamePattern = "{图号}_{图名}_{图幅}";
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            ApplyCurrentValues();
            _accepted = true;
            DialogResult = true;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Reached for any close other than OK, such as the title-bar button. The values are
            // still applied and reported as accepted.
            if (!_accepted)
            {
                ApplyCurrentValues();
                DialogResult = true;
            }

            base.OnClosing(e);
        }

        private void BtnFrameConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exceptions are shown as a warning box instead of propagating out of the click
                // handler.
                FrameOptionConfigManager.OpenConfigFile();
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开图幅配置失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnResetFrameConfig_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the frame configuration unchanged.
            if (MessageBox.Show("确定将图幅配置恢复为默认内容吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                FrameOptionConfigManager.ResetToDefault();
                MessageBox.Show("图幅配置已恢复默认。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("恢复默认失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
