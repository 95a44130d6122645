/*
 * Holds plot settings as plain data: PrintParameters describes one print job with its items,
 * printer and style paths, output folder, four margins and a file-name pattern, and
 * PrintSettingsCache keeps the previous values of the same settings.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 打印配置参数模型
    /// </summary>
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
    }

    /// <summary>
    /// 打印设置缓存
    /// </summary>
    public class PrintSettingsCache
    {
        public string LastPrinter { get; set; }

        public string LastStyle { get; set; }

        public string LastOutput { get; set; }

        public double LastMarginLeft { get; set; }

        public double LastMarginRight { get; set; }

        public double LastMarginTop { get; set; }

        public double LastMarginBottom { get; set; }

        public string LastFileNamePattern { get; set; }

        public string LastFrameOptionMode { get; set; }
    }
}
