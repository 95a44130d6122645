/*
 * A WPF dialog lets the user box-select the drawing-name, drawing-number and sub-item areas of one
 * frame block reference in the active AutoCAD document. For each area it records the text found
 * and the region in the block's unscaled local coordinates. Each pick converts the corners from
 * UCS through WCS into block-local values, replaces the earlier rectangle on that kind's
 * non-plotting layer inside the block definition, and then reads the text back. The
 * SheetInfoRecord passed in is shared with the caller and changed in place. It is written to the
 * block reference and to the per-sheet-size region template when the dialog closes, except through
 * Cancel. SheetInfoHelper parses dash-separated block names for the sheet size and the scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    public partial class SheetInfoDialog : Window
    {
        private readonly ObjectId _blockRefId;
        /// <summary>
        /// Used to divide WCS offsets into local region units and to multiply them back when
        /// drawing; a zero here would make every region coordinate infinite or NaN.
        /// </summary>
        private readonly double _currentScale;
        /// <summary>
        /// Shared with the caller: each pick changes it at once, so the caller sees the edits even
        /// when nothing is saved.
        /// </summary>
        private readonly SheetInfoRecord _record;
        /// <summary>
        /// Set only by Cancel, so that OnClosing skips the silent save.
        /// </summary>
        private bool _skipAutoSaveOnClose;
        private ObjectId _nameMarkerId = ObjectId.Null;
        private ObjectId _numberMarkerId = ObjectId.Null;
        private ObjectId _subItemMarkerId = ObjectId.Null;

        private readonly Dictionary<string, List<ObjectId>> _infoBlockLines =
            new Dictionary<string, List<ObjectId>>();

        /// <summary>
        /// True only after OK; Cancel sets it false, and any other close leaves the default false.
        /// </summary>
        public bool Confirmed { get; private set; }

        private static string NormalizeCadText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string normalized = text
                .Replace("\\P", " ")
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ");

            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\\[fF][^;]*;", "");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\\[HhWwCcAaTtQq][^;]*;", "");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\\[LlOoKk]", "");
            normalized = normalized.Replace("{", "").Replace("}", "");
            return System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", "").Trim();
        }

        /// <summary>
        /// The sheet size is filled in before the first display, so that a later save has a key for
        /// the region template.
        /// </summary>
        public SheetInfoDialog(ObjectId blockRefId, double scale, SheetInfoRecord record)
        {
            InitializeComponent();
            _blockRefId = blockRefId;
            _currentScale = scale;
            _record = record;
            EnsureRecordSheetInfo();
            RefreshUI();
        }

        /// <summary>
        /// Fills SheetSize from the block definition's name only when it is blank, e.g. a
        /// definition named a-A1-b-100 gives A1. Any failure is swallowed and SheetSize stays
        /// blank.
        /// </summary>
        private void EnsureRecordSheetInfo()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_record.SheetSize))
                {
                    return;
                }

                var db = _blockRefId.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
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
        /// Called with false from OK and with true from OnClosing. The true path is silent: no
        /// success message and no error box. The steps run in order: make sure the sheet size is
        /// set, stamp the current scale into the record, write the record to the block reference,
        /// then store the three regions as the template for this sheet size.
        /// </summary>
        private void PersistRecord(bool fromAutoClose)
        {
            try
            {
                EnsureRecordSheetInfo();
                _record.Scale = _currentScale;
                SheetInfoStore.SetToBlockRef(_blockRefId, _record, _currentScale);
                FrameRegionTemplateCache.SaveTemplateRegions(
                    _record.SheetSize,
                    _record.NameRegion,
                    _record.NumberRegion,
                    _record.SubItemRegion);

                if (!fromAutoClose)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        $"\n[图框信息已保存到块定义] {_record.DrawingNo} {_record.DrawingName} " +
                        $"(图幅 {_record.SheetSize}, 比例 1:{_currentScale})");
                }
            }
            catch (System.Exception ex)
            {
                // A failure in either store lands here; on the auto-close path it is dropped
                // without notice.
                if (!fromAutoClose)
                {
                    MessageBox.Show("保存失败: " + ex.Message, "警告");
                }
            }
        }

        private void RefreshUI()
        {
            SetText(NameText, _record.DrawingName, "未选择");
            SetText(NumberText, _record.DrawingNo, "未选择");
            SetText(SubItemText, _record.SubItem, "未选择");
        }

        /// <summary>
        /// Blank or whitespace values show the placeholder in gray. Anything else shows in black,
        /// including the unrecognized-text placeholder from a pick.
        /// </summary>
        private static void SetText(System.Windows.Controls.TextBlock tb, string val, string placeholder)
        {
            tb.Text = string.IsNullOrWhiteSpace(val) ? placeholder : val;
            tb.Foreground = string.IsNullOrWhiteSpace(val)
                ? System.Windows.Media.Brushes.Gray
                : System.Windows.Media.Brushes.Black;
        }

        private void BtnPickName_Click(object sender, RoutedEventArgs e)
        {
            // A null result (a cancelled point or an exception) leaves the record's fields and
            // region unchanged.
            SheetInfoDialog.PickResult result = PickRegionText("框选图名区域", ref _nameMarkerId);
            if (result != null)
            {
                _record.DrawingName = result.Text;
                _record.NameRegion = result.Coords;
                RefreshUI();
            }
        }

        private void BtnPickNumber_Click(object sender, RoutedEventArgs e)
        {
            SheetInfoDialog.PickResult result = PickRegionText("框选图号区域", ref _numberMarkerId);
            if (result != null)
            {
                _record.DrawingNo = result.Text;
                _record.NumberRegion = result.Coords;
                RefreshUI();
            }
        }

        private void BtnPickSubItem_Click(object sender, RoutedEventArgs e)
        {
            SheetInfoDialog.PickResult result = PickRegionText("框选子项区域", ref _subItemMarkerId);
            if (result != null)
            {
                _record.SubItem = result.Text;
                _record.SubItemRegion = result.Coords;
                RefreshUI();
            }
        }

        /// <summary>
        /// Minimizes the dialog so the user can pick in the drawing. The finally block restores and
        /// activates it on every exit, including the early null returns after a cancelled point.
        /// Exceptions are reported on the command line and also yield null.
        /// </summary>
        private PickResult PickRegionText(string prompt, ref ObjectId markerId)
        {
            WindowState = WindowState.Minimized;
            PickResult result = null;

            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                double[] imageCorners = null;

                PromptPointResult p1 = ed.GetPoint($"\n{prompt} - 指定第一个角点: ");
                if (p1.Status != PromptStatus.OK)
                {
                    return null;
                }

                // The corner prompt rubber-bands from the first point.
                PromptCornerOptions pco = new PromptCornerOptions($"\n{prompt} - 指定对角点: ", p1.Value);
                PromptPointResult p2 = ed.GetCorner(pco);
                if (p2.Status != PromptStatus.OK)
                {
                    return null;
                }

                Point3d worldP1 = p1.Value;
                Point3d worldP2 = p2.Value;
                Matrix3d ucsToWcs = ed.CurrentUserCoordinateSystem;
                // The picked points are UCS values, as the window selection takes them; this maps
                // them to WCS for the block-local conversion below.
                Point3d screenP1 = worldP1.TransformBy(ucsToWcs);
                Point3d screenP2 = worldP2.TransformBy(ucsToWcs);
                ed.SelectWindow(worldP1, worldP2);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockReference br = (BlockReference)tr.GetObject(_blockRefId, OpenMode.ForRead);
                    // Opened for write because this pick erases and appends entities in the block
                    // definition, which changes every reference that uses it.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite);

                    if (!markerId.IsNull)
                    {
                        try
                        {
                            Autodesk.AutoCAD.DatabaseServices.DBObject obj = tr.GetObject(markerId, OpenMode.ForWrite, false, true);
                            if (obj != null && !obj.IsErased)
                            {
                                obj.Erase();
                            }
                        }
                        catch
                        {
                        }

                        markerId = ObjectId.Null;
                    }

                    // The two picked corners are normalized into an axis-aligned WCS box, so its
                    // min and max corners can be mapped one at a time.
                    double minX = Math.Min(screenP1.X, screenP2.X);
                    double minY = Math.Min(screenP1.Y, screenP2.Y);
                    double maxX = Math.Max(screenP1.X, screenP2.X);
                    double maxY = Math.Max(screenP1.Y, screenP2.Y);

                    Point3d blockPos = br.Position;
                    double rotation = br.Rotation;
                    double cos = Math.Cos(rotation);
                    double sin = Math.Sin(rotation);

                    // Offsets from the insertion point are rotated by minus the block rotation and
                    // divided by the scale. Example: position (1000,2000), rotation 0, scale 100,
                    // corners (1500,2500) and (3000,2800) give local (5,5) and (20,8).
                    double dx1 = minX - blockPos.X;
                    double dy1 = minY - blockPos.Y;
                    double dx2 = maxX - blockPos.X;
                    double dy2 = maxY - blockPos.Y;

                    double localMinX = (dx1 * cos + dy1 * sin) / _currentScale;
                    double localMinY = (-dx1 * sin + dy1 * cos) / _currentScale;
                    double localMaxX = (dx2 * cos + dy2 * sin) / _currentScale;
                    double localMaxY = (-dx2 * sin + dy2 * cos) / _currentScale;

                    // Re-sorted because rotation can swap which transformed corner is smaller. The
                    // array is always [minX, minY, maxX, maxY] and becomes the region stored in
                    // the record.
                    imageCorners = new double[] {
                        Math.Min(localMinX, localMaxX),
                        Math.Min(localMinY, localMaxY),
                        Math.Max(localMinX, localMaxX),
                        Math.Max(localMinY, localMaxY)
                    };

                    // Each kind has its own layer, so the clearing below removes only that kind's
                    // earlier rectangles.
                    string regionLayer = GetRegionLayer(prompt);
                    EnsureLayer(tr, db, regionLayer);

                    int removedCount = 0;
                    List<ObjectId> entitiesToDelete = new List<ObjectId>();
                    // Entities are collected first and erased afterwards, so the block definition
                    // is not changed while it is being enumerated. Entities that fail to open are
                    // skipped.
                    foreach (ObjectId entId in btr)
                    {
                        try
                        {
                            Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                            if (ent != null && ent.Layer == regionLayer)
                            {
                                entitiesToDelete.Add(entId);
                            }
                        }
                        catch
                        {
                        }
                    }

                    foreach (ObjectId entId in entitiesToDelete)
                    {
                        try
                        {
                            DBObject obj = tr.GetObject(entId, OpenMode.ForWrite);
                            if (!obj.IsErased)
                            {
                                obj.Erase(true);
                                removedCount++;
                            }
                        }
                        catch (System.Exception removeEx)
                        {
                            ed.WriteMessage($"\n[删除线失败] {removeEx.Message}");
                        }
                    }

                    // Multiplying back by the scale puts the rectangle in block-definition units.
                    // With the example above and scale 100, the vertices run from (500,500) to
                    // (2000,800).
                    double blockMinX = imageCorners[0] * _currentScale;
                    double blockMinY = imageCorners[1] * _currentScale;
                    double blockMaxX = imageCorners[2] * _currentScale;
                    double blockMaxY = imageCorners[3] * _currentScale;

                    // Four vertices, counter-clockwise, with no bulge or width, and closed. ACI
                    // color 4 is set on the entity itself rather than left ByLayer.
                    Polyline pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(blockMinX, blockMinY), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(blockMaxX, blockMinY), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(blockMaxX, blockMaxY), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(blockMinX, blockMaxY), 0, 0, 0);
                    pl.Closed = true;
                    pl.Layer = regionLayer;
                    pl.Color = Color.FromColorIndex(ColorMethod.ByAci, 4);

                    btr.AppendEntity(pl);
                    // Registers the new polyline with the transaction, so it is committed or
                    // discarded along with it.
                    tr.AddNewlyCreatedDBObject(pl, true);

                    ed.WriteMessage($"\n[图框块] {prompt}矩形已绘制到图框块 (图层: {regionLayer}) " +
                                    $"[1:1=({imageCorners[0]:F2},{imageCorners[1]:F2})-({imageCorners[2]:F2},{imageCorners[3]:F2}) " +
                                    $"scaled=({blockMinX:F2},{blockMinY:F2})-({blockMaxX:F2},{blockMaxY:F2})]");

                    tr.Commit();
                }

                // The kind comes from the same prompt keywords as the layer, so the prompts passed
                // by the three buttons must keep them; a prompt that matches none skips text
                // extraction.
                string kind = prompt.Contains("图名") ? "Name" : prompt.Contains("图号") ? "Number" :
                              prompt.Contains("子项") ? "SubItem" : "";
                // Extraction runs after the commit, outside the transaction above.
                string text = string.IsNullOrWhiteSpace(kind)
                    ? ""
                    : InfoBlockManager.ExtractTextFromInfoBlock(_blockRefId, kind);
                // A blank extraction is replaced by a visible placeholder, and that placeholder
                // then becomes the record's text.
                result = new PickResult
                {
                    Text = string.IsNullOrWhiteSpace(text) ? "(未识别到文字)" : text,
                    Coords = imageCorners
                };
                // Regen redraws the drawing, so the references show the edited block definition.
                doc.Editor.Regen();
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\n框选失败: {ex.Message}");
            }
            finally
            {
                WindowState = WindowState.Normal;
                Activate();
            }

            return result;
        }

        /// <summary>
        /// Checked in order: name, number, sub-item. A prompt that matches none falls back to the
        /// shared base layer.
        /// </summary>
        private string GetRegionLayer(string prompt)
        {
            if (prompt.Contains("图名"))
            {
                return "AI-图框信息-图名";
            }

            if (prompt.Contains("图号"))
            {
                return "AI-图框信息-图号";
            }

            if (prompt.Contains("子项"))
            {
                return "AI-图框信息-子项";
            }

            return "AI-图框信息";
        }

        /// <summary>
        /// Creates the layer or, when it exists, resets it. Either way it ends non-plotting with
        /// ACI color 250, so region rectangles show on screen but not in plots.
        /// </summary>
        private void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                // UpgradeOpen is needed because the table was opened for read and Add changes it.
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
        /// After PersistRecord(false), Close raises OnClosing, which saves a second time without
        /// messages because only Cancel sets the skip flag.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            PersistRecord(false);
            Confirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so that OnClosing skips saving. Picks already made stay in the
            // shared record and in the block definition, because each pick commits its rectangle.
            _skipAutoSaveOnClose = true;
            Confirmed = false;
            Close();
        }

        /// <summary>
        /// Runs for OK, for the title-bar close and for any other close path; only Cancel bypasses
        /// the save.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_skipAutoSaveOnClose)
            {
                PersistRecord(true);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Coords holds [minX, minY, maxX, maxY] in unscaled block-local units.
        /// </summary>
        private class PickResult
        {
            public string Text;
            public double[] Coords;
        }
    }

    // ========================================
    // SheetInfoRecord（纯 C#，无 JSON 依赖）
    // ========================================
    public class SheetInfoRecord
    {
        public string DrawingName { get; set; } = "";
        public string DrawingNo { get; set; } = "";
        public string SubItem { get; set; } = "";
        public string SheetSize { get; set; } = "";
        public double Scale { get; set; } = 100.0;

        public double[] NameRegion { get; set; }
        public double[] NumberRegion { get; set; }
        public double[] SubItemRegion { get; set; }
    }

    // ========================================
    // SheetInfoHelper（纯 C#）
    // ========================================
    public static class SheetInfoHelper
    {
        /// <summary>
        /// Replaces fractions with decimals, e.g. A1-1/2 becomes A1-0.5. 1/8 is tested before 1/4,
        /// 3/8 and 1/2, and each replacement runs over the whole string.
        /// </summary>
        public static string GetSafeSheetName(string sheetName)
        {
            return sheetName
                .Replace("1/8", "0.125")
                .Replace("1/4", "0.25")
                .Replace("3/8", "0.375")
                .Replace("1/2", "0.5")
                .Replace("5/8", "0.625")
                .Replace("3/4", "0.75")
                .Replace("7/8", "0.875");
        }

        /// <summary>
        /// The fourth dash-separated part is the scale: a-A1-b-50 gives 50. Fewer than four parts,
        /// or a non-numeric fourth part, give the default 100.
        /// </summary>
        public static double GetScaleFromBlockName(string blockName)
        {
            string[] parts = blockName.Split('-');
            if (parts.Length >= 4 && double.TryParse(parts[3], out double scale))
            {
                return scale;
            }

            return 100.0;
        }

        /// <summary>
        /// Needs at least three parts and returns the second: a-A1-b gives A1, while a-A1 gives an
        /// empty string.
        /// </summary>
        public static string GetSheetNameFromBlockName(string blockName)
        {
            string[] parts = blockName.Split('-');
            if (parts.Length >= 3)
            {
                return parts[1];
            }

            return "";
        }
    }
}
