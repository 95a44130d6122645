/*
 * Finds title-block frames in the active drawing by parsing the names of block references placed
 * directly in layout blocks; each name carries a sheet name and a width x height size. The restore
 * path collects non-standard frame sizes, adds any size not yet in the custom sheet cache under a
 * free name, and can then sync plotters and save the cache. The delete path erases frames whose
 * parsed name matches an item's name or recorded aliases, optionally only at a given size. Sizes
 * are always compared after NormalizePaperSize, with a 0.01 tolerance.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoCadAgentPlugin
{
    internal static class CustomSheetFrameService
    {
        /// <summary>
        /// Matches names like 'AI图框-Plan-1189x1682-1:100', giving name 'Plan', w '1189', h '1682'
        /// and scale '1:100'. Sizes may have a decimal part and the 'x' may be upper case. Because
        /// the name group is greedy, a hyphenated name is kept whole up to the last size segment
        /// that still leaves a non-empty scale.
        /// </summary>
        private static readonly Regex FrameBlockNameRegex = new Regex(
            @"^AI图框-(?<name>.+)-(?<w>\d+(?:\.\d+)?)x(?<h>\d+(?:\.\d+)?)-(?<scale>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Parsed frame data; Width and Height are already normalized by NormalizePaperSize.
        /// </summary>
        private sealed class FrameSheet
        {
            public string SheetName { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }

        /// <summary>
        /// Loads the stored cache and delegates to the overload below.
        /// </summary>
        public static int RestoreMissingCustomSheetsFromActiveDocument(bool echoResult)
        {
            return RestoreMissingCustomSheetsFromActiveDocument(CustomSheetSizeStore.LoadCache(), echoResult);
        }

        /// <summary>
        /// Adds each custom frame size missing from the cache and returns how many were added, or 0
        /// with no active document or no custom frames. Without syncPlotters the cache only changes
        /// in memory: nothing is saved or printed. With it, plotters are synced and the cache is
        /// saved even when nothing was added.
        /// </summary>
        public static int RestoreMissingCustomSheetsFromActiveDocument(CustomSheetSizeCache cache, bool syncPlotters)
        {
            cache = cache ?? new CustomSheetSizeCache();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return 0;

            var sheets = CollectCustomFrameSheets(doc);
            if (sheets.Count == 0)
                return 0;

            int added = 0;
            foreach (var info in sheets)
            {
                // Size, not name, decides whether a frame is already known: a frame named 'Plan'
                // at 420x297 is skipped if any cached item has that size under another name.
                if (ContainsSize(cache.Items, info.Width, info.Height))
                    continue;

                string preferredName = info.SheetName;
                string usename = ResolveRecoveredName(cache.Items, preferredName, info.Width, info.Height);
                var item = new CustomSheetSizeItem
                {
                    Name = usename,
                    Width = info.Width,
                    Height = info.Height
                };
                // When the frame's own name couldn't be used, it is kept as an alias so
                // DeleteCustomSheetFramesFromActiveDocument(item) still finds frames carrying that
                // name.
                if (!string.Equals(usename, preferredName, StringComparison.OrdinalIgnoreCase))
                    item.FrameSheetNames.Add(preferredName);
                // Items added here are visible to ResolveRecoveredName in later iterations, so
                // each recovered item gets a distinct name.
                cache.Items.Add(item);
                added++;
            }

            if (syncPlotters)
            {
                var messages = PlotterCustomPaperService.SyncCustomPapers(cache);
                CustomSheetSizeStore.SaveCache(cache);
                if (added > 0)
                    TryWriteMessage(doc, string.Format("\n[自定义图幅] 已从当前图纸恢复 {0} 个自定义图幅纸张", added));
                foreach (var message in messages)
                    TryWriteMessage(doc, "\n[自定义图幅] " + message);
            }

            return added;
        }

        /// <summary>
        /// Deletes frames named after the item or any of its aliases; when both width and height
        /// are given, only frames of that size are deleted.
        /// </summary>
        public static int DeleteCustomSheetFramesFromActiveDocument(CustomSheetSizeItem item, double? width = null, double? height = null)
        {
            if (item == null)
                return 0;
            var safeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddFrameName(safeNames, item.Name);
            foreach (var alias in item.FrameSheetNames ?? Enumerable.Empty<string>())
                AddFrameName(safeNames, alias);
            return DeleteCustomSheetFramesFromActiveDocument(safeNames, width, height);
        }

        public static int DeleteCustomSheetFramesFromActiveDocument(string sheetName, double? width = null, double? height = null)
        {
            var safeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddFrameName(safeNames, sheetName);
            return DeleteCustomSheetFramesFromActiveDocument(safeNames, width, height);
        }

        /// <summary>
        /// Scans every layout block record, erases matching frame references and returns how many
        /// were erased. A missing width or height, or a size that normalizes to zero or less, turns
        /// off the size filter, so every name match is erased.
        /// </summary>
        private static int DeleteCustomSheetFramesFromActiveDocument(HashSet<string> safeNames, double? width, double? height)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || safeNames == null || safeNames.Count == 0)
                return 0;

            var db = doc.Database;
            int deleted = 0;
            double targetW, targetH;
            // Called even when no size was passed; the zero defaults simply leave hasSize false.
            PlotterCustomPaperService.NormalizePaperSize(width.GetValueOrDefault(), height.GetValueOrDefault(), out targetW, out targetH);
            bool hasSize = width.HasValue && height.HasValue && targetW > 0 && targetH > 0;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in blockTable)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    // Only entities placed directly in model space or a paper space layout are
                    // examined, so frames nested inside other blocks are not found.
                    if (btr == null || !btr.IsLayout)
                        continue;

                    // Matches are gathered first and erased in a second loop, so the record is not
                    // modified while it is being enumerated.
                    var toDelete = new List<ObjectId>();
                    foreach (ObjectId id in btr)
                    {
                        // An exception on one entity is swallowed and the scan moves on to the
                        // next.
                        try
                        {
                            var bref = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (bref == null)
                                continue;
                            if (!TryGetFrameInfo(bref, tr, out FrameSheet info))
                                continue;
                            if (!safeNames.Contains(info.SheetName))
                                continue;
                            if (hasSize && !SameSize(info.Width, info.Height, targetW, targetH))
                                continue;
                            toDelete.Add(id);
                        }
                        catch
                        {
                        }
                    }

                    foreach (var id in toDelete)
                    {
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            // Objects that are already erased are skipped and not counted.
                            if (ent != null && !ent.IsErased)
                            {
                                ent.Erase(true);
                                deleted++;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                tr.Commit();
            }

            // The regen and message run after the commit and only when something was erased.
            if (deleted > 0)
            {
                try { doc.Editor.Regen(); } catch { }
                TryWriteMessage(doc, string.Format("\n[自定义图幅] 已删除当前图纸中相关自定义图幅 {0} 个", deleted));
            }
            return deleted;
        }

        /// <summary>
        /// Returns one FrameSheet per distinct size, skipping sheet names that
        /// SheetSize.IsStandardSheetName recognizes; when two frames share a size, the first one
        /// met keeps its name.
        /// </summary>
        private static List<FrameSheet> CollectCustomFrameSheets(Document doc)
        {
            var result = new List<FrameSheet>();
            if (doc == null)
                return result;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Database db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in blockTable)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || !btr.IsLayout)
                        continue;
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            var bref = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (bref == null)
                                continue;
                            if (!TryGetFrameInfo(bref, tr, out FrameSheet info))
                                continue;
                            if (SheetSize.IsStandardSheetName(info.SheetName))
                                continue;
                            // The key rounds to three decimals, so 420x297.0004 and 420x297 both
                            // give '420x297' and count as one entry.
                            string key = string.Format("{0:0.###}x{1:0.###}", info.Width, info.Height);
                            if (!seen.Add(key))
                                continue;
                            result.Add(info);
                        }
                        catch
                        {
                        }
                    }
                }
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// Parses a block reference's name into a FrameSheet. It fails on a name the regex doesn't
        /// match, a blank sheet name, an unparsable size, or a width or height of zero or less.
        /// </summary>
        private static bool TryGetFrameInfo(BlockReference bref, Transaction tr, out FrameSheet info)
        {
            info = null;
            string blockName = bref.Name;
            // Names starting with '*' are re-read from the dynamic block's defining
            // BlockTableRecord; the original name is kept when that object can't be read as one.
            if (blockName.StartsWith("*", StringComparison.Ordinal))
            {
                var btr = tr.GetObject(bref.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                blockName = btr?.Name ?? blockName;
            }

            var match = FrameBlockNameRegex.Match(blockName ?? string.Empty);
            if (!match.Success)
                return false;

            string sheetName = (match.Groups["name"].Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sheetName))
                return false;

            // Invariant culture makes '420.5' parse the same under any system locale.
            if (!double.TryParse(match.Groups["w"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) ||
                !double.TryParse(match.Groups["h"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
                return false;
            if (width <= 0 || height <= 0)
                return false;

            // Normalized here so stored sizes line up with the way SameSize and ContainsSize
            // compare them.
            PlotterCustomPaperService.NormalizePaperSize(width, height, out width, out height);
            info = new FrameSheet
            {
                SheetName = sheetName,
                Width = width,
                Height = height
            };
            return true;
        }

        /// <summary>
        /// Keeps the frame's name when it is non-blank, not a standard sheet name and not already
        /// used (compared case-insensitively). Otherwise it takes the first free '自定义图幅N': with
        /// 自定义图幅1 and 自定义图幅2 taken, it returns 自定义图幅3. Only when 1 to 9999 are all taken does it
        /// fall back to a size-based name.
        /// </summary>
        private static string ResolveRecoveredName(List<CustomSheetSizeItem> existingItems, string preferredName, double width, double height)
        {
            preferredName = (preferredName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(preferredName) &&
                !SheetSize.IsStandardSheetName(preferredName) &&
                !existingItems.Any(x => string.Equals(x.Name, preferredName, StringComparison.OrdinalIgnoreCase)))
                return preferredName;

            for (int i = 1; i < 10000; i++)
            {
                string candidate = "自定义图幅" + i.ToString(CultureInfo.InvariantCulture);
                if (!existingItems.Any(x => string.Equals(x.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                    return candidate;
            }

            return string.Format("自定义图幅{0:0.###}x{1:0.###}", width, height);
        }

        private static bool ContainsSize(IEnumerable<CustomSheetSizeItem> items, double width, double height)
        {
            foreach (var item in items ?? Enumerable.Empty<CustomSheetSizeItem>())
            {
                if (item != null && SameSize(item.Width, item.Height, width, height))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Both sizes are normalized first, then each dimension may differ by up to 0.01:
        /// 420.004x297 equals 420x297, but 420.02x297 does not.
        /// </summary>
        private static bool SameSize(double aW, double aH, double bW, double bH)
        {
            PlotterCustomPaperService.NormalizePaperSize(aW, aH, out double aW2, out double aH2);
            PlotterCustomPaperService.NormalizePaperSize(bW, bH, out double bW2, out double bH2);
            return Math.Abs(aW2 - bW2) <= 0.01 && Math.Abs(aH2 - bH2) <= 0.01;
        }

        /// <summary>
        /// Names pass through SheetSize.GetSafeName so they compare with the names parsed from
        /// block names. A name that is blank afterwards is dropped, and an empty set makes deletion
        /// return 0.
        /// </summary>
        private static void AddFrameName(HashSet<string> names, string name)
        {
            string safe = SheetSize.GetSafeName((name ?? string.Empty).Trim());
            if (!string.IsNullOrWhiteSpace(safe))
                names.Add(safe);
        }

        /// <summary>
        /// Failures writing to the command line are ignored, so a report never turns a finished
        /// operation into an error.
        /// </summary>
        private static void TryWriteMessage(Document doc, string message)
        {
            try
            {
                doc?.Editor?.WriteMessage(message);
            }
            catch
            {
            }
        }
    }
}
