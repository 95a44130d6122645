/*
 * Writes the per-frame output pieces: it selects the objects that belong to one title frame, makes
 * the frame's model or layout space current, and afterwards re-applies recorded xref-dependent
 * layer properties to a saved output DWG. Selection builds the frame outline in WCS, converts it
 * to the current UCS, and tries a crossing polygon first, then a crossing window over the frame
 * bounds. It then adds xref block references from the space that owns the frame block whose
 * extents touch the frame bounds. Layer restoration opens the output as a document, matches each
 * recorded layer by name or through the xref name map, sets each property separately, saves, and
 * restores the previously active document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// Opens the output file as a document, applies the recorded layer states, and saves it in
        /// place. The open document is owned by this method until CloseAndSave succeeds; on any
        /// earlier failure the finally block discards it instead, so a half-restored file is never
        /// saved.
        /// </summary>
        private static void RestoreXrefLayerStatesByOpeningDocument(
            string outputPath,
            IReadOnlyDictionary<string, XrefLayerState> states,
            IReadOnlyDictionary<string, string> xrefNameMap)
        {
            // With nothing to restore or no file on disk, returns before any document is opened,
            // so the active document never changes.
            if (string.IsNullOrWhiteSpace(outputPath) || states == null || states.Count == 0 || !File.Exists(outputPath))
            {
                return;
            }

            // Captured first because opening the output document can change the active MDI
            // document; the finally block switches back to it.
            Document previousDocument = Application.DocumentManager.MdiActiveDocument;
            Document outputDoc = null;
            try
            {
                outputDoc = OpenDocumentWithMultiFileFontLogic(outputPath);
                if (outputDoc == null)
                {
                    Log("鎵撳紑杈撳嚭DWG鎭㈠\uE632澶栧弬鍥惧眰澶辫触: " + outputPath);
                    return;
                }

                RestoreXrefLayerStates(outputDoc, states, xrefNameMap);
                // The save runs inside the dialog-suppression scope so that closing the document
                // does not stop on a prompt.
                using (new CommandDialogSuppressionScope())
                {
                    outputDoc.CloseAndSave(outputPath);
                }

                // Clearing the reference hands ownership back: after a successful save the finally
                // block must not also call CloseAndDiscard on a closed document.
                outputDoc = null;
            }
            catch (Exception ex)
            {
                Log("鎸夋墦寮€鏂囨。鎭㈠\uE632杈撳嚭DWG澶栧弬鍥惧眰鐘舵€佸け璐? " + outputPath + " | " + ex);
            }
            finally
            {
                // Reached with a live document only when opening, restoring or saving threw, so
                // the unsaved changes are dropped; close errors are swallowed so cleanup cannot
                // hide the first exception.
                if (outputDoc != null)
                {
                    try
                    {
                        outputDoc.CloseAndDiscard();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (previousDocument != null)
                    {
                        Application.DocumentManager.MdiActiveDocument = previousDocument;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Applies all recorded layer states in one transaction and logs three counters: applied
        /// (layer found and written), missing (no matching layer in this drawing) and failed
        /// (individual property or layer errors). Per-layer exceptions are caught inside the loop,
        /// so the transaction still commits the layers that succeeded.
        /// </summary>
        private static void RestoreXrefLayerStates(
            Document doc,
            IReadOnlyDictionary<string, XrefLayerState> states,
            IReadOnlyDictionary<string, string> xrefNameMap)
        {
            if (doc == null || states == null || states.Count == 0)
            {
                return;
            }

            try
            {
                Database db = doc.Database;
                int applied = 0;
                int missing = 0;
                int failed = 0;

                using (new CommandDialogSuppressionScope())
                using (doc.LockDocument())
                {
                    // VISRETAIN is set so the host drawing keeps its own xref-dependent layer
                    // settings instead of taking them from the xref on reload; both casings are
                    // passed so whichever name the Database exposes gets set.
                    SetPropertyIfExists(db, "Visretain", true);
                    SetPropertyIfExists(db, "VISRETAIN", true);

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
                        if (lt == null)
                        {
                            // Leaving here disposes the transaction without committing, which is
                            // harmless because nothing has been opened for write yet.
                            return;
                        }

                        // Used only in the log line below, to compare how many xref layers the
                        // output has with how many states were recorded.
                        int outputXrefLayers = CountXrefDependentLayers(lt, tr);
                        Log("鎵撳紑杈撳嚭DWG澶栧弬渚濊禆鍥惧眰缁熻\uE178: sourceStates=" + states.Count + ", outputXrefLayers=" + outputXrefLayers + ", mapCount=" + (xrefNameMap == null ? 0 : xrefNameMap.Count) + ", output=" + doc.Name);

                        foreach (XrefLayerState state in states.Values)
                        {
                            if (state == null || string.IsNullOrWhiteSpace(state.Name))
                            {
                                continue;
                            }

                            // A null or absent target counts as missing rather than failed, so the
                            // log separates naming mismatches from write errors.
                            string targetName = ResolveOutputXrefLayerName(state.Name, lt, xrefNameMap);
                            if (string.IsNullOrWhiteSpace(targetName) || !lt.Has(targetName))
                            {
                                missing++;
                                continue;
                            }

                            try
                            {
                                LayerTableRecord layer = tr.GetObject(lt[targetName], OpenMode.ForWrite, false) as LayerTableRecord;
                                if (layer == null)
                                {
                                    missing++;
                                    continue;
                                }

                                // The layer counts as applied even when some of its properties
                                // fail; those failures are added to failed separately, so one
                                // layer with a failed Color gives applied=1 and failed=1.
                                ApplyXrefLayerState(layer, state, ref failed);
                                applied++;
                            }
                            catch (Exception ex)
                            {
                                // Reached when opening the layer for write throws; the loop goes
                                // on with the next state.
                                failed++;
                                Log("鎸夋墦寮€鏂囨。鎭㈠\uE632澶栧弬鍥惧眰鐘舵€佸け璐? layer=" + state.Name + " | " + ex.Message);
                            }
                        }

                        tr.Commit();
                    }
                }

                Log("宸叉寜鎵撳紑鏂囨。鎭㈠\uE632杈撳嚭DWG澶栧弬鍥惧眰鐘舵€? applied=" + applied + ", missing=" + missing + ", failed=" + failed + ", output=" + doc.Name);
            }
            catch (Exception ex)
            {
                Log("鎵撳紑杈撳嚭DWG鎭㈠\uE632澶栧弬鍥惧眰鐘舵€佸け璐? " + doc.Name + " | " + ex);
            }
        }

        /// <summary>
        /// Counts layers whose names mark them as xref-dependent; records that cannot be opened are
        /// skipped, so the result is a lower bound.
        /// </summary>
        private static int CountXrefDependentLayers(LayerTable layerTable, Transaction tr)
        {
            if (layerTable == null || tr == null)
            {
                return 0;
            }

            int count = 0;
            foreach (ObjectId id in layerTable)
            {
                try
                {
                    LayerTableRecord layer = tr.GetObject(id, OpenMode.ForRead, false) as LayerTableRecord;
                    if (layer != null && IsXrefDependentLayer(layer.Name))
                    {
                        count++;
                    }
                }
                catch
                {
                }
            }

            return count;
        }

        /// <summary>
        /// Opens its own transaction for callers without one; any failure returns 0, so 0 can mean
        /// either no xref layers or an unreadable table.
        /// </summary>
        private static int CountXrefDependentLayers(Database db)
        {
            if (db == null)
            {
                return 0;
            }

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int count = CountXrefDependentLayers(tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable, tr);
                    tr.Commit();
                    return count;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Finds the output layer that corresponds to a source layer. An exact name match wins.
        /// Otherwise the xref prefix before the first '|' is looked up in the map, first as written
        /// and then in normalized form, and the mapped prefix is joined to the original suffix. For
        /// source "A|WALL" with map A→A_1, the result is "A_1|WALL" only if that layer exists;
        /// otherwise it is null.
        /// </summary>
        private static string ResolveOutputXrefLayerName(string sourceLayerName, LayerTable layerTable, IReadOnlyDictionary<string, string> xrefNameMap)
        {
            if (string.IsNullOrWhiteSpace(sourceLayerName) || layerTable == null)
            {
                return null;
            }

            if (layerTable.Has(sourceLayerName))
            {
                return sourceLayerName;
            }

            string sourcePrefix = GetXrefLayerPrefix(sourceLayerName);
            if (string.IsNullOrWhiteSpace(sourcePrefix) || xrefNameMap == null)
            {
                return null;
            }

            string outputPrefix;
            if (!xrefNameMap.TryGetValue(sourcePrefix, out outputPrefix) ||
                string.IsNullOrWhiteSpace(outputPrefix))
            {
                // The second lookup catches map keys stored in normalized form when the raw prefix
                // is not a key.
                string normalized = NormalizeXrefNameForMatch(sourcePrefix);
                if (string.IsNullOrWhiteSpace(normalized) ||
                    !xrefNameMap.TryGetValue(normalized, out outputPrefix) ||
                    string.IsNullOrWhiteSpace(outputPrefix))
                {
                    return null;
                }
            }

            // An empty suffix, as in "A|", yields null instead of building a bare "prefix|" name.
            string suffix = GetXrefLayerSuffix(sourceLayerName);
            if (string.IsNullOrWhiteSpace(suffix))
            {
                return null;
            }

            string outputLayerName = outputPrefix + "|" + suffix;
            return layerTable.Has(outputLayerName) ? outputLayerName : null;
        }

        /// <summary>
        /// Copies each recorded property onto the layer through its own guarded call, so a setter
        /// that throws does not stop the later ones. Color and Transparency are written only when a
        /// value was recorded, and they go through SetPropertyIfExists rather than direct
        /// assignment.
        /// </summary>
        private static void ApplyXrefLayerState(LayerTableRecord layer, XrefLayerState state, ref int failed)
        {
            if (layer == null || state == null)
            {
                return;
            }

            TryApplyLayerState(layer.Name, "IsOff", delegate { layer.IsOff = state.IsOff; }, ref failed);
            TryApplyLayerState(layer.Name, "IsFrozen", delegate { layer.IsFrozen = state.IsFrozen; }, ref failed);
            TryApplyLayerState(layer.Name, "IsLocked", delegate { layer.IsLocked = state.IsLocked; }, ref failed);
            TryApplyLayerState(layer.Name, "IsPlottable", delegate { layer.IsPlottable = state.IsPlottable; }, ref failed);
            TryApplyLayerState(layer.Name, "LineWeight", delegate { layer.LineWeight = state.LineWeight; }, ref failed);
            if (state.Color != null)
            {
                TryApplyLayerState(layer.Name, "Color", delegate { SetPropertyIfExists(layer, "Color", state.Color); }, ref failed);
            }
            if (state.Transparency != null)
            {
                TryApplyLayerState(layer.Name, "Transparency", delegate { SetPropertyIfExists(layer, "Transparency", state.Transparency); }, ref failed);
            }
        }

        /// <summary>
        /// Runs one property setter and turns an exception into a failed count plus a log line; a
        /// null action does nothing and counts as neither.
        /// </summary>
        private static void TryApplyLayerState(string layerName, string propertyName, Action action, ref int failed)
        {
            try
            {
                if (action != null)
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                failed++;
                Log("鎭㈠\uE632澶栧弬鍥惧眰灞炴€уけ璐? layer=" + layerName + ", property=" + propertyName + " | " + ex.Message);
            }
        }

        /// <summary>
        /// A '|' at index 0 does not count: "X|L" is xref-dependent, while "|L" and "L" are not.
        /// </summary>
        private static bool IsXrefDependentLayer(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOf('|') > 0;
        }

        /// <summary>
        /// Splits at the first '|', so "A|B|C" gives prefix "A"; a leading '|' or no separator
        /// gives "".
        /// </summary>
        private static string GetXrefLayerPrefix(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return "";
            }

            int sep = layerName.IndexOf('|');
            return sep <= 0 ? "" : layerName.Substring(0, sep);
        }

        /// <summary>
        /// Also splits at the first '|', so "A|B|C" gives suffix "B|C"; no separator or a trailing
        /// '|' gives "".
        /// </summary>
        private static string GetXrefLayerSuffix(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return "";
            }

            int sep = layerName.IndexOf('|');
            return sep < 0 || sep + 1 >= layerName.Length ? "" : layerName.Substring(sep + 1);
        }

        /// <summary>
        /// A null or empty sequence is rendered as "none" instead of an empty string.
        /// </summary>
        private static string FormatAngles(IEnumerable<double> angles)
        {
            List<string> values = (angles ?? Enumerable.Empty<double>())
                .Select(FormatAngle)
                .ToList();
            return values.Count == 0 ? "none" : string.Join(",", values);
        }

        /// <summary>
        /// Converts the normalized angle from radians to degrees, prints up to six decimals with
        /// invariant culture, and appends a unit marker; an angle that normalizes to π/2 prints as
        /// 90 followed by the marker.
        /// </summary>
        private static string FormatAngle(double radians)
        {
            return (NormalizeAngle(radians) * 180.0 / Math.PI).ToString("0.######", CultureInfo.InvariantCulture) + "掳";
        }

        /// <summary>
        /// Returns the object ids for one frame from the editor's current space, plus xref block
        /// references found in the space that owns the frame block. If both editor selections fail,
        /// the result can still contain those xref references.
        /// </summary>
        private static ObjectId[] SelectFrameObjects(Document doc, PrintItem frame)
        {
            Editor ed = doc.Editor;
            Log("閫夋嫨鍥炬\uE50B瀵硅薄: doc=" + doc.Name + ", currentLayout=" + SafeCurrentLayout() + ", tileMode=" + SafeTileMode(doc) + ", frameSpace=" + frame.SpaceType + "/" + frame.SpaceName);
            // The polygon follows the frame's own corners, so a rotated frame is matched along its
            // edges instead of by its bounding box.
            Point3dCollection polygon = TransformWcsPointsToCurrentUcs(ed, GetFramePolygon(frame));
            PromptSelectionResult result = null;
            try
            {
                // Exceptions are caught here so that the window fallback below still runs.
                result = ed.SelectCrossingPolygon(polygon);
                Log("SelectCrossingPolygon status=" + (result == null ? null : (PromptStatus?)result.Status));
            }
            catch (Exception ex)
            {
                Log("SelectCrossingPolygon寮傚父: " + ex.Message);
            }

            // The fallback uses the axis-aligned bounds, so for a rotated frame it can pick up
            // objects outside the frame's corners. This call is not guarded, so an exception here
            // leaves the method.
            if (result == null || result.Status != PromptStatus.OK)
            {
                Extents2d bounds = GetFrameBounds(frame);
                Point3d min = TransformWcsPointToCurrentUcs(ed, new Point3d(bounds.MinPoint.X, bounds.MinPoint.Y, 0d));
                Point3d max = TransformWcsPointToCurrentUcs(ed, new Point3d(bounds.MaxPoint.X, bounds.MaxPoint.Y, 0d));
                result = ed.SelectCrossingWindow(min, max);
                Log("SelectCrossingWindow status=" + (result == null ? null : (PromptStatus?)result.Status));
            }

            // A failed or empty selection becomes an empty list, and the xref pass below still
            // adds to it.
            List<ObjectId> ids = (result != null && result.Status == PromptStatus.OK)
                ? result.Value.GetObjectIds().ToList()
                : new List<ObjectId>();

            int candidateCount = 0;
            int addedCount = 0;
            // Adds xref references that the editor selection missed; the Contains check keeps an
            // id from being added twice.
            foreach (ObjectId id in CollectXrefBlockReferencesInFrameSpace(doc.Database, frame))
            {
                candidateCount++;
                if (!ids.Contains(id))
                {
                    ids.Add(id);
                    addedCount++;
                }
            }

            Log("琛ュ叆閫夋嫨闆嗙殑鍙傜収鍧楁暟閲?" + addedCount + ", candidates=" + candidateCount + ", finalSelection=" + ids.Count);
            return ids.ToArray();
        }

        /// <summary>
        /// AutoCAD 2026 的 SelectCrossingPolygon/SelectCrossingWindow 默认按当前 UCS 解释输入点。
        /// 图框坐标来自 .dbx 的 WCS，因此这里必须先转成当前 UCS，选择结果才和工程图层中的图框位置一致。
        /// </summary>
        private static Point3dCollection TransformWcsPointsToCurrentUcs(Editor ed, Point3dCollection points)
        {
            Point3dCollection result = new Point3dCollection();
            foreach (Point3d point in points)
            {
                result.Add(TransformWcsPointToCurrentUcs(ed, point));
            }

            return result;
        }

        /// <summary>
        /// Multiplying by the inverse of the current UCS matrix maps WCS to UCS. If reading the UCS
        /// fails, the WCS point is returned unchanged, which only matches when the UCS is the world
        /// system.
        /// </summary>
        private static Point3d TransformWcsPointToCurrentUcs(Editor ed, Point3d point)
        {
            try
            {
                return point.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
            }
            catch
            {
                return point;
            }
        }

        /// <summary>
        /// Scans the block table record that owns the frame's block reference, not the current
        /// space, for xref block references whose extents intersect the frame bounds. If the
        /// frame's BlockHandle does not resolve to a block reference, the result is empty.
        /// </summary>
        private static IEnumerable<ObjectId> CollectXrefBlockReferencesInFrameSpace(Database db, PrintItem frame)
        {
            List<ObjectId> ids = new List<ObjectId>();
            Extents2d frameBounds = GetFrameBounds(frame);
            // Definitions known from CollectSourceXrefsForSplit are checked first; IsXrefReference
            // below is the per-reference test for anything not in this set.
            HashSet<ObjectId> xrefDefIds = new HashSet<ObjectId>(
                CollectSourceXrefsForSplit(db)
                    .Select(x => x.BlockTableRecordId)
                    .Where(x => !x.IsNull));

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference frameBlockReference = GetFrameBlockReference(db, tr, frame);
                if (frameBlockReference == null)
                {
                    return ids;
                }

                BlockTableRecord frameBtr = tr.GetObject(frameBlockReference.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                if (frameBtr == null)
                {
                    return ids;
                }

                foreach (ObjectId id in frameBtr)
                {
                    if (id.IsNull || id.IsErased)
                    {
                        continue;
                    }

                    BlockReference bref = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (bref == null)
                    {
                        continue;
                    }

                    bool isXrefReference = xrefDefIds.Contains(bref.BlockTableRecord) || IsXrefReference(bref, tr);
                    if (!isXrefReference)
                    {
                        continue;
                    }

                    // The test uses the axis-aligned bounds, not the rotated polygon, so this pass
                    // matches the wider window fallback area.
                    bool intersects = EntityIntersectsBounds(bref, frameBounds);
                    LogXrefBlockCandidate(bref, tr, frameBounds, intersects);
                    if (intersects)
                    {
                        ids.Add(id);
                    }
                }

                tr.Commit();
            }

            Log("鍚岀┖闂村\uE63B鍙傚潡寮曠敤琛ラ€夊€欓€?" + ids.Count + ", managerBlockRecords=" + xrefDefIds.Count);
            return ids;
        }

        /// <summary>
        /// Writes only a diagnostic line. Each lookup is wrapped separately so that a missing name
        /// or unreadable extents still leaves a partial line, and no exception reaches the
        /// selection code.
        /// </summary>
        private static void LogXrefBlockCandidate(BlockReference bref, Transaction tr, Extents2d bounds, bool intersects)
        {
            try
            {
                string name = "";
                try
                {
                    BlockTableRecord btr = tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                    name = btr == null ? "" : btr.Name;
                }
                catch
                {
                }

                string extents = "none";
                try
                {
                    // GeometricExtents can throw for a reference with no computable extents; the
                    // error text is then logged in place of the extents.
                    extents = FormatExtents(bref.GeometricExtents);
                }
                catch (Exception ex)
                {
                    extents = "璇诲彇澶辫触:" + ex.Message;
                }

                Log("澶栧弬鍧楄ˉ閫夋\uE5C5鏌? name=" + name + ", intersects=" + intersects +
                    ", extents=" + extents +
                    ", frame=min=(" + bounds.MinPoint.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + bounds.MinPoint.Y.ToString("0.###", CultureInfo.InvariantCulture) +
                    "),max=(" + bounds.MaxPoint.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + bounds.MaxPoint.Y.ToString("0.###", CultureInfo.InvariantCulture) + ")"


                    );
            }
            catch (Exception ex)
            {
                Log("璁板綍澶栧弬鍧楄ˉ閫夋\uE5C5鏌ュけ璐? " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a four-point outline from three stored corners: p1 and p3 are the neighbours of
        /// p0, and p2 completes the parallelogram. For p0=(0,0), p1=(420,0) and p3=(0,297), p2 is
        /// (420,297). If either edge is shorter than 1e-6, the axis-aligned bounds rectangle is
        /// used instead.
        /// </summary>
        private static Point3dCollection GetFramePolygon(PrintItem frame)
        {
            Point3d p0 = new Point3d(frame.FrameP0X, frame.FrameP0Y, 0);
            Point3d p1 = new Point3d(frame.FrameP1X, frame.FrameP1Y, 0);
            Point3d p3 = new Point3d(frame.FrameP3X, frame.FrameP3Y, 0);

            if (p0.DistanceTo(p1) < 0.000001 || p0.DistanceTo(p3) < 0.000001)
            {
                Extents2d bounds = GetFrameBounds(frame);
                p0 = new Point3d(bounds.MinPoint.X, bounds.MinPoint.Y, 0);
                p1 = new Point3d(bounds.MaxPoint.X, bounds.MinPoint.Y, 0);
                p3 = new Point3d(bounds.MinPoint.X, bounds.MaxPoint.Y, 0);
            }

            Point3d p2 = p1 + (p3 - p0);
            Log("鍥炬\uE50B杈圭晫: p0=" + FormatPoint(p0) + ", p1=" + FormatPoint(p1) + ", p2=" + FormatPoint(p2) + ", p3=" + FormatPoint(p3));
            return new Point3dCollection(new[] { p0, p1, p2, p3 });
        }

        /// <summary>
        /// Makes the frame's space current. For model frames it tries Database.TileMode, then the
        /// TILEMODE system variable, and sends a command only if the space still does not read as
        /// Model; errors are logged and swallowed. For layout frames it clears TileMode and
        /// activates the named layout, and any failure is rethrown so that no selection runs in the
        /// wrong space.
        /// </summary>
        private static void SwitchToFrameSpace(Document doc, PrintItem frame)
        {
            string spaceName = IsLayoutFrame(frame) ? frame.SpaceName : "Model";
            // Only a layout frame can reach this with a blank name, for example SpaceType "Layout"
            // with an empty SpaceName; in that case no switch is attempted.
            if (string.IsNullOrWhiteSpace(spaceName))
            {
                return;
            }

            try
            {
                Log("鍒囨崲绌洪棿璇锋眰: layout=" + spaceName + ", beforeLayout=" + SafeCurrentLayout() + ", tileMode=" + SafeTileMode(doc));
                if (!IsLayoutFrame(frame))
                {
                    try
                    {
                        doc.Database.TileMode = true; // 设置数据库模式为模型空间
                    }
                    catch (Exception ex)
                    {
                        Log("鍒囨崲妯″瀷鍓嶈\uE195缃甌ileMode澶辫触: " + ex.Message);
                    }

                    try
                    {
                        Application.SetSystemVariable("TILEMODE", 1);
                    }
                    catch (Exception ex)
                    {
                        Log("鍒囨崲妯″瀷TILEMODE澶辫触: " + ex.Message);
                    }

                    // Some drawings/layouts can report temporary system-variable failures.
                    // Command-line fallback is slower, so keep it as a safety net but avoid relying on it.
                    if (!string.Equals(SafeTileMode(doc), "Model", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            SendCommandSync("_.TILEMODE\n1\n");
                            Thread.Sleep(300);
                            Log("鍒囨崲妯″瀷绌洪棿鍛戒护鍏滃簳鍚? currentLayout=" + SafeCurrentLayout() + ", tileMode=" + SafeTileMode(doc));
                        }
                        catch (Exception ex)
                        {
                            Log("鍒囨崲妯″瀷绌洪棿鍛戒护鍏滃簳澶辫触: " + ex.Message);
                        }
                    }

                    Log("鍒囨崲妯″瀷绌洪棿瀹屾垚: currentLayout=" + SafeCurrentLayout() + ", tileMode=" + SafeTileMode(doc));
                    return;
                }

                try
                {
                    doc.Database.TileMode = false;
                }
                catch (Exception ex)
                {
                    Log("鍒囨崲甯冨眬鍓嶈\uE195缃甌ileMode澶辫触: " + ex.Message);
                }

                // The case-insensitive comparison skips reassigning a layout that is already
                // current.
                if (!string.Equals(Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout, spaceName, StringComparison.OrdinalIgnoreCase))
                {
                    Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = spaceName;
                }

                Log("鍒囨崲绌洪棿: " + spaceName);
            }
            catch (Exception ex)
            {
                Log("鍒囨崲绌洪棿澶辫触: " + spaceName + " | " + ex);
                if (!IsLayoutFrame(frame))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Returns null when there is no current layout manager or reading it throws, so log lines
        /// never fail.
        /// </summary>
        private static string SafeCurrentLayout()
        {
            try
            {
                return Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current?.CurrentLayout;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports "Model" only when the database TileMode is true; a null document reads as
        /// "Paper", and an exception gives "?".
        /// </summary>
        private static string SafeTileMode(Document doc)
        {
            try
            {
                return doc != null && doc.Database?.TileMode == true ? "Model" : "Paper";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Decides the space in a fixed order. A model name in SpaceName or SpaceType returns false
        /// first, then a layout SpaceType returns true. Otherwise any non-blank SpaceName other
        /// than the model spellings counts as a layout. So SpaceName "Model" with SpaceType
        /// "Layout" is false, while SpaceType "" with SpaceName "A1" is true; a null frame is
        /// false.
        /// </summary>
        private static bool IsLayoutFrame(PrintItem frame)
        {
            if (frame == null)
            {
                return false;
            }

            if (string.Equals(frame.SpaceName, "Model", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(frame.SpaceName, "模型", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(frame.SpaceType, "Model", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(frame.SpaceType, "模型", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(frame.SpaceType, "布局", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(frame.SpaceType, "甯冨眬", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(frame.SpaceType, "Layout", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(frame.SpaceName)
                && !string.Equals(frame.SpaceName, "妯″瀷", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(frame.SpaceName, "Model", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// BlockHandle is parsed as hexadecimal, so "2A3F" becomes handle 0x2A3F. A parse error, an
        /// unknown handle, or an object that is not a block reference all give null, and callers
        /// treat that as having no frame block.
        /// </summary>
        private static BlockReference GetFrameBlockReference(Database db, Transaction tr, PrintItem frame)
        {
            if (string.IsNullOrWhiteSpace(frame.BlockHandle))
            {
                return null;
            }

            try
            {
                long handleValue = long.Parse(frame.BlockHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                ObjectId id = db.GetObjectId(false, new Handle(handleValue), 0);
                return tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
            }
            catch
            {
                return null;
            }
        }
    }
}
