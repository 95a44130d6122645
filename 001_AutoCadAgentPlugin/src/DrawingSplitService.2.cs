/*
 * Keeps the drawing output of a model split consistent with the source drawing's view, UCS and
 * xref layer settings. Safe getters capture the source editor's current view and UCS without
 * throwing. Angle helpers reduce a UCS to its X-axis angle, snapped to quarter turns, and
 * GetWorkingUcsForSplit swaps a UCS turned exactly 90, 180 or 270 degrees for WCS. Once an output
 * DWG exists, WaitForFileReady polls until its size settles. NormalizeModelOutputView then reopens
 * the file and rewrites its viewport twist, and RestoreXrefLayerStates reapplies layer flags
 * captured earlier by CreateSplitXrefContext; both save the file in place in its original version
 * and log failures instead of throwing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Exception = System.Exception;

namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// Returns null instead of throwing when there is no editor or the view cannot be read, and
        /// callers then treat the missing view as twist 0.
        /// </summary>
        private static ViewTableRecord? SafeGetCurrentView(Editor? ed)
        {
            try { return ed?.GetCurrentView(); } catch { return null; }
        }

        /// <summary>
        /// Falls back to identity (WCS) if reading the UCS throws, which makes GetUcsAngleToWcs
        /// report 0.
        /// </summary>
        private static Matrix3d SafeGetCurrentUcs(Editor ed)
        {
            try { return ed.CurrentUserCoordinateSystem; } catch { return Matrix3d.Identity; }
        }

        /// <summary>
        /// The UCS assignment and the view update sit in separate try blocks, so a failed UCS
        /// assignment still lets the twist be applied. Only ViewTwist is changed; height, width and
        /// centre stay those of the current view and are only logged.
        /// </summary>
        private static void ApplySourceUcsAndView(Editor ed, Matrix3d sourceUcs, ViewTableRecord? sourceView)
        {
            try { ed.CurrentUserCoordinateSystem = sourceUcs; }
            catch (Exception ex) { Log("同步临时图CS失败: " + ex.Message); }
            try
            {
                // Starts from the editor's own current view so that every view property except the
                // twist keeps its value.
                ViewTableRecord view = ed.GetCurrentView();
                view.ViewTwist = GetModelOutputViewTwist(sourceView, sourceUcs);
                ed.SetCurrentView(view);
                Log("同步临时图当前视图: viewTwist=" + FormatAngle(view.ViewTwist)
                    + ", sourceTwist=" + FormatAngle(sourceView?.ViewTwist ?? 0)
                    + ", ucsAngle=" + FormatAngle(GetUcsAngleToWcs(sourceUcs))
                    + ", height=" + view.Height.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", width=" + view.Width.ToString("0.###", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Log("同步临时图当前视图失败: " + ex.Message); }
        }

        /// <summary>
        /// Gives the angle of the UCS X axis in the WCS XY plane, in [0, 2π) and snapped to a
        /// quarter turn within half a degree. Example: a UCS rotated 90° maps X to (0,1,0), and
        /// Atan2(1,0) gives π/2. Any exception yields 0, the same as WCS.
        /// </summary>
        private static double GetUcsAngleToWcs(Matrix3d ucs)
        {
            try
            {
                Vector3d xAxis = Vector3d.XAxis.TransformBy(ucs);
                return SnapOrthogonalAngle(NormalizeAngle(Math.Atan2(xAxis.Y, xAxis.X)));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) by adding or subtracting whole turns, so -π/2 becomes 3π/2
        /// and 2π becomes 0.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            const double TwoPi = Math.PI * 2.0;
            while (angle < 0) angle += TwoPi;
            while (angle >= TwoPi) angle -= TwoPi;
            return angle;
        }

        private static double SnapOrthogonalAngle(double angle)
        {
            // Half a degree in radians, about 0.00873.
            const double tolerance = Math.PI / 180.0 * 0.5; // 0.5度容差
            double normalized = NormalizeAngle(angle);
            // 2π is a candidate so that angles just below a full turn, such as 359.7°, snap to it
            // and then normalise to 0.
            double[] candidates = { 0.0, Math.PI / 2.0, Math.PI, Math.PI * 1.5, Math.PI * 2.0 };
            foreach (double candidate in candidates)
            {
                if (Math.Abs(normalized - candidate) <= tolerance)
                    return NormalizeAngle(candidate);
            }
            // Angles not within tolerance of a quarter turn come back unsnapped, only normalised.
            return normalized;
        }

        /// <summary>
        /// True only for 90°, 180° or 270° after snapping; 0 and any non-orthogonal angle give
        /// false. Example: 89.8° snaps to π/2 and gives true, while 45° stays π/4 and gives false.
        /// </summary>
        private static bool IsNonZeroOrthogonalAngle(double angle)
        {
            double normalized = SnapOrthogonalAngle(angle);
            return Math.Abs(NormalizeAngle(normalized)) > 1e-9
                && (Math.Abs(normalized - Math.PI / 2.0) <= 1e-9
                || Math.Abs(normalized - Math.PI) <= 1e-9
                || Math.Abs(normalized - Math.PI * 1.5) <= 1e-9);
        }

        /// <summary>
        /// Only a UCS rotated by exactly a quarter turn in plan is replaced by identity, so the
        /// split runs in WCS; an unrotated or arbitrarily rotated UCS is returned unchanged.
        /// </summary>
        private static Matrix3d GetWorkingUcsForSplit(Matrix3d sourceUcs)
        {
            double angle = GetUcsAngleToWcs(sourceUcs);
            if (!IsNonZeroOrthogonalAngle(angle))
                return sourceUcs;
            Log("模型拆分检测到90/180/270度UCS，内部改用正常UCS继续: ucsAngle=" + FormatAngle(angle));
            return Matrix3d.Identity;
        }

        /// <summary>
        /// A failed delete, such as a locked file or a lack of permission, is logged rather than
        /// thrown, so the caller continues with the old file possibly still on disk.
        /// </summary>
        private static void DeleteExistingFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Log("删除旧输出文件失败: " + path + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Polls every 250 ms. The first sighting of the file records its length, and two later
        /// polls must each see the same non-zero length, so success needs three equal readings at
        /// least about 500 ms apart. On timeout it returns whether the file exists at all, so an
        /// empty or still-growing file can still yield true.
        /// </summary>
        private static bool WaitForFileReady(string path, int timeoutMs)
        {
            var start = Environment.TickCount;
            long lastLength = -1;
            int stableCount = 0;
            while (Environment.TickCount - start < timeoutMs)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var info = new FileInfo(path);
                        if (info.Length > 0 && info.Length == lastLength)
                        {
                            stableCount++;
                            if (stableCount >= 2) return true;
                        }
                        else
                        {
                            stableCount = 0;
                            lastLength = info.Length;
                        }
                    }
                }
                catch { }
                Thread.Sleep(250);
            }
            return File.Exists(path);
        }

        /// <summary>
        /// A non-zero source view twist wins. Otherwise the UCS angle is negated so the view
        /// counters the UCS; for example, a UCS at 90° gives 3π/2. With neither, the result is 0.
        /// </summary>
        private static double GetModelOutputViewTwist(ViewTableRecord? sourceView, Matrix3d sourceUcs)
        {
            double viewTwist = sourceView?.ViewTwist ?? 0.0;
            if (Math.Abs(viewTwist) > 1e-9)
                return NormalizeAngle(viewTwist);

            double ucsAngle = GetUcsAngleToWcs(sourceUcs);
            if (Math.Abs(ucsAngle) > 1e-9)
                return NormalizeAngle(-ucsAngle);
            return 0.0;
        }

        /// <summary>
        /// Reopens the output DWG in a side database, sets the twist of every viewport table record
        /// and writes the file back over itself in its original version. With restoreFullViewState
        /// and a source view, each viewport also receives the source direction, target, centre,
        /// size and UCS. A blank or missing path returns silently, and any failure is logged,
        /// leaving the file as last saved.
        /// </summary>
        private static void NormalizeModelOutputView(
            string outputPath,
            ViewTableRecord? sourceView,
            Matrix3d sourceUcs,
            bool restoreFullViewState)
        {
            if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath))
                return;
            try
            {
                // Computed once before the file is opened, so every viewport gets the same
                // fallback twist.
                double targetTwist = GetModelOutputViewTwist(sourceView, sourceUcs);
                using (new CommandDialogSuppressionScope())
                using (var db = new Database(false, true))
                {
                    // CloseInput(true) reads the whole drawing into memory and releases the file,
                    // which lets the later SaveAs overwrite the same path.
                    db.ReadDwgFile(outputPath, FileOpenMode.OpenForReadAndAllShare, true, "");
                    db.CloseInput(true);

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var beforeValues = new List<double>();
                        var afterValues = new List<double>();
                        var viewportTable = tr.GetObject(db.ViewportTableId, OpenMode.ForRead, false) as ViewportTable;
                        if (viewportTable != null)
                        {
                            foreach (ObjectId id in viewportTable)
                            {
                                // Opened for write because the twist is changed on every record,
                                // not only when the full view is restored.
                                var viewport = tr.GetObject(id, OpenMode.ForWrite, false) as ViewportTableRecord;
                                if (viewport == null)
                                    continue;
                                beforeValues.Add(viewport.ViewTwist);
                                if (restoreFullViewState && sourceView != null)
                                {
                                    RestoreUcsToViewport(db, tr, viewport, sourceUcs);
                                    viewport.ViewDirection = sourceView.ViewDirection;
                                    viewport.Target = sourceView.Target;
                                    viewport.CenterPoint = sourceView.CenterPoint;
                                    viewport.Height = sourceView.Height;
                                    viewport.Width = sourceView.Width;
                                }
                                // The last argument mirrors the condition above and tells the
                                // method that this viewport now carries the source UCS, which
                                // changes how the twist is derived.
                                SyncModelViewportViewAngle(
                                    viewport,
                                    sourceView,
                                    sourceUcs,
                                    targetTwist,
                                    restoreFullViewState && sourceView != null);
                                afterValues.Add(viewport.ViewTwist);
                            }
                        }
                        tr.Commit();
                        Log("输出 DWG 修正前视口视角: " + FormatAngles(beforeValues)
                            + " -> " + FormatAngles(afterValues)
                            + ", target=" + FormatAngle(targetTwist)
                            + ", sourceTwist=" + FormatAngle(sourceView?.ViewTwist ?? 0)
                            + ", ucsAngle=" + FormatAngle(GetUcsAngleToWcs(sourceUcs))
                            + ", fullViewState=" + restoreFullViewState);
                    }

                    // Runs only after the commit, so an exception anywhere above leaves the file
                    // on disk untouched.
                    db.SaveAs(outputPath, db.OriginalFileVersion);
                }
            }
            catch (Exception ex)
            {
                Log("模型输出视口角度修正失败: " + outputPath + " | " + ex);
            }
        }

        /// <summary>
        /// Origin and unit X and Y axes come from transforming the WCS origin and axes through the
        /// matrix. They are applied through a named UCS record when one is available, otherwise
        /// directly. With UcsFollowMode off, the UCS change does not switch the viewport to plan
        /// view; errors are logged and the viewport keeps whatever was set before the failure.
        /// </summary>
        private static void RestoreUcsToViewport(
            Database db,
            Transaction tr,
            ViewportTableRecord viewport,
            Matrix3d sourceUcs)
        {
            if (db == null || tr == null || viewport == null)
                return;
            try
            {
                Point3d origin = Point3d.Origin.TransformBy(sourceUcs);
                Vector3d xAxis = Vector3d.XAxis.TransformBy(sourceUcs).GetNormal();
                Vector3d yAxis = Vector3d.YAxis.TransformBy(sourceUcs).GetNormal();
                ObjectId ucsId = EnsureSplitUcsRecord(db, tr, origin, xAxis, yAxis);
                // A null id means the UCS table could not be read, so the unnamed form of SetUcs
                // is used instead.
                if (!ucsId.IsNull)
                    viewport.SetUcs(ucsId);
                else
                    viewport.SetUcs(origin, xAxis, yAxis);
                viewport.UcsSavedWithViewport = true;
                viewport.UcsFollowMode = false;
                Log("已恢复输出DWG视口UCS: origin=" + FormatPoint(origin)
                    + ", xAxis=" + FormatVector(xAxis)
                    + ", yAxis=" + FormatVector(yAxis)
                    + ", ucsId=" + ucsId);
            }
            catch (Exception ex)
            {
                Log("恢复输出DWG视口UCS失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the twist in this order: a restored UCS with a source twist adds the two angles
        /// (π/2 + π/2 = π); a source twist alone is used as is; otherwise the negated UCS angle is
        /// used (90° gives 3π/2); and with neither, the fallback is used. On error the fallback is
        /// tried, and a second failure is ignored.
        /// </summary>
        private static void SyncModelViewportViewAngle(
            ViewportTableRecord viewport,
            ViewTableRecord? sourceView,
            Matrix3d sourceUcs,
            double fallbackTargetTwist,
            bool ucsRestoredToViewport)
        {
            if (viewport == null)
                return;
            try
            {
                double sourceTwist = sourceView?.ViewTwist ?? 0.0;
                double ucsAngle = GetUcsAngleToWcs(sourceUcs);
                double desiredViewportTwist;
                if (ucsRestoredToViewport && Math.Abs(sourceTwist) > 1e-9)
                    desiredViewportTwist = NormalizeAngle(sourceTwist + ucsAngle);
                else if (Math.Abs(sourceTwist) > 1e-9)
                    desiredViewportTwist = NormalizeAngle(sourceTwist);
                else
                    desiredViewportTwist = Math.Abs(ucsAngle) > 1e-9
                        ? NormalizeAngle(-ucsAngle)
                        : fallbackTargetTwist;

                double before = viewport.ViewTwist;
                viewport.ViewTwist = desiredViewportTwist;
                Log("同步输出DWG当前视图角度: before=" + FormatAngle(before)
                    + ", after=" + FormatAngle(viewport.ViewTwist)
                    + ", sourceTwist=" + FormatAngle(sourceTwist)
                    + ", ucsAngle=" + FormatAngle(ucsAngle)
                    + ", ucsRestored=" + ucsRestoredToViewport);
            }
            catch (Exception ex)
            {
                Log("同步输出DWG当前视图角度失败: " + ex.Message);
                try { viewport.ViewTwist = fallbackTargetTwist; } catch { }
            }
        }

        /// <summary>
        /// Finds or creates one record under a fixed name and overwrites its origin and axes, so
        /// repeated calls on the same database reuse a single record holding the latest values. The
        /// properties are set by reflection and are skipped silently if absent. ObjectId.Null comes
        /// back only when the table itself cannot be obtained.
        /// </summary>
        private static ObjectId EnsureSplitUcsRecord(
            Database db,
            Transaction tr,
            Point3d origin,
            Vector3d xAxis,
            Vector3d yAxis)
        {
            var ucsTable = tr.GetObject(db.UcsTableId, OpenMode.ForRead, false) as UcsTable;
            if (ucsTable == null)
                return ObjectId.Null;
            UcsTableRecord? ucs = null;
            ObjectId id = ObjectId.Null;
            if (ucsTable.Has("CYLADEX_SPLIT_UCS"))
            {
                id = ucsTable["CYLADEX_SPLIT_UCS"];
                ucs = tr.GetObject(id, OpenMode.ForWrite, false) as UcsTableRecord;
            }
            else
            {
                // The table was opened for read above and is upgraded only when a new record has
                // to be added.
                ucsTable.UpgradeOpen();
                ucs = new UcsTableRecord { Name = "CYLADEX_SPLIT_UCS" };
                id = ucsTable.Add(ucs);
                tr.AddNewlyCreatedDBObject(ucs, true);
            }
            if (ucs != null)
            {
                SetPropertyIfExists(ucs, "Origin", origin);
                SetPropertyIfExists(ucs, "XAxis", xAxis);
                SetPropertyIfExists(ucs, "YAxis", yAxis);
            }
            return id;
        }

        /// <summary>
        /// Does nothing for a null target, a blank name, or a missing or read-only property. All
        /// exceptions are swallowed, including a type mismatch on SetValue or
        /// AmbiguousMatchException from GetProperty.
        /// </summary>
        private static void SetPropertyIfExists(object target, string propertyName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return;
            try
            {
                PropertyInfo property = target.GetType().GetProperty(propertyName);
                if (property == null || !property.CanWrite)
                    return;
                property.SetValue(target, value, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null in the same cases the setter skips, so callers cannot tell a missing
        /// property from a property whose value is null.
        /// </summary>
        private static object GetPropertyIfExists(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return null;
            try
            {
                PropertyInfo property = target.GetType().GetProperty(propertyName);
                if (property == null || !property.CanRead)
                    return null;
                return property.GetValue(target, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Layer states are captured only when the context reports active xrefs; otherwise
        /// LayerStates keeps whatever the context type initialises it to.
        /// </summary>
        private static SplitXrefContext CreateSplitXrefContext(Database db)
        {
            var context = new SplitXrefContext
            {
                SourceDir = SafeDirectoryName(db?.Filename)
            };
            context.SourceXrefs = CollectSourceXrefsForSplit(db);
            context.SourceXrefAliases = BuildSourceXrefAliases(context.SourceXrefs);
            if (context.HasActiveXrefs)
            {
                context.LayerStates = CaptureXrefLayerStates(db, context.SourceXrefAliases);
            }
            else
            {
                Log("Source drawing has no active xrefs; skip xref copy and xref layer restore flow");
            }
            return context;
        }

        /// <summary>
        /// Builds the case-insensitive set of prefixes a loaded xref may give its dependent layers.
        /// For each xref it adds the xref name, the path's file name without extension and the file
        /// name from ExtractAttachRelativePath, each with its normalised form. Null and unloaded
        /// entries add nothing, and a null collection yields an empty set; duplicates collapse in
        /// the set.
        /// </summary>
        private static HashSet<string> BuildSourceXrefAliases(IEnumerable<XrefInfo> xrefs)
        {
            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var xref in xrefs ?? Enumerable.Empty<XrefInfo>())
            {
                if (xref == null || xref.IsUnloaded)
                    continue;
                AddXrefAlias(aliases, xref.Name);
                AddXrefAlias(aliases, Path.GetFileNameWithoutExtension(xref.Path ?? ""));
                AddXrefAlias(aliases, Path.GetFileNameWithoutExtension(ExtractAttachRelativePath(xref.Path ?? "")));
            }
            Log("源图参照管理器恢复白名单: aliasCount=" + aliases.Count);
            return aliases;
        }

        /// <summary>
        /// Blank values are skipped, and a blank normalised form is not added; adding an existing
        /// entry to the HashSet has no effect.
        /// </summary>
        private static void AddXrefAlias(HashSet<string> aliases, string? value)
        {
            if (aliases == null || string.IsNullOrWhiteSpace(value))
                return;
            aliases.Add(value!);
            string normalized = NormalizeXrefNameForMatch(value);
            if (!string.IsNullOrWhiteSpace(normalized))
                aliases.Add(normalized);
        }

        /// <summary>
        /// Tries the raw prefix first, then its normalised form. An empty or null whitelist always
        /// gives false, so no layer is captured.
        /// </summary>
        private static bool IsSourceManagerXrefPrefix(string prefix, ISet<string>? aliases)
        {
            if (string.IsNullOrWhiteSpace(prefix) || aliases == null || aliases.Count == 0)
                return false;
            if (aliases.Contains(prefix))
                return true;
            string normalized = NormalizeXrefNameForMatch(prefix);
            return !string.IsNullOrWhiteSpace(normalized) && aliases.Contains(normalized);
        }

        /// <summary>
        /// Makes one pass over the layer table and keeps xref-dependent layers whose prefix is
        /// whitelisted, keyed by full layer name without regard to case. Colour and transparency
        /// are read by reflection and may be null. An exception mid-pass is logged, and the partly
        /// filled dictionary is still returned.
        /// </summary>
        private static IReadOnlyDictionary<string, XrefLayerState> CaptureXrefLayerStates(Database db, ISet<string>? allowedXrefPrefixes)
        {
            var states = new Dictionary<string, XrefLayerState>(StringComparer.OrdinalIgnoreCase);
            if (db == null)
                return states;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
                    if (layerTable == null)
                        return states;
                    foreach (ObjectId id in layerTable)
                    {
                        var layer = tr.GetObject(id, OpenMode.ForRead, false) as LayerTableRecord;
                        if (layer == null || !IsXrefDependentLayer(layer.Name))
                            continue;
                        string prefix = GetXrefLayerPrefix(layer.Name);
                        if (!IsSourceManagerXrefPrefix(prefix, allowedXrefPrefixes))
                            continue;
                        states[layer.Name] = new XrefLayerState
                        {
                            Name = layer.Name,
                            XrefPrefix = prefix,
                            LayerSuffix = GetXrefLayerSuffix(layer.Name),
                            IsOff = layer.IsOff,
                            IsFrozen = layer.IsFrozen,
                            IsLocked = layer.IsLocked,
                            IsPlottable = layer.IsPlottable,
                            LineWeight = layer.LineWeight,
                            Color = GetPropertyIfExists(layer, "Color"),
                            Transparency = GetPropertyIfExists(layer, "Transparency")
                        };
                    }
                    // Nothing was modified; the commit just ends the read transaction.
                    tr.Commit();
                }
                // Counts distinct xref prefixes among the captured layers, only for the log line.
                int xrefCount = states.Keys
                    .Select(GetXrefLayerPrefix)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                Log("已缓存外参依赖图层状态: xrefCount=" + xrefCount + ", layerCount=" + states.Count);
            }
            catch (Exception ex)
            {
                Log("缓存外参依赖图层状态失败: " + ex);
            }
            return states;
        }

        /// <summary>
        /// Maps each captured layer to its output name through ResolveOutputXrefLayerName and the
        /// optional rename map, then applies the saved state. A layer counts as missing when it has
        /// no target name, the name is not in the table, or the record is not a layer. The failed
        /// count includes whole-layer exceptions and any failures ApplyXrefLayerState adds through
        /// ref, so a layer can count as both applied and failed.
        /// </summary>
        private static void RestoreXrefLayerStates(
            string outputPath,
            IReadOnlyDictionary<string, XrefLayerState> states,
            IReadOnlyDictionary<string, string>? xrefNameMap)
        {
            if (string.IsNullOrWhiteSpace(outputPath) || states == null || states.Count == 0 || !File.Exists(outputPath))
                return;
            try
            {
                int applied = 0;
                int missing = 0;
                int failed = 0;
                using (new CommandDialogSuppressionScope())
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(outputPath, FileOpenMode.OpenForReadAndAllShare, true, "");
                    db.CloseInput(true);
                    // VISRETAIN controls whether xref-dependent layer settings are kept with the
                    // host drawing. Each spelling takes effect only if a writable property of
                    // exactly that name exists; otherwise nothing changes.
                    SetPropertyIfExists(db, "Visretain", true);
                    SetPropertyIfExists(db, "VISRETAIN", true);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
                        if (layerTable == null)
                            return;
                        // Counted only for the log line below.
                        int outputXrefLayerCount = CountXrefDependentLayers(layerTable, tr);
                        Log("输出DWG外参依赖图层统计: sourceStates=" + states.Count
                            + ", outputXrefLayers=" + outputXrefLayerCount
                            + ", mapCount=" + (xrefNameMap == null ? 0 : xrefNameMap.Count)
                            + ", output=" + outputPath);
                        foreach (var state in states.Values)
                        {
                            if (state == null || string.IsNullOrWhiteSpace(state.Name))
                                continue;
                            string targetName = ResolveOutputXrefLayerName(state.Name, layerTable, xrefNameMap);
                            if (string.IsNullOrWhiteSpace(targetName) || !layerTable.Has(targetName))
                            {
                                missing++;
                                continue;
                            }
                            try
                            {
                                var target = tr.GetObject(layerTable[targetName], OpenMode.ForWrite, false) as LayerTableRecord;
                                if (target == null)
                                {
                                    missing++;
                                    continue;
                                }
                                ApplyXrefLayerState(target, state, ref failed);
                                applied++;
                            }
                            catch (Exception aex)
                            {
                                failed++;
                                Log("恢复外参图层状态失败: layer=" + state.Name + " | " + aex.Message);
                            }
                        }
                        tr.Commit();
                    }
                    // Written back in the file's original version, only after the commit.
                    db.SaveAs(outputPath, db.OriginalFileVersion);
                }
                Log("已恢复输出DWG外参图层状态: applied=" + applied + ", missing=" + missing + ", failed=" + failed + ", output=" + outputPath);
            }
            catch (Exception ex)
            {
                Log("恢复输出DWG外参图层状态失败: " + outputPath + " | " + ex);
            }
        }
    }
}
