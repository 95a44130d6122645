/*
 * Provides the add-in's drawing-sheet commands: inserting a scaled standard frame, recolouring
 * info layers, recognising existing frames, marking title regions, and opening the split, region
 * and print windows. InsertSheet runs in a fixed order: it reads the dialog, asks for a point,
 * then uses three committed transactions for layers, block definitions and the block reference,
 * and finally applies the region template. RunSmartRecognize scans the spaces read-only into
 * candidates, sorts them by area, removes nested duplicates and builds one result row per
 * survivor. It then inserts each survivor while the progress window shows the counts. The static
 * fields are shared by every command call and document in the session.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        /// <summary>
        /// InsertSheet creates both frame layers if missing and forces them non-plottable; the
        /// frame rectangle, label text and block reference are all put on the non-print layer.
        /// </summary>
        private const string PrintFrameLayerName = "AI打印图框";
        private const string NonPrintFrameLayerName = "AI打印图框_非打印";
        private const string ExternalXrefBindFolderName = "ExternalXrefBinder";
        private const string ExternalXrefBindDllName = "CadXrefBinder.dll";
        private const string ExternalXrefBindCommand = "XREFBINDSAVES";
        /// <summary>
        /// Static, so the flag persists across commands and documents for the whole session; it
        /// starts false.
        /// </summary>
        private static bool _externalXrefBindResolverInstalled = false;
        /// <summary>
        /// Static cache that starts as null, so any reader has to cope with it not yet being
        /// filled.
        /// </summary>
        private static List<SheetSize> _smartRecognizeSheetSizeCache = null;

        /// <summary>
        /// Wraps the text in newlines on the active editor; with no active document the
        /// null-conditional makes it a silent no-op, so calling it from a catch block cannot throw
        /// again for that reason.
        /// </summary>
        private static void Echo(string text)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\n" + text + "\n");
        }

        /// <summary>
        /// 修复 AI 图纸信息信息块中的图层颜色。
        /// </summary>
        [CommandMethod("AIBT_FIX_REGION_LAYER_COLOR")]
        public void FixRegionLayerColor()
        {
            // Any failure, including a null active document at doc.Database, is caught and echoed
            // instead of escaping to AutoCAD.
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;

                // Only these three fixed layer names are touched; names absent from the drawing
                // are skipped, so the reported count covers only layers that exist.
                string[] infoLayers = new[] {
                    "AI-图框信息-图名", "AI-图框信息-图号", "AI-图框信息-子项"
                };

                // All three edits share one transaction, so if anything throws before Commit the
                // transaction is disposed uncommitted and none of the changes apply.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    int changed = 0;

                    foreach (string name in infoLayers)
                    {
                        if (!lt.Has(name)) continue;
                        var layer = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                        // Besides taking colour 250, each info layer is made non-plottable, so its
                        // contents never print.
                        layer.IsPlottable = false;
                        // 颜色 250 (AutoCAD Index 250)
                        layer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 250);
                        // For example, if only the 图名 and 图号 layers exist, the message reports 2.
                        changed++;
                    }
                    tr.Commit();
                    ed.WriteMessage($"\n[AI 批量打印] 已将 {changed} 个信息图层更新为 250 号色。\n");
                }
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 修复信息图层颜色失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 插入标准图幅：弹出 WPF 窗口选择图幅和比例，然后在用户指定位置插入图框块。
        /// </summary>
        [CommandMethod("AIBT_INSERT_SHEET")]
        public void InsertSheet()
        {
            try
            {
                var dlg = new InsertSheetDialog();
                var result = AcApp.ShowModalWindow(dlg);
                // ShowModalWindow returns a nullable bool; cancelling, closing the window or
                // leaving no sheet selected ends the command before the drawing is touched.
                if (result != true || dlg.SelectedSheet == null)
                    return;

                var sheet = dlg.SelectedSheet;
                var scale = dlg.Scale;
                var isLandscape = dlg.IsLandscape;

                // 根据横竖屏决定长宽
                double sheetW = Math.Max(sheet.Width, sheet.Height);
                // Width is always the longer side and height the shorter, whatever order the sheet
                // stores them in; portrait is produced later by rotating the reference, not by
                // swapping these. Example: 594x841 gives sheetW 841 and sheetH 594.
                double sheetH = Math.Min(sheet.Width, sheet.Height);
                double rectW = sheetW * scale;
                // The frame is drawn at paper size times the scale: 841x594 at scale 100 gives a
                // 84100 x 59400 rectangle in drawing units.
                double rectH = sheetH * scale;

                // Replaces the listed fractions with decimals so those '/' characters, which
                // AutoCAD does not accept in block names, do not reach the block name; the label
                // text further down still uses the original sheet.Name.
                string sheetName = sheet.Name.Replace("1/8", "0.125").Replace("1/4", "0.25").Replace("3/8", "0.375")
                    .Replace("1/2", "0.5").Replace("5/8", "0.625")
                    .Replace("3/4", "0.75").Replace("7/8", "0.875");
                string safeName = sheetName;
                // The name combines the sheet name, the integer-truncated paper size and the scale
                // token, so each sheet/scale pair gets its own definition and repeated inserts of
                // the same pair reuse it.
                string blockName = "AI图框-" + safeName + "-" + ((int)sheetW) + "x" + ((int)sheetH) + "-" + ScaleToBlockToken(scale);
                Echo($"[DEBUG] safeName={safeName} blockName={blockName} isLandscape={isLandscape}");

                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;

                // 获取用户点击位置作为图框插入点
                var promptResult = ed.GetPoint("\n指定图框插入点: ");
                if (promptResult.Status != PromptStatus.OK)
                    return;

                var insertPoint3d = promptResult.Value;
                Echo("[DEBUG] 插入点已获取，开始事务...");

                // One document lock covers all three transactions and the template step that
                // follows them.
                using (doc.LockDocument())
                {
                    // 步骤1：创建图层和图块的准备工作
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // 确保图层存在
                        LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                        // The layer table is already open for write because either branch may add
                        // or change a layer; existing layers are set back to non-plottable on
                        // every insert, which overrides any manual change.
                        if (!layerTable.Has(PrintFrameLayerName))
                        {
                            LayerTableRecord printLayer = new LayerTableRecord();
                            printLayer.Name = PrintFrameLayerName;
                            printLayer.IsPlottable = false;
                            layerTable.Add(printLayer);
                            tr.AddNewlyCreatedDBObject(printLayer, true);
                        }
                        else
                        {
                            LayerTableRecord existingPrintLayer = (LayerTableRecord)tr.GetObject(layerTable[PrintFrameLayerName], OpenMode.ForWrite);
                            existingPrintLayer.IsPlottable = false;
                        }

                        if (!layerTable.Has(NonPrintFrameLayerName))
                        {
                            LayerTableRecord nonPrintLayer = new LayerTableRecord();
                            nonPrintLayer.Name = NonPrintFrameLayerName;
                            nonPrintLayer.IsPlottable = false;
                            layerTable.Add(nonPrintLayer);
                            tr.AddNewlyCreatedDBObject(nonPrintLayer, true);
                        }
                        else
                        {
                            LayerTableRecord existingNonPrintLayer = (LayerTableRecord)tr.GetObject(layerTable[NonPrintFrameLayerName], OpenMode.ForWrite);
                            existingNonPrintLayer.IsPlottable = false;
                        }

                        // Committed on its own so the two layers exist before step 2 and step 3
                        // assign them to entities by name.
                        tr.Commit();
                    }
                    Echo("[DEBUG] 图层已确认，开始创建块...");

                    // 步骤2：在新事务中创建或获取块定义
                    ObjectId blockDefId = ObjectId.Null;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // Both existence checks run while the table is open for read; UpgradeOpen
                        // comes before any Add.
                        bool hasFrameBlock = blockTable.Has(blockName);
                        // The info block name has no size or scale in it, so one info definition
                        // serves every scale of the same sheet name; its outline is drawn at
                        // unscaled paper size.
                        string infoBlockName = "AI-图框信息-" + safeName; // 信息块使用标准名称（无比例）
                        bool hasInfoBlock = blockTable.Has(infoBlockName);
                        blockTable.UpgradeOpen();

                        // An existing frame definition is reused unchanged; because its name
                        // encodes the sheet, size and scale, a matching name stands for the same
                        // geometry.
                        if (!hasFrameBlock)
                        {
                            Echo("[DEBUG] 创建新块定义...");
                            ObjectId infoBlockId = ObjectId.Null;
                            // 1. 如果信息块尚不存在，则创建它
                            if (!hasInfoBlock)
                            {
                                // The info block is only defined here and is not inserted
                                // anywhere; it holds a closed sheetW x sheetH outline whose corner
                                // is at the origin.
                                var nonPrintRec = new BlockTableRecord();
                                nonPrintRec.Name = infoBlockName;
                                nonPrintRec.Origin = Point3d.Origin;
                                blockTable.Add(nonPrintRec);
                                tr.AddNewlyCreatedDBObject(nonPrintRec, true);
                                
                                var pl = new Polyline();
                                pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                                pl.AddVertexAt(1, new Point2d(sheetW, 0), 0, 0, 0);
                                pl.AddVertexAt(2, new Point2d(sheetW, sheetH), 0, 0, 0);
                                pl.AddVertexAt(3, new Point2d(0, sheetH), 0, 0, 0);
                                pl.Closed = true;
                                pl.Layer = NonPrintFrameLayerName;
                                nonPrintRec.AppendEntity(pl);
                                tr.AddNewlyCreatedDBObject(pl, true);
                            }
                            else
                            {
                                infoBlockId = blockTable[infoBlockName];
                            }

                            // 2. 创建图框块（如果它不存在）
                            var blockRec = new BlockTableRecord();
                            blockRec.Name = blockName;
                            blockRec.Origin = Point3d.Origin;
                            // The origin and the rectangle's first vertex are both (0,0), so the
                            // insertion point becomes the frame's lower-left corner before
                            // rotation.
                            blockDefId = blockTable.Add(blockRec);
                            tr.AddNewlyCreatedDBObject(blockRec, true);
                            
                            // 3. 添加图框实体
                            var rect = new Polyline();
                            rect.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                            rect.AddVertexAt(1, new Point2d(rectW, 0), 0, 0, 0);
                            rect.AddVertexAt(2, new Point2d(rectW, rectH), 0, 0, 0);
                            rect.AddVertexAt(3, new Point2d(0, rectH), 0, 0, 0);
                            rect.Closed = true;
                            rect.Layer = NonPrintFrameLayerName;
                            blockRec.AppendEntity(rect);
                            tr.AddNewlyCreatedDBObject(rect, true);

                            // 4. 添加图名文字（放置在图框上方）
                            var nameText = new DBText();
                            // The text is 10 paper units high scaled up, and sits 5% of the frame
                            // height above it. At scale 100 with rectH 59400, the height is 1000
                            // and the baseline is at y = 59400 + 2970 = 62370.
                            double textHeight = 10.0 * scale;
                            double textMargin = rectH * 0.05;
                            // The label uses the unmodified sheet name and the scale with up to
                            // three decimals, e.g. "A1 1:100".
                            nameText.TextString = string.Format("{0} 1:{1:0.###}", sheet.Name, scale);
                            nameText.Height = textHeight;
                            nameText.Position = new Point3d(0, rectH + textMargin, 0);
                            nameText.Layer = NonPrintFrameLayerName;
                            blockRec.AppendEntity(nameText);
                            tr.AddNewlyCreatedDBObject(nameText, true);
                        }
                        else
                        {
                            blockDefId = blockTable[blockName];
                        }

                        tr.Commit();
                        Echo("[DEBUG] 事务已提交");
                    }
                    
                    Echo("[DEBUG] 插入块参照...");
                    // 步骤3：插入图块参照
                    ObjectId insertedRefId = ObjectId.Null;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // CurrentSpaceId is model space or the active layout, whichever is
                        // current, despite the variable name.
                        ObjectId modelId = db.CurrentSpaceId;
                        var model = (BlockTableRecord)tr.GetObject(modelId, OpenMode.ForWrite);
                        
                        // 创建块参照
                        var refInsert = new BlockReference(insertPoint3d.TransformBy(ed.CurrentUserCoordinateSystem), blockDefId);
                        // Reads the UCS X-axis direction from the matrix (row 0 holds cos and
                        // -sin), giving its angle in the WCS XY plane. For a UCS turned 90°, m00 =
                        // 0 and m01 = -1, so atan2(1, 0) = π/2.
                        double ucsAngle = Math.Atan2(-ed.CurrentUserCoordinateSystem[0, 1], ed.CurrentUserCoordinateSystem[0, 0]);
                        // Portrait turns the landscape-shaped block 90° clockwise. The corner
                        // (rectW, 0) moves to (0, -rectW), so the frame hangs below the pick and
                        // the picked point becomes its upper-left corner.
                        double localAngle = isLandscape ? 0 : -Math.PI / 2;
                        refInsert.Rotation = ucsAngle + localAngle;
                        refInsert.Layer = NonPrintFrameLayerName;
                        model.AppendEntity(refInsert);
                        tr.AddNewlyCreatedDBObject(refInsert, true);
                        // The id is taken before Commit and stays valid afterwards for the
                        // template step.
                        insertedRefId = refInsert.ObjectId;
                        
                        tr.Commit();
                        Echo("[DEBUG] 块参照已插入");
                    }
                    if (insertedRefId != ObjectId.Null)
                    {
                        // Runs only after the reference is committed, and is keyed by the
                        // scale-free sheet name, the same key used for the info block name.
                        FrameRegionTemplateCache.ApplyTemplateToInsertedFrame(insertedRefId, safeName);
                    }

                    Echo($"[AI 批量打印] 已插入图框: {blockName}");
                }
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 插入图幅失败: " + ex.Message);
                // The exception type and stack trace are echoed as well as the message, so the
                // failing step can be located from the command line.
                Echo("[AI 批量打印] 详细错误: " + ex.GetType().Name + " - " + ex.StackTrace);
            }
        }

        /// <summary>
        /// The table is opened for read and upgraded only when the layer is missing; the new layer
        /// keeps default properties and is not made non-plottable. The caller's transaction owns
        /// the commit.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var lr = new LayerTableRecord();
                lr.Name = layerName;
                lt.Add(lr);
                tr.AddNewlyCreatedDBObject(lr, true);
            }
        }
        /// <summary>
        /// AutoCAD 命令：扫描当前图纸，智能识别已有图框并重新插入标准块。
        /// </summary>
        [CommandMethod("AIBT_SMART_RECOGNIZE")]
        public void SmartRecognize()
        {
            try
            {
                // Starts a fresh run with no existing window and no clearing; errors are shown in
                // a message box rather than on the command line.
                RunSmartRecognize(null, false);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("智能识图失败: " + ex.Message, "智能识图");
            }
        }

        /// <summary>
        /// Pipeline: optional clearing, then restoring custom sheets, loading settings and reading
        /// layer names. Next come a read-only scan that collects candidates, sorting and nesting
        /// removal, and building result rows. Last, the progress window is shown and each surviving
        /// candidate is inserted with its counts updated live.
        /// </summary>
        private static void RunSmartRecognize(SmartRecognizeProgressWindow existingWindow, bool clearBeforeRun)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            // Only the rerun callback from the progress window passes true, so earlier recognised
            // frames are removed before the drawing is scanned again.
            if (clearBeforeRun)
            {
                ClearRecognizedFramesFromActiveDocument();
            }

            RestoreCustomSheetsForSmartRecognize();

            // Settings are reloaded and validated on every run, so changes made in the window take
            // effect on a rerun.
            var settings = SmartRecognizeSettings.Load();
            settings.EnsureValid();
            var layerNames = CollectSmartRecognizeLayerNames(db);
            var candidates = new List<RecognizedFrameCandidate>();

            // One transaction spans every scanned space and only reads; frames are inserted later,
            // one by one, through TryInsertRecognizedFrame.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layerFilter = settings.GetLayerFilter();
                foreach (var spaceInfo in EnumerateSmartRecognizeSpaces(db, tr, settings))
                {
                    foreach (ObjectId entityId in spaceInfo.Record)
                    {
                        // A failure while reading or collecting one entity skips just that entity,
                        // and the scan carries on with the rest.
                        try
                        {
                            var dbObj = tr.GetObject(entityId, OpenMode.ForRead);

                            // 1. 识别块参照
                            if (dbObj is BlockReference br)
                            {
                                if (!settings.IncludeBlocks)
                                {
                                    continue;
                                }

                                // With xref recognition on, xref references bypass the layer
                                // filter and are dropped only by ShouldSkipLayer or an invisible
                                // layer; every other block reference must pass
                                // ShouldRecognizeLayer.
                                if (settings.RecognizeExternalReferences && IsXrefBlockReference(br, tr))
                                {
                                    if (ShouldSkipLayer(br.Layer) || !IsLayerVisible(br.Database, tr, br.Layer))
                                    {
                                        continue;
                                    }
                                }
                                else if (!ShouldRecognizeLayer(br.Layer, layerFilter, settings.RecognizeExternalReferences))
                                {
                                    continue;
                                }

                                // The count taken before collection lets StampCandidateSpace tag
                                // only the candidates this entity added (there may be zero or
                                // several) with the space id, name and type.
                                int candidateStart = candidates.Count;
                                TryCollectBlockCandidate(br, tr, candidates, settings.RecognizeExternalReferences, layerFilter);
                                StampCandidateSpace(candidates, candidateStart, spaceInfo.Id, spaceInfo.Name, spaceInfo.Type);
                            }
                            else if (dbObj is Polyline pl)
                            {
                                if (!settings.IncludePolylines)
                                {
                                    continue;
                                }
                                if (!ShouldRecognizeLayer(pl.Layer, layerFilter, settings.RecognizeExternalReferences))
                                {
                                    continue;
                                }

                                int candidateStart = candidates.Count;
                                TryCollectPolylineCandidate(pl, tr, candidates);
                                StampCandidateSpace(candidates, candidateStart, spaceInfo.Id, spaceInfo.Name, spaceInfo.Type);
                            }
                        }
                        catch
                        {
                            // 跳过无法读取的实体
                        }
                    }
                }
                tr.Commit();
            }

            // 按面积排序，保留较大的
            candidates.Sort(delegate (RecognizedFrameCandidate a, RecognizedFrameCandidate b) { return b.Area.CompareTo(a.Area); });

            // 去重：如果两个候选的角点重复（比如 Polyline 和 Block 嵌套），保留较大的
            var deduped = new List<RecognizedFrameCandidate>();
            // Each candidate is compared with every kept one and dropped if it duplicates one or
            // its envelope lies inside one; since kept ones are never smaller, the inner, smaller
            // frame of a nested pair is the one removed.
            foreach (var c in candidates)
            {
                bool isDup = false;
                foreach (var d in deduped)
                {
                    // 如果 A 的外接矩形被 B 完全包含，且面积小于 B，则视为重复嵌套
                    if (IsDuplicateRecognizedFrame(c, d) || IsEnvelopeInside(c.EnvelopeMinX, c.EnvelopeMinY, c.EnvelopeMaxX, c.EnvelopeMaxY, d.EnvelopeMinX, d.EnvelopeMinY, d.EnvelopeMaxX, d.EnvelopeMaxY))
                    {
                        isDup = true;
                        break;
                    }
                }
                if (!isDup)
                    deduped.Add(c);
            }

            // One row per kept candidate in the same order, so resultItems[i] matches deduped[i]
            // in the insert loop; Index counts from 1.
            var resultItems = new List<SmartRecognizeResultItem>();
            int newItemIndex = 1;
            foreach (var c in deduped)
            {
                // Orientation comes from the corners and base angle rather than from the sheet's
                // width and height.
                bool landscape = GetBusinessLandscape(c.Corners, c.BaseAngle);
                resultItems.Add(new SmartRecognizeResultItem
                {
                    Index = newItemIndex,
                    SheetName = c.Sheet.Name,
                    Orientation = landscape ? "横向" : "竖向",
                    ScaleText = string.Format("1:{0:0.###}", c.SnappedScale),
                    SourceType = c.SourceType,
                    MatchSource = c.MatchSource,
                    AnchorText = string.Format("{0} ({1:F1},{2:F1})", c.SpaceName, c.AnchorPoint.X, c.AnchorPoint.Y),
                    ResultText = "待插入"
                });
                newItemIndex++;
            }

            var progressWindow = existingWindow;
            if (progressWindow == null)
            {
                // The rerun delegate passes this same window back in with clearing on, so a rerun
                // replaces the rows in place instead of opening a second window.
                progressWindow = new SmartRecognizeProgressWindow(resultItems, settings, layerNames, delegate (SmartRecognizeProgressWindow w) { RunSmartRecognize(w, true); });
                progressWindow.Show();
            }
            else
            {
                progressWindow.ReplaceItems(resultItems);
                progressWindow.Show();
            }

            if (deduped.Count == 0)
            {
                // Even when nothing survives deduplication, the window is finished with the raw
                // candidate count so the user sees how many were found.
                progressWindow.Finish(candidates.Count, 0, 0, 0, 0);
                return;
            }

            int inserted = 0;
            int duplicates = 0;
            int failures = 0;
            // Argument order: raw count, kept count, inserted, already existing, failed, processed
            // so far, total.
            progressWindow.UpdateSummary(candidates.Count, deduped.Count, inserted, duplicates, failures, 0, deduped.Count);

            for (int i = 0; i < deduped.Count; i++)
            {
                var candidate = deduped[i];
                resultItems[i].ResultText = string.Format("处理中 {0}/{1}", i + 1, deduped.Count);
                progressWindow.UpdateSummary(candidates.Count, deduped.Count, inserted, duplicates, failures, i, deduped.Count);
                string message;
                ObjectId insertedFrameId;
                // Each candidate is inserted on its own; a failure is counted and the loop moves
                // on to the next.
                bool success = TryInsertRecognizedFrame(candidate, out message, out insertedFrameId);
                if (success)
                {
                    resultItems[i].InsertedFrameId = insertedFrameId;
                    // A success whose message starts with this prefix means the frame already
                    // existed; it counts as a duplicate but its frame id is still stored. Three
                    // kept candidates with one new, one existing and one failure give 1, 1, 1.
                    if (message.StartsWith("跳过重复:"))
                    {
                        duplicates++;
                        resultItems[i].ResultText = "已存在";
                    }
                    else
                    {
                        inserted++;
                        resultItems[i].ResultText = "已插入";
                    }
                }
                else
                {
                    failures++;
                    resultItems[i].ResultText = "插入失败";
                }

                progressWindow.UpdateSummary(candidates.Count, deduped.Count, inserted, duplicates, failures, i + 1, deduped.Count);
            }

            progressWindow.Finish(candidates.Count, deduped.Count, inserted, duplicates, failures);
        }

        [CommandMethod("AIBT_SET_SHEET_INFO")]
        public void SetSheetInfo()
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;

                var options = new PromptEntityOptions("\n点选图框块: ");
                options.SetRejectMessage("\n请选择一个 AI 图框块。");
                // Any block reference can be picked, not only frame blocks; the reject message
                // appears only when another entity type is chosen.
                options.AddAllowedClass(typeof(BlockReference), true);
                var result = ed.GetEntity(options);
                if (result.Status != PromptStatus.OK) return;

                ObjectId frameRefId;
                double scale;
                SheetInfoRecord current;
                // The scale read from the block definition overwrites the stored record's Scale,
                // and the transaction ends before the modal dialog opens, so no objects stay open
                // while it runs.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var refObj = (BlockReference)tr.GetObject(result.ObjectId, OpenMode.ForRead);
                    frameRefId = refObj.ObjectId;
                    var blkObj = (BlockTableRecord)tr.GetObject(refObj.BlockTableRecord, OpenMode.ForRead);
                    scale = SheetInfoHelper.GetScaleFromFrameBlock(blkObj, tr);
                    current = SheetInfoStore.GetFromBlockRef(result.ObjectId, tr);
                    current.Scale = scale;
                    tr.Commit();
                }

                var dlg = new SheetInfoDialog(frameRefId, scale, current);
                AcApp.ShowModalWindow(dlg);
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 设置图名图号失败: " + ex.Message);
            }
        }

        [CommandMethod("AIBT_DRAW_NAME_REGION")]
        public void DrawNameRegion()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // Uses the same pick as the other region commands; only the region key passed to
            // DrawRegionRect differs.
            var options = new PromptEntityOptions("\n点选图框块: ");
            options.SetRejectMessage("\n请选择一个 AI 图框块。");
            options.AddAllowedClass(typeof(BlockReference), true);
            var result = ed.GetEntity(options);
            if (result.Status != PromptStatus.OK) return;

            // "Name" selects the title region; the returned text is echoed whether the call
            // succeeded or not.
            string msg = InfoBlockManager.DrawRegionRect(result.ObjectId, "Name");
            ed.WriteMessage("\n" + msg);
        }

        [CommandMethod("AIBT_DRAW_NUMBER_REGION")]
        public void DrawNumberRegion()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            var options = new PromptEntityOptions("\n点选图框块: ");
            options.SetRejectMessage("\n请选择一个 AI 图框块。");
            options.AddAllowedClass(typeof(BlockReference), true);
            var result = ed.GetEntity(options);
            if (result.Status != PromptStatus.OK) return;

            // Same as the name region command, but with the "Number" key.
            string msg = InfoBlockManager.DrawRegionRect(result.ObjectId, "Number");
            ed.WriteMessage("\n" + msg);
        }

        [CommandMethod("AIBT_DRAW_SUBITEM_REGION")]
        public void DrawSubItemRegion()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            var options = new PromptEntityOptions("\n点选图框块: ");
            options.SetRejectMessage("\n请选择一个 AI 图框块。");
            options.AddAllowedClass(typeof(BlockReference), true);
            var result = ed.GetEntity(options);
            if (result.Status != PromptStatus.OK) return;

            // Same again, with the "SubItem" key.
            string msg = InfoBlockManager.DrawRegionRect(result.ObjectId, "SubItem");
            ed.WriteMessage("\n" + msg);
        }

        [CommandMethod("AIBT_BOX_REGION")]
        public void ShowRegionBoxDialog()
        {
            try
            {
                var dialog = new RegionBoxDialog();
                // Modeless, so the command returns at once and the user can keep working in the
                // drawing while the panel stays open.
                AcApp.ShowModelessWindow(dialog);
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 打开框选图名图号面板失败: " + ex.Message);
            }
        }
        // ─── 图纸拆分 ────────────────────────────────────────────────────────────

        /// <summary>
        /// AIBT_SPLIT_DRAWING：拆分图纸功能入口
        /// </summary>
        [CommandMethod("AIBT_SPLIT_DRAWING")]
        public void SplitDrawing()
        {
            Echo("[AI 批量打印] 图纸拆分：功能入口已创建。");
        }

        /// <summary>
        /// CommandFlags.Session runs the command in the application context rather than inside one
        /// document's command context.
        /// </summary>
        [CommandMethod("AIBT_MULTI_FILE_SPLIT", CommandFlags.Session)]
        public void MultiFileSplit()
        {
            try
            {
                var dialog = new MultiFileSplitDialog();
                // Opened modeless, so the split window stays available after the command returns.
                AcApp.ShowModelessWindow(dialog);
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 批量拆分文件失败: " + ex.Message);
            }
        }

        [CommandMethod("AIBT_BATCH_PRINT")]
        public void BatchPrint()
        {
            try
            {
                // The scope covers model space and every layout together.
                OpenBatchPrintDialog(BatchPrintScope.AllModelAndLayouts);
            }
            catch (System.Exception ex)
            {
                // ToString includes the type, message and stack trace; the inner exception is
                // appended because it often holds the real cause.
                var msg = ex.ToString();
                if (ex.InnerException != null)
                    msg += " | Inner: " + ex.InnerException.ToString();
                Echo("[AI 批量打印] 批量打印失败: " + msg);
            }
        }
    }
}
