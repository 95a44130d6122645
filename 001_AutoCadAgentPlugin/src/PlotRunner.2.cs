/*
 * Plots each print item to a file through the AutoCAD publish engine, using one engine and one
 * progress dialog per item. For each item it straightens the rotated title frame, pads it by the
 * margins, converts the box to the current view's display coordinates and stretches it to the
 * chosen paper's aspect ratio before setting it as the plot window. Paper comes from the PC3's
 * user-defined media when one fits, otherwise from the sheet size's mapped media name. Background
 * plotting is switched off for the batch and restored afterwards when its old value could be read.
 * An item succeeds only when a freshly written output file larger than 1000 bytes is found.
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
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using PrintingView = Autodesk.AutoCAD.Windows.Window;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 批量打印服务 - 使用AutoCAD自有的Plot API
    /// </summary>
    public static class PlotRunner
    {
        /// <summary>
        /// Items run in sequence on the caller's thread, and a failure marks only that item's
        /// PrintStatus before the loop moves on. Margins are multiplied by each item's FrameScale
        /// before being added to the window, so a margin of 5 at scale 100 widens that side by 500
        /// drawing units. onProgress may be null.
        /// </summary>
        public static void BatchPlot(IList<PrintItem> items, string printerName, string styleSheet, string outputDir,
            double marginLeft, double marginRight, double marginTop, double marginBottom,
            Action<PrintItem, string> onProgress)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var editor = doc.Editor;
            var db = doc.Database;

            // A path such as C:\cfg\plotter.pc3 becomes plotter.pc3, while a name without the .pc3
            // suffix is passed through unchanged, path included.
            string pcName = Path.GetFileName(printerName);
            if (!pcName.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase)) pcName = printerName;

            string styleName = "";
            // An empty name or the default acad.ctb leaves styleName empty, so no style sheet is
            // set and the one copied from the layout stays.
            if (!string.IsNullOrEmpty(styleSheet) && styleSheet != "acad.ctb")
                styleName = Path.GetFileName(styleSheet);
            // The extension is chosen once from the device name and used for every item.
            string ext = GetExtension(printerName);

            int successCount = 0;
            int failCount = 0;
            int total = 0;

            // The previous value is kept so it can be put back after the loop. If reading it
            // fails, it stays null and nothing is restored.
            object oldBgPlot = null;
            try { oldBgPlot = Application.GetSystemVariable("BACKGROUNDPLOT"); } catch { }
            // With background plotting off the plot runs in the foreground, so the file has been
            // written by the time the checks below look for it.
            try { Application.SetSystemVariable("BACKGROUNDPLOT", 0); } catch { }

            // Polls every 100 ms, with no time limit, until any plot already in progress has
            // finished, because a new publish engine is created for each item below.
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                System.Threading.Thread.Sleep(100);

            foreach (var item in items)
            {
                total++;
                PlotProgressDialog ppd = null;
                PlotEngine pe = null;
                try
                {
                    // A fresh dialog is made for each item and set up for one sheet. Its begin
                    // calls happen before BeginPlot receives it, and the matching end calls run in
                    // finally.
                    ppd = new PlotProgressDialog(false, 1, true);
                    ppd.PlotProgressPos = 0;
                    ppd.LowerPlotProgressRange = 0;
                    ppd.UpperPlotProgressRange = 1;
                    ppd.OnBeginPlot();
                    ppd.IsVisible = true;
                    ppd.OnBeginSheet();
                    ppd.LowerSheetProgressRange = 0;
                    ppd.UpperSheetProgressRange = 1;

                    pe = PlotFactory.CreatePublishEngine();
                    // continue still runs the finally block, which closes the dialog; pe is null,
                    // so no engine cleanup is attempted.
                    if (pe == null) { failCount++; item.PrintStatus = "失败"; continue; }
                    pe.BeginPlot(ppd, null);

                    // Uses the printer media name mapped from the sheet size, falling back to the
                    // raw size text when no mapping exists.
                    string pcSheet = SheetSize.GetPrinterMediaName(item.SheetSize);
                    if (string.IsNullOrEmpty(pcSheet)) pcSheet = item.SheetSize;

                    string suffix = ext.ToLower();
                    // Trims the name, then turns invalid file name characters and spaces into
                    // underscores, so "Sheet 1/2" becomes "Sheet_1_2". The extension comes from
                    // the device.
                    string safeName = MakeSafeFileName(item.OutputFileName).Replace(" ", "_");
                    string filename = safeName + suffix;
                    string outputFile = Path.Combine(outputDir, filename);

                    // Corners are normalized so the window may be given in any corner order. winW
                    // and winH are used later only to decide orientation.
                    double wx0 = Math.Min(item.WindowX1, item.WindowX2);
                    double wy0 = Math.Min(item.WindowY1, item.WindowY2);
                    double wx1 = Math.Max(item.WindowX1, item.WindowX2);
                    double wy1 = Math.Max(item.WindowY1, item.WindowY2);
                    double winW = wx1 - wx0;
                    double winH = wy1 - wy0;

                    // Reported before the plot starts. The final result is written to
                    // item.PrintStatus rather than passed to the callback.
                    onProgress?.Invoke(item, "打印中");
                    // Exceptions inside this block fail only the current item. The outer catch
                    // covers the dialog and engine setup done before it.
                    using (var layoutTr = db.TransactionManager.StartTransaction())
                    try
                    {
                        // Settings are copied from the current layout into a new PlotSettings
                        // object and changed there, so the layout itself is only read.
                        var layout = GetCurrentLayout(db);
                        var ps = new PlotSettings(layout.ModelType);
                        ps.CopyFrom(layout);

                        var validator = PlotSettingsValidator.Current;
                        // Setting the device with a null media and refreshing loads that device's
                        // canonical media list, which is collected as strings.
                        validator.SetPlotConfigurationName(ps, pcName, null);
                        validator.RefreshLists(ps);
                        var mediaList = new List<string>();
                        foreach (object raw in validator.GetCanonicalMediaNameList(ps))
                        {
                            mediaList.Add(raw.ToString());
                        }

                        // 从PC3读取所有自定义纸张的尺寸
                        var pc3Sizes = GetCustomPaperSizesFromPC3(printerName, editor);

                        // 在PC3纸张中查找匹配项
                        string matchLayer = "";
                        // Only the PC3's user-defined media take part. If
                        // GetCustomPaperSizesFromPC3 finds none, this returns an empty string and
                        // the mapped sheet name is used.
                        string matched = FindMatchingMedia(pcSheet, validator, ps, mediaList,
                            item.PrintWidth, item.PrintHeight, item.PrintWidth >= item.PrintHeight, editor, pc3Sizes,
                            out matchLayer);

                        string finalMedia;
                        // The device is set a second time, now with the chosen media name.
                        // finalMedia keeps that name for the size parsing further down.
                        if (!string.IsNullOrEmpty(matched))
                        {
                            finalMedia = matched;
                            validator.SetPlotConfigurationName(ps, pcName, matched);
                        }
                        else
                        {
                            finalMedia = pcSheet;
                            validator.SetPlotConfigurationName(ps, pcName, pcSheet);
                        }

                        if (!string.IsNullOrEmpty(styleName))
                            validator.SetCurrentStyleSheet(ps, styleName);

                        validator.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);

                        // The current view supplies the direction, target and twist used to
                        // express the window in display coordinates.
                        var view = editor.GetCurrentView();

                        double windowX0 = wx0;
                        double windowY0 = wy0;
                        double windowX1 = wx1;
                        double windowY1 = wy1;

                        // P0, P1 and P3 are three corners of the title frame: P0 to P1 runs along
                        // one edge and P0 to P3 along the adjacent edge, so the fourth corner
                        // comes from adding the second edge vector to P1.
                        var frameP0 = new Point3d(item.FrameP0X, item.FrameP0Y, 0.0);
                        var frameP1 = new Point3d(item.FrameP1X, item.FrameP1Y, 0.0);
                        var frameP3 = new Point3d(item.FrameP3X, item.FrameP3Y, 0.0);

                        // fw and fh form the first edge vector and set the frame's angle; fw2 and
                        // fh2 form the second edge vector.
                        double fw = frameP1.X - frameP0.X;
                        double fh = frameP1.Y - frameP0.Y;
                        double fw2 = frameP3.X - frameP0.X;
                        double fh2 = frameP3.Y - frameP0.Y;

                        var frameP2 = new Point3d(frameP1.X + fw2, frameP1.Y + fh2, 0.0);

                        // 将图框旋转摆正后取其外包范围
                        double angle = -Math.Atan2(fh, fw);
                        var frameRotationPoint = frameP0;
                        // Rotating by minus the first edge's angle about P0 lines that edge up
                        // with the X axis. For example, P0 (0,0), P1 (80,60) and P3 (-30,40) give
                        // P2 (50,100). After rotating, the corners are (0,0), (100,0), (100,50)
                        // and (0,50), so the window becomes 0..100 by 0..50.
                        var frameRotationMatrix = Matrix3d.Rotation(angle, Vector3d.ZAxis, frameRotationPoint);
                        var straightenedPoints = new Point3d[]
                        {
                            frameP0.TransformBy(frameRotationMatrix),
                            frameP1.TransformBy(frameRotationMatrix),
                            frameP2.TransformBy(frameRotationMatrix),
                            frameP3.TransformBy(frameRotationMatrix)
                        };

                        windowX0 = straightenedPoints.Min(p => p.X);
                        windowY0 = straightenedPoints.Min(p => p.Y);
                        windowX1 = straightenedPoints.Max(p => p.X);
                        windowY1 = straightenedPoints.Max(p => p.Y);

                        // Margins apply only when at least one is positive. Negative values alone
                        // are ignored, but a negative margin does shrink its side when another
                        // margin is positive.
                        if (marginLeft > 0 || marginRight > 0 || marginTop > 0 || marginBottom > 0)
                        {
                            double frameScale = item.FrameScale;
                            windowX0 -= marginLeft * frameScale;
                            windowY0 -= marginBottom * frameScale;
                            windowX1 += marginRight * frameScale;
                            windowY1 += marginTop * frameScale;
                        }

                        // 将窗口范围转换到当前视图的显示坐标系
                        var windowExtents = new Extents3d(new Point3d(windowX0, windowY0, 0.0), new Point3d(windowX1, windowY1, 0.0));
                        // Builds the display-to-world transform from the view direction, target
                        // and twist, then inverts it to map world to display. For a top view with
                        // no twist and target (1000,500), world point (1200,700) becomes
                        // (200,200).
                        var eyeMatrix = Matrix3d.PlaneToWorld(view.ViewDirection);
                        eyeMatrix = Matrix3d.Displacement(view.Target - Point3d.Origin) * eyeMatrix;
                        eyeMatrix = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * eyeMatrix;
                        eyeMatrix = eyeMatrix.Inverse();
                        windowExtents.TransformBy(eyeMatrix);

                        double eyeMinX = windowExtents.MinPoint.X;
                        double eyeMinY = windowExtents.MinPoint.Y;
                        double eyeMaxX = windowExtents.MaxPoint.X;
                        double eyeMaxY = windowExtents.MaxPoint.Y;
                        // The box size in display coordinates, used only to form the scale factors
                        // below.
                        double eyeWidth = Math.Abs(eyeMaxX - eyeMinX);
                        double eyeHeight = Math.Abs(eyeMaxY - eyeMinY);

                        // 按视图扭转角修正窗口中心
                        double viewTwist = view.ViewTwist;
                        // Rotates the half-size vector by the twist angle and shifts the box by
                        // the difference so its center follows the twist. With zero twist the
                        // offset is 0. With a 90° twist and a 100 by 50 box, (50,25) rotates to
                        // (-25,50), giving an offset of (75,-25).
                        double straightWidth = Math.Abs(windowX1 - windowX0);
                        double straightHeight = Math.Abs(windowY1 - windowY0);
                        double halfWidth = straightWidth / 2;
                        double halfHeight = straightHeight / 2;
                        double cos = Math.Cos(viewTwist);
                        double sin = Math.Sin(viewTwist);
                        double rotatedX = halfWidth * cos - halfHeight * sin;
                        double rotatedY = halfWidth * sin + halfHeight * cos;
                        double offsetX = halfWidth - rotatedX;
                        double offsetY = halfHeight - rotatedY;
                        eyeMinX += offsetX;
                        eyeMaxX += offsetX;
                        eyeMinY += offsetY;
                        eyeMaxY += offsetY;

                        double frameCenterX = (eyeMinX + eyeMaxX) / 2;
                        double frameCenterY = (eyeMinY + eyeMaxY) / 2;
                        // scaleX times straightWidth equals eyeWidth, so printableFrameWidth and
                        // printableFrameHeight come back to the straightened width and height
                        // whenever the display-space size is nonzero.
                        double scaleX = eyeWidth / straightWidth;
                        double scaleY = eyeHeight / straightHeight;
                        double printableFrameWidth = eyeWidth / scaleX;
                        double printableFrameHeight = eyeHeight / scaleY;

                        // 获取纸张的真实尺寸以计算窗口比例（必须与所用的纸张匹配）
                        double mediaWidth = 0, mediaHeight = 0;
                        // If parsing fails, both sizes stay 0 and paperAspectRatio becomes NaN.
                        // The tolerance test below is then false, and the window keeps the frame's
                        // own proportions.
                        TryParseMediaSize(finalMedia, out mediaWidth, out mediaHeight);
                        // A landscape window pairs its longer side with the paper's longer side, so
                        // the ratio compares like with like.
                        bool isLandscape = winW > winH;
                        double paperWidthMm = isLandscape ? Math.Max(mediaWidth, mediaHeight) : Math.Min(mediaWidth, mediaHeight);
                        double paperHeightMm = isLandscape ? Math.Min(mediaWidth, mediaHeight) : Math.Max(mediaWidth, mediaHeight);

                        double paperAspectRatio = paperWidthMm / paperHeightMm;
                        double viewportAspectRatio = printableFrameWidth / printableFrameHeight;
                        double scaledWidth = printableFrameWidth;
                        double scaledHeight = printableFrameHeight;
                        // The window grows in one direction to the paper ratio, so the whole
                        // frame stays inside. For example, a 1000×500 window on 420×297 paper
                        // becomes about 707 tall.
                        if (Math.Abs(viewportAspectRatio - paperAspectRatio) > 0.001)
                        {
                            // A portrait 300 by 600 window on 297 by 420 paper has a ratio of 0.5
                            // against about 0.707, so its width grows to about 424 instead. Ratios
                            // within 0.001 of each other are left alone.
                            if (viewportAspectRatio > paperAspectRatio)
                                scaledHeight = printableFrameWidth / paperAspectRatio;
                            else
                                scaledWidth = printableFrameHeight * paperAspectRatio;
                        }

                        // The stretched box is centred on the twist-corrected frame center, so any
                        // growth is split equally between both sides.
                        double plotMinX = frameCenterX - scaledWidth / 2;
                        double plotMaxX = frameCenterX + scaledWidth / 2;
                        double plotMinY = frameCenterY - scaledHeight / 2;
                        double plotMaxY = frameCenterY + scaledHeight / 2;

                        // The window is given in display coordinates, plotted as a Window type and
                        // centred on the paper.
                        validator.SetPlotWindowArea(ps, new Extents2d(
                            plotMinX,
                            plotMinY,
                            plotMaxX,
                            plotMaxY));
                        validator.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
                        validator.SetPlotCentered(ps, true);

                        // 使用原始窗口宽高自动判断方向（横向或纵向）
                        bool isLandscapeFinal = winW > winH;

                        // A landscape window is rotated 90°. Equal width and height count as
                        // portrait and get no rotation.
                        var plotRotation = isLandscapeFinal
                            ? PlotRotation.Degrees090
                            : PlotRotation.Degrees000;
                        validator.SetPlotRotation(ps, plotRotation);
                        validator.SetUseStandardScale(ps, true);
                        // Scale to fit, with zoom to paper, makes the window fill the chosen media
                        // instead of using a fixed drawing scale.
                        validator.SetStdScaleType(ps, StdScaleType.ScaleToFit);
                        validator.SetZoomToPaperOnUpdate(ps, true);
                        validator.RefreshLists(ps);
                        validator.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);

                        // Lineweights and plot styles are printed, and viewports are drawn before
                        // other objects.
                        ps.PrintLineweights = true;
                        ps.PlotPlotStyles = true;
                        ps.DrawViewportsFirst = true;
                        ps.ShowPlotStyles = true;

                        var pi = new PlotInfo();
                        pi.Layout = layout.Id;
                        pi.OverrideSettings = ps;

                        var pic = new PlotInfoValidator();
                        pic.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                        // The overrides are validated before BeginDocument uses them. MatchEnabled
                        // lets the validator match the requested media against the device.
                        pic.Validate(pi);

                        var pageInfo = new PlotPageInfo();

                        // The output may land in any of four places: the requested path, the
                        // drawing's folder, the desktop or the process's current directory. Each
                        // of the last three keeps only the requested file name.
                        string[] tryPaths = new string[]
                        {
                            outputFile,
                            Path.Combine(Path.GetDirectoryName(doc.Name) ?? "", Path.GetFileName(outputFile)),
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetFileName(outputFile)),
                            Path.Combine(Environment.CurrentDirectory, Path.GetFileName(outputFile))
                        };
                        // A snapshot taken before plotting, holding null for a missing file and
                        // otherwise its last write time. A file that already existed with an
                        // unchanged time is therefore not counted as fresh output.
                        DateTime?[] writeTimesBefore = tryPaths.Select(p => File.Exists(p) ? (DateTime?)File.GetLastWriteTimeUtc(p) : null).ToArray();
                        // The engine calls follow a fixed order for one document of one page:
                        // document, page (marked as the last), graphics, then the matching ends.
                        // EndPlot follows in finally, and the output goes to a file at outputFile.
                        pe.BeginDocument(pi, doc.Name, null, 1, true, outputFile);
                        pe.BeginPage(pageInfo, pi, true, null);
                        pe.BeginGenerateGraphics(null);
                        pe.EndGenerateGraphics(null);
                        pe.EndPage(null);
                        pe.EndDocument(null);

                        bool found = false;
                        long fileSize = 0;
                        // The first candidate in list order whose time differs from its snapshot
                        // wins. A file created from nothing compares non-null against null, so it
                        // counts.
                        for (int k = 0; k < tryPaths.Length; k++)
                        {
                            string tryPath = tryPaths[k];
                            if (File.Exists(tryPath) && File.GetLastWriteTimeUtc(tryPath) != writeTimesBefore[k])
                            {
                                found = true;
                                fileSize = new FileInfo(tryPath).Length;
                                break;
                            }
                        }

                        // A file of 1000 bytes or less counts as a failure, as does finding no
                        // changed file at all.
                        if (found && fileSize > 1000)
                        {
                            successCount++;
                            item.PrintStatus = "已完成";
                        }
                        else
                        {
                            failCount++;
                            item.PrintStatus = "失败";
                        }
                    }
                    catch (System.Exception)
                    {
                        failCount++;
                        item.PrintStatus = "失败";
                    }
                }
                catch (System.Exception)
                {
                    failCount++;
                    item.PrintStatus = "失败";
                }
                finally
                {
                    // Each cleanup step has its own try, so a throwing call does not skip the
                    // rest. The engine is ended and disposed before the dialog closes.
                    if (pe != null)
                    {
                        try { pe.EndPlot(null); } catch (System.Exception) { }
                        try { pe.Dispose(); } catch { }
                    }
                    // The dialog closes the sheet and then the plot, mirroring the order in which
                    // they were begun.
                    if (ppd != null)
                    {
                        try { ppd.OnEndSheet(); } catch { }
                        try { ppd.PlotProgressPos = 1; } catch { }
                        try { ppd.OnEndPlot(); } catch { }
                        try { ppd.Dispose(); } catch { }
                    }
                }
            }

            try
            {
                // The old value is restored only when the earlier read succeeded, and errors while
                // restoring are ignored.
                if (oldBgPlot != null) Application.SetSystemVariable("BACKGROUNDPLOT", oldBgPlot);
            }
            catch (System.Exception) { }

        }

        /// <summary>
        /// 根据窗口宽高判断打印旋转方向
        /// 宽度不小于高度时不旋转，否则旋转90度
        /// </summary>
        private static PlotRotation GetYctLikePlotRotation(double winW, double winH)
        {
            return winW >= winH ? PlotRotation.Degrees000 : PlotRotation.Degrees090;
        }

        /// <summary>
        /// 将PlotRotation枚举转换为文本
        /// </summary>
        private static string RotationToText(PlotRotation rotation)
        {
            // Casting to int maps 0 to 3 onto the four quarter turns, and any other value is shown
            // as its number.
            switch ((int)rotation)
            {
                case 0: return "0度";
                case 1: return "90度";
                case 2: return "180度";
                case 3: return "270度";
                default: return ((int)rotation).ToString();
            }
        }

        /// <summary>
        /// 从介质名称中解析实际的图纸尺寸（支持加长纸）
        /// 例如: "A3(420.00 x 297.00毫米)" → width=420, height=297
        /// </summary>
        private static bool TryParseMediaSize(string mediaName, out double width, out double height)
        {
            // Both outputs start at 0, so every failure path reports zero sizes.
            width = 0;
            height = 0;

            // A null name makes Regex.Match throw. The catch turns that, and any other error, into
            // false with both sizes at 0.
            try
            {
                // 方法1: 从标准格式解析 "A3(420.00 x 297.00毫米)"
                var regex = System.Text.RegularExpressions.Regex.Match(mediaName, @"\((\d+\.?\d*)[\s_]*x[\s_]*(\d+\.?\d*)");
                // The pattern needs an opening parenthesis and then two numbers separated by x,
                // with optional spaces or underscores, so "(594.00_x_841.00" also matches and any
                // text after the second number is ignored. A match holding a zero or unparsable
                // number returns false without trying the name lookup.
                if (regex.Success)
                {
                    double.TryParse(regex.Groups[1].Value, out width);
                    double.TryParse(regex.Groups[2].Value, out height);
                    return width > 0 && height > 0;
                }

                // 方法2: 尝试从本地化名称中解析（中文介质名称）
                return TryParseFromLocaleName(mediaName, out width, out height);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// 从本地化介质名称解析纸张尺寸
        /// 支持: A2+8.08, A3, A0+38.98 等
        /// </summary>
        private static bool TryParseFromLocaleName(string name, out double width, out double height)
        {
            width = 0;
            height = 0;

            if (string.IsNullOrEmpty(name)) return false;

            // 标准图纸尺寸映射
            var sizes = SheetSize.StandardSizes.FirstOrDefault(s =>
                s.PrinterMediaName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The standard sizes are checked first against both the printer media name and the
            // short name, ignoring case.
            if (sizes != null)
            {
                width = sizes.Width;
                height = sizes.Height;
                return true;
            }

            // 尝试解析 "A2+8.08" 格式（加长纸）
            var match = System.Text.RegularExpressions.Regex.Match(name, @"^(A\d)[\+](\d+\.?\d*)$");
            // Only an uppercase A with one digit, then "+" and a number, matches. For example,
            // A2+0.5 gives the A2 width plus 500 with the A2 height. The base lookup uses ==, so
            // it is case-sensitive.
            if (match.Success)
            {
                string baseName = match.Groups[1].Value;
                double extension;
                if (double.TryParse(match.Groups[2].Value, out extension))
                {
                    var baseSize = SheetSize.StandardSizes.FirstOrDefault(s => s.Name == baseName);
                    if (baseSize != null)
                    {
                        // A2+8.08: 宽度 = 基础宽度 + 扩展长度*1000（转换为mm），高度 = 基础高度
                        width = baseSize.Width + extension * 1000;
                        height = baseSize.Height;
                        return width > 0 && height > 0;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 根据图纸尺寸在PC3自定义纸张中查找匹配的介质
        /// 返回: PC3中的介质名称，未找到时返回空字符串
        /// </summary>
        private static string FindMatchingMedia(string targetMedia, Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator validator,
            Autodesk.AutoCAD.DatabaseServices.PlotSettings plSet, List<string> mediaList, double targetW, double targetH, 
            bool isLandscape, Editor editor, Dictionary<string, (double W, double H)> pc3Sizes, out string matchLayer)
        {
            // Both tolerances are in the same units as the PC3 page sizes and the item's print
            // size. The value 5 is for near-exact matches, and 2 is the shortfall allowed when
            // looking for a paper that fits.
            const double tolerance = 5.0;
            const double extendTolerance = 2.0;

            matchLayer = "";

            // Without PC3 sizes there is nothing to match, and the empty result sends the caller
            // to the mapped sheet name.
            if (pc3Sizes == null || pc3Sizes.Count == 0)
            {
                return "";
            }

            // 阶段0: 直接尺寸匹配
            foreach (var kv in pc3Sizes)
            {
                double pw = kv.Value.W;
                double ph = kv.Value.H;
                if (pw <= 0 || ph <= 0) continue;

                // Matches when both sides are within 5, so a 420 by 297 target accepts a 423 by
                // 295 paper. With several hits, which one is returned depends on the dictionary's
                // enumeration order.
                if (Math.Abs(pw - targetW) <= tolerance && Math.Abs(ph - targetH) <= tolerance)
                {
                    matchLayer = "L1";
                    return kv.Key;
                }
            }

            // 阶段0b: 检查旋转匹配（宽高互换的情况）
            foreach (var kv in pc3Sizes)
            {
                double pw = kv.Value.W;
                double ph = kv.Value.H;
                if (pw <= 0 || ph <= 0) continue;

                // The same test with width and height swapped, for a paper defined in the other
                // orientation.
                if (Math.Abs(pw - targetH) <= tolerance && Math.Abs(ph - targetW) <= tolerance)
                {
                    return kv.Key;
                }
            }

            // 阶段1: 选取能容纳图纸的最小PC3自定义纸张
            double bestArea = double.MaxValue;
            var best = "";
            foreach (var kv in pc3Sizes)
            {
                double pw = kv.Value.W;
                double ph = kv.Value.H;
                if (pw <= 0 || ph <= 0) continue;

                // A paper qualifies if it covers the target in either orientation, with each side
                // allowed to be up to 2 short. Among those, the smallest area wins: for a 420 by
                // 297 target, a 500 by 300 paper (150000) beats a 600 by 400 paper (240000).
                bool sizeMatch = pw >= targetW - extendTolerance && ph >= targetH - extendTolerance;
                bool swapMatch = pw >= targetH - extendTolerance && ph >= targetW - extendTolerance;

                if (sizeMatch || swapMatch)
                {
                    double area = pw * ph;
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = kv.Key;
                    }
                }
            }

            if (!string.IsNullOrEmpty(best)) return best;

            return "";
        }

        /// <summary>
        /// 获取当前布局
        /// </summary>
        private static Layout GetCurrentLayout(Database db)
        {
            // The transaction is committed so the layout stays open in the caller's transaction,
            // where it is used only as a read-only source.
            using (var ta = db.TransactionManager.StartTransaction())
            {
                // Uses whichever layout name is current in LayoutManager, which may be the model
                // layout.
                var layoutManager = LayoutManager.Current;
                ObjectId layoutId = layoutManager.GetLayoutId(layoutManager.CurrentLayout);
                var layout = ta.GetObject(layoutId, OpenMode.ForRead) as Layout;
                ta.Commit();
                return layout;
            }
        }

        /// <summary>
        /// 清理文件名
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            // Null, empty or whitespace-only names get a fixed placeholder instead of an empty
            // file name.
            if (string.IsNullOrWhiteSpace(name)) return "未命名";
            // Each character that the platform forbids in file names is replaced by an underscore,
            // and trimming happens last.
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');
            return name.Trim();
        }

        /// <summary>
        /// 根据设备名称判断输出文件扩展名
        /// </summary>
        private static string GetExtension(string printerName)
        {
            // Checks the lowercased file name for substrings in a fixed order, so a name holding
            // both pdf and png gives .pdf. Empty or unmatched names also give .pdf.
            if (string.IsNullOrEmpty(printerName)) return ".pdf";
            string lower = Path.GetFileName(printerName).ToLower();
            if (lower.Contains("pdf")) return ".pdf";
            if (lower.Contains("dwf")) return ".dwf";
            if (lower.Contains("png")) return ".png";
            if (lower.Contains("jpg") || lower.Contains("jpeg")) return ".jpg";
            return ".pdf";
        }

        /// <summary>
        /// 从PC3文件中直接读取自定义纸张的尺寸
        /// 使用AutoCAD的PlotConfigManager API
        /// </summary>
        private static Dictionary<string, (double W, double H)> GetCustomPaperSizesFromPC3(string pc3Name, Editor editor)
        {
            // Media names are keys that compare without regard to case.
            var result = new Dictionary<string, (double W, double H)>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(pc3Name))
                return result;

            // Makes the named configuration current and reads its canonical media names. A null
            // configuration or an empty list returns an empty dictionary.
            try
            {
                // 设置当前打印机配置
                var config = Autodesk.AutoCAD.PlottingServices.PlotConfigManager.SetCurrentConfig(pc3Name);
                if (config == null)
                {
                    return result;
                }

                // 获取所有可用的介质名称
                var availableMedia = config.CanonicalMediaNames;
                if (availableMedia == null || availableMedia.Count == 0)
                {
                    return result;
                }

                int count = 0;
                foreach (string mediaName in availableMedia)
                {
                    try
                    {
                        // 获取每个介质的尺寸
                        var mediaBounds = config.GetMediaBounds(mediaName);
                        // The page size's X and Y are taken as width and height. A media whose
                        // bounds cannot be read is skipped by the inner catch without stopping the
                        // loop.
                        var pageSize = mediaBounds.PageSize;
                        double w = pageSize.X;
                        double h = pageSize.Y;

                        // 只处理UserDefined格式的自定义纸张
                        if (w > 0 && h > 0 && mediaName.IndexOf("UserDefined", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Only media whose names contain UserDefined and whose sizes are
                            // positive are kept, so standard sizes never reach FindMatchingMedia.
                            result[mediaName] = (w, h);
                            count++;
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                // Errors from loading the configuration are reported on the command line, and
                // whatever was collected so far is returned.
                editor.WriteMessage("\n[PC3] error: " + ex.Message);
            }

            return result;
        }
    }
}
