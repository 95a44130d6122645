/*
 * Previews the first selected sheet by plotting it to a PDF in a temp folder and opening that file
 * with the system's default viewer, writing messages to the active document's command line. When
 * CadVersionAdapter reports version 22 or above, no preview is made and only the completion
 * callback runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace AutoCadAgentPlugin
{
    public static class PreviewAdapter
    {
        /// <summary>
        /// onComplete runs after PreviewLegacy returns in every case, including an empty selection
        /// or a failure, because PreviewLegacy handles its own exceptions.
        /// </summary>
        public static void Preview(List<PrintItem> items, Action onComplete = null)
        {
            if (CadVersionAdapter.GetCurrentVersion() >= 22)
            {
                if (onComplete != null) onComplete();
            }
            else
            {
                PreviewLegacy(items);
                if (onComplete != null) onComplete();
            }
        }

        /// <summary>
        /// PDF 降级方案：CAD 2012-2016 使用 PDF 打印 + 外部阅读器预览
        /// </summary>
        private static void PreviewLegacy(List<PrintItem> items)
        {
            // The editor is null when no document is open; every message is guarded, so output is
            // then skipped.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n[预览] PDF 降级方案 (CAD 2012-2016)");

            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "AutoCadAgentPlugin", "Preview");
                Directory.CreateDirectory(tempDir);

                // 只预览选中的图纸
                var selectedItems = items.Where(i => i.IsSelected).ToList();
                if (selectedItems.Count == 0)
                {
                    ed?.WriteMessage("\n没有选中的图纸");
                    return;
                }

                // 预览第一个选中的图纸
                var previewItem = selectedItems[0];

                // 使用 LegacyPlotEngine 生成 PDF
                var previewItems = new List<PrintItem> { previewItem };
                DateTime plotStart = DateTime.Now;
                // Only one item is passed, and per-item status reports are discarded.
                LegacyPlotEngine.BatchPlotLegacy(
                    previewItems,
                    "DWG To PDF.pc3",
                    "acad.ctb",
                    tempDir,
                    0, 0, 0, 0,
                    (item, status) => { }
                );

                // 找到生成的 PDF 并打开
                var generatedPdfs = Directory.GetFiles(tempDir, "*.pdf")
                    .Where(f => File.GetLastWriteTime(f) >= plotStart)
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .Take(1)
                    .ToList();

                if (generatedPdfs.Count > 0)
                {
                    ed?.WriteMessage($"\n正在打开预览: {generatedPdfs[0]}");
                    // Shell execution opens the file with whatever application is associated with
                    // PDF.
                    Process.Start(new ProcessStartInfo(generatedPdfs[0]) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\n预览失败: {ex.Message}");
            }
        }
    }
}
