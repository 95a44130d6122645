/*
 * Carries the settings for one batch plot as a plain property bag: the items to plot, the printer
 * and plot-style paths, the output folder, four margins, a file-name pattern, and the merge and
 * lineweight switches.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace AutoCadAgentPlugin
{
    public class PrintParameters
    {
        public List<PrintItem> Items { get; set; }
        public string PrinterPath { get; set; }
        public string StylePath { get; set; }
        public string OutputDir { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public string FileNamePattern { get; set; }
        public bool MergePdf { get; set; }
        /// <summary>
        /// Nothing here ties this name to MergePdf or checks that it is set.
        /// </summary>
        public string MergePdfFileName { get; set; }
        public bool PrintObjectLineweights { get; set; }
    }
}
