/*
 * Decides whether a rectangular region of a drawing is a real paper frame by gathering the
 * straight Line and Polyline pieces that run along its four edges, including pieces inside nested
 * block references with their transforms composed. It then requires each side to be drawn over at
 * least 70% of its length. Measured frames are matched in both orientations against a cached list
 * of standard and custom sheet sizes, and the scale is snapped to preset steps. Corner-ordering
 * helpers give each frame an origin, axes and orientation, and duplicate candidates are dropped by
 * comparing their envelopes. The static sheet-size cache is rebuilt when the custom-size file's
 * write time changes or when a restore adds sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        /// <summary>
        /// Walks every entity of one block table record and adds the parts of its lines and
        /// polyline edges that lie on the edges of ext to coverage. worldTransform maps this
        /// record's local coordinates into the frame's space, and depth counts the block levels
        /// already entered. Entities of other types are ignored, as are block references once depth
        /// reaches maxNestedDepth.
        /// </summary>
        private static void CollectBoundaryCoverage(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            Transaction tr,
            Extents3d ext,
            double tolerance,
            int depth,
            int maxNestedDepth,
            bool includeXrefs,
            BoundaryIntervals coverage)
        {
            // The outer catch drops a whole record that cannot be opened, while the inner catch
            // drops only the one failing entity so the rest of the record is still scanned.
            try
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                        if (ent == null || ent.IsErased)
                            continue;
                        // Entities on the two frame layers named by PrintFrameLayerName and
                        // NonPrintFrameLayerName never count toward coverage.
                        if (ShouldSkipLayer(ent.Layer))
                            continue;
                        // Layers that are off or frozen do not contribute, and a layer whose state
                        // cannot be read counts as visible.
                        if (!IsLayerVisible(ent.Database, tr, ent.Layer))
                            continue;

                        Line line = ent as Line;
                        if (line != null)
                        {
                            AddBoundarySegment(
                                line.StartPoint.TransformBy(worldTransform),
                                line.EndPoint.TransformBy(worldTransform),
                                ext,
                                tolerance,
                                coverage);
                            continue;
                        }

                        // Only polyline vertices are used, so each piece between vertices counts
                        // as a straight segment from one vertex to the next.
                        Polyline pl2nd = ent as Polyline;
                        if (pl2nd != null)
                        {
                            AddPolylineBoundarySegments(pl2nd, worldTransform, ext, tolerance, coverage);
                            continue;
                        }

                        BlockReference bref = ent as BlockReference;
                        if (bref != null && depth < maxNestedDepth)
                        {
                            // With includeXrefs false, nested blocks that come from external or
                            // overlay references are not followed.
                            if (!includeXrefs && IsXrefBlockReference(bref, tr))
                                continue;
                            // PreMultiplyBy yields worldTransform × BlockTransform, so a point
                            // inside the block is first placed by the reference's own transform
                            // and then by the outer chain.
                            Matrix3d nested = bref.BlockTransform.PreMultiplyBy(worldTransform);
                            CollectBoundaryCoverage(
                                bref.BlockTableRecord,
                                nested,
                                tr,
                                ext,
                                tolerance,
                                depth + 1,
                                maxNestedDepth,
                                includeXrefs,
                                coverage);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Feeds each consecutive vertex pair of the polyline to AddBoundarySegment after mapping
        /// it into the frame's space. Fewer than two vertices means there is no segment, so nothing
        /// is added.
        /// </summary>
        private static void AddPolylineBoundarySegments(
            Polyline pl,
            Matrix3d worldTransform,
            Extents3d ext,
            double tolerance,
            BoundaryIntervals coverage)
        {
            if (pl == null || pl.NumberOfVertices < 2)
                return;

            // count is both the number of open segments and the index of the last vertex, which
            // the closing segment reuses.
            int count = pl.NumberOfVertices - 1;
            for (int i = 0; i < count; i++)
            {
                Point3d a = pl.GetPoint3dAt(i).TransformBy(worldTransform);
                Point3d b = pl.GetPoint3dAt(i + 1).TransformBy(worldTransform);
                AddBoundarySegment(a, b, ext, tolerance, coverage);
            }

            // The closing edge from the last vertex back to the first is only added when the
            // polyline is flagged closed, so a frame drawn open with its end on its start still
            // gets all four sides from the vertex pairs.
            if (pl.Closed)
            {
                Point3d last = pl.GetPoint3dAt(count).TransformBy(worldTransform);
                Point3d first = pl.GetPoint3dAt(0).TransformBy(worldTransform);
                AddBoundarySegment(last, first, ext, tolerance, coverage);
            }
        }

        /// <summary>
        /// A segment counts for a side only when both of its ends lie within tolerance of that
        /// side's line, so slanted segments never count. Its span along that side is then recorded
        /// as an interval.
        /// </summary>
        private static void AddBoundarySegment(
            Point3d a,
            Point3d b,
            Extents3d ext,
            double tolerance,
            BoundaryIntervals coverage)
        {
            double minX = ext.MinPoint.X;
            double minY = ext.MinPoint.Y;
            double maxX = ext.MaxPoint.X;
            double maxY = ext.MaxPoint.Y;

            // Left and right sides store Y spans, while bottom and top store X spans.
            if (IsNear(a.X, minX, tolerance) && IsNear(b.X, minX, tolerance))
                AddIntervalIfOverlaps(coverage.Left, a.Y, b.Y, minY, maxY, tolerance);
            if (IsNear(a.X, maxX, tolerance) && IsNear(b.X, maxX, tolerance))
                AddIntervalIfOverlaps(coverage.Right, a.Y, b.Y, minY, maxY, tolerance);
            if (IsNear(a.Y, minY, tolerance) && IsNear(b.Y, minY, tolerance))
                AddIntervalIfOverlaps(coverage.Bottom, a.X, b.X, minX, maxX, tolerance);
            if (IsNear(a.Y, maxY, tolerance) && IsNear(b.Y, maxY, tolerance))
                AddIntervalIfOverlaps(coverage.Top, a.X, b.X, minX, maxX, tolerance);
        }

        /// <summary>
        /// Clips the span [a, b] to the side's range [min, max] and stores it unless what remains
        /// is no longer than tolerance. For example, with a = -10, b = 50, min = 0 and max = 297,
        /// the interval [0, 50] is stored.
        /// </summary>
        private static void AddIntervalIfOverlaps(
            List<Tuple<double, double>> intervals,
            double a,
            double b,
            double min,
            double max,
            double tolerance)
        {
            // Taking Min and Max first makes the interval independent of the segment's direction.
            double start = Math.Max(Math.Min(a, b), min);
            double end = Math.Min(Math.Max(a, b), max);
            if (end - start <= tolerance)
                return;
            intervals.Add(Tuple.Create(start, end));
        }

        /// <summary>
        /// Accepts a frame only when every side's merged coverage reaches 70% of that side's
        /// length. For a 420 × 297 extent, top and bottom each need at least 294 and left and right
        /// each need at least 207.9.
        /// </summary>
        private static bool HasEnoughBoundaryCoverage(
            BoundaryIntervals coverage,
            Extents3d ext,
            double tolerance)
        {
            double width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
            double height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
            // A degenerate extent, no wider or taller than tolerance, is rejected before any
            // coverage is measured.
            if (width <= tolerance || height <= tolerance)
                return false;

            double leftCoverage = GetMergedCoverage(coverage.Left, ext.MinPoint.Y, ext.MaxPoint.Y, tolerance);
            double rightCoverage = GetMergedCoverage(coverage.Right, ext.MinPoint.Y, ext.MaxPoint.Y, tolerance);
            double bottomCoverage = GetMergedCoverage(coverage.Bottom, ext.MinPoint.X, ext.MaxPoint.X, tolerance);
            double topCoverage = GetMergedCoverage(coverage.Top, ext.MinPoint.X, ext.MaxPoint.X, tolerance);

            return leftCoverage >= height * 0.7
                && rightCoverage >= height * 0.7
                && bottomCoverage >= width * 0.7
                && topCoverage >= width * 0.7;
        }

        /// <summary>
        /// Returns the length covered by the union of the intervals inside [min, max]. Overlapping
        /// pieces are counted once, and gaps no wider than tolerance are bridged and counted as
        /// covered.
        /// </summary>
        private static double GetMergedCoverage(
            List<Tuple<double, double>> intervals,
            double min,
            double max,
            double tolerance)
        {
            if (intervals == null || intervals.Count == 0)
                return 0.0;

            // Sorting by start lets a single sweep merge the intervals. Clipping is repeated here
            // so the result stays within the range even for intervals stored against different
            // bounds.
            List<Tuple<double, double>> clipped = intervals
                .Select(x => Tuple.Create(Math.Max(min, x.Item1), Math.Min(max, x.Item2)))
                .Where(x => x.Item2 - x.Item1 > tolerance)
                .OrderBy(x => x.Item1)
                .ToList();
            if (clipped.Count == 0)
                return 0.0;

            double total = 0.0;
            double currentStart = clipped[0].Item1;
            double currentEnd = clipped[0].Item2;

            for (int i = 1; i < clipped.Count; i++)
            {
                Tuple<double, double> next = clipped[i];
                // For example, with tolerance 1, [0, 100] followed by [100.5, 200] merges into [0,
                // 200] and adds 200, not 199.5.
                if (next.Item1 <= currentEnd + tolerance)
                {
                    currentEnd = Math.Max(currentEnd, next.Item2);
                    continue;
                }

                // A gap wider than tolerance closes the current run, adds its length and starts a
                // new run.
                total += currentEnd - currentStart;
                currentStart = next.Item1;
                currentEnd = next.Item2;
            }

            // The last open run is only added after the loop.
            total += currentEnd - currentStart;
            return total;
        }

        private static bool IsNear(double value, double target, double tolerance)
        {
            return Math.Abs(value - target) <= tolerance;
        }

        /// <summary>
        /// Checks whether the block definition behind bref comes from an external or overlay
        /// reference. If it cannot be opened, the method returns false, so the caller treats the
        /// reference as an ordinary block and follows it.
        /// </summary>
        private static bool IsXrefBlockReference(BlockReference bref, Transaction tr)
        {
            try
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
                return btr != null && (btr.IsFromExternalReference || btr.IsFromOverlayReference);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 按实测宽×高双边约束匹配标准图号，并对缩放比贴齿轮吸附。
        /// 匹配容差 0.2%；取尺寸误差最小的匹配项。
        /// </summary>
        private static bool TryMatchSheetAndScale(
            double actualW,
            double actualH,
            out SheetSize sheet,
            out double rawScale,
            out double snappedScale)
        {
            sheet = null;
            rawScale = 0;
            snappedScale = 0;

            // Every candidate is compared against bestSizeError, so across all sizes and both
            // orientations the match with the smallest error wins, and on a tie the first one
            // found is kept.
            double bestSizeError = double.MaxValue;
            bool bestLandscape = true;

            foreach (SheetSize s in GetSmartRecognizeSheetSizes())
            {
                // The W0/H0 pair puts the long side horizontal and the W1/H1 pair puts it
                // vertical. For a square sheet both pairs are the same.
                double standardW0 = Math.Max(s.Width, s.Height);
                double standardH0 = Math.Min(s.Width, s.Height);
                double standardW1 = Math.Min(s.Width, s.Height);
                double standardH1 = Math.Max(s.Width, s.Height);

                // 横向：实测宽对应标准长边，实测高对应标准短边。
                TryMatchByOrientation(actualW, actualH, standardW0, standardH0, true, s,
                    ref sheet, ref bestLandscape, ref rawScale, ref snappedScale, ref bestSizeError);

                // 竖向：实测宽对应标准短边，实测高对应标准长边。
                TryMatchByOrientation(actualW, actualH, standardW1, standardH1, false, s,
                    ref sheet, ref bestLandscape, ref rawScale, ref snappedScale, ref bestSizeError);
            }

            // sheet stays null when no size and orientation passes the tolerance and snapping
            // checks, and rawScale and snappedScale then stay 0.
            return sheet != null;
        }

        /// <summary>
        /// Restores custom sheets from the active document. When any are added, clearing the cache
        /// makes the next GetSmartRecognizeSheetSizes call rebuild the list even if the cache
        /// file's write time has not changed. Any failure is ignored and the existing list stays in
        /// use.
        /// </summary>
        private static void RestoreCustomSheetsForSmartRecognize()
        {
            try
            {
                int added = CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(true);
                if (added > 0)
                    _smartRecognizeSheetSizeCache = null;
            }
            catch { }
        }

        /// <summary>
        /// Builds the list of sizes to match against: all standard sizes first, then the custom
        /// sizes from the store. The list is cached in static fields and reused for as long as the
        /// cache file's last write time stays the same.
        /// </summary>
        private static List<SheetSize> GetSmartRecognizeSheetSizes()
        {
            DateTime writeUtc = DateTime.MinValue;
            try
            {
                // A missing or unreadable file gives DateTime.MinValue, so repeated calls without
                // a file still hit the cache.
                if (File.Exists(CustomSheetSizeStore.CacheFile))
                    writeUtc = File.GetLastWriteTimeUtc(CustomSheetSizeStore.CacheFile);
            }
            catch
            {
                writeUtc = DateTime.MinValue;
            }

            if (_smartRecognizeSheetSizeCache != null && _smartRecognizeSheetSizeCacheTime == writeUtc)
                return _smartRecognizeSheetSizeCache;

            // Standard sizes come first, so when a custom size has the same normalized dimensions
            // as a standard one, the standard entry is kept and the custom one is skipped.
            List<SheetSize> sizes = new List<SheetSize>(SheetSize.StandardSizes);
            CustomSheetSizeCache custom;
            try
            {
                custom = CustomSheetSizeStore.LoadCache();
            }
            catch
            {
                custom = null;
            }

            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetSize s in SheetSize.StandardSizes)
                existing.Add(GetNormalizedSheetSizeKey(s.Width, s.Height));

            // A store that fails to load is treated as empty, so only the standard sizes are used.
            foreach (CustomSheetSizeItem item in custom?.Items ?? Enumerable.Empty<CustomSheetSizeItem>())
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Name) || item.Width <= 0 || item.Height <= 0)
                    continue;

                string key = GetNormalizedSheetSizeKey(item.Width, item.Height);
                // HashSet.Add returns false for a key already present, which also drops custom
                // entries that repeat each other.
                if (existing.Add(key))
                    sizes.Add(item.ToSheetSize());
            }

            _smartRecognizeSheetSizeCache = sizes;
            _smartRecognizeSheetSizeCacheTime = writeUtc;
            return sizes;
        }

        /// <summary>
        /// Turns a width and height into a comparison key after PlotterCustomPaperService
        /// normalizes them. The 0.### format keeps up to three decimals and drops trailing zeros,
        /// so sizes that differ only past the third decimal share a key.
        /// </summary>
        private static string GetNormalizedSheetSizeKey(double width, double height)
        {
            double normalizedWidth;
            double normalizedHeight;
            PlotterCustomPaperService.NormalizePaperSize(width, height, out normalizedWidth, out normalizedHeight);
            return string.Format("{0:0.###}x{1:0.###}", normalizedWidth, normalizedHeight);
        }

        /// <summary>
        /// Tests one candidate sheet in one orientation and replaces the best match through the ref
        /// parameters when its error is smaller. It returns true whenever the candidate passes,
        /// even if it does not become the new best.
        /// </summary>
        private static bool TryMatchByOrientation(
            double actualW,
            double actualH,
            double sheetW,
            double sheetH,
            bool landscape,
            SheetSize candidateSheet,
            ref SheetSize bestSheet,
            ref bool bestLandscape,
            ref double bestRawScale,
            ref double bestSnappedScale,
            ref double bestSizeError)
        {
            if (sheetW <= 0 || sheetH <= 0)
                return false;

            // Each ratio is drawing units per sheet unit along one axis. A true match at a uniform
            // scale gives two equal ratios.
            double wRatio = actualW / sheetW;
            double hRatio = actualH / sheetH;
            // The error is a relative error, and it must stay under 0.2%. For example, a 42000 ×
            // 29700 frame against 420 × 297 gives ratios 100 and 100 and an error of 0, while
            // 42000 × 29800 gives an error of about 0.0034 and is rejected.
            double sizeError = Math.Max(
                RelativeError(wRatio, hRatio),
                Math.Max(
                    RelativeError(actualW, sheetW * wRatio),
                    RelativeError(actualH, sheetH * hRatio)));

            if (sizeError >= 0.002)
                return false;

            // The raw scale is the mean of the two ratios. It must also land within 1% of a snap
            // step, so 99.7 snaps to 100 and passes, while 12.6 snaps to 15 and fails.
            double rawScale = (wRatio + hRatio) / 2.0;
            double candidateSnapped;
            if (!TrySnapScale(rawScale, out candidateSnapped))
                return false;

            if (RelativeError(rawScale, candidateSnapped) >= 0.01)
                return false;

            if (sizeError < bestSizeError)
            {
                bestSizeError = sizeError;
                bestSheet = candidateSheet;
                bestLandscape = landscape;
                bestRawScale = rawScale;
                bestSnappedScale = candidateSnapped;
            }

            return true;
        }

        /// <summary>
        /// 齿轮吸附：小于 1 按 0.05 步进（不小于 0.05）；1~10 按 0.5 步进；大于 10 按 5 步进（不小于 10）。
        /// </summary>
        private static bool TrySnapScale(double rawScale, out double snapped)
        {
            // Zero and negative scales cannot be snapped and are reported as failures.
            snapped = 0;
            if (rawScale <= 0)
                return false;

            if (rawScale < 1.0)
            {
                // Math.Round rounds halves to the even integer here. For example, 0.37 becomes 7.4
                // and then 0.35, and 0.01 rounds to 0 before it is raised to the floor of 0.05.
                double s = Math.Round(rawScale / 0.05) * 0.05;
                if (s < 0.05)
                    s = 0.05;
                snapped = s;
                return true;
            }

            if (rawScale <= 10.0)
            {
                // For example, 3.3 becomes 6.6, then 7, then 3.5, and 1.25 becomes 2.5, which
                // rounds to even as 2 and gives 1.0.
                snapped = Math.Round(rawScale / 0.5) * 0.5;
                if (snapped < 1.0)
                    snapped = 1.0;
                return true;
            }

            // Above 10 the step is 5, so 17.5 becomes 3.5, rounds to 4 and gives 20, while 12.4
            // becomes 2.48, rounds to 2 and gives 10.
            snapped = Math.Round(rawScale / 5.0) * 5.0;
            if (snapped < 10.0)
                snapped = 10.0;
            return true;
        }

        /// <summary>
        /// Returns |a − b| measured relative to b. The 1e-9 floor avoids dividing by zero when b is
        /// 0.
        /// </summary>
        private static double RelativeError(double a, double b)
        {
            double denom = Math.Max(Math.Abs(b), 1e-9);
            return Math.Abs(a - b) / denom;
        }

        /// <summary>
        /// Reads the rectangle in the polyline's own coordinates by calling the overload with the
        /// identity transform.
        /// </summary>
        private static bool TryGetPolylineRectGeometry(Polyline pl, out Point3d[] corners, out double width, out double height, out double angle)
        {
            return TryGetPolylineRectGeometry(pl, out corners, out width, out height, out angle, Matrix3d.Identity);
        }

        /// <summary>
        /// Accepts only a closed four-vertex polyline whose mapped vertices form a rectangle. It
        /// reports the corners in vertex order, the lengths of edge 0–1 and edge 1–2, and the angle
        /// of edge 0–1.
        /// </summary>
        private static bool TryGetPolylineRectGeometry(
            Polyline pl,
            out Point3d[] corners,
            out double width,
            out double height,
            out double angle,
            Matrix3d transform)
        {
            corners = null;
            width = height = angle = 0;
            if (pl == null || !pl.Closed || pl.NumberOfVertices != 4)
                return false;

            Point3d[] pts = new Point3d[4];
            for (int i = 0; i < 4; i++)
                pts[i] = pl.GetPoint3dAt(i).TransformBy(transform);

            double d01 = pts[0].DistanceTo(pts[1]);
            double d12 = pts[1].DistanceTo(pts[2]);
            double d23 = pts[2].DistanceTo(pts[3]);
            double d30 = pts[3].DistanceTo(pts[0]);

            // Equal opposite sides, checked to an absolute 1e-6, make the shape a parallelogram.
            // With that, one right angle at vertex 1 is enough to make it a rectangle.
            if (Math.Abs(d01 - d23) > 0.000001 || Math.Abs(d12 - d30) > 0.000001)
                return false;

            // Zero-length edges are rejected before the angle test, which relies on both lengths.
            if (d01 <= 0.000001 || d12 <= 0.000001)
                return false;

            Vector3d edge01 = pts[1] - pts[0];
            Vector3d edge12 = pts[2] - pts[1];
            double dot = edge01.X * edge12.X + edge01.Y * edge12.Y + edge01.Z * edge12.Z;
            // Two edges are perpendicular when their dot product is near zero. The limit scales
            // with the longer edge, so large frames get the same relative slack as small ones.
            if (Math.Abs(dot) > Math.Max(d01, d12) * 1.0E-06)
                return false;

            corners = pts;
            width = d01;
            height = d12;
            // The angle is in radians in (−π, π], measured from world X to edge 0–1.
            angle = Math.Atan2(edge01.Y, edge01.X);
            return true;
        }

        /// <summary>
        /// Returns the frame origin chosen by TryOrderFrameCorners, or the world origin when the
        /// corners cannot be ordered.
        /// </summary>
        private static Point3d GetBottomLeft(Point3d[] corners)
        {
            Point3d origin;
            Point3d xPoint;
            Point3d yPoint;
            Point3d opposite;
            if (TryOrderFrameCorners(corners, out origin, out xPoint, out opposite, out yPoint))
                return origin;
            return Point3d.Origin;
        }

        /// <summary>
        /// Picks the leftmost of the two highest corners. For an axis-aligned rectangle (0,0),
        /// (420,0), (420,297), (0,297), that is (0,297). The array must hold at least two points.
        /// </summary>
        private static Point3d GetTopLeft(Point3d[] corners)
        {
            var sorted = new List<Point3d>(corners);
            // Y values are compared exactly here, with no tolerance, so a slightly rotated frame
            // still gets a strict order.
            sorted.Sort((a, b) =>
            {
                if (a.Y == b.Y)
                    return a.X.CompareTo(b.X);
                return b.Y.CompareTo(a.Y); // Y descending
            });
            Point3d p0 = sorted[0];
            Point3d p1 = sorted[1];
            return p0.X <= p1.X ? p0 : p1;
        }

        /// <summary>
        /// Tells whether the frame is wider along its own x axis than along its own y axis. A null
        /// array or one without four corners is treated as landscape.
        /// </summary>
        private static bool IsGeometryLandscape(Point3d[] corners, double baseAngle)
        {
            if (corners == null || corners.Length != 4)
                return true;

            // 图纸朝向由图框自身两条边的长度决定。
            Vector3d localX;
            Vector3d localY;
            GetFrameAxes(corners, out localX, out localY);

            // Projecting every corner onto the frame axes gives the frame's extent along each
            // axis. When the corners cannot be ordered, the world axes are used instead.
            double minLX = double.MaxValue;
            double maxLX = double.MinValue;
            double minLY = double.MaxValue;
            double maxLY = double.MinValue;

            foreach (Point3d p in corners)
            {
                Vector3d v = new Vector3d(p.X, p.Y, p.Z);
                double lx = v.DotProduct(localX);
                double ly = v.DotProduct(localY);
                if (lx < minLX) minLX = lx;
                if (lx > maxLX) maxLX = lx;
                if (ly < minLY) minLY = ly;
                if (ly > maxLY) maxLY = ly;
            }

            double dimLX = maxLX - minLX;
            double dimLY = maxLY - minLY;

            return dimLX >= dimLY;
        }

        /// <summary>
        /// Gives unit vectors from the frame origin toward the corners that TryOrderFrameCorners
        /// reports as x-neighbour and y-neighbour. It falls back to world X and Y when ordering
        /// fails or an edge has zero length.
        /// </summary>
        private static void GetFrameAxes(
            Point3d[] corners,
            out Vector3d xAxis,
            out Vector3d yAxis)
        {
            xAxis = Vector3d.XAxis;
            yAxis = Vector3d.YAxis;

            if (corners == null || corners.Length != 4)
                return;

            Point3d origin;
            Point3d nextX;
            Point3d nextY;
            Point3d opposite;
            if (!TryOrderFrameCorners(corners, out origin, out nextX, out opposite, out nextY))
                return;

            Vector3d xVector = nextX - origin;
            Vector3d yVector = nextY - origin;
            if (xVector.Length <= 1E-9 || yVector.Length <= 1E-9)
                return;

            xAxis = xVector.GetNormal();
            yAxis = yVector.GetNormal();
        }

        /// <summary>
        /// Orders the corners as p0 = origin, p1 = x-neighbour, p2 = opposite and p3 = y-neighbour.
        /// For (0,0), (420,0), (420,297), (0,297), the result is p0 (0,0), p1 (420,0), p2 (420,297)
        /// and p3 (0,297).
        /// </summary>
        private static bool TryOrderFrameCorners(
            Point3d[] corners,
            out Point3d p0,
            out Point3d p1,
            out Point3d p2,
            out Point3d p3)
        {
            p0 = p1 = p2 = p3 = Point3d.Origin;
            if (corners == null || corners.Length != 4)
                return false;

            List<Point3d> points = new List<Point3d>(corners);
            // X values that differ by no more than 1e-6 are treated as equal and ordered by Y, so
            // the first two points are the leftmost pair.
            points.Sort((a, b) =>
            {
                if (Math.Abs(a.X - b.X) > 0.000001)
                    return a.X.CompareTo(b.X);
                return a.Y.CompareTo(b.Y);
            });

            // The lower of the leftmost pair becomes the origin.
            List<Point3d> lowerPair = new List<Point3d> { points[0], points[1] };
            lowerPair.Sort((a, b) => a.Y.CompareTo(b.Y));
            p0 = lowerPair[0];

            Point3d origin = p0;
            // Corners that match the origin within 1e-6 are excluded. If any other corner repeats
            // the origin, fewer than three remain and ordering fails.
            List<Point3d> others = new List<Point3d>();
            foreach (Point3d p in corners)
            {
                if (!p.IsEqualTo(origin, new Tolerance(1e-6, 1e-6)))
                    others.Add(p);
            }
            if (others.Count != 3)
                return false;

            // In a rectangle the two nearest corners are the ones next to the origin and the
            // farthest is the diagonal opposite, so a3 becomes p2.
            others.Sort((a, b) => origin.DistanceTo(a).CompareTo(origin.DistanceTo(b)));
            Point3d a1 = others[0];
            Point3d a2 = others[1];
            Point3d a3 = others[2];

            Vector3d v1 = a1 - p0;
            Vector3d v2 = a2 - p0;
            if (v1.Length <= 1E-9 || v2.Length <= 1E-9)
                return false;

            Point3d xPoint;
            Point3d yPoint;
            Vector3d xAxis;
            Vector3d yAxis;
            // The longer of the two neighbouring edges is first taken as the x edge.
            if (v1.Length >= v2.Length)
            {
                xPoint = a1;
                xAxis = v1;
                yPoint = a2;
                yAxis = v2;
            }
            else
            {
                xPoint = a2;
                xAxis = v2;
                yPoint = a1;
                yAxis = v1;
            }

            // The final choice goes by direction, not length. Whichever neighbour edge has the
            // larger horizontal component becomes p1, so a portrait frame still gets its
            // horizontal edge as the x axis.
            if (Math.Abs(xAxis.X) >= Math.Abs(yAxis.X))
            {
                p1 = xPoint;
                p3 = yPoint;
            }
            else
            {
                p1 = yPoint;
                p3 = xPoint;
            }

            p2 = a3;
            return true;
        }

        /// <summary>
        /// Returns the corner on the frame's own y edge from the origin, so it follows a rotated
        /// frame. It falls back to the world-based GetTopLeft when ordering fails.
        /// </summary>
        private static Point3d GetTopLeftByFrameYAxis(Point3d[] corners, double baseAngle)
        {
            Point3d origin;
            Point3d xPoint;
            Point3d yPoint;
            Point3d opposite;
            if (TryOrderFrameCorners(corners, out origin, out xPoint, out opposite, out yPoint))
                return yPoint;
            return GetTopLeft(corners);
        }

        /// <summary>
        /// Computes the axis-aligned bounds of the corners. The array must hold at least one point.
        /// </summary>
        private static void GetEnvelope(Point3d[] corners, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = maxX = corners[0].X;
            minY = maxY = corners[0].Y;
            foreach (Point3d p in corners)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
        }

        /// <summary>
        /// Tests whether the inner box lies inside the outer one, with edges allowed to touch and a
        /// slack of 1e-6.
        /// </summary>
        private static bool IsEnvelopeInside(
            double innerMinX,
            double innerMinY,
            double innerMaxX,
            double innerMaxY,
            double outerMinX,
            double outerMinY,
            double outerMaxX,
            double outerMaxY)
        {
            const double eps = 1E-06;
            return innerMinX >= outerMinX - eps &&
                innerMinY >= outerMinY - eps &&
                innerMaxX <= outerMaxX + eps &&
                innerMaxY <= outerMaxY + eps;
        }

        /// <summary>
        /// Two candidates are duplicates only if nothing rules them out and their envelopes either
        /// overlap by at least 92% of the smaller area or have nearly the same centre and size.
        /// </summary>
        private static bool IsDuplicateRecognizedFrame(RecognizedFrameCandidate a, RecognizedFrameCandidate b)
        {
            if (a == null || b == null)
                return false;
            // The owner spaces only rule out a duplicate when both candidates have one and they
            // differ.
            if (!a.OwnerSpaceId.IsNull)
            {
                if (!b.OwnerSpaceId.IsNull && a.OwnerSpaceId != b.OwnerSpaceId)
                    return false;
            }

            // Scales must agree within 2% of the larger one, with a floor of 1. For example, 100
            // and 101 give a tolerance of 2 and pass, while 100 and 105 fail.
            double scaleTol = Math.Max(1.0, Math.Max(Math.Abs(a.SnappedScale), Math.Abs(b.SnappedScale)));
            if (Math.Abs(a.SnappedScale - b.SnappedScale) > scaleTol * 0.02)
                return false;

            // Different sheet names rule out a duplicate only when both sheets are known. The
            // comparison ignores case.
            if (a.Sheet != null && b.Sheet != null &&
                !string.Equals(a.Sheet.Name, b.Sheet.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            double interMinX = Math.Max(a.EnvelopeMinX, b.EnvelopeMinX);
            double interMinY = Math.Max(a.EnvelopeMinY, b.EnvelopeMinY);
            double interMaxX = Math.Min(a.EnvelopeMaxX, b.EnvelopeMaxX);
            double interMaxY = Math.Min(a.EnvelopeMaxY, b.EnvelopeMaxY);
            double interWidth = Math.Max(0, interMaxX - interMinX);
            double interHeight = Math.Max(0, interMaxY - interMinY);
            double interArea = interWidth * interHeight;
            double areaA = Math.Max(0, (a.EnvelopeMaxX - a.EnvelopeMinX) * (a.EnvelopeMaxY - a.EnvelopeMinY));
            double areaB = Math.Max(0, (b.EnvelopeMaxX - b.EnvelopeMinX) * (b.EnvelopeMaxY - b.EnvelopeMinY));
            double minArea = Math.Min(areaA, areaB);
            // For example, two 420 × 297 envelopes offset by 10 in X overlap by 410 × 297, which
            // is about 97.6% of the smaller area, so they count as duplicates. Zero-area envelopes
            // skip this test.
            if (minArea > 1E-06 && interArea / minArea >= 0.92)
                return true;

            // In the fallback test, the centres must lie within 1% and the widths and heights
            // within 2% of the larger dimension, with a floor of 1 drawing unit.
            double centerAx = (a.EnvelopeMinX + a.EnvelopeMaxX) * 0.5;
            double centerAy = (a.EnvelopeMinY + a.EnvelopeMaxY) * 0.5;
            double centerBx = (b.EnvelopeMinX + b.EnvelopeMaxX) * 0.5;
            double centerBy = (b.EnvelopeMinY + b.EnvelopeMaxY) * 0.5;
            double sizeTolX = Math.Max(1.0, Math.Max(a.EnvelopeMaxX - a.EnvelopeMinX, b.EnvelopeMaxX - b.EnvelopeMinX));
            double sizeTolY = Math.Max(1.0, Math.Max(a.EnvelopeMaxY - a.EnvelopeMinY, b.EnvelopeMaxY - b.EnvelopeMinY));

            return Math.Abs(centerAx - centerBx) <= sizeTolX * 0.01 &&
                Math.Abs(centerAy - centerBy) <= sizeTolY * 0.01 &&
                Math.Abs((a.EnvelopeMaxX - a.EnvelopeMinX) - (b.EnvelopeMaxX - b.EnvelopeMinX)) <= sizeTolX * 0.02 &&
                Math.Abs((a.EnvelopeMaxY - a.EnvelopeMinY) - (b.EnvelopeMaxY - b.EnvelopeMinY)) <= sizeTolY * 0.02;
        }

        /// <summary>
        /// Blank layer names are never skipped. The two frame layer names are compared without
        /// regard to case.
        /// </summary>
        private static bool ShouldSkipLayer(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
                return false;

            return layerName.Equals(PrintFrameLayerName, StringComparison.OrdinalIgnoreCase) ||
                layerName.Equals(NonPrintFrameLayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats any layer whose state cannot be determined as visible.
        /// </summary>
        private static bool IsLayerVisible(Database db, Transaction tr, string layerName)
        {
            bool visible;
            if (!TryGetLayerVisibility(db, tr, layerName, out visible))
                return true;
            return visible;
        }

        /// <summary>
        /// Returns true with the layer's real visibility only when the layer can be found and read,
        /// where off or frozen means not visible. In every other case it returns false and leaves
        /// visible set to true.
        /// </summary>
        private static bool TryGetLayerVisibility(
            Database db,
            Transaction tr,
            string layerName,
            out bool visible)
        {
            visible = true;
            try
            {
                // A null database or transaction, or a blank layer name, is reported as unknown
                // and not as hidden.
                if (db == null || tr == null || string.IsNullOrWhiteSpace(layerName))
                    return false;

                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(layerName))
                    return false;

                LayerTableRecord layer = (LayerTableRecord)tr.GetObject(layers[layerName], OpenMode.ForRead);
                visible = !layer.IsOff && !layer.IsFrozen;
                return true;
            }
            catch
            {
                visible = true;
                return false;
            }
        }
    }
}
