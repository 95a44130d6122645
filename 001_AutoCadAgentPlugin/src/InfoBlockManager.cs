/*
 * Marks rectangular regions inside frame block definitions and reads back the text lying within
 * them. A region comes either from two picked corners or from a RECTANG rectangle, which a static
 * pending record and a CommandEnded handler move into the chosen frame. Both paths erase older
 * rectangles on the region's layer, store the rectangle divided by the frame scale, and pass it to
 * the template cache. Extraction turns the rectangles into world polygons, walks the frame's
 * owning space and nested blocks, and returns the distinct texts positioned inside, preferring
 * direct text over fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// All state here is static. The hook flag and the single pending transfer are shared by every
    /// open document, so only one rectangle transfer can be in progress at a time.
    /// </summary>
    public static class InfoBlockManager
    {
        /// <summary>
        /// A closed 2D polygon in the coordinates of the frame's owning space. Its bounding box is
        /// computed once, so Contains can reject far points before walking the edges. Z values are
        /// ignored.
        /// </summary>
        private sealed class RegionPolygon
        {
            public List<Point3d> Points { get; }
            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }

            /// <summary>
            /// A null list becomes empty. With no points the bounds stay at zero, and Contains
            /// returns false for fewer than three points anyway.
            /// </summary>
            public RegionPolygon(List<Point3d> points)
            {
                Points = points ?? new List<Point3d>();
                if (Points.Count > 0)
                {
                    MinX = Points.Min(p => p.X);
                    MinY = Points.Min(p => p.Y);
                    MaxX = Points.Max(p => p.X);
                    MaxY = Points.Max(p => p.Y);
                }
            }

            /// <summary>
            /// Points on an edge count as inside; for all other points, even-odd ray casting
            /// decides.
            /// </summary>
            public bool Contains(Point3d point)
            {
                // Fewer than three points cannot enclose an area.
                if (Points.Count < 3) return false;
                // The tolerance grows with the polygon's size but never drops below 1e-6. For a
                // 500 x 200 region it is max(1e-6, 5e-7) = 1e-6; for a region 2,000,000 units wide
                // it is 0.002.
                double eps = Math.Max(1e-6, Math.Max(MaxX - MinX, MaxY - MinY) * 1e-9);
                // The bounding-box rejection is widened by eps, so a point lying just on an outer
                // edge still reaches the edge test.
                if (point.X < MinX - eps || point.X > MaxX + eps ||
                    point.Y < MinY - eps || point.Y > MaxY + eps)
                {
                    return false;
                }

                bool inside = false;
                // j trails i by one, so each pass handles the edge from Points[j] to Points[i].
                // The first pass handles the closing edge from the last vertex back to the first.
                for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
                {
                    var pi = Points[i];
                    var pj = Points[j];
                    // This runs before the crossing test, whose strict comparisons would otherwise
                    // count boundary points unevenly.
                    if (InfoBlockManager.IsPointOnSegment(point, pj, pi, eps))
                    {
                        return true;
                    }
                    // An edge crosses the horizontal line through the point only when its
                    // endpoints lie on different sides. In that case the crossing's X is
                    // interpolated and counted when it lies right of the point. A horizontal edge
                    // fails the first condition, so the division by zero is never reached.
                    // Example: for square (0,0)-(10,10) and point (5,5), only the right edge
                    // crosses, at x=10 > 5, giving one crossing and so inside.
                    bool intersects = (pi.Y > point.Y) != (pj.Y > point.Y) &&
                        point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                    if (intersects)
                    {
                        inside = !inside;
                    }
                }

                return inside;
            }
        }

        /// <summary>
        /// Point-on-segment test in the XY plane. The cross product equals the segment length times
        /// the perpendicular distance, so the allowed band is tolerance divided by the length. The
        /// dot product must lie between 0 and the squared length, within tolerance, so the
        /// projection falls between a and b. Example: with a=(0,0) and b=(10,0), point (4,0) gives
        /// cross 0, dot 40 and len2 100, so it is on the segment; point (12,0) gives dot 120 and is
        /// rejected.
        /// </summary>
        private static bool IsPointOnSegment(Point3d point, Point3d a, Point3d b, double tolerance)
        {
            double cross = (point.X - a.X) * (b.Y - a.Y) - (point.Y - a.Y) * (b.X - a.X);
            if (Math.Abs(cross) > tolerance)
            {
                return false;
            }

            double dot = (point.X - a.X) * (b.X - a.X) + (point.Y - a.Y) * (b.Y - a.Y);
            if (dot < -tolerance)
            {
                return false;
            }

            double len2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            return dot <= len2 + tolerance;
        }

        /// <summary>
        /// Builds the four corners of the axis-aligned box spanned by two corner points, at Z = 0,
        /// counter-clockwise from the lower left, whatever order the corners arrive in. A
        /// horizontal line gives a flat box, whose points are found only by the on-edge test in
        /// Contains.
        /// </summary>
        private static List<Point3d> CreateBoundsPolygon(double x1, double y1, double x2, double y2)
        {
            double minX = Math.Min(x1, x2);
            double minY = Math.Min(y1, y2);
            double maxX = Math.Max(x1, x2);
            double maxY = Math.Max(y1, y2);
            return new List<Point3d>
            {
                new Point3d(minX, minY, 0),
                new Point3d(maxX, minY, 0),
                new Point3d(maxX, maxY, 0),
                new Point3d(minX, maxY, 0),
            };
        }

        /// <summary>
        /// Accepts only a block reference whose definition name contains the letters AI,
        /// case-insensitively, plus both characters checked below. It reads through the active
        /// document's database. Any failure, such as an id that cannot be opened, counts as not a
        /// frame.
        /// </summary>
        private static bool IsValidAiFrameBlock(ObjectId id)
        {
            try
            {
                using (Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference bref)
                    {
                        return false;
                    }

                    if (tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead) is not BlockTableRecord btr)
                    {
                        return false;
                    }

                    // A null name is treated as empty, which fails all three checks.
                    string name = btr.Name ?? string.Empty;
                    return name.IndexOf("AI", StringComparison.OrdinalIgnoreCase) >= 0
                        && name.IndexOf("图", StringComparison.OrdinalIgnoreCase) >= 0
                        && name.IndexOf("框", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This is the base layer name. Each region type gets its own layer by appending a suffix,
        /// and GetLayerName falls back to the base name for unknown types. Extraction finds region
        /// rectangles only by these names, so rectangles drawn under other names are not matched.
        /// </summary>
        public const string LayerName = "AI-图框信息";
        public const string LayerName_Name = LayerName + "-图名";
        public const string LayerName_Number = LayerName + "-图号";
        public const string LayerName_SubItem = LayerName + "-子项";

        /// <summary>
        /// Set once AttachRegionTransferHooks has subscribed to DocumentCreated, so that event gets
        /// only one handler per session.
        /// </summary>
        private static bool _regionTransferHooksAttached;

        /// <summary>
        /// Holds what OnDocumentCommandEnded needs after RECTANG finishes: the region type and
        /// layer to apply, the rectangle it captured (Null until then), and a callback run when the
        /// flow ends.
        /// </summary>
        private sealed class PendingRegionTransfer
        {
            public string RegionType { get; set; }
            public string LayerName { get; set; }
            public ObjectId SourceRectId { get; set; } = ObjectId.Null;
            public long StartHandseed { get; set; }
            public Action ReopenDialogAction { get; set; }
        }

        /// <summary>
        /// The one pending transfer, or null when none is waiting. DrawRegionRectToSelectedFrame
        /// sets it. Commands other than RECTANG leave it waiting; the transfer flow clears it when
        /// it ends.
        /// </summary>
        private static PendingRegionTransfer _pendingRegionTransfer;

        /// <summary>
        /// Marks a region on the referenced frame from two picked corners. Each corner goes from
        /// UCS to world to block coordinates and is divided by the frame scale, giving the stored
        /// 1:1 rectangle; the drawn outline multiplies back. Example: frame at (1000,0) with
        /// identity rotation and scaling, scale 100, corners (1500,200) and (3500,800). Local
        /// becomes (500,200)-(2500,800), stored (5,2,25,8), drawn (500,200)-(2500,800). A cancelled
        /// pick returns before anything changes.
        /// </summary>
        public static string DrawRegionRect(ObjectId blockRefId, string regionType)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            double frameScale;
            ObjectId btrId;
            Autodesk.AutoCAD.Geometry.Matrix3d frameTransform, worldToLocal;
            // Everything needed from the frame is read and committed before prompting, so no
            // transaction stays open while the user picks points.
            using (Transaction tr1 = db.TransactionManager.StartTransaction())
            {
                BlockReference bref = (BlockReference)tr1.GetObject(blockRefId, OpenMode.ForRead);
                btrId = bref.BlockTableRecord;
                frameTransform = bref.BlockTransform;
                worldToLocal = frameTransform.Inverse();
                BlockTableRecord btrInfo = (BlockTableRecord)tr1.GetObject(btrId, OpenMode.ForRead);
                frameScale = SheetInfoHelper.GetScaleFromFrameBlock(btrInfo, tr1);
                ed.WriteMessage($"[DEBUG] frameTransform={frameTransform} frameScale={frameScale:F4}\n");
                tr1.Commit();
            }

            PromptPointOptions ppo = new PromptPointOptions($"选择{GetRegionLabel(regionType)} - 第一角点: ");
            PromptPointResult ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK) return "取点";

            PromptCornerOptions pco = new PromptCornerOptions($"第二角点: ", ppr.Value);
            PromptPointResult pco2 = ed.GetCorner(pco);
            if (pco2.Status != PromptStatus.OK) return "取点";

            // Picked points come back in UCS. Converting them to world first lets the inverse
            // block transform give true definition coordinates under any UCS.
            var ucs = ed.CurrentUserCoordinateSystem;
            Point3d p1_wcs = ppr.Value.TransformBy(ucs);
            Point3d p2_wcs = pco2.Value.TransformBy(ucs);
            ed.WriteMessage($"[DEBUG] p1_wcs=({p1_wcs.X:F2},{p1_wcs.Y:F2}) p2_wcs=({p2_wcs.X:F2},{p2_wcs.Y:F2})\n");

            Point3d p1_local = p1_wcs.TransformBy(worldToLocal);
            Point3d p2_local = p2_wcs.TransformBy(worldToLocal);
            // Min and max sort the corners, so the rectangle is the same whichever diagonal the
            // user dragged.
            double[] localRect = new double[]
            {
                Math.Min(p1_local.X, p2_local.X) / frameScale,
                Math.Min(p1_local.Y, p2_local.Y) / frameScale,
                Math.Max(p1_local.X, p2_local.X) / frameScale,
                Math.Max(p1_local.Y, p2_local.Y) / frameScale
            };
            ed.WriteMessage($"[DEBUG] localRect_1to1=({localRect[0]:F2},{localRect[1]:F2})-({localRect[2]:F2},{localRect[3]:F2})\n");

            string targetLayer = GetLayerName(regionType);
            using (Transaction tr2 = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr2, db, targetLayer);

                // The rectangle goes into the block definition, so every reference to this
                // definition shows it.
                BlockTableRecord btr = (BlockTableRecord)tr2.GetObject(btrId, OpenMode.ForWrite);

                ed.WriteMessage($"[DEBUG] 开始删除图层 {targetLayer} 的矩形线...");
                int deleted = 0;
                // Ids are collected first and erased in a second loop, so the definition is not
                // changed while it is being enumerated. Every entity on the region layer is
                // removed, which leaves one outline per region type.
                var toDelete = new List<ObjectId>();
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        var ent = tr2.GetObject(entId, OpenMode.ForRead) as Entity;
                        if (ent != null && ent.Layer == targetLayer)
                        {
                            toDelete.Add(entId);
                            ed.WriteMessage($"[DEBUG] 找到旧矩形: {entId}");
                        }
                    }
                    catch { continue; }
                }
                foreach (var id in toDelete)
                {
                    try
                    {
                        var entity = tr2.GetObject(id, OpenMode.ForWrite);
                        if (!entity.IsErased) { entity.Erase(true); deleted++; }
                    }
                    catch (Exception ex)
                    {
                        ed.WriteMessage($"[DEBUG] 删除失败: {ex.Message}");
                    }
                }
                ed.WriteMessage($"[DEBUG] deleted={deleted}");

                // Multiplying back by the scale restores definition coordinates, so the drawn
                // outline matches where the user picked.
                double scaledLeft   = localRect[0] * frameScale;
                double scaledBottom = localRect[1] * frameScale;
                double scaledRight  = localRect[2] * frameScale;
                double scaledTop    = localRect[3] * frameScale;
                ed.WriteMessage($"[DEBUG] drawRect_scaled=({scaledLeft:F2},{scaledBottom:F2})-({scaledRight:F2},{scaledTop:F2})\n");

                // A closed four-vertex polyline with zero bulge and width. Extraction later finds
                // it again by its layer.
                var poly = new Polyline();
                poly.AddVertexAt(0, new Point2d(scaledLeft, scaledBottom),  0, 0, 0);
                poly.AddVertexAt(1, new Point2d(scaledRight, scaledBottom), 0, 0, 0);
                poly.AddVertexAt(2, new Point2d(scaledRight, scaledTop),    0, 0, 0);
                poly.AddVertexAt(3, new Point2d(scaledLeft, scaledTop),     0, 0, 0);
                poly.Closed = true;
                poly.Layer = targetLayer;
                poly.Color = GetLayerColor(regionType);

                btr.AppendEntity(poly);
                tr2.AddNewlyCreatedDBObject(poly, true);

                // The 1:1 rectangle is written into the frame's stored info in the same
                // transaction, so the outline and the stored data commit together.
                UpdateRegionXData(tr2, blockRefId, regionType, localRect);

                tr2.Commit();
            }

            string sheetName = string.Empty;
            // A separate read after commit takes the sheet name from the definition name. When
            // that name is blank, no template is saved or synced.
            using (Transaction trSheet = db.TransactionManager.StartTransaction())
            {
                BlockReference bref = (BlockReference)trSheet.GetObject(blockRefId, OpenMode.ForRead);
                sheetName = SheetInfoHelper.GetSheetNameFromBlockName(((BlockTableRecord)trSheet.GetObject(bref.BlockTableRecord, OpenMode.ForRead)).Name);
                trSheet.Commit();
            }

            if (!string.IsNullOrWhiteSpace(sheetName))
            {
                // The template receives the unscaled rectangle, the same array that went into the
                // frame's stored info.
                FrameRegionTemplateCache.SaveSingleRegion(sheetName, regionType, localRect);
                FrameRegionTemplateCache.SyncTemplateToExistingFrames(db, sheetName);
            }

            ed.WriteMessage($"[信息] 已绘制{GetRegionLabel(regionType)}矩形框线到图框块 (图层: {targetLayer})");
            return $"OK: {GetRegionLabel(regionType)}";
        }

        /// <summary>
        /// Starts the drag-a-rectangle flow. It ensures the region layer exists, hooks CommandEnded
        /// on all documents, records the pending transfer and queues RECTANG. It returns at once;
        /// the rest happens in OnDocumentCommandEnded after the command ends, which also calls
        /// reopenDialogAction when the flow finishes.
        /// </summary>
        public static string DrawRegionRectToSelectedFrame(string regionType, Action reopenDialogAction = null)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            string targetLayer = GetLayerName(regionType);

            // Locking lets the layer be written when no command holds the document.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    EnsureLayer(tr, db, targetLayer);
                    tr.Commit();
                }
            }

            // The hooks are attached before the pending record is set and the command is queued,
            // so the end of RECTANG cannot be missed.
            AttachRegionTransferHooks();
            // This replaces any earlier pending transfer. SourceRectId stays Null until the
            // handler captures the drawn rectangle.
            _pendingRegionTransfer = new PendingRegionTransfer
            {
                RegionType = regionType,
                LayerName = targetLayer,
                SourceRectId = ObjectId.Null,
                StartHandseed = db.Handseed.Value,
                ReopenDialogAction = reopenDialogAction
            };

            ed.WriteMessage($"\n请像正常 REC 一样绘制{GetRegionLabel(regionType)}矩形；绘制完成后，系统会继续提示你选择目标 AI 图幅块。\n");
            // SendStringToExecute queues the command to run after this code returns. The trailing
            // space acts as Enter, and the underscore-dot prefix calls the global, built-in
            // command name whatever the language.
            doc.SendStringToExecute("_.RECTANG ", true, false, false);
            return $"已进入{GetRegionLabel(regionType)}矩形绘制流程";
        }

        /// <summary>
        /// Reads text through an on-screen window selection rather than by walking the database.
        /// The stored 1:1 rectangle is scaled by the frame scale, rotated by the reference rotation
        /// and moved to the insertion point. Example: stored (5,2,25,8), scale 100, rotation 0 and
        /// insertion (1000,0) give the window (1500,200)-(3500,800). Only DBText and MText are
        /// kept, trimmed and joined by spaces. A missing region or any failure returns an empty
        /// string.
        /// </summary>
        public static string ExtractTextFromRegion(ObjectId blockRefId, string regionType)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                double[] rel;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var info = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                    // An unknown regionType yields null, and so an empty result.
                    rel = regionType switch
                    {
                        "Name" => info.NameRegion,
                        "Number" => info.NumberRegion,
                        "SubItem" => info.SubItemRegion,
                        _ => null
                    };
                    tr.Commit();
                }
                // A region never marked for this type stops here.
                if (rel == null) return "";

                double scale;
                Matrix3d blockTransform;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockReference bref = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForRead);
                    scale = SheetInfoHelper.GetScaleFromFrameBlock((BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead), tr);
                    blockTransform = bref.BlockTransform;
                    tr.Commit();
                }

                // Each corner is mapped through the reference's block transform, which applies its
                // scale, rotation and insertion point. Only two opposite corners are mapped, so for
                // a rotated frame the window is the axis-aligned box through those two points.

                // rel holds minX, minY, maxX, maxY at 1:1; scaling all four by the frame scale
                // restores definition units.
                double relL = rel[0] * scale, relR = rel[2] * scale;
                double orL = rel[1] * scale, orR = rel[3] * scale;

                Point3d p1 = new Point3d(relL, orL, 0).TransformBy(blockTransform);
                Point3d p2 = new Point3d(relR, orR, 0).TransformBy(blockTransform);

                // SelectWindow works on what is visible in the current view and keeps only objects
                // lying entirely inside the window.
                Matrix3d worldToUcs = ed.CurrentUserCoordinateSystem.Inverse();
                var selectionResult = ed.SelectWindow(
                    new Point3d(p1.X, p1.Y, 0).TransformBy(worldToUcs),
                    new Point3d(p2.X, p2.Y, 0).TransformBy(worldToUcs));

                if (selectionResult.Status != PromptStatus.OK || selectionResult.Value == null) return "";

                var collected = new List<string>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject so in selectionResult.Value)
                    {
                        if (so == null) continue;
                        try
                        {
                            DBObject obj = tr.GetObject(so.ObjectId, OpenMode.ForRead);
                            string text = null;

                            // Raw strings are used here, so MText formatting codes stay in this
                            // result, unlike the normalized text of ExtractTextFromInfoBlock.
                            if (obj is DBText dbt)
                                text = dbt.TextString;
                            else if (obj is MText mtext)
                                text = mtext.Contents;
                            if (!string.IsNullOrWhiteSpace(text))
                                collected.Add(text.Trim());
                        }
                        catch { continue; }
                    }
                    tr.Commit();
                }

                return collected.Count > 0 ? string.Join(" ", collected) : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Unknown types are shown as the type string itself.
        /// </summary>
        private static string GetRegionLabel(string regionType)
        {
            return regionType switch
            {
                "Name" => "图名",
                "Number" => "图号",
                "SubItem" => "子项",
                _ => regionType
            };
        }

        private static string GetLayerName(string regionType)
        {
            return regionType switch
            {
                "Name" => LayerName_Name,
                "Number" => LayerName_Number,
                "SubItem" => LayerName_SubItem,
                _ => LayerName
            };
        }

        private static Color GetLayerColor(string regionType)
        {
            return Color.FromColorIndex(ColorMethod.ByLayer, 250);
        }
        /// <summary>
        /// Creates the layer if it is missing. Either way the layer is set to non-plottable with
        /// colour index 250, so an existing layer is reset on every call. The table is upgraded to
        /// write only when a record must be added.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord();
                ltr.Name = layerName;
                ltr.IsPlottable = false;
                ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 250);
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
            else
            {
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                ltr.IsPlottable = false;
                ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 250);
            }
        }

        /// <summary>
        /// Merges one region into the info stored on the reference. It reads the info, replaces the
        /// field for regionType, fills SheetSize from the definition name when blank, sets Scale
        /// and writes it back. Unknown types return without writing, and a scale of zero or less
        /// becomes 100. Exceptions are swallowed, so the caller's transaction still commits its
        /// geometry if this step fails.
        /// </summary>
        private static void UpdateRegionXData(Transaction tr, ObjectId blockRefId, string regionType, double[] relativeRegion)
        {
            try
            {
                var info = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                BlockReference bref = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
                double scale = SheetInfoHelper.GetScaleFromFrameBlock(btr, tr);
                if (scale <= 0) scale = 100.0;

                switch (regionType)
                {
                    case "Name":
                        info.NameRegion = relativeRegion;
                        break;
                    case "Number":
                        info.NumberRegion = relativeRegion;
                        break;
                    case "SubItem":
                        info.SubItemRegion = relativeRegion;
                        break;
                    default:
                        return;
                }

                if (string.IsNullOrWhiteSpace(info.SheetSize))
                    info.SheetSize = SheetInfoHelper.GetSheetNameFromBlockName(btr.Name);
                info.Scale = scale;
                SheetInfoStore.SetToBlockRef(blockRefId, info, scale, null);
            }
            catch { }
        }

        /// <summary>
        /// Convenience overload that uses the active document.
        /// </summary>
        public static string ExtractTextFromInfoBlock(ObjectId frameBlockRefId, string regionType)
        {
            return ExtractTextFromInfoBlock(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
                frameBlockRefId,
                regionType);
        }

        /// <summary>
        /// Gathers region polygons from the frame definition and its nested blocks, then walks
        /// every entity in the space that owns the frame reference, the frame reference included,
        /// collecting text whose insertion point lies in any polygon. Direct text is returned when
        /// there is any; otherwise fallback texts from attribute definitions and label-like
        /// attribute values are used. Duplicates are removed and the rest joined by spaces. Errors
        /// print a message and return an empty string.
        /// </summary>
        public static string ExtractTextFromInfoBlock(Document doc, ObjectId frameBlockRefId, string regionType)
        {
            if (doc == null)
            {
                return "";
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            string targetLayer;

            try
            {
                targetLayer = regionType switch
                {
                    "Name" => LayerName_Name,
                    "Number" => LayerName_Number,
                    "SubItem" => LayerName_SubItem,
                    _ => LayerName
                };

                var regions = new List<RegionPolygon>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockReference bref = (BlockReference)tr.GetObject(frameBlockRefId, OpenMode.ForRead);
                    // BlockTransform maps definition coordinates into the space holding the
                    // reference, so the polygons share coordinates with that space's own text.
                    Matrix3d frameTransform = bref.BlockTransform;
                    TryCollectRegionPolygonsRecursive(bref.BlockTableRecord, frameTransform, targetLayer, tr, 0, regions, ed);
                    tr.Commit();
                }

                // With no rectangle on the layer there is nothing to match against.
                if (regions.Count == 0)
                {
                    return "";
                }

                var collectedTexts = new List<string>();
                var fallbackTexts = new List<string>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockReference bref = (BlockReference)tr.GetObject(frameBlockRefId, OpenMode.ForRead);
                    // The owner is the space holding the frame reference, not the frame
                    // definition. Text there is already in that space's coordinates, so Identity
                    // is passed as the parent transform.
                    BlockTableRecord frameBtr = tr.GetObject(bref.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                    if (frameBtr == null)
                    {
                        return "";
                    }

                    // Both collections are shared across the whole walk. processedBlocks stops a
                    // reference from being visited twice, and the layer cache avoids reopening
                    // layer records.
                    var processedBlocks = new HashSet<string>();
                    var layerVisibleCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId entId in frameBtr)
                    {
                        try
                        {
                            DBObject dbObject = tr.GetObject(entId, OpenMode.ForRead);
                            switch (dbObject)
                            {
                                // This case must come before DBText because AttributeDefinition
                                // derives from DBText and the first matching case wins.
                                // Definitions only supply fallback text.
                                case AttributeDefinition attDef:
                                    if (!IsLayerVisible(db, tr, attDef.Layer, layerVisibleCache))
                                    {
                                        continue;
                                    }
                                    AddAttributeDefinitionFallbackIfInside(attDef, Matrix3d.Identity, regions, fallbackTexts);
                                    break;
                                case DBText dbText:
                                    if (!IsLayerVisible(db, tr, dbText.Layer, layerVisibleCache))
                                    {
                                        continue;
                                    }
                                    AddTextIfInside(dbText.Position, dbText.TextString, regions, collectedTexts, regionType);
                                    break;
                                case MText mText:
                                    if (!IsLayerVisible(db, tr, mText.Layer, layerVisibleCache))
                                    {
                                        continue;
                                    }
                                    AddTextIfInside(mText.Location, mText.Contents, regions, collectedTexts, regionType);
                                    break;
                                // The frame reference itself passes through here, which is how
                                // text inside the frame definition is reached.
                                case BlockReference blockRef:
                                    if (!IsLayerVisible(db, tr, blockRef.Layer, layerVisibleCache))
                                    {
                                        continue;
                                    }
                                    if (IsXrefBlockReference(blockRef, tr))
                                    {
                                        continue;
                                    }
                                    ExtractTextFromBlockRefDeep(blockRef, Matrix3d.Identity, tr, regions, collectedTexts, fallbackTexts,
                                                                processedBlocks, regionType, layerVisibleCache);
                                    break;
                            }
                        }
                        catch { continue; }
                    }
                    tr.Commit();
                }

                // Direct text wins, and fallback text is used only when none was found. Example: a
                // cell holding a label-valued attribute and a DBText value returns just the DBText
                // value.
                var sourceTexts = collectedTexts.Count > 0 ? collectedTexts : fallbackTexts;
                return sourceTexts.Count > 0 ? string.Join(" ", sourceTexts.Distinct()) : "";
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[信息块] 提取失败: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Walks a definition and its nested references depth first, composing transforms so each
        /// outline on layerName ends up in the coordinates of the frame reference's owner. Layer
        /// names compare case-insensitively. Block references are descended whatever their layer,
        /// and unreadable entities are skipped.
        /// </summary>
        private static void TryCollectRegionPolygonsRecursive(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            string layerName,
            Transaction tr,
            int depth,
            List<RegionPolygon> regions,
            Editor ed)
        {
            var btr = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);
            foreach (ObjectId entId in btr)
            {
                try
                {
                    var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    if (ent is BlockReference bref)
                    {
                        if (bref.OwnerId.Database != btr.Database) continue;
                        // PreMultiplyBy(worldTransform) gives worldTransform × BlockTransform, so
                        // the child's placement is applied first and then the parent's. Points
                        // from deeper levels therefore reach the outer coordinates in one step.
                        Matrix3d childTransform = bref.BlockTransform.PreMultiplyBy(worldTransform);
                        TryCollectRegionPolygonsRecursive(bref.BlockTableRecord, childTransform, layerName, tr, depth + 1, regions, ed);
                        continue;
                    }

                    if (!string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (TryGetEntityWorldPolygon(ent, worldTransform, out var polygonPoints, ed, depth))
                    {
                        regions.Add(new RegionPolygon(polygonPoints));
                    }
                }
                catch { continue; }
            }
        }

        /// <summary>
        /// Turns one entity into polygon points. A polyline gives its vertices, a line gives the
        /// box spanned by its end points, and anything else gives the four corners of its extents.
        /// Bulges are ignored, so arc segments become straight edges. Returns false when fewer than
        /// three points result or the entity has no extents.
        /// </summary>
        private static bool TryGetEntityWorldPolygon(Entity ent, Matrix3d worldTransform, out List<Point3d> points, Editor ed, int depth)
        {
            points = new List<Point3d>();
            try
            {
                if (ent is Polyline poly)
                {
                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        points.Add(new Point3d(poly.GetPoint2dAt(i).X, poly.GetPoint2dAt(i).Y, 0).TransformBy(worldTransform));
                    }
                }
                else if (ent is Line line)
                {
                    var p1 = line.StartPoint.TransformBy(worldTransform);
                    var p2 = line.EndPoint.TransformBy(worldTransform);
                    points.AddRange(CreateBoundsPolygon(p1.X, p1.Y, p2.X, p2.Y));
                }
                else
                {
                    // Extents are an axis-aligned box in definition coordinates. All four corners
                    // are transformed, not just min and max, so the shape stays correct when the
                    // block is rotated.
                    var extents = ent.GeometricExtents;
                    points.Add(extents.MinPoint.TransformBy(worldTransform));
                    points.Add(new Point3d(extents.MaxPoint.X, extents.MinPoint.Y, extents.MinPoint.Z).TransformBy(worldTransform));
                    points.Add(extents.MaxPoint.TransformBy(worldTransform));
                    points.Add(new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z).TransformBy(worldTransform));
                }

                return points.Count >= 3;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: {\fX|b0;AB C\P12} becomes ABC12 once the paragraph break, font code, braces and
        /// all whitespace are removed. Null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeCadText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Turn MText paragraph breaks and line breaks into spaces
            text = text
                .Replace("\\P", " ")
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ");

            // Strip font codes: \f...; or \F...;
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\[fF][^;]*;", "");
            // Strip other inline codes ending with ';': \H \W \C \A \T \Q
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\[HhWwCcAaTtQq][^;]*;", "");
            // Strip overstrike/underline/strikethrough markers: \O \L \K
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\[LlOoKk]", "");
            // Remove braces but preserve inner content
            text = text.Replace("{", "").Replace("}", "");

            // Remove all whitespace so AutoCAD word wrapping doesn't inject spaces into matching
            text = System.Text.RegularExpressions.Regex.Replace(text, "\\s+", "");

            return text.Trim();
        }

        private static bool ShouldFilterTextByRegion(string regionType, string normalizedText)
        {
            if (string.IsNullOrWhiteSpace(normalizedText)) return true;

            return false;
        }

        private static bool ShouldSkipAttributeDefinition(AttributeDefinition attDef, string normalizedText, string regionType)
        {
            if (attDef == null)
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// An attribute value is rejected as direct text when it is invisible, blank, a
        /// placeholder, equal to its own tag, or equal to one of the region's field labels. All
        /// comparisons use normalized text and ignore case.
        /// </summary>
        private static bool ShouldSkipAttributeReference(AttributeReference att, string normalizedText, string regionType)
        {
            if (att == null)
            {
                return true;
            }

            if (att.Invisible)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return true;
            }

            if (IsDefaultAttributePlaceholderText(normalizedText))
            {
                return true;
            }

            string tag = NormalizeCadText(att.Tag);
            if (!string.IsNullOrWhiteSpace(tag) &&
                string.Equals(normalizedText, tag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (IsRegionFieldLabel(normalizedText, regionType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Of the rejected values, only those equal to the tag or to a field label become fallback;
        /// invisible, blank and placeholder values are dropped entirely. Example: in a Number
        /// region, a value that normalizes to NO becomes fallback.
        /// </summary>
        private static bool ShouldUseAttributeReferenceAsFallback(AttributeReference att, string normalizedText, string regionType)
        {
            if (att == null || att.Invisible || string.IsNullOrWhiteSpace(normalizedText))
            {
                return false;
            }

            if (IsDefaultAttributePlaceholderText(normalizedText))
            {
                return false;
            }

            string tag = NormalizeCadText(att.Tag);
            return (!string.IsNullOrWhiteSpace(tag) && string.Equals(normalizedText, tag, StringComparison.OrdinalIgnoreCase))
                || IsRegionFieldLabel(normalizedText, regionType);
        }

        /// <summary>
        /// Fallback needs a visible definition with non-blank text. Here normalizedText is the tag,
        /// or the default text, as chosen by the caller.
        /// </summary>
        private static bool ShouldUseAttributeDefinitionAsFallback(AttributeDefinition attDef, string normalizedText)
        {
            if (attDef == null || attDef.Invisible || string.IsNullOrWhiteSpace(normalizedText))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blank text counts as a placeholder, as do the two default words below, compared without
        /// case.
        /// </summary>
        private static bool IsDefaultAttributePlaceholderText(string normalizedText)
        {
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return true;
            }

            if (string.Equals(normalizedText, "默认", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(normalizedText, "Default", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Labels are normalized the same way as the text, so they are compared in their compacted
        /// form.
        /// </summary>
        private static bool IsRegionFieldLabel(string normalizedText, string regionType)
        {
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return false;
            }

            return GetRegionFieldLabels(regionType).Any(label =>
                string.Equals(normalizedText, NormalizeCadText(label), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unknown types have no labels, so no value is rejected as a label for them.
        /// </summary>
        private static IEnumerable<string> GetRegionFieldLabels(string regionType)
        {
            return regionType switch
            {
                "Name" => new[] { "图名", "名称", "图纸名称", "TITLE", "NAME" },
                "Number" => new[] { "图号", "编号", "图纸编号", "NO", "NUMBER" },
                "SubItem" => new[] { "子项", "分项", "ITEM", "SUBITEM" },
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// The cheap point test runs first, then normalization, then the region filter. The stored
        /// text is the normalized form, so the later Distinct merges texts that differ only in
        /// whitespace or formatting codes.
        /// </summary>
        private static void AddTextIfInside(Point3d pos, string text, List<RegionPolygon> regions, List<string> texts,
                                            string regionType = null)
        {
            if (!IsInsideAnyRegion(pos, regions))
            {
                return;
            }

            string normalized = NormalizeCadText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (ShouldFilterTextByRegion(regionType, normalized))
            {
                return;
            }

            texts.Add(normalized);
        }

        /// <summary>
        /// Uses the tag as the text, and the definition's default text only when the tag is blank.
        /// The position is the DBText Position mapped through transform, which is Identity at the
        /// top level.
        /// </summary>
        private static void AddAttributeDefinitionFallbackIfInside(
            AttributeDefinition attDef,
            Matrix3d transform,
            List<RegionPolygon> regions,
            List<string> fallbackTexts)
        {
            if (attDef == null)
            {
                return;
            }

            string tag = NormalizeCadText(attDef.Tag);
            if (string.IsNullOrWhiteSpace(tag))
            {
                tag = NormalizeCadText(((DBText)attDef).TextString);
            }
            if (!ShouldUseAttributeDefinitionAsFallback(attDef, tag))
            {
                return;
            }

            AddRawTextIfInside(((DBText)attDef).Position.TransformBy(transform), tag, regions, fallbackTexts);
        }

        /// <summary>
        /// Like AddTextIfInside but without normalization or filtering, for text the caller has
        /// already normalized. A null list is ignored.
        /// </summary>
        private static void AddRawTextIfInside(Point3d pos, string normalizedText, List<RegionPolygon> regions, List<string> texts)
        {
            if (texts == null)
            {
                return;
            }

            if (!IsInsideAnyRegion(pos, regions))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return;
            }

            texts.Add(normalizedText);
        }

        /// <summary>
        /// A point inside any one polygon counts. Null entries are skipped, and an empty or null
        /// list matches nothing.
        /// </summary>
        private static bool IsInsideAnyRegion(Point3d point, List<RegionPolygon> regions)
        {
            if (regions == null || regions.Count == 0)
            {
                return false;
            }

            foreach (var region in regions)
            {
                if (region != null && region.Contains(point))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Subscribes to DocumentCreated once, so documents opened later are hooked too, and hooks
        /// every document already open.
        /// </summary>
        private static void AttachRegionTransferHooks()
        {
            if (_regionTransferHooksAttached)
            {
                return;
            }

            Application.DocumentManager.DocumentCreated += (_, e) => AttachHooksToDocument(e.Document);
            foreach (Document doc in Application.DocumentManager)
            {
                AttachHooksToDocument(doc);
            }

            _regionTransferHooksAttached = true;
        }

        private static void AttachHooksToDocument(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            // Removing before adding keeps each document at one handler even if it is hooked more
            // than once.
            doc.CommandEnded -= OnDocumentCommandEnded;
            doc.CommandEnded += OnDocumentCommandEnded;
        }

        /// <summary>
        /// Runs after every command in hooked documents but acts only while a transfer is pending
        /// and the command was RECTANG. It takes the last closed four-vertex polyline created in the
        /// current space since the flow started as the new rectangle and moves it to the region
        /// layer. It then prompts
        /// until the user picks an accepted frame block or cancels. Cancelling, a missing rectangle
        /// and errors all clear the pending transfer and then call its reopen action.
        /// </summary>
        private static void OnDocumentCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                if (_pendingRegionTransfer == null)
                {
                    return;
                }

                string commandName = e?.GlobalCommandName ?? string.Empty;
                // GlobalCommandName is compared both with and without the underscore prefix.
                if (!string.Equals(commandName, "RECTANG", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(commandName, "_RECTANG", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // sender is the document whose command ended; the active document is only a
                // fallback.
                Document doc = sender as Document ?? Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return;
                }

                Database db = doc.Database;
                Editor ed = doc.Editor;

                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Any closed four-vertex polyline created in the current space since the
                        // flow started qualifies, and the last one in enumeration order is taken
                        // as the one just drawn.
                        BlockTableRecord currentSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                        ObjectId newestRectId = ObjectId.Null;

                        foreach (ObjectId entId in currentSpace)
                        {
                            if (tr.GetObject(entId, OpenMode.ForRead, false) is not Polyline poly2)
                            {
                                continue;
                            }

                            if (poly2.IsErased || !poly2.Closed || poly2.NumberOfVertices != 4 ||
                                entId.Handle.Value < _pendingRegionTransfer.StartHandseed)
                            {
                                continue;
                            }

                            newestRectId = entId;
                        }

                        if (newestRectId == ObjectId.Null)
                        {
                            // The record is cleared before the callback runs, so a reopened dialog
                            // can start a new transfer.
                            var cancelled = _pendingRegionTransfer;
                            _pendingRegionTransfer = null;
                            ed.WriteMessage("\n未捕获到刚绘制的矩形，流程已取消。\n");
                            tr.Commit();
                            cancelled?.ReopenDialogAction?.Invoke();
                            return;
                        }

                        // The drawn rectangle keeps its world coordinates and only changes layer
                        // and colour here. CommitRegionTransfer copies it into the frame and
                        // erases it.
                        var newly = (Polyline)tr.GetObject(newestRectId, OpenMode.ForWrite);
                        newly.Layer = _pendingRegionTransfer.LayerName;
                        newly.Color = GetLayerColor(_pendingRegionTransfer.RegionType);
                        _pendingRegionTransfer.SourceRectId = newestRectId;
                        tr.Commit();
                    }
                }

                // Loops until the user picks an accepted frame block. Any prompt status other than
                // OK, such as Escape, cancels the transfer.
                while (true)
                {
                    PromptEntityOptions peo = new PromptEntityOptions("\n点选要写入的图幅块: ");
                    peo.SetRejectMessage("\n只能选择块参照。请重新点选。");
                    // Passing true also allows classes derived from BlockReference.
                    peo.AddAllowedClass(typeof(BlockReference), true);
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK)
                    {
                        var cancelled = _pendingRegionTransfer;
                        _pendingRegionTransfer = null;
                        cancelled?.ReopenDialogAction?.Invoke();
                        return;
                    }

                    if (IsValidAiFrameBlock(per.ObjectId))
                    {
                        CommitRegionTransfer(doc, db, per.ObjectId);
                        break;
                    }
                    else
                    {
                        ed.WriteMessage("\n只能选择 AI 图幅块，请重新点选。");
                    }
                }
            }
            catch (Exception ex)
            {
                // The pending record is read before it is cleared, so its reopen action can still
                // run after a failure.
                var originalPendingTransfer = _pendingRegionTransfer;
                Document doc = sender as Document ?? Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage($"\n矩形迁移失败: {ex.Message}");
                _pendingRegionTransfer = null;
                originalPendingTransfer?.ReopenDialogAction?.Invoke();
            }
        }

        /// <summary>
        /// Copies the captured rectangle into the chosen frame's definition. Its vertices are
        /// mapped into block coordinates, old polylines on the region layer are erased there, and a
        /// copy keeping bulges, widths and the closed flag is appended. The world rectangle is then
        /// erased and the 1:1 bounding box is stored. Example: frame at (0,0) without rotation,
        /// scale 50, rectangle (100,50)-(600,300) gives stored (2,1,12,6).
        /// </summary>
        private static void CommitRegionTransfer(Document doc, Database db, ObjectId targetFrameId)
        {
            if (_pendingRegionTransfer == null || _pendingRegionTransfer.SourceRectId == ObjectId.Null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // If the captured rectangle was erased in the meantime, the transfer is
                    // dropped; this path returns without calling the reopen action.
                    var sourcePoly = tr.GetObject(_pendingRegionTransfer.SourceRectId, OpenMode.ForRead, false) as Polyline;
                    if (sourcePoly == null || sourcePoly.IsErased)
                    {
                        _pendingRegionTransfer = null;
                        return;
                    }

                    BlockReference targetBref = (BlockReference)tr.GetObject(targetFrameId, OpenMode.ForRead);
                    Matrix3d transform = targetBref.BlockTransform;
                    Matrix3d worldToLocal = transform.Inverse();
                    // Opened for write because old polylines are erased from the definition and
                    // the new one is appended to it.
                    BlockTableRecord targetBtr = (BlockTableRecord)tr.GetObject(targetBref.BlockTableRecord, OpenMode.ForWrite);
                    double scale = SheetInfoHelper.GetScaleFromFrameBlock(targetBtr, tr);

                    var worldPoints = new List<Point3d>();
                    for (int i = 0; i < sourcePoly.NumberOfVertices; i++)
                    {
                        worldPoints.Add(sourcePoly.GetPoint3dAt(i));
                    }

                    var localPoints = worldPoints
                        .Select(pt => pt.TransformBy(worldToLocal))
                        .ToList();

                    // The stored rectangle is the bounding box of the local vertices divided by
                    // the frame scale, so the same region yields the same numbers at any frame
                    // scale.
                    double minX = localPoints.Min(p => p.X) / scale;
                    double minY = localPoints.Min(p => p.Y) / scale;
                    double maxX = localPoints.Max(p => p.X) / scale;
                    double maxY = localPoints.Max(p => p.Y) / scale;
                    var localRect = new double[] { minX, minY, maxX, maxY };

                    // Only polylines on the layer are removed here. They are collected first and
                    // erased afterwards, so the definition is not changed while it is being
                    // enumerated.
                    var removedIds = new List<ObjectId>();
                    foreach (ObjectId entId in targetBtr)
                    {
                        try
                        {
                            if (tr.GetObject(entId, OpenMode.ForRead, false) is Polyline oldPoly &&
                                oldPoly.Layer == _pendingRegionTransfer.LayerName)
                            {
                                removedIds.Add(entId);
                            }
                        }
                        catch { }
                    }

                    foreach (var id in removedIds)
                    {
                        try
                        {
                            var entity = tr.GetObject(id, OpenMode.ForWrite);
                            if (!entity.IsErased)
                            {
                                entity.Erase(true);
                            }
                        }
                        catch { }
                    }

                    var newPoly = new Polyline();
                    for (int i = 0; i < localPoints.Count; i++)
                    {
                        // Dividing and then multiplying by the scale returns the local coordinate,
                        // so the copy sits exactly where the user drew the rectangle.
                        double x = localPoints[i].X / scale;
                        double y = localPoints[i].Y / scale;
                        newPoly.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(x * scale, y * scale), sourcePoly.GetBulgeAt(i), sourcePoly.GetStartWidthAt(i), sourcePoly.GetEndWidthAt(i));
                    }
                    newPoly.Closed = sourcePoly.Closed;
                    newPoly.Layer = _pendingRegionTransfer.LayerName;
                    newPoly.Color = GetLayerColor(_pendingRegionTransfer.RegionType);

                    targetBtr.AppendEntity(newPoly);
                    tr.AddNewlyCreatedDBObject(newPoly, true);

                    // The world-space rectangle is erased so only the copy inside the frame
                    // remains.
                    var sourceEnt = tr.GetObject(_pendingRegionTransfer.SourceRectId, OpenMode.ForWrite, false) as Entity;
                    if (sourceEnt != null && !sourceEnt.IsErased)
                    {
                        sourceEnt.Erase(true);
                    }

                    // The region is committed in the same transaction as the geometry.
                    UpdateRegionXData(tr, targetFrameId, _pendingRegionTransfer.RegionType, localRect);
                    tr.Commit();
                }
            }

            string targetSheetName = string.Empty;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference targetBref = (BlockReference)tr.GetObject(targetFrameId, OpenMode.ForRead);
                targetSheetName = SheetInfoHelper.GetSheetNameFromBlockName(((BlockTableRecord)tr.GetObject(targetBref.BlockTableRecord, OpenMode.ForRead)).Name);
                tr.Commit();
            }

            if (!string.IsNullOrWhiteSpace(targetSheetName))
            {
                // The region is read back from the stored info in a fresh transaction, so the
                // template gets what was committed, or null if the read failed.
                FrameRegionTemplateCache.SaveSingleRegion(
                    targetSheetName,
                    _pendingRegionTransfer.RegionType,
                    GetRegionFromFrameXData(targetFrameId, _pendingRegionTransfer.RegionType));
                FrameRegionTemplateCache.SyncTemplateToExistingFrames(db, targetSheetName);
            }

            // The transfer is captured before clearing, so the message and the reopen callback can
            // still use it. Regen redraws the references that show the changed definition.
            var pendingTransfer = _pendingRegionTransfer;
            doc.Editor.Regen();
            doc.Editor.WriteMessage($"\n已将{GetRegionLabel(pendingTransfer.RegionType)}矩形迁移写入所选图幅块（图层: {pendingTransfer.LayerName}）\n");
            _pendingRegionTransfer = null;
            pendingTransfer?.ReopenDialogAction?.Invoke();
        }

        private static double[] GetRegionFromFrameXData(ObjectId blockRefId, string regionType)
        {
            try
            {
                using (Transaction tr = blockRefId.Database.TransactionManager.StartTransaction())
                {
                    var info = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                    tr.Commit();
                    return regionType switch
                    {
                        "Name" => info.NameRegion,
                        "Number" => info.NumberRegion,
                        "SubItem" => info.SubItemRegion,
                        _ => null
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blank names, layers missing from the table and lookup errors all count as visible; a
        /// layer is hidden only when it is off or frozen. Results go into the cache, which
        /// ExtractTextFromInfoBlock creates case-insensitive, so each layer is looked up once per
        /// extraction.
        /// </summary>
        private static bool IsLayerVisible(
            Database db,
            Transaction tr,
            string layerName,
            Dictionary<string, bool> cache = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(layerName))
                {
                    return true;
                }

                if (cache != null && cache.TryGetValue(layerName, out bool cachedVisible))
                {
                    return cachedVisible;
                }

                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                bool visible;
                if (!lt.Has(layerName))
                {
                    visible = true;
                }
                else
                {
                    var record = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForRead);
                    visible = !record.IsOff && !record.IsFrozen;
                }

                if (cache != null)
                {
                    cache[layerName] = visible;
                }

                return visible;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Definitions attached or overlaid from external files are not searched. An error counts
        /// as not external.
        /// </summary>
        private static bool IsXrefBlockReference(BlockReference bref, Transaction tr)
        {
            try
            {
                var btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
                return btr != null && (btr.IsFromExternalReference || btr.IsFromOverlayReference);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recursively collects text from a reference's definition. combinedTransform =
        /// parentTransform × BlockTransform maps definition entities into the top-level space, and
        /// nested references receive it as their parent. The reference's own attributes already sit
        /// in the space holding the reference, so they use parentTransform instead. A reference
        /// that was already seen is skipped.
        /// </summary>
        private static void ExtractTextFromBlockRefDeep(
            BlockReference bref,
            Matrix3d parentTransform,
            Transaction tr,
            List<RegionPolygon> regions,
            List<string> texts,
            List<string> fallbackTexts,
            HashSet<string> processedBlocks,
            string regionType,
            Dictionary<string, bool> layerVisibleCache = null)
        {
            try
            {
                if (IsXrefBlockReference(bref, tr))
                {
                    return;
                }

                if (!IsLayerVisible(bref.Database, tr, bref.Layer, layerVisibleCache))
                {
                    return;
                }

                // Keyed by reference id and parent transform rather than definition, so two
                // references to the same definition are both searched, each with its own transform.
                string blockKey = bref.ObjectId.ToString() + "|" + parentTransform.ToString();
                if (processedBlocks.Contains(blockKey))
                {
                    return;
                }
                processedBlocks.Add(blockKey);

                Matrix3d combinedTransform = bref.BlockTransform.PreMultiplyBy(parentTransform);

                var btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId subEntId in btr)
                {
                    try
                    {
                        var subEnt = tr.GetObject(subEntId, OpenMode.ForRead) as Entity;
                        if (subEnt == null) continue;
                        // Each entity's layer is checked before its type, so hidden text and
                        // hidden nested references are both skipped.
                        if (!IsLayerVisible(bref.Database, tr, subEnt.Layer, layerVisibleCache))
                        {
                            continue;
                        }

                        switch (subEnt)
                        {
                            case AttributeDefinition subAttDef:
                                AddAttributeDefinitionFallbackIfInside(subAttDef, combinedTransform, regions, fallbackTexts);
                                break;
                            case DBText dbText:
                                AddTextIfInside(dbText.Position.TransformBy(combinedTransform), dbText.TextString, regions, texts, regionType);
                                break;
                            case MText mText:
                                AddTextIfInside(mText.Location.TransformBy(combinedTransform), mText.Contents, regions, texts, regionType);
                                break;
                            case BlockReference subBref:
                                if (IsXrefBlockReference(subBref, tr))
                                {
                                    continue;
                                }
                                if (!IsLayerVisible(subBref.Database, tr, subBref.Layer, layerVisibleCache))
                                {
                                    continue;
                                }
                                ExtractTextFromBlockRefDeep(subBref, combinedTransform, tr, regions, texts, fallbackTexts,
                                                            processedBlocks, regionType, layerVisibleCache);
                                break;
                        }
                    }
                    catch { continue; }
                }

                // Attribute values are normalized first. Values that fail the direct-text checks
                // may still go to fallback; the rest pass through AddTextIfInside's region filter.
                foreach (ObjectId attId in bref.AttributeCollection)
                {
                    try
                    {
                        var att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (att == null) continue;
                        if (!IsLayerVisible(bref.Database, tr, att.Layer, layerVisibleCache))
                        {
                            continue;
                        }

                        string attText = NormalizeCadText(att.TextString);
                        if (ShouldSkipAttributeReference(att, attText, regionType))
                        {
                            if (ShouldUseAttributeReferenceAsFallback(att, attText, regionType))
                            {
                                AddRawTextIfInside(att.Position.TransformBy(parentTransform), attText, regions, fallbackTexts);
                            }
                            continue;
                        }

                        AddTextIfInside(att.Position.TransformBy(parentTransform), attText, regions, texts, regionType);
                    }
                    catch { continue; }
                }
            }
            catch { }
        }
    }
}
