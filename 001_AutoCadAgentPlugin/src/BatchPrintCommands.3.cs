/*
 * Finds drawing-frame candidates in a drawing's spaces and erases previously inserted frame marker
 * blocks. Spaces are enumerated lazily, model space first and then layouts. Closed four-vertex
 * polylines and block references are turned into RecognizedFrameCandidate records after layer and
 * visibility checks and a sheet-size and scale match. StampCandidateSpace then writes the owning
 * space onto entries appended from a given start index. For ordinary blocks, the largest matching
 * rectangle inside the definition is tried before the reference's extents, while xrefs are walked
 * recursively with a combined transform and their own layer prefix.
 */
#pragma warning disable CS8632
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrawingPoint = System.Drawing.Point;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcRect = Autodesk.AutoCAD.Geometry.Rectangle;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        /// <summary>
        /// Enumerate spaces for frame recognition in a stable order:
        /// model space first, then layout tabs in
        /// Block Table record order without switching the current layout.
        /// </summary>
        private static IEnumerable<SmartRecognizeSpaceInfo> EnumerateSmartRecognizeSpaces(
            Database db,
            Transaction tr,
            SmartRecognizeSettings settings)
        {
            // This is an iterator, so nothing runs until the caller enumerates it, and every
            // record is opened through tr. The transaction must therefore stay open for the whole
            // enumeration and for any later use of the yielded Record objects.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            // Model space is yielded only when the setting is on and the table contains it; its
            // Name and Type both use the model label, while layouts below get the layout type
            // label.
            if (settings.RecognizeModelSpace && bt.Has(BlockTableRecord.ModelSpace))
            {
                BlockTableRecord model =
                    (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                yield return new SmartRecognizeSpaceInfo
                {
                    Id = model.ObjectId,
                    Record = model,
                    Name = "模型",
                    Type = "模型"
                };
            }

            // Layout scanning does not depend on the model flag; with both settings off the
            // sequence is empty.
            if (!settings.RecognizeLayoutFrames)
                yield break;

            // Block table order is what keeps the output order stable, whatever the current layout
            // tab is.
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr = null;
                // C# forbids yield return inside a try that has a catch, so only the open call is
                // guarded; a record that fails to open is skipped rather than ending the
                // enumeration.
                try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; }
                catch { }

                if (btr == null || !btr.IsLayout)
                    continue;
                // Model space is also a layout record, so without this check it would be yielded a
                // second time, or yielded even when model recognition is turned off.
                if (string.Equals(btr.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The display name defaults to the block record name and is replaced by the
                // Layout's tab name only when that object opens and the name is non-blank; any
                // failure keeps the record name.
                string displayName = btr.Name;
                try
                {
                    if (!btr.LayoutId.IsNull)
                    {
                        var layout = tr.GetObject(btr.LayoutId, OpenMode.ForRead) as Layout;
                        if (layout != null && !string.IsNullOrWhiteSpace(layout.LayoutName))
                            displayName = layout.LayoutName;
                    }
                }
                catch { }

                yield return new SmartRecognizeSpaceInfo
                {
                    Id = btr.ObjectId,
                    Record = btr,
                    Name = displayName,
                    Type = "布局"
                };
            }
        }

        /// <summary>
        /// Writes the owning space onto every candidate from startIndex to the end of the list. For
        /// example, if the list held 3 entries before a layout scan added 2, a startIndex of 3
        /// stamps indices 3 and 4 only. A negative start is clamped to 0, a start at or past Count
        /// changes nothing, and blank names are stored as empty strings, never null.
        /// </summary>
        private static void StampCandidateSpace(
            List<RecognizedFrameCandidate> candidates,
            int startIndex,
            ObjectId ownerSpaceId,
            string spaceName,
            string spaceType)
        {
            for (int i = Math.Max(0, startIndex); i < candidates.Count; i++)
            {
                candidates[i].OwnerSpaceId = ownerSpaceId;
                candidates[i].SpaceName = string.IsNullOrWhiteSpace(spaceName) ? "" : spaceName;
                candidates[i].SpaceType = string.IsNullOrWhiteSpace(spaceType) ? "" : spaceType;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, so a layer on the skip list is rejected even when the
        /// filter names it.
        /// </summary>
        private static bool ShouldRecognizeLayer(string layerName, HashSet<string> layerFilter, bool includeXrefs)
        {
            if (ShouldSkipLayer(layerName)) return false;

            // A blank layer name passes only when there is no filter, because there is nothing to
            // match it against.
            if (string.IsNullOrWhiteSpace(layerName))
                return layerFilter == null || layerFilter.Count == 0;

            // A name containing '|' is an xref-dependent layer, for example "Plan|FRAME", and is
            // rejected unless xrefs are included.
            if (layerName.IndexOf('|') >= 0 && !includeXrefs)
                return false;

            if (layerFilter == null || layerFilter.Count == 0)
                return true;

            // The match uses the trimmed name, and case sensitivity depends on the comparer the
            // HashSet was built with.
            string logicalName = layerName.Trim();
            if (layerFilter.Contains(logicalName)) return true;

            // The text after the last bar is tried as well. "Plan|FRAME" and "A|B|FRAME" both
            // match a filter entry "FRAME", while "Plan|" is skipped because nothing follows the
            // bar.
            int lastBar = logicalName.LastIndexOf('|');
            if (lastBar >= 0 && lastBar + 1 < logicalName.Length)
            {
                string withoutPrefix = logicalName.Substring(lastBar + 1);
                if (layerFilter.Contains(withoutPrefix)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the number of marker references erased across all layout records, model space
        /// included; 0 means none were found or no document is active.
        /// </summary>
        private static int ClearRecognizedFramesFromActiveDocument()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;

            Database db = doc.Database;
            int removed = 0;

            // The document lock is needed to write to the database from outside a command context,
            // and it is held until the transaction is committed.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = null;
                        try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; }
                        catch { }

                        if (btr == null || !btr.IsLayout) continue;

                        // Ids are collected in one pass and erased in a second, so the block
                        // record is not changed while its contents are being enumerated.
                        List<ObjectId> toRemove = new List<ObjectId>();
                        foreach (ObjectId eid in btr)
                        {
                            try
                            {
                                var br = tr.GetObject(eid, OpenMode.ForRead) as BlockReference;
                                if (br == null) continue;
                                // The definition name is preferred and the reference's own name is
                                // used only when the definition can't be read; an entity that
                                // fails to open is left in place.
                                string blockName = (tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord)?.Name
                                                   ?? br.Name;
                                // The marker prefix test ignores case here.
                                if (blockName.StartsWith("AI图框-", StringComparison.OrdinalIgnoreCase))
                                    toRemove.Add(eid);
                            }
                            catch { }
                        }

                        foreach (ObjectId eid in toRemove)
                        {
                            try
                            {
                                Entity ent = tr.GetObject(eid, OpenMode.ForWrite) as Entity;
                                // Already-erased entities are skipped so they are not counted.
                                if (ent != null && !ent.IsErased)
                                {
                                    ent.Erase();
                                    removed++;
                                }
                            }
                            catch { }
                        }
                    }

                    // One commit covers every space. An exception outside the inner catches, such
                    // as failing to open the block table, ends the method before the commit, and
                    // the disposed transaction rolls back every erase.
                    tr.Commit();
                }
            }

            // A failed regen is ignored so the count is still returned.
            try { doc.Editor.Regen(); } catch { }
            return removed;
        }

        /// <summary>
        /// Returns true only when an entity was actually erased by this call; bad ids, no active
        /// document, already-erased objects and any exception all give false.
        /// </summary>
        private static bool EraseFrameById(ObjectId frameId)
        {
            if (frameId.IsNull || !frameId.IsValid)
                return false;

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;

            try
            {
                using (doc.LockDocument())
                {
                    // The transaction comes from the database that owns the id, while the lock is
                    // taken on the active document.
                    using (Transaction tr = frameId.Database.TransactionManager.StartTransaction())
                    {
                        Entity ent = tr.GetObject(frameId, OpenMode.ForWrite, false) as Entity;
                        if (ent == null || ent.IsErased)
                        {
                            // The transaction is committed even when there is nothing to erase,
                            // and the method reports false.
                            tr.Commit();
                            return false;
                        }

                        ent.Erase();
                        tr.Commit();
                    }
                }

                try { doc.Editor.Regen(); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryCollectPolylineCandidate(Polyline pl, Transaction tr,
            List<RecognizedFrameCandidate> candidates)
        {
            // Only a closed polyline with exactly four vertices is considered, so a closed
            // rectangle drawn with a fifth vertex repeating the first one is rejected.
            if (pl == null || pl.IsErased) return;
            if (!pl.Closed || pl.NumberOfVertices != 4) return;
            // Plain polylines pass through only the skip list and the visibility check; the user
            // layer filter is not applied here.
            if (ShouldSkipLayer(pl.Layer)) return;
            if (!IsLayerVisible(pl.Database, tr, pl.Layer)) return;

            Point3d[] corners;
            double width, height, baseAngle;
            // The helper decides whether the four vertices form a rectangle and supplies its
            // corners, side lengths and base angle.
            if (!TryGetPolylineRectGeometry(pl, out corners, out width, out height, out baseAngle))
                return;

            bool geomLandscape = IsGeometryLandscape(corners, baseAngle);

            SheetSize sheet;
            double rawScale, snappedScale;
            // A rectangle that matches no sheet size and scale yields no candidate; both the raw
            // scale and the snapped scale are kept.
            if (!TryMatchSheetAndScale(width, height, out sheet, out rawScale, out snappedScale))
                return;

            double minX, minY, maxX, maxY;
            GetEnvelope(corners, out minX, out minY, out maxX, out maxY);

            // The anchor depends on orientation: a landscape frame uses its bottom-left corner,
            // and a portrait frame uses the top-left corner measured along the frame's own y axis.
            Point3d anchor = geomLandscape
                ? GetBottomLeft(corners)
                : GetTopLeftByFrameYAxis(corners, baseAngle);

            // The handle string identifies the polyline in the source name, and the area is the
            // rectangle's side product.
            candidates.Add(new RecognizedFrameCandidate
            {
                SourceType = "Polyline",
                SourceName = pl.Handle.ToString(),
                MatchSource = "polyline",
                Sheet = sheet,
                ActualWidth = width,
                ActualHeight = height,
                RawScale = rawScale,
                SnappedScale = snappedScale,
                IsLandscape = geomLandscape,
                GeometryLandscape = geomLandscape,
                Area = width * height,
                BaseAngle = baseAngle,
                AnchorPoint = anchor,
                Corners = corners,
                EnvelopeMinX = minX,
                EnvelopeMinY = minY,
                EnvelopeMaxX = maxX,
                EnvelopeMaxY = maxY
            });
        }

        private static void TryCollectBlockCandidate(BlockReference bref, Transaction tr,
            List<RecognizedFrameCandidate> candidates,
            bool includeXrefs, HashSet<string> layerFilter)
        {
            if (bref == null || bref.IsErased) return;
            if (ShouldSkipLayer(bref.Layer)) return;
            if (!IsLayerVisible(bref.Database, tr, bref.Layer)) return;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
            // Both attached and overlaid references count as xrefs.
            bool isXref = btr.IsFromExternalReference || btr.IsFromOverlayReference;
            if (isXref && !includeXrefs) return;

            string blockName = bref.Name;
            // Anonymous names that start with '*' are replaced by the definition name so the
            // reported name and the marker checks use a real block name.
            if (blockName.StartsWith("*")) blockName = ((BlockTableRecord)tr.GetObject(bref.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
            // The add-in's own frame and info marker blocks are never treated as frames. These
            // prefix tests use the default case-sensitive comparison.
            if (blockName.StartsWith("AI图框-") || blockName.StartsWith("AI-图框信息-")) return;

            if (isXref)
            {
                // An xref can add any number of candidates, one for each matching rectangle inside
                // it, down to 8 nesting levels. The layer filter is applied only on this path, and
                // the return skips the extents fallback below.
                CollectXrefFrameCandidates(
                    bref.BlockTableRecord,
                    bref.BlockTransform,
                    tr,
                    0,
                    8,
                    GetXrefLayerPrefix(btr),
                    layerFilter,
                    blockName,
                    candidates);
                return;
            }

            // Prefer frame candidates found inside the title block definition.
            // For normal graph blocks this avoids treating an artwork boundary as the frame.
            // For title blocks with a border outside the title block, fall back to block extents.
            RecognizedFrameCandidate best = null;
            RecognizedFrameCandidate innerRect;
            if (TryBuildBlockInnerRectCandidate(bref, blockName, tr, includeXrefs, out innerRect))
                best = innerRect;

            // The extents candidate is built only when no inner rectangle matched, so an ordinary
            // block adds at most one candidate.
            if (best == null)
            {
                RecognizedFrameCandidate fromExtents;
                if (TryBuildBlockExtentCandidate(
                    bref, blockName, tr, includeXrefs, out fromExtents))
                    best = fromExtents;
            }

            if (best != null)
                candidates.Add(best);
        }

        /// <summary>
        /// Builds a candidate from the reference's world bounding box, with z set to 0. The box is
        /// axis-aligned, so a block rotated by 30 degrees gives a box larger than its frame, while
        /// baseAngle still carries the reference rotation for orientation and anchoring.
        /// </summary>
        private static bool TryBuildBlockExtentCandidate(
            BlockReference bref,
            string blockName,
            Transaction tr,
            bool includeXrefs,
            out RecognizedFrameCandidate candidate)
        {
            candidate = null;
            try
            {
                Extents3d ext = bref.GeometricExtents;
                double width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                double height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                double baseAngle = bref.Rotation;

                Point3d[] corners = new[]
                {
                    new Point3d(ext.MinPoint.X, ext.MinPoint.Y, 0),
                    new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0),
                    new Point3d(ext.MaxPoint.X, ext.MaxPoint.Y, 0),
                    new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0)
                };

                bool geomLandscape = IsGeometryLandscape(corners, baseAngle);

                SheetSize sheet;
                double rawScale, snappedScale;
                // The sheet match runs before the boundary-line check, and either one failing
                // rejects the block.
                if (!TryMatchSheetAndScale(width, height, out sheet, out rawScale, out snappedScale))
                    return false;

                string matchSource;
                // Extents alone can come from any artwork, so visible boundary lines near the box
                // are required; the out value records whether they came from direct or nested
                // content.
                if (!HasVisibleBoundaryLinesNearExtents(bref, tr, ext, includeXrefs, out matchSource))
                    return false;

                Point3d anchor = geomLandscape
                    ? GetBottomLeft(corners)
                    : GetTopLeftByFrameYAxis(corners, baseAngle);

                candidate = new RecognizedFrameCandidate
                {
                    SourceType = "BlockReference",
                    SourceName = blockName,
                    MatchSource = matchSource,
                    Sheet = sheet,
                    ActualWidth = width,
                    ActualHeight = height,
                    RawScale = rawScale,
                    SnappedScale = snappedScale,
                    IsLandscape = geomLandscape,
                    GeometryLandscape = geomLandscape,
                    Area = width * height,
                    BaseAngle = baseAngle,
                    AnchorPoint = anchor,
                    Corners = corners,
                    EnvelopeMinX = ext.MinPoint.X,
                    EnvelopeMinY = ext.MinPoint.Y,
                    EnvelopeMaxX = ext.MaxPoint.X,
                    EnvelopeMaxY = ext.MaxPoint.Y
                };
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Searches the block definition, plus references one level down, for the largest visible
        /// rectangle that matches a sheet. The candidate's area comes from that search, and its
        /// label shows whether the rectangle came from a nested reference.
        /// </summary>
        private static bool TryBuildBlockInnerRectCandidate(
            BlockReference bref,
            string blockName,
            Transaction tr,
            bool includeXrefs,
            out RecognizedFrameCandidate candidate)
        {
            candidate = null;
            try
            {
                Point3d[] corners;
                double width, height, baseAngle, area;
                bool nested;
                if (!TryFindBestVisibleBlockRect(
                    bref.BlockTableRecord,
                    bref.BlockTransform,
                    tr,
                    0,
                    1,
                    includeXrefs,
                    out corners,
                    out width,
                    out height,
                    out baseAngle,
                    out area,
                    out nested))
                {
                    return false;
                }

                bool geomLandscape = IsGeometryLandscape(corners, baseAngle);

                SheetSize sheet;
                double rawScale, snappedScale;
                if (!TryMatchSheetAndScale(width, height, out sheet, out rawScale, out snappedScale))
                    return false;

                double minX, minY, maxX, maxY;
                GetEnvelope(corners, out minX, out minY, out maxX, out maxY);

                Point3d anchor = geomLandscape
                    ? GetBottomLeft(corners)
                    : GetTopLeftByFrameYAxis(corners, baseAngle);

                candidate = new RecognizedFrameCandidate
                {
                    SourceType = "BlockReference",
                    SourceName = blockName,
                    MatchSource = nested ? "block-inner-max-rect-nested" : "block-inner-max-rect",
                    Sheet = sheet,
                    ActualWidth = width,
                    ActualHeight = height,
                    RawScale = rawScale,
                    SnappedScale = snappedScale,
                    IsLandscape = geomLandscape,
                    GeometryLandscape = geomLandscape,
                    Area = area,
                    BaseAngle = baseAngle,
                    AnchorPoint = anchor,
                    Corners = corners,
                    EnvelopeMinX = minX,
                    EnvelopeMinY = minY,
                    EnvelopeMaxX = maxX,
                    EnvelopeMaxY = maxY
                };
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Recursively adds a candidate for every matching closed four-vertex polyline in an xref
        /// definition, with corners mapped through worldTransform into host coordinates. Depth
        /// counts the block levels entered, and nested references are followed while depth is below
        /// maxDepth.
        /// </summary>
        private static void CollectXrefFrameCandidates(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            Transaction tr,
            int depth,
            int maxDepth,
            string xrefLayerPrefix,
            HashSet<string> layerFilter,
            string sourceName,
            List<RecognizedFrameCandidate> candidates)
        {
            // This guard only stops a direct call that starts beyond maxDepth; the recursion
            // itself is limited before nested references are entered.
            if (depth > maxDepth) return;

            BlockTableRecord btr = null;
            try { btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead); }
            catch { return; }

            foreach (ObjectId entId in btr)
            {
                try
                {
                    Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    // Layer checks here use the xref prefix, so an unqualified layer is judged by
                    // its host-qualified visibility.
                    if (!ShouldRecognizeXrefEntityLayer(ent, tr, xrefLayerPrefix, layerFilter)) continue;

                    Polyline pl = ent as Polyline;
                    if (pl != null)
                    {
                        if (!pl.Closed || pl.NumberOfVertices != 4) continue;

                        Point3d[] corners;
                        double width, height, baseAngle;
                        // The corners are transformed before measuring, so width, height and angle
                        // are in host units and a scaled xref matches sheets at the host scale.
                        if (!TryGetPolylineRectGeometry(pl, out corners, out width, out height, out baseAngle, worldTransform))
                            continue;

                        SheetSize sheet;
                        double rawScale, snappedScale;
                        if (!TryMatchSheetAndScale(width, height, out sheet, out rawScale, out snappedScale))
                            continue;

                        bool geomLandscape = IsGeometryLandscape(corners, baseAngle);
                        double minX, minY, maxX, maxY;
                        GetEnvelope(corners, out minX, out minY, out maxX, out maxY);

                        candidates.Add(new RecognizedFrameCandidate
                        {
                            SourceType = "XrefPolyline",
                            SourceName = sourceName,
                            MatchSource = depth > 0 ? "xref-inner-rect-nested" : "xref-inner-rect",
                            Sheet = sheet,
                            ActualWidth = width,
                            ActualHeight = height,
                            RawScale = rawScale,
                            SnappedScale = snappedScale,
                            IsLandscape = geomLandscape,
                            GeometryLandscape = geomLandscape,
                            Area = width * height,
                            BaseAngle = baseAngle,
                            AnchorPoint = geomLandscape
                                ? GetBottomLeft(corners)
                                : GetTopLeftByFrameYAxis(corners, baseAngle),
                            Corners = corners,
                            EnvelopeMinX = minX,
                            EnvelopeMinY = minY,
                            EnvelopeMaxX = maxX,
                            EnvelopeMaxY = maxY
                        });
                        continue;
                    }

                    BlockReference nested = ent as BlockReference;
                    if (nested != null)
                    {
                        // When depth equals maxDepth, references are not entered. With a maxDepth
                        // of 8, the deepest level scanned is 8.
                        if (depth >= maxDepth) continue;

                        BlockTableRecord nestedBtr = (BlockTableRecord)tr.GetObject(nested.BlockTableRecord, OpenMode.ForRead);
                        string nestedName = nested.Name;
                        if (nestedName.StartsWith("*")) nestedName = ((BlockTableRecord)tr.GetObject(nested.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
                        if (nestedName.StartsWith("AI图框-") || nestedName.StartsWith("AI-图框信息-")) continue;

                        // A nested xref gets its own layer prefix, and an ordinary nested block
                        // keeps its parent's prefix.
                        string nestedPrefix = xrefLayerPrefix;
                        if (nestedBtr.IsFromExternalReference || nestedBtr.IsFromOverlayReference)
                            nestedPrefix = GetXrefLayerPrefix(nestedBtr);

                        // PreMultiplyBy gives worldTransform × nested transform, mapping inner
                        // definition points to host coordinates. For example, with an xref scaled
                        // by 100 and an inner block placed at (10,0), the inner point (1,0)
                        // becomes (11,0) and then (1100,0).
                        Matrix3d combined = nested.BlockTransform.PreMultiplyBy(worldTransform);
                        CollectXrefFrameCandidates(
                            nested.BlockTableRecord,
                            combined,
                            tr,
                            depth + 1,
                            maxDepth,
                            nestedPrefix,
                            layerFilter,
                            string.IsNullOrWhiteSpace(nestedName) ? sourceName : nestedName,
                            candidates);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the host-side layer prefix from the xref name, for example "Plan|" for an xref
        /// named Plan; a missing or blank name gives an empty prefix.
        /// </summary>
        private static string GetXrefLayerPrefix(BlockTableRecord xrefBtr)
        {
            if (xrefBtr == null || string.IsNullOrWhiteSpace(xrefBtr.Name))
                return "";
            return xrefBtr.Name + "|";
        }

        private static bool ShouldRecognizeXrefEntityLayer(
            Entity ent,
            Transaction tr,
            string xrefLayerPrefix,
            HashSet<string> layerFilter)
        {
            if (ent == null) return false;

            string entLayer = ent.Layer ?? "";
            // True is passed for includeXrefs, so bar-qualified layers inside the xref are not
            // rejected here; the filter's suffix rule still matches them.
            if (!ShouldRecognizeLayer(entLayer, layerFilter, true))
                return false;

            // For an unqualified layer such as "FRAME" inside xref Plan, the host layer
            // "Plan|FRAME" is looked up first. If it exists, its visibility decides; otherwise the
            // layer is checked by its own name.
            if (!string.IsNullOrWhiteSpace(xrefLayerPrefix) && entLayer.IndexOf('|') < 0)
            {
                bool hostVisibility;
                string qualifiedName = xrefLayerPrefix + entLayer;
                if (TryGetLayerVisibility(ent.Database, tr, qualifiedName, out hostVisibility))
                    return hostVisibility;
            }

            return IsLayerVisible(ent.Database, tr, entLayer);
        }

        /// <summary>
        /// Returns the largest-area rectangle that matches a sheet among the definition's polylines
        /// and its references down to maxNestedDepth, with corners in world coordinates. Because
        /// the comparison is strictly greater, the first rectangle found wins a tie.
        /// </summary>
        private static bool TryFindBestVisibleBlockRect(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            Transaction tr,
            int depth,
            int maxNestedDepth,
            bool includeXrefs,
            out Point3d[] bestCorners,
            out double bestWidth,
            out double bestHeight,
            out double bestAngle,
            out double bestArea,
            out bool bestNested)
        {
            bestCorners = null;
            // bestArea starts at 0, so any positive matching area replaces the initial values.
            bestWidth = bestHeight = bestAngle = bestArea = 0;
            bestNested = false;

            // This open is outside the try, so a failure here propagates to the caller, whose
            // catch turns it into false.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);
            foreach (ObjectId entId in btr)
            {
                try
                {
                    Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    if (ShouldSkipLayer(ent.Layer)) continue;
                    if (!IsLayerVisible(ent.Database, tr, ent.Layer)) continue;

                    Polyline pl = ent as Polyline;
                    if (pl != null)
                    {
                        if (!pl.Closed || pl.NumberOfVertices != 4) continue;

                        Point3d[] transformedCorners;
                        double w, h, a;
                        if (!TryGetPolylineRectGeometry(pl, out transformedCorners, out w, out h, out a, worldTransform))
                            continue;

                        SheetSize sheet;
                        double raw, snapped;
                        if (!TryMatchSheetAndScale(w, h, out sheet, out raw, out snapped))
                            continue;

                        double area = w * h;
                        if (area > bestArea)
                        {
                            bestArea = area;
                            bestCorners = transformedCorners;
                            bestWidth = w;
                            bestHeight = h;
                            bestAngle = a;
                            bestNested = depth > 0;
                        }
                        continue;
                    }

                    BlockReference innerRef = ent as BlockReference;
                    // With a maxNestedDepth of 1, as used by the inner-rectangle builder, only
                    // references placed directly in the block are entered.
                    if (innerRef != null && depth < maxNestedDepth)
                    {
                        if (!includeXrefs && IsXrefBlockReference(innerRef, tr))
                            continue;

                        Matrix3d combined = innerRef.BlockTransform.PreMultiplyBy(worldTransform);
                        Point3d[] nestedCorners;
                        double nw, nh, na, narea;
                        bool nested;
                        if (!TryFindBestVisibleBlockRect(
                            innerRef.BlockTableRecord,
                            combined,
                            tr,
                            depth + 1,
                            maxNestedDepth,
                            includeXrefs,
                            out nestedCorners,
                            out nw,
                            out nh,
                            out na,
                            out narea,
                            out nested))
                        {
                            continue;
                        }

                        if (narea > bestArea)
                        {
                            bestArea = narea;
                            bestCorners = nestedCorners;
                            bestWidth = nw;
                            bestHeight = nh;
                            bestAngle = na;
                            // Depth is never negative here, so a rectangle taken from an inner
                            // reference is always marked as nested.
                            bestNested = nested || depth >= 0;
                        }
                    }
                }
                catch
                {
                }
            }

            // Success means at least one matching rectangle was found at some level.
            return bestCorners != null;
        }

        private static bool HasVisibleBoundaryLinesNearExtents(
            BlockReference bref,
            Transaction tr,
            Extents3d ext,
            bool includeXrefs,
            out string matchSource)
        {
            // matchSource is assigned first so the out value is set on every return path,
            // including failures.
            matchSource = "block-extents-boundary";
            double width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
            double height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
            // A degenerate box, with a side of 1e-6 or less, can't have boundary lines.
            if (width <= 1e-6 || height <= 1e-6)
                return false;

            // The tolerance is 0.1% of the longer side and never less than 1; for example, a 42000
            // × 29700 box gives a tolerance of 42.
            double tol = Math.Max(1.0, Math.Max(width, height) * 0.001);

            var direct = new BoundaryIntervals();
            // The first pass uses a nesting limit of 0 and collects coverage from entities placed
            // directly in the block.
            CollectBoundaryCoverage(
                bref.BlockTableRecord,
                bref.BlockTransform,
                tr,
                ext,
                tol,
                0,
                0,
                includeXrefs,
                direct);
            if (HasEnoughBoundaryCoverage(direct, ext, tol))
                return true;

            // The second pass starts with fresh intervals and a nesting limit of 1, so it
            // recollects the direct content along with one level of nested references; success
            // here changes the match source to the nested label.
            var nested = new BoundaryIntervals();
            CollectBoundaryCoverage(
                bref.BlockTableRecord,
                bref.BlockTransform,
                tr,
                ext,
                tol,
                0,
                1,
                includeXrefs,
                nested);
            if (HasEnoughBoundaryCoverage(nested, ext, tol))
            {
                matchSource = "block-extents-boundary-nested";
                return true;
            }

            return false;
        }
    }
}
