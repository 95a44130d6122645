/*
 * Finds the frame outline inside a placed block and reports it as a world-space window.
 * TryGetFrameWindowFromBlock starts a walk of the block definition and its nested blocks in
 * CollectFramePolylineExtentsRecursive. The walk passes one running best candidate (found flag,
 * area, extents, anchors, layer) through ref parameters, so each outline it meets competes with
 * the best found so far anywhere in the tree. Candidates are closed polylines with at least four
 * vertices on the print-frame or non-print-frame layer. SmartRecognizeSettings keeps the
 * recognition options as JSON under the user's application data folder and normalizes them on
 * every load and save. The remaining classes carry candidate, result-row and progress-window data.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Environment = System.Environment;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using FileInfo = System.IO.FileInfo;
using StreamReader = System.IO.StreamReader;
using StreamWriter = System.IO.StreamWriter;
using StringComparer = System.StringComparer;
using StringComparison = System.StringComparison;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Process = System.Diagnostics.Process;
using StringBuilder = System.Text.StringBuilder;
using CultureInfo = System.Globalization.CultureInfo;
using IOException = System.IO.IOException;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Markup;
using iTextSharp.text.pdf;
using Deflate = System.IO.Compression.CompressionMode;
using System.Text;
using SheetOccSize = System.ValueTuple<string, double, double, double, double>;
using LayoutOccKey = System.ValueTuple<string, double, double>;
using System.Linq;
using SheetMatch = System.ValueTuple<string, double, double, bool, double, double, double>;
using System.Collections.Generic;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        /// <summary>
        /// Case-insensitive, so directory paths that differ only in letter case count as one entry.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ExternalXrefBindResolveDirectories = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DateTime.MinValue marks a cache time that has never been set.
        /// </summary>
        private static DateTime _smartRecognizeSheetSizeCacheTime = DateTime.MinValue;

        private static bool TryGetFrameWindowFromBlock(
            BlockReference bref,
            Transaction tr,
            double expectedWidth,
            double expectedHeight,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY,
            out Point3d outP0,
            out Point3d outP1,
            out Point3d outP3,
            StringBuilder debug)
        {
            // The outputs are set before the try, so every false return leaves zeros and
            // Point3d.Origin in them.
            minX = minY = maxX = maxY = 0;
            outP0 = outP1 = outP3 = Point3d.Origin;
            try
            {
                bool foundPb = false;
                // The sentinel is below any real area, which is never negative because of the Abs
                // in the walk.
                double bestArea = -1;
                Extents3d bestExt = new Extents3d();
                Point3d bestP0 = Point3d.Origin, bestP1 = Point3d.Origin, bestP3 = Point3d.Origin;
                string bestLayer = "";

                // BlockTransform maps definition coordinates into world coordinates; it is the
                // root transform that nested levels build on.
                var transform = bref.BlockTransform;
                debug.Append($"\n[DEBUG] 块插入点(WCS)=({bref.Position.X},{bref.Position.Y})");
                debug.Append($"\n[DEBUG] 块旋转={bref.Rotation:F6}");

                // The ref locals start empty here and come back holding the single winner across
                // all nesting levels.
                CollectFramePolylineExtentsRecursive(
                    bref.BlockTableRecord, transform, tr, 0,
                    ref foundPb, ref bestArea, ref bestExt, ref bestP0, ref bestP1, ref bestP3, ref bestLayer, debug);

                if (!foundPb)
                {
                    debug.Append("\n[DEBUG] 未找到候选外框 polyline");
                    return false;
                }

                // Taking min and max of both corners gives an ordered window even if the extents
                // were not built in order.
                minX = Math.Min(bestExt.MinPoint.X, bestExt.MaxPoint.X);
                minY = Math.Min(bestExt.MinPoint.Y, bestExt.MaxPoint.Y);
                maxX = Math.Max(bestExt.MinPoint.X, bestExt.MaxPoint.X);
                maxY = Math.Max(bestExt.MinPoint.Y, bestExt.MaxPoint.Y);

                debug.Append($"\n[DEBUG] 顶点方向锚点 p0=({bestP0.X:F1},{bestP0.Y:F1}) p1=({bestP1.X:F1},{bestP1.Y:F1}) p3=({bestP3.X:F1},{bestP3.Y:F1})");
                debug.Append($"\n[DEBUG] 真实 extents 窗口=({minX:F1},{minY:F1})-({maxX:F1},{maxY:F1}) 宽高=({(maxX-minX):F1}x{(maxY-minY):F1})");

                // The anchors are world-space vertices of the chosen outline, so on a rotated
                // block they lie on the rotated rectangle, not on the axis-aligned window.
                outP0 = bestP0;
                outP1 = bestP1;
                outP3 = bestP3;
                return true;
            }
            catch (System.Exception ex)
            {
                // Any failure in the walk is logged and reported as "no frame", with the outputs
                // still at their zeroed defaults.
                debug.Append($"\n[DEBUG] TryGetFrameWindowFromBlock 异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Scans one block definition, tests its polylines as frame candidates, and recurses into
        /// block references with the combined transform. worldTransform must map this definition's
        /// coordinates to world. The depth value only labels the debug output.
        /// </summary>
        private static void CollectFramePolylineExtentsRecursive(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            Transaction tr,
            int depth,
            ref bool found,
            ref double bestArea,
            ref Extents3d bestExt,
            ref Point3d bestP0,
            ref Point3d bestP1,
            ref Point3d bestP3,
            ref string bestLayer,
            StringBuilder debug)
        {
            var btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);
            string blkName = btr.Name;
            foreach (ObjectId id in btr)
            {
                // Objects that are not entities are skipped.
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;

                // Only closed polylines with at least four vertices on one of the two frame layers
                // qualify; the layer names are compared case-insensitively. Any other polyline
                // falls through to the BlockReference test and is ignored.
                if (ent is Polyline pline &&
                    ((string.Equals(pline.Layer, PrintFrameLayerName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(pline.Layer, NonPrintFrameLayerName, StringComparison.OrdinalIgnoreCase)) &&
                    pline.NumberOfVertices >= 4 && pline.Closed))
                {
                    try
                    {
                        bool any = false;
                        double localMinX = 0;
                        double localMinY = 0;
                        double localMaxX = 0;
                        double localMaxY = 0;
                        var vertices = new System.Collections.Generic.List<Point3d>();
                        debug.Append($"\n[DEBUG] 候选 polyline depth={depth} block={blkName} verts={pline.NumberOfVertices} layer={pline.Layer}");

                        for (int i = 0; i < pline.NumberOfVertices; i++)
                        {
                            var p2 = pline.GetPoint2dAt(i);
                            // Only the 2D vertex is used, set at Z 0 before transforming, so
                            // polyline elevation is ignored. The result includes every enclosing
                            // insertion's offset, rotation and scale.
                            var wp = new Point3d(p2.X, p2.Y, 0).TransformBy(worldTransform);
                            vertices.Add(wp);
                            debug.Append($"\n        v{i}: local=({p2.X:F1},{p2.Y:F1}) wcs=({wp.X:F1},{wp.Y:F1})");
                            if (!any)
                            {
                                any = true;
                                localMinX = localMaxX = wp.X;
                                localMinY = localMaxY = wp.Y;
                            }
                            else
                            {
                                if (wp.X < localMinX) localMinX = wp.X;
                                if (wp.Y < localMinY) localMinY = wp.Y;
                                if (wp.X > localMaxX) localMaxX = wp.X;
                                if (wp.Y > localMaxY) localMaxY = wp.Y;
                            }
                        }

                        if (!any) continue;

                        // This is the axis-aligned world envelope of the vertices. A 420x297
                        // outline nested under a scale-100 insert gives an envelope of
                        // 42000x29700.
                        var candidateExt = new Extents3d(new Point3d(localMinX, localMinY, 0), new Point3d(localMaxX, localMaxY, 0));
                        var localWidth = localMaxX - localMinX;
                        var localHeight = localMaxY - localMinY;
                        // The area is in world units, so an outline under a larger insert scale
                        // wins area comparisons against the same outline drawn at scale 1.
                        var localArea = Math.Abs(localWidth * localHeight);

                        debug.Append($"\n        ext=({localMinX:F1},{localMinY:F1})-({localMaxX:F1},{localMaxY:F1}) area={localArea:F1}");

                        bool isPrintLayer = string.Equals(pline.Layer, PrintFrameLayerName, StringComparison.OrdinalIgnoreCase);
                        bool isNonPrintLayer = string.Equals(pline.Layer, NonPrintFrameLayerName, StringComparison.OrdinalIgnoreCase);

                        bool shouldPick = false;
                        // A print-layer outline takes over when nothing has been picked yet or the
                        // current best is not on the print layer, whatever the areas.
                        if (isPrintLayer && (!found || bestLayer != PrintFrameLayerName))
                        {
                            shouldPick = true;
                        }
                        else if (isNonPrintLayer && !found)
                        {
                            shouldPick = true;
                        }
                        else if (isNonPrintLayer && bestLayer != PrintFrameLayerName && localArea > bestArea)
                        {
                            shouldPick = true;
                        }
                        else if (isPrintLayer && bestLayer == PrintFrameLayerName && localArea > bestArea)
                        {
                            shouldPick = true;
                        }

                        if (shouldPick)
                        {
                            found = true;
                            bestArea = localArea;
                            bestExt = candidateExt;
                            // The stored layer is always one of the two constants, not the
                            // drawing's casing, so the ordinal comparisons against
                            // PrintFrameLayerName above stay reliable.
                            bestLayer = isPrintLayer ? PrintFrameLayerName : NonPrintFrameLayerName;

                            if (vertices.Count >= 4)
                            {
                                // The anchors come from sorting by Y then X. For
                                // (0,0),(100,0),(100,50),(0,50) the two smallest-Y points are
                                // (0,0) and (100,0), giving p0=(0,0) and p1=(100,0). The leftmost
                                // of the rest, (0,50), becomes p3.
                                var sortedByY = vertices.OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
                                var topRow = sortedByY.Take(2).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
                                // With more than four vertices, every vertex after the first two
                                // sorted points lands here, and p3 is the leftmost of them.
                                var bottomRow = sortedByY.Skip(2).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

                                bestP0 = topRow[0];
                                bestP1 = topRow[1];
                                bestP3 = bottomRow[0];
                                debug.Append($" [SELECTED p0=({bestP0.X:F1},{bestP0.Y:F1}) p1=({bestP1.X:F1},{bestP1.Y:F1}) p3=({bestP3.X:F1},{bestP3.Y:F1})]");
                            }
                            else if (vertices.Count > 0)
                            {
                                bestP0 = vertices[0];
                                if (vertices.Count > 1) bestP1 = vertices[1];
                                if (vertices.Count > 3) bestP3 = vertices[3];
                                debug.Append($" [SELECTED fallback-order]");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A candidate that throws is logged and skipped; the previous best and the
                        // rest of the scan are kept.
                        debug.Append($"\n        [DEBUG] 候选 polyline 处理异常: {ex.Message}");
                    }
                }
                else if (ent is BlockReference bref)
                {
                    try
                    {
                        // PreMultiplyBy gives worldTransform × BlockTransform, so child points go
                        // into this block's space first and then to world. For example, a child
                        // inserted at (10,0) inside a parent inserted at (1000,0), both unrotated
                        // at scale 1, maps child origin to (1010,0).
                        var childTransform = bref.BlockTransform.PreMultiplyBy(worldTransform);
                        debug.Append($"\n[DEBUG] 进入嵌套块 depth={depth + 1} name={bref.Name}");
                        CollectFramePolylineExtentsRecursive(
                            bref.BlockTableRecord,
                            childTransform,
                            tr,
                            depth + 1,
                            ref found,
                            ref bestArea,
                            ref bestExt,
                            ref bestP0,
                            ref bestP1,
                            ref bestP3,
                            ref bestLayer,
                            debug);
                    }
                    catch (System.Exception ex)
                    {
                        // A nested block that fails is logged and skipped, while sibling entities
                        // are still scanned.
                        debug.Append($"\n[DEBUG] 嵌套块处理异常: {ex.Message}");
                    }
                }
            }
        }

        private sealed class SmartRecognizeSettings
        {
            /// <summary>
            /// The file sits under the roaming application data folder in a per-plugin subfolder
            /// that Save creates when missing.
            /// </summary>
            private static readonly string CacheFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AutoCadAgentPlugin",
                "smart_recognize_settings.json");

            /// <summary>
            /// These initializers are the defaults for a new instance. Json.NET keeps them for any
            /// property absent from the file.
            /// </summary>
            public bool RecognizeLayoutFrames { get; set; } = false;
            public bool RecognizeExternalReferences { get; set; } = false;
            public string FrameLayers { get; set; } = "";
            public SmartRecognizeFrameSourceMode SourceMode { get; set; } = SmartRecognizeFrameSourceMode.Default;
            public bool RecognizeModelSpace { get; set; } = true;

            /// <summary>
            /// The derived flags are not persisted. Default mode enables both polyline and block
            /// sources.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public bool IncludePolylines => SourceMode == SmartRecognizeFrameSourceMode.Polyline || SourceMode == SmartRecognizeFrameSourceMode.Default;
            [Newtonsoft.Json.JsonIgnore]
            public bool IncludeBlocks => SourceMode == SmartRecognizeFrameSourceMode.Block || SourceMode == SmartRecognizeFrameSourceMode.Default;

            /// <summary>
            /// Repairs values a hand-edited or older file could carry: an undefined enum number
            /// falls back to Default, and the case where neither model space nor layouts is enabled
            /// turns model space back on.
            /// </summary>
            public void EnsureValid()
            {
                if (!Enum.IsDefined(typeof(SmartRecognizeFrameSourceMode), SourceMode))
                {
                    SourceMode = SmartRecognizeFrameSourceMode.Default;
                }
                if (!RecognizeModelSpace && !RecognizeLayoutFrames)
                {
                    RecognizeModelSpace = true;
                }
                FrameLayers = NormalizeLayerText(FrameLayers);
            }

            /// <summary>
            /// Returns null when no layers are set, which means no layer filter. "A | b|a"
            /// normalizes to "A|b" and yields the set {A, b}, which matches case-insensitively.
            /// </summary>
            public HashSet<string> GetLayerFilter()
            {
                FrameLayers = NormalizeLayerText(FrameLayers);
                if (string.IsNullOrWhiteSpace(FrameLayers))
                {
                    return null;
                }

                return new HashSet<string>(
                    FrameLayers.Split('|')
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Validates before writing, so the file always holds normalized values. Any IO or
            /// serialization failure is swallowed and the settings are simply not persisted.
            /// </summary>
            public void Save()
            {
                EnsureValid();
                try
                {
                    var dir = Path.GetDirectoryName(CacheFile);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    File.WriteAllText(CacheFile, Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
                }
                catch
                {
                }
            }

            /// <summary>
            /// A missing file, a file whose JSON is the null literal, or any read or parse error
            /// all give default settings. A loaded file is always passed through EnsureValid.
            /// </summary>
            public static SmartRecognizeSettings Load()
            {
                try
                {
                    if (!File.Exists(CacheFile))
                    {
                        return new SmartRecognizeSettings();
                    }

                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<SmartRecognizeSettings>(File.ReadAllText(CacheFile)) ?? new SmartRecognizeSettings();
                    settings.EnsureValid();
                    return settings;
                }
                catch
                {
                    return new SmartRecognizeSettings();
                }
            }

            /// <summary>
            /// Trims the pipe-separated names, drops empty entries and removes case-insensitive
            /// duplicates, keeping the first spelling. " A | |b|a " becomes "A|b", and null or
            /// blank input becomes an empty string.
            /// </summary>
            public static string NormalizeLayerText(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "";
                }

                var normalized = text
                    .Split('|')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                return string.Join("|", normalized);
            }
        }

        /// <summary>
        /// Holds one drawing space together with its id, its opened record and the name and type
        /// labels that candidates copy into SpaceName and SpaceType.
        /// </summary>
        private sealed class SmartRecognizeSpaceInfo
        {
            public ObjectId Id { get; set; }
            public BlockTableRecord Record { get; set; }
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
        }

        /// <summary>
        /// Holds one recognized frame: the matched sheet, the measured size, the raw and snapped
        /// scale, orientation from matching and from geometry, the corner geometry, the
        /// axis-aligned envelope, and the owning space.
        /// </summary>
        private class RecognizedFrameCandidate
        {
            public SheetSize Sheet { get; set; }
            public double ActualWidth { get; set; }
            public double ActualHeight { get; set; }
            public double RawScale { get; set; }
            public double SnappedScale { get; set; }
            public bool IsLandscape { get; set; }
            public bool GeometryLandscape { get; set; }
            public string SourceType { get; set; } = "";
            public string SourceName { get; set; } = "";
            public string MatchSource { get; set; } = "";
            public double Area { get; set; }
            public double BaseAngle { get; set; }
            public Point3d AnchorPoint { get; set; }
            public Point3d[] Corners { get; set; }
            public double EnvelopeMinX { get; set; }
            public double EnvelopeMinY { get; set; }
            public double EnvelopeMaxX { get; set; }
            public double EnvelopeMaxY { get; set; }
            public ObjectId OwnerSpaceId { get; set; }
            public string SpaceName { get; set; } = "";
            public string SpaceType { get; set; } = "";
        }

        /// <summary>
        /// Holds one display row of recognition results, with the columns kept as preformatted
        /// text.
        /// </summary>
        private class SmartRecognizeResultItem
        {
            public int Index { get; set; }
            public string SheetName { get; set; }
            public string Orientation { get; set; }
            public string ScaleText { get; set; }
            public string SourceType { get; set; }
            public string MatchSource { get; set; }
            public string AnchorText { get; set; }
            public string ResultText { get; set; }
            /// <summary>
            /// The ObjectId is excluded from JSON, so a serialized row never carries a database
            /// handle.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public ObjectId InsertedFrameId { get; set; }
        }

        private partial class SmartRecognizeProgressWindow
        {
            /// <summary>
            /// These WPF controls are readonly, so they are assigned once during construction.
            /// </summary>
            private readonly System.Windows.Window _window;
            private readonly System.Windows.Controls.TextBlock _summaryText;
            private readonly System.Windows.Controls.ProgressBar _progressBar;
            private readonly System.Windows.Controls.DataGrid _dataGrid;
            private readonly List<SmartRecognizeResultItem> _items;
            private readonly SmartRecognizeSettings _settings;
            /// <summary>
            /// Receives the window itself, so a rerun can read and update this window's state.
            /// </summary>
            private readonly Action<SmartRecognizeProgressWindow> _rerunAction;
            private bool _isInitializingSettings;
            private bool _layerPlaceholderActive;
            private const string LayerPlaceholderText = "选择图层更精确，可选多个，不选择图层时按默认识图";
        }
    }
}
