/*
 * Steps through a list of PDF files paired by position with display names, opening each one in the
 * default external viewer as it becomes current. The window itself shows only the name, the
 * position and the navigation buttons, and _currentIndex is the state the buttons move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace AutoCadAgentPlugin
{
    public partial class PrintPreviewWindow : Window
    {
        private List<string> _pdfFiles;
        private List<string> _itemNames;
        private int _currentIndex;

        /// <summary>
        /// Both lists are indexed together, so itemNames needs at least as many entries as
        /// pdfFiles. With no files nothing is shown, and the buttons do nothing because their
        /// guards fail at index 0.
        /// </summary>
        public PrintPreviewWindow(List<string> pdfFiles, List<string> itemNames)
        {
            InitializeComponent();
            _pdfFiles = pdfFiles;
            _itemNames = itemNames;
            if (_pdfFiles.Count > 0)
            {
                ShowPage(0);
            }
        }

        private void ShowPage(int index)
        {
            if (index < 0 || index >= _pdfFiles.Count) return;
            _currentIndex = index;

            // Position is shown 1-based: index 0 of 3 files reads (1/3).
            Title = $"打印预览 - {_itemNames[index]} ({index + 1}/{_pdfFiles.Count})";
            TxtInfo.Text = $"{_itemNames[index]} ({index + 1}/{_pdfFiles.Count})";
            BtnPrev.IsEnabled = index > 0;
            BtnNext.IsEnabled = index < _pdfFiles.Count - 1;

            // 用默认程序打开PDF
            try
            {
                // Each page change starts a new viewer process, and earlier ones stay open.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _pdfFiles[index],
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The title, text and buttons are already updated when opening fails, so the
                // window still moves to the failed page.
                MessageBox.Show($"打开预览失败: {ex.Message}", "错误");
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
