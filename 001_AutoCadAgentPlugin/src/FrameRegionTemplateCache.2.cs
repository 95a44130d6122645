/*
 * Remembers three rectangles per normalized sheet size (the name, number and sub-item regions),
 * stored as four-value arrays in a JSON file under roaming AppData. It also stamps these
 * rectangles onto newly inserted frames. Save methods load the whole file, change or create one
 * entry and write the whole file back inside a single lock, so concurrent saves in this process
 * keep each other's updates. GetTemplate hands out copies. ApplyTemplateToInsertedFrame uses it to
 * draw missing marker rectangles into the frame's block definition at the scale taken from the
 * block name, then fills absent regions in the frame's sheet info through SheetInfoStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// One cached sheet size. Each region is used as [minX, minY, maxX, maxY], which
    /// UpsertRegionRect multiplies by the frame scale.
    /// </summary>
    internal sealed class FrameRegionTemplateEntry
    {
        public string SheetName { get; set; } = "";
        public double[] NameRegion { get; set; }
        public double[] NumberRegion { get; set; }
        public double[] SubItemRegion { get; set; }
        /// <summary>
        /// Local time text, written on each save in year-month-day hour:minute:second form.
        /// </summary>
        public string UpdatedAt { get; set; } = "";
    }

    internal sealed class FrameRegionTemplateCacheFile
    {
        public List<FrameRegionTemplateEntry> Templates { get; set; } = new List<FrameRegionTemplateEntry>();
    }

    /// <summary>
    /// 按图幅大小缓存“默认挖区坐标 + 图纸元数据”。
    /// 数据只保存在独立 JSON 文件，不写进 DWG。
    /// </summary>
    public static class FrameRegionTemplateCache
    {
        /// <summary>
        /// Guards the read-modify-write of the file, but only serializes callers within this
        /// process.
        /// </summary>
        private static readonly object _sync = new object();
        private static readonly string _cacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoCadAgentPlugin",
            "frame_region_templates.json");

        private static string NormalizeSheetName(string sheetName)
        {
            // Null becomes an empty string before SheetInfoHelper sees it, and its result is
            // trimmed. Blank names therefore end up empty, and the public methods reject them.
            return SheetInfoHelper.GetSafeSheetName(sheetName ?? string.Empty).Trim();
        }

        /// <summary>
        /// "Unsafe" means the caller must hold _sync; a missing or corrupt file reads as empty, and
        /// the next save then overwrites it; a file that cannot be read throws.
        /// </summary>
        private static FrameRegionTemplateCacheFile LoadCacheUnsafe()
        {
            try
            {
                if (!File.Exists(_cacheFile))
                {
                    return new FrameRegionTemplateCacheFile();
                }

                var json = File.ReadAllText(_cacheFile);
                var cache = JsonConvert.DeserializeObject<FrameRegionTemplateCacheFile>(json);
                // A file holding a JSON null also reads as an empty cache.
                return cache ?? new FrameRegionTemplateCacheFile();
            }
            catch (IOException)
            {
                // IO and access errors are rethrown, so a save never overwrites a file it failed
                // to read. Other errors, such as bad JSON, yield an empty cache.
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch
            {
                return new FrameRegionTemplateCacheFile();
            }
        }

        private static void SaveCacheUnsafe(FrameRegionTemplateCacheFile cache)
        {
            var dir = Path.GetDirectoryName(_cacheFile);
            // The folder has to be created on first save, since File.WriteAllText does not create
            // it.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonConvert.SerializeObject(cache, Formatting.Indented);
            File.WriteAllText(_cacheFile, json);
        }

        private static FrameRegionTemplateEntry GetOrCreateEntry(FrameRegionTemplateCacheFile cache, string sheetName)
        {
            var normalized = NormalizeSheetName(sheetName);
            // Stored names are normalized again when compared, so entries written by hand in
            // another spelling or case still match.
            var entry = cache.Templates.FirstOrDefault(x =>
                string.Equals(NormalizeSheetName(x.SheetName), normalized, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                // A new entry exists only in this in-memory copy until the caller saves.
                entry = new FrameRegionTemplateEntry { SheetName = normalized };
                cache.Templates.Add(entry);
            }

            return entry;
        }

        public static void SaveTemplateRegions(string sheetName, double[] nameRegion, double[] numberRegion, double[] subItemRegion)
        {
            var normalized = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            lock (_sync)
            {
                var cache = LoadCacheUnsafe();
                var entry = GetOrCreateEntry(cache, normalized);

                // Only arrays of exactly four values replace stored ones. Null or any other length
                // keeps what the entry already had.
                if (nameRegion != null && nameRegion.Length == 4)
                {
                    // Cloning keeps later changes to the caller's arrays out of the cache.
                    entry.NameRegion = (double[])nameRegion.Clone();
                }
                if (numberRegion != null && numberRegion.Length == 4)
                {
                    entry.NumberRegion = (double[])numberRegion.Clone();
                }
                if (subItemRegion != null && subItemRegion.Length == 4)
                {
                    entry.SubItemRegion = (double[])subItemRegion.Clone();
                }

                entry.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveCacheUnsafe(cache);
            }
        }

        /// <summary>
        /// 只保存单个区域（"Name" / "Number" / "SubItem"），供挖选后即时更新缓存。
        /// </summary>
        public static void SaveSingleRegion(string sheetName, string regionType, double[] region)
        {
            var normalized = NormalizeSheetName(sheetName);
            // Unlike SaveTemplateRegions, a missing or wrong-length region cancels the whole call.
            if (string.IsNullOrWhiteSpace(normalized) || region == null || region.Length != 4)
            {
                return;
            }

            lock (_sync)
            {
                var cache = LoadCacheUnsafe();
                var entry = GetOrCreateEntry(cache, normalized);

                var clone = (double[])region.Clone();
                switch (regionType)
                {
                    case "Name":
                        entry.NameRegion = clone;
                        break;
                    case "Number":
                        entry.NumberRegion = clone;
                        break;
                    case "SubItem":
                        entry.SubItemRegion = clone;
                        break;
                    default:
                        // An unknown region type returns before the save, so the entry created
                        // above is dropped and the file stays unchanged.
                        return;
                }

                entry.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveCacheUnsafe(cache);
            }
        }

        public static SheetInfoRecord GetTemplate(string sheetName)
        {
            var normalized = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            lock (_sync)
            {
                FrameRegionTemplateCacheFile cache;
                // Read failures that LoadCacheUnsafe rethrows become null here, the same as having
                // no template, while the save methods let them propagate.
                try { cache = LoadCacheUnsafe(); }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
                var entry = cache.Templates.FirstOrDefault(x =>
                    string.Equals(NormalizeSheetName(x.SheetName), normalized, StringComparison.OrdinalIgnoreCase));

                if (entry == null)
                {
                    return null;
                }

                // SheetSize gets the normalized requested name, and each region is cloned so every
                // caller gets its own arrays.
                return new SheetInfoRecord
                {
                    SheetSize = normalized,
                    NameRegion = entry.NameRegion != null ? (double[])entry.NameRegion.Clone() : null,
                    NumberRegion = entry.NumberRegion != null ? (double[])entry.NumberRegion.Clone() : null,
                    SubItemRegion = entry.SubItemRegion != null ? (double[])entry.SubItemRegion.Clone() : null
                };
            }
        }

        /// <summary>
        /// 不弹窗，自动把缓存中的默认挖区坐标补进新图框。
        /// 硬规则：签名、日期、校对、审核 祌不在这里自动补。
        /// </summary>
        public static void ApplyTemplateToInsertedFrame(ObjectId blockRefId, string sheetName)
        {
            var template = GetTemplate(sheetName);
            if (template == null)
            {
                return;
            }
            // A template with no regions changes nothing, so no transaction is opened.
            if (template.NameRegion == null && template.NumberRegion == null && template.SubItemRegion == null)
            {
                return;
            }

            var db = blockRefId.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForWrite);
                // The rectangles go into the block definition, which all references to that block
                // share, so they appear in every insert of it.
                var frameBtr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite);

                var blockName = ((SymbolTableRecord)frameBtr).Name;
                var frameScale = SheetInfoHelper.GetScaleFromBlockName(blockName);
                // A non-positive scale falls back to 100. For example, region [10, 5, 60, 20] then
                // spans (1000, 500) to (6000, 2000).
                if (frameScale <= 0)
                {
                    frameScale = 100;
                }

                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-图名", template.NameRegion);
                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-图号", template.NumberRegion);
                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-子项", template.SubItemRegion);

                // 补充写入“默认挖区坐标”标记
                var info = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                // Regions already stored on the frame take precedence and template values only
                // fill gaps. Sheet size and scale are always overwritten.
                if (info.NameRegion == null && template.NameRegion != null)
                {
                    info.NameRegion = (double[])template.NameRegion.Clone();
                }
                if (info.NumberRegion == null && template.NumberRegion != null)
                {
                    info.NumberRegion = (double[])template.NumberRegion.Clone();
                }
                if (info.SubItemRegion == null && template.SubItemRegion != null)
                {
                    info.SubItemRegion = (double[])template.SubItemRegion.Clone();
                }
                info.SheetSize = NormalizeSheetName(sheetName);
                info.Scale = frameScale;
                // The store receives the same frameScale that was used to draw the rectangles.
                SheetInfoStore.SetToBlockRef(blockRefId, info, frameScale);

                tr.Commit();
            }
        }

        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                // The table was opened for read, so it must be upgraded before a record can be
                // added. The new layer is non-plottable, so the markers do not print.
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = layerName, IsPlottable = false };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        private static void UpsertRegionRect(Transaction tr, Database db, BlockTableRecord frameBtr, double frameScale, string layerName, double[] region)
        {
            if (region == null || region.Length != 4)
            {
                return;
            }

            bool exists = false;
            // Any non-erased polyline on the region's layer counts as already present, so a newer
            // template never moves or resizes existing rectangles.
            foreach (ObjectId id in frameBtr)
            {
                // Objects that fail to open are skipped rather than aborting the scan.
                try
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is Polyline && ent.Layer == layerName && !ent.IsErased)
                    {
                        exists = true;
                        break;
                    }
                }
                catch
                {
                }
            }

            if (exists)
            {
                return;
            }

            EnsureLayer(tr, db, layerName);

            var minX = region[0] * frameScale;
            var minY = region[1] * frameScale;
            var maxX = region[2] * frameScale;
            var maxY = region[3] * frameScale;

            var pl = new Polyline();
            // Vertices go lower-left, lower-right, upper-right, upper-left with zero bulge and
            // width, and Closed adds the edge back to the start.
            pl.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            pl.Closed = true;
            pl.Layer = layerName;
            pl.Color = Color.FromColorIndex(ColorMethod.ByLayer, 4);

            // The polyline must be both appended to the definition and registered with the
            // transaction to be kept on commit.
            frameBtr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }
    }
}
