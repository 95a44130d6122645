/*
 * Two public entry points run the same pipeline over an AutoCAD Database. The pipeline scans for
 * proxy objects, resolves references, repairs broken paths and optionally reloads. It then
 * collects the reference list from the block table merged with the xref graph, keeps the bindable
 * ones, validates them, calls BindXrefs and saves. One entry works on an open document's database
 * and can write a copy; the other reads a file into a document-less database and always writes to
 * a new path. Every step reports into one XrefBindResult, whose Success is derived from an empty
 * Issues list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin;

/// <summary>
/// All members are static and keep no state between calls; each call builds its own result and
/// touches only the Database it is given.
/// </summary>
public static class XrefBindService
{
    /// <summary>
    /// Binds the references of an open document's database in place. With saveAsMode it then writes
    /// a full copy to outputPath; otherwise nothing is saved here and the changes stay in the open
    /// document. Problems come back as issues rather than exceptions, except for a null document.
    /// </summary>
    public static XrefBindResult BindOpenDocument(Document doc, string outputPath, bool saveAsMode, XrefBindOptions options = null)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        if (options == null) options = new XrefBindOptions();

        Database db = doc.Database;
        string sourcePath = db?.Filename;
        // Without save-as, the reported output is the drawing's own file name, which can be empty
        // for a drawing that was never saved.
        XrefBindResult result = new XrefBindResult
        {
            OutputPath = saveAsMode ? outputPath : sourcePath
        };

        if (db == null)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.BindFailed,
                Message = "当前文档数据库不可用。"
            });
            return result;
        }

        // The target is checked before anything is changed, so a bad output path leaves the open
        // drawing untouched.
        if (saveAsMode)
        {
            // An empty target here becomes an InvalidPath issue, while the saved-drawing entry
            // throws for the same input.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                result.Issues.Add(new XrefBindIssue
                {
                    Kind = XrefBindIssueKind.InvalidPath,
                    Message = "绑定另存输出路径为空。"
                });
                return result;
            }

            XrefBindIssue outputIssue = ValidateOutputPath(sourcePath, outputPath);
            if (outputIssue != null)
            {
                result.Issues.Add(outputIssue);
                return result;
            }

            string referenceDir = Path.GetDirectoryName(sourcePath);
            if (CollectXrefs(db).Any(x => SamePath(x.Path, outputPath)
                || SamePath(ResolveCandidatePath(referenceDir, x.Path), outputPath)))
            {
                result.Issues.Add(new XrefBindIssue
                {
                    Kind = XrefBindIssueKind.SelfReference,
                    Path = outputPath,
                    Message = "输出文件名与外部参照文件相同，可能形成自引用，已停止。"
                });
                return result;
            }
        }

        // In save-as mode the binding still happens in the open document's database; only the save
        // goes to a separate file.
        BindDatabaseInPlace(db, sourcePath, options, result);
        // BindDatabaseInPlace sets Success itself. Any earlier issue, including a failed reload,
        // makes it false and skips the copy.
        if (!result.Success)
        {
            return result;
        }

        // Unlike the saved-drawing path, this writes a copy even when the drawing had no
        // references, because BindDatabaseInPlace reports success in that case.
        if (saveAsMode)
        {
            SaveDatabaseCopy(db, outputPath, result);
        }

        // Recomputed because a failed copy adds a SaveFailed issue after Success was already set
        // to true.
        result.Success = result.Issues.Count == 0;
        return result;
    }

    /// <summary>
    /// Opens a saved drawing, uses AutoCAD managed APIs to bind external references,
    /// then writes the result through AutoCAD SaveAs.
    /// </summary>
    public static XrefBindResult BindSavedDrawingCopyAndSaveAs(string sourcePath, string outputPath, XrefBindOptions options = null)
    {
        // Argument problems throw here instead of becoming issues; only failures after these
        // checks are reported in the result.
        if (string.IsNullOrWhiteSpace(sourcePath)) throw new ArgumentException("Source path is empty.", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("Output path is empty.", nameof(outputPath));
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Source drawing does not exist.", sourcePath);
        if (options == null) options = new XrefBindOptions();

        XrefBindResult result = new XrefBindResult
        {
            OutputPath = outputPath
        };

        // This is the same target check as in the open-document path. It runs before the drawing
        // is read, so a locked or identical target costs no load.
        XrefBindIssue outputIssue = ValidateOutputPath(sourcePath, outputPath);
        if (outputIssue != null)
        {
            result.Issues.Add(outputIssue);
            return result;
        }

        // This database has no default drawing and no document. It is filled only by ReadDwgFile
        // and is disposed when the using block ends.
        using (Database db = new Database(false, true))
        {
            db.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, "");
            // CloseInput(true) finishes loading the whole file into memory and releases the source
            // file, so the drawing can be changed and saved elsewhere without holding the original
            // open.
            db.CloseInput(true);

            // The proxy scan runs first, so its counts are available for the message if BindXrefs
            // throws later.
            XrefProxyAnalysis proxyAnalysis = AnalyzeProxyObjects(db);
            result.ProxyObjectCount = proxyAnalysis.ProxyObjectCount;
            foreach (XrefProxySource source in proxyAnalysis.Sources)
            {
                AddProxySource(result.ProxySources, source);
            }
            // Resolving before relinking gives the block records a current resolution state.
            // RelinkMissingXrefs then only rewrites paths, and the reload below works from the new
            // paths.
            ResolveXrefsBestEffort(db);
            RelinkMissingXrefs(db, sourcePath, options, result);

            if (options.TryReloadBeforeBind)
            {
                // Unloaded references are left out so that reloading does not load what the
                // drawing had unloaded; they are rejected later as unbindable.
                TryReloadXrefs(
                    db,
                    CollectXrefs(db)
                        .Where(x => !IsUnloadedXref(x))
                        .Select(x => x.BlockTableRecordId),
                    result);
                ResolveXrefsBestEffort(db);
            }

            // Collected again because relinking and reloading may have changed paths and statuses
            // since the lists taken inside those steps.
            List<XrefInfo> xrefs = CollectXrefs(db);
            result.XrefCount = xrefs.Count;

            // Every reference path is compared with the target after relinking. If the output
            // would replace a file the drawing references, the run stops before anything is saved.
            if (xrefs.Any(x => SamePath(x.Path, outputPath)))
            {
                result.Issues.Add(new XrefBindIssue
                {
                    Kind = XrefBindIssueKind.SelfReference,
                    Path = outputPath,
                    Message = "输出文件名与外部参照文件相同，可能形成自引用，已停止。"
                });
                return result;
            }

            // With no references, the drawing is saved only when SaveEvenWhenNoXrefs is set;
            // otherwise the result succeeds with no file written.
            if (xrefs.Count == 0)
            {
                if (options.SaveEvenWhenNoXrefs)
                {
                    SaveDatabase(db, outputPath, result);
                }

                result.Success = result.Issues.Count == 0;
                return result;
            }

            // Filtering can leave nothing, for example when every reference is nested or unloaded;
            // the issue then explains the counts.
            List<XrefInfo> bindableXrefs = xrefs.Where(IsBindableXref).ToList();
            if (bindableXrefs.Count == 0)
            {
                result.Issues.Add(CreateNoBindableIssue(xrefs));
                return result;
            }

            // Any validation issue stops the whole run, so a single broken reference prevents
            // binding all the others.
            List<XrefBindIssue> validationIssues = ValidateBeforeBind(bindableXrefs);
            result.Issues.AddRange(validationIssues);
            if (validationIssues.Count > 0)
            {
                return result;
            }

            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (XrefInfo xref in bindableXrefs)
            {
                if (xref.BlockTableRecordId != ObjectId.Null)
                {
                    ids.Add(xref.BlockTableRecordId);
                }
            }

            if (ids.Count > 0)
            {
                try
                {
                    // All references are bound in one call, and the flag from options selects
                    // AutoCAD's insert mode or bind mode. BoundCount is the number of ids passed
                    // in, not a figure returned by AutoCAD.
                    db.BindXrefs(ids, options.InsertBind);
                    result.BoundCount = ids.Count;
                }
                catch (System.Exception ex)
                {
                    // The proxy summary from the earlier scan is appended, so the message carries
                    // those counts and their likely sources.
                    result.Issues.Add(new XrefBindIssue
                    {
                        Kind = XrefBindIssueKind.BindFailed,
                        Message = "绑定外部参照失败：" + ex.Message + BuildProxyCauseText(result)
                    });
                    return result;
                }
            }

            // Saved to the new path in the drawing's original file format. A save failure becomes
            // a SaveFailed issue and makes Success false.
            SaveDatabase(db, outputPath, result);
            result.Success = result.Issues.Count == 0;
            return result;
        }
    }

    /// <summary>
    /// Runs the same pipeline as the saved-drawing path, but on a database the caller owns. It
    /// never saves, and it sets Success itself so the caller can decide whether to write a copy.
    /// </summary>
    private static void BindDatabaseInPlace(Database db, string sourcePath, XrefBindOptions options, XrefBindResult result)
    {
        XrefProxyAnalysis proxyAnalysis = AnalyzeProxyObjects(db);
        result.ProxyObjectCount = proxyAnalysis.ProxyObjectCount;
        foreach (XrefProxySource source in proxyAnalysis.Sources)
        {
            AddProxySource(result.ProxySources, source);
        }
        ResolveXrefsBestEffort(db);
        RelinkMissingXrefs(db, sourcePath, options, result);

        if (options.TryReloadBeforeBind)
        {
            TryReloadXrefs(
                db,
                CollectXrefs(db)
                    .Where(x => !IsUnloadedXref(x))
                    .Select(x => x.BlockTableRecordId),
                result);
            ResolveXrefsBestEffort(db);
        }

        List<XrefInfo> xrefs = CollectXrefs(db);
        result.XrefCount = xrefs.Count;

        // Having no references counts as success, which lets a save-as caller still write a copy
        // of the drawing.
        if (xrefs.Count == 0)
        {
            result.Success = result.Issues.Count == 0;
            return;
        }

        List<XrefInfo> bindableXrefs = xrefs.Where(IsBindableXref).ToList();
        if (bindableXrefs.Count == 0)
        {
            result.Issues.Add(CreateNoBindableIssue(xrefs));
            return;
        }

        List<XrefBindIssue> validationIssues = ValidateBeforeBind(bindableXrefs);
        result.Issues.AddRange(validationIssues);
        if (validationIssues.Count > 0)
        {
            return;
        }

        ObjectIdCollection ids = new ObjectIdCollection();
        foreach (XrefInfo xref in bindableXrefs)
        {
            if (xref.BlockTableRecordId != ObjectId.Null)
            {
                ids.Add(xref.BlockTableRecordId);
            }
        }

        // Reached only if every bindable entry lacked an id. The saved-drawing path has no such
        // check and simply saves.
        if (ids.Count == 0)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.BindFailed,
                Message = "未找到可绑定的外部参照对象。"
            });
            return;
        }

        try
        {
            db.BindXrefs(ids, options.InsertBind);
            result.BoundCount = ids.Count;
            // Issues added earlier, such as a failed reload, keep Success false even when this
            // bind succeeds.
            result.Success = result.Issues.Count == 0;
        }
        catch (System.Exception ex)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.BindFailed,
                Message = "绑定外部参照失败：" + ex.Message + BuildProxyCauseText(result)
            });
        }
    }

    /// <summary>
    /// References are gathered from two sources, keyed by block record id. The block table gives
    /// flags and path, and the xref graph adds status text and nesting, and may add records the
    /// table scan did not flag. Results are sorted by name, ignoring case.
    /// </summary>
    public static List<XrefInfo> CollectXrefs(Database db)
    {
        Dictionary<ObjectId, XrefInfo> byId = new Dictionary<ObjectId, XrefInfo>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                // Using as instead of a cast skips any id that does not open as a block record.
                BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    continue;
                }

                // Overlay records are included alongside attached ones. StatusText stays "Unknown"
                // until the graph supplies a status.
                if (btr.IsFromExternalReference || btr.IsFromOverlayReference)
                {
                    byId[btrId] = new XrefInfo
                    {
                        BlockTableRecordId = btrId,
                        Name = btr.Name,
                        Path = btr.PathName,
                        IsOverlay = btr.IsFromOverlayReference,
                        IsResolved = btr.IsResolved,
                        IsDependent = btr.IsDependent,
                        IsUnloaded = btr.IsUnloaded,
                        StatusText = "Unknown"
                    };
                }
            }

            // The transaction only reads; committing ends it without the abort that disposing an
            // uncommitted transaction causes.
            tr.Commit();
        }

        try
        {
            // The argument asks for ghost nodes to be included. If the graph cannot be built,
            // every entry keeps IsNested false and StatusText "Unknown", so the status-based
            // checks fall through to the path tests.
            XrefGraph graph = db.GetHostDwgXrefGraph(true);
            if (graph != null)
            {
                MergeGraphNodes(graph, byId);
            }
        }
        catch
        {
            // Some AutoCAD variants may not expose a complete graph at this stage.
        }

        // Entries added only from the graph may have a null name; the comparer sorts those before
        // all named entries.
        return byId.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Loads the file into a temporary database and scans it. A missing path returns an empty
    /// analysis, and a load or scan error is recorded in ScanError rather than thrown.
    /// </summary>
    public static XrefProxyAnalysis AnalyzeProxyObjects(string sourcePath)
    {
        XrefProxyAnalysis result = new XrefProxyAnalysis();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return result;
        }

        try
        {
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, "");
                db.CloseInput(true);
                return AnalyzeProxyObjects(db);
            }
        }
        catch (System.Exception ex)
        {
            result.ScanError = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Counts proxy objects by opening every entity in every block table record, which covers model
    /// space, layouts and block definitions alike. Only ids enumerated from block records are
    /// visited, so objects stored elsewhere in the database are not counted.
    /// </summary>
    public static XrefProxyAnalysis AnalyzeProxyObjects(Database db)
    {
        XrefProxyAnalysis result = new XrefProxyAnalysis();
        if (db == null)
        {
            return result;
        }

        try
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null)
                    {
                        continue;
                    }

                    foreach (ObjectId entityId in btr)
                    {
                        DBObject entity = tr.GetObject(entityId, OpenMode.ForRead, false);
                        if (!IsProxyDBObject(entity, out string proxyType))
                        {
                            continue;
                        }

                        // Each proxy is counted and merged into Sources by its origin fields. At
                        // most five "block: type" strings are kept as samples.
                        result.ProxyObjectCount++;
                        AddProxySource(result.Sources, CreateProxySource(entity, btr.Name, proxyType));
                        if (result.Samples.Count < 5)
                        {
                            result.Samples.Add(string.IsNullOrWhiteSpace(btr.Name) ? proxyType : btr.Name + ": " + proxyType);
                        }
                    }
                }

                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            // An exception ends the scan at that point; the counts and samples gathered so far are
            // returned together with the message.
            result.ScanError = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Each reference is tried against three path sources in order, stopping at the first that
    /// gives an existing file. These are the stored path made absolute against the drawing's
    /// folder, a file with the same name in that folder tree, and the optional ResolveMissingPath
    /// callback. References with no match are left as they are, for validation to report.
    /// </summary>
    private static void RelinkMissingXrefs(Database db, string sourcePath, XrefBindOptions options, XrefBindResult result)
    {
        string sourceDir = Path.GetDirectoryName(sourcePath);
        List<XrefInfo> xrefs = CollectXrefs(db);

        foreach (XrefInfo xref in xrefs)
        {
            // Example: a drawing in C:\proj\dwg with the stored path ..\ref\a.dwg gives the
            // candidate C:\proj\ref\a.dwg. SamePath resolves the stored relative path against the
            // process working directory, so the two usually differ and the record is rewritten to
            // the absolute path.
            string existing = ResolveCandidatePath(sourceDir, xref.Path);
            if (!string.IsNullOrWhiteSpace(existing) && File.Exists(existing))
            {
                // An existing rooted path compares equal to itself and is not rewritten, so valid
                // absolute references leave RelinkedCount unchanged.
                if (!SamePath(existing, xref.Path))
                {
                    SetXrefPath(db, xref.BlockTableRecordId, existing, result);
                }
                continue;
            }

            // Matching is by file name only. If several files in the tree share that name, the
            // first one enumerated is used.
            string sibling = FindSiblingXref(sourceDir, xref);
            if (!string.IsNullOrWhiteSpace(sibling))
            {
                SetXrefPath(db, xref.BlockTableRecordId, sibling, result);
                continue;
            }

            // The callback is asked only about references that both searches failed to find, and
            // its answer is used only if that file exists.
            string callbackPath = options.ResolveMissingPath?.Invoke(xref);
            if (!string.IsNullOrWhiteSpace(callbackPath) && File.Exists(callbackPath))
            {
                SetXrefPath(db, xref.BlockTableRecordId, callbackPath, result);
            }
        }
    }

    /// <summary>
    /// A rooted path is returned as is. A relative path is returned unchanged when there is no
    /// source folder, and otherwise combined with that folder; GetFullPath also collapses any ..
    /// segments.
    /// </summary>
    private static string ResolveCandidatePath(string sourceDir, string xrefPath)
    {
        if (string.IsNullOrWhiteSpace(xrefPath))
        {
            return null;
        }

        if (Path.IsPathRooted(xrefPath))
        {
            return xrefPath;
        }

        if (string.IsNullOrWhiteSpace(sourceDir))
        {
            return xrefPath;
        }

        return Path.GetFullPath(Path.Combine(sourceDir, xrefPath));
    }

    /// <summary>
    /// Checks the drawing's own folder first, then falls back to a recursive search of the whole
    /// tree under it. An inaccessible folder or any other enumeration error yields null instead of
    /// a partial result.
    /// </summary>
    private static string FindSiblingXref(string sourceDir, XrefInfo xref)
    {
        if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(xref?.Path))
        {
            return null;
        }

        string fileName = Path.GetFileName(xref.Path);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        string direct = Path.Combine(sourceDir, fileName);
        if (File.Exists(direct))
        {
            return direct;
        }

        try
        {
            return Directory.EnumerateFiles(sourceDir, fileName, SearchOption.AllDirectories).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the block record for write in its own short transaction and changes only PathName.
    /// RelinkedCount counts these rewrites, not successful loads.
    /// </summary>
    private static void SetXrefPath(Database db, ObjectId blockTableRecordId, string newPath, XrefBindResult result)
    {
        if (blockTableRecordId == ObjectId.Null)
        {
            return;
        }

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord btr = tr.GetObject(blockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;
            if (btr != null)
            {
                btr.PathName = newPath;
                result.RelinkedCount++;
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Walks every graph node and copies its status name and nesting flag onto the matching entry,
    /// creating the entry when the block-table scan had none. A node's name replaces the block
    /// record's name only when it is not blank.
    /// </summary>
    private static void MergeGraphNodes(XrefGraph graph, Dictionary<ObjectId, XrefInfo> byId)
    {
        for (int i = 0; i < graph.NumNodes; i++)
        {
            XrefGraphNode node = graph.GetXrefNode(i);
            if (node == null || node.BlockTableRecordId == ObjectId.Null)
            {
                continue;
            }

            if (!byId.TryGetValue(node.BlockTableRecordId, out XrefInfo info))
            {
                info = new XrefInfo { BlockTableRecordId = node.BlockTableRecordId };
                byId[node.BlockTableRecordId] = info;
            }

            if (!string.IsNullOrWhiteSpace(node.Name))
            {
                info.Name = node.Name;
            }

            // StatusText holds the enum name, such as Resolved or Unloaded. Later checks match
            // substrings of this text rather than comparing enum values.
            info.StatusText = node.XrefStatus.ToString();
            info.IsNested = node.IsNested;
        }
    }

    /// <summary>
    /// Reports at most one issue per reference, from the first test that matches. Status text is
    /// tested first, then an empty path, then a path that does not exist on disk.
    /// </summary>
    private static List<XrefBindIssue> ValidateBeforeBind(List<XrefInfo> xrefs)
    {
        List<XrefBindIssue> issues = new List<XrefBindIssue>();

        foreach (XrefInfo xref in xrefs)
        {
            string status = xref.StatusText ?? "";
            if (status.IndexOf("Circular", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                issues.Add(CreateIssue(XrefBindIssueKind.CircularReference, xref, "参照存在循环引用，请先拆开循环后再绑定。"));
            }
            else if (status.IndexOf("Unloaded", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                issues.Add(CreateIssue(XrefBindIssueKind.Unloaded, xref, "外部参照未加载，请先修改路径并重载后再绑定。"));
            }
            else if (status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                issues.Add(CreateIssue(XrefBindIssueKind.Unresolved, xref, "外部参照未解析，请先修改路径并重载后再绑定。"));
            }
            else if (status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                issues.Add(CreateIssue(XrefBindIssueKind.FileNotFound, xref, "外部参照文件不存在。"));
            }
            else if (string.IsNullOrWhiteSpace(xref.Path))
            {
                issues.Add(CreateIssue(XrefBindIssueKind.InvalidPath, xref, "外部参照路径为空。"));
            }
            else if (!File.Exists(xref.Path))
            {
                issues.Add(CreateIssue(XrefBindIssueKind.FileNotFound, xref, "外部参照文件不存在。"));
            }
        }

        return issues;
    }

    /// <summary>
    /// A reference is bindable when it has an id, is not unloaded and is not nested. An unresolved
    /// or missing one stays in, so that ValidateBeforeBind reports it and stops the run.
    /// </summary>
    private static bool IsBindableXref(XrefInfo xref)
    {
        if (xref == null || xref.BlockTableRecordId == ObjectId.Null)
        {
            return false;
        }

        if (IsUnloadedXref(xref))
        {
            return false;
        }

        if (xref.IsNested)
        {
            // Nested references are carried by their host xref.
            // Binding the host with AutoCAD's insert/bind flow brings nested dependencies along.
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when either the block record's flag or the graph status says unloaded, so the check
    /// still works when no graph was available.
    /// </summary>
    private static bool IsUnloadedXref(XrefInfo xref)
    {
        if (xref == null)
        {
            return false;
        }

        if (xref.IsUnloaded)
        {
            return true;
        }

        return (xref.StatusText ?? "").IndexOf("Unloaded", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds one BindFailed issue explaining why nothing was bindable, and one reference can be
    /// counted under several reasons. Example: two unloaded references and one nested reference
    /// give a message with two reasons, joined by a full-width semicolon.
    /// </summary>
    private static XrefBindIssue CreateNoBindableIssue(List<XrefInfo> xrefs)
    {
        List<XrefInfo> all = xrefs ?? new List<XrefInfo>();
        int unloaded = all.Count(IsUnloadedXref);
        int unresolved = all.Count(x =>
        {
            string status = x?.StatusText ?? "";
            return status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0
                || status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0;
        });
        int nested = all.Count(x => x != null && x.IsNested);

        List<string> reasons = new List<string>();
        if (unloaded > 0)
        {
            reasons.Add("已过滤卸载状态参照 " + unloaded + " 个");
        }
        if (unresolved > 0)
        {
            reasons.Add("未解析或文件缺失参照 " + unresolved + " 个");
        }
        if (nested > 0)
        {
            reasons.Add("嵌套参照 " + nested + " 个需随顶层参照绑定");
        }

        return new XrefBindIssue
        {
            Kind = XrefBindIssueKind.BindFailed,
            Message = reasons.Count == 0
                ? "未找到可绑定的外部参照。"
                : "未找到可绑定的外部参照；" + string.Join("；", reasons) + "。"
        };
    }

    /// <summary>
    /// The reference must not be null. Its name and path are copied so the report shows which
    /// reference failed.
    /// </summary>
    private static XrefBindIssue CreateIssue(XrefBindIssueKind kind, XrefInfo xref, string message)
    {
        return new XrefBindIssue
        {
            Kind = kind,
            Name = xref.Name,
            Path = xref.Path,
            Message = message
        };
    }

    /// <summary>
    /// Tries resolution with the first argument true, then again with false if that throws; a
    /// second failure is ignored, so resolution never stops the run. The second argument is false
    /// in both calls, so all references are processed, not only newly added ones.
    /// </summary>
    private static void ResolveXrefsBestEffort(Database db)
    {
        try
        {
            db.ResolveXrefs(true, false);
        }
        catch
        {
            try
            {
                db.ResolveXrefs(false, false);
            }
            catch
            {
                // The binding call will produce a concrete error if resolution is truly unavailable.
            }
        }
    }

    /// <summary>
    /// Null ids are dropped, and an empty set returns without calling AutoCAD. A reload failure is
    /// recorded as an Unresolved issue but does not stop the run. Because Success depends on an
    /// empty issue list, that issue still marks the final result as failed.
    /// </summary>
    private static void TryReloadXrefs(Database db, IEnumerable<ObjectId> xrefIds, XrefBindResult result)
    {
        ObjectIdCollection ids = new ObjectIdCollection();
        foreach (ObjectId id in xrefIds)
        {
            if (id != ObjectId.Null)
            {
                ids.Add(id);
            }
        }

        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            db.ReloadXrefs(ids);
        }
        catch (System.Exception ex)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.Unresolved,
                Message = "重载外部参照失败：" + ex.Message
            });
        }
    }

    /// <summary>
    /// Returns the first problem found with the target, or null. A target equal to the source is
    /// rejected first. A missing folder is created as a side effect, even when the caller stops
    /// later.
    /// </summary>
    private static XrefBindIssue ValidateOutputPath(string sourcePath, string outputPath)
    {
        if (SamePath(sourcePath, outputPath))
        {
            return new XrefBindIssue
            {
                Kind = XrefBindIssueKind.SelfReference,
                Path = outputPath,
                Message = "输出文件不能与当前图纸相同，请另存为新文件。"
            };
        }

        string directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(outputPath))
        {
            try
            {
                // Opening the existing file for read and write with no sharing fails if another
                // process holds it or it is read-only. The stream is closed at once, and the file
                // content is not changed.
                using (FileStream _ = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (System.Exception ex)
            {
                return new XrefBindIssue
                {
                    Kind = XrefBindIssueKind.OutputLocked,
                    Path = outputPath,
                    Message = "输出文件正在被占用或不可写：" + ex.Message
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Saving in OriginalFileVersion keeps the file format the drawing was read with, rather than
    /// the current default.
    /// </summary>
    private static void SaveDatabase(Database db, string outputPath, XrefBindResult result)
    {
        try
        {
            db.SaveAs(outputPath, db.OriginalFileVersion);
        }
        catch (System.Exception ex)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.SaveFailed,
                Path = outputPath,
                Message = "保存图纸失败：" + ex.Message
            });
        }
    }

    /// <summary>
    /// Wblock with no arguments clones the whole database into a new one. The copy is written to
    /// the new path and disposed, while the open document keeps its own file name.
    /// </summary>
    private static void SaveDatabaseCopy(Database db, string outputPath, XrefBindResult result)
    {
        try
        {
            using (Database copy = db.Wblock())
            {
                copy.SaveAs(outputPath, db.OriginalFileVersion);
            }
        }
        catch (System.Exception ex)
        {
            result.Issues.Add(new XrefBindIssue
            {
                Kind = XrefBindIssueKind.SaveFailed,
                Path = outputPath,
                Message = "保存绑定另存文件失败：" + ex.Message
            });
        }
    }

    /// <summary>
    /// Detection works on name text: first the managed wrapper type, then the runtime class name
    /// and DXF name. Example: an ordinary line joins to
    /// Autodesk.AutoCAD.DatabaseServices.Line/AcDbLine/LINE, which contains no "Proxy", so it is
    /// rejected. typeName is filled in either case so the caller can report it.
    /// </summary>
    private static bool IsProxyDBObject(DBObject obj, out string typeName)
    {
        typeName = "";
        if (obj == null)
        {
            return false;
        }

        try
        {
            typeName = obj.GetType().FullName ?? obj.GetType().Name;
            if (typeName.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            RXClass cls = obj.GetRXClass();
            string className = cls?.Name ?? "";
            string dxfName = cls?.DxfName ?? "";
            // Blank parts are dropped before joining, so the type name has no empty segments.
            typeName = string.Join("/", new[] { typeName, className, dxfName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return typeName.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("ACAD_PROXY", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the origin fields by reflection, so the same code handles any object type, and fields
    /// the object lacks come back empty. Each source starts with Count 1 and is then merged by
    /// AddProxySource.
    /// </summary>
    private static XrefProxySource CreateProxySource(DBObject obj, string blockName, string typeName)
    {
        string appDescription = ReadStringProperty(obj, "ApplicationDescription");
        string originalClassName = ReadStringProperty(obj, "OriginalClassName");
        string originalDxfName = ReadStringProperty(obj, "OriginalDxfName");
        string software = GuessProxySoftware(appDescription, originalClassName, originalDxfName, typeName);

        return new XrefProxySource
        {
            Software = software,
            ApplicationDescription = appDescription,
            OriginalClassName = originalClassName,
            OriginalDxfName = originalDxfName,
            TypeName = typeName,
            BlockName = blockName,
            Count = 1
        };
    }

    /// <summary>
    /// Looks up a public instance property by name. A missing property, a non-string value or a
    /// getter that throws all give an empty string, never null.
    /// </summary>
    private static string ReadStringProperty(object obj, string propertyName)
    {
        if (obj == null)
        {
            return "";
        }

        try
        {
            return obj.GetType().GetProperty(propertyName)?.GetValue(obj, null) as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Merges by software label, application description, original class name and original DXF
    /// name, all ignoring case. Type and block name are not part of the key, so a merged entry
    /// keeps those from the first source seen. A source with a zero or negative count still adds
    /// one.
    /// </summary>
    private static void AddProxySource(List<XrefProxySource> sources, XrefProxySource source)
    {
        if (sources == null || source == null)
        {
            return;
        }

        XrefProxySource existing = sources.FirstOrDefault(x =>
            string.Equals(x.Software, source.Software, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.ApplicationDescription, source.ApplicationDescription, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.OriginalClassName, source.OriginalClassName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.OriginalDxfName, source.OriginalDxfName, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            existing.Count += source.Count <= 0 ? 1 : source.Count;
            return;
        }

        sources.Add(source);
    }

    /// <summary>
    /// Returns an empty string when no proxies were counted, so a bind failure message gets the
    /// suffix only when there is something to report.
    /// </summary>
    private static string BuildProxyCauseText(XrefBindResult result)
    {
        if (result == null || result.ProxyObjectCount <= 0)
        {
            return "";
        }

        return "；检测到代理对象 " + result.ProxyObjectCount + " 个" + FormatProxySources(result.ProxySources);
    }

    /// <summary>
    /// Keeps at most the five sources with the highest counts; OrderByDescending is stable, so tied
    /// sources keep their merge order. Null sources and blank display texts are skipped, and an
    /// empty list gives an empty string.
    /// </summary>
    public static string FormatProxySources(IEnumerable<XrefProxySource> sources)
    {
        List<string> parts = (sources ?? Enumerable.Empty<XrefProxySource>())
            .Where(x => x != null)
            .OrderByDescending(x => x.Count)
            .Take(5)
            .Select(x => x.ToDisplayText())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        return parts.Count == 0 ? "" : "，可能来源：" + string.Join("、", parts);
    }

    /// <summary>
    /// The values are joined with spaces and checked against the token groups in a fixed order; the
    /// first group with any token present, ignoring case, decides the label. Short tokens also
    /// match inside longer words, so group order affects the result. For example, text containing
    /// Aecc takes that group's label before the broader AEC_ group is tried. Null values join as
    /// empty text.
    /// </summary>
    private static string GuessProxySoftware(params string[] values)
    {
        string text = string.Join(" ", values ?? Array.Empty<string>());
        if (string.IsNullOrWhiteSpace(text))
        {
            return "未知软件";
        }

        if (ContainsAny(text, "Tianzheng", "Tangent", "TArch", "TCH", "TSSD", "TDb", "TAs", "THvac", "TWT", "TElec", "TWater"))
        {
            return "天正";
        }
        if (ContainsAny(text, "Revit", "RVT"))
        {
            return "Revit";
        }
        if (ContainsAny(text, "Civil 3D", "Civil3D", "Aecc", "AEC_CIVIL"))
        {
            return "Civil 3D";
        }
        if (ContainsAny(text, "AutoCAD Architecture", "Architecture", "AecDb", "AEC_", "ADT"))
        {
            return "AutoCAD Architecture";
        }
        if (ContainsAny(text, "AutoCAD MEP", "MEP"))
        {
            return "AutoCAD MEP";
        }
        if (ContainsAny(text, "Plant 3D", "Plant3D", "PnP"))
        {
            return "Plant 3D";
        }
        if (ContainsAny(text, "Advance Steel", "ASDK", "Ast"))
        {
            return "Advance Steel";
        }
        if (ContainsAny(text, "MagiCAD"))
        {
            return "MagiCAD";
        }
        if (ContainsAny(text, "PKPM"))
        {
            return "PKPM";
        }
        if (ContainsAny(text, "YJK"))
        {
            return "盈建科/YJK";
        }

        return "未知软件";
    }

    /// <summary>
    /// A case-insensitive substring match that returns true as soon as any token is found.
    /// </summary>
    private static bool ContainsAny(string text, params string[] tokens)
    {
        return tokens.Any(x => text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Blank paths never match, so a drawing with an empty file name is never treated as the output
    /// file. Both paths are made absolute, stripped of trailing separators and compared ignoring
    /// case, so C:\a\b.dwg equals c:\A\B.DWG.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        // Normalization throws for paths with invalid characters; such paths are compared exactly
        // as given.
        try
        {
            left = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            right = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Keep the raw comparison when path normalization is not possible.
        }

        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
