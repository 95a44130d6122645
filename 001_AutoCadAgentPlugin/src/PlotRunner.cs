/*
 * Plots a batch of drawing frames through the AutoCAD publish engine, one plot job per item, and
 * can join the resulting PDFs into one file with iTextSharp. BatchPlot saves BACKGROUNDPLOT, the
 * current layout and the view, and waits for the plot engine to go idle. It then walks the items
 * grouped by space and builds plot settings for each: the device, a media matched from the PC3
 * custom sizes, a window taken from the frame corners plus margins, a rotation and scale to fit.
 * An item counts as plotted only if a file over 1000 bytes is found afterwards. When merging,
 * pages go to a temporary folder first and items move from "待合并" to "已完成" only after MergePdfFiles
 * succeeds. The saved layout, view and system variable are put back at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin {
    /// <summary>
    /// Holds no fields, so all run state lives in BatchPlot's locals and in the AutoCAD document,
    /// layout and system variables it changes and restores.
    /// </summary>
    public static class PlotRunner {
        /// <summary>
        /// Plots every item of the active document to its own file named from OutputFileName.
        /// Margins are in millimetres and are converted to drawing units per item through
        /// FrameScale. onProgress is called once per item, before its plot starts, and may be null.
        /// </summary>
        public static void BatchPlot(IList<PrintItem> items, string printerName, string styleSheet, string outputDir,
                                      double marginLeft, double marginRight, double marginTop, double marginBottom,
                                      bool mergePdf, string mergePdfFileName, bool printObjectLineweights,
                                      Action<PrintItem, string> onProgress) {
            // Returns before any system variable, layout or view has been touched, so there is
            // nothing to restore on this path.
            if (!IntegrityManager.DemandValidForProtectedAction("打印核心流程")) {
                return;
            }
            
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // For a configuration path such as "C:\cfg\Plot.pc3", only "Plot.pc3" is passed to the
            // validator. Any name not ending in .pc3, such as a system printer, is used as given.
            string deviceName = System.IO.Path.GetFileName(printerName);
            if (!deviceName.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase)) {
                deviceName = printerName;
            }

            // Only the file name of the plot style table is used, so a full path and a bare name
            // give the same setting; an empty value leaves the layout's style table alone.
            string pltStyleName = "";
            if (!string.IsNullOrEmpty(styleSheet)) {
                pltStyleName = System.IO.Path.GetFileName(styleSheet);
            }

            string ext = GetExtension(printerName);
            // Merging applies only when the device gives PDF output; with mergePdf set and a PNG
            // device, files go straight to outputDir and the merge step is skipped.
            bool mergeRequested = mergePdf && string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase);
            string plotOutputDir = outputDir;
            if (!string.IsNullOrWhiteSpace(outputDir)) {
                System.IO.Directory.CreateDirectory(outputDir);
            }

            // Computed even when no merge is requested; NormalizeMergePdfFileName always returns a
            // non-empty base name, so the path always ends in ".pdf".
            string mergedOutPath = System.IO.Path.Combine(
                outputDir,
                NormalizeMergePdfFileName(mergePdfFileName, doc.Name) + ".pdf");
            string mergeWorkDir = null;
            var mergeSources = new List<string>();

            // Each run gets its own GUID-named folder under the temp path, so single pages from
            // different runs cannot mix. The folder is deleted after the merge step whether it
            // succeeds or fails.
            if (mergeRequested) {
                mergeWorkDir = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "AutoCadAgentPlugin",
                    "merge-pdf",
                    Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(mergeWorkDir);
                plotOutputDir = mergeWorkDir;
            }

            // failed also counts a merge failure, so it can exceed the number of items by one.
            int success = 0;
            int failed = 0;
            int total = 0;

            // 保存原始 BACKGROUNDPLOT 系统变量
            object originalBackgroundPlot = null;
            try {
                // Left null when the read fails, and the restore at the end is then skipped, so
                // the variable is never set to a value that was not read.
                originalBackgroundPlot = Application.GetSystemVariable("BACKGROUNDPLOT");
            } catch { }

            // 禁用后台打印模式，确保打印后台进程同步
            try {
                Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            } catch (Exception) { }

            // 等待打印引擎完全就绪（上一个打印可能仍在进行）
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) {
                // Polls every 100 ms and blocks the command until the engine reports NotPlotting.
                Thread.Sleep(100);
            }

            string originalLayout = null;
            ViewTableRecord originalView = null;
            try {
                // The layout and view are captured before any switch so the final restore returns
                // to them. If this block throws, originalLayout may stay null and the layout
                // restore is skipped.
                var layoutMgrBefore = LayoutManager.Current;
                originalLayout = layoutMgrBefore?.CurrentLayout;
                originalView = PlotViewNormalizer.Capture(ed);

                // 模型图框统一切到模型空间，再按 Frame P0/P1/P3 重建打印 View。
                if (items.Any(PlotViewNormalizer.IsModelItem)) {
                    var layoutMgr = LayoutManager.Current;
                    if (layoutMgr != null && !string.Equals(layoutMgr.CurrentLayout, "Model", StringComparison.OrdinalIgnoreCase)) {
                        layoutMgr.CurrentLayout = "Model";
                    }
                    PlotViewNormalizer.PrepareDocumentPlotView(ed);
                }
            } catch {
            }

            // Items come in space groups starting with the layout that was current before the
            // switch to Model, which cuts down layout switches.
            foreach (var item in EnumerateItemsBySpace(items, originalLayout)) {
                total++;
                PlotProgressDialog ppd = null;
                PlotEngine pe = null;
                try {
                    // 使用非模态进度对话框，确保打印引擎能同步运行
                    ppd = new PlotProgressDialog(false, 1, true);
                    ppd.PlotProgressPos = 0;
                    ppd.LowerPlotProgressRange = 0;
                    ppd.UpperPlotProgressRange = 1;
                    ppd.OnBeginPlot();
                    ppd.IsVisible = true;
                    ppd.OnBeginSheet();
                    ppd.LowerSheetProgressRange = 0;
                    ppd.UpperSheetProgressRange = 1;

                    // A fresh publish engine per item; the finally below ends and disposes it
                    // before the next item creates its own.
                    pe = PlotFactory.CreatePublishEngine();
                    if (pe == null) {
                        failed++;
                        item.PrintStatus = "失败";
                        // The continue still runs the finally, so the progress dialog is closed
                        // for this item too.
                        continue;
                    }
                    pe.BeginPlot(ppd, null);

                    // 修复纸张尺寸名称，尝试多种格式匹配
                    string mediaName = SheetSize.GetPrinterMediaName(item.SheetSize);
                    if (string.IsNullOrEmpty(mediaName)) {
                        mediaName = item.SheetSize;
                    }

                    // 使用图名作为文件名，替换特殊字符
                    string safeOutputName = MakeSafeFileName(item.OutputFileName).Replace(" ", "_");
                    string fileName = safeOutputName + ext;
                    string outputPath = System.IO.Path.Combine(plotOutputDir, fileName);

                    double minX = Math.Min(item.WindowX1, item.WindowX2);
                    double minY = Math.Min(item.WindowY1, item.WindowY2);
                    double maxX = Math.Max(item.WindowX1, item.WindowX2);
                    double maxY = Math.Max(item.WindowY1, item.WindowY2);
                    double winWidth = maxX - minX;
                    double winHeight = maxY - minY;

                    if (onProgress != null) onProgress(item, "打印中");

                    // This inner try turns any failure in building settings or plotting into a
                    // failed status for this item only, so the batch goes on with the next item.
                    try {
                        var layoutMgr = LayoutManager.Current;
                        // The switch must come before GetCurrentLayout, which reads whichever
                        // layout is current at that moment; a failed switch throws and fails the
                        // item.
                        SwitchToItemSpace(item, layoutMgr, ed);
                        PlotViewNormalizer.ApplyFramePlotView(item, ed);
                        // The settings are a copy of the layout's own. They are passed later as
                        // OverrideSettings, so the changes below apply to this plot and are not
                        // written into the layout.
                        PlotSettings ps;
                        ObjectId layoutId;
                        using (var layoutTr = db.TransactionManager.StartTransaction()) {
                            var layout = GetCurrentLayout(db);
                            layoutId = layout.Id;
                            ps = new PlotSettings(layout.ModelType);
                            ps.CopyFrom(layout);
                            layoutTr.Commit();
                        }
                        var psv = PlotSettingsValidator.Current;

                        // The device is set first with no media, and RefreshLists then reloads the
                        // media lists for that device before any media is matched or set.
                        psv.SetPlotConfigurationName(ps, deviceName, null);
                        psv.RefreshLists(ps);

                        // 查找匹配的图源名称，返回匹配层级用于后续放宽策略
                        var canonicalList = psv.GetCanonicalMediaNameList(ps);
                        var canonicalNames = new List<string>();
                        foreach (string name in canonicalList) {
                            canonicalNames.Add(name);
                        }
                        
                        // 从 PC3 文件中读取所有自定义纸张尺寸定义
                        var pc3CustomSizes = GetCustomPaperSizesFromPC3(printerName, ed);

                        string matchLayer = "";
                        // The target is the item's PrintWidth and PrintHeight in millimetres,
                        // compared with the PC3 page sizes.
                        string matchedMedia = FindMatchingMedia(mediaName, psv, ps, canonicalNames, 
                            item.PrintWidth, item.PrintHeight, item.PrintWidth >= item.PrintHeight, ed, pc3CustomSizes, out matchLayer);

                        // 没有找到匹配的纸张时保留原始纸张名称
                        if (!string.IsNullOrEmpty(matchedMedia)) {
                            mediaName = matchedMedia;
                        }

                        // The device is set again, now with the final media name; an unmatched
                        // name keeps the SheetSize-derived value.
                        psv.SetPlotConfigurationName(ps, deviceName, mediaName);

                        if (!string.IsNullOrEmpty(pltStyleName)) {
                            psv.SetCurrentStyleSheet(ps, pltStyleName);
                        }

                        psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);

                        var origView = ed.GetCurrentView();
                        double origMinX = minX, origMinY = minY, origMaxX = maxX, origMaxY = maxY;
                        
                        var p0 = new Point3d(item.FrameP0X, item.FrameP0Y, 0);
                        var p1 = new Point3d(item.FrameP1X, item.FrameP1Y, 0);
                        var p3 = new Point3d(item.FrameP3X, item.FrameP3Y, 0);
                        
                        // P0→P1 方向（图框底边方向）
                        double edgeX = p1.X - p0.X;
                        double edgeY = p1.Y - p0.Y;
                        // P0→P3 方向（图框侧边方向）
                        double sideX = p3.X - p0.X;
                        double sideY = p3.Y - p0.Y;
                        
                        // 图框第四个角点
                        var p2 = new Point3d(p1.X + sideX, p1.Y + sideY, 0);
                        var frameBaseOrigin = p0;

                        // 旋转角度：P0→P1 方向需要与 X 轴对齐
                        double rotAngle = -Math.Atan2(edgeY, edgeX);

                        // 页边距（单位 mm，等比例缩放到 CAD 坐标系）
                        // 根据图框实际缩放比例将边距从 mm 转为 CAD 坐标
                        if (marginLeft > 0 || marginRight > 0 || marginTop > 0 || marginBottom > 0) {
                            // Each corner moves outward along the frame's own unit axes, so
                            // margins follow a rotated frame. With FrameScale 100 and a 5 mm left
                            // margin, P0 and P3 move 500 units against the bottom edge direction.
                            var xDir = (p1 - p0).GetNormal();
                            var yDir = (p3 - p0).GetNormal();
                            double frameScale = item.FrameScale;
                            double mLeft_cad = marginLeft * frameScale;
                            double mRight_cad = marginRight * frameScale;
                            double mTop_cad = marginTop * frameScale;
                            double mBottom_cad = marginBottom * frameScale;
                            p0 = p0 - xDir * mLeft_cad - yDir * mBottom_cad;
                            p1 = p1 + xDir * mRight_cad - yDir * mBottom_cad;
                            p2 = p2 + xDir * mRight_cad + yDir * mTop_cad;
                            p3 = p3 - xDir * mLeft_cad + yDir * mTop_cad;
                        }

                        var basePts = new Point3d[] { p0, p1, p2, p3 };

                        // ✅ genPlotWindow: 考虑 ViewTwist 的影响

                        // 先构建"以 Target 为中心、quaternion 对齐"的变换矩阵
                        // 默认 worldToPlane = Matrix3d.WorldToPlane(viewDir) 会把 viewDir 投影到 plane 上
                        // 导致 WorldAligned 方向不正确
                        var viewMat = Matrix3d.PlaneToWorld(origView.ViewDirection);
                        viewMat = Matrix3d.Displacement(origView.Target - Point3d.Origin) * viewMat;
                        viewMat = Matrix3d.Rotation(
                            -origView.ViewTwist, origView.ViewDirection, origView.Target
                        ) * viewMat;
                        viewMat = viewMat.Inverse();

                        double ptsMinX, ptsMinY, ptsMaxX, ptsMaxY;
                        double drawWidth, drawHeight;
                        double frameWidth, frameHeight;
                        double frameCx, frameCy;

                        // 直接映射图框 4 个角点到 View 坐标系，取轴对齐包围盒
                        var tPts = basePts.Select(pt => pt.TransformBy(viewMat)).ToArray();
                        ptsMinX = tPts.Min(p => p.X);
                        ptsMinY = tPts.Min(p => p.Y);
                        ptsMaxX = tPts.Max(p => p.X);
                        ptsMaxY = tPts.Max(p => p.Y);
                        drawWidth = Math.Abs(ptsMaxX - ptsMinX);
                        drawHeight = Math.Abs(ptsMaxY - ptsMinY);
                        frameWidth = drawWidth;
                        frameHeight = drawHeight;
                        frameCx = (ptsMinX + ptsMaxX) / 2;
                        frameCy = (ptsMinY + ptsMaxY) / 2;

                        double mediaW = 0, mediaH = 0;
                        TryParseMediaSize(mediaName, out mediaW, out mediaH);
                        bool isFrameLandscape = drawWidth > drawHeight;
                        // A landscape frame pairs its longer side with the media's longer side. If
                        // the media name cannot be parsed, both sizes stay 0, the ratio is NaN, the
                        // comparison below is false and the window is left as drawn.
                        double mediaMax = isFrameLandscape ? Math.Max(mediaW, mediaH) : Math.Min(mediaW, mediaH);
                        double mediaMin = isFrameLandscape ? Math.Min(mediaW, mediaH) : Math.Max(mediaW, mediaH);
                        double mediaRatio = mediaMax / mediaMin;
                        double drawRatio = drawWidth / drawHeight;
                        double winW = drawWidth, winH = drawHeight;
                        // The window is only enlarged, in width or height, to match the media's
                        // aspect ratio. A 900 x 594 frame on 297 x 420 media gives a ratio of about
                        // 1.414, so the height becomes about 636 and the width stays 900.
                        if (Math.Abs(drawRatio - mediaRatio) > 0.001) {
                            if (drawRatio > mediaRatio) {
                                winH = winW / mediaRatio;
                            } else {
                                winW = winH * mediaRatio;
                            }
                        }

                        
                        // ✅ 使用缩放后的窗口中心计算
                        double newMinX = frameCx - winW / 2;
                        double newMaxX = frameCx + winW / 2;
                        double newMinY = frameCy - winH / 2;
                        double newMaxY = frameCy + winH / 2;

                        // ✅ 不经过 CAD 默认 PlotEngine 的 Original→WorldAligned 转换
                        // 直接传入已为 WorldAligned 方向的窗口坐标，避免坐标被 CAD 内部旋转
                        psv.SetPlotWindowArea(ps, new Extents2d(newMinX, newMinY, newMaxX, newMaxY));
                        psv.SetPlotType(ps, PlotType.Window);
                        psv.SetPlotCentered(ps, true);

                        // A frame wider than tall is turned 90 degrees; a square or tall frame is
                        // not turned.
                        var rotMode = isFrameLandscape ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
                        psv.SetPlotRotation(ps, rotMode);

                        // Scale to fit sizes the window to the printable area of the chosen media,
                        // so no scale factor is worked out from FrameScale.
                        psv.SetUseStandardScale(ps, true);
                        psv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
                        psv.SetZoomToPaperOnUpdate(ps, true);
                        // The lists are refreshed after all the changes, and the paper units are
                        // set again afterwards so they stay in millimetres.
                        psv.RefreshLists(ps);
                        psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        ps.PrintLineweights = printObjectLineweights;
                        ps.PlotPlotStyles = true;
                        ps.DrawViewportsFirst = true;
                        ps.ShowPlotStyles = true;

                        // With MatchEnabled the validator may replace the requested media with a
                        // matching one before plotting.
                        var plotInfo = new PlotInfo();
                        plotInfo.Layout = layoutId;
                        plotInfo.OverrideSettings = ps;
                        var info2 = new PlotInfoValidator();
                        info2.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                        info2.Validate(plotInfo);

                        // 检查文件是否真的生成了（同时检查绝对路径和相对路径）
                        string[] checkPaths = new string[] {
                            outputPath,
                            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.Name) ?? "", System.IO.Path.GetFileName(outputPath)),
                            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), System.IO.Path.GetFileName(outputPath)),
                            System.IO.Path.Combine(System.Environment.CurrentDirectory, System.IO.Path.GetFileName(outputPath)),
                        };
                        DateTime?[] writeTimesBefore = checkPaths.Select(p => System.IO.File.Exists(p) ? (DateTime?)System.IO.File.GetLastWriteTimeUtc(p) : null).ToArray();
                        var pi = new PlotPageInfo();
                        // The engine needs this exact order: BeginDocument, BeginPage,
                        // BeginGenerateGraphics, EndGenerateGraphics, EndPage, EndDocument.
                        // EndPlot follows in the finally. One copy is plotted to a file at
                        // outputPath.
                        pe.BeginDocument(plotInfo, doc.Name, null, 1, true, outputPath);
                        pe.BeginPage(pi, plotInfo, true, null);
                        pe.BeginGenerateGraphics(null);
                        pe.EndGenerateGraphics(null);
                        pe.EndPage(null);
                        pe.EndDocument(null);

                        // The first path written during this plot wins, checked in this order: the
                        // requested path, the drawing's folder, the desktop and the current
                        // directory, each with the same file name.
                        bool fileExists = false;
                        long fileSize = 0;
                        string foundPath = outputPath;
                        for (int k = 0; k < checkPaths.Length; k++) {
                            string chk = checkPaths[k];
                            if (System.IO.File.Exists(chk) && System.IO.File.GetLastWriteTimeUtc(chk) != writeTimesBefore[k]) {
                                fileExists = true;
                                fileSize = new System.IO.FileInfo(chk).Length;
                                foundPath = chk;
                                break;
                            }
                        }

                        // 验证文件有效性：打印出的 PDF 至少有几 KB（有内容），空文档通常 < 1000 字节
                        bool isFileValid = fileExists && fileSize > 1000;

                        // When merging, the file found above is queued as a merge source, and the
                        // status stays pending until the merge succeeds.
                        if (isFileValid) {
                            success++;
                            item.PrintStatus = mergeRequested ? "待合并" : "已完成";
                            if (mergeRequested) mergeSources.Add(foundPath);
                        } else {
                            failed++;
                            item.PrintStatus = "失败";
                        }

                    } catch (Exception) {
                        failed++;
                        item.PrintStatus = "失败";
                    }

                } catch (Exception) {
                    // Catches failures from setting up the dialog or the engine, before the inner
                    // try starts.
                    failed++;
                    item.PrintStatus = "失败";
                } finally {
                    // The engine is ended and disposed before the dialog is closed. Each step has
                    // its own try, so a failure in one does not skip the rest.
                    if (pe != null) {
                        try { pe.EndPlot(null); } catch (Exception) { }
                        try { pe.Dispose(); } catch { }
                    }
                    if (ppd != null) {
                        try { ppd.OnEndSheet(); } catch { }
                        try { ppd.PlotProgressPos = 1; } catch { }
                        try { ppd.OnEndPlot(); } catch { }
                        try { ppd.Dispose(); } catch { }
                    }
                }
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo mergeFailure = null;
            try {
                // Pages are merged in plotting order, which is the space-grouped order from
                // EnumerateItemsBySpace and not the order of the input list.
                if (mergeRequested && mergeSources.Count > 0) {
                    MergePdfFiles(mergeSources, mergedOutPath);
                    // 合并成功后，把状态从"待合并"更新为"已完成"
                    foreach (var item in items) {
                        if (string.Equals(item.PrintStatus, "待合并", StringComparison.OrdinalIgnoreCase))
                            item.PrintStatus = "已完成";
                    }
                }
            } catch (Exception ex) {
                // Items still marked as pending merge are marked as failed, and the exception is
                // rethrown once the layout, view and system variable are restored. The finally
                // below removes the work folder before the exception leaves BatchPlot.
                failed++;
                foreach (var item in items) {
                    if (string.Equals(item.PrintStatus, "待合并", StringComparison.OrdinalIgnoreCase))
                        item.PrintStatus = "合并失败";
                }
                mergeFailure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
            } finally {
                if (!string.IsNullOrWhiteSpace(mergeWorkDir)) {
                    try {
                        if (System.IO.Directory.Exists(mergeWorkDir)) {
                            System.IO.Directory.Delete(mergeWorkDir, true);
                        }
                    } catch { }
                }
            }

            // 恢复原始布局
            try {
                // The layout is switched back only when one was captured and it differs from the
                // current one; the view is restored in either case.
                if (!string.IsNullOrWhiteSpace(originalLayout)) {
                    var layoutMgrAfter = LayoutManager.Current;
                    if (layoutMgrAfter != null && !string.Equals(layoutMgrAfter.CurrentLayout, originalLayout, StringComparison.OrdinalIgnoreCase)) {
                        layoutMgrAfter.CurrentLayout = originalLayout;
                    }
                }
                PlotViewNormalizer.Restore(ed, originalView);
            } catch { }

            // 恢复原始 BACKGROUNDPLOT 系统变量
            try {
                if (originalBackgroundPlot != null) {
                    Application.SetSystemVariable("BACKGROUNDPLOT", originalBackgroundPlot);
                }
            } catch (Exception) { }

            mergeFailure?.Throw();

        }

        /// <summary>
        /// Builds the merged file's base name. For example, " Set 1.pdf " is trimmed, loses its
        /// extension to become "Set 1", and is then made safe as "Set_1". A blank value falls back
        /// to the drawing's name.
        /// </summary>
        private static string NormalizeMergePdfFileName(string mergePdfFileName, string docName) {
            string baseName = mergePdfFileName;
            if (string.IsNullOrWhiteSpace(baseName)) {
                baseName = System.IO.Path.GetFileNameWithoutExtension(docName) ?? "合并输出";
            }
            baseName = System.IO.Path.GetFileNameWithoutExtension(baseName.Trim());

            string safeName = MakeSafeFileName(baseName).Replace(" ", "_");
            return string.IsNullOrWhiteSpace(safeName) ? "合并输出" : safeName;
        }

        /// <summary>
        /// Appends every page of each source in list order to one new file. Paths that no longer
        /// exist are skipped, and an existing output file is overwritten. The using blocks close
        /// the copy, then the document, then the stream.
        /// </summary>
        private static void MergePdfFiles(IList<string> pdfPaths, string outputPath) {
            string outputDir = System.IO.Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outputDir)) {
                System.IO.Directory.CreateDirectory(outputDir);
            }

            using (var output = new System.IO.FileStream(outputPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                using (var document = new iTextSharp.text.Document()) {
                    using (var copy = new iTextSharp.text.pdf.PdfCopy(document, output)) {
                        document.Open();
                        foreach (string pdfPath in pdfPaths.Where(System.IO.File.Exists)) {
                            using (var reader = new iTextSharp.text.pdf.PdfReader(pdfPath)) {
                                for (int i = 1; i <= reader.NumberOfPages; i++) {
                                    copy.AddPage(copy.GetImportedPage(reader, i));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A window that is wider than tall, or square, maps to no rotation; a taller one maps to
        /// 90 degrees.
        /// </summary>
        private static PlotRotation GetWindowBasedPlotRotation(double winW, double winH) {
            return winW >= winH ? PlotRotation.Degrees000 : PlotRotation.Degrees090;
        }

        /// <summary>
        /// Maps the rotation's numeric value 0 to 3 to a text label and returns any other value as
        /// plain digits.
        /// </summary>
        private static string RotationToText(PlotRotation rotation) {
            int value = (int)rotation;
            if (value == 0) {
                return "0\u5ea6";
            }
            if (value == 1) {
                return "90\u5ea6";
            }
            if (value == 2) {
                return "180\u5ea6";
            }
            if (value == 3) {
                return "270\u5ea6";
            }
            return value.ToString();
        }

        /// <summary>
        /// 从纸张名称中解析尺寸，支持 A4+240 等格式
        /// </summary>
        private static bool TryParseMediaSize(string mediaName, out double width, out double height) {
            width = 0;
            height = 0;
            
            try {
                // 尝试从字符串中提取尺寸信息（如 "A3 (420.00 x 297.00 毫米)"）
                var match = System.Text.RegularExpressions.Regex.Match(mediaName, @"\((\d+\.?\d*)[\s_]*x[\s_]*(\d+\.?\d*)");
                if (match.Success) {
                    double.TryParse(match.Groups[1].Value, out width);
                    double.TryParse(match.Groups[2].Value, out height);
                    return width > 0 && height > 0;
                }
                
                // 从 SheetSize.StandardSizes 中匹配（支持 A4+240 等自定义格式）
                return TryParseFromLocaleName(mediaName, out width, out height);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// 从纸张本地化名称解析尺寸，支持 A4+240 等格式
        /// </summary>
        private static bool TryParseFromLocaleName(string name, out double width, out double height) {
            width = 0;
            height = 0;
            if (string.IsNullOrEmpty(name)) return false;
            
            // 先尝试直接匹配（如 A4, A3 等）
            var sheet = SheetSize.StandardSizes.FirstOrDefault(s => 
                s.PrinterMediaName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (sheet != null) {
                width = sheet.Width;
                height = sheet.Height;
                return true;
            }
            
            // 尝试解析 "A4+240" 格式
            var match = System.Text.RegularExpressions.Regex.Match(name, @"^(A\d)[\+](\d+\.?\d*)$");
            if (match.Success) {
                string baseName = match.Groups[1].Value;
                if (double.TryParse(match.Groups[2].Value, out double extraLength)) {
                    var baseSheet = SheetSize.StandardSizes.FirstOrDefault(s => s.Name == baseName);
                    if (baseSheet != null) {
                        // 宽度增加 extraLength × 1000，高度保持
                        width = baseSheet.Width + extraLength * 1000;
                        height = baseSheet.Height;
                        return width > 0 && height > 0;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// 根据目标纸张尺寸，从 PC3 自定义图源中找到匹配的图源名称
        /// 分层策略：精确匹配 → 交换宽高匹配 → 最小超集查找
        /// </summary>
        private static string FindMatchingMedia(string targetMedia, PlotSettingsValidator validator,
                                                 PlotSettings plSet, List<string> mediaList,
                                                 double targetW, double targetH, bool isLandscape, Editor editor,
                                                 Dictionary<string, (double, double)> pc3Sizes, out string matchLayer) {
            matchLayer = "";

            // ---- 策略0: 从 PC3 中读取自定义尺寸匹配 ----
            if (pc3Sizes != null && pc3Sizes.Count > 0) {
                // L1: 精确匹配（目标宽高）
                foreach (var kv in pc3Sizes) {
                    double pw = kv.Value.Item1, ph = kv.Value.Item2;
                    if (pw > 0 && ph > 0 && Math.Abs(pw - targetW) <= 5.0 && Math.Abs(ph - targetH) <= 5.0) {
                        matchLayer = "L1";
                        return kv.Key;
                    }
                }
                // L2: 交换宽高匹配
                foreach (var kv in pc3Sizes) {
                    double pw = kv.Value.Item1, ph = kv.Value.Item2;
                    if (pw > 0 && ph > 0 && Math.Abs(pw - targetH) <= 5.0 && Math.Abs(ph - targetW) <= 5.0) {
                        return kv.Key; // L2
                    }
                }
                // L3: 最小超集 - 找能容纳目标尺寸的最小图源
                double minArea = double.MaxValue;
                string minMediaName = "";
                foreach (var kv in pc3Sizes) {
                    double pw = kv.Value.Item1, ph = kv.Value.Item2;
                    if (pw > 0 && ph > 0) {
                        double ppw = pw, pph = ph;
                        // 正常方向
                        bool normalFit = (ppw >= targetW - 2 && pph >= targetH - 2);
                        // 交换方向
                        bool swapFit = (ppw >= targetH - 2 && pph >= targetW - 2);
                        if (normalFit || swapFit) {
                            double area = ppw * pph;
                            if (area < minArea) {
                                minArea = area;
                                minMediaName = kv.Key;
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(minMediaName)) {
                    return minMediaName;
                }
            }

            return "";
        }

        /// <summary>
        /// Looks up the current layout by name and opens its Layout object for reading inside a
        /// transaction.
        /// </summary>
        private static Layout GetCurrentLayout(Database db) {
            using (var tr = db.TransactionManager.StartTransaction()) {
                var lm = LayoutManager.Current;
                ObjectId id = lm.GetLayoutId(lm.CurrentLayout);
                var layout = (Layout)tr.GetObject(id, OpenMode.ForRead);
                // Committed so the layout stays open in the caller's transaction.
                tr.Commit();
                return layout;
            }
        }

        /// <summary>
        /// Runs lazily and skips null items. Items are grouped by space in order of first
        /// appearance, not only when adjacent. For items in layout L1, Model, L1, L2 with
        /// preferredLayout "L2", the groups are [L1: a, c], [MODEL: b] and [L2: d], and the output
        /// is d, a, c, b, because the loop starts at the preferred group and wraps around.
        /// </summary>
        private static IEnumerable<PrintItem> EnumerateItemsBySpace(IList<PrintItem> items, string preferredLayout) {
            if (items == null || items.Count == 0) {
                yield break;
            }

            var groups = new List<(string Space, List<PrintItem> Items)>();
            var consecutiveGroupIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items) {
                if (item == null) {
                    continue;
                }
                string spaceKey = GetSpaceGroupKey(item);
                if (!consecutiveGroupIndex.TryGetValue(spaceKey, out int groupIndex)) {
                    groupIndex = groups.Count;
                    consecutiveGroupIndex[spaceKey] = groupIndex;
                    groups.Add((spaceKey, new List<PrintItem>()));
                }
                groups[groupIndex].Items.Add(item);
            }

            int startIndex = 0;
            if (!string.IsNullOrWhiteSpace(preferredLayout)) {
                string preferredKey = string.Equals(preferredLayout, "Model", StringComparison.OrdinalIgnoreCase)
                    ? "MODEL"
                    : $"LAYOUT:{preferredLayout}";
                int preferredIndex = groups.FindIndex(g => string.Equals(g.Space, preferredKey, StringComparison.OrdinalIgnoreCase));
                if (preferredIndex >= 0) {
                    startIndex = preferredIndex;
                }
            }

            for (int offset = 0; offset < groups.Count; offset++) {
                int groupIndex = (startIndex + offset) % groups.Count;
                foreach (var item in groups[groupIndex].Items) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// "模型" or "Model", ignoring case, gives "MODEL"; anything else gives "LAYOUT:" plus
        /// SpaceName. Its preferred key in EnumerateItemsBySpace uses the same format, so the two
        /// must change together.
        /// </summary>
        private static string GetSpaceGroupKey(PrintItem item) {
            if (item == null) {
                return "LAYOUT:";
            }
            if (string.Equals(item.SpaceType, "模型", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.SpaceType, "Model", StringComparison.OrdinalIgnoreCase)) {
                return "MODEL";
            }
            return "LAYOUT:" + (item.SpaceName ?? string.Empty);
        }

        /// <summary>
        /// 根据图框记录按需切换打印空间。
        /// </summary>
        private static void SwitchToItemSpace(PrintItem item, LayoutManager layoutMgr, Editor ed) {
            if (item == null || layoutMgr == null) {
                return;
            }

            string targetSpace = string.Equals(item.SpaceType, "模型", StringComparison.OrdinalIgnoreCase)
                ? "Model"
                : item.SpaceName;

            if (string.IsNullOrWhiteSpace(targetSpace)) {
                return;
            }

            if (string.Equals(layoutMgr.CurrentLayout, targetSpace, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            try {
                layoutMgr.CurrentLayout = targetSpace;
            } catch (Exception ex) {
                throw new Exception($"切换到打印空间失败: {targetSpace} ({ex.Message})", ex);
            }
        }

        /// <summary>
        /// Every character that is invalid in file names becomes an underscore, and the result is
        /// trimmed. Blank input returns "未命名"; input that is blank only after trimming returns an
        /// empty string.
        /// </summary>
        private static string MakeSafeFileName(string name) {
            if (string.IsNullOrWhiteSpace(name)) return "未命名";
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }

        /// <summary>
        /// The device's file name is checked, ignoring case, in a fixed order: pdf, dwf, png, then
        /// jpg/jpeg. The first hit wins, so "PngToPdf.pc3" gives ".pdf". Empty or unmatched names
        /// also give ".pdf".
        /// </summary>
        private static string GetExtension(string printerName) {
            if (string.IsNullOrEmpty(printerName)) return ".pdf";
            var lower = System.IO.Path.GetFileName(printerName).ToLower();
            if (lower.Contains("pdf")) return ".pdf";
            if (lower.Contains("dwf")) return ".dwf";
            if (lower.Contains("png")) return ".png";
            if (lower.Contains("jpg") || lower.Contains("jpeg")) return ".jpg";
            return ".pdf";
        }


        /// <summary>
        /// 直接从 PC3 文件中读取所有自定义纸张尺寸
        /// 返回字典：结构体名称 -> (Width, Height) 单位 mm
        /// </summary>
        private static Dictionary<string, (double, double)> GetCustomPaperSizesFromPC3(string pc3Name, Editor editor) {
            var result = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(pc3Name)) return result;
            
            try {
                // 使用 PlotConfigManager 加载 PC3 配置
                var pc = PlotConfigManager.SetCurrentConfig(pc3Name);
                if (pc == null) return result;
                
                var canonicalNames = pc.CanonicalMediaNames;
                if (canonicalNames == null || canonicalNames.Count == 0) return result;
                
                int customCount = 0;
                foreach (string mediaName in canonicalNames) {
                    try {
                        var mediaBounds = pc.GetMediaBounds(mediaName);
                        var pageSize = mediaBounds.PageSize;
                        double w = pageSize.X;  // PageSize 是 Point2d，X=宽，Y=高
                        double h = pageSize.Y;
                        
                        // 只捕获自定义结构体（名称包含 "UserDefined"）
                        if (w > 0 && h > 0 && mediaName.IndexOf("UserDefined", StringComparison.OrdinalIgnoreCase) >= 0) {
                            result[mediaName] = (w, h);
                            customCount++;
                        }
                    } catch { continue; }
                }

            } catch (Exception ex) {
                editor.WriteMessage($"\n[PC3] error: {ex.Message}");
            }
            
            return result;
        }
    }
}
