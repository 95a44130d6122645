/*
 * Splits one open drawing into separate DWG files, one for each print frame, and reports how many
 * frames succeeded and how many failed. SplitDocumentByFrames creates one xref context for the
 * batch and makes a model-space split session lazily on the first model frame, then reuses it. It
 * routes each frame through SplitOneFrame to a layout path or a model path. Both paths produce an
 * output file, then rewrite its xrefs and restore its layers, then apply font substitution. The
 * helpers below create temporary copies, send command-line commands through COM, and wait on
 * CMDACTIVE until commands finish.
 */
using System.Linq;

namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// IsBatchSplitAutomationActive reads this counter, and only a value above zero counts as
        /// active. It is read with Volatile.Read, so it is a nesting depth that other threads can
        /// read.
        /// </summary>
        private static int _batchSplitAutomationDepth;

        /// <summary>
        /// A failure in one frame is recorded in the result and the frame is marked failed, and the
        /// loop goes on. Only argument checks, folder creation, xref context setup and source font
        /// substitution can throw out of this method.
        /// </summary>
        public static MultiFileSplitResult SplitDocumentByFrames(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            System.Collections.Generic.IList<PrintItem> frames,
            string outputDir,
            string sourceBaseName)
        {
            // The null test goes through DisposableWrapper's equality operator, which AutoCAD
            // wrapper types overload, rather than a plain reference comparison.
            if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)doc == (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                throw new System.ArgumentNullException("doc");
            if (frames == null)
                throw new System.ArgumentNullException("frames");
            if (string.IsNullOrWhiteSpace(outputDir))
                throw new System.ArgumentException("Output folder is empty.", "outputDir");

            // Every frame, and the disposal of the model session in the inner finally, runs inside
            // this scope.
            using (BatchSplitAutomationScope batchSplitAutomationScope = new BatchSplitAutomationScope())
            {
                System.IO.Directory.CreateDirectory(outputDir);
                MultiFileSplitResult multiFileSplitResult = new MultiFileSplitResult();
                // This stays null until SplitOneFrame meets the first model frame. That call
                // creates the session through the ref parameter, so later model frames share it,
                // and the finally below disposes it once.
                DrawingSplitService.ModelSplitSession modelSession = null;
                // The xref context is built once from the source database and shared by every
                // frame, so each split reads the same source xref state.
                DrawingSplitService.SplitXrefContext context = CreateSplitXrefContext(doc.Database);
                ApplyFontSubstitutionToDocument(doc, "源DWG");
                try
                {
                    // Null frames are dropped. Layout frames sort first because their key is 0 and
                    // model frames get 1, and within each group frames sort by Index. Example:
                    // frames at model 3, layout 1, model 2 run as layout 1, then model 2, then
                    // model 3.
                    foreach (PrintItem printItem in System.Linq.Enumerable.ThenBy<PrintItem, int>(System.Linq.Enumerable.OrderBy<PrintItem, int>(System.Linq.Enumerable.Where<PrintItem>((System.Collections.Generic.IEnumerable<PrintItem>)frames, (System.Func<PrintItem, bool>)(x => x != null)), (System.Func<PrintItem, int>)(x => !IsLayoutFrame(x) ? 1 : 0)), (System.Func<PrintItem, int>)(x => x.Index)))
                    {
                        try
                        {
                            string baseName = BuildSplitFileBaseName(printItem);
                            // A file of the same name may already exist, for example from two
                            // frames with the same base name. EnsureUniquePath then picks another
                            // path, so one frame does not overwrite another frame's output.
                            string outputPath = EnsureUniquePath(System.IO.Path.Combine(outputDir, baseName + ".dwg"));
                            Log("开始拆分: file=" + doc.Name + ", frameIndex=" + printItem.Index.ToString() + ", output=" + outputPath + ", space=" + printItem.SpaceType + "/" + printItem.SpaceName);
                            SplitOneFrame(doc, printItem, outputPath, outputDir, sourceBaseName, context, ref modelSession);
                            Log("拆分成功: " + outputPath);
                            printItem.PrintStatus = "已完成";
                            multiFileSplitResult.SuccessCount++;
                        }
                        catch (System.Exception ex)
                        {
                            printItem.PrintStatus = "失败";
                            multiFileSplitResult.FailedCount++;
                            // OutputFileName is used to label the message when it is set.
                            // Otherwise the frame's Index labels it, so every failure message
                            // still names a frame.
                            multiFileSplitResult.Messages.Add((printItem.OutputFileName ?? printItem.Index.ToString()) + ": " + ex.Message);
                            Log("拆分失败: frameIndex=" + printItem.Index.ToString() + ", error=" + ex.ToString());
                        }
                    }
                    return multiFileSplitResult;
                }
                finally
                {
                    modelSession?.Dispose();
                }
            }
        }

        private static bool IsBatchSplitAutomationActive()
        {
            return System.Threading.Volatile.Read(ref _batchSplitAutomationDepth) > 0;
        }

        /// <summary>
        /// modelSession is passed by ref so that a session created here goes back to the caller and
        /// is reused for later frames. Layout frames never create or touch it.
        /// </summary>
        private static void SplitOneFrame(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            PrintItem frame,
            string outputPath,
            string outputDir,
            string sourceBaseName,
            DrawingSplitService.SplitXrefContext xrefContext,
            ref DrawingSplitService.ModelSplitSession modelSession)
        {
            if (IsLayoutFrame(frame))
            {
                SplitOneLayoutFrame(doc, frame, outputPath, outputDir, sourceBaseName, xrefContext);
            }
            else
            {
                if (modelSession == null)
                    modelSession = new DrawingSplitService.ModelSplitSession(doc, outputDir, sourceBaseName, xrefContext);
                SplitOneModelFrameByCommand(doc, frame, outputPath, outputDir, sourceBaseName, xrefContext, modelSession);
            }
        }

        /// <summary>
        /// The session does the cut itself. The source view and UCS for normalizing come from the
        /// session, so every model frame in a batch is normalized against the same captured state.
        /// </summary>
        private static void SplitOneModelFrameByCommand(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            PrintItem frame,
            string outputPath,
            string outputDir,
            string sourceBaseName,
            DrawingSplitService.SplitXrefContext xrefContext,
            DrawingSplitService.ModelSplitSession session)
        {
            session.Split(frame, outputPath);
            // The view is normalized before the xref pass. It is told whether the source has
            // active xrefs, and it treats a missing context as having none.
            NormalizeModelOutputView(outputPath, session.SourceView, session.SourceUcs, xrefContext?.HasActiveXrefs ?? false);
            ProcessOutputXrefsAndRestoreLayers(outputPath, outputDir, sourceBaseName, xrefContext, true);
            ApplyFontSubstitutionToOutput(outputPath);
        }

        /// <summary>
        /// This overload cuts the frame from a temporary copy of the source, so selection, space
        /// switching and WBLOCK happen in a throwaway document and not in the user's drawing.
        /// </summary>
        private static void SplitOneModelFrameByCommand(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            PrintItem frame,
            string outputPath,
            string outputDir,
            string sourceBaseName,
            DrawingSplitService.SplitXrefContext xrefContext)
        {
            Autodesk.AutoCAD.DatabaseServices.Database database = doc.Database;
            // Layout, view and UCS are captured while the source is still active. Opening the
            // temporary copy makes that copy the active document, and RestoreAfterWblock puts
            // these values back later.
            string oldLayout = SafeCurrentLayout();
            Autodesk.AutoCAD.DatabaseServices.ViewTableRecord oldView = SafeGetCurrentView(doc.Editor);
            Autodesk.AutoCAD.Geometry.Matrix3d sourceUcs = GetWorkingUcsForSplit(SafeGetCurrentUcs(doc.Editor));
            string tempPath = CreateTemporaryDrawingCopy(doc);
            // If the temporary copy is relinked to xref copies before it is opened, the objects
            // that WBLOCK writes refer to the copied xrefs.
            PrepareTemporarySourceXrefs(tempPath, outputDir, sourceBaseName, xrefContext);
            Autodesk.AutoCAD.ApplicationServices.Document tempDoc = null;

            using (new DrawingSplitService.CommandDialogSuppressionScope())
            {
                try
                {
                    tempDoc = OpenDocumentWithMultiFileFontLogic(tempPath);

                    Autodesk.AutoCAD.EditorInput.Editor editor = tempDoc.Editor;
                    Log(
                        "临时拆分图已打开: temp=" + tempDoc.Name
                        + ", source=" + doc.Name
                        + ", oldLayout=" + oldLayout
                        + ", frameSpace=" + frame.SpaceType + "/" + frame.SpaceName);

                    SwitchToFrameSpace(tempDoc, frame);
                    // The source UCS and view are applied to the temporary copy so that frame
                    // selection works in the same coordinate frame as the source.
                    ApplySourceUcsAndView(editor, sourceUcs, oldView);

                    Autodesk.AutoCAD.DatabaseServices.ObjectId[] selectIds =
                        SelectFrameObjects(tempDoc, frame);
                    if (selectIds == null || selectIds.Length == 0)
                        throw new System.InvalidOperationException("No objects selected in frame range.");

                    Log("选择集完成: count=" + selectIds.Length.ToString() + ", layout=" + SafeCurrentLayout());

                    RunWblockCommand(editor, outputPath, selectIds);

                    // WBLOCK is driven through the command line, so the file may show up late.
                    // Waiting up to 30 seconds keeps post-processing from starting on a file that
                    // is missing or still being written.
                    if (!WaitForFileReady(outputPath, 30000))
                    {
                        LogWblockNoOutput(outputPath);
                        throw new System.InvalidOperationException("WBLOCK did not generate output file.");
                    }
                }
                finally
                {
                    // The temporary document's selection is cleared before it closes. Each cleanup
                    // step has its own try, so a failure in one step does not skip the steps after
                    // it.
                    try
                    {
                        tempDoc?.Editor?.SetImpliedSelection(System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                    }
                    catch { }

                    CloseTemporaryDocument(tempDoc);
                    DeleteTemporaryDrawingCopy(tempPath);

                    // The source has to be active again before RestoreAfterWblock runs, because
                    // LayoutManager.Current and the commands it affects act on the active
                    // document.
                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
                    }
                    catch { }

                    RestoreAfterWblock(doc.Editor, oldLayout, oldView);
                }
            }

            // Post-processing runs after the using block and only when no exception was thrown. A
            // failed cut leaves no output to normalize.
            NormalizeModelOutputView(outputPath, oldView, sourceUcs, xrefContext?.HasActiveXrefs ?? false);
            ProcessOutputXrefsAndRestoreLayers(outputPath, outputDir, sourceBaseName, xrefContext, true);
            ApplyFontSubstitutionToOutput(outputPath);
        }

        /// <summary>
        /// A layout frame is split by copying the whole drawing and then trimming the copy to the
        /// frame. No selection or WBLOCK is needed, and the source document stays open and active.
        /// </summary>
        private static void SplitOneLayoutFrame(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            PrintItem frame,
            string outputPath,
            string outputDir,
            string sourceBaseName,
            DrawingSplitService.SplitXrefContext xrefContext)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database database = doc.Database;
            string oldLayout = SafeCurrentLayout();
            Autodesk.AutoCAD.DatabaseServices.ViewTableRecord oldView = SafeGetCurrentView(ed);

            using (new DrawingSplitService.CommandDialogSuppressionScope())
            {
                try
                {
                    // The copy must exist before TrimLayoutOutput can open and cut it down. The
                    // readiness check comes after both steps.
                    CreateLayoutOutputCopy(doc, outputPath);
                    TrimLayoutOutput(outputPath, frame);

                    if (!WaitForFileReady(outputPath, 30000))
                    {
                        LogWblockNoOutput(outputPath);
                        throw new System.InvalidOperationException("Layout split did not generate output file.");
                    }
                }
                finally
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(oldLayout))
                            Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = oldLayout;
                    }
                    catch { }

                    try
                    {
                        ed.SetImpliedSelection(System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                    }
                    catch { }

                    try
                    {
                        if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)oldView != (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                            ed.SetCurrentView(oldView);
                    }
                    catch { }
                }
            }

            // false tells the xref pass that this output came from a layout, while both model
            // paths pass true.
            ProcessOutputXrefsAndRestoreLayers(outputPath, outputDir, sourceBaseName, xrefContext, false);
            ApplyFontSubstitutionToOutput(outputPath);
        }

        /// <summary>
        /// Any existing output file is deleted first, so a stale file cannot pass for a new one. A
        /// byte copy of the saved file is used only when it matches what is in memory; otherwise
        /// the whole database is cloned with Wblock and saved in the drawing's original DWG
        /// version.
        /// </summary>
        private static void CreateLayoutOutputCopy(Autodesk.AutoCAD.ApplicationServices.Document doc, string outputPath)
        {
            DeleteExistingFile(outputPath);

            string sourcePath = doc?.Database?.Filename;
            if (!string.IsNullOrWhiteSpace(sourcePath) && System.IO.File.Exists(sourcePath) && IsSavedFileCurrent(doc))
            {
                try
                {
                    System.IO.File.Copy(sourcePath, outputPath, true);
                    Log("布局拆分复制原DWG输出: " + outputPath);
                    return;
                }
                catch (System.Exception copyEx)
                {
                    Log("布局拆分复制原DWG失败，改用数据库副本: " + copyEx.Message);
                    // A failed copy may leave a partial file behind, and it is removed before the
                    // database clone writes to the same path.
                    DeleteExistingFile(outputPath);
                }
            }

            using (Autodesk.AutoCAD.DatabaseServices.Database clone = doc.Database.Wblock())
            {
                clone.SaveAs(outputPath, doc.Database.OriginalFileVersion);
            }

            Log("布局拆分使用数据库副本输出: " + outputPath);
        }

        /// <summary>
        /// The saved file holds what the document shows only when the drawing has a name of its own
        /// (a new drawing's file name is its template's) and no object has changed since it was
        /// saved. DBMOD is read from the active document, which is the source here.
        /// </summary>
        private static bool IsSavedFileCurrent(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            try
            {
                return doc.IsNamedDrawing
                    && (System.Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) & 1) == 0;
            }
            catch
            {
                // Any failure to read DBMOD or the drawing name counts as not current. The caller
                // then clones the in-memory database, which still reflects what is shown.
                return false;
            }
        }

        /// <summary>
        /// The ids are set as the implied selection just before the command is sent, so the command
        /// line can work on them. A null array becomes an empty selection.
        /// </summary>
        private static void RunWblockCommand(
            Autodesk.AutoCAD.EditorInput.Editor ed,
            string outputPath,
            Autodesk.AutoCAD.DatabaseServices.ObjectId[] ids)
        {
            try
            {
                Log("执行 -WBLOCK SendCommand: output=" + outputPath
                    + ", selectionCount=" + (ids != null ? ids.Length : 0).ToString());

                // Deleting first means that WaitForFileReady succeeds only if this command writes
                // a new file.
                DeleteExistingFile(outputPath);
                ed.SetImpliedSelection(ids ?? System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                // The output path is quoted so that paths with spaces reach the command line as
                // one answer. Each newline answers one prompt in turn.
                SendCommandSync("_.-WBLOCK\n\"" + outputPath + "\"\n_O\nP\n\n0,0,0\n");
            }
            catch (System.Exception ex)
            {
                Log("" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever the UNDO mark command was sent, even if waiting for it timed out.
        /// It returns false only when sending threw.
        /// </summary>
        private static bool MarkTemporaryDrawingState(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                Log("设置临时图UNDO标记");

                try
                {
                    ed?.SetImpliedSelection(System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                }
                catch { }

                // The implied selection is cleared first, so the command line is not handed
                // leftover selected objects while the mark is set.
                SendCommandSync("_.UNDO\n_M\n");
                bool markCompleted = WaitForCommandIdle("UNDO Mark", 10000);
                Log("Temporary drawing UNDO mark " + (markCompleted ? "completed" : "may be incomplete"));
                return true;
            }
            catch (System.Exception ex)
            {
                Log("设置临时图UNDO标记失败: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Every error is logged and swallowed, so a failed undo never interrupts the caller.
        /// </summary>
        private static void UndoLastWblockOnTemporaryDrawing(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                Log("Undo temporary drawing to state before WBLOCK");

                try
                {
                    ed?.SetImpliedSelection(System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                }
                catch { }

                SendCommandSync("_.UNDO\n_B\n");
                WaitForCommandIdle("UNDO Back", 30000);

                try
                {
                    ed?.SetImpliedSelection(System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                }
                catch { }

                Log("Temporary drawing restored to state before WBLOCK");
            }
            catch (System.Exception ex)
            {
                Log("回退临时图到WBLOCK前状态失败: " + ex.ToString());
            }
        }

        /// <summary>
        /// Idle needs two reads in a row of CMDACTIVE equal to 0, taken 100 ms apart. Example:
        /// reads of 1, 0, 0 return true on the third poll, after about 200 ms. A read that fails
        /// gives the fallback 0, which also counts as idle.
        /// </summary>
        private static bool WaitForCommandIdle(string action, int timeoutMs)
        {
            int start = System.Environment.TickCount;
            int stable = 0;
            int last = -1;

            // TickCount is subtracted in int, so elapsed time stays correct even when the counter
            // wraps past int.MaxValue.
            while (System.Environment.TickCount - start < timeoutMs)
            {
                last = SafeGetIntSystemVariable("CMDACTIVE", 0);
                if (last == 0)
                {
                    stable++;
                    if (stable >= 2)
                        return true;
                }
                else
                {
                    stable = 0;
                }

                System.Threading.Thread.Sleep(100);
            }

            Log("等待命令结束超时: " + action + ", CMDACTIVE=" + last.ToString());
            return false;
        }

        private static void LogWblockNoOutput(string outputPath)
        {
            try
            {
                bool exists = !string.IsNullOrWhiteSpace(outputPath) && System.IO.File.Exists(outputPath);
                // The length is 0 when the file is absent, and a small size separates an empty or
                // partial file from no file at all.
                long length = exists ? new System.IO.FileInfo(outputPath).Length : 0L;
                Log(
                    "WBLOCK no output diagnostics: output=" + outputPath
                    + ", exists=" + exists.ToString()
                    + ", length=" + length.ToString()
                    + ", CMDACTIVE=" + SafeGetIntSystemVariable("CMDACTIVE", -1).ToString()
                    + ", LASTPROMPT=" + SafeGetSystemVariableTextValue("LASTPROMPT"));
            }
            catch (System.Exception ex)
            {
                Log("WBLOCK no output diagnostics failed: " + ex.Message);
            }
        }

        private static int SafeGetIntSystemVariable(string name, int fallback)
        {
            try
            {
                // The invariant culture keeps the conversion from depending on the user's locale.
                return System.Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name),
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        private static string SafeGetSystemVariableTextValue(string name)
        {
            try
            {
                return System.Convert.ToString(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name),
                    System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The copy goes under the user's temp folder, in a fixed subfolder. A 32-digit GUID suffix
        /// keeps repeated or parallel splits of the same drawing from clashing. A missing document
        /// name, or one that sanitizes to blank, becomes "split".
        /// </summary>
        private static string CreateTemporaryDrawingCopy(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            string tempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AutoCadAgentPlugin", "SplitWork");
            System.IO.Directory.CreateDirectory(tempRoot);

            string baseName = SanitizeFileName(System.IO.Path.GetFileNameWithoutExtension(doc?.Name) ?? "split");
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "split";

            string tempPath = System.IO.Path.Combine(
                tempRoot,
                baseName + "_" + System.Guid.NewGuid().ToString("N") + ".dwg");

            try
            {
                string sourcePath = doc?.Database?.Filename;
                // A byte copy of the saved file is used only when that file matches the open
                // drawing, and font substitution runs on the copy. Any exception in this branch,
                // including one from font substitution, is logged and falls through to the
                // database clone.
                if (!string.IsNullOrWhiteSpace(sourcePath) && System.IO.File.Exists(sourcePath) && IsSavedFileCurrent(doc))
                {
                    System.IO.File.Copy(sourcePath, tempPath, true);
                    ApplyFontSubstitutionToDwg(tempPath, "临时拆分源图");
                    Log("已复制临时拆分源图: " + tempPath);
                    return tempPath;
                }
            }
            catch (System.Exception ex)
            {
                Log("复制临时拆分源图失败，改用数据库副本: " + ex.Message);
            }

            using (Autodesk.AutoCAD.DatabaseServices.Database clone = doc.Database.Wblock())
            {
                clone.SaveAs(tempPath, doc.Database.OriginalFileVersion);
            }

            ApplyFontSubstitutionToDwg(tempPath, "临时拆分源图");
            Log("已创建临时拆分数据库副本: " + tempPath);
            return tempPath;
        }

        /// <summary>
        /// Nothing is done unless the context reports active xrefs and the temporary file exists.
        /// Every failure is logged and swallowed, so the split goes on with the xref paths
        /// unchanged.
        /// </summary>
        private static void PrepareTemporarySourceXrefs(
            string tempPath,
            string outputDir,
            string sourceBaseName,
            DrawingSplitService.SplitXrefContext context)
        {
            if (context?.HasActiveXrefs != true || string.IsNullOrWhiteSpace(tempPath) || !System.IO.File.Exists(tempPath))
                return;

            try
            {
                System.Collections.Generic.List<DrawingSplitService.XrefCopyInfo> copies =
                    CopyOutputXrefs(context, tempPath, outputDir, sourceBaseName);

                if (copies.Count == 0)
                    return;

                // The copies are kept on the shared context, so later steps for the same batch can
                // find the files already copied.
                context.PreparedCopies = copies;
                ApplyFontSubstitutionToCopiedXrefs(copies);
                RelinkTemporarySourceXrefs(tempPath, context, copies);
            }
            catch (System.Exception ex)
            {
                Log("临时源图外参预处理失败: " + tempPath + " | " + ex.Message);
            }
        }

        /// <summary>
        /// The temporary DWG is opened as a side database, each loaded xref is pointed at its
        /// copied file, and the file is saved back to the same path. Xrefs with no copy on disk are
        /// counted as missing and keep their old path.
        /// </summary>
        private static void RelinkTemporarySourceXrefs(
            string tempPath,
            DrawingSplitService.SplitXrefContext context,
            System.Collections.Generic.List<DrawingSplitService.XrefCopyInfo> copies)
        {
            if (string.IsNullOrWhiteSpace(tempPath) || !System.IO.File.Exists(tempPath)
                || copies == null || copies.Count == 0)
                return;

            try
            {
                int relinked = 0;
                int missing = 0;

                using (new DrawingSplitService.CommandDialogSuppressionScope())
                using (Autodesk.AutoCAD.DatabaseServices.Database db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                {
                    db.ReadDwgFile(tempPath, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, "");
                    // CloseInput(true) reads everything into memory and releases the file, which
                    // SaveAs below must overwrite.
                    db.CloseInput(true);

                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The list is built before any record is opened for write, so the loop
                        // does not enumerate a query while it changes the records behind it.
                        foreach (XrefInfo info in CollectOutputXrefsFromBlockTable(db, tr)
                            .Where(x => x != null && x.BlockTableRecordId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                            .Where(x => !x.IsUnloaded)
                            .ToList())
                        {
                            XrefCopyInfo item = FindMatchingCopiedXref(info, context?.SourceDir, copies);
                            string targetPath = item?.DestPath;
                            if (string.IsNullOrWhiteSpace(targetPath) || !System.IO.File.Exists(targetPath))
                            {
                                missing++;
                                continue;
                            }

                            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord record =
                                tr.GetObject(info.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                                as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                            if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)record == (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                                continue;

                            record.PathName = targetPath;
                            relinked++;
                        }

                        tr.Commit();
                    }

                    // Resolving again makes the new paths load. If the first call throws, a second
                    // attempt is made with the other first argument, and a failure there is
                    // ignored.
                    try
                    {
                        db.ResolveXrefs(true, false);
                    }
                    catch
                    {
                        try { db.ResolveXrefs(false, false); } catch { }
                    }

                    // The file is saved in its own original version, so the temporary copy keeps
                    // the format it was read in.
                    db.SaveAs(tempPath, db.OriginalFileVersion);
                }

                Log("临时源图外参路径预指向副本: relinked=" + relinked.ToString()
                    + ", missing=" + missing.ToString() + ", temp=" + tempPath);
            }
            catch (System.Exception ex)
            {
                Log("临时源图外参路径重定向失败: " + tempPath + " | " + ex.ToString());
            }
        }

        private static void CloseTemporaryDocument(Autodesk.AutoCAD.ApplicationServices.Document tempDoc)
        {
            if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)tempDoc == (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                return;

            try
            {
                // Changes made to the temporary document are discarded, since only the WBLOCK
                // output is kept.
                Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(tempDoc);
            }
            catch (System.Exception ex)
            {
                Log("关闭临时拆分图失败: " + ex.Message);
            }
        }

        private static Autodesk.AutoCAD.ApplicationServices.Document OpenDocumentWithMultiFileFontLogic(string path)
        {
            FontSubstitutionSettings settings = LoadSplitFontSettings();
            Autodesk.AutoCAD.ApplicationServices.Document document;

            // Both suppression scopes cover the open call and the switch to the new document. Font
            // substitution runs after they are disposed.
            using (new DrawingSplitService.CommandDialogSuppressionScope())
            using (new MultiFileOpenDialog.AutoCadOpenSuppressionScope(settings))
            {
                document = Autodesk.AutoCAD.ApplicationServices
                    .DocumentCollectionExtension.Open(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
                        path,
                        false);

                if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)document != (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
                }
            }

            if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)document != (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
            {
                ApplyFontSubstitutionToDocument(document, "打开DWG");
            }

            // This may return null if opening failed without throwing. The caller then hits the
            // null reference when it reads the Editor.
            return document;
        }

        private static FontSubstitutionSettings LoadSplitFontSettings()
        {
            try
            {
                return MultiFileOpenDialog.ApplyDefaultFontSettings(MultiFileOpenDialog.LoadSettings());
            }
            catch
            {
                // Settings that cannot be loaded fall back to a new settings object with defaults
                // applied, so opening never fails because of the settings file.
                return MultiFileOpenDialog.ApplyDefaultFontSettings(new FontSubstitutionSettings());
            }
        }

        private static void DeleteTemporaryDrawingCopy(string tempPath)
        {
            if (string.IsNullOrWhiteSpace(tempPath))
                return;

            try
            {
                if (System.IO.File.Exists(tempPath))
                    System.IO.File.Delete(tempPath);
            }
            catch (System.Exception ex)
            {
                Log("删除临时拆分源图失败: " + tempPath + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Each of the three restores is tried separately, so a layout that cannot be restored
        /// still lets the selection be cleared and the view be reset.
        /// </summary>
        private static void RestoreAfterWblock(
            Autodesk.AutoCAD.EditorInput.Editor ed,
            string oldLayout,
            Autodesk.AutoCAD.DatabaseServices.ViewTableRecord oldView)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(oldLayout))
                    Autodesk.AutoCAD.DatabaseServices
                        .LayoutManager.Current.CurrentLayout = oldLayout;
            }
            catch { }

            try
            {
                ed.SetImpliedSelection(
                    System.Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
            }
            catch { }

            try
            {
                if ((Autodesk.AutoCAD.Runtime.DisposableWrapper)oldView != (Autodesk.AutoCAD.Runtime.DisposableWrapper)null)
                    ed.SetCurrentView(oldView);
            }
            catch { }
        }

        /// <summary>
        /// The command is sent through the late-bound COM ActiveDocument. It goes to whichever
        /// document is active, so callers must make the target document active first.
        /// </summary>
        private static void SendCommandSync(string command)
        {
            dynamic app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            dynamic doc = app.ActiveDocument;
            doc.SendCommand(command);
        }

        private static void StartUndoMark()
        {
            try
            {
                dynamic app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                dynamic doc = app.ActiveDocument;
                doc.StartUndoMark();
            }
            catch { }
        }

        private static void EndUndoMark()
        {
            try
            {
                dynamic app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                dynamic doc = app.ActiveDocument;
                doc.EndUndoMark();
            }
            catch { }
        }

        /// <summary>
        /// EndUndoMark already swallows its own errors, so this wrapper adds a second guard only.
        /// </summary>
        private static void TryEndUndoMark()
        {
            try
            {
                EndUndoMark();
            }
            catch { }
        }
    }

    /// <summary>
    /// What one document's split came to: frames written, frames failed, and one message per
    /// failed frame.
    /// </summary>
    public sealed class MultiFileSplitResult
    {
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// This list is created with the result, and the property has no setter. Callers add
        /// messages to it and cannot replace it.
        /// </summary>
        public System.Collections.Generic.List<string> Messages { get; } = new System.Collections.Generic.List<string>();
    }
}
