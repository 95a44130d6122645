/*
 * Lets the user edit the file name pattern and frame option mode used when splitting drawings. It
 * fills the controls from the values passed in and sets the read-only result properties only when
 * OK is clicked. A blank pattern or mode falls back to the default both when the dialog opens and
 * when it is confirmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AutoCadAgentPlugin
{
    public partial class SplitFileNameSettingsDialog : Window
    {
        /// <summary>
        /// Stays null when the window is closed without pressing OK.
        /// </summary>
        public string FileNamePattern { get; private set; }
        public string FrameOptionMode { get; private set; }

        public SplitFileNameSettingsDialog(string fileNamePattern, string frameOptionMode)
        {
            InitializeComponent();

            CboFrameOptionMode.Items.Add("默认图幅");
            CboFrameOptionMode.Items.Add("浙江图幅");
            CboFrameOptionMode.Items.Add("自定义图幅");

            TxtFileNamePattern.Text = string.IsNullOrWhiteSpace(fileNamePattern)
                ? "{图号}_{图名}_{图幅}"
                : fileNamePattern;
            SelectFrameMode(string.IsNullOrWhiteSpace(frameOptionMode) ? "默认图幅" : frameOptionMode);
        }

        /// <summary>
        /// Compares case-insensitively against the three fixed items; an unknown mode selects index
        /// 0, the default entry.
        /// </summary>
        private void SelectFrameMode(string mode)
        {
            for (int i = 0; i < CboFrameOptionMode.Items.Count; i++)
            {
                if (string.Equals(CboFrameOptionMode.Items[i]?.ToString(), mode, System.StringComparison.OrdinalIgnoreCase))
                {
                    CboFrameOptionMode.SelectedIndex = i;
                    return;
                }
            }
            CboFrameOptionMode.SelectedIndex = 0;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // The pattern is only trimmed; its placeholders are not checked.
            FileNamePattern = string.IsNullOrWhiteSpace(TxtFileNamePattern.Text)
                ? "{图号}_{图名}_{图幅}"
                : TxtFileNamePattern.Text.Trim();
            FrameOptionMode = CboFrameOptionMode.SelectedItem?.ToString() ?? "默认图幅";
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
