/*
 * Prints each selected frame of the active drawing to its own output file, running one publish
 * engine per sheet, and counts successes and failures. BatchPlotLegacy waits for any running plot,
 * turns off background plotting, records the current layout and view, and switches to model space
 * when any item needs it. Each item is plotted from its own space. For each item it picks a device media through FindMatchingMedia and
 * TryParseMediaSize, turns the frame's four corners into a display-coordinate window fitted to
 * that paper's aspect ratio, and plots it. Afterwards it puts back the view, then the layout, then
 * BACKGROUNDPLOT, and each item's PrintStatus holds its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Holds no state of its own: everything that must survive across sheets lives in locals of
    /// BatchPlotLegacy, and the helpers below are pure lookups or parsers apart from their editor
    /// logging.
    /// </summary>
    public static class LegacyPlotEngine
    {
        /// <summary>
        /// 兼容模式打印（保留完整的图纸尺寸匹配逻辑）
        /// 逐张用 PlotFactory.CreatePublishEngine 打印
        /// </summary>
        public static void BatchPlotLegacy(
            IList<PrintItem> items,
            string printerName,
            string styleSheet,
            string outputDir,
            double marginLeft,
            double marginRight,
            double marginTop,
            double marginBottom,
            Action<PrintItem, string> onProgress)
        {
            // Everything works on the active document, so the caller must run this while the
            // target drawing is the current MDI document.
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var editor = doc.Editor;
            var db = doc.Database;

            // A path ending in .pc3 is reduced to its file name, for example a path ending in
            // Out.pc3 becomes Out.pc3; any other name, such as a system printer, is passed through
            // whole.
            string cadPrinter = System.IO.Path.GetFileName(printerName);
            if (!cadPrinter.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
                cadPrinter = printerName;
            // Only the style sheet's file name is kept; an empty value leaves the layout's own
            // style sheet in place because the setter below is skipped.
            string cadStyle = string.IsNullOrEmpty(styleSheet) ? "" : System.IO.Path.GetFileName(styleSheet);
            // The extension is chosen once from the printer name and used for every sheet in the
            // run.
            string extension = GetExtension(printerName);

            editor.WriteMessage($"\n========================================");
            editor.WriteMessage($"\n[批量打印] 兼容模式 (CAD 2012-2016)");
            editor.WriteMessage($"\n共 {items.Count} 张图纸");
            editor.WriteMessage($"\n打印机: {cadPrinter}");
            editor.WriteMessage($"\n样式: {cadStyle}");
            editor.WriteMessage($"\n输出目录: {outputDir}");
            editor.WriteMessage($"\n========================================\n");

            int success = 0, fail = 0;

            // 等待当前打印任务结束
            editor.WriteMessage("[系统] 等待 PlotFactory...");
            // Polls every 100 ms and blocks the calling thread; the loop has no timeout, so it
            // waits for as long as another plot stays active.
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                System.Threading.Thread.Sleep(100);
            }
            editor.WriteMessage("[系统] PlotFactory 就绪\n");

            // 禁用后台打印（保持同步打印以防止对话框被吞）
            object backgroundPlotOrig = null;
            try
            {
                // The old value is saved before it is forced to 0 so plotting runs in the
                // foreground; if reading fails the saved value stays null and the restore at the
                // end is skipped.
                backgroundPlotOrig = AcApp.GetSystemVariable("BACKGROUNDPLOT");
                AcApp.SetSystemVariable("BACKGROUNDPLOT", 0);
            }
            catch { }  // 兼容模式，无日志

            // 【关键】记录当前布局名称，打印完成后恢复，防止切换到模型空间
            string originalLayoutName = null;

            // 【关键】捕获当前视图，打印完成后恢复
            ViewTableRecord viewCapture = PlotViewNormalizer.Capture(editor);
            try
            {
                var currentLayout = LayoutManager.Current;
                // The layout name is recorded before any switch to model space so it can be
                // restored after all sheets are done.
                originalLayoutName = currentLayout?.CurrentLayout;

                // Model-space items need the Model tab to be current before their views are
                // normalized, so the switch happens once here rather than per sheet.
                bool hasModelSpaceItems = items.Any(i => PlotViewNormalizer.IsModelItem(i));
                
                // 只有模型空间打印项才使用 PlotViewNormalizer
                if (hasModelSpaceItems)
                {
                    var lm = LayoutManager.Current;
                    if (lm != null && !string.Equals(lm.CurrentLayout, "Model", StringComparison.OrdinalIgnoreCase))
                    {
                        lm.CurrentLayout = "Model";
                    }
                    PlotViewNormalizer.PrepareDocumentPlotView(editor);
                }
            }
            catch { }  // 兼容模式，无日志

            // 逐张独立打印
            int index = 0;
            foreach (var item in items)
            {
                // The counter is incremented before the selection check, so the "n/total" shown in
                // messages is the item's position in the whole list, unselected items included.
                var currentIndex = ++index;

                if (!item.IsSelected) { continue; }  // 跳过未选中图纸

                // One progress dialog and one publish engine are created per sheet, so a failure
                // on one sheet cannot leave state behind for the next.
                using (var plotDialog = new PlotProgressDialog(false, 1, true))
                {
                    PlotEngine pe = null;
                    Transaction layoutTr = null;
                    try
                    {
                        editor.WriteMessage($"\n[打印 {currentIndex}/{items.Count}] {item.OutputFileName}");
                        onProgress?.Invoke(item, "打印中");

                        // 构建输出路径
                        string safeName = MakeSafeFileName(item.OutputFileName).Replace(" ", "_");
                        string outputFileName = safeName + extension;
                        string fullOutputPath = System.IO.Path.Combine(outputDir, outputFileName);
                        if (File.Exists(fullOutputPath))
                            File.Delete(fullOutputPath);

                        // 设置图纸尺寸(2步)
                        string pMedia = SheetSize.GetPrinterMediaName(item.SheetSize);
                        // When the size table has no printer name for this sheet size, the raw
                        // size string is used as the search target instead.
                        if (string.IsNullOrEmpty(pMedia)) pMedia = item.SheetSize;

                        // 获取打印区域用于朝向判断
                        double wx1 = Math.Min(item.WindowX1, item.WindowX2);
                        double wy1 = Math.Min(item.WindowY1, item.WindowY2);
                        double wx2 = Math.Max(item.WindowX1, item.WindowX2);
                        double wy2 = Math.Max(item.WindowY1, item.WindowY2);
                        var w = wx2 - wx1;
                        var h = wy2 - wy1;
                        editor.WriteMessage($"  图纸: {pMedia} | {(w >= h ? "横向" : "纵向")}");

                        // 设置进度
                        plotDialog.PlotProgressPos = 0;
                        // Both the plot and the sheet ranges are 0 to 1 because each dialog covers
                        // exactly one sheet.
                        plotDialog.LowerPlotProgressRange = 0;
                        plotDialog.UpperPlotProgressRange = 1;
                        plotDialog.OnBeginPlot();
                        plotDialog.IsVisible = true;
                        plotDialog.OnBeginSheet();
                        plotDialog.LowerSheetProgressRange = 0;
                        plotDialog.UpperSheetProgressRange = 1;

                        // 创建打印引擎
                        pe = PlotFactory.CreatePublishEngine();
                        pe.BeginPlot(plotDialog, null);

                        // Each item plots from its own space: Model, or the layout it lies on.
                        string itemSpace = PlotViewNormalizer.IsModelItem(item) ? "Model" : item.SpaceName;
                        if (!string.IsNullOrWhiteSpace(itemSpace) && !string.Equals(LayoutManager.Current.CurrentLayout, itemSpace, StringComparison.OrdinalIgnoreCase))
                            LayoutManager.Current.CurrentLayout = itemSpace;
                        layoutTr = db.TransactionManager.StartTransaction();
                        var layout = GetCurrentLayout(db);
                        // A fresh PlotSettings is filled from the layout and later passed as an
                        // override, so the changes below apply to this plot only and are not
                        // written into the layout.
                        using (var plSet = new PlotSettings(layout.ModelType))
                        {
                            plSet.CopyFrom(layout);
                            var psv = PlotSettingsValidator.Current;

                            // Step 1: 设置打印机
                            psv.SetPlotConfigurationName(plSet, cadPrinter, null);

                            // Step 2: 查打印机支持的图纸介质列表，匹配最佳图纸名
                            psv.RefreshLists(plSet);
                            var canonicalMedias = psv.GetCanonicalMediaNameList(plSet);

                            var allMediaList = new System.Collections.Generic.List<string>();
                            foreach (string m in canonicalMedias)
                                allMediaList.Add(m);

                            string matchedMedia = FindMatchingMedia(pMedia, psv, plSet, allMediaList, editor);
                            if (string.IsNullOrEmpty(matchedMedia))
                                matchedMedia = allMediaList.Count > 0 ? allMediaList[0] : "";
                            if (string.IsNullOrEmpty(matchedMedia))
                            {
                                editor.WriteMessage($"  [错误] 无法匹配图纸尺寸！\n");
                                item.PrintStatus = "失败";
                                fail++;
                                // Leaving the iteration here still runs the finally block below,
                                // so the engine and dialog are closed and disposed.
                                continue;
                            }
                            // 正确顺序：先设打印机再设图纸
                            psv.SetPlotConfigurationName(plSet, cadPrinter, matchedMedia);
                            // Millimetres keep paper sizes in the same unit as the sizes parsed
                            // from media names.
                            psv.SetPlotPaperUnits(plSet, PlotPaperUnit.Millimeters);

                            // 设置打印样式
                            if (!string.IsNullOrEmpty(cadStyle))
                                psv.SetCurrentStyleSheet(plSet, cadStyle);

                            // Step 3: 坐标转换
                            PlotViewNormalizer.ApplyFramePlotView(item, editor);

                            // The view is read after ApplyFramePlotView has run, so the coordinate
                            // transform below uses the view that call set up.
                            var curView = editor.GetCurrentView();

                            // 图框原始角点（p0左下, p1右下, p3左上）
                            var cp0 = new Autodesk.AutoCAD.Geometry.Point3d(item.FrameP0X, item.FrameP0Y, 0);
                            var cp1 = new Autodesk.AutoCAD.Geometry.Point3d(item.FrameP1X, item.FrameP1Y, 0);
                            var cp3 = new Autodesk.AutoCAD.Geometry.Point3d(item.FrameP3X, item.FrameP3Y, 0);

                            // p2由矩形规则推算：p2 = p1 + (p3 - p0)
                            double adjustUx = cp1.X - cp0.X;
                            double adjustUy = cp1.Y - cp0.Y;
                            double vAdjustVx = cp3.X - cp0.X;
                            double vAdjustVy = cp3.Y - cp0.Y;
                            var cp2 = new Autodesk.AutoCAD.Geometry.Point3d(
                                cp1.X + vAdjustVx,
                                cp1.Y + vAdjustVy,
                                0);

                            var frameOrigin = cp0;
                            // The frame's rotation is taken from the U edge and is only written to
                            // the log.
                            var frameAngle = Math.Atan2(adjustUy, adjustUx);

                            // 裁切边距：沿图框局部 U/V 方向向外扩展
                            if (marginLeft > 0 || marginRight > 0 || marginTop > 0 || marginBottom > 0)
                            {
                                var uDir = (cp1 - cp0).GetNormal();
                                var vDir = (cp3 - cp0).GetNormal();
                                var scale = item.FrameScale;
                                var clipUP_mm = marginLeft * scale;
                                var clipUR_mm = marginRight * scale;
                                var clipVUp_mm = marginTop * scale;
                                var clipVDown_mm = marginBottom * scale;
                                // All four corners are moved so the shape stays a parallelogram
                                // with the same U and V directions.
                                cp0 = cp0 - uDir * clipUP_mm - vDir * clipVDown_mm;
                                cp1 = cp1 + uDir * clipUR_mm - vDir * clipVDown_mm;
                                cp2 = cp2 + uDir * clipUR_mm + vDir * clipVUp_mm;
                                cp3 = cp3 - uDir * clipUP_mm + vDir * clipVUp_mm;
                            }

                            var rawFourCorners = new[] { cp0, cp1, cp2, cp3 };
                            editor.WriteMessage($"     [WCS真实四点] p0(左下)={cp0.X},{cp0.Y}");
                            editor.WriteMessage($"     [WCS真实四点] p1(右下)={cp1.X},{cp1.Y}");
                            editor.WriteMessage($"     [WCS真实四点] p2(右上)={cp2.X},{cp2.Y}");
                            editor.WriteMessage($"     [WCS真实四点] p3(左上)={cp3.X},{cp3.Y}");
                            editor.WriteMessage($"     [WCS真实四点] frameAngle={frameAngle} basePt={frameOrigin.X},{frameOrigin.Y} " +
                                $"p0={cp0.X},{cp0.Y} p1={cp1.X},{cp1.Y} p2={cp2.X},{cp2.Y} p3={cp3.X},{cp3.Y}");

                            // 构建坐标转换矩阵：WCS → DCS
                            Matrix3d legacyViewMat = Matrix3d.PlaneToWorld(curView.ViewDirection);
                            legacyViewMat = Matrix3d.Displacement(curView.Target - Point3d.Origin) * legacyViewMat;
                            legacyViewMat = Matrix3d.Rotation(-curView.ViewTwist, curView.ViewDirection, curView.Target) * legacyViewMat;
                            legacyViewMat = legacyViewMat.Inverse();

                            // 四角转换到 DCS 后取外包矩形作为打印窗口
                            var direct = rawFourCorners.Select(pt => pt.TransformBy(legacyViewMat)).ToArray();
                            var outerMinX = direct.Min(p => p.X);
                            var outerMinY = direct.Min(p => p.Y);
                            var outerMaxX = direct.Max(p => p.X);
                            var outerMaxY = direct.Max(p => p.Y);

                            // 转换后的外包矩形盒
                            double trWindowW = Math.Abs(outerMaxX - outerMinX);
                            double trWindowH = Math.Abs(outerMaxY - outerMinY);
                            
                            // 窗口中心坐标
                            double windowCenterX = (outerMinX + outerMaxX) / 2;
                            double windowCenterY = (outerMinY + outerMaxY) / 2;

                            // 按匹配图纸的长宽比修正窗口宽度
                            var legacyPaperBoxWH = new Autodesk.AutoCAD.DatabaseServices.Extents3d(
                                new Autodesk.AutoCAD.Geometry.Point3d(outerMinX, outerMinY, 0),
                                new Autodesk.AutoCAD.Geometry.Point3d(outerMaxX, outerMaxY, 0));
                            // The comparison is strict, so a square box counts as portrait.
                            bool legacyPaperIsLandscape = (double)legacyPaperBoxWH.MaxPoint.X - legacyPaperBoxWH.MinPoint.X >
                                                    (double)legacyPaperBoxWH.MaxPoint.Y - legacyPaperBoxWH.MinPoint.Y;

                            // 确定图纸规格尺寸
                            double legacyExpectedWidth = 0, legacyExpectedHeight = 0;
                            // If the media name has no parsable size, both values stay 0 and the
                            // ratio becomes 0/0 = NaN; a comparison with NaN is false, so the
                            // window width is then left unchanged.
                            TryParseMediaSize(matchedMedia, out legacyExpectedWidth, out legacyExpectedHeight);
                            double legacyExpectedLong = legacyPaperIsLandscape ? Math.Max(legacyExpectedWidth, legacyExpectedHeight) : Math.Min(legacyExpectedWidth, legacyExpectedHeight);
                            double legacyExpectedShort = legacyPaperIsLandscape ? Math.Min(legacyExpectedWidth, legacyExpectedHeight) : Math.Max(legacyExpectedWidth, legacyExpectedHeight);
                            // Traced: a media that parses to width 841 and height 1189 gives a
                            // ratio of 1189/841 ≈ 1.414 for a landscape box and 841/1189 ≈ 0.707
                            // for a portrait one.
                            double legacyActualCorrectionRatio = legacyExpectedLong / legacyExpectedShort;

                            // The window only grows, in width or height, so the whole box stays
                            // inside; a 1200 by 800 landscape box has ratio 1.5, which differs from
                            // 1.414 by more than 0.001, so its height becomes 1200 / 1.414 ≈ 849.
                            if (Math.Abs(trWindowW / trWindowH - legacyActualCorrectionRatio) > 0.001)
                            {
                                if (trWindowW / trWindowH > legacyActualCorrectionRatio)
                                    trWindowH = trWindowW / legacyActualCorrectionRatio;
                                else
                                    trWindowW = trWindowH * legacyActualCorrectionRatio;
                            }
                            var minX = windowCenterX - trWindowW / 2;
                            var maxX = windowCenterX + trWindowW / 2;
                            var minY = windowCenterY - trWindowH / 2;
                            var maxY = windowCenterY + trWindowH / 2;

                            // The window is in display coordinates, matching the transform above,
                            // and it replaces any window stored in the copied settings.
                            psv.SetPlotWindowArea(plSet, new Autodesk.AutoCAD.DatabaseServices.Extents2d(minX, minY, maxX, maxY));
                            psv.SetPlotType(plSet, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
                            psv.SetPlotCentered(plSet, true);
                            psv.SetUseStandardScale(plSet, true);
                            // Scale-to-fit with centring fills the paper with the window, so the
                            // printed scale depends only on the window size and not on FrameScale.
                            psv.SetStdScaleType(plSet, Autodesk.AutoCAD.DatabaseServices.StdScaleType.ScaleToFit);
                            psv.SetZoomToPaperOnUpdate(plSet, true);
                            // Rotation uses the corrected width: a wider-than-tall window is
                            // turned 90 degrees, and every other window is plotted unrotated.
                            var rot2 = trWindowW > trWindowH
                                ? Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees090
                                : Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000;
                            psv.SetPlotRotation(plSet, rot2);
                            // The lists are refreshed again after the settings change so the
                            // validator sees a consistent state before the plot info is built.
                            psv.RefreshLists(plSet);

                            // 打印线宽与打印样式
                            plSet.PrintLineweights = true;
                            plSet.PlotPlotStyles = true;
                            plSet.DrawViewportsFirst = true;
                            plSet.ShowPlotStyles = true;

                            var plInfo = new PlotInfo();
                            plInfo.Layout = layout.ObjectId;
                            plInfo.OverrideSettings = plSet;
                            var pif = new PlotInfoValidator();
                            // With matching enabled, validation may replace the media with the
                            // device's closest match if the chosen one is not accepted.
                            pif.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                            pif.Validate(plInfo);

                            var pageInfo = new PlotPageInfo();

                            // One copy is plotted to a file at the built path; the Begin/End calls
                            // must run nested in this order for the engine to produce the page.
                            pe.BeginDocument(plInfo, doc.Name, null, 1, true, fullOutputPath);
                            pe.BeginPage(pageInfo, plInfo, true, null);
                            pe.BeginGenerateGraphics(null);
                            pe.EndGenerateGraphics(null);
                            pe.EndPage(null);
                            pe.EndDocument(null);
                            pe.EndPlot(null);
                        }

                        // A sheet counts as a success only if the file exists and is over 1000
                        // bytes, so a missing file or a near-empty one is reported as a failure.
                        if (File.Exists(fullOutputPath) && new FileInfo(fullOutputPath).Length > 1000)
                        {
                            success++;
                            item.PrintStatus = "已完成";
                            editor.WriteMessage($"  -> 成功！");
                        }
                        else
                        {
                            fail++;
                            item.PrintStatus = "失败";
                            editor.WriteMessage($"  -> 失败：文件未生成");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception fails only this sheet; the message and stack trace go to
                        // the command line and the loop moves on to the next item.
                        fail++;
                        item.PrintStatus = "失败";
                        editor.WriteMessage($"\n!!! 错误: {ex.Message}\n{ex.StackTrace}\n");
                    }
                    finally
                    {
                        // 清理打印引擎
                        if (pe != null)
                        {
                            // Runs on every path, including the early continue; each cleanup call
                            // has its own catch so one failing step does not stop the dialog
                            // cleanup below.
                            try { pe.EndPlot(null); } catch { }
                            try { pe.Dispose(); } catch { }
                        }

                        if (layoutTr != null)
                        {
                            try { layoutTr.Commit(); } catch { }
                            try { layoutTr.Dispose(); } catch { }
                        }

                        // 清理 plotDialog
                        if (plotDialog != null)
                        {
                            // The sheet is closed before the plot, matching the order in which
                            // they were opened.
                            try { plotDialog.OnEndSheet(); } catch { }
                            try { plotDialog.OnEndPlot(); } catch { }
                            try { plotDialog.Dispose(); } catch { }
                        }
                    }
                }
            }

            // 恢复原始视图
            PlotViewNormalizer.Restore(editor, viewCapture);

            // 恢复原布局（防止切换到模型空间）
            try
            {
                var lmRestore = LayoutManager.Current;
                // The switch back happens only when a layout name was recorded and differs from
                // the current one, so a run that never left its layout causes no layout change.
                if (lmRestore != null && !string.IsNullOrWhiteSpace(originalLayoutName) &&
                    !string.Equals(lmRestore.CurrentLayout, originalLayoutName, StringComparison.OrdinalIgnoreCase))
                {
                    lmRestore.CurrentLayout = originalLayoutName;
                }
            }
            catch { }

            // 恢复后台打印设置
            try
            {
                // A null saved value means the original could not be read, and the variable is
                // then left at 0.
                if (backgroundPlotOrig != null)
                    AcApp.SetSystemVariable("BACKGROUNDPLOT", backgroundPlotOrig);
            }
            catch { }

            editor.WriteMessage($"\n========================================");
            editor.WriteMessage($"\n[批量打印] 完成");
            // The totals count only selected items that were attempted, so success plus fail can
            // be less than the list's count.
            editor.WriteMessage($"\n成功: {success} | 失败: {fail}");
            editor.WriteMessage($"\n输出目录: {outputDir}");
            editor.WriteMessage($"\n========================================\n");
        }

        #region 辅助方法
        /// <summary>
        /// Searches twice and returns the first media whose size fits the target within 5 mm in
        /// either orientation. Pass one compares canonical names and pass two compares localized
        /// names; it returns an empty string when neither pass finds a match.
        /// </summary>
        static string FindMatchingMedia(string targetMedia, PlotSettingsValidator validator, PlotSettings plSet, System.Collections.Generic.List<string> mediaList, Editor editor)
        {
            editor.WriteMessage($"\n     [调试] 目标图纸尺寸: {targetMedia}");

            // 解析目标图纸的实际尺寸，用于尺寸匹配（偏差阈值 5mm）
            double targetW = 0, targetH = 0;
            // The target size comes from the standard size table; when the name is not in it, both
            // dimensions stay 0 and the size checks below accept any parsable media.
            var sheetInfo = SheetSize.StandardSizes.FirstOrDefault(s => s.Name.Equals(targetMedia, StringComparison.OrdinalIgnoreCase));
            if (sheetInfo != null)
            {
                targetW = sheetInfo.Width;
                targetH = sheetInfo.Height;
                editor.WriteMessage($"     目标尺寸: {targetW}x{targetH}mm ({sheetInfo.Name})");
            }

            // 【第一步】在 canonical 名称列表中精确找 targetMedia
            // 但必须验证其尺寸偏差在可接受范围内（5mm）
            string printerMediaName = SheetSize.GetPrinterMediaName(targetMedia);
            // A name counts as a hit if it equals either the printer media name or the raw target
            // name, compared without regard to case.
            foreach (string m in mediaList)
            {
                // 尝试精确匹配
                if (m.Equals(printerMediaName, StringComparison.OrdinalIgnoreCase) || m.Equals(targetMedia, StringComparison.OrdinalIgnoreCase))
                {
                    editor.WriteMessage($"     [1步] canonical 精确命中: {m}");
                    // 验证尺寸差异是否在可接受范围内
                    double actualW, actualH;
                    if (TryParseMediaSize(m, out actualW, out actualH))
                    {
                        // Traced: target 420 by 297 and a media that parses to 297 by 420 fails
                        // the portrait checks, since |297 − 420| > 5, but passes the landscape
                        // check because the dimensions are swapped, so it is returned.
                        bool portraitMatch = targetW <= 0 || Math.Abs(actualW - targetW) <= 5;
                        bool portraitMatch2 = targetH <= 0 || Math.Abs(actualH - targetH) <= 5;
                        bool landscapeMatch = (targetW <= 0 && targetH <= 0) || // 没有目标信息时，默认接受
                                              (Math.Abs(actualW - targetH) <= 5 && Math.Abs(actualH - targetW) <= 5);
                        if ((portraitMatch && portraitMatch2) || landscapeMatch)
                        {
                            editor.WriteMessage($"     [1步] 尺寸验证通过: {actualW}x{actualH} → 返回 {m}");
                            return m;
                        }
                        else
                        {
                            editor.WriteMessage($"     [1步] 尺寸偏差过大: canonical={actualW}x{actualH} 目标={targetW}x{targetH}");
                            // 继续循环尝试其他匹配
                        }
                    }
                    else
                    {
                        editor.WriteMessage($"     [1步] 尺寸解析失败，跳过: {m}");
                        // In this pass a name whose size cannot be parsed is never returned, so an
                        // unverified canonical name cannot win over a verified one.
                        continue; // 不返回无法解析尺寸的名称
                    }
                }
            }

            // 【第二步】兜底循环：canonical 没命中，回退到本地化名称二次查找
            foreach (string m in mediaList)
            {
                try
                {
                    // The localized name may come back as an array or as a single object, so both
                    // shapes are turned into a string array, with null entries mapped to "".
                    object localeMedia = validator.GetLocaleMediaName(plSet, m);
                    if (localeMedia == null) continue;
                    string[] names;
                    if (localeMedia is object[] arr)
                    {
                        names = Array.ConvertAll(arr, o => o != null ? o.ToString() : "");
                    }
                    else
                    {
                        names = new[] { localeMedia.ToString() };
                    }
                    foreach (string name in names)
                    {
                        if (name.Equals(printerMediaName, StringComparison.OrdinalIgnoreCase) || name.Equals(targetMedia, StringComparison.OrdinalIgnoreCase))
                        {
                            editor.WriteMessage($"     [2步] locale 命中: {name} (canonical={m})");
                            // 验证尺寸差异是否在可接受范围内
                            double parsedW, parsedH;
                            if (TryParseMediaSize(m, out parsedW, out parsedH))
                            {
                                bool p1 = targetW <= 0 || Math.Abs(parsedW - targetW) <= 5;
                                bool p2 = targetH <= 0 || Math.Abs(parsedH - targetH) <= 5;
                                bool l1 = (targetW <= 0 && targetH <= 0) || // 没有目标信息时，默认接受
                                          (Math.Abs(parsedW - targetH) <= 5 && Math.Abs(parsedH - targetW) <= 5);
                                if ((p1 && p2) || l1)
                                {
                                    editor.WriteMessage($"     [2步] 尺寸验证通过: {parsedW}x{parsedH} → 返回 {m}");
                                    return m;
                                }
                                else
                                {
                                    editor.WriteMessage($"     [2步] 尺寸偏差过大: {parsedW}x{parsedH} 目标={targetW}x{targetH}，继续");
                                }
                            }
                            else
                            {
                                // Unlike pass one, a localized hit whose canonical name has no
                                // parsable size is accepted without any size check.
                                editor.WriteMessage($"     [2步] 无法解析尺寸，直接返回: {m}");
                                return m;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error on one media is logged and the search moves on to the next one.
                    editor.WriteMessage($"     GetLocaleMediaName 错误: {ex.Message}");
                }
            }

            editor.WriteMessage($"     未找到匹配");
            return "";
        }

        /// <summary>
        /// Returns true only when both numbers parse as positive values; on any failure both
        /// outputs are 0.
        /// </summary>
        static bool TryParseMediaSize(string mediaName, out double width, out double height)
        {
            // 从介质名称中提取尺寸，如 "ISO_expand_A0_(841.00_x_1189.00_MM)"
            width = height = 0;
            if (string.IsNullOrEmpty(mediaName))
                return false;
            try
            {
                // Matches an opening parenthesis, a number, optional whitespace or underscores, "x",
                // optional whitespace or underscores and a second number, so a name containing
                // "(841 x 1189" yields width 841 and height 1189.
                var m = System.Text.RegularExpressions.Regex.Match(mediaName, @"\((\d+\.?\d*)[\s_]*x[\s_]*(\d+\.?\d*)");
                if (!m.Success) return false;
                double.TryParse(m.Groups[1].Value, out width);
                double.TryParse(m.Groups[2].Value, out height);
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the layout that LayoutManager reports as current and opens it for reading
        /// inside a short transaction.
        /// </summary>
        static Layout GetCurrentLayout(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lm = LayoutManager.Current;
                var layout = (Layout)tr.GetObject(lm.GetLayoutId(lm.CurrentLayout), OpenMode.ForRead);
                tr.Commit();
                return layout;
            }
        }

        static string MakeSafeFileName(string name)
        {
            // A blank name gets a fixed default name, so every sheet still gets a file name.
            if (string.IsNullOrWhiteSpace(name))
                return "未命名";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        static string GetExtension(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
                return ".pdf";

            // Only the file-name part is lower-cased and searched, so folder names in a path have
            // no effect. The order matters: a name containing both "pdf" and "png" yields .pdf,
            // and anything unmatched also falls back to .pdf.
            var lower = Path.GetFileName(printerName).ToLower();
            if (lower.Contains("pdf")) return ".pdf";
            if (lower.Contains("dwf")) return ".dwf";
            if (lower.Contains("png")) return ".png";
            if (lower.Contains("jpg") || lower.Contains("jpeg")) return ".jpg";
            return ".pdf";
        }
        #endregion
    }
}
