/*
 * Drives the frame-info dialog that edits one SheetInfoRecord for a given frame block reference at
 * a given scale. Each pick button minimizes the dialog, lets the user drag a window, maps it into
 * the frame's unscaled local coordinates, redraws a non-plotting rectangle for that field inside
 * the frame's block definition, and reads the field text through InfoBlockManager. OK, and any
 * close other than Cancel, stores the record on the block reference and hands the regions to
 * FrameRegionTemplateCache under the sheet size. Picks write into the shared record and commit
 * their rectangles at once, so Cancel only skips the final save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    public partial class SheetInfoDialog : Window
    {
        /// <summary>
        /// The frame whose record is edited; picks open it in the active document's transaction, so
        /// it must belong to the active drawing.
        /// </summary>
        private readonly ObjectId _blockRefId;
        /// <summary>
        /// Drawing units per unit of the frame's unscaled layout: picked offsets are divided by it
        /// and the rectangle is multiplied back by it, so zero would give infinite or NaN regions.
        /// </summary>
        private readonly double _currentScale;
        /// <summary>
        /// Changed in place by every pick, so the caller's object keeps those edits even if the
        /// dialog is cancelled.
        /// </summary>
        private readonly SheetInfoRecord _record;
        /// <summary>
        /// Passed by ref to PickRegionText, which erases any live object the id refers to and
        /// resets the id to Null before drawing.
        /// </summary>
        private ObjectId _nameMarkerId = ObjectId.Null;
        private ObjectId _numberMarkerId = ObjectId.Null;
        private ObjectId _subItemMarkerId = ObjectId.Null;

        private readonly Dictionary<string, List<ObjectId>> _infoBlockLines = new Dictionary<string, List<ObjectId>>();

        /// <summary>
        /// Flattens MText markup to bare text. Paragraph breaks and newlines become spaces, font
        /// codes and height, width, colour and similar codes up to their semicolon are stripped,
        /// underline, overline and strike toggles and braces are dropped, and then all whitespace
        /// is removed, so {\fArial;A\PB} becomes AB. Blank input gives an empty string.
        /// </summary>
        private static string NormalizeCadText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string s = text.Replace("\\P", " ").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[fF][^;]*;", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[HhWwCcAaTtQq][^;]*;", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[LlOoKk]", "");
            s = s.Replace("{", "").Replace("}", "");
            // This removes every whitespace run rather than collapsing it, so words split by a
            // paragraph break end up joined.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "");

            return s.Trim();
        }
        /// <summary>
        /// True only after OK; a title-bar close leaves it false even though OnClosing still saves
        /// the record.
        /// </summary>
        public bool Confirmed { get; private set; }
        private bool _skipAutoSaveOnClose;

        // ===== 构造 =====
        public SheetInfoDialog(ObjectId blockRefId, double scale, SheetInfoRecord record)
        {
            // InitializeComponent must run first because RefreshUI writes to the named TextBlocks
            // it creates; the sheet size is filled in before the first display.
            InitializeComponent();
            _blockRefId = blockRefId;
            _currentScale = scale;
            _record = record;
            EnsureRecordSheetInfo();
            RefreshUI();
        }

        /// <summary>
        /// Fills a blank SheetSize with the second dash-separated part of the frame's block name,
        /// so a block named X-A1-841x594-100 gives A1. A SheetSize that is already set is never
        /// refreshed, and any error is swallowed, leaving it blank.
        /// </summary>
        private void EnsureRecordSheetInfo()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_record.SheetSize))
                    return;

                using (var tr = _blockRefId.Database.TransactionManager.StartTransaction())
                {
                    var br = tr.GetObject(_blockRefId, OpenMode.ForRead) as BlockReference;
                    if (br != null)
                    {
                        var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        _record.SheetSize = SheetInfoHelper.GetSheetNameFromBlockName(btr.Name);
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves in a fixed order: the sheet size first, because the template cache is keyed by it,
        /// then the scale, the block reference's data, the template regions and the sync across
        /// frames of that size. With fromAutoClose set, both the success message and the error box
        /// are suppressed, so a failed save on close is silent.
        /// </summary>
        private void PersistRecord(bool fromAutoClose)
        {
            try
            {
                EnsureRecordSheetInfo();
                _record.Scale = _currentScale;
                SheetInfoStore.SetToBlockRef(_blockRefId, _record, _currentScale);
                FrameRegionTemplateCache.SaveTemplateRegions(_record.SheetSize, _record.NameRegion, _record.NumberRegion, _record.SubItemRegion);
                FrameRegionTemplateCache.SyncTemplateToExistingFrames(_blockRefId.Database, _record.SheetSize);
                if (!fromAutoClose)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        $"\n[图框信息已保存到块定义] {_record.DrawingNo} {_record.DrawingName} (图幅 {_record.SheetSize}, 比例 1:{_currentScale})");
                }
            }
            catch (System.Exception ex)
            {
                if (!fromAutoClose)
                {
                    MessageBox.Show("保存失败: " + ex.Message, "警告");
                }
            }
        }

        // ===== UI 刷新 =====
        private void RefreshUI()
        {
            // A blank field shows a grey placeholder instead of an empty line.
            SetText(NameText, _record.DrawingName, "未选择");
            SetText(NumberText, _record.DrawingNo, "未选择");
            SetText(SubItemText, _record.SubItem, "未选择");
        }

        private static void SetText(TextBlock tb, string val, string placeholder)
        {
            tb.Text = string.IsNullOrWhiteSpace(val) ? placeholder : val;
            tb.Foreground = string.IsNullOrWhiteSpace(val) ? Brushes.Gray : Brushes.Black;
        }

        // ===== 图名 =====
        private void BtnPickName_Click(object sender, RoutedEventArgs e)
        {
            var result = PickRegionText("框选图名区域", ref _nameMarkerId);
            // A null result, from a cancelled prompt or an error, leaves the record untouched;
            // otherwise the text and the region are replaced together.
            if (result != null)
            {
                _record.DrawingName = result.Text;
                _record.NameRegion = result.Coords;
                RefreshUI();
            }
        }

        // ===== 图号 =====
        private void BtnPickNumber_Click(object sender, RoutedEventArgs e)
        {
            var result = PickRegionText("框选图号区域", ref _numberMarkerId);
            if (result != null)
            {
                _record.DrawingNo = result.Text;
                _record.NumberRegion = result.Coords;
                RefreshUI();
            }
        }

        // ===== 子项 =====
        private void BtnPickSubItem_Click(object sender, RoutedEventArgs e)
        {
            var result = PickRegionText("框选子项区域", ref _subItemMarkerId);
            if (result != null)
            {
                _record.SubItem = result.Text;
                _record.SubItemRegion = result.Coords;
                RefreshUI();
            }
        }

        // ===== 通用框选区域拾取 =====
        private PickResult PickRegionText(string prompt, ref ObjectId markerId)
        {
            // Minimized so the drawing can be reached for picking; the finally block restores and
            // activates the dialog on every exit, including the early returns after a cancelled
            // prompt.
            WindowState = WindowState.Minimized;
            PickResult result = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;

                // Stays null unless the transaction below completes, which is also the only path
                // that builds a result.
                double[] coords = null;

                // 1. 获取第一个角点
                var ppr1 = ed.GetPoint($"\n{prompt} - 指定第一个角点: ");
                if (ppr1.Status != PromptStatus.OK) return null;

                // Anchoring the corner prompt at the first point lets the user drag a rectangle
                // from it.
                var pco = new PromptCornerOptions($"\n{prompt} - 指定对角点: ", ppr1.Value);
                var ppr2 = ed.GetCorner(pco);
                if (ppr2.Status != PromptStatus.OK) return null;

                var p1 = ppr1.Value;
                var p2 = ppr2.Value;

                // 2. 执行窗口选择
                // AutoCAD 的 SelectWindow 只在当前 UCS 下判断区域，GetPoint/GetCorner 返回的正是当前 UCS 坐标
                // 因此直接用 UCS 坐标框选，另将其转换到 WCS 供下面的图框局部坐标映射使用
                var ucsMatrix = ed.CurrentUserCoordinateSystem;
                var p1Ucs = p1;
                var p2Ucs = p2;
                p1 = p1.TransformBy(ucsMatrix);
                p2 = p2.TransformBy(ucsMatrix);

                // 执行框选选择（不设置过滤，让 SelectWindow 自动使用当前 UCS 判断区域）
                ed.SelectWindow(p1Ucs, p2Ucs);

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var br = (BlockReference)tr.GetObject(_blockRefId, OpenMode.ForRead);
                    // The definition is opened for write, so the rectangle drawn below appears in
                    // every reference to this frame block, not only in the picked one.
                    var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite);

                    // 立即清理可能存在的瞬时标记对象
                    if (!markerId.IsNull)
                    {
                        try
                        {
                            // Opening with openErased set to true avoids an exception when the
                            // marker is already erased; any other failure is ignored and the id is
                            // cleared anyway.
                            var oldMarker = tr.GetObject(markerId, OpenMode.ForWrite, false, true);
                            if (oldMarker != null && !oldMarker.IsErased)
                            {
                                oldMarker.Erase();
                            }
                        }
                        catch { }
                        markerId = ObjectId.Null;
                    }

                    // 将框选四角坐标转换到图框块 1:1 的局部坐标系下
                    var blockPos = br.Position;
                    // The offsets are rotated by minus the block rotation and divided by the
                    // scale and the reference's own scale, which undoes the insertion: insertion (1000,500), rotation 0, scale
                    // 100 and corners (1100,520)-(1300,540) give (1,0.2)-(3,0.4).
                    double blockRot = br.Rotation;
                    double cosR = Math.Cos(blockRot);
                    double sinR = Math.Sin(blockRot);

                    // 转换框选四角顶点
                    double dx1 = p1.X - blockPos.X;
                    double dy1 = p1.Y - blockPos.Y;
                    double dx2 = p2.X - blockPos.X;
                    double dy2 = p2.Y - blockPos.Y;

                    // At a rotation of 90 degrees cos is 0 and sin is 1, so an offset of (100,20)
                    // at scale 100 maps to (0.2,-1).
                    double localScale = _currentScale * br.ScaleFactors.X;
                    double sel1_1maps_x = (dx1 * cosR + dy1 * sinR) / localScale;
                    double sel1_1maps_y = (-dx1 * sinR + dy1 * cosR) / localScale;

                    double sel2_1maps_x = (dx2 * cosR + dy2 * sinR) / localScale;
                    double sel2_1maps_y = (-dx2 * sinR + dy2 * cosR) / localScale;

                    // Min and max are taken again because rotation can swap which corner is
                    // smaller; the 90 degree case flips the sign of y.
                    coords = new double[]
                    {
                        Math.Min(sel1_1maps_x, sel2_1maps_x),
                        Math.Min(sel1_1maps_y, sel2_1maps_y),
                        Math.Max(sel1_1maps_x, sel2_1maps_x),
                        Math.Max(sel1_1maps_y, sel2_1maps_y)
                    };

                    // 3. 在图框块内绘制选区矩形线框
                    var regLayer = GetRegionLayer(prompt);

                    // 确保图层存在并设置为 PLOT=0 (不打印)
                    EnsureLayer(tr, db, regLayer);

                    // 清理该图层下已有的旧矩形线框
                    int deletedOldLines = 0;
                    // Every entity on this field's layer in the definition is erased, so each
                    // field keeps at most one rectangle. The ids are gathered first and erased in
                    // a second pass so the definition is not changed while it is being enumerated.
                    var idsToDelete = new System.Collections.Generic.List<ObjectId>();
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent != null && ent.Layer == regLayer)
                            {
                                idsToDelete.Add(id);
                            }
                        }
                        catch { }
                    }

                    foreach (ObjectId idToDel in idsToDelete)
                    {
                        try
                        {
                            var ent = tr.GetObject(idToDel, OpenMode.ForWrite);
                            if (ent != null && !ent.IsErased)
                            {
                                ent.Erase(true);
                                deletedOldLines++;
                            }
                        }
                        catch (System.Exception delEx)
                        {
                            // A failed erase is reported but does not stop the pick.
                            ed.WriteMessage($"\n[删除线失败] {delEx.Message}");
                        }
                    }

                    // 将框选的 WCS 坐标直接映射到图框局部坐标系 (1:1 mapping)
                    double localMinX = coords[0] * _currentScale;
                    // Multiplying back by the scale gives the rectangle in the definition's units;
                    // the example above becomes (100,20)-(300,40).
                    double localMinY = coords[1] * _currentScale;
                    double localMaxX = coords[2] * _currentScale;
                    double localMaxY = coords[3] * _currentScale;

                    // Four closed vertices with zero width and bulge trace the axis-aligned
                    // rectangle counter-clockwise from the lower-left corner.
                    var newPoly = new Polyline();
                    // 1:1 直接绘制
                    newPoly.AddVertexAt(0, new Point2d(localMinX, localMinY), 0, 0, 0);
                    newPoly.AddVertexAt(1, new Point2d(localMaxX, localMinY), 0, 0, 0);
                    newPoly.AddVertexAt(2, new Point2d(localMaxX, localMaxY), 0, 0, 0);
                    newPoly.AddVertexAt(3, new Point2d(localMinX, localMaxY), 0, 0, 0);
                    newPoly.Closed = true;
                    newPoly.Layer = regLayer;
                    // 使用 ByLayer (256) 严格受图层颜色控制，这样用户在图框信息编辑时选中线框，图层颜色会自动变白，退出编辑时选框随图名/图号区域自动隐藏
                    newPoly.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);

                    btr.AppendEntity(newPoly);
                    // The new entity must be registered with the transaction to be kept on commit.
                    tr.AddNewlyCreatedDBObject(newPoly, true);

                    ed.WriteMessage($"\n[图框块] {prompt}矩形已绘制到图框块 (图层: {regLayer}) [1:1=({coords[0]:F2},{coords[1]:F2})-({coords[2]:F2},{coords[3]:F2}) scaled=({localMinX:F2},{localMinY:F2})-({localMaxX:F2},{localMaxY:F2})]");

                    // Committed before extraction, so the new rectangle is already in the
                    // definition when ExtractTextFromInfoBlock reads it.
                    tr.Commit();
                }

                // 5. 提取闭环框及跨线断线区域内的文字
                string propName = prompt.Contains("图名") ? "Name" : (prompt.Contains("图号") ? "Number" : (prompt.Contains("子项") ? "SubItem" : ""));
                string extractedText = string.IsNullOrWhiteSpace(propName) ? "" : InfoBlockManager.ExtractTextFromInfoBlock(_blockRefId, propName);

                // When no text is found, the placeholder itself becomes the result, and the button
                // handler stores it in the record as the field's value.
                result = new PickResult
                {
                    Text = string.IsNullOrWhiteSpace(extractedText) ? "(未识别到文字)" : extractedText,
                    Coords = coords
                };

                // Regenerates the drawing so references to the edited definition are redrawn.
                doc.Editor.Regen();
            }
            catch (System.Exception ex)
            {
                // The null check covers the case where no document is active when the error is
                // reported.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n框选失败: {ex.Message}");
            }
            finally
            {
                WindowState = WindowState.Normal;
                Activate();
            }
            return result;
        }

        /// <summary>
        /// Maps the prompt to a per-field layer by keyword, checked in the same order as the field
        /// name, and falls back to a shared layer.
        /// </summary>
        private string GetRegionLayer(string prompt)
        {
            if (prompt.Contains("图名")) return "AI-图框信息-图名";
            if (prompt.Contains("图号")) return "AI-图框信息-图号";
            if (prompt.Contains("子项")) return "AI-图框信息-子项";
            return "AI-图框信息";
        }

        /// <summary>
        /// Creates the layer as non-plotting with colour 250 if it is missing. An existing layer is
        /// reset to those values on every pick, overriding any user changes. The table is upgraded
        /// to write only when a layer must be added.
        /// </summary>
        private void EnsureLayer(Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, string layerName)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var ltr = new LayerTableRecord
                {
                    Name = layerName,
                    IsPlottable = false, // PLOT=0
                    // 使用非常浅的灰色 (250)，既能看到，又不会干扰打印
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 250)
                };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
            else
            {
                var ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                ltr.IsPlottable = false;
                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 250);
            }
        }

        // ===== 确定 =====
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Saves with messages shown; Close then runs OnClosing, which saves again quietly
            // because the skip flag is still false.
            PersistRecord(false);
            Confirmed = true;
            Close();
        }

        // ===== 取消 =====
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The flag must be set before Close so that OnClosing skips saving; rectangles and
            // record edits from earlier picks remain.
            _skipAutoSaveOnClose = true;
            Confirmed = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Reached for OK and for title-bar closes; only Cancel sets the flag.
            if (!_skipAutoSaveOnClose)
                PersistRecord(true);
            base.OnClosing(e);
        }

        // ===== 辅助类 =====
        private class PickResult
        {
            /// <summary>
            /// Text holds the extracted value or the placeholder; Coords holds minX, minY, maxX and
            /// maxY in the frame's unscaled local coordinates.
            /// </summary>
            public string Text;
            public double[] Coords;
        }
    }
}
