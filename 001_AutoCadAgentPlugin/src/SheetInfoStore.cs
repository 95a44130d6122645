/*
 * Defines the per-frame record and parses frame block names split on dashes, reading the second
 * part as the sheet name, the third as a WxH sheet size and the fourth as the scale.
 * GetScaleFromFrameBlock prefers the scale in the name and otherwise compares the largest closed
 * polyline in the definition with the named sheet size, returning 100 whenever neither works.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoCadAgentPlugin
{
    public class SheetInfoRecord
    {

        /// <summary>
        /// The text fields start empty and Scale starts at 100; each region stays null until picked
        /// and then holds minX, minY, maxX and maxY in unscaled frame coordinates.
        /// </summary>
        public string DrawingName { get; set; } = "";
        public string DrawingNo { get; set; } = "";
        public string SubItem { get; set; } = "";
        public string SheetSize { get; set; } = "";
        public double Scale { get; set; } = 100.0;

        public double[] NameRegion { get; set; }
        public double[] NumberRegion { get; set; }
        public double[] SubItemRegion { get; set; }
    }

    public static class SheetInfoHelper
    {
        public static string GetSafeSheetName(string sheetName)
        {
            // Replaces common fractions with decimals, so 1/2 becomes 0.5; no output contains a
            // slash, so the order of replacements does not matter. A null name throws.
            return sheetName.Replace("1/8", "0.125")
                            .Replace("1/4", "0.25")
                            .Replace("3/8", "0.375")
                            .Replace("1/2", "0.5")
                            .Replace("5/8", "0.625")
                            .Replace("3/4", "0.75")
                            .Replace("7/8", "0.875");
        }

        public static double GetScaleFromBlockName(string blockName, double fallback = 100.0)
        {
            var parts = blockName.Split('-');
            if (parts.Length >= 4)
            {
                // An underscore stands for the decimal point, so a fourth part of 2_5 parses as
                // 2.5. The invariant culture is tried before the current one, and an unparseable
                // value or a name with fewer than four parts gives the fallback, 100 by default.
                string scaleStr = parts[3].Replace('_', '.');
                if (double.TryParse(scaleStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double scale))
                    return scale;
                if (double.TryParse(scaleStr, out scale))
                    return scale;
            }
            return fallback;
        }

        public static double GetScaleFromFrameBlock(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord frameBtr, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            if (frameBtr == null) return 100.0;

            // 首选从图框块名解析比例，例如 A-图框-A1-250
            double nameScale = GetScaleFromBlockName(frameBtr.Name, 0.0);
            if (nameScale > 1e-9)
                return nameScale;

            if (!TryGetSheetSizeFromBlockName(frameBtr.Name, out double sheetW, out double sheetH))
                return 100.0;

            // 兜底：遍历块内最大闭合 Polyline（通常就是整个图框外边框）计算比例
            double bestArea = 0.0;
            double bestW = 0.0;
            double bestH = 0.0;

            foreach (ObjectId id in frameBtr)
            {
                try
                {
                    var poly = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    if (poly == null || !poly.Closed || poly.NumberOfVertices < 4) continue;

                    var ext = poly.GeometricExtents;
                    double w = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                    double h = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                    double area = w * h;
                    if (w <= 1e-9 || h <= 1e-9 || area <= bestArea) continue;

                    bestArea = area;
                    bestW = w;
                    bestH = h;
                }
                catch { }
            }

            // The longer sides are compared so a frame drawn in either orientation matches: a
            // sheet of 841x594 and a largest outline of 84100 by 59400 give 100.
            double mainSheetSide = Math.Max(sheetW, sheetH);
            double mainFrameSide = Math.Max(bestW, bestH);
            if (mainSheetSide > 1e-9 && mainFrameSide > 1e-9)
                return mainFrameSide / mainSheetSide;

            return 100.0;
        }

        private static bool TryGetSheetSizeFromBlockName(string blockName, out double w, out double h)
        {
            w = 0;
            h = 0;

            try
            {
                var parts = (blockName ?? string.Empty).Split('-');
                if (parts.Length < 3) return false;

                // The third part must split on x or X into exactly two positive numbers, such as
                // 841x594; anything else returns false.
                var wh = parts[2].Split('x', 'X');
                if (wh.Length != 2) return false;

                return double.TryParse(wh[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out w)
                    && double.TryParse(wh[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out h)
                    && w > 0 && h > 0;
            }
            catch
            {
                return false;
            }
        }

        public static string GetSheetNameFromBlockName(string blockName)
        {
            // Needs at least three dash-separated parts and returns the second, so
            // X-A1-841x594-100 gives A1; shorter names give an empty string and null throws.
            var parts = blockName.Split('-');
            if (parts.Length >= 3)
                return parts[1];
            return "";
        }
    }
}
