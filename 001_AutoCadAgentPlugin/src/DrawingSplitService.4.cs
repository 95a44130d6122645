/*
 * Post-processes the drawings produced by a split. For a paper-space split, it reopens the saved
 * DWG and erases every entity in each paper-space layout, except that the target layout keeps
 * whatever overlaps the frame rectangle plus the viewports (and their clip boundaries) that
 * overlap it. The target layout's viewport geometry is captured before erasing and written back
 * afterwards, then the file is saved over itself. For model-space output, the frame's rotation can
 * be written into the active view. Loaded external references from the source are copied into a
 * per-source folder beside the output, relinked, and optionally have their layer states restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// Returns true when the reference's block definition is an attached or overlaid external
        /// reference.
        /// </summary>
        private static bool IsXrefReference(BlockReference bref, Transaction tr)
        {
            try
            {
                var record = tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                return record != null && (record.IsFromExternalReference || record.IsFromOverlayReference);
            }
            catch
            {
                // A failure to open the definition is treated the same as an xref.
                return true;
            }
        }

        /// <summary>
        /// Builds an axis-aligned box over the two window corners and frame corners P0, P1 and P3.
        /// For example, window (0,0)-(420,297) with P0 (10,10), P1 (410,10) and P3 (10,287) gives
        /// min (0,0) and max (420,297).
        /// </summary>
        private static Extents2d GetFrameBounds(PrintItem frame)
        {
            double[] xs =
            {
                frame.WindowX1,
                frame.WindowX2,
                frame.FrameP0X,
                frame.FrameP1X,
                frame.FrameP3X
            };
            double[] ys =
            {
                frame.WindowY1,
                frame.WindowY2,
                frame.FrameP0Y,
                frame.FrameP1Y,
                frame.FrameP3Y
            };

            double minX = xs.Min();
            double maxX = xs.Max();
            double minY = ys.Min();
            double maxY = ys.Max();
            // When the X span is under 1e-6, the range is rebuilt from the two window X values
            // alone; the Y axis below gets the same treatment.
            if (Math.Abs(maxX - minX) < 0.000001)
            {
                minX = Math.Min(frame.WindowX1, frame.WindowX2);
                maxX = Math.Max(frame.WindowX1, frame.WindowX2);
            }
            if (Math.Abs(maxY - minY) < 0.000001)
            {
                minY = Math.Min(frame.WindowY1, frame.WindowY2);
                maxY = Math.Max(frame.WindowY1, frame.WindowY2);
            }

            return new Extents2d(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Reopens an already written DWG in a side database, trims its paper-space layouts against
        /// the frame in one transaction, and saves it back to the same path. The target layout is
        /// the one whose name matches frame.SpaceName ignoring case.
        /// </summary>
        private static void TrimLayoutOutput(string outputPath, PrintItem frame)
        {
            Log($"开始处理布局拆分输出: {outputPath}, layout={frame.SpaceName}");
            using (new CommandDialogSuppressionScope())
            using (var outDb = new Database(false, true))
            {
                // CloseInput(true) loads every object and releases the file, so the SaveAs at the
                // end can overwrite the same path.
                outDb.ReadDwgFile(outputPath, FileOpenMode.OpenForReadAndReadShare, true, "");
                outDb.CloseInput(true);

                using (var tr = outDb.TransactionManager.StartTransaction())
                {
                    var layoutDict = tr.GetObject(outDb.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (layoutDict == null)
                    {
                        throw new InvalidOperationException("Unable to read layout dictionary.");
                    }

                    Extents2d frameBounds = GetFrameBounds(frame);
                    Log("布局清理边界: layout=" + frame.SpaceName
                        + ", min=(" + frameBounds.MinPoint.X.ToString("0.###", CultureInfo.InvariantCulture)
                        + "," + frameBounds.MinPoint.Y.ToString("0.###", CultureInfo.InvariantCulture)
                        + "), max=(" + frameBounds.MaxPoint.X.ToString("0.###", CultureInfo.InvariantCulture)
                        + "," + frameBounds.MaxPoint.Y.ToString("0.###", CultureInfo.InvariantCulture)
                        + ")");

                    // This flag only drives the log entry after the loop; the erasing in the loop
                    // runs the same way whether or not a layout matched.
                    bool targetLayoutFound = false;

                    foreach (DBDictionaryEntry entry in layoutDict)
                    {
                        var layout = tr.GetObject(entry.Value, OpenMode.ForRead, false) as Layout;
                        // The model layout is skipped, so model-space content is never trimmed
                        // here.
                        if (layout == null || layout.ModelType)
                        {
                            continue;
                        }

                        bool isTargetLayout = string.Equals(layout.LayoutName, frame.SpaceName, StringComparison.OrdinalIgnoreCase);
                        if (isTargetLayout)
                        {
                            targetLayoutFound = true;
                        }

                        var btr = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead, false) as BlockTableRecord;
                        if (btr == null)
                        {
                            continue;
                        }

                        // For non-target layouts the preserve set is empty and nothing is
                        // captured, so every entity there becomes an erase candidate. Viewport
                        // states must be captured before any erasing so they can be reapplied
                        // afterwards.
                        var preserveIds = CollectLayoutViewportPreserveIds(btr, tr, frameBounds, isTargetLayout);
                        var viewportStates = CaptureLayoutViewportStates(tr, preserveIds);
                        var eraseIds = new List<ObjectId>();

                        // Ids are gathered here and erased in a second pass rather than while this
                        // record is being enumerated.
                        foreach (ObjectId oid in btr)
                        {
                            if (oid.IsNull || oid.IsErased)
                            {
                                continue;
                            }

                            if (preserveIds.Contains(oid))
                            {
                                continue;
                            }

                            var ent = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                            if (ent == null)
                            {
                                continue;
                            }

                            // In the target layout, anything whose extents overlap the frame is
                            // kept, including entities whose extents cannot be read, since the
                            // overlap test returns true for those.
                            if (isTargetLayout && EntityIntersectsBounds(ent, frameBounds))
                            {
                                continue;
                            }

                            eraseIds.Add(oid);
                        }

                        Log("布局清理候选: layout=" + layout.LayoutName
                            + ", target=" + isTargetLayout
                            + ", preserve=" + preserveIds.Count
                            + ", erase=" + eraseIds.Count
                            + ", types=" + DescribeEntityTypes(tr, eraseIds));

                        // Each erase runs in its own try, so one failing object is logged and the
                        // rest are still erased.
                        foreach (ObjectId id in eraseIds)
                        {
                            try
                            {
                                var obj = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (obj != null && !obj.IsErased)
                                {
                                    obj.Erase();
                                }
                            }
                            catch (Exception ex)
                            {
                                Log($"清理布局对象失败: layout={layout.LayoutName}, id={id} | {ex.Message}");
                            }
                        }

                        // Only the target layout had viewport states captured, so only it needs
                        // them restored.
                        if (isTargetLayout)
                        {
                            RestoreLayoutViewportStates(tr, viewportStates);
                        }
                        Log($"布局清理: {layout.LayoutName}, target={isTargetLayout}, erased={eraseIds.Count}");
                    }

                    if (!targetLayoutFound)
                    {
                        Log("未找到目标布局，保留输出文件原布局: " + frame.SpaceName);
                    }

                    // Switches the saved drawing to paper space; a failure here is ignored so the
                    // commit still happens.
                    try { outDb.TileMode = false; } catch { }
                    tr.Commit();
                }

                // The output keeps the DWG version it was read with.
                outDb.SaveAs(outputPath, outDb.OriginalFileVersion);
            }
        }

        /// <summary>
        /// Records the position, size and view settings of each viewport in the given ids. Ids that
        /// are not viewports, such as clip boundary entities in the preserve set, are skipped. A
        /// per-id failure is logged and does not stop the rest.
        /// </summary>
        private static List<LayoutViewportState> CaptureLayoutViewportStates(Transaction tr, IEnumerable<ObjectId> ids)
        {
            var states = new List<LayoutViewportState>();
            foreach (ObjectId id in ids)
            {
                try
                {
                    var viewport = tr.GetObject(id, OpenMode.ForRead, false) as Viewport;
                    if (viewport == null)
                    {
                        continue;
                    }

                    states.Add(new LayoutViewportState
                    {
                        Id = id,
                        CenterPoint = viewport.CenterPoint,
                        Width = viewport.Width,
                        Height = viewport.Height,
                        ViewCenter = viewport.ViewCenter,
                        ViewHeight = viewport.ViewHeight,
                        CustomScale = viewport.CustomScale,
                        TwistAngle = viewport.TwistAngle,
                        ViewDirection = viewport.ViewDirection,
                        ViewTarget = viewport.ViewTarget,
                        Locked = viewport.Locked
                    });
                }
                catch (Exception ex)
                {
                    Log("捕获布局视口状态失败: id=" + id + " | " + ex.Message);
                }
            }

            if (states.Count > 0)
            {
                Log("已捕获布局视口状态: count=" + states.Count);
            }
            return states;
        }

        /// <summary>
        /// Writes captured viewport settings back in the same transaction. Viewports that are
        /// missing or erased are skipped, and each failure is logged per viewport.
        /// </summary>
        private static void RestoreLayoutViewportStates(Transaction tr, IEnumerable<LayoutViewportState> states)
        {
            int restored = 0;
            foreach (var state in states)
            {
                try
                {
                    var viewport = tr.GetObject(state.Id, OpenMode.ForWrite, false) as Viewport;
                    if (viewport == null || viewport.IsErased)
                    {
                        continue;
                    }

                    // The lock is cleared before writing and reapplied last from the captured
                    // value, so a locked viewport ends up locked again.
                    viewport.Locked = false;
                    viewport.CenterPoint = state.CenterPoint;
                    viewport.Width = state.Width;
                    viewport.Height = state.Height;
                    // Direction and target are set before view center and height, because the view
                    // center is expressed relative to the view those two define.
                    viewport.ViewDirection = state.ViewDirection;
                    viewport.ViewTarget = state.ViewTarget;
                    viewport.ViewCenter = state.ViewCenter;
                    viewport.ViewHeight = state.ViewHeight;
                    viewport.TwistAngle = state.TwistAngle;
                    viewport.CustomScale = state.CustomScale;
                    viewport.Locked = state.Locked;
                    restored++;
                }
                catch (Exception ex)
                {
                    Log("恢复布局视口状态失败: id=" + state.Id + " | " + ex.Message);
                }
            }

            if (restored > 0)
            {
                Log("已恢复布局视口状态: count=" + restored);
            }
        }

        /// <summary>
        /// Summarises ids as type counts in first-seen order. For example, three lines and one
        /// circle give "Line:3,Circle:1", and an empty list gives an empty string. Ids that resolve
        /// to null count as "null", and ids that throw count as "read-failed".
        /// </summary>
        private static string DescribeEntityTypes(Transaction tr, IEnumerable<ObjectId> ids)
        {
            try
            {
                return string.Join(",", ids.Select(id =>
                {
                    try
                    {
                        var obj = tr.GetObject(id, OpenMode.ForRead, false);
                        return obj?.GetType().Name ?? "null";
                    }
                    catch
                    {
                        return "read-failed";
                    }
                })
                .GroupBy(x => x)
                .Select(g => g.Key + ":" + g.Count().ToString()));
            }
            catch (Exception ex)
            {
                return "统计失败:" + ex.Message;
            }
        }

        /// <summary>
        /// Returns the ids to keep in the target layout: each viewport whose extents overlap the
        /// bounds, plus its non-rectangular clip entity when clipping is on. For a non-target
        /// layout or a null record, it returns an empty set.
        /// </summary>
        private static HashSet<ObjectId> CollectLayoutViewportPreserveIds(BlockTableRecord btr, Transaction tr, Extents2d bounds, bool isTargetLayout)
        {
            var ids = new HashSet<ObjectId>();
            if (!isTargetLayout || btr == null)
            {
                return ids;
            }

            foreach (ObjectId oid in btr)
            {
                if (oid.IsNull || oid.IsErased)
                {
                    continue;
                }

                var viewport = tr.GetObject(oid, OpenMode.ForRead, false) as Viewport;
                if (viewport == null)
                {
                    continue;
                }

                bool intersects = EntityIntersectsBounds(viewport, bounds);
                LogLayoutViewport(viewport, oid, intersects);
                if (!intersects)
                {
                    continue;
                }

                ids.Add(oid);
                // A failure to read the clip boundary is logged, but the viewport itself has
                // already been kept.
                try
                {
                    if (viewport.NonRectClipOn && !viewport.NonRectClipEntityId.IsNull && !viewport.NonRectClipEntityId.IsErased)
                    {
                        ids.Add(viewport.NonRectClipEntityId);
                    }
                }
                catch (Exception ex)
                {
                    Log("读取布局视口裁剪边界失败: " + ex.Message);
                }
            }

            Log("布局视口保留对象数: " + ids.Count);
            return ids;
        }

        /// <summary>
        /// Logs one viewport's geometry for diagnosis. Clip and extents are read in their own try
        /// blocks so either can fail without losing the rest of the line, and the outer catch keeps
        /// this method from throwing.
        /// </summary>
        private static void LogLayoutViewport(Viewport viewport, ObjectId id, bool intersects)
        {
            try
            {
                string clipInfo = "none";
                try
                {
                    if (viewport.NonRectClipOn)
                    {
                        clipInfo = viewport.NonRectClipEntityId.IsNull ? "on/null" : viewport.NonRectClipEntityId.ToString();
                    }
                }
                catch (Exception ex)
                {
                    clipInfo = "读取失败:" + ex.Message;
                }

                string extentsInfo = "none";
                try
                {
                    extentsInfo = FormatExtents(viewport.GeometricExtents);
                }
                catch (Exception ex)
                {
                    extentsInfo = "读取失败:" + ex.Message;
                }

                Log("布局视口: id=" + id
                    + ", intersects=" + intersects
                    + ", extents=" + extentsInfo
                    + ", center=" + FormatPoint(viewport.CenterPoint)
                    + ", size=" + viewport.Width.ToString("0.###", CultureInfo.InvariantCulture) + "x" + viewport.Height.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", viewCenter=" + FormatPoint(viewport.ViewCenter)
                    + ", viewHeight=" + viewport.ViewHeight.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", customScale=" + viewport.CustomScale.ToString("0.######", CultureInfo.InvariantCulture)
                    + ", twist=" + viewport.TwistAngle.ToString("0.######", CultureInfo.InvariantCulture)
                    + ", clip=" + clipInfo);
            }
            catch (Exception ex)
            {
                Log("记录布局视口失败: id=" + id + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Overlap test on X and Y only, with a 0.0001 tolerance, so touching edges count. For
        /// example, an entity spanning X 100..120 against bounds starting at 120.00005 still
        /// counts, because 120 &gt;= 120.00005 - 0.0001.
        /// </summary>
        private static bool EntityIntersectsBounds(Entity ent, Extents2d bounds)
        {
            try
            {
                Extents3d ex = ent.GeometricExtents;
                // Min and max are re-ordered so inverted extents still compare correctly.
                double entMinX = Math.Min(ex.MinPoint.X, ex.MaxPoint.X);
                double entMaxX = Math.Max(ex.MinPoint.X, ex.MaxPoint.X);
                double entMinY = Math.Min(ex.MinPoint.Y, ex.MaxPoint.Y);
                double entMaxY = Math.Max(ex.MinPoint.Y, ex.MaxPoint.Y);

                return entMaxX >= bounds.MinPoint.X - 0.0001
                    && entMinX <= bounds.MaxPoint.X + 0.0001
                    && entMaxY >= bounds.MinPoint.Y - 0.0001
                    && entMinY <= bounds.MaxPoint.Y + 0.0001;
            }
            catch
            {
                // When extents cannot be computed, the entity counts as overlapping; in
                // TrimLayoutOutput this keeps it in the target layout.
                return true;
            }
        }

        /// <summary>
        /// Copies direction, target, center and size from the source view into the "*Active"
        /// viewport record, and sets its twist from the frame's P0-to-P1 edge. For example, P0
        /// (0,0) and P1 (0,10) give atan2(10,0) = pi/2, so ViewTwist becomes -pi/2. When P0 equals
        /// P1, the fallback -sourceView.ViewTwist is negated back, so the source twist is kept
        /// unchanged.
        /// </summary>
        private static void ApplyModelViewToDatabase(Database db, ViewTableRecord sourceView, PrintItem frame, Transaction tr)
        {
            if (sourceView == null || frame == null) return;
            try
            {
                var vpTable = tr.GetObject(db.ViewportTableId, OpenMode.ForRead) as ViewportTable;
                if (vpTable != null && vpTable.Has("*Active"))
                {
                    var activeVp = tr.GetObject(vpTable["*Active"], OpenMode.ForWrite) as ViewportTableRecord;
                    if (activeVp != null)
                    {
                        activeVp.ViewDirection = sourceView.ViewDirection;
                        activeVp.Target = sourceView.Target;
                        activeVp.CenterPoint = sourceView.CenterPoint;
                        activeVp.Height = sourceView.Height;
                        activeVp.Width = sourceView.Width;
                        activeVp.ViewTwist = -GetFrameAngle(frame, -sourceView.ViewTwist);
                    }
                }
                // This is logged even when no "*Active" record exists; only exceptions take the
                // failure path.
                Log("Model view direction written");
            }
            catch (Exception ex)
            {
                Log("写入模型视图方向失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the angle of the P0-to-P1 edge in radians, or the fallback when both deltas are
        /// within 1e-9 of zero.
        /// </summary>
        private static double GetFrameAngle(PrintItem frame, double fallback)
        {
            try
            {
                double dx = frame.FrameP1X - frame.FrameP0X;
                double dy = frame.FrameP1Y - frame.FrameP0Y;
                if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                {
                    return Math.Atan2(dy, dx);
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns the source drawing's xrefs that have a block record, including nested and
        /// unloaded ones, and logs top-level overlay, top-level attach and nested counts. On
        /// failure it returns an empty list.
        /// </summary>
        private static List<XrefInfo> CollectSourceXrefsForSplit(Database sourceDb)
        {
            try
            {
                var xrefs = XrefBindService.CollectXrefs(sourceDb)
                    .Where(x => x != null && x.BlockTableRecordId != ObjectId.Null)
                    .ToList();
                int overlayCount = xrefs.Count(x => !x.IsNested && x.IsOverlay);
                int attachCount = xrefs.Count(x => !x.IsNested && !x.IsOverlay);
                int nestedCount = xrefs.Count(x => x.IsNested);
                Log($"源图参照总数={xrefs.Count}, 顶层覆盖={overlayCount}, 顶层附着={attachCount}, 嵌套={nestedCount}");
                return xrefs;
            }
            catch (Exception ex)
            {
                Log("读取源图参照管理器失败: " + ex);
                return new List<XrefInfo>();
            }
        }

        /// <summary>
        /// True when at least one xref has a block record, is loaded, and has a non-blank path; any
        /// failure yields false.
        /// </summary>
        private static bool HasActiveXrefsForSplit(Database sourceDb)
        {
            try
            {
                return XrefBindService.CollectXrefs(sourceDb)
                    .Any(x => x != null
                        && x.BlockTableRecordId != ObjectId.Null
                        && !x.IsUnloaded
                        && !string.IsNullOrWhiteSpace(x.Path));
            }
            catch (Exception ex)
            {
                Log("判断源图活动参照失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs only when the context reports active xrefs; a null context counts as none. Prepared
        /// copies are reused when non-empty, otherwise the files are copied now. Relinking then
        /// produces the path map used for layer-state restoration. Any failure is logged and not
        /// rethrown, so the output file is left as it is.
        /// </summary>
        private static void ProcessOutputXrefsAndRestoreLayers(
            string outputPath,
            string outputDir,
            string sourceBaseName,
            SplitXrefContext context,
            bool restoreLayerStateByOpeningDocument)
        {
            if (context?.HasActiveXrefs != true) return;

            try
            {
                var copyInfos = context.PreparedCopies != null && context.PreparedCopies.Count > 0
                    ? context.PreparedCopies
                    : CopyOutputXrefs(context, outputPath, outputDir, sourceBaseName);
                string xrefFolder = GetSplitXrefFolder(outputDir, sourceBaseName);
                var pathMap = RelinkOutputXrefsAndBuildMap(outputPath, outputDir, copyInfos, context, xrefFolder);
                if (restoreLayerStateByOpeningDocument)
                {
                    RestoreXrefLayerStatesByOpeningDocument(outputPath, context.LayerStates, pathMap);
                }
                else
                {
                    Log("布局空间输出跳过打开文档恢复外参图层状态: " + outputPath);
                }
            }
            catch (Exception ex)
            {
                Log("输出DWG参照底图处理失败: " + outputPath + " | " + ex);
            }
        }

        /// <summary>
        /// Copies every loaded source xref with a non-blank path into the split xref folder, with
        /// nested ones included. Paths are resolved against the source directory, and missing files
        /// are logged and skipped. Returns one entry per successful copy.
        /// </summary>
        private static List<XrefCopyInfo> CopyOutputXrefs(
            SplitXrefContext context,
            string outputPath,
            string outputDir,
            string sourceBaseName)
        {
            var copied = new List<XrefCopyInfo>();
            if (context?.HasActiveXrefs != true) return copied;

            Log("开始按源图参照管理器复制参照: " + outputPath);

            // This case-insensitive name map is passed to every CopySingleXrefFile call in this
            // loop, so all copies for one output share it.
            var existingDestNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var activeXrefs = context.SourceXrefs
                .Where(x => !string.IsNullOrWhiteSpace(x.Path))
                .Where(x => !x.IsUnloaded)
                .ToList();
            Log("按源图参照清单复制参照, 数量=" + activeXrefs.Count);
            if (activeXrefs.Count == 0)
            {
                return copied;
            }

            string xrefFolder = GetSplitXrefFolder(outputDir, sourceBaseName);
            Directory.CreateDirectory(xrefFolder);
            // Existing .dwg files in the folder are deleted before copying, so files from an
            // earlier run are not left alongside the new copies.
            ClearExistingXrefFolderFiles(xrefFolder);

            foreach (var xref in activeXrefs)
            {
                try
                {
                    string sourcePath = ResolveXrefPath(context.SourceDir, xref.Path);
                    if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                    {
                        Log("外参源文件不存在: name=" + xref.Name + ", path=" + xref.Path + ", resolved=" + sourcePath);
                        continue;
                    }

                    // A failure on one xref is logged by the catch below, and the remaining xrefs
                    // are still copied.
                    string destPath = CopySingleXrefFile(sourcePath, xrefFolder, xref.Path, existingDestNames);
                    copied.Add(new XrefCopyInfo
                    {
                        SourceXref = xref,
                        SourcePath = sourcePath,
                        DestPath = destPath
                    });
                    Log("复制外参: " + sourcePath + " -> " + destPath);
                }
                catch (Exception ex)
                {
                    Log("复制/改写外参失败: name=" + xref.Name + ", path=" + xref.Path + " | " + ex);
                }
            }

            Log("输出DWG外参复制完成: " + outputPath + ", copied=" + copied.Count);
            return copied;
        }

        /// <summary>
        /// The folder name is the sanitized source name plus a fixed suffix. A null outputDir makes
        /// the result a bare relative folder name.
        /// </summary>
        private static string GetSplitXrefFolder(string outputDir, string sourceBaseName)
        {
            string folderName = SanitizeFileName(sourceBaseName) + "参照底图";
            return Path.Combine(outputDir ?? "", folderName);
        }

        /// <summary>
        /// Deletes every .dwg under the folder recursively, clearing read-only first, then removes
        /// empty subfolders. Non-DWG files, and any folders still holding them, are kept, and the
        /// top folder itself is never removed.
        /// </summary>
        private static void ClearExistingXrefFolderFiles(string xrefFolder)
        {
            if (string.IsNullOrWhiteSpace(xrefFolder) || !Directory.Exists(xrefFolder))
            {
                return;
            }

            int removedFiles = 0;
            try
            {
                foreach (string file in Directory.EnumerateFiles(xrefFolder, "*.dwg", SearchOption.AllDirectories))
                {
                    try
                    {
                        TryClearReadOnlyAttribute(file);
                        File.Delete(file);
                        removedFiles++;
                    }
                    catch (Exception ex)
                    {
                        Log("清理旧参照底图失败: " + file + " | " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("清理旧参照底图文件夹失败: " + xrefFolder + " | " + ex.Message);
            }

            if (removedFiles > 0)
            {
                Log("已清理旧参照底图文件: count=" + removedFiles + ", folder=" + xrefFolder);
            }

            try
            {
                // Sorting by descending path length removes child folders before their parents, so
                // a parent emptied by that removal is also deleted.
                foreach (string dir in Directory.EnumerateDirectories(xrefFolder, "*", SearchOption.AllDirectories)
                    .OrderByDescending(x => x.Length))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        {
                            Directory.Delete(dir);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
