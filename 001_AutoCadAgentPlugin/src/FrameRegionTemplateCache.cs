/*
 * Keeps three rectangles per normalized sheet size (name, number and sub-item regions) in a JSON
 * file under roaming application data, and draws them into frame block definitions. Every save or
 * read reloads the whole file under one lock and writes it back, so no in-memory copy can go
 * stale. Applying a template places closed polylines on fixed non-plotting layers inside the
 * frame's block definition, scaled by the frame's scale. The same region arrays, sheet size and
 * scale are then written onto block references through SheetInfoStore.
 * ApplyTemplateToInsertedFrame handles one reference, and SyncTemplateToExistingFrames handles
 * every matching definition in a drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Each region is four numbers read as minX, minY, maxX, maxY in unscaled frame units; any
    /// region may be null if it was never saved.
    /// </summary>
    internal sealed class FrameRegionTemplateEntry
    {
        public string SheetName { get; set; } = "";
        public double[] NameRegion { get; set; }
        public double[] NumberRegion { get; set; }
        public double[] SubItemRegion { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    internal sealed class FrameRegionTemplateCacheFile
    {
        public List<FrameRegionTemplateEntry> Templates { get; set; } = new List<FrameRegionTemplateEntry>();
    }

    public static class FrameRegionTemplateCache
    {
        /// <summary>
        /// Serializes the load-modify-save cycles within this process; the two Unsafe helpers must
        /// be called while holding it.
        /// </summary>
        private static readonly object _sync = new object();

        private static readonly string _cacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoCadAgentPlugin",
            "frame_region_templates.json");

        private const string AiFrameBlockPrefix = "AI图框-";

        private static string NormalizeSheetName(string sheetName)
        {
            return SheetInfoHelper.GetSafeSheetName(sheetName ?? string.Empty).Trim();
        }

        /// <summary>
        /// A missing or unparsable file yields an empty cache, so the next save rewrites the file
        /// with only the new entry; a file that cannot be read throws.
        /// </summary>
        private static FrameRegionTemplateCacheFile LoadCacheUnsafe()
        {
            try
            {
                if (!File.Exists(_cacheFile))
                    return new FrameRegionTemplateCacheFile();

                string json = File.ReadAllText(_cacheFile);
                var cache = JsonConvert.DeserializeObject<FrameRegionTemplateCacheFile>(json);
                return cache ?? new FrameRegionTemplateCacheFile();
            }
            catch (IOException)
            {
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
            string dir = Path.GetDirectoryName(_cacheFile);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_cacheFile, JsonConvert.SerializeObject(cache, Formatting.Indented));
        }

        /// <summary>
        /// Matches on the normalized name, ignoring case, so stored names written differently still
        /// hit one entry; a new entry lives only in memory until the caller saves.
        /// </summary>
        private static FrameRegionTemplateEntry GetOrCreateEntry(FrameRegionTemplateCacheFile cache, string sheetName)
        {
            string normalized = NormalizeSheetName(sheetName);
            var entry = cache.Templates.FirstOrDefault(x =>
                string.Equals(NormalizeSheetName(x.SheetName), normalized, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                entry = new FrameRegionTemplateEntry { SheetName = normalized };
                cache.Templates.Add(entry);
            }

            return entry;
        }

        /// <summary>
        /// Only arrays of exactly four values replace the stored ones; null or wrong-length
        /// arguments keep the previous region, yet UpdatedAt is still refreshed and the file
        /// rewritten. Arrays are cloned so later changes by the caller don't alter the cache.
        /// </summary>
        public static void SaveTemplateRegions(string sheetName, double[] nameRegion, double[] numberRegion, double[] subItemRegion)
        {
            string normalized = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            lock (_sync)
            {
                var cache = LoadCacheUnsafe();
                var entry = GetOrCreateEntry(cache, normalized);

                if (nameRegion != null && nameRegion.Length == 4)
                    entry.NameRegion = (double[])nameRegion.Clone();
                if (numberRegion != null && numberRegion.Length == 4)
                    entry.NumberRegion = (double[])numberRegion.Clone();
                if (subItemRegion != null && subItemRegion.Length == 4)
                    entry.SubItemRegion = (double[])subItemRegion.Clone();

                entry.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveCacheUnsafe(cache);
            }
        }

        /// <summary>
        /// An unknown regionType returns inside the lock before saving, so any entry
        /// GetOrCreateEntry just created is dropped with the loaded cache.
        /// </summary>
        public static void SaveSingleRegion(string sheetName, string regionType, double[] region)
        {
            string normalized = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalized) || region == null || region.Length != 4)
                return;

            lock (_sync)
            {
                var cache = LoadCacheUnsafe();
                var entry = GetOrCreateEntry(cache, normalized);
                var copy = (double[])region.Clone();

                switch (regionType)
                {
                    case "Name":
                        entry.NameRegion = copy;
                        break;
                    case "Number":
                        entry.NumberRegion = copy;
                        break;
                    case "SubItem":
                        entry.SubItemRegion = copy;
                        break;
                    default:
                        return;
                }

                entry.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveCacheUnsafe(cache);
            }
        }

        /// <summary>
        /// Returns null for a blank name or when there is no entry; otherwise returns cloned arrays
        /// so callers can change the record without touching the cache. An entry can still have all
        /// three regions null.
        /// </summary>
        public static SheetInfoRecord GetTemplate(string sheetName)
        {
            string normalized = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            lock (_sync)
            {
                FrameRegionTemplateCacheFile cache;
                try { cache = LoadCacheUnsafe(); }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
                var entry = cache.Templates.FirstOrDefault(x =>
                    string.Equals(NormalizeSheetName(x.SheetName), normalized, StringComparison.OrdinalIgnoreCase));

                if (entry == null)
                    return null;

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
        /// Does nothing when no region is stored. Redraws rectangles in the referenced block's
        /// definition, which every other reference to that definition shows too, then merges the
        /// template into this reference's stored info, replacing only the regions the template has.
        /// </summary>
        public static void ApplyTemplateToInsertedFrame(ObjectId blockRefId, string sheetName)
        {
            var template = GetTemplate(sheetName);
            if (template == null) return;
            bool hasAny =
                template.NameRegion != null ||
                template.NumberRegion != null ||
                template.SubItemRegion != null;
            if (!hasAny) return;

            var db = blockRefId.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(blockRefId, OpenMode.ForWrite);
                var frameBtr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite);
                double frameScale = SheetInfoHelper.GetScaleFromFrameBlock(frameBtr, tr);

                // UpsertRegionRect skips null regions, so that layer's existing rectangle stays as
                // it is.
                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-图名", template.NameRegion, overwrite: true);
                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-图号", template.NumberRegion, overwrite: true);
                UpsertRegionRect(tr, db, frameBtr, frameScale, "AI-图框信息-子项", template.SubItemRegion, overwrite: true);

                var info = SheetInfoStore.GetFromBlockRef(blockRefId, tr);
                if (template.NameRegion != null) info.NameRegion = (double[])template.NameRegion.Clone();
                if (template.NumberRegion != null) info.NumberRegion = (double[])template.NumberRegion.Clone();
                if (template.SubItemRegion != null) info.SubItemRegion = (double[])template.SubItemRegion.Clone();
                info.SheetSize = NormalizeSheetName(sheetName);
                info.Scale = frameScale;

                SheetInfoStore.SetToBlockRef(blockRefId, info, frameScale, tr);
                tr.Commit();
            }
        }

        /// <summary>
        /// Works in two passes inside one transaction. The first redraws the rectangles in every
        /// local frame definition whose name maps to this sheet. The second updates the stored info
        /// of every block reference to those definitions. The return value is the number of
        /// references updated, and it is 0 with nothing changed when any check above fails.
        /// </summary>
        public static int SyncTemplateToExistingFrames(Database db, string sheetName)
        {
            var template = GetTemplate(sheetName);
            if (db == null || template == null)
                return 0;
            bool hasAny =
                template.NameRegion != null ||
                template.NumberRegion != null ||
                template.SubItemRegion != null;
            if (!hasAny)
                return 0;

            string normalizedSheet = NormalizeSheetName(sheetName);
            if (string.IsNullOrWhiteSpace(normalizedSheet))
                return 0;

            int updated = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var sheetMatchedFrameDefIds = new HashSet<ObjectId>();

                // 第一步：先更新所有匹配“图幅规格”的图框定义本体
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = null;
                    try { btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                    catch { }
                    if (btr == null) continue;
                    // Layouts, external-reference definitions and dependent definitions are
                    // skipped, so only definitions local to this drawing are edited.
                    if (btr.IsLayout || btr.IsFromExternalReference || btr.IsDependent) continue;

                    if (!IsFrameBlockForSheet(btr.Name, normalizedSheet))
                        continue;

                    // 明确只更新图框图块定义，绝不改标题块图块定义。
                    btr.UpgradeOpen();
                    // The scale is read per definition, so frames of one sheet size at different
                    // scales each get rectangles sized to their own scale.
                    double frameScale = SheetInfoHelper.GetScaleFromFrameBlock(btr, tr);
                    UpsertRegionRect(tr, db, btr, frameScale, "AI-图框信息-图名", template.NameRegion, overwrite: true);
                    UpsertRegionRect(tr, db, btr, frameScale, "AI-图框信息-图号", template.NumberRegion, overwrite: true);
                    UpsertRegionRect(tr, db, btr, frameScale, "AI-图框信息-子项", template.SubItemRegion, overwrite: true);
                    sheetMatchedFrameDefIds.Add(id);
                }

                // 第二步：只更新这些“匹配图框定义”对应的块参照附属信息
                if (sheetMatchedFrameDefIds.Count > 0)
                {
                    // Every block table record is scanned, so references nested inside other block
                    // definitions are updated and counted along with those in model and paper
                    // space.
                    foreach (ObjectId recId in bt)
                    {
                        BlockTableRecord btr = null;
                        try { btr = tr.GetObject(recId, OpenMode.ForRead) as BlockTableRecord; }
                        catch { }
                        if (btr == null) continue;

                        foreach (ObjectId brId in btr)
                        {
                            BlockReference br = null;
                            try { br = tr.GetObject(brId, OpenMode.ForRead) as BlockReference; }
                            catch { }
                            if (br == null) continue;
                            if (!sheetMatchedFrameDefIds.Contains(br.BlockTableRecord)) continue;

                            var frameBtr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                            double frameScale = SheetInfoHelper.GetScaleFromFrameBlock(frameBtr, tr);
                            var info = SheetInfoStore.GetFromBlockRef(brId, tr);
                            info.SheetSize = normalizedSheet;
                            info.Scale = frameScale;
                            if (template.NameRegion != null) info.NameRegion = (double[])template.NameRegion.Clone();
                            if (template.NumberRegion != null) info.NumberRegion = (double[])template.NumberRegion.Clone();
                            if (template.SubItemRegion != null) info.SubItemRegion = (double[])template.SubItemRegion.Clone();
                            SheetInfoStore.SetToBlockRef(brId, info, frameScale, tr);
                            // Counts references, not definitions: two inserts of one frame add
                            // two.
                            updated++;
                        }
                    }
                }

                tr.Commit();
            }

            return updated;
        }

        /// <summary>
        /// True only when the name starts with AiFrameBlockPrefix, ignoring case, and the sheet
        /// name SheetInfoHelper extracts from it normalizes to the same value.
        /// </summary>
        private static bool IsFrameBlockForSheet(string blockName, string normalizedSheet)
        {
            if (string.IsNullOrWhiteSpace(blockName) || string.IsNullOrWhiteSpace(normalizedSheet))
                return false;
            // 匹配 AI图框 前缀（大小写不敏感）
            if (!blockName.StartsWith(AiFrameBlockPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string blockSheet = NormalizeSheetName(SheetInfoHelper.GetSheetNameFromBlockName(blockName));
            return string.Equals(blockSheet, normalizedSheet, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// New layers are created non-plottable, so the region outlines appear on screen but not in
        /// plots.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var layer = new LayerTableRecord { Name = layerName, IsPlottable = false };
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
        }

        /// <summary>
        /// With overwrite, erases every non-erased polyline on layerName in the definition and then
        /// draws a new one. Without it, returns at the first such polyline and leaves it untouched.
        /// Values are multiplied by frameScale, so region {10, 5, 110, 25} at scale 100 becomes a
        /// rectangle from (1000, 500) to (11000, 2500).
        /// </summary>
        private static void UpsertRegionRect(Transaction tr, Database db, BlockTableRecord frameBtr, double frameScale, string layerName, double[] region, bool overwrite = false)
        {
            if (region == null || region.Length != 4)
                return;

            bool hasExisting = false;
            var existingIds = new List<ObjectId>();
            foreach (ObjectId id in frameBtr)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Only polylines on exactly this layer name count; entities that fail to open
                    // are silently skipped.
                    if (e is Polyline && e.Layer == layerName && !e.IsErased)
                    {
                        hasExisting = true;
                        if (overwrite)
                            existingIds.Add(id);
                        else
                            break;
                    }
                }
                catch { }
            }

            if (hasExisting && !overwrite)
                return;

            foreach (var id in existingIds)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (e != null && !e.IsErased)
                        e.Erase(true);
                }
                catch { }
            }

            EnsureLayer(tr, db, layerName);

            double minX = region[0] * frameScale;
            double minY = region[1] * frameScale;
            double maxX = region[2] * frameScale;
            double maxY = region[3] * frameScale;

            // Corners go lower-left, lower-right, upper-right, upper-left when min is below max;
            // Closed adds the last side back to the first vertex.
            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            pl.Closed = true;
            pl.Layer = layerName;
            pl.Color = Color.FromColorIndex(ColorMethod.ByLayer, 4);

            // The polyline is added inside the caller's transaction, so nothing persists until
            // that transaction commits.
            frameBtr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }
    }
}
