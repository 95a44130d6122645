/*
 * Repoints external references in split-out drawings to copied reference files, builds an
 * alias-to-output-name map for them, and replaces missing fonts in output and reference drawings.
 * RelinkOutputXrefsAndBuildMap drives the relinking: it seeds the map from the source references,
 * opens the output file as a side database, and matches each reference to a copy by path, then by
 * name, then by searching the reference folder. It writes relative paths and saves. Font
 * substitution follows the same open-edit-save pattern on each file. The path helpers never throw:
 * on failure they fall back to the input, an empty string or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// Returns the name map even when relinking is skipped or fails, so callers always get at
        /// least the source-side aliases. Unloaded references are left untouched. Each relinked
        /// reference adds aliases that point at its output block name, overwriting the source-name
        /// entries seeded earlier. Paths are only written, not reloaded, so the saved file resolves
        /// them the next time it is opened.
        /// </summary>
        private static Dictionary<string, string> RelinkOutputXrefsAndBuildMap(string outputPath, string outputDir, List<XrefCopyInfo> copies, SplitXrefContext context, string xrefFolder)
        {
            // Seeded before the early return so a missing output file or an empty copy list still
            // yields aliases built from the source references.
            Dictionary<string, string> nameMap = BuildInitialXrefNameMapFromSourceManager(context, copies);
            if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath) || copies == null || copies.Count == 0)
            {
                return nameMap;
            }

            try
            {
                int relinked = 0;
                int missing = 0;
                // When the given folder is unusable, the folder of the first copied file that
                // exists stands in as the search root for the fallback lookup below.
                if (string.IsNullOrWhiteSpace(xrefFolder) || !Directory.Exists(xrefFolder))
                {
                    xrefFolder = GetExistingXrefFolderFromCopies(copies);
                }

                // The output drawing is read into a database with no document window, so any
                // prompts raised while it loads are suppressed rather than shown.
                using (new CommandDialogSuppressionScope())
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(outputPath, FileOpenMode.OpenForReadAndAllShare, true, "");
                    // CloseInput(true) loads the whole file into memory and releases it, which
                    // SaveAs needs later in order to overwrite the same path.
                    db.CloseInput(true);

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        List<XrefInfo> outputXrefs = CollectOutputXrefsFromBlockTable(db, tr);
                        // ToList takes a snapshot, so opening records for write inside the loop
                        // does not change the sequence being walked.
                        foreach (XrefInfo outputXref in outputXrefs.Where(x => x != null && x.BlockTableRecordId != ObjectId.Null).Where(x => !x.IsUnloaded).ToList())
                        {
                            XrefCopyInfo copy = FindMatchingCopiedXref(outputXref, outputDir, copies);
                            // A matched copy's destination wins; the folder search only runs when
                            // no copy matched or the copy has no destination.
                            string resolvedOutputPath = copy?.DestPath;
                            if (string.IsNullOrWhiteSpace(resolvedOutputPath))
                            {
                                resolvedOutputPath = FindXrefFileInOutputFolder(outputXref, xrefFolder);
                            }

                            // A reference whose target cannot be located keeps its old path and is
                            // only counted and logged, so one broken reference does not stop the
                            // rest.
                            if (string.IsNullOrWhiteSpace(resolvedOutputPath) || !File.Exists(resolvedOutputPath))
                            {
                                missing++;
                                Log("输出DWG外参未找到参照底图目标: name=" + outputXref.Name + ", path=" + outputXref.Path + ", xrefFolder=" + xrefFolder);
                                continue;
                            }

                            BlockTableRecord br = tr.GetObject(outputXref.BlockTableRecordId, OpenMode.ForWrite, false) as BlockTableRecord;
                            if (br == null)
                            {
                                continue;
                            }

                            // Becomes relative only when the target lies under outputDir; a target
                            // elsewhere stays absolute (see MakeRelativePath).
                            br.PathName = MakeRelativePath(outputDir, resolvedOutputPath);
                            if (copy != null)
                            {
                                AddXrefNameMap(nameMap, copy.SourceXref, copy.SourcePath, outputXref.Name);
                            }
                            else
                            {
                                // With no copy, the alias is the found file's name without
                                // extension, for example a file found as Plan-A.dwg maps "Plan-A"
                                // and "plana" to the output name.
                                AddXrefNameMap(nameMap, null, resolvedOutputPath, outputXref.Name);
                            }
                            relinked++;
                            Log("输出DWG外参重定名: sourceName=" + copy?.SourceXref?.Name + ", outputName=" + outputXref.Name + ", path=" + br.PathName);
                        }

                        tr.Commit();
                    }

                    // Saving in the file's original format keeps the output readable by the same
                    // program versions as before.
                    db.SaveAs(outputPath, db.OriginalFileVersion);
                }

                Log("输出DWG外参路径写入完成(未重载参照): relinked=" + relinked + ", missing=" + missing + ", mapCount=" + nameMap.Count + ", output=" + outputPath);
            }
            catch (Exception ex)
            {
                Log("输出DWG外参重定向失败: " + outputPath + " | " + ex);
            }

            return nameMap;
        }

        /// <summary>
        /// Makes the layers from the output drawing's references appear in its layer table by
        /// resolving the references in an already open database. It is skipped when such layers
        /// already exist, so a drawing that resolved them on load is not resolved again.
        /// </summary>
        private static void ResolveOutputXrefsForLayerTable(Database db, string outputPath, List<XrefCopyInfo> copies)
        {
            if (db == null)
            {
                return;
            }

            int before = CountXrefDependentLayers(db);
            if (before > 0)
            {
                Log("输出DWG外参依赖图层已存在，跳过解析: count=" + before + ", output=" + outputPath);
                return;
            }

            try
            {
                // The copied reference files are fixed before resolving, so the styles loaded
                // through them already point at the replacement fonts.
                ApplyFontSubstitutionToCopiedXrefs(copies);
                try
                {
                    // If resolving with the first argument true throws, it is retried once with
                    // false; an exception from the retry is caught by the outer handler and
                    // logged.
                    db.ResolveXrefs(true, false);
                }
                catch
                {
                    db.ResolveXrefs(false, false);
                }

                int after = CountXrefDependentLayers(db);
                Log("输出DWG外参解析生成图层表: before=" + before + ", after=" + after + ", output=" + outputPath);
            }
            catch (Exception ex)
            {
                Log("输出DWG外参解析生成图层表失败: output=" + outputPath + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the file-level font replacement once per distinct destination file. The full path
        /// is compared ignoring case, so two copies that land on the same file are handled once. A
        /// failure on one file is logged and the loop moves on to the next.
        /// </summary>
        private static void ApplyFontSubstitutionToCopiedXrefs(List<XrefCopyInfo> copies)
        {
            if (copies == null || copies.Count == 0)
            {
                return;
            }

            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XrefCopyInfo copy in copies)
            {
                string path = copy?.DestPath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                try
                {
                    string fullPath = Path.GetFullPath(path);
                    // Add returns false for a path already seen, which is how duplicates are
                    // skipped.
                    if (!files.Add(fullPath))
                    {
                        continue;
                    }

                    ApplyFontSubstitutionToDwg(fullPath, "参照底图DWG");
                }
                catch (Exception ex)
                {
                    Log("参照底图DWG字体替换失败: file=" + path + " | " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists every attached or overlaid reference block in the block table as stored, without
        /// resolving anything. Each XrefInfo carries the record id for later write access. An error
        /// partway through is logged, and the records read so far are returned.
        /// </summary>
        private static List<XrefInfo> CollectOutputXrefsFromBlockTable(Database db, Transaction tr)
        {
            List<XrefInfo> list = new List<XrefInfo>();
            if (db == null || tr == null)
            {
                return list;
            }

            try
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (bt == null)
                {
                    return list;
                }

                foreach (ObjectId brId in bt)
                {
                    BlockTableRecord br = tr.GetObject(brId, OpenMode.ForRead, false) as BlockTableRecord;
                    // Ordinary block definitions are skipped; only records that come from an
                    // external reference, attached or overlaid, are kept.
                    if (br == null || (!br.IsFromExternalReference && !br.IsFromOverlayReference))
                    {
                        continue;
                    }

                    list.Add(new XrefInfo
                    {
                        BlockTableRecordId = brId,
                        Name = br.Name,
                        Path = br.PathName,
                        IsOverlay = br.IsFromOverlayReference,
                        IsResolved = br.IsResolved,
                        IsDependent = br.IsDependent,
                        IsUnloaded = br.IsUnloaded,
                        StatusText = "OutputBlockTable"
                    });
                }

                Log("输出DWG块表外参读取完成(未解析参照): count=" + list.Count);
            }
            catch (Exception ex)
            {
                Log("输出DWG块表外参读取失败: " + ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Builds a case-insensitive map in which each source reference's aliases point to its own
        /// source name. The aliases are the block name, the source file name, and the name found
        /// under a ".dwg.Attach" folder, each stored also in normalized form. Later relinking
        /// overwrites these values with output names. Null copies, copies without a source
        /// reference, and unloaded source references add nothing.
        /// </summary>
        private static Dictionary<string, string> BuildInitialXrefNameMapFromSourceManager(SplitXrefContext context, List<XrefCopyInfo> copies)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (XrefCopyInfo copy in copies ?? new List<XrefCopyInfo>())
            {
                if (copy?.SourceXref == null)
                {
                    continue;
                }

                AddXrefNameMap(map, copy.SourceXref, copy.SourcePath, copy.SourceXref.Name);
                string sourceFileName = Path.GetFileNameWithoutExtension(copy.SourcePath ?? "");
                if (!string.IsNullOrWhiteSpace(sourceFileName))
                {
                    AddXrefMapAlias(map, sourceFileName, copy.SourceXref.Name);
                }

                // Covers a reference attached from a folder ending in ".dwg.Attach": for a path
                // ending in Main.dwg.Attach\sub\Ref.dwg the alias is "Ref".
                string attachRelativeName = Path.GetFileNameWithoutExtension(ExtractAttachRelativePath(copy.SourceXref.Path ?? ""));
                if (!string.IsNullOrWhiteSpace(attachRelativeName))
                {
                    AddXrefMapAlias(map, attachRelativeName, copy.SourceXref.Name);
                }
            }

            // Source references from the context that have no copy still get self-mapping aliases,
            // so lookups by their names resolve to a known name.
            foreach (XrefInfo sourceXref in context?.SourceXrefs ?? new List<XrefInfo>())
            {
                if (sourceXref == null || sourceXref.IsUnloaded)
                {
                    continue;
                }

                AddXrefMapAlias(map, sourceXref.Name, sourceXref.Name);
                AddXrefMapAlias(map, Path.GetFileNameWithoutExtension(sourceXref.Path ?? ""), sourceXref.Name);
                AddXrefMapAlias(map, Path.GetFileNameWithoutExtension(ExtractAttachRelativePath(sourceXref.Path ?? "")), sourceXref.Name);
            }

            Log("源图参照管理器初始图层映射: count=" + map.Count);
            return map;
        }

        /// <summary>
        /// Tries four ways to match, strictest first, and returns the first copy found. First the
        /// resolved output path is compared with each copy's normalized source path. Then the block
        /// name is compared with the copy's source reference name, then the file name with the
        /// source file name. Last, the block name is compared with the source file name without
        /// extension. Each comparison ignores case. Returns null when nothing matches or the inputs
        /// are null.
        /// </summary>
        private static XrefCopyInfo FindMatchingCopiedXref(XrefInfo outputXref, string outputDir, List<XrefCopyInfo> copies)
        {
            if (outputXref == null || copies == null)
            {
                return null;
            }

            // A relative stored path is resolved against the output folder, and a file that is not
            // there may be found by the nearby search in ResolveXrefPath.
            string outputResolvedPath = ResolveXrefPath(outputDir, outputXref.Path);
            string outputPathKey = NormalizePathKey(outputResolvedPath);
            if (!string.IsNullOrWhiteSpace(outputPathKey))
            {
                XrefCopyInfo byPath = copies.FirstOrDefault(x => string.Equals(NormalizePathKey(x.SourcePath), outputPathKey, StringComparison.OrdinalIgnoreCase));
                if (byPath != null)
                {
                    return byPath;
                }
            }

            XrefCopyInfo byName = copies.FirstOrDefault(x => string.Equals(x.SourceXref?.Name, outputXref.Name, StringComparison.OrdinalIgnoreCase));
            if (byName != null)
            {
                return byName;
            }

            string outputFile = Path.GetFileName(outputXref.Path ?? "");
            if (!string.IsNullOrWhiteSpace(outputFile))
            {
                XrefCopyInfo byFile = copies.FirstOrDefault(x => string.Equals(Path.GetFileName(x.SourcePath ?? ""), outputFile, StringComparison.OrdinalIgnoreCase));
                if (byFile != null)
                {
                    return byFile;
                }
            }

            // Last resort for blocks named after their file, for example block "Ref" matching a
            // copy whose source is Ref.dwg.
            return copies.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x.SourcePath ?? ""), outputXref.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first copy destination folder that exists on disk, or an empty string when
        /// there is none or the lookup throws.
        /// </summary>
        private static string GetExistingXrefFolderFromCopies(List<XrefCopyInfo> copies)
        {
            try
            {
                return (copies?.Select(x => SafeDirectoryName(x?.DestPath))
                    .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Searches xrefFolder and all of its subfolders for the reference's file. Candidates are
        /// tried in this order: the stored file name, the block name, then the block name plus
        /// ".dwg" when it has no extension. For each, the top folder is checked before the
        /// recursive search. If all of them fail, any .dwg whose normalized name equals, contains
        /// or is contained in the normalized block name is accepted, and the first one enumerated
        /// wins. Returns an empty string when nothing is found.
        /// </summary>
        private static string FindXrefFileInOutputFolder(XrefInfo outputXref, string xrefFolder)
        {
            if (outputXref == null || string.IsNullOrWhiteSpace(xrefFolder) || !Directory.Exists(xrefFolder))
            {
                return "";
            }

            List<string> candidates = new List<string>();
            string fileName = Path.GetFileName(outputXref.Path ?? "");
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                candidates.Add(fileName);
            }

            if (!string.IsNullOrWhiteSpace(outputXref.Name))
            {
                candidates.Add(outputXref.Name);
                if (!Path.HasExtension(outputXref.Name))
                {
                    candidates.Add(outputXref.Name + ".dwg");
                }
            }

            foreach (string candidate in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string direct = Path.Combine(xrefFolder, candidate);
                    if (File.Exists(direct))
                    {
                        return direct;
                    }

                    // Path.GetFileName keeps the search pattern to a single name even when a
                    // candidate carries folder parts.
                    string found = Directory.EnumerateFiles(xrefFolder, Path.GetFileName(candidate), SearchOption.AllDirectories).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
                catch
                {
                }
            }

            string normalizedOutputName = NormalizeXrefNameForMatch(outputXref.Name);
            if (!string.IsNullOrWhiteSpace(normalizedOutputName))
            {
                try
                {
                    // Containment matching is loose, so with the recursive order several files may
                    // qualify and the first one enumerated is returned.
                    string found = Directory.EnumerateFiles(xrefFolder, "*.dwg", SearchOption.AllDirectories)
                        .FirstOrDefault(x =>
                        {
                            string fileNameNormalized = NormalizeXrefNameForMatch(Path.GetFileNameWithoutExtension(x));
                            return string.Equals(fileNameNormalized, normalizedOutputName, StringComparison.OrdinalIgnoreCase) ||
                                fileNameNormalized.IndexOf(normalizedOutputName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                normalizedOutputName.IndexOf(fileNameNormalized, StringComparison.OrdinalIgnoreCase) >= 0;
                        });
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
                catch
                {
                }
            }

            return "";
        }

        /// <summary>
        /// Produces a loose comparison key. It drops the extension and surrounding spaces, strips
        /// one of two fixed prefixes (the first is checked before the second), removes spaces,
        /// hyphens and underscores, and lowercases the result. Example: "Base-Plan_01.dwg" becomes
        /// "baseplan01".
        /// </summary>
        private static string NormalizeXrefNameForMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            string normalized = Path.GetFileNameWithoutExtension(value).Trim();
            if (normalized.StartsWith("__覆盖_", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("__覆盖_".Length);
            }

            if (normalized.StartsWith("__附着_", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("__附着_".Length);
            }

            return normalized.Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
        }

        /// <summary>
        /// Adds aliases for the source block name and for the source file name without extension,
        /// all pointing to outputName. The file name comes from sourcePath and falls back to the
        /// reference's stored path only when sourcePath is null.
        /// </summary>
        private static void AddXrefNameMap(Dictionary<string, string> nameMap, XrefInfo sourceXref, string sourcePath, string outputName)
        {
            if (nameMap == null || string.IsNullOrWhiteSpace(outputName))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(sourceXref?.Name))
            {
                AddXrefMapAlias(nameMap, sourceXref.Name, outputName);
            }

            string sourceFileName = Path.GetFileNameWithoutExtension(sourcePath ?? sourceXref?.Path ?? "");
            if (!string.IsNullOrWhiteSpace(sourceFileName))
            {
                AddXrefMapAlias(nameMap, sourceFileName, outputName);
            }
        }

        /// <summary>
        /// Stores the alias both as given and in normalized form. Existing keys are overwritten, so
        /// the last writer decides the output name. Blank aliases or output names are ignored.
        /// </summary>
        private static void AddXrefMapAlias(Dictionary<string, string> nameMap, string alias, string outputName)
        {
            if (nameMap == null || string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(outputName))
            {
                return;
            }

            nameMap[alias] = outputName;
            string normalized = NormalizeXrefNameForMatch(alias);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                nameMap[normalized] = outputName;
            }
        }

        /// <summary>
        /// Turns path into a path relative to baseDir when it lies inside it, and returns it
        /// unchanged otherwise or on any path error. Example: base C:\out with C:\out\xref\a.dwg
        /// gives "xref\a.dwg"; C:\other\a.dwg comes back unchanged.
        /// </summary>
        private static string MakeRelativePath(string baseDir, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            try
            {
                string fullBase = Path.GetFullPath(baseDir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullPath = Path.GetFullPath(path);
                // The trailing separator stops a sibling folder from matching: C:\out2\a.dwg does
                // not start with "C:\out\".
                string prefix = fullBase + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return fullPath.Substring(prefix.Length);
                }
            }
            catch
            {
            }

            return path;
        }

        /// <summary>
        /// Builds a key for comparing paths: the full path without a trailing separator. If the
        /// path is malformed it falls back to the trimmed input; blank input gives an empty string.
        /// </summary>
        private static string NormalizePathKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Skips paths that are blank or missing; otherwise the output drawing gets the same
        /// style-by-style font replacement as the reference copies.
        /// </summary>
        private static void ApplyFontSubstitutionToOutput(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath))
            {
                return;
            }

            ApplyFontSubstitutionToDwg(outputPath, "输出DWG");
        }

        /// <summary>
        /// Works on a drawing already open as a document, not on a file. "Permanent" mode (compared
        /// ignoring case) rewrites the style fonts; any other mode applies only the temporary
        /// big-font replacement. The view is refreshed and success logged only when something
        /// changed; errors are logged and swallowed.
        /// </summary>
        private static void ApplyFontSubstitutionToDocument(Document doc, string label)
        {
            if (doc == null)
            {
                return;
            }

            try
            {
                FontSubstitutionSettings settings = LoadSplitFontSettings();
                bool changed;
                using (new CommandDialogSuppressionScope())
                using (new MultiFileOpenDialog.AutoCadOpenSuppressionScope(settings))
                {
                    changed = string.Equals(settings.ReplacementMode, "Permanent", StringComparison.OrdinalIgnoreCase)
                        ? MultiFileOpenDialog.TryApplyFontsToTextStyles(doc, settings)
                        : MultiFileOpenDialog.TryApplyTemporaryBigFontToTextStyles(doc, settings);
                }

                if (changed)
                {
                    MultiFileOpenDialog.RefreshDocumentView(doc);
                    Log(label + "字体替换完成: doc=" + doc.Name);
                }
            }
            catch (Exception ex)
            {
                Log(label + "字体替换失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the file as a side database and, style by style, replaces missing fonts with the
        /// configured ones. It returns without opening the file when neither font is configured.
        /// The file is saved in its original format only when at least one style changed, so
        /// untouched files are not rewritten.
        /// </summary>
        private static void ApplyFontSubstitutionToDwg(string path, string label)
        {
            try
            {
                FontSubstitutionSettings settings = LoadSplitFontSettings();
                string regularFont = MultiFileOpenDialog.NormalizeFontValue(settings.RegularFont, settings.RegularFontPath);
                string bigFont = MultiFileOpenDialog.NormalizeFontValue(settings.BigFont, settings.BigFontPath);
                if (string.IsNullOrWhiteSpace(regularFont) && string.IsNullOrWhiteSpace(bigFont))
                {
                    return;
                }

                int changedCount = 0;
                using (new CommandDialogSuppressionScope())
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                    db.CloseInput(true);
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TextStyleTable table = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead, false) as TextStyleTable;
                        if (table == null)
                        {
                            // Returning here disposes the transaction without committing, and the
                            // file is not saved.
                            return;
                        }

                        foreach (ObjectId id in table)
                        {
                            TextStyleTableRecord record = tr.GetObject(id, OpenMode.ForRead, false) as TextStyleTableRecord;
                            if (record == null)
                            {
                                continue;
                            }

                            bool changed = false;
                            // The regular font is replaced only when the current one is reported
                            // missing; a style whose font can be found keeps it.
                            if (!string.IsNullOrWhiteSpace(regularFont) &&
                                MultiFileOpenDialog.IsMissingFont(record.FileName, false, settings.FontPaths))
                            {
                                record.UpgradeOpen();
                                record.FileName = regularFont;
                                changed = true;
                            }

                            if (!string.IsNullOrWhiteSpace(bigFont))
                            {
                                // The big font is also set when the style needs one, even if its
                                // current big font is not missing.
                                if (MultiFileOpenDialog.IsMissingFont(record.BigFontFileName, true, settings.FontPaths) ||
                                    MultiFileOpenDialog.StyleNeedsBigFont(record))
                                {
                                    // The style may already be open for write from the
                                    // regular-font step, so it is only upgraded when it is not.
                                    if (!record.IsWriteEnabled)
                                    {
                                        record.UpgradeOpen();
                                    }
                                    record.BigFontFileName = bigFont;
                                    changed = true;
                                }
                            }

                            if (changed)
                            {
                                changedCount++;
                            }
                        }

                        tr.Commit();
                    }

                    if (changedCount > 0)
                    {
                        db.SaveAs(path, db.OriginalFileVersion);
                    }
                }

                if (changedCount > 0)
                {
                    Log(label + "字体替换完成: changedStyles=" + changedCount + ", file=" + path);
                }
            }
            catch (Exception ex)
            {
                Log(label + "字体替换失败: file=" + path + " | " + ex.Message);
            }
        }
        /// <summary>
        /// Copies one reference file into xrefFolder and returns where it lands. The relative
        /// destination comes from GetXrefRelativeCopyPath. The copied map takes full source paths
        /// to their destinations: when a source is already in it, its destination is returned
        /// without copying again, and a destination another source holds gets a _2, _3, …
        /// suffix. Otherwise folders are created and an existing read-only file is cleared, then
        /// overwritten. Copy errors are not caught here and reach the caller.
        /// </summary>
        private static string CopySingleXrefFile(string sourcePath, string xrefFolder, string xrefPath, Dictionary<string, string> copied)
        {
            string sourceFull = Path.GetFullPath(sourcePath);
            string destPath;
            if (copied.TryGetValue(sourceFull, out destPath))
            {
                return destPath;
            }

            destPath = Path.Combine(xrefFolder, GetXrefRelativeCopyPath(sourcePath, xrefPath));
            string dir = Path.GetDirectoryName(destPath) ?? "";
            string name = Path.GetFileNameWithoutExtension(destPath);
            string ext = Path.GetExtension(destPath);
            for (int i = 2; copied.Values.Any(taken => string.Equals(Path.GetFullPath(taken), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase)); i++)
            {
                destPath = Path.Combine(dir, name + "_" + i + ext);
            }

            copied[sourceFull] = destPath;

            Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? xrefFolder);
            // File.Copy with overwrite fails on a read-only destination, so the attribute is
            // cleared first; this only matters when the file already exists.
            TryClearReadOnlyAttribute(destPath);
            File.Copy(sourcePath, destPath, true);
            return destPath;
        }

        /// <summary>
        /// Removes only the read-only flag and keeps the other attributes; missing files are
        /// ignored and failures are logged, not thrown.
        /// </summary>
        private static void TryClearReadOnlyAttribute(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex)
            {
                Log("清除只读属性失败: " + path + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the path under ".dwg.Attach" taken from the stored reference path, then the same
        /// from the source path. Without either it uses the bare file name, so the copy lands
        /// directly in the reference folder.
        /// </summary>
        private static string GetXrefRelativeCopyPath(string sourcePath, string xrefPath)
        {
            string attachRelative = ExtractAttachRelativePath(xrefPath);
            if (!string.IsNullOrWhiteSpace(attachRelative))
            {
                return attachRelative;
            }

            attachRelative = ExtractAttachRelativePath(sourcePath);
            if (!string.IsNullOrWhiteSpace(attachRelative))
            {
                return attachRelative;
            }

            return Path.GetFileName(sourcePath);
        }

        /// <summary>
        /// Returns the part of a path starting at the folder that ends in ".dwg.Attach", with each
        /// segment passed through SanitizeFileName. Returns an empty string if there is no such
        /// folder, the path does not end in .dwg, or anything throws.
        /// </summary>
        private static string ExtractAttachRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            try
            {
                string normalized = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                string anchor = ".dwg.Attach" + Path.DirectorySeparatorChar;
                int anchorIndex = normalized.IndexOf(anchor, StringComparison.OrdinalIgnoreCase);
                if (anchorIndex < 0)
                {
                    return "";
                }

                // Searching backwards from the anchor finds the separator before the folder name,
                // so the folder itself is kept. Example: D:\proj\Main.dwg.Attach\sub\Ref.dwg gives
                // start just after "proj\", so the candidate is Main.dwg.Attach\sub\Ref.dwg.
                int start = normalized.LastIndexOf(Path.DirectorySeparatorChar, anchorIndex);
                start = start < 0 ? 0 : start + 1;
                string candidate = normalized.Substring(start);
                if (string.IsNullOrWhiteSpace(candidate) || !candidate.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                // Empty segments from doubled separators are dropped before the parts are joined
                // again with Path.Combine.
                string[] parts = candidate.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(SanitizeFileName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();
                return parts.Length == 0 ? "" : Path.Combine(parts);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns a stored reference path into a file path. A rooted path is kept if it exists;
        /// otherwise the same file name is searched near the stored folder. A relative path is
        /// joined to baseDir and checked, then searched near baseDir. When nothing is found the
        /// unfound best guess is returned; blank input gives null, and an exception returns the
        /// input unchanged.
        /// </summary>
        private static string ResolveXrefPath(string baseDir, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                if (Path.IsPathRooted(path))
                {
                    return File.Exists(path) ? path : (TryFindNearbyFile(SafeDirectoryName(path), Path.GetFileName(path)) ?? path);
                }

                string combined = Path.GetFullPath(Path.Combine(baseDir ?? "", path));
                if (File.Exists(combined))
                {
                    return combined;
                }

                string fileName = Path.GetFileName(path);
                string nearby = TryFindNearbyFile(baseDir, fileName);
                if (!string.IsNullOrWhiteSpace(nearby))
                {
                    return nearby;
                }
                return combined;
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Looks for fileName in baseDir and up to five parent folders, stopping early at the drive
        /// root. At each level the folder itself is checked first, then a breadth-first search from
        /// that folder with 160 passed as the limit. The first hit is returned; null means not
        /// found or an error, which is logged.
        /// </summary>
        private static string TryFindNearbyFile(string baseDir, string fileName)
        {
            if (string.IsNullOrWhiteSpace(baseDir) || string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            try
            {
                DirectoryInfo current = new DirectoryInfo(baseDir);
                for (int i = 0; current != null && i < 6; i++, current = current.Parent)
                {
                    string direct = Path.Combine(current.FullName, fileName);
                    if (File.Exists(direct))
                    {
                        return direct;
                    }

                    string found = TryFindFileBreadthFirst(current.FullName, fileName, 160);
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("搜索外参文件失败: " + fileName + " | " + ex.Message);
            }

            return null;
        }
    }
}
