/*
 * Checks a printer configuration path chosen in the batch print panel and opens the file with the
 * program Windows associates with it. Each problem is reported in a message box, and the file
 * itself is never changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace AutoCadAgentPlugin
{
    internal static class PlotterConfigEditor
    {
        /// <summary>
        /// 打开当前选中配置对应的 pc3 文件。
        /// 批量打印面板里的“pc3编辑”按钮调用这里，只打开文件，不做自动修改。
        /// </summary>
        public static void OpenForSelectedPc3(string printerPath)
        {
            if (string.IsNullOrWhiteSpace(printerPath))
            {
                MessageBox.Show("请先选择一个打印机配置。", "提示");
                return;
            }

            // Only .pc3 files pass, compared case-insensitively. System printer names have no such
            // extension and stop here.
            if (!printerPath.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("系统打印机无法写入自定义纸张，请选择批量打印PDF或批量打印DWF的 PC3 配置。", "提示");
                return;
            }

            if (!File.Exists(printerPath))
            {
                MessageBox.Show("配置文件不存在： " + printerPath, "错误");
                return;
            }

            try
            {
                // Shell execution opens the file through its file association instead of running
                // it as a program. A missing association or any other failure lands in the catch.
                Process.Start(new ProcessStartInfo
                {
                    FileName = printerPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开配置文件： " + ex.Message, "错误");
            }
        }
    }
}
