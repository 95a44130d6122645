/*
 * Lets the user mark rectangular regions (the name, number and sub-item areas) inside a frame's
 * block definition and reads back the text that falls within them. DrawRegionRect asks for two
 * corners and writes a polyline directly into the frame's block definition.
 * DrawRegionRectToSelectedFrame instead starts RECTANG and stores a PendingRegionTransfer in
 * static state. When that command ends, OnDocumentCommandEnded asks the user to pick a frame and
 * passes the rectangle to CommitRegionTransfer. Both drawing paths end in UpdateRegionXData, which
 * stores the region in the frame's SheetInfoRecord. ExtractTextFromRegion reads text through a
 * window selection built from that stored record, while ExtractTextFromInfoBlock builds a world
 * box from the region-layer geometry and tests text insertion points against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// All state is static. At most one rectangle transfer can be pending at a time for the whole
    /// process, and a new transfer replaces any earlier one that has not finished.
    /// </summary>
    public static class InfoBlockManager
    {
        /// <summary>
        /// Fallback layer, used for any region type other than Name, Number or SubItem.
        /// </summary>
        public const string LayerName = "AI-图框信息";
        public const string LayerName_Name = "AI-图框信息-图名";
        public const string LayerName_Number = "AI-图框信息-图号";
        public const string LayerName_SubItem = "AI-图框信息-子项";

        // 新建图框后的矩形绘制流程：先生成目标图层矩形，再继续提示选择目标图幅块完成写入。
        private static PendingRegionTransfer? _pendingRegionTransfer;
        /// <summary>
        /// Set once the DocumentCreated handler has been registered, so later transfers do not add
        /// it again.
        /// </summary>
        private static bool _regionTransferHooksAttached;

        /// <summary>
        /// 在图框块所在坐标系中，通过两点绘制矩形
        /// </summary>
        public static string DrawRegionRect(ObjectId blockRefId, string regionType)
        {
            // Draws the region directly: it converts the picked corners into the frame's
            // block-local space and writes the rectangle into the block definition. Because of
            // this, every reference of that definition shows the new rectangle. The block
            // transform and its inverse are read once and kept after the first transaction closes.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            ObjectId blockTableRecordId;
            Matrix3d frameTransform;
            Matrix3d frameInverse;
            double frameScale;
            using (var frameTr = db.TransactionManager.StartTransaction())
            {
                var frameBr = (BlockReference)frameTr.GetObject(blockRefId, OpenMode.ForRead);
                blockTableRecordId = frameBr.BlockTableRecord;
                frameTransform = frameBr.BlockTransform;
                // The inverse maps world points into the block-local system, including the
                // reference's scale and rotation. The rectangle therefore ends up in unscaled
                // definition units.
                frameInverse = frameTransform.Inverse();
                frameScale = frameBr.ScaleFactors.X;
                ed.WriteMessage($"[DEBUG] frameTransform={frameTransform} frameScale={frameScale:F4}\n");
                frameTr.Commit();
            } // using: dispose frameTr

            var pr1 = new PromptPointOptions($"选择{GetRegionLabel(regionType)} - 第一角点: ");
            var pp1 = ed.GetPoint(pr1);
            // If either pick is cancelled, the method returns before opening the write
            // transaction, so nothing is erased or written.
            if (pp1.Status != PromptStatus.OK) return "取点";

            // GetCorner draws a rubber-band box from the first point, which helps the user see the
            // area being marked.
            var pr2 = new PromptCornerOptions("第二角点: ", pp1.Value);
            var pp2 = ed.GetCorner(pr2);
            if (pp2.Status != PromptStatus.OK) return "取点";

            // 用户点击位置(当前UCS) → WCS → 块内局部坐标
            var acadUcs = ed.CurrentUserCoordinateSystem;
            // Editor points are in the current UCS. They have to reach WCS before the block
            // inverse can be applied.
            var p1_wcs = pp1.Value.TransformBy(acadUcs);
            var p2_wcs = pp2.Value.TransformBy(acadUcs);
            ed.WriteMessage($"[DEBUG] p1_wcs=({p1_wcs.X:F2},{p1_wcs.Y:F2}) p2_wcs=({p2_wcs.X:F2},{p2_wcs.Y:F2})\n");

            var localP1 = p1_wcs.TransformBy(frameInverse);
            var localP2 = p2_wcs.TransformBy(frameInverse);

            // Min/max ordering makes the stored rectangle independent of which corner was picked
            // first. For example, local picks (50,15) and (10,5) both become [10,5,50,15].
            var localRect1to1 = new[]
            {
                Math.Min(localP1.X, localP2.X),
                Math.Min(localP1.Y, localP2.Y),
                Math.Max(localP1.X, localP2.X),
                Math.Max(localP1.Y, localP2.Y)
            };
            ed.WriteMessage($"[DEBUG] localRect_1to1=({localRect1to1[0]:F2},{localRect1to1[1]:F2})-({localRect1to1[2]:F2},{localRect1to1[3]:F2})\n");


            var layerName = GetLayerName(regionType);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, db, layerName);

                // The definition is opened for write because old rectangles are erased from it and
                // the new one is appended to it.
                var blockTableRecord = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForWrite);

                // 删除图层上的旧的矩形（在块定义内）
                ed.WriteMessage("[DEBUG] 开始删除图层 " + layerName + " 的矩形线...");

                int deleted = 0;
                var toErase = new List<ObjectId>();
                // Old entities are collected first and erased in a second pass so the definition
                // is not changed while it is being enumerated. Every entity on the region layer is
                // removed, not only polylines, and entities that fail to open are skipped.
                foreach (ObjectId objId in blockTableRecord)
                {
                    try
                    {
                        var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (ent != null && ent.Layer == layerName)
                        {
                            toErase.Add(objId);
                            ed.WriteMessage($"[DEBUG] 找到旧矩形: {objId}");
                        }
                    }
                    catch { }
                }
                foreach (var objId in toErase)
                {
                    try
                    {
                        var ent = tr.GetObject(objId, OpenMode.ForWrite);
                        if (!ent.IsErased) { ent.Erase(true); deleted++; }
                    }
                    catch (System.Exception ex) { ed.WriteMessage($"[DEBUG] 删除失败: {ex.Message}"); }
                }
                ed.WriteMessage($"[DEBUG] deleted={deleted}");

                // 局部坐标已去除缩放，直接交给外层 BlockReference 的整体缩放处理，避免相对图框变形。
                var drawRect = new[]
                {
                    localRect1to1[0],
                    localRect1to1[1],
                    localRect1to1[2],
                    localRect1to1[3]
                };
                ed.WriteMessage($"[DEBUG] drawRect_scaled=({drawRect[0]:F2},{drawRect[1]:F2})-({drawRect[2]:F2},{drawRect[3]:F2})\n");

                var polyline = new Polyline();
                // The vertices run counter-clockwise from the lower-left corner: (x1,y1), (x2,y1),
                // (x2,y2), (x1,y2).
                polyline.AddVertexAt(0, new Point2d(drawRect[0], drawRect[1]), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(drawRect[2], drawRect[1]), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(drawRect[2], drawRect[3]), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(drawRect[0], drawRect[3]), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = GetLayerColor(regionType);

                blockTableRecord.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);

                // 图框路径现在允许“不用图框模板直接绘制”，矩形命令结束后再把相对图框的结果
                // 统一回写到目标图幅块，保证框选文字重提取与直接写入共用同一份图框定义。
                UpdateRegionXData(tr, blockRefId, regionType, localRect1to1);

                tr.Commit();
            }

            ed.WriteMessage($"[信息] 已绘制{GetRegionLabel(regionType)}矩形框线到图框块 (图层: {layerName})");
            // Returns a string starting with "OK: " on success. The cancel path returns a
            // different fixed string, so callers can tell the two apart.
            return "OK: " + GetRegionLabel(regionType);
        }

        /// <summary>
        /// 先像正常 REC 一样完成矩形绘制，再把结果迁移到当前所选图框块定义内。
        /// 这样区域测量框可以像图框本身一样，通过直接拖点修改。
        /// </summary>
        public static string DrawRegionRectToSelectedFrame(string regionType, Action reopenDialogAction = null)
        {
            // Only prepares the flow and returns at once; the rectangle is drawn later by the
            // queued RECTANG command. The layer is created first so that OnDocumentCommandEnded
            // can move the new rectangle onto an existing layer.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            var layerName = GetLayerName(regionType);

            // The document lock is needed because this may be called from outside a command
            // context, such as from a dialog.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, db, layerName);
                tr.Commit();
            }

            // The hooks must be in place before the command is queued, or its CommandEnded event
            // could be missed.
            AttachRegionTransferHooks();
            _pendingRegionTransfer = new PendingRegionTransfer
            {
                RegionType = regionType,
                LayerName = layerName,
                SourceRectId = ObjectId.Null,
                StartHandseed = db.Handseed.Value,
                ReopenDialogAction = reopenDialogAction
            };

            ed.WriteMessage($"\n请像正常 REC 一样绘制{GetRegionLabel(regionType)}矩形；绘制完成后，系统会继续提示你选择目标 AI 图幅块。\n");
            // The queued string is run by AutoCAD after this method returns; the trailing space
            // confirms the command name.
            doc.SendStringToExecute("_.RECTANG ", true, false, false);
            return $"已进入{GetRegionLabel(regionType)}矩形绘制流程";
        }

        /// <summary>
        /// 从图框块中提取指定区域的文本
        /// </summary>
        public static string ExtractTextFromRegion(ObjectId blockRefId, string regionType)
        {
            // Rebuilds the region's world box from the stored record and the reference's insertion
            // point, X scale and rotation, then selects text through a window. It returns an empty
            // string for an unknown region type, a missing region, a failed selection or any
            // exception.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            try
            {
                double[] region;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    SheetInfoRecord record = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                    region = regionType switch
                    {
                        "Name" => record.NameRegion,
                        "Number" => record.NumberRegion,
                        "SubItem" => record.SubItemRegion,
                        _ => null
                    };
                    tr.Commit();
                }
                // No stored region means there is nothing to select, so an empty string comes back
                // without prompting.
                if (region == null) return "";

                // 读取图框块的变换信息，用于把局部坐标转换为世界坐标。
                BlockReference blockRef;
                Point3d insertPt;
                double scale, rotation;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    blockRef = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForRead);
                    insertPt = blockRef.Position;
                    scale = blockRef.ScaleFactors.X;
                    rotation = blockRef.Rotation;
                    tr.Commit();
                }

                // 局部相对坐标 → 图框自身的相对结果 → 当前图纸中的世界范围。
                double cosR = Math.Cos(rotation), sinR = Math.Sin(rotation);
                double bx1 = region[0] * scale, by1 = region[1] * scale;
                double bx2 = region[2] * scale, by2 = region[3] * scale;

                double wx1 = insertPt.X + bx1 * cosR - by1 * sinR;
                double wy1 = insertPt.Y + bx1 * sinR + by1 * cosR;
                double wx2 = insertPt.X + bx2 * cosR - by2 * sinR;
                double wy2 = insertPt.Y + bx2 * sinR + by2 * cosR;

                // SelectWindow expects points in the current UCS, so the world corners are
                // converted back with the inverse UCS matrix.
                Matrix3d worldToUcs = ed.CurrentUserCoordinateSystem.Inverse();
                var selectRect = ed.SelectWindow(new Point3d(wx1, wy1, 0).TransformBy(worldToUcs), new Point3d(wx2, wy2, 0).TransformBy(worldToUcs));
                if (selectRect.Status != PromptStatus.OK || selectRect.Value == null)
                    return "";

                var texts = new List<string>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Only single-line and multiline text are read; other selected objects leave
                    // text null and are skipped.
                    foreach (SelectedObject so in selectRect.Value)
                    {
                        if (so == null) continue;
                        try
                        {
                            var dbo = tr.GetObject(so.ObjectId, OpenMode.ForRead);
                            string text = null;

                            if (dbo is DBText dbText)
                            {
                                text = dbText.TextString;
                            }
                            else if (dbo is MText mText)
                            {
                                text = mText.Contents;
                            }

                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                // MText contents keep their inline format codes here, unlike
                                // ExtractTextFromInfoBlock, which normalizes them.
                                texts.Add(text.Trim());
                            }
                        }
                        catch { } // 忽略不支持的对象类型
                    }
                    tr.Commit();
                }


                // Pieces are joined with spaces in selection order; no deduplication is done.
                return texts.Count > 0 ? string.Join(" ", texts) : "";
            }
            catch
            {
                return "";
            }
        }

        // ============================================================
        // 辅助方法
        // ============================================================

        private static string GetRegionLabel(string regionType) => regionType switch
        {
            "Name" => "图名",
            "Number" => "图号",
            "SubItem" => "子项",
            _ => regionType
        };

        /// <summary>
        /// Maps a region type to its dedicated layer; any other value falls back to the general
        /// LayerName.
        /// </summary>
        private static string GetLayerName(string regionType) => regionType switch
        {
            "Name" => LayerName_Name,
            "Number" => LayerName_Number,
            "SubItem" => LayerName_SubItem,
            _ => LayerName
        };

        /// <summary>
        /// Returns the same by-layer colour for every region type, so entities take the grey
        /// non-plotting colour that EnsureLayer gives the layer.
        /// </summary>
        private static Autodesk.AutoCAD.Colors.Color GetLayerColor(string regionType)
        {
            // 随层颜色（图层本身为 ACI 250 淡紫色、非打印）
            return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 250);
        }

        /// <summary>
        /// Creates the layer, or resets an existing one, as non-plotting with ACI 250. Region
        /// rectangles therefore never print, even if a user changed the layer.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
            {
                // The table is upgraded to write only when a layer has to be added.
                layerTable.UpgradeOpen();
                var layerRecord = new LayerTableRecord();
                layerRecord.Name = layerName;
                layerRecord.IsPlottable = false;  // 非打印
                layerRecord.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 250);  // 淡紫色
                layerTable.Add(layerRecord);
                tr.AddNewlyCreatedDBObject(layerRecord, true);
            }
            else
            {
                // 即使图层已存在，也确保是非打印的
                var layerRecord = (LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForWrite);
                layerRecord.IsPlottable = false;  // 非打印
                layerRecord.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 250);  // 淡紫色
            }
        }

        /// <summary>
        /// Merges one region into the frame's stored record. Any unknown region type returns before
        /// anything is written, and all exceptions are swallowed, so a failed write does not roll
        /// back the caller's transaction.
        /// </summary>
        private static void UpdateRegionXData(Transaction tr, ObjectId blockRefId, string regionType, double[] relativeRegion)
        {
            try
            {
                // 读取现有记录
                SheetInfoRecord record = SheetInfoStore.GetFromBlockRef(blockRefId, tr);

                // 计算并设置缩放系数
                var blockRef = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForRead);
                var blockDef = (BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead);
                string blockName = blockDef.Name;
                // The drawing scale comes from the block definition's name. A result of zero or
                // less falls back to 100, for example when the name holds no scale.
                double scale = SheetInfoHelper.GetScaleFromBlockName(blockName);
                if (scale <= 0) scale = 100; // 默认1:100

                // 更新相应区域
                switch (regionType)
                {
                    case "Name":
                        record.NameRegion = relativeRegion;
                        break;
                    case "Number":
                        record.NumberRegion = relativeRegion;
                        break;
                    case "SubItem":
                        record.SubItemRegion = relativeRegion;
                        break;
                    default:
                        return; // 不支持的区域类型
                }

                // 图幅名称缺失时按块名补齐，并写入绘图比例。
                if (string.IsNullOrWhiteSpace(record.SheetSize))
                {
                    record.SheetSize = SheetInfoHelper.GetSheetNameFromBlockName(blockName);
                }
                record.Scale = scale;

                // 写回XData
                SheetInfoStore.SetToBlockRef(blockRefId, record, scale);
            }
            catch
            {
                // 忽略更新失败
            }
        }




        public static string ExtractTextFromInfoBlock(ObjectId frameBlockRefId, string regionType)
        {
            // Works in two passes. The first builds a world box from the entities on the region's
            // layer inside the frame definition, including nested blocks. The second walks the
            // current space, and visible, non-xref block references within it, collecting
            // normalized text whose insertion point lies in that box. Any failure returns an empty
            // string after writing a message.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            try
            {
                string layerName = regionType switch
                {
                    "Name" => LayerName_Name,
                    "Number" => LayerName_Number,
                    "SubItem" => LayerName_SubItem,
                    _ => LayerName
                };

                // These hold the union box of everything found on the region layer. They mean
                // something only when foundBounds is true.
                double wx1 = 0, wy1 = 0, wx2 = 0, wy2 = 0;
                bool foundBounds = false;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var frameBr = (BlockReference)tr.GetObject(frameBlockRefId, OpenMode.ForRead);
                    // The frame's BlockTransform maps its definition into world space. The
                    // recursion starts from it so that every nested level ends up in world
                    // coordinates.
                    var frameWorldTransform = frameBr.BlockTransform;
                    foundBounds = TryCollectRegionBoundsRecursive(frameBr.BlockTableRecord, frameWorldTransform, layerName, tr, 0, ref wx1, ref wy1, ref wx2, ref wy2, ed);
                    tr.Commit();
                }
                // If there is no rectangle on the region layer, there is nothing to match against.
                if (!foundBounds)
                    return "";

                var texts = new List<string>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // 获取当前空间（ModelSpace或PaperSpace）
                    var currentSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);

                    // 使用 HashSet 来防止处理同一个块参照多次
                    var processedBlocks = new HashSet<string>();
                    // Visibility is cached per layer name, ignoring case, for the whole scan, so
                    // each layer record is read at most once.
                    var layerVisibleCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);


                    // 遍历当前空间中的所有对象
                    foreach (ObjectId id in currentSpace)
                    {
                        try
                        {
                            var dbObj = tr.GetObject(id, OpenMode.ForRead);

                            // Top-level text is already in world coordinates, so its position is
                            // tested without any transform.
                            if (dbObj is DBText directText)
                            {
                                if (!IsLayerVisible(db, tr, directText.Layer, layerVisibleCache))
                                    continue;
                                AddTextIfInside(directText.Position, directText.TextString, wx1, wy1, wx2, wy2, texts, regionType);
                            }
                            else if (dbObj is MText directMText)
                            {
                                if (!IsLayerVisible(db, tr, directMText.Layer, layerVisibleCache))
                                    continue;
                                AddTextIfInside(directMText.Location, directMText.Contents, wx1, wy1, wx2, wy2, texts, regionType);
                            }
                            else if (dbObj is BlockReference dbBlockRef)
                            {
                                // 与 CAD 视觉显示一致：图层关闭或冻结时其内容不参与文本提取
                                if (!IsLayerVisible(db, tr, dbBlockRef.Layer, layerVisibleCache))
                                    continue;
                                // XREF参照是外部独立图纸, 不归属当前图元块, 跳过递归
                                if (IsXrefBlockReference(dbBlockRef, tr))
                                    continue;
                                // 块参照自身的变换在递归中逐层叠加，这里从恒等矩阵开始。
                                ExtractTextFromBlockRefDeep(dbBlockRef, Matrix3d.Identity, tr, wx1, wy1, wx2, wy2, texts, processedBlocks, regionType, layerVisibleCache);
                            }
                        }
                        catch { }
                    }
                    tr.Commit();
                }



                // Distinct removes repeats that come from the same text being reached twice, such
                // as the same content in two nested blocks. Because normalization strips
                // whitespace, the spaces in the result come only from this join.
                return texts.Count > 0 ? string.Join(" ", texts.Distinct()) : "";
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[信息块] 提取失败: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Walks a block definition depth-first and grows the ref bounds with every entity on the
        /// layer, at any nesting depth. Each nested reference's transform is chained onto the
        /// caller's world transform. The method returns true only if something was found at this
        /// level or below.
        /// </summary>
        private static bool TryCollectRegionBoundsRecursive(
            ObjectId blockTableRecordId,
            Matrix3d worldTransform,
            string layerName,
            Transaction tr,
            int depth,
            ref double wx1,
            ref double wy1,
            ref double wx2,
            ref double wy2,
            Editor ed)
        {
            bool foundAny = false;
            var block = (BlockTableRecord)tr.GetObject(blockTableRecordId, OpenMode.ForRead);

            foreach (ObjectId id in block)
            {
                try
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                        continue;

                    if (ent is BlockReference nestedBlock)
                    {
                        // A nested reference owned by a different database is skipped rather than
                        // entered.
                        if (nestedBlock.OwnerId.Database != block.Database)
                            continue;

                        // PreMultiplyBy gives worldTransform × nested transform. A point in the
                        // nested definition is first placed by the nested reference and then by
                        // the outer chain.
                        var nestedTransform = nestedBlock.BlockTransform.PreMultiplyBy(worldTransform);
                        bool nestedFound = TryCollectRegionBoundsRecursive(
                            nestedBlock.BlockTableRecord,
                            nestedTransform,
                            layerName,
                            tr,
                            depth + 1,
                            ref wx1, ref wy1, ref wx2, ref wy2,
                            ed);

                        // Nested results are combined with |= so that a match found only in a
                        // child still reports success up the chain.
                        foundAny |= nestedFound;
                        continue;
                    }

                    // The layer is compared ignoring case, so a differently cased layer name still
                    // matches.
                    if (!string.Equals(ent.Layer, layerName, System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!TryGetEntityWorldBounds(ent, worldTransform, out double minX, out double minY, out double maxX, out double maxY, ed, depth))
                        continue;

                    // The first hit sets the box and later hits only widen it. For example,
                    // (0,0)-(10,5) followed by (8,2)-(20,4) gives (0,0)-(20,5).
                    if (!foundAny)
                    {
                        wx1 = minX;
                        wy1 = minY;
                        wx2 = maxX;
                        wy2 = maxY;
                        foundAny = true;
                    }
                    else
                    {
                        wx1 = Math.Min(wx1, minX);
                        wy1 = Math.Min(wy1, minY);
                        wx2 = Math.Max(wx2, maxX);
                        wy2 = Math.Max(wy2, maxY);
                    }
                }
                catch { }
            }

            return foundAny;
        }

        /// <summary>
        /// Returns an axis-aligned world box for one entity after transforming its defining points.
        /// Polylines use their vertices, lines use their endpoints, and anything else uses the four
        /// XY corners of its geometric extents. Any error, such as an entity with no extents, gives
        /// false.
        /// </summary>
        private static bool TryGetEntityWorldBounds(
            Entity ent,
            Matrix3d worldTransform,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY,
            Editor ed,
            int depth)
        {
            minX = minY = maxX = maxY = 0;

            try
            {
                var wcsPoints = new List<Point3d>();

                if (ent is Polyline poly)
                {
                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        // Only vertex positions are used; bulge arcs between vertices do not widen
                        // the box.
                        wcsPoints.Add(new Point3d(poly.GetPoint2dAt(i).X, poly.GetPoint2dAt(i).Y, 0).TransformBy(worldTransform));
                    }
                }
                else if (ent is Line line)
                {
                    wcsPoints.Add(line.StartPoint.TransformBy(worldTransform));
                    wcsPoints.Add(line.EndPoint.TransformBy(worldTransform));
                }
                else
                {
                    // All four corners are transformed, not just min and max. Under a rotation,
                    // the transformed min and max alone would not bound the rotated box.
                    var ext = ent.GeometricExtents;
                    wcsPoints.Add(ext.MinPoint.TransformBy(worldTransform));
                    wcsPoints.Add(new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MinPoint.Z).TransformBy(worldTransform));
                    wcsPoints.Add(ext.MaxPoint.TransformBy(worldTransform));
                    wcsPoints.Add(new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MaxPoint.Z).TransformBy(worldTransform));
                }

                if (wcsPoints.Count == 0)
                    return false;

                minX = wcsPoints.Min(p => p.X);
                minY = wcsPoints.Min(p => p.Y);
                maxX = wcsPoints.Max(p => p.X);
                maxY = wcsPoints.Max(p => p.Y);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 归一化 CAD 多行文字内容：
        /// 1) 段落符 \P 与物理换行替换为空格；
        /// 2) 去除字体覆盖码 \f...; 以及 \H \W \C \A \T \Q 等带参数的内联格式码；
        /// 3) 去除 \L \O \K 下划线/上划线/删除线开关与 {} 分组；
        /// 4) 删除所有空白，便于匹配与去重。
        /// </summary>
        private static string NormalizeCadText(string text)
        {
            // Converts raw text into a compact key for matching and deduplication. For example,
            // "{\fArial|b0;A-\P01}" loses the font code and braces, has \P turned into a space,
            // and then has all whitespace removed, which gives "A-01".
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Replacements run in order: the MText paragraph code first, then CRLF before the lone
            // LF and CR, so a CRLF pair becomes one space rather than two.
            string result = text
                .Replace("\\P", " ")     // 段落符 → 空格
                .Replace("\r\n", " ")     // 物理换行 → 空格
                .Replace("\n", " ")
                .Replace("\r", " ");

            // 字体覆盖码：\fName|b0|i0|c134|p18; → 抹除整条
            result = Regex.Replace(result, @"\\[fF][^;]*;", "");

            // 颜色 / 高度 / 宽度 / 对齐 / 角度 / 倾斜 等 1 字母 + 数字参数 + ';' 的内联覆盖
            result = Regex.Replace(result, @"\\[HhWwCcAaTtQq][^;]*;", "");

            // 起始/结束下划线、上划线与删除线 {\L ... }
            result = Regex.Replace(result, @"\\[LlOoKk]", "");
            result = result.Replace("{", "").Replace("}", "");

            // 最后清理所有残余空白，便于匹配与去重
            result = Regex.Replace(result, @"\s+", "");

            return result.Trim();
        }

        private static bool ShouldFilterTextByRegion(string regionType, string normalizedText)
        {
            // Empty text counts as filtered, so callers do not need to handle it separately.
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return true;
            }

            // Only a text that is exactly a label token, ignoring case and a trailing colon, is
            // dropped.
            string[] filteredTokens = regionType switch
            {
                "Name" => new[] { "图名", "名称", "图纸名称", "TITLE", "NAME" },
                "Number" => new[] { "图号", "编号", "图纸编号", "NO", "NUMBER" },
                "SubItem" => new[] { "子项", "分项", "ITEM", "SUBITEM" },
                _ => Array.Empty<string>()
            };

            foreach (var token in filteredTokens)
            {
                // A trailing ASCII or full-width colon is ignored. For example, "Name:" in the
                // Name region is dropped, while "Name-01" is kept.
                if (!string.IsNullOrWhiteSpace(token) && string.Equals(normalizedText.TrimEnd(':', '：'), token, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Unknown region types have no tokens, so any non-empty text is kept.
            return false;
        }

        private static void AddTextIfInside(Point3d pos, string text, double wx1, double wy1, double wx2, double wy2, List<string> texts, string regionType = null)
        {
            // Only the insertion point is tested, with inclusive bounds. Text that starts inside
            // but runs past the edge is included, and text that starts just outside is left out.
            if (pos.X >= wx1 && pos.X <= wx2 && pos.Y >= wy1 && pos.Y <= wy2)
            {
                // 规范化文字，去除格式控制代码
                string normalizedText = NormalizeCadText(text);

                if (string.IsNullOrWhiteSpace(normalizedText))
                    return;

                // 过滤只包含标签文字的情况（如"图名"、"图号"、"子项"等）
                if (ShouldFilterTextByRegion(regionType, normalizedText))
                    return;

                // The normalized form is stored, and ExtractTextFromInfoBlock later joins and
                // deduplicates those forms.
                texts.Add(normalizedText);
            }
        }

        /// <summary>
        /// Accepts a reference only if its definition name contains "AI" plus two specific
        /// characters, in any order. Any failure to open the object counts as invalid.
        /// </summary>
        private static bool IsValidAiFrameBlock(ObjectId id)
        {
            try
            {
                // An open/close transaction lets this check run while the caller's own transaction
                // is active.
                using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference br))
                        return false;

                    if (!(tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr))
                        return false;

                    string blockName = btr.Name ?? string.Empty;
                    return blockName.IndexOf("AI", StringComparison.OrdinalIgnoreCase) >= 0 &&
                           blockName.IndexOf("图", StringComparison.OrdinalIgnoreCase) >= 0 &&
                           blockName.IndexOf("框", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void AttachRegionTransferHooks()
        {
            // The flag keeps the DocumentCreated lambda from being added more than once, since an
            // anonymous lambda cannot be removed later.
            if (_regionTransferHooksAttached) return;

            // Documents opened later also get the hook, so a transfer started in them is still
            // caught.
            Application.DocumentManager.DocumentCreated += (_, e) => AttachHooksToDocument(e.Document);
            foreach (Document doc in Application.DocumentManager)
            {
                AttachHooksToDocument(doc);
            }

            _regionTransferHooksAttached = true;
        }

        private static void AttachHooksToDocument(Document doc)
        {
            if (doc == null) return;
            // Removing before adding keeps exactly one handler per document, however many times
            // this runs.
            doc.CommandEnded -= OnDocumentCommandEnded;
            doc.CommandEnded += OnDocumentCommandEnded;
        }

        /// <summary>
        /// Runs after every command in a hooked document. It acts only while a transfer is pending
        /// and only for RECTANG. Phase one moves the new rectangle onto the region layer, and phase
        /// two loops until the user picks an AI frame or cancels. Every exit path clears the
        /// pending state and then calls the reopen callback.
        /// </summary>
        private static void OnDocumentCommandEnded(object? sender, CommandEventArgs e)
        {
            try
            {
                var pending = _pendingRegionTransfer;
                if (pending == null) return;

                string commandName = e?.GlobalCommandName ?? string.Empty;
                if (!commandName.Equals("RECTANG", StringComparison.OrdinalIgnoreCase) &&
                    !commandName.Equals("_RECTANG", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The sender is normally the document whose command ended; the active document is
                // the fallback.
                var doc = sender as Document ?? Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                var db = doc.Database;
                var ed = doc.Editor;

                // 第一阶段：把刚画出的矩形归一化到目标图层
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    ObjectId sourceRectId = ObjectId.Null;

                    // The scan keeps the last closed four-vertex polyline created in the current
                    // space since the flow started.
                    foreach (ObjectId id in btr)
                    {
                        var poly = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                        if (poly == null || poly.IsErased) continue;
                        // Only closed four-vertex polylines with handles at or above the saved
                        // handseed count. Rectangles that were already in the drawing are ignored.
                        if (!poly.Closed || poly.NumberOfVertices != 4 || id.Handle.Value < pending.StartHandseed) continue;

                        // 选最近新增的合法矩形（当前命令刚生成的矩形通常排在末尾）
                        sourceRectId = id;
                    }

                    // If no rectangle was captured, for example because RECTANG was cancelled, the
                    // flow ends here. The state is cleared before the callback runs so that the
                    // callback can start a new flow.
                    if (sourceRectId == ObjectId.Null)
                    {
                        var cancelledPending = pending;
                        _pendingRegionTransfer = null;
                        ed.WriteMessage("\n未捕获到刚绘制的矩形，流程已取消。\n");
                        tr.Commit();
                        cancelledPending.ReopenDialogAction?.Invoke();
                        return;
                    }

                    var rectWrite = (Polyline)tr.GetObject(sourceRectId, OpenMode.ForWrite);
                    // The rectangle is moved onto the region layer right away, so that it shows as
                    // a region marker while the user picks a frame.
                    rectWrite.Layer = pending.LayerName;
                    rectWrite.Color = GetLayerColor(pending.RegionType);
                    // This is the same object as pending. Storing the id there is what allows
                    // CommitRegionTransfer to find the rectangle.
                    _pendingRegionTransfer.SourceRectId = sourceRectId;
                    tr.Commit();
                }

                // 第二阶段：选择 AI 图幅块
                PromptEntityResult pick;
                while (true)
                {
                    var promptEntityOptions = new PromptEntityOptions($"\n点选要写入的图幅块: ");
                    promptEntityOptions.SetRejectMessage("\n只能选择块参照。请重新点选。");
                    // The prompt filters to block references, including derived classes. The
                    // AI-name check still has to be done in the loop.
                    promptEntityOptions.AddAllowedClass(typeof(BlockReference), true);

                    pick = ed.GetEntity(promptEntityOptions);
                    if (pick.Status != PromptStatus.OK)
                    {
                        // If the pick is cancelled, the transfer is dropped. The rectangle stays
                        // in the current space on the region layer.
                        var cancelledPending = pending;
                        _pendingRegionTransfer = null;
                        cancelledPending.ReopenDialogAction?.Invoke();
                        return;
                    }

                    if (IsValidAiFrameBlock(pick.ObjectId))
                        break;

                    ed.WriteMessage("\n只能选择 AI 图幅块，请重新点选。");
                }

                // 直接在事件中执行写入
                CommitRegionTransfer(doc, db, pick.ObjectId);
            }

            catch (System.Exception ex)
            {
                // The pending state is saved before it is cleared, so the callback can still be
                // invoked after a failure.
                var cancelledPending = _pendingRegionTransfer;
                (sender as Document ?? Application.DocumentManager.MdiActiveDocument)?.Editor?.WriteMessage($"\n矩形迁移失败: {ex.Message}");
                _pendingRegionTransfer = null;
                cancelledPending?.ReopenDialogAction?.Invoke();
            }
        }

        /// <summary>
        /// Moves the captured world rectangle into the chosen frame's definition, replacing the old
        /// polylines on the same layer, and erases the original. It saves the region, divided by
        /// the name-derived scale, to XData and to the template cache, then clears the pending
        /// state and invokes the reopen callback. It returns without invoking the callback when
        /// nothing is pending or the source rectangle is already gone.
        /// </summary>
        private static void CommitRegionTransfer(Document doc, Database db, ObjectId targetFrameId)
        {
            if (_pendingRegionTransfer == null || _pendingRegionTransfer.SourceRectId == ObjectId.Null)
                return;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var sourceRect = tr.GetObject(_pendingRegionTransfer.SourceRectId, OpenMode.ForRead, false) as Polyline;
                if (sourceRect == null || sourceRect.IsErased)
                {
                    _pendingRegionTransfer = null;
                    return;
                }

                var frameRefEdit = (BlockReference)tr.GetObject(targetFrameId, OpenMode.ForRead);
                // The inverse block transform maps world points into the frame definition's local
                // units.
                var worldToLocal = frameRefEdit.BlockTransform.Inverse();

                var frameDef = (BlockTableRecord)tr.GetObject(frameRefEdit.BlockTableRecord, OpenMode.ForWrite);

                // 读取缩放系数
                double scale = SheetInfoHelper.GetScaleFromBlockName(frameDef.Name);
                if (scale <= 0) scale = 100; // 默认1:100

                // 顶点从WCS转到目标块局部坐标，再切换到“非缩放”坐标（除以块比例）

                var localPts = new List<Point3d>();
                for (int i = 0; i < sourceRect.NumberOfVertices; i++)
                {
                    // GetPoint3dAt gives the world positions of the vertices of the model-space
                    // rectangle.
                    localPts.Add(sourceRect.GetPoint3dAt(i));
                }

                var localUnscaled = localPts.Select(pt => pt.TransformBy(worldToLocal)).ToList();

                // For example, a local minimum X of 4200 with scale 100 is stored as 42.
                // ExtractTextFromRegion later multiplies by the reference's X scale to get back to
                // world size.
                double minX = localUnscaled.Min(p => p.X) / scale;
                double minY = localUnscaled.Min(p => p.Y) / scale;
                double maxX = localUnscaled.Max(p => p.X) / scale;
                double maxY = localUnscaled.Max(p => p.Y) / scale;

                var relativeRegion = new[] { minX, minY, maxX, maxY };

                // 先删除目标图框内旧的同类型矩形，保证一个图框里只保留一份最新区域，
                // 这样区域标注的落盘和提取始终围绕同一个测量框工作。
                var toErase = new List<ObjectId>();
                // Old rectangles are erased before the new polyline is appended. If it were the
                // other way round, the new one, which is on the same layer, would be collected and
                // erased as well.
                foreach (ObjectId objId in frameDef)
                {
                    try
                    {
                        var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (ent is Polyline && ent.Layer == _pendingRegionTransfer.LayerName)
                        {
                            toErase.Add(objId);
                        }
                    }
                    catch { }
                }
                foreach (var objId in toErase)
                {
                    try
                    {
                        var ent = tr.GetObject(objId, OpenMode.ForWrite);
                        if (!ent.IsErased) ent.Erase(true);
                    }
                    catch { }
                }

                // 按块局部坐标在块定义内重建矩形
                var localPl = new Polyline();
                for (int i = 0; i < localUnscaled.Count; i++)
                {
                    double lx = localUnscaled[i].X / scale;
                    double ly = localUnscaled[i].Y / scale;
                    // Each vertex keeps the source's bulge and widths. The coordinates are divided
                    // and then multiplied by the same scale, so the new polyline is placed at the
                    // local point.
                    localPl.AddVertexAt(i, new Point2d(lx*scale, ly*scale), sourceRect.GetBulgeAt(i), sourceRect.GetStartWidthAt(i), sourceRect.GetEndWidthAt(i));
                }
                localPl.Closed = sourceRect.Closed;
                localPl.Layer = _pendingRegionTransfer.LayerName;
                localPl.Color = GetLayerColor(_pendingRegionTransfer.RegionType);


                frameDef.AppendEntity(localPl);

                // The new polyline must be registered with the transaction, or it would not be
                // committed with the definition.
                tr.AddNewlyCreatedDBObject(localPl, true);

                // 删除原WCS矩形，避免残留
                var rectErase = tr.GetObject(_pendingRegionTransfer.SourceRectId, OpenMode.ForWrite, false) as Entity;
                // The source is checked again for IsErased, since it lives outside the frame and
                // could have been removed separately.
                if (rectErase != null && !rectErase.IsErased)
                {
                    rectErase.Erase(true);
                }

                // 保存图框相对框线到 XDATA
                UpdateRegionXData(tr, targetFrameId, _pendingRegionTransfer.RegionType, relativeRegion);

                tr.Commit();
            }

            // 更新模板缓存
            string sheetName = string.Empty;
            // The sheet name is read in a separate transaction after the commit; it comes from the
            // block definition's name.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var frameRef = (BlockReference)tr.GetObject(targetFrameId, OpenMode.ForRead);
                sheetName = SheetInfoHelper.GetSheetNameFromBlockName(((BlockTableRecord)tr.GetObject(frameRef.BlockTableRecord, OpenMode.ForRead)).Name);
                tr.Commit();
            }

            if (!string.IsNullOrWhiteSpace(sheetName))
            {
                // The region is read back from the frame's record rather than reusing
                // relativeRegion, so the cache gets whatever the store returns.
                FrameRegionTemplateCache.SaveSingleRegion(sheetName, _pendingRegionTransfer.RegionType, GetRegionFromFrameXData(targetFrameId, _pendingRegionTransfer.RegionType));
            }

            // The pending object is kept in a local variable because the field is cleared before
            // the callback runs.
            var pendingForNotify = _pendingRegionTransfer;
            // Regen is needed so every reference of the edited definition redraws with the new
            // rectangle.
            doc.Editor.Regen();
            doc.Editor.WriteMessage($"\n已将{GetRegionLabel(pendingForNotify.RegionType)}矩形迁移写入所选图幅块（图层: {pendingForNotify.LayerName}）\n");
            _pendingRegionTransfer = null;

            pendingForNotify?.ReopenDialogAction?.Invoke();
        }

        private static double[] GetRegionFromFrameXData(ObjectId blockRefId, string regionType)
        {
            try
            {
                // The transaction comes from the reference's own database, not the active
                // document. Any failure gives null.
                var db = blockRefId.Database;
                using var tr = db.TransactionManager.StartTransaction();
                SheetInfoRecord record = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                tr.Commit();
                return regionType switch
                {
                    "Name" => record.NameRegion,
                    "Number" => record.NumberRegion,
                    "SubItem" => record.SubItemRegion,
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        // ============================================================
        // 提取文字辅助方法
        // ============================================================

        /// <summary>
        /// 检查图层是否可见（图层未关闭、未冻结）。
        /// 图层表中不存在的图层视为可见。
        /// </summary>
        private static bool IsLayerVisible(Database db, Transaction tr, string layerName, Dictionary<string, bool> cache = null)
        {
            // Answers whether the layer is neither off nor frozen. A blank name, a layer missing
            // from the table, or any read error all count as visible, so unexpected cases lean
            // toward including text. Results are stored in the optional cache.
            try
            {
                if (string.IsNullOrWhiteSpace(layerName))
                    return true;

                if (cache != null && cache.TryGetValue(layerName, out bool cachedVisible))
                    return cachedVisible;

                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                bool visible;
                if (!layerTable.Has(layerName))
                {
                    visible = true;
                }
                else
                {
                    var layerRec = (LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForRead);
                    visible = !layerRec.IsOff && !layerRec.IsFrozen;
                }

                if (cache != null)
                    cache[layerName] = visible;
                return visible;
            }
            catch
            {
                return true; // 读取失败时保守视为可见
            }
        }

        /// <summary>
        /// 判断块参照是否来自外部参照（附着或覆盖）。外部参照是独立图纸，提取时跳过。
        /// </summary>
        private static bool IsXrefBlockReference(BlockReference bref, Transaction tr)
        {
            // Returns true for both attached and overlaid external references. A failure to open
            // the definition counts as not an xref, so the reference would still be walked.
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
        /// Recursively collects text from one block reference and its nested references, using the
        /// accumulated transform to map definition-local positions into world space. Xrefs and
        /// invisible layers are skipped at every level. Each error is swallowed at the entity,
        /// attribute or reference level, so one bad object does not stop the walk.
        /// </summary>
        private static void ExtractTextFromBlockRefDeep(
            BlockReference bref,
            Matrix3d parentTransform,
            Transaction tr,
            double wx1,
            double wy1,
            double wx2,
            double wy2,
            List<string> texts,
            HashSet<string> processedBlocks,
            string regionType,
            Dictionary<string, bool> layerVisibleCache = null)
        {
            try
            {
                if (IsXrefBlockReference(bref, tr))
                    return;
                if (!IsLayerVisible(bref.Database, tr, bref.Layer, layerVisibleCache))
                    return;
                // 使用块参照的ObjectId与父级变换的字符串表示来防止处理同一个块参照多次
                string blockRefIdStr = bref.ObjectId.ToString() + "|" + parentTransform.ToString();
                if (processedBlocks.Contains(blockRefIdStr))
                    return; // 已处理过这个块参照，跳过以防止无限递归
                processedBlocks.Add(blockRefIdStr);

                var bt = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead);
                // This maps the definition of bref to world space; the nested call receives it as
                // that child's parent transform.
                var blockTransform = bref.BlockTransform.PreMultiplyBy(parentTransform);

                // 遍历块参照中的所有对象
                foreach (ObjectId id in bt)
                {
                    try
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                            continue;
                        // Each entity's own layer is checked as well, so text on an off or frozen
                        // layer is left out even inside a visible block.
                        if (!IsLayerVisible(bref.Database, tr, ent.Layer, layerVisibleCache))
                            continue;

                        if (ent is DBText dbText)
                        {
                            AddTextIfInside(dbText.Position.TransformBy(blockTransform), dbText.TextString, wx1, wy1, wx2, wy2, texts, regionType);
                        }
                        else if (ent is MText mText)
                        {
                            AddTextIfInside(mText.Location.TransformBy(blockTransform), mText.Contents, wx1, wy1, wx2, wy2, texts, regionType);
                        }
                        else if (ent is BlockReference nestedBlockRef)
                        {
                            // XREF参照嵌套在图元块内部时跳过
                            if (IsXrefBlockReference(nestedBlockRef, tr))
                                continue;
                            // 只处理图层可见的块参照
                            if (!IsLayerVisible(nestedBlockRef.Database, tr, nestedBlockRef.Layer, layerVisibleCache))
                                continue;
                            // 递归处理嵌套块 - 传递当前块的变换
                            ExtractTextFromBlockRefDeep(nestedBlockRef, blockTransform, tr, wx1, wy1, wx2, wy2, texts, processedBlocks, regionType, layerVisibleCache);
                        }
                    }
                    catch { } // 忽略访问错误
                }

                // 还需要遍历块的属性（Attributes）
                foreach (ObjectId attRefId in bref.AttributeCollection)
                {
                    try
                    {
                        if (!(tr.GetObject(attRefId, OpenMode.ForRead) is AttributeReference attRef))
                            continue;
                        // Invisible attributes are skipped, which matches what is shown on screen.
                        if (attRef.Invisible)
                            continue;
                        if (!IsLayerVisible(bref.Database, tr, attRef.Layer, layerVisibleCache))
                            continue;

                        if (string.IsNullOrWhiteSpace(attRef.TextString))
                            continue;

                        // Attribute positions are already in the coordinate system of the space
                        // that holds the reference, so only the parent transform is applied, not
                        // the block transform.
                        AddTextIfInside(attRef.Position.TransformBy(parentTransform), attRef.TextString, wx1, wy1, wx2, wy2, texts, regionType);
                    }
                    catch { } // 忽略访问错误
                }
            }
            catch { } // 忽略访问错误
        }

        /// <summary>
        /// Holds the state of one in-progress RECTANG transfer. It is created by
        /// DrawRegionRectToSelectedFrame, filled in with the captured rectangle by
        /// OnDocumentCommandEnded, and read by CommitRegionTransfer.
        /// </summary>
        private sealed class PendingRegionTransfer
        {
            public string RegionType { get; set; }
            public string LayerName { get; set; }
            /// <summary>
            /// Starts as null and is set once phase one has found and re-layered the rectangle.
            /// CommitRegionTransfer returns without writing while it is still null.
            /// </summary>
            public ObjectId SourceRectId { get; set; } = ObjectId.Null;
            /// <summary>
            /// Any polyline whose handle value is at least this number was created after the flow
            /// started.
            /// </summary>
            public long StartHandseed { get; set; }
            /// <summary>
            /// Optional callback invoked once the transfer finishes or is cancelled. It runs after
            /// the pending field has been cleared.
            /// </summary>
            public Action ReopenDialogAction { get; set; }
        }
    }
}
