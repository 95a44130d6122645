/*
 * Plots each selected PrintItem to its own file with the AutoCAD publish engine, one sheet per
 * engine run. Before the loop, BatchPlotLegacy waits until no plot is running and sets
 * BACKGROUNDPLOT to 0, then restores the old value afterwards. For each item it copies the current
 * layout's plot settings and picks a media name through FindMatchingMedia, which calls
 * TryParseMediaSize. It then builds a DCS plot window from the frame's four WCS corners, stretched
 * to the media's aspect ratio. Success means the output file exists and is larger than 1000 bytes,
 * and each item's PrintStatus is set to match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 传统打印引擎：AutoCAD 2012-2016 兼容
    /// 使用 PlotFactory.CreatePublishEngine()，避免只有 2012 可用的版本隔离
    /// API 必须与 2012 兼容
    /// </summary>
    public static class LegacyPlotEngine
    {
        /// <summary>
        /// 批量打印（兼容 2012-2016）
        /// </summary>
        public static void BatchPlotLegacy(
            IList<PrintItem> items,
            string printerName,
            string styleSheet,
            string outputDir,
            double marginLeft, double marginRight,
            double marginTop, double marginBottom,
            Action<PrintItem, string> onProgress)
        {
            // Requires an active document; its editor receives all log output and its database
            // supplies the layout.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 打印机名：若为 .pc3 文件则只取文件名，否则使用原名称
            string pcName = System.IO.Path.GetFileName(printerName);
            // A path such as …\Plotter.pc3 becomes Plotter.pc3; any other name, such as a system
            // printer, is kept whole.
            if (!pcName.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
            {
                pcName = printerName;
            }

            // Only the style sheet's file name is passed on; when it is empty, the style copied
            // from the layout stays in force.
            string sty = string.IsNullOrEmpty(styleSheet) ? "" : System.IO.Path.GetFileName(styleSheet);
            // The output extension comes from the printer name, not from the media or the item.
            string ext = GetExtension(printerName);

            ed.WriteMessage($"\n========================================");
            ed.WriteMessage($"\n[批量打印] 兼容模式 (CAD 2012-2016)");
            ed.WriteMessage($"\n共 {items.Count} 张图纸");
            ed.WriteMessage($"\n打印机: {pcName}");
            ed.WriteMessage($"\n样式: {sty}");
            ed.WriteMessage($"\n输出目录: {outputDir}");
            ed.WriteMessage($"\n========================================\n");

            // Unselected items are counted as neither success nor failure.
            int success = 0, failed = 0;

            // 初始化 PlotFactory（2012 可能需要先等待状态就绪）
            ed.WriteMessage("[系统] 等待 PlotFactory...");
            // Polls every 100 ms; the loop only ends once the plot state is NotPlotting.
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                System.Threading.Thread.Sleep(100);
            }
            ed.WriteMessage("[系统] PlotFactory 就绪\n");

            // 设置打印属性（与 V4.0 打印引擎参数一致）
            object oldSavePlotData = null;
            try
            {
                // The old value is kept so it can be restored after the loop; if reading it
                // throws, it stays null and is not restored.
                oldSavePlotData = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            }
            catch { }

            // idx counts every item, selected or not, so the log shows each item's position in the
            // full list.
            int idx = 0;
            foreach (PrintItem item in items)
            {
                idx++;
                if (!item.IsSelected) continue;

                // Declared outside the try so that the finally block can end and dispose them
                // whichever step throws.
                PlotProgressDialog pgd = null;
                PlotEngine engine = null;

                try
                {
                    ed.WriteMessage($"\n[打印 {idx}/{items.Count}] {item.OutputFileName}");
                    onProgress?.Invoke(item, "打印中");

                    // 匹配图纸尺寸：优先用打印机支持的 canonical 名称（2012 只能识别 canonical）
                    string targetMedia = SheetSize.GetPrinterMediaName(item.SheetSize);
                    // When no printer media name is known, the raw SheetSize string is used as the
                    // search target.
                    if (string.IsNullOrEmpty(targetMedia)) targetMedia = item.SheetSize;

                    // 输出路径
                    string safeName = MakeSafeFileName(item.OutputFileName).Replace(" ", "_");
                    string fileName = safeName + ext;
                    string outputPath = System.IO.Path.Combine(outputDir, fileName);
                    // The old file is deleted so the existence and size check after plotting
                    // reflects this run only.
                    if (System.IO.File.Exists(outputPath))
                        System.IO.File.Delete(outputPath);

                    // ---- 计算打印窗口 ----
                    double titleX1 = Math.Min(item.WindowX1, item.WindowX2);
                    double titleY1 = Math.Min(item.WindowY1, item.WindowY2);
                    double titleX2 = Math.Max(item.WindowX1, item.WindowX2);
                    double titleY2 = Math.Max(item.WindowY1, item.WindowY2);

                    double titleW = titleX2 - titleX1;
                    double titleH = titleY2 - titleY1;
                    // A square frame counts as landscape here, but as portrait for
                    // isLandscapePhysical and the plot rotation further down, which both use a
                    // strict >.
                    bool isLandscape = titleW >= titleH;

                    ed.WriteMessage($"  图纸: {targetMedia} | {(isLandscape ? "横向" : "纵向")}");

                    // ---- 创建打印进度对话框 ----
                    pgd = new PlotProgressDialog(false, 1, true);
                    pgd.PlotProgressPos = 0;
                    pgd.LowerPlotProgressRange = 0;
                    pgd.UpperPlotProgressRange = 1;
                    
                    // 开始打印（顺序必须：OnBeginPlot -> IsVisible -> OnBeginSheet）
                    pgd.OnBeginPlot();
                    pgd.IsVisible = true;
                    pgd.OnBeginSheet();
                    pgd.LowerSheetProgressRange = 0;
                    pgd.UpperSheetProgressRange = 1;

                    // ---- 获取打印引擎（剥离版本隔离） ----
                    engine = PlotFactory.CreatePublishEngine();
                    // The engine is bound to the progress dialog; every later engine call and the
                    // cleanup in finally rely on this BeginPlot.
                    engine.BeginPlot(pgd, null);

                    // ---- 获取当前布局的打印设置 ----
                    // 复制当前布局的 PlotSettings 再修改
                    Layout layout;
                    PlotSettings plSet;
                    ObjectId layoutId;
                    // plSet is a new object filled by CopyFrom, so the changes below alter only
                    // this plot, not the stored layout.
                    using (Transaction layoutTr = db.TransactionManager.StartTransaction())
                    {
                        layout = GetCurrentLayout(db);
                        layoutId = layout.ObjectId;
                        plSet = new PlotSettings(layout.ModelType);
                        plSet.CopyFrom(layout);
                        layoutTr.Commit();
                    }

                    // ---- 设置打印机 ----
                    PlotSettingsValidator psv = PlotSettingsValidator.Current;

                    // 先设置打印机配置名
                    psv.SetPlotConfigurationName(plSet, pcName, null);
                    // The configuration is first set with no media so that RefreshLists loads this
                    // device's media list before it is searched.
                    psv.RefreshLists(plSet);

                    // 获取打印机“规范 canonical 图纸名称”列表（与 AutoCAD 官方示例一致）
                    System.Collections.Specialized.StringCollection canonicalMediaNames =
                        psv.GetCanonicalMediaNameList(plSet);

                    // 转成列表
                    System.Collections.Generic.List<string> mediaList = new System.Collections.Generic.List<string>();
                    foreach (string canonical in canonicalMediaNames) mediaList.Add(canonical);

                    // ---- 在 canonical 列表中查找匹配的图纸 ----
                    // 优先精确匹配 canonical 名称，避免 GetLocaleMediaName 解析错误
                    // (locale 字符串如 C(Extensions-disabled(...)) 的括号会干扰括号计数器)
                    string matchedMedia = FindMatchingMedia(targetMedia, psv, plSet, mediaList, ed);
                    if (string.IsNullOrEmpty(matchedMedia) && mediaList.Count > 0)
                    {
                        // A failed match silently plots on the device's first media; only a device
                        // with no media at all is an error.
                        matchedMedia = mediaList[0]; // 回退到第一个
                    }
                    if (string.IsNullOrEmpty(matchedMedia))
                    {
                        ed.WriteMessage($"  [错误] 无法匹配图纸尺寸！\n");
                        item.PrintStatus = "失败";
                        failed++;
                        // continue stays inside the try, so the finally block still ends and
                        // disposes the engine and dialog.
                        continue;
                    }
                    // Setting the configuration again, now with the matched media, applies the
                    // paper size.
                    psv.SetPlotConfigurationName(plSet, pcName, matchedMedia);
                    psv.SetPlotPaperUnits(plSet, PlotPaperUnit.Millimeters);

                    // ---- 设置样式表 ----
                    if (!string.IsNullOrEmpty(sty))
                    {
                        psv.SetCurrentStyleSheet(plSet, sty);
                    }

                    // ---- 设置打印窗口：使用 WCS 真实四点确定朝向 ----
                    ViewTableRecord view = ed.GetCurrentView();

                    // 用 WCS 四点中 p0→p1 的方向确定物理打印旋转角
                    Point3d p0 = new Point3d(item.FrameP0X, item.FrameP0Y, 0);
                    Point3d p1 = new Point3d(item.FrameP1X, item.FrameP1Y, 0);
                    Point3d p3 = new Point3d(item.FrameP3X, item.FrameP3Y, 0);
                    double p1vx = p1.X - p0.X;
                    double p1vy = p1.Y - p0.Y;
                    double p3vx = p3.X - p0.X;
                    double p3vy = p3.Y - p0.Y;
                    // p2 is built as p1 + (p3 − p0), completing a parallelogram; e.g. p0 (0,0), p1
                    // (420,0) and p3 (0,297) give p2 (420,297).
                    Point3d p2 = new Point3d(p1.X + p3vx, p1.Y + p3vy, 0);

                    // 物理旋转角 = 使 p0→p1 旋转到水平方向（+X）需要绕 p0 旋转的角度
                    double frameAngle = Math.Atan2(p1vy, p1vx);
                    double preRotYaw = -frameAngle;
                    Point3d basePt = p0;

                    ed.WriteMessage($"     [WCS真实四点] p0(左下)={p0.X},{p0.Y}");
                    ed.WriteMessage($"     [WCS真实四点] p1(右下)={p1.X},{p1.Y}");
                    ed.WriteMessage($"     [WCS真实四点] p2(右上)={p2.X},{p2.Y}");
                    ed.WriteMessage($"     [WCS真实四点] p3(左上)={p3.X},{p3.Y}");
                    ed.WriteMessage($"     [WCS真实四点] frameAngle={frameAngle} basePt={basePt.X},{basePt.Y} p0={p0.X},{p0.Y} p1={p1.X},{p1.Y} p2={p2.X},{p2.Y} p3={p3.X},{p3.Y}");

                    // The rotation is about p0, so rp0 equals p0 and the frame's bottom edge
                    // becomes horizontal.
                    Matrix3d preRotMat = Matrix3d.Rotation(preRotYaw, Vector3d.ZAxis, basePt);
                    Point3d rp0 = p0.TransformBy(preRotMat);
                    Point3d rp1 = p1.TransformBy(preRotMat);
                    Point3d rp2 = p2.TransformBy(preRotMat);
                    Point3d rp3 = p3.TransformBy(preRotMat);
                    Point3d[] rotCorners = new Point3d[] { rp0, rp1, rp2, rp3 };

                    ed.WriteMessage($"     [WCS预旋转] angle={preRotYaw} basePt={basePt.X},{basePt.Y}");
                    ed.WriteMessage($"     [WCS预旋转] rp0={rp0.X},{rp0.Y}");
                    ed.WriteMessage($"     [WCS预旋转] rp1={rp1.X},{rp1.Y}");
                    ed.WriteMessage($"     [WCS预旋转] rp2={rp2.X},{rp2.Y}");
                    ed.WriteMessage($"     [WCS预旋转] rp3={rp3.X},{rp3.Y}");

                    // 计算预旋转后的 WCS AABB
                    double inMinX = System.Linq.Enumerable.Min(rotCorners, p => p.X);
                    double inMinY = System.Linq.Enumerable.Min(rotCorners, p => p.Y);
                    double inMaxX = System.Linq.Enumerable.Max(rotCorners, p => p.X);
                    double inMaxY = System.Linq.Enumerable.Max(rotCorners, p => p.Y);

                    ed.WriteMessage($"     [WCS预旋转] WCS窗口: ({inMinX},{inMinY})-({inMaxX},{inMaxY})");

                    // ---- 将 WCS 窗口转换到当前视图的 DCS ----
                    Extents3d winExt = new Extents3d(new Point3d(inMinX, inMinY, 0), new Point3d(inMaxX, inMaxY, 0));
                    // PlaneToWorld, then displacement to the target, then the twist build DCS→WCS;
                    // inverting the result gives WCS→DCS.
                    Matrix3d wcsToDcs = Matrix3d.PlaneToWorld(view.ViewDirection);
                    wcsToDcs = Matrix3d.Displacement(view.Target - Point3d.Origin) * wcsToDcs;
                    wcsToDcs = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * wcsToDcs;
                    wcsToDcs = wcsToDcs.Inverse();
                    winExt.TransformBy(wcsToDcs);

                    double dcsMinX = winExt.MinPoint.X;
                    double dcsMinY = winExt.MinPoint.Y;
                    double dcsMaxX = winExt.MaxPoint.X;
                    double dcsMaxY = winExt.MaxPoint.Y;
                    // dcsW and dcsH are the box size after the transform, while wcsW and wcsH are
                    // the size before it.
                    double dcsW = Math.Abs(dcsMaxX - dcsMinX);
                    double dcsH = Math.Abs(dcsMaxY - dcsMinY);
                    double wcsW = Math.Abs(inMaxX - inMinX);
                    double wcsH = Math.Abs(inMaxY - inMinY);

                    // 补偿视图扭转造成的中心偏移
                    double halfW = wcsW / 2.0;
                    double halfH = wcsH / 2.0;
                    // The half-size vector is rotated by ViewTwist and the difference moves the
                    // box; with a twist of 0, cos is 1 and sin is 0, so both shifts are 0.
                    double cosTwist = Math.Cos(view.ViewTwist);
                    double sinTwist = Math.Sin(view.ViewTwist);
                    double twistHalfX = halfW * cosTwist - halfH * sinTwist;
                    double twistHalfY = halfW * sinTwist + halfH * cosTwist;
                    double shiftX = halfW - twistHalfX;
                    double shiftY = halfH - twistHalfY;
                    dcsMinX += shiftX;
                    dcsMaxX += shiftX;
                    dcsMinY += shiftY;
                    dcsMaxY += shiftY;

                    double centerX = (dcsMinX + dcsMaxX) / 2.0;
                    double centerY = (dcsMinY + dcsMaxY) / 2.0;
                    // calcWinW = dcsW / (dcsW / wcsW), which is wcsW, so the window keeps the WCS
                    // size and only its centre comes from the DCS; a zero-width or zero-height
                    // frame gives NaN here.
                    double scaleX = dcsW / wcsW;
                    double scaleY = dcsH / wcsH;

                    // 先用原始可视尺寸计算窗口
                    double calcWinW = dcsW / scaleX;
                    double calcWinH = dcsH / scaleY;

                    // === 按真实朝向验证/修正窗口比例（横纸 vs 竖纸）===
                    bool isLandscapePhysical = (titleW > titleH);

                    // 根据物理朝向获取目标图纸尺寸
                    double targetMedW = 0, targetMedH = 0;
                    // The return value is ignored; a media name with no "(W x H" leaves both at 0,
                    // targetRatio becomes NaN, and the NaN comparison below is false, so the
                    // window is left unadjusted.
                    TryParseMediaSize(matchedMedia, out targetMedW, out targetMedH);

                    // A landscape frame pairs its longer side with the media's longer side, whichever
                    // way round the media name lists them.
                    double targetFrameW = isLandscapePhysical ? Math.Max(targetMedW, targetMedH) : Math.Min(targetMedW, targetMedH);
                    double targetFrameH = isLandscapePhysical ? Math.Min(targetMedW, targetMedH) : Math.Max(targetMedW, targetMedH);
                    double targetRatio = targetFrameW / targetFrameH;

                    // The window only grows, in width or height, and the centre stays fixed. E.g.
                    // a 420 × 420 window and ratio 297/420 give height 594.
                    if (Math.Abs(calcWinW / calcWinH - targetRatio) > 0.001)
                    {
                        if (calcWinW / calcWinH > targetRatio)
                            calcWinH = calcWinW / targetRatio;
                        else
                            calcWinW = calcWinH * targetRatio;
                    }

                    // The window is centred on the shifted DCS centre with the ratio-corrected
                    // size.
                    double finalInMinX = centerX - calcWinW / 2.0;
                    double finalInMaxX = centerX + calcWinW / 2.0;
                    double finalInMinY = centerY - calcWinH / 2.0;
                    double finalInMaxY = centerY + calcWinH / 2.0;

                    // 设置打印窗口
                    psv.SetPlotWindowArea(plSet, new Extents2d(finalInMinX, finalInMinY, finalInMaxX, finalInMaxY));
                    psv.SetPlotType(plSet, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
                    psv.SetPlotCentered(plSet, true);
                    psv.SetUseStandardScale(plSet, true);
                    psv.SetStdScaleType(plSet, Autodesk.AutoCAD.DatabaseServices.StdScaleType.ScaleToFit);
                    psv.SetZoomToPaperOnUpdate(plSet, true);

                    // A frame wider than tall is rotated 90 degrees; a square one is not.
                    PlotRotation pr = titleW > titleH ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
                    psv.SetPlotRotation(plSet, pr);

                    // ---- 刷新并设置 ----
                    psv.RefreshLists(plSet);

                    // ---- 固定打印参数（与 V4.0 一致）----
                    plSet.PrintLineweights = true;
                    // These flags are set directly on plSet, not through the validator.
                    plSet.PlotPlotStyles = true;
                    plSet.DrawViewportsFirst = true;
                    plSet.ShowPlotStyles = true;

                    // ---- 校验并打印 ----
                    PlotInfo pi = new PlotInfo();
                    pi.Layout = layoutId;
                    pi.OverrideSettings = plSet;

                    PlotInfoValidator piv = new PlotInfoValidator();
                    // Validation fills in the PlotInfo from the layout and the override settings;
                    // MatchEnabled allows media matching.
                    piv.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                    piv.Validate(pi);

                    // 执行打印（BeginDocument 传入输出文件路径）
                    PlotPageInfo ppi = new PlotPageInfo();
                    // The fifth argument requests plot-to-file, with outputPath as the target; the
                    // calls that follow plot one page and must stay in begin/end order.
                    engine.BeginDocument(pi, doc.Name, null, 1, true, outputPath);
                    engine.BeginPage(ppi, pi, true, null);
                    engine.BeginGenerateGraphics(null);
                    engine.EndGenerateGraphics(null);
                    engine.EndPage(null);
                    engine.EndDocument(null);
                    // EndPlot is called again in finally, where any exception from the second call
                    // is swallowed.
                    engine.EndPlot(null);

                    // 检查文件
                    if (System.IO.File.Exists(outputPath) && new System.IO.FileInfo(outputPath).Length > 1000)
                    {
                        success++;
                        item.PrintStatus = "已完成";
                        ed.WriteMessage($"  -> 成功！");
                    }
                    else
                    {
                        failed++;
                        item.PrintStatus = "失败";
                        ed.WriteMessage($"  -> 失败：文件未生成");
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception marks only this item as failed, logs the message and stack
                    // trace, and the loop moves on to the next item.
                    failed++;
                    item.PrintStatus = "失败";
                    ed.WriteMessage($"\n!!! 错误: {ex.Message}\n{ex.StackTrace}\n");
                }
                finally
                {
                    // 释放
                    if (engine != null)
                    {
                        // Each cleanup call has its own try, so one throwing does not stop the
                        // later ones; the engine is released before the dialog ends its sheet and
                        // plot.
                        try { engine.EndPlot(null); } catch { }
                        try { engine.Dispose(); } catch { }
                    }
                    if (pgd != null)
                    {
                        try { pgd.OnEndSheet(); } catch { }
                        try { pgd.OnEndPlot(); } catch { }
                        try { pgd.Dispose(); } catch { }
                    }
                }
            }

            // 恢复系统变量
            try
            {
                if (oldSavePlotData != null)
                {
                    // Restored only when the earlier read succeeded.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", oldSavePlotData);
                }
            }
            catch { }

            // The counts cover selected items only, including those skipped for having no matching
            // media.
            ed.WriteMessage($"\n========================================");
            ed.WriteMessage($"\n[批量打印] 完成");
            ed.WriteMessage($"\n成功: {success} | 失败: {failed}");
            ed.WriteMessage($"\n输出目录: {outputDir}");
            ed.WriteMessage($"\n========================================\n");
        }

        // ==================== 辅助方法 ====================

        /// <summary>
        /// 获取当前布局
        /// </summary>
        private static Layout GetCurrentLayout(Database db)
        {
            // The transaction is committed so the layout stays open in the caller's outer
            // transaction, where its settings are read.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The layout id comes from the layout manager's current layout; db only supplies
                // the transaction manager.
                LayoutManager lm = LayoutManager.Current;
                ObjectId layoutId = lm.GetLayoutId(lm.CurrentLayout);
                Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                tr.Commit();
                return layout;
            }
        }

        /// <summary>
        /// 查找匹配的图纸尺寸（优先 canonical 精确命中，跳过 GetLocaleMediaName 解析错误）
        /// </summary>
        private static string FindMatchingMedia(string targetMedia, PlotSettingsValidator validator,
            PlotSettings plSet, List<string> mediaList, Editor editor)
        {
            editor.WriteMessage($"\n     [调试] 目标图纸尺寸: {targetMedia}");

            // 提取目标物理尺寸（800x500 或 A4 等）
            double targetW = 0, targetH = 0;
            // The target size is looked up by standard name, ignoring case; an unknown name leaves
            // both at 0, which turns off the size checks below.
            SheetSize targetSheet = System.Linq.Enumerable.FirstOrDefault(SheetSize.StandardSizes,
                s => s.Name.Equals(targetMedia, StringComparison.OrdinalIgnoreCase));
            if (targetSheet != null)
            {
                targetW = targetSheet.Width;
                targetH = targetSheet.Height;
                editor.WriteMessage($"     目标尺寸: {targetW}x{targetH}mm ({targetSheet.Name})");
            }

            // 第1步：canonical 精确命中且通过尺寸验证
            string printerMediaName = SheetSize.GetPrinterMediaName(targetMedia);
            // Step 1 accepts a canonical name only if a size can be parsed from it; canonical
            // names without "(W x H" are skipped here.
            foreach (string canonical in mediaList)
            {
                if (canonical.Equals(printerMediaName, StringComparison.OrdinalIgnoreCase) ||
                    canonical.Equals(targetMedia, StringComparison.OrdinalIgnoreCase))
                {
                    editor.WriteMessage($"     [1步] canonical 精确命中: {canonical}");
                    // 尺寸验证：从 canonical 提取尺寸（只信任带具体毫米尺寸的）
                    double plotW, plotH;
                    if (TryParseMediaSize(canonical, out plotW, out plotH))
                    {
                        // 支持横竖纸互换验证：canonical 的宽高可能与目标相反
                        bool dimOk = (targetW <= 0 || Math.Abs(plotW - targetW) <= 5) &&
                                     (targetH <= 0 || Math.Abs(plotH - targetH) <= 5);
                        bool altOk = ((targetW <= 0 && targetH <= 0) ||
                                      (Math.Abs(plotW - targetH) <= 5 && Math.Abs(plotH - targetW) <= 5));
                        if (dimOk || altOk)
                        {
                            editor.WriteMessage($"     [1步] 尺寸验证通过: {plotW}x{plotH} → 返回 {canonical}");
                            return canonical;
                        }
                        else
                        {
                            editor.WriteMessage($"     [1步] 尺寸偏差过大: canonical={plotW}x{plotH} 目标={targetW}x{targetH}");
                        }
                    }
                    else
                    {
                        editor.WriteMessage($"     [1步] 尺寸解析失败，跳过: {canonical}");
                    }
                }
            }

            // 第2步：精确匹配 canonical→locale（避免 GetLocaleMediaName 解析括号里的错误字符）
            // 不再用 FindFriendlyMatch（它用 locale 起始 "C(" 会查到 C(Extensions-disabled) 等错误）
            foreach (string canonical in mediaList)
            {
                try
                {
                    // The result may be an array or a single value; both are turned into a list of
                    // strings.
                    object localeObj = validator.GetLocaleMediaName(plSet, canonical);
                    if (localeObj == null) continue;

                    string[] localeNames;
                    if (localeObj is object[] localeArray)
                    {
                        localeNames = System.Array.ConvertAll(localeArray, o => o?.ToString() ?? "");
                    }
                    else
                    {
                        localeNames = new string[] { localeObj.ToString() };
                    }

                    foreach (string locale in localeNames)
                    {
                        if (locale.Equals(printerMediaName, StringComparison.OrdinalIgnoreCase) ||
                            locale.Equals(targetMedia, StringComparison.OrdinalIgnoreCase))
                        {
                            editor.WriteMessage($"     [2步] locale 命中: {locale} (canonical={canonical})");
                            // 尺寸验证：canonical 可能带有不准确的括号（如 C(Extensions-disabled(...))）
                            double plotW, plotH;
                            // The same 5 mm and swapped-side checks as step 1 apply, but unlike
                            // step 1, a canonical name without a parseable size is returned at
                            // once.
                            if (TryParseMediaSize(canonical, out plotW, out plotH))
                            {
                                bool dimOk = (targetW <= 0 || Math.Abs(plotW - targetW) <= 5) &&
                                             (targetH <= 0 || Math.Abs(plotH - targetH) <= 5);
                                bool altOk = ((targetW <= 0 && targetH <= 0) ||
                                              (Math.Abs(plotW - targetH) <= 5 && Math.Abs(plotH - targetW) <= 5));
                                if (dimOk || altOk)
                                {
                                    editor.WriteMessage($"     [2步] 尺寸验证通过: {plotW}x{plotH} → 返回 {canonical}");
                                    return canonical;
                                }
                                else
                                {
                                    editor.WriteMessage($"     [2步] 尺寸偏差过大: {plotW}x{plotH} 目标={targetW}x{targetH}，继续");
                                }
                            }
                            else
                            {
                                // 解析不到尺寸时直接返回
                                editor.WriteMessage($"     [2步] 无法解析尺寸，直接返回: {canonical}");
                                return canonical;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An error on one canonical name is logged and the search moves on to the next
                    // one.
                    editor.WriteMessage($"     GetLocaleMediaName 错误: {ex.Message}");
                }
            }

            editor.WriteMessage($"     未找到匹配");
            // An empty string tells the caller there was no match, and the caller then falls back
            // to the first media.
            return "";
        }

        /// <summary>
        /// 从图纸名称中解析毫米尺寸
        /// </summary>
        private static bool TryParseMediaSize(string mediaName, out double width, out double height)
        {
            width = height = 0;
            // Null or empty gives false with both sizes at 0.
            if (string.IsNullOrEmpty(mediaName)) return false;
            try
            {
                // Reads the first "(W x H" pair; e.g. "ISO_A3_(420.00_x_297.00_MM)" and
                // "A3 (420.00 x 297.00 mm)" both give 420 and 297.
                var match = Regex.Match(
                    mediaName,
                    @"\((\d+\.?\d*)[\s_]*x[\s_]*(\d+\.?\d*)");
                if (match.Success)
                {
                    // The match is case-sensitive, so only a lowercase x separates the numbers;
                    // they are parsed with the current culture, and a zero value makes the method
                    // return false.
                    double.TryParse(match.Groups[1].Value, out width);
                    double.TryParse(match.Groups[2].Value, out height);
                    return width > 0 && height > 0;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only names get a fixed placeholder; otherwise each invalid
        /// file-name character becomes an underscore and the result is trimmed.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "未命名";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        private static string GetExtension(string printerName)
        {
            // Tests are made in order on the lowercased file name, so one containing both "pdf"
            // and "png" gives .pdf; e.g. "Plot PNG.pc3" gives .png, and a name matching none of
            // them gives .pdf.
            if (string.IsNullOrEmpty(printerName)) return ".pdf";
            string n = System.IO.Path.GetFileName(printerName).ToLower();
            if (n.Contains("pdf")) return ".pdf";
            if (n.Contains("dwf")) return ".dwf";
            if (n.Contains("png")) return ".png";
            if (n.Contains("jpg") || n.Contains("jpeg")) return ".jpg";
            return ".pdf";
        }
    }
}
