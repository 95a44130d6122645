/*
 * Previews print items according to the version number returned by CadVersionAdapter. Below 22,
 * the first selected item is plotted through LegacyPlotEngine into a PDF in a temp folder. The
 * newest PDF written since the plot began is then opened with the shell's default handler. At 22
 * or higher, Preview only invokes the callback. The legacy path catches its own exceptions and
 * writes them to the active editor, so onComplete runs after either branch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 预览适配器 - 在 CAD 2016 中使用 PDF 降级方案
    /// </summary>
    public static class PreviewAdapter
    {
        public static void Preview(List<PrintItem> items, Action onComplete = null)
        {
            int version = CadVersionAdapter.GetCurrentVersion();
            if (version >= 22)
            {
                onComplete?.Invoke();
            }
            else
            {
                // CAD 2012-2016 使用 PDF 降级方案
                PreviewLegacy(items);
                // Runs even when no item was selected or the plot failed, because PreviewLegacy
                // returns normally in those cases.
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// CAD 2016 及旧版本的预览实现:生成 PDF 并调用系统默认 PDF 查看器
        /// </summary>
        private static void PreviewLegacy(List<PrintItem> items)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n[预览] PDF 降级方案 (CAD 2012-2016)");

            try
            {
                // 使用临时目录
                string tempDir = Path.Combine(Path.GetTempPath(), "AutoCadAgentPlugin", "Preview");
                // CreateDirectory does nothing if the folder already exists, so repeated previews
                // reuse it and earlier PDFs remain there.
                Directory.CreateDirectory(tempDir);

                // 选择一个项目预览
                var item = items.FirstOrDefault(i => i.IsSelected);
                if (item == null)
                {
                    ed?.WriteMessage("\n没有选中的图纸");
                    return;
                }

                // 打印到临时 PDF
                string tempPdfPath = Path.Combine(tempDir,
                    $"Preview_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                // Taken before plotting so the search below counts only files written at or after
                // this moment and skips PDFs left by earlier previews.
                DateTime plotStart = DateTime.Now;
                // All four margins are zero and the status callback is a no-op, so only the one
                // chosen item is plotted, with no progress reporting.
                LegacyPlotEngine.BatchPlotLegacy(
                    new List<PrintItem> { item },
                    "DWG To PDF.pc3",
                    "acad.ctb",
                    tempDir,
                    0, 0, 0, 0,
                    (it, status) => { }
                );

                // 找到生成的 PDF
                var pdfFiles = Directory.GetFiles(tempDir, "*.pdf")
                    .Where(f => File.GetLastWriteTime(f) >= plotStart)
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .Take(1)
                    .ToList();

                // If the plot wrote no new PDF, the method ends quietly without a message.
                if (pdfFiles.Count > 0)
                {
                    ed?.WriteMessage($"\n正在打开预览: {pdfFiles[0]}");
                    Process.Start(new ProcessStartInfo(pdfFiles[0]) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\n预览失败: {ex.Message}");
            }
        }
    }
}
