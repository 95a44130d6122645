/*
 * The parts of smart recognition that turn a candidate into a frame. TryInsertRecognizedFrame
 * inserts the standard "AI图框-" frame for the candidate's sheet, snapped scale and orientation into
 * the candidate's space, built as InsertSheet builds it (frame layers made non-plottable, info and
 * frame block definitions, reference on the non-print layer, region template applied). A frame of
 * the same block already at that point is not inserted twice: the call reports it as a repeat.
 * ScaleToBlockToken writes the scale into a block name so that SheetInfoHelper.GetScaleFromBlockName
 * reads it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        /// <summary>
        /// Which entities smart recognition takes as frame sources; kept in the settings file as its
        /// number.
        /// </summary>
        private enum SmartRecognizeFrameSourceMode
        {
            Default = 0,
            Polyline = 1,
            Block = 2
        }

        /// <summary>
        /// The covered spans along each side of a box: Y spans for left and right, X spans for bottom
        /// and top.
        /// </summary>
        private sealed class BoundaryIntervals
        {
            public List<Tuple<double, double>> Left { get; } = new List<Tuple<double, double>>();
            public List<Tuple<double, double>> Right { get; } = new List<Tuple<double, double>>();
            public List<Tuple<double, double>> Bottom { get; } = new List<Tuple<double, double>>();
            public List<Tuple<double, double>> Top { get; } = new List<Tuple<double, double>>();
        }

        /// <summary>
        /// The orientation a frame is shown and inserted with: the one its corners read in, which
        /// is also the one its anchor point was taken by.
        /// </summary>
        private static bool GetBusinessLandscape(Point3d[] corners, double baseAngle)
        {
            return IsGeometryLandscape(corners, baseAngle);
        }

        /// <summary>
        /// Example: 100 gives "100" and 2.5 gives "2_5", the token after the last '-' of a frame name.
        /// </summary>
        private static string ScaleToBlockToken(double scale)
        {
            return scale.ToString("0.######", CultureInfo.InvariantCulture).Replace('.', '_');
        }

        /// <summary>
        /// A landscape frame is placed at the candidate's bottom-left corner along its x edge; a
        /// portrait one at its top-left corner, turned a quarter clockwise from its downward edge, as
        /// InsertSheet places a portrait frame at the picked upper-left corner. Any failure gives
        /// false with the error as message.
        /// </summary>
        private static bool TryInsertRecognizedFrame(RecognizedFrameCandidate candidate, out string message, out ObjectId frameId)
        {
            message = "";
            frameId = ObjectId.Null;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var sheet = candidate.Sheet;
                double scale = candidate.SnappedScale;
                double sheetW = Math.Max(sheet.Width, sheet.Height);
                double sheetH = Math.Min(sheet.Width, sheet.Height);
                double rectW = sheetW * scale;
                double rectH = sheetH * scale;
                string safeName = SheetInfoHelper.GetSafeSheetName(sheet.Name);
                string blockName = "AI图框-" + safeName + "-" + ((int)sheetW) + "x" + ((int)sheetH) + "-" + ScaleToBlockToken(scale);

                Vector3d xAxis, yAxis;
                GetFrameAxes(candidate.Corners, out xAxis, out yAxis);
                Vector3d along = GetBusinessLandscape(candidate.Corners, candidate.BaseAngle) ? xAxis : -yAxis;
                double rotation = Math.Atan2(along.Y, along.X);
                Point3d position = candidate.AnchorPoint;
                ObjectId spaceId = candidate.OwnerSpaceId.IsNull ? db.CurrentSpaceId : candidate.OwnerSpaceId;

                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                        foreach (ObjectId id in space)
                        {
                            var existing = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (existing == null || existing.IsErased) continue;
                            var existingDef = (BlockTableRecord)tr.GetObject(existing.BlockTableRecord, OpenMode.ForRead);
                            if (existingDef.Name == blockName && existing.Position.DistanceTo(position) <= rectH * 0.001)
                            {
                                frameId = existing.ObjectId;
                                message = "跳过重复: " + blockName;
                                tr.Commit();
                                return true;
                            }
                        }

                        var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                        foreach (string layerName in new[] { PrintFrameLayerName, NonPrintFrameLayerName })
                        {
                            LayerTableRecord layer;
                            if (layerTable.Has(layerName))
                            {
                                layer = (LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForWrite);
                            }
                            else
                            {
                                layer = new LayerTableRecord { Name = layerName };
                                layerTable.Add(layer);
                                tr.AddNewlyCreatedDBObject(layer, true);
                            }
                            layer.IsPlottable = false;
                        }

                        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                        string infoBlockName = "AI-图框信息-" + safeName;
                        if (!blockTable.Has(infoBlockName))
                            AddFrameRectBlock(blockTable, tr, infoBlockName, sheetW, sheetH, null, 0);
                        ObjectId blockDefId = blockTable.Has(blockName)
                            ? blockTable[blockName]
                            : AddFrameRectBlock(blockTable, tr, blockName, rectW, rectH, string.Format("{0} 1:{1:0.###}", sheet.Name, scale), 10.0 * scale);

                        space.UpgradeOpen();
                        var frame = new BlockReference(position, blockDefId);
                        frame.Rotation = rotation;
                        frame.Layer = NonPrintFrameLayerName;
                        space.AppendEntity(frame);
                        tr.AddNewlyCreatedDBObject(frame, true);
                        frameId = frame.ObjectId;
                        tr.Commit();
                    }
                    FrameRegionTemplateCache.ApplyTemplateToInsertedFrame(frameId, safeName);
                }
                message = "已插入: " + blockName;
                return true;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds a block definition holding a closed w x h rectangle from the origin on the non-print
        /// layer, and, when a label is given, the label 5% of the height above it.
        /// </summary>
        private static ObjectId AddFrameRectBlock(BlockTable blockTable, Transaction tr, string name, double w, double h, string label, double textHeight)
        {
            var record = new BlockTableRecord();
            record.Name = name;
            record.Origin = Point3d.Origin;
            ObjectId id = blockTable.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);

            var rect = new Polyline();
            rect.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            rect.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
            rect.AddVertexAt(2, new Point2d(w, h), 0, 0, 0);
            rect.AddVertexAt(3, new Point2d(0, h), 0, 0, 0);
            rect.Closed = true;
            rect.Layer = NonPrintFrameLayerName;
            record.AppendEntity(rect);
            tr.AddNewlyCreatedDBObject(rect, true);

            if (label != null)
            {
                var text = new DBText();
                text.TextString = label;
                text.Height = textHeight;
                text.Position = new Point3d(0, h + h * 0.05, 0);
                text.Layer = NonPrintFrameLayerName;
                record.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
            }
            return id;
        }
    }
}
