/*
 * Stores sheet details on title-frame block references as extended data under one registered
 * application name, reads them back, and pulls title text out of rectangular regions of a frame.
 * SetToBlockRef registers the application name and the non-plotting layer, then rebuilds the
 * block's data group as prefixed strings. GetFromBlockRef walks the same group and fills a
 * SheetInfoRecord by prefix. Region coordinates are kept in the frame's local units;
 * ExtractTextAtRegion multiplies them by the frame's scale, moves them through the block transform
 * and window-selects text in the editor. Methods taking an optional transaction run inside the
 * caller's when one is given, otherwise they start and commit their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AD = Autodesk.AutoCAD.DatabaseServices;

namespace AutoCadAgentPlugin
{
    public static class SheetInfoStore
    {
        /// <summary>
        /// Registered application name that tags this add-in's extended data group; GetFromBlockRef
        /// reads only the strings that follow a 1001 entry with this value.
        /// </summary>
        private const string APP_NAME = "AISHEETINFO";
        /// <summary>
        /// Layer that EnsureNonPrintLayer creates or resets as non-plottable on every write.
        /// </summary>
        private const string LAYER_MARKER = "AI打印图框_非打印";

        // 清理CAD MText控制序列，保留纯文本内容
        private static string NormalizeCadText(string text)
        {
            // Null, empty or whitespace input gives an empty string, which is also how
            // ExtractTextAtRegion's null for non-text objects is dropped.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            string result = text;
            // Worked example: "{\fArial|b0;Plan\PA}" becomes "{\fArial|b0;Plan A}", then the font
            // pass gives "{Plan A}", the brace pass gives "Plan A", and the whitespace pass gives
            // "PlanA".
            result = result.Replace("\\P", " ");
            result = result.Replace("\r\n", " ");
            result = result.Replace("\n", " ");
            result = result.Replace("\r", " ");

            // Font switches (\f or \F) carry an argument that runs up to the next semicolon, so
            // the whole run is removed.
            result = System.Text.RegularExpressions.Regex.Replace(result, "\\\\[fF][^;]*;", "");
            // Height, width, colour, alignment, tracking and oblique codes also end at a semicolon
            // and are removed with their arguments.
            result = System.Text.RegularExpressions.Regex.Replace(result, "\\\\[HhWwCcAaTtQq][^;]*;", "");
            // Underline, overline and strike toggles take no argument, so only the two characters
            // go.
            result = System.Text.RegularExpressions.Regex.Replace(result, "\\\\[LlOoKk]", "");
            // Braces are dropped only after the codes are removed, so codes inside a group are
            // matched first.
            result = result.Replace("{", "").Replace("}", "");
            // Every whitespace run is removed, not collapsed, so the words of one text object end
            // up joined with no separator.
            result = System.Text.RegularExpressions.Regex.Replace(result, "\\s+", "");
            return result.Trim();
        }

        /// <summary>
        /// Extended data can only be attached under a registered name; the table is upgraded to
        /// write only when the name is missing, so repeat calls add nothing.
        /// </summary>
        private static void EnsureRegApp(AD.Transaction tr, AD.Database db)
        {
            AD.RegAppTable rt = (AD.RegAppTable)tr.GetObject(db.RegAppTableId, AD.OpenMode.ForRead);
            if (!rt.Has(APP_NAME))
            {
                rt.UpgradeOpen();
                AD.RegAppTableRecord rec = new AD.RegAppTableRecord();
                rec.Name = APP_NAME;
                rt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        /// <summary>
        /// 确保图框非打印图层存在，并设置为不可打印。
        /// </summary>
        public static void EnsureNonPrintLayer(AD.Transaction tr, AD.Database db)
        {
            // An existing layer is reopened for write and forced back to non-plottable, so a
            // user's plot setting on it is undone at the next write.
            AD.LayerTable lt = (AD.LayerTable)tr.GetObject(db.LayerTableId, AD.OpenMode.ForRead);
            if (!lt.Has(LAYER_MARKER))
            {
                lt.UpgradeOpen();
                AD.LayerTableRecord layer = new AD.LayerTableRecord();
                layer.Name = LAYER_MARKER;
                layer.IsPlottable = false;
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            else
            {
                AD.ObjectId lid = lt[LAYER_MARKER];
                AD.LayerTableRecord rec = (AD.LayerTableRecord)tr.GetObject(lid, AD.OpenMode.ForWrite);
                rec.IsPlottable = false;
            }
        }

        /// <summary>
        /// Expects "x1,y1,x2,y2" in the invariant culture; a missing part or a bad number returns
        /// null instead of throwing, and any parts after the fourth are ignored.
        /// </summary>
        private static double[] ParseCoords(string s)
        {
            try
            {
                string[] parts = s.Split(',');
                var ic = System.Globalization.CultureInfo.InvariantCulture;
                return new double[] { double.Parse(parts[0], ic), double.Parse(parts[1], ic), double.Parse(parts[2], ic), double.Parse(parts[3], ic) };
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the four values in the layout ParseCoords reads; the array must hold at least
        /// four elements.
        /// </summary>
        private static string FormatCoords(double[] c)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", c[0], c[1], c[2], c[3]);
        }

        /// <summary>
        /// 从图框块参照读取图纸信息
        /// </summary>
        public static SheetInfoRecord GetFromBlockRef(AD.ObjectId blockRefId, AD.Transaction callerTr = null)
        {
            // Starts as an empty record, so every early exit and the catch return default fields
            // rather than null.
            SheetInfoRecord rec = new SheetInfoRecord();
            bool ownTr = false;
            AD.Transaction tr = null;
            try
            {
                // A caller's transaction is neither committed nor disposed here; only a
                // transaction started here is committed.
                tr = callerTr ?? blockRefId.Database.TransactionManager.StartTransaction();
                if (callerTr == null) ownTr = true;
                // This may add the registered name even on a read, and the commit below keeps that
                // addition when the transaction is owned here.
                EnsureRegApp(tr, blockRefId.Database);

                // Ids that are not block references give null here and return the empty record.
                AD.BlockReference blkRef = tr.GetObject(blockRefId, AD.OpenMode.ForRead) as AD.BlockReference;
                if (blkRef == null) { if (ownTr) tr.Commit(); return rec; }

                AD.ResultBuffer xdata = blkRef.XData;
                if (xdata == null) { if (ownTr) tr.Commit(); return rec; }

                AD.TypedValue[] vals = xdata.AsArray();
                bool found = false;
                // Strings count only after the APP_NAME marker, so strings in groups of other
                // applications that come before it are skipped.
                foreach (AD.TypedValue tv in vals)
                {
                    if (tv.TypeCode == 1001 && tv.Value as string == APP_NAME) { found = true; continue; }
                    if (found && tv.TypeCode == 1000)
                    {
                        string s = tv.Value as string;
                        if (s == null) continue;
                        if (s.StartsWith("Z:")) { rec.SheetSize = s.Substring(2); continue; }
                        double dv;
                        // "C:100" sets Scale to 100; "C:abc" fails to parse, matches no later
                        // prefix and is skipped, leaving Scale at its default.
                        if (s.StartsWith("C:") && double.TryParse(s.Substring(2), out dv)) { rec.Scale = dv; continue; }
                        // A malformed region string leaves that region null, because ParseCoords
                        // returns null.
                        if (s.StartsWith("NM:")) { rec.NameRegion = ParseCoords(s.Substring(3)); continue; }
                        if (s.StartsWith("OR:")) { rec.NumberRegion = ParseCoords(s.Substring(3)); continue; }
                        if (s.StartsWith("SR:")) { rec.SubItemRegion = ParseCoords(s.Substring(3)); continue; }
                        if (s.StartsWith("N:")) { rec.DrawingName = s.Substring(2); continue; }
                        if (s.StartsWith("O:")) { rec.DrawingNo = s.Substring(2); continue; }
                        if (s.StartsWith("S:")) { rec.SubItem = s.Substring(2); continue; }
                    }
                }
                if (ownTr) tr.Commit();
            }
            catch { }
            finally { if (ownTr) tr.Dispose(); }
            return rec;
        }

        /// <summary>
        /// 把 SheetInfoRecord 写入图框块参照
        /// </summary>
        public static void SetToBlockRef(AD.ObjectId blockRefId, SheetInfoRecord rec, double currentScale, AD.Transaction callerTr = null)
        {
            // With a caller transaction the write becomes part of the caller's commit; otherwise
            // it is committed at once below.
            if (callerTr != null)
            {
                SetToBlockRefInTransaction(blockRefId, rec, currentScale, callerTr);
                return;
            }

            using (AD.Transaction tr = blockRefId.Database.TransactionManager.StartTransaction())
            {
                SetToBlockRefInTransaction(blockRefId, rec, currentScale, tr);
                tr.Commit();
            }
        }

        private static void SetToBlockRefInTransaction(AD.ObjectId blockRefId, SheetInfoRecord rec, double currentScale, AD.Transaction tr)
        {
            // The name must be registered before the data is assigned, and both table changes
            // happen even when the id turns out not to be a block reference.
            EnsureRegApp(tr, blockRefId.Database);
            EnsureNonPrintLayer(tr, blockRefId.Database);

            AD.BlockReference blkRef = tr.GetObject(blockRefId, AD.OpenMode.ForWrite) as AD.BlockReference;
            if (blkRef == null) return;

            // The whole group under APP_NAME is rebuilt from rec, so after a write only the
            // entries added below remain in it.
            AD.ResultBuffer xdata = new AD.ResultBuffer();
            xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataRegAppName, APP_NAME));
            // An empty sheet size is left out, so a later read leaves SheetSize at its default.
            if (!string.IsNullOrEmpty(rec.SheetSize)) xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataAsciiString, "Z:" + rec.SheetSize));
            // Scale is taken from currentScale, not rec.Scale, and formatted with the current
            // culture, which GetFromBlockRef's TryParse reads back.
            xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataAsciiString, "C:" + currentScale.ToString()));
            if (rec.NameRegion != null) xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataAsciiString, "NM:" + FormatCoords(rec.NameRegion)));
            if (rec.NumberRegion != null) xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataAsciiString, "OR:" + FormatCoords(rec.NumberRegion)));
            if (rec.SubItemRegion != null) xdata.Add(new AD.TypedValue((int)AD.DxfCode.ExtendedDataAsciiString, "SR:" + FormatCoords(rec.SubItemRegion)));

            blkRef.XData = xdata;
        }

        /// <summary>
        /// 在图框块参照的指定区域内搜索文本，返回文本字符串
        /// </summary>
        public static string ExtractTextAtRegion(AD.ObjectId blockRefId, double[] region, AD.Transaction callerTr)
        {
            // A null region returns an empty string without opening anything.
            if (region == null) return "";
            bool ownTr = false;
            AD.Transaction tr = null;
            try
            {
                tr = callerTr ?? blockRefId.Database.TransactionManager.StartTransaction();
                if (callerTr == null) ownTr = true;

                AD.BlockReference blkRef = tr.GetObject(blockRefId, AD.OpenMode.ForRead) as AD.BlockReference;
                if (blkRef == null) { if (ownTr) tr.Commit(); return ""; }

                // Falls back to 1 when the helper throws or returns zero or less, so the region is
                // then used unscaled.
                double scale = 1.0;
                try
                {
                    AD.BlockTableRecord bt = (AD.BlockTableRecord)tr.GetObject(blkRef.BlockTableRecord, AD.OpenMode.ForRead);
                    scale = SheetInfoHelper.GetScaleFromFrameBlock(bt, tr);
                }
                catch { }
                if (scale <= 0) scale = 1.0;

                // region是局部坐标，需要乘比例还原到实际图纸尺寸
                double realX1 = region[0] * scale;
                double realY1 = region[1] * scale;
                double realX2 = region[2] * scale;
                double realY2 = region[3] * scale;

                // Example: region (10,5,60,20) at scale 100 gives (1000,500)-(6000,2000); with an
                // insertion point of (20000,0), no rotation and unit block scale, the transform
                // gives (21000,500)-(26000,2000) in world coordinates.
                Matrix3d xform = blkRef.BlockTransform;
                Point3d p1 = new Point3d(realX1, realY1, 0).TransformBy(xform);
                Point3d p2 = new Point3d(realX2, realY2, 0).TransformBy(xform);

                // After rotation the corners can swap, so min and max rebuild an axis-aligned
                // window; for a rotated frame this is the bounding box of the two transformed
                // corners.
                double minX = Math.Min(p1.X, p2.X), minY = Math.Min(p1.Y, p2.Y);
                double maxX = Math.Max(p1.X, p2.X), maxY = Math.Max(p1.Y, p2.Y);

                // Needs an active document; if there is none, the exception reaches the outer
                // catch and the method returns an empty string.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage(string.Format("\n[提取DEBUG] 局部区域=({0:F3},{1:F3})-({2:F3},{3:F3}) scale={4:F3} rot={5:F6}",
                    region[0], region[1], region[2], region[3], scale, blkRef.Rotation));
                ed.WriteMessage(string.Format("\n[提取DEBUG] WCS窗口=({0:F1},{1:F1})-({2:F1},{3:F1}) 块插入点=({4:F1},{5:F1})",
                    minX, minY, maxX, maxY, blkRef.Position.X, blkRef.Position.Y));

                // A window selection takes only objects that lie entirely inside the rectangle,
                // given in the current UCS.
                Matrix3d worldToUcs = ed.CurrentUserCoordinateSystem.Inverse();
                var filter = ed.SelectWindow(
                    new Point3d(minX, minY, 0).TransformBy(worldToUcs),
                    new Point3d(maxX, maxY, 0).TransformBy(worldToUcs));
                // Value is null when nothing was selected, so the count prints 0.
                ed.WriteMessage(string.Format(" 选中{0}个对象", filter.Value?.Count ?? 0));

                List<string> texts = new List<string>();
                if (filter.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && filter.Value != null)
                {
                    foreach (Autodesk.AutoCAD.EditorInput.SelectedObject selObj in filter.Value)
                    {
                        if (selObj == null) continue;
                        try
                        {
                            DBObject obj = tr.GetObject(selObj.ObjectId, AD.OpenMode.ForRead);
                            string text = null;
                            // DBText gives plain text, while MText Contents carries formatting
                            // codes that the normalising step strips; any other object leaves text
                            // null.
                            if (obj is DBText txt) text = txt.TextString;
                            else if (obj is MText mtxt) text = mtxt.Contents;

                            // 清理CAD文本格式化控制序列
                            text = NormalizeCadText(text);

                            // An object that cannot be opened is skipped by the catch below, and
                            // the others are still read.
                            if (!string.IsNullOrWhiteSpace(text)) texts.Add(text);
                        }
                        catch { }
                    }
                }

                if (ownTr) tr.Commit();
                // Texts are joined with one space in selection order, not in position order:
                // "Plan" and "A" give "Plan A".
                return texts.Count > 0 ? string.Join(" ", texts) : "";
            }
            catch { return ""; }
            finally { if (ownTr) tr.Dispose(); }
        }

        /// <summary>
        /// 在块定义中找到 AI-图框信息 嵌套块引用
        /// </summary>
        public static AD.ObjectId? FindNestedInfoBlock(AD.ObjectId blockDefId, AD.Transaction tr)
        {
            AD.BlockTableRecord btr;
            try
            {
                // An id that is not a block definition gives null here and returns null.
                btr = tr.GetObject(blockDefId, AD.OpenMode.ForRead) as AD.BlockTableRecord;
                if (btr == null) return null;

                // Checking the object class first avoids opening every entity; only the first
                // reference whose name starts with the prefix is returned.
                foreach (AD.ObjectId id in btr)
                {
                    if (id.ObjectClass.Name == "AcDbBlockReference")
                    {
                        AD.BlockReference br = tr.GetObject(id, AD.OpenMode.ForRead) as AD.BlockReference;
                        if (br != null && br.Name.StartsWith("AI-图框信息"))
                            return id;
                    }
                }
            }
            catch { }
            // Null means no match, a wrong id type, or an error while reading.
            return null;
        }

        /// <summary>
        /// 按比例换算区域坐标: 坐标 × (目标比例 / 原比例)
        /// </summary>
        public static double[] ScaleCoords(double[] coords, double fromScale, double toScale)
        {
            if (coords == null) return null;
            // Example: coords (10,5,60,20) converted from 100 to 50 use ratio 0.5 and give
            // (5,2.5,30,10).
            double ratio = toScale / fromScale;
            return new double[] { coords[0] * ratio, coords[1] * ratio, coords[2] * ratio, coords[3] * ratio };
        }

        /// <summary>
        /// In-memory records keyed by handle string; the dictionary is static, so it lasts as long
        /// as the loaded assembly and is never written to the drawing.
        /// </summary>
        private static readonly Dictionary<string, SheetInfoRecord> _cache = new Dictionary<string, SheetInfoRecord>();

        /// <summary>
        /// A miss stores a new empty record before returning it, so Has is true for that handle
        /// afterwards and later edits to the returned object change the cached entry.
        /// </summary>
        public static SheetInfoRecord GetOrCreate(string handle)
        {
            SheetInfoRecord rec;
            if (!_cache.TryGetValue(handle, out rec))
            {
                rec = new SheetInfoRecord();
                _cache[handle] = rec;
            }
            return rec;
        }

        /// <summary>
        /// Replaces any record already stored under the handle.
        /// </summary>
        public static void Save(string handle, SheetInfoRecord rec) => _cache[handle] = rec;

        public static bool Has(string handle) => _cache.ContainsKey(handle);

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by the caller change the cache.
        /// </summary>
        public static Dictionary<string, SheetInfoRecord> GetAll() => _cache;
    }
}
