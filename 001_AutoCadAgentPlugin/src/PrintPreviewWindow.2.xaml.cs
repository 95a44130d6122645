/*
 * Steps through a list of PDF files one at a time, opening the current file in the shell's default
 * viewer. The window itself shows the item name, its position, and previous/next buttons. The two
 * lists are parallel and indexed by _currentIndex, so itemNames needs at least as many entries as
 * pdfFiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace AutoCadAgentPlugin
{
    public partial class PrintPreviewWindow : Window
    {
        private System.Collections.Generic.List<string> _pdfFiles;
        private System.Collections.Generic.List<string> _itemNames;
        private int _currentIndex = 0;

        public PrintPreviewWindow(System.Collections.Generic.List<string> pdfFiles, System.Collections.Generic.List<string> itemNames)
        {
            InitializeComponent();
            _pdfFiles = pdfFiles;
            _itemNames = itemNames;

            // With an empty list, no file is opened and the buttons keep the state set in XAML.
            if (_pdfFiles.Count > 0)
            {
                ShowPage(0);
            }
        }

        private void ShowPage(int index)
        {
            if (index < 0 || index >= _pdfFiles.Count) return;
            _currentIndex = index;

            Title = $"打印预览 - {_itemNames[index]} ({index + 1}/{_pdfFiles.Count})";
            TxtInfo.Text = $"{_itemNames[index]} ({index + 1}/{_pdfFiles.Count})";
            // With 3 files, index 0 disables Prev and index 2 disables Next. Each move calls
            // Process.Start again for the newly chosen file.
            BtnPrev.IsEnabled = index > 0;
            BtnNext.IsEnabled = index < _pdfFiles.Count - 1;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _pdfFiles[index],
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failed launch is reported in a message box, but the title and buttons already
                // show the new index.
                MessageBox.Show("打开预览失败: " + ex.Message, "错误");
            }
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0) ShowPage(_currentIndex - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _pdfFiles.Count - 1) ShowPage(_currentIndex + 1);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
