/*
 * Registers the binder's AutoCAD commands and the private helpers behind them. XREFBINDNEWSAVE
 * hands the saved drawing to an external job runner and writes its progress to the command line. A
 * queued helper command then opens or activates the result, reading its path from a static slot.
 * Diagnostic commands count entities, proxies and blocks in the open database, or call a native
 * transmittal bridge that fills caller-sized text buffers and writes converted copies into fresh
 * temp folders. The remaining helpers are an in-process toolkit: header-version and dependency
 * scans that decide whether the tree needs conversion, a worker-process launcher, a clone pipeline
 * that turns xref attachments into prefixed local blocks with several fallbacks per entity, and
 * xref path resolution backed by a static search cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace CadXrefBinder
{
    public sealed partial class XrefBindSaveCommand
    {
        /// <summary>
        /// Adds the plug-in folder to the loader's DLL search path. Every native call site runs it
        /// before its first bridge call so that AcETransmitBridge.dll is found beside this assembly
        /// and not only in the host's own folders. The Boolean result is never checked.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The bridge functions share one convention: Unicode strings in, a caller-owned
        /// StringBuilder filled with a text report up to the given character count, and an int
        /// result. Only the conversion and dependency paths treat zero as success; the probe
        /// commands just print the number.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtProbeDependencies(string sourceDwg, StringBuilder reportBuffer, int reportBufferChars);

        /// <summary>
        /// Fills the buffer with one dependency per line, tab-separated, in the layout that
        /// ParseDependencyList reads.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtListDependencies(string sourceDwg, StringBuilder dependencyBuffer, int dependencyBufferChars);

        /// <summary>
        /// Writes its output under outputDirectory, which every caller creates first as a fresh
        /// temp folder.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtProbeRepath(string sourceDwg, string outputDirectory, StringBuilder reportBuffer, int reportBufferChars);

        /// <summary>
        /// Used both by a probe command and as the retry when AcEtConvertDwgTree returns non-zero.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtProbeTransmittalConvert(string sourceDwg, string outputDirectory, StringBuilder reportBuffer, int reportBufferChars);

        /// <summary>
        /// Converts the whole drawing tree into outputDirectory; FindConvertedRootPath later
        /// locates the converted host file inside that folder.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtConvertDwgTree(string sourceDwg, string outputDirectory, StringBuilder reportBuffer, int reportBufferChars);

        /// <summary>
        /// Takes the native pointer of an open Database, so the caller must keep that Database
        /// alive and undisposed for the whole call.
        /// </summary>
        [DllImport("AcETransmitBridge.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int AcEtProbeRelocateTransmittal(IntPtr database, string sourceDwg, string outputDirectory, StringBuilder reportBuffer, int reportBufferChars);

        /// <summary>
        /// Highest number after the AC prefix of a DWG header that counts as supported. A file
        /// whose header digits are greater, for example AC1032 read as 1032, makes the scans report
        /// that the tree must be converted before binding.
        /// </summary>
        private const int MaxSupportedDwgHeaderVersion = 1027;
        /// <summary>
        /// Hand-off slot between QueueOpenBoundFile and the XREFBINDEROPENPENDING command that runs
        /// later from the command queue. It holds one path at a time, so a second queue call before
        /// the command runs replaces the first.
        /// </summary>
        private static string pendingOpenBoundFilePath = string.Empty;

        /// <summary>
        /// Stores the output path and asks AutoCAD to run XREFBINDEROPENPENDING. The path is not
        /// passed as a command argument; it travels through the static field. Throws on a blank
        /// path or when no document is active.
        /// </summary>
        internal static void QueueOpenBoundFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new InvalidOperationException("Output file path is empty.");
            }

            pendingOpenBoundFilePath = filePath;
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("No active AutoCAD document.");
            }

            // The trailing space ends the command name like Enter. The flags activate the
            // document, leave inactive documents alone and suppress echo. The command runs once
            // AutoCAD is idle, after this method has returned.
            document.SendStringToExecute("XREFBINDEROPENPENDING ", true, false, false);
        }

        /// <summary>
        /// Requires a saved drawing because the worker reads the file on disk, not the in-memory
        /// database, so unsaved edits are not part of the bound result.
        /// </summary>
        [CommandMethod("XREFBINDNEWSAVE")]
        public void BindXrefsAndSaveNewDwg()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            string dependencyMessage;
            if (!BatchPrintDependencyGuard.IsAvailable(out dependencyMessage))
            {
                document.Editor.WriteMessage("\n" + dependencyMessage);
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFBINDNEWSAVE.");
                return;
            }

            string sourcePath = hostDatabase.Filename;
            string directoryName = Path.GetDirectoryName(sourcePath) ?? string.Empty;
            string fileStem = Path.GetFileNameWithoutExtension(sourcePath);
            string outputPath = Path.Combine(directoryName, fileStem + "_新.dwg");

            try
            {
                editor.WriteMessage("\nStarting external xref bind worker: " + sourcePath);

                // Blocks until the runner finishes; each progress report goes straight to the
                // command line as Stage: Detail.
                XrefBindWorkerRunResult externalResult = XrefBindExternalJobRunner.BindToNewFile(
                    sourcePath,
                    delegate(XrefBindWorkerProgress progress)
                    {
                        editor.WriteMessage("\n" + progress.Stage + ": " + progress.Detail);
                    });

                // Success is judged only by the runner's result, and the path printed is the one
                // the runner reports.
                if (externalResult.Success)
                {
                    editor.WriteMessage("\nSaved as: " + externalResult.OutputPath);
                    return;
                }

                editor.WriteMessage("\nExternal xref bind worker failed: " + externalResult.Message);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the runner itself, as opposed to a failed result, are
                // reported here and do not propagate into AutoCAD.
                editor.WriteMessage("\nXref read/clone/save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The Session flag runs the command in application context, so the launcher can start
        /// regardless of which document is active. Every path reports through the active editor
        /// when there is one, and exceptions are caught and printed.
        /// </summary>
        [CommandMethod("XREFBINDSAVES", CommandFlags.Session)]
        public void ShowXrefBindSavesPanel()
        {
            try
            {
                string dependencyMessage;
                if (!BatchPrintDependencyGuard.IsAvailable(out dependencyMessage))
                {
                    Document dependencyDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (dependencyDocument != null)
                    {
                        dependencyDocument.Editor.WriteMessage("\n" + dependencyMessage);
                    }
                    // The dependency message is also shown as a dialog, since a Session command
                    // can run with no active document whose command line could show it.
                    System.Windows.MessageBox.Show(
                        dependencyMessage,
                        "参照绑定",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // On success the launcher's message is still printed, because TryLaunch fills
                // startupMessage in both outcomes.
                string startupMessage;
                if (!XrefBindManagerLauncher.TryLaunch(out startupMessage))
                {
                    Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (document != null)
                    {
                        document.Editor.WriteMessage("\n" + startupMessage);
                    }
                    return;
                }

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage("\n" + startupMessage);
                }
            }
            catch (Exception ex)
            {
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage("\nOpen xref bind panel failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs in application context, which opening a document and switching the active document
        /// require. The pending path is read and cleared first, so a queued file is handled at most
        /// once even if a later step fails.
        /// </summary>
        [CommandMethod("XREFBINDEROPENPENDING", CommandFlags.Session)]
        public void OpenPendingBoundFile()
        {
            string filePath = pendingOpenBoundFilePath;
            pendingOpenBoundFilePath = string.Empty;
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            string dependencyMessage;
            if (!BatchPrintDependencyGuard.IsAvailable(out dependencyMessage))
            {
                editor?.WriteMessage("\n" + dependencyMessage);
                return;
            }

            // A missing file is reported rather than opened, for example when the output was
            // removed between queuing and running.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                editor?.WriteMessage("\nOutput file was not found.");
                return;
            }

            try
            {
                DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // Prefers activating an already open copy over opening the same file a second
                // time.
                foreach (Document document in documents)
                {
                    try
                    {
                        // Documents without a saved file name fall back to the document's Name;
                        // any document that throws while being inspected is skipped by the empty
                        // catch.
                        string path = document.Database == null ? string.Empty : document.Database.Filename;
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            path = document.Name;
                        }

                        // SameFilePath compares normalized full paths ignoring case, so a relative
                        // or differently cased form of the same file still matches.
                        if (SameFilePath(path, filePath))
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
                            editor?.WriteMessage("\n绑定输出文件已打开: " + filePath);
                            return;
                        }
                    }
                    catch
                    {
                    }
                }

                // The second argument false opens the file for editing rather than read-only; the
                // new document is then made active explicitly.
                Document opened = documents.Open(filePath, false);
                if (opened != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = opened;
                }
            }
            catch (Exception ex)
            {
                editor?.WriteMessage("\n打开绑定输出文件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts every entity of every block definition, model and paper space included, through
        /// ProxyStats.FromDatabase and prints one summary line.
        /// </summary>
        [CommandMethod("XREFBINDSTATS")]
        public void PrintCurrentDrawingStats()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            try
            {
                document.Editor.WriteMessage(string.Format("\nCurrent drawing stats: {0}", ProxyStats.FromDatabase(document.Database)));
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\nCurrent drawing stats failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prints one tab-separated line per block, framed by BLOCKSTATS_BEGIN and BLOCKSTATS_END
        /// lines.
        /// </summary>
        [CommandMethod("XREFBLOCKSTATS")]
        public void PrintCurrentDrawingBlockStats()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            try
            {
                // GetBlockStats is a lazy iterator, so its transaction runs during this loop; that
                // keeps any exception it throws inside this try block.
                foreach (string line in GetBlockStats(document.Database))
                {
                    document.Editor.WriteMessage("\n" + line);
                }
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\nCurrent drawing block stats failed: " + ex.Message);
            }
        }

        /// <summary>
        /// First of five probe commands with the same shape: require a saved drawing, point the DLL
        /// search path at the plug-in folder, call one bridge function on the saved file, then
        /// print its result code and report. A missing bridge DLL surfaces as DllNotFoundException
        /// on that first call.
        /// </summary>
        [CommandMethod("XREFACETPROBE")]
        public void ProbeAcETransmitNativeBridge()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFACETPROBE.");
                return;
            }

            try
            {
                // Falls back to the AppDomain base directory when the assembly location yields no
                // directory part.
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                // The probe report is capped at 65536 characters; the capacity is what the bridge
                // is told, and the report is printed whatever the result code.
                StringBuilder report = new StringBuilder(65536);
                int result = AcEtProbeDependencies(hostDatabase.Filename, report, report.Capacity);
                editor.WriteMessage(string.Format("\nAcETransmit native probe result={0}", result));
                editor.WriteMessage("\n" + report);
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
            }
            catch (Exception ex)
            {
                editor.WriteMessage(string.Format("\nAcETransmit native probe failed: {0}", ex));
            }
        }

        [CommandMethod("XREFACETREPATHPROBE")]
        public void ProbeAcETransmitRepath()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFACETREPATHPROBE.");
                return;
            }

            try
            {
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                // A GUID in N format is 32 hex digits without hyphens, so each run gets its own
                // folder under the temp path; the folder is left in place and its path is printed.
                string outputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtRepathProbe_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outputDirectory);
                // 8388608 characters, which is 8 × 1024 × 1024, allocated up front as the report
                // buffer.
                StringBuilder report = new StringBuilder(8388608);
                int result = AcEtProbeRepath(hostDatabase.Filename, outputDirectory, report, report.Capacity);
                editor.WriteMessage(string.Format("\nAcETransmit repath probe result={0}", result));
                editor.WriteMessage("\nOutput directory: " + outputDirectory);
                editor.WriteMessage("\n" + report);
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
            }
            catch (Exception ex)
            {
                editor.WriteMessage(string.Format("\nAcETransmit repath probe failed: {0}", ex));
            }
        }

        [CommandMethod("XREFACETTRANSMITPROBE")]
        public void ProbeNativeTransmittalConvert()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFACETTRANSMITPROBE.");
                return;
            }

            try
            {
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                string outputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtTransmitProbe_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outputDirectory);
                StringBuilder report = new StringBuilder(8388608);
                int result = AcEtProbeTransmittalConvert(hostDatabase.Filename, outputDirectory, report, report.Capacity);
                editor.WriteMessage(string.Format("\nAcETransmit transmittal probe result={0}", result));
                editor.WriteMessage("\nOutput directory: " + outputDirectory);
                editor.WriteMessage("\n" + report);
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
            }
            catch (Exception ex)
            {
                editor.WriteMessage(string.Format("\nAcETransmit transmittal probe failed: {0}", ex));
            }
        }

        /// <summary>
        /// Same shape as the other probes, but it times the full-tree conversion and lists the
        /// produced files afterwards.
        /// </summary>
        [CommandMethod("XREFACETGRAPHCONVERTPROBE")]
        public void ProbeNativeGraphConvert()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFACETGRAPHCONVERTPROBE.");
                return;
            }

            try
            {
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                string outputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtGraphConvertProbe_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outputDirectory);
                StringBuilder report = new StringBuilder(8388608);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int result = AcEtConvertDwgTree(hostDatabase.Filename, outputDirectory, report, report.Capacity);
                stopwatch.Stop();
                editor.WriteMessage(string.Format("\nAcETransmit graph convert probe result={0}, elapsed {1:0.0}s", result, stopwatch.Elapsed.TotalSeconds));
                editor.WriteMessage("\nOutput directory: " + outputDirectory);
                editor.WriteMessage("\n" + report);
                // The file list is printed even when result is non-zero, which shows how far a
                // failed conversion got.
                WriteTransmittalOutputSummary(editor, outputDirectory);
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
            }
            catch (Exception ex)
            {
                editor.WriteMessage(string.Format("\nAcETransmit graph convert probe failed: {0}", ex));
            }
        }

        /// <summary>
        /// Unlike the other probes, this passes an in-process Database pointer along with the path.
        /// </summary>
        [CommandMethod("XREFACETRELOCATEPROBE")]
        public void ProbeRelocateTransmittal()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database hostDatabase = document.Database;
            Editor editor = document.Editor;

            if (string.IsNullOrWhiteSpace(hostDatabase.Filename))
            {
                editor.WriteMessage("\nPlease save the current drawing first, then run XREFACETRELOCATEPROBE.");
                return;
            }

            try
            {
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                string outputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtRelocateProbe_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outputDirectory);
                StringBuilder report = new StringBuilder(8388608);

                int result;
                // Reads a separate copy of the saved file instead of handing over the active
                // document's database; false and true create an empty database that belongs to no
                // document.
                using (Database sourceDatabase = new Database(false, true))
                {
                    sourceDatabase.ReadDwgFile(hostDatabase.Filename, FileOpenMode.OpenForReadAndAllShare, false, null);
                    // CloseInput(true) loads every object and releases the file, so the native
                    // side receives a fully read database.
                    sourceDatabase.CloseInput(true);
                    // The call sits inside the using block because UnmanagedObject points into
                    // sourceDatabase and stops being valid once it is disposed.
                    result = AcEtProbeRelocateTransmittal(sourceDatabase.UnmanagedObject, hostDatabase.Filename, outputDirectory, report, report.Capacity);
                }

                editor.WriteMessage(string.Format("\nAcETransmit relocate probe result={0}", result));
                editor.WriteMessage("\nOutput directory: " + outputDirectory);
                editor.WriteMessage("\n" + report);
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
            }
            catch (Exception ex)
            {
                editor.WriteMessage(string.Format("\nAcETransmit relocate probe failed: {0}", ex));
            }
        }

        /// <summary>
        /// Outcome of TryRunCoreWorker: NotFound means no executable existed at any candidate path,
        /// Failed means at least one ran and none exited with code 0.
        /// </summary>
        private enum WorkerResult
        {
            Success = 0,
            NotFound = 1,
            Failed = 2
        }

        /// <summary>
        /// Runs each worker from FindCoreWorkerPaths in turn, with the quoted source and target
        /// paths as arguments, and stops at the first one that exits with code 0. A worker that
        /// times out or fails moves the loop on to the next candidate, so the candidate order is
        /// the order of preference.
        /// </summary>
        private static WorkerResult TryRunCoreWorker(string sourcePath, string targetPath, Editor editor)
        {
            IList<string> workerPaths = FindCoreWorkerPaths();
            if (workerPaths.Count == 0)
            {
                editor.WriteMessage("\nBind worker not found; falling back to AutoCAD managed clone path.");
                return WorkerResult.NotFound;
            }

            foreach (string workerPath in workerPaths)
            {
                editor.WriteMessage("\nTrying Bind worker: " + workerPath);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = workerPath;
                // Both paths are wrapped in quotes so spaces survive; QuoteArgument escapes any
                // embedded quote.
                startInfo.Arguments = QuoteArgument(sourcePath) + " " + QuoteArgument(targetPath);
                // The worker's own folder is the working directory, so files it opens by relative
                // name resolve beside it.
                startInfo.WorkingDirectory = Path.GetDirectoryName(workerPath) ?? string.Empty;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.CreateNoWindow = true;
                startInfo.StandardOutputEncoding = Encoding.UTF8;
                startInfo.StandardErrorEncoding = Encoding.UTF8;

                Process process = new Process();
                process.StartInfo = startInfo;
                using (process)
                {
                    // The buffers are pre-sized at 8 Mi and 1 Mi characters. The event handlers
                    // run on thread-pool threads and only append; the editor is written from this
                    // thread after the process ends.
                    StringBuilder outputBuilder = new StringBuilder(8 * 1024 * 1024);
                    StringBuilder errorBuilder = new StringBuilder(1024 * 1024);
                    process.OutputDataReceived += delegate(object _, DataReceivedEventArgs eventArgs)
                    {
                        if (eventArgs.Data != null)
                        {
                            outputBuilder.AppendLine(eventArgs.Data);
                        }
                    };
                    process.ErrorDataReceived += delegate(object _, DataReceivedEventArgs eventArgs)
                    {
                        if (eventArgs.Data != null)
                        {
                            errorBuilder.AppendLine(eventArgs.Data);
                        }
                    };

                    // Asynchronous reading can only begin after Start, and the priority is lowered
                    // in between so the worker competes less with AutoCAD.
                    process.Start();
                    SetProcessBelowNormalWhenRequested(process);
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // 480000 ms is 480 seconds per worker attempt; the timeout message divides by
                    // 1000 and prints 480s.
                    const int WorkerTimeoutMilliseconds = 480000;
                    bool timedOut = !process.WaitForExit(WorkerTimeoutMilliseconds);
                    if (timedOut)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }
                        // After Kill, the parameterless wait blocks until the process has exited
                        // and the redirected streams reach their end, so both builders are
                        // complete before they are printed.
                        process.WaitForExit();
                    }
                    else
                    {
                        // The timed wait can return before asynchronous output has drained; this
                        // parameterless call also waits for the output events to finish.
                        process.WaitForExit();
                    }
                    // Worker output is printed even on success, filtered by WriteProcessText.
                    // Standard output always comes before standard error, whatever order the lines
                    // were produced in.
                    WriteProcessText(editor, outputBuilder.ToString());
                    WriteProcessText(editor, errorBuilder.ToString());

                    if (timedOut)
                    {
                        editor.WriteMessage("\nBind worker " + Path.GetFileName(workerPath) + " timed out after " + string.Format("{0}s.", WorkerTimeoutMilliseconds / 1000));
                        continue;
                    }

                    // ExitCode is read only on the path without a timeout, where the process is
                    // known to have exited.
                    if (process.ExitCode == 0)
                    {
                        editor.WriteMessage("\nXref bind/save completed by " + Path.GetFileName(workerPath) + ".");
                        return WorkerResult.Success;
                    }

                    editor.WriteMessage(string.Format("\nBind worker {0} failed with exit code {1}.", Path.GetFileName(workerPath), process.ExitCode));
                }
            }

            editor.WriteMessage("\nAll Bind workers failed.");
            return WorkerResult.Failed;
        }

        /// <summary>
        /// Lets the worker write to a randomly named file next to the target and copies it over
        /// targetPath only after success, so a failed or timed-out run never overwrites or
        /// half-writes an existing target. The temporary file is deleted in every outcome. A target
        /// with no directory part goes to the worker directly.
        /// </summary>
        private static WorkerResult TryRunCoreWorkerAndPublish(string sourcePath, string targetPath, Editor editor)
        {
            string targetDirectory = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                return TryRunCoreWorker(sourcePath, targetPath, editor);
            }

            // The prefix plus a 32-digit GUID keeps concurrent runs from colliding in the same
            // folder.
            string hiddenOutputPath = Path.Combine(targetDirectory, "cxb_odabind_" + Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                WorkerResult result = TryRunCoreWorker(sourcePath, hiddenOutputPath, editor);
                if (result != WorkerResult.Success)
                {
                    return result;
                }

                // Overwrite true replaces an existing file at the target, such as an earlier
                // output.
                File.Copy(hiddenOutputPath, targetPath, true);
                editor.WriteMessage("\nSaved as: " + targetPath);
                return WorkerResult.Success;
            }
            finally
            {
                // Cleanup errors, for example a file that is still locked, are ignored so they
                // cannot replace the worker result.
                try
                {
                    if (File.Exists(hiddenOutputPath))
                    {
                        File.Delete(hiddenOutputPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Decides whether the drawing tree must be converted before binding, in three stages.
        /// First the host file's own header, then the bridge's dependency list through
        /// ShouldConvertFromAcETransmitDependencies, and only when that returns null a
        /// breadth-first walk that opens every reachable xref in a side database. The first file
        /// above MaxSupportedDwgHeaderVersion ends the search with true; any exception during the
        /// walk yields false.
        /// </summary>
        private static bool ShouldConvertDwgTreeBeforeBind(Database hostDatabase, string sourcePath, string hostDirectory, Editor editor)
        {
            int sourceVersion;
            // An unreadable or non-DWG host header does not force conversion; the dependency
            // checks still run.
            if (TryReadDwgHeaderVersion(sourcePath, out sourceVersion) && sourceVersion > MaxSupportedDwgHeaderVersion)
            {
                editor.WriteMessage(string.Format("\nSource DWG version AC{0:0000} is above AC{1:0000}; converting DWG tree before bind.", sourceVersion, MaxSupportedDwgHeaderVersion));
                return true;
            }

            // A non-null answer from the native scan is final; null means the bridge was missing
            // or failed.
            bool? dependencyVersionResult = ShouldConvertFromAcETransmitDependencies(sourcePath, editor);
            if (dependencyVersionResult.HasValue)
            {
                return dependencyVersionResult.Value;
            }

            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                // visited holds normalized full paths compared ignoring case, so a file reached by
                // two routes, or through a cycle of xrefs, is read only once.
                HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Queue<string> queue = new Queue<string>();

                foreach (string xrefPath in CollectXrefDefinitionPaths(hostDatabase))
                {
                    string resolved = ResolveXrefPath(hostDirectory, xrefPath);
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                    {
                        queue.Enqueue(resolved);
                    }
                }

                // Starts at 1 to count the host file checked above. Example: the host plus two
                // distinct xrefs, one of them reached twice, ends at 3.
                int checkedCount = 1;
                while (queue.Count > 0)
                {
                    string current = queue.Dequeue();
                    string currentFull = Path.GetFullPath(current);
                    // Duplicates are dropped when dequeued, not when enqueued, so the queue may
                    // hold the same path several times.
                    if (!visited.Add(currentFull))
                    {
                        continue;
                    }

                    checkedCount++;
                    int currentVersion;
                    // The header is checked before the file is opened, so a too-new xref is
                    // reported without AutoCAD trying to read it.
                    if (TryReadDwgHeaderVersion(current, out currentVersion) && currentVersion > MaxSupportedDwgHeaderVersion)
                    {
                        editor.WriteMessage(string.Format("\nXref/dependency DWG version AC{0:0000} is above AC{1:0000}: {2}", currentVersion, MaxSupportedDwgHeaderVersion, current));
                        editor.WriteMessage(string.Format("\nFast dependency version scan checked {0} DWG file(s) in {1:0.0}s; converting before bind.", checkedCount, stopwatch.Elapsed.TotalSeconds));
                        return true;
                    }

                    // Nested xref paths are resolved against the xref's own folder, not the
                    // host's.
                    string currentDirectory = Path.GetDirectoryName(currentFull) ?? hostDirectory;
                    using (Database childDatabase = new Database(false, true))
                    {
                        // Each xref is read into a separate document-less database that is
                        // disposed at the end of the block, so only one child is open at a time.
                        childDatabase.ReadDwgFile(currentFull, FileOpenMode.OpenForReadAndAllShare, false, null);
                        childDatabase.CloseInput(true);
                        foreach (string childPath in CollectXrefDefinitionPaths(childDatabase))
                        {
                            string resolved = ResolveXrefPath(currentDirectory, childPath);
                            if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                            {
                                queue.Enqueue(resolved);
                            }
                        }
                    }
                }

                stopwatch.Stop();
                editor.WriteMessage(string.Format("\nFast dependency version scan checked {0} DWG file(s) in {1:0.0}s; no high-version DWG found.", checkedCount, stopwatch.Elapsed.TotalSeconds));
                return false;
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nFast dependency version scan failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true or false when the bridge produced a dependency list, and null to send the
        /// caller to the open-file scan. Only entries that look like DWGs, are flagged as existing
        /// and resolve to a file on disk have their headers read; the rest raise missingCount.
        /// </summary>
        private static bool? ShouldConvertFromAcETransmitDependencies(string sourcePath, Editor editor)
        {
            try
            {
                SetDllDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory);
                Stopwatch stopwatch = Stopwatch.StartNew();
                StringBuilder dependencyReport = new StringBuilder(8388608);
                // Zero from the bridge means dependencyReport holds a usable list of tab-separated
                // lines.
                int result = AcEtListDependencies(sourcePath, dependencyReport, dependencyReport.Capacity);
                stopwatch.Stop();
                if (result != 0)
                {
                    // The report of a failed listing is printed only when
                    // CADXREFBINDER_VERBOSE_LOG is set.
                    WriteVerboseProcessText(editor, dependencyReport.ToString());
                    editor.WriteMessage(string.Format("\nFast dependency graph version scan unavailable, AcETransmit result={0}; falling back to DWG open scan.", result));
                    return null;
                }

                // Starts at 1 for the host file, matching the count in the open-file scan,
                // although the caller already read that header.
                int checkedCount = 1;
                int missingCount = 0;
                foreach (DependencyInfo dependency in ParseDependencyList(dependencyReport.ToString()))
                {
                    if (!LooksLikeDwg(dependency))
                    {
                        continue;
                    }

                    string resolved = ResolveDependencyFilePath(dependency);
                    // An entry counts as missing when no path can be built, when the bridge
                    // flagged it as absent, or when the file is not on disk now; both the flag and
                    // the disk check must agree before its header is read.
                    if (string.IsNullOrWhiteSpace(resolved) || !dependency.Exists || !File.Exists(resolved))
                    {
                        missingCount++;
                        continue;
                    }

                    checkedCount++;
                    int version;
                    // Same rule as the host check: the first header above the maximum ends the
                    // scan with true.
                    if (TryReadDwgHeaderVersion(resolved, out version) && version > MaxSupportedDwgHeaderVersion)
                    {
                        editor.WriteMessage(string.Format("\nXref/dependency DWG version AC{0:0000} is above AC{1:0000}: {2}", version, MaxSupportedDwgHeaderVersion, resolved));
                        editor.WriteMessage(string.Format("\nFast dependency graph version scan checked {0} DWG file(s), missing={1}, elapsed {2:0.0}s; converting before bind.", checkedCount, missingCount, stopwatch.Elapsed.TotalSeconds));
                        return true;
                    }
                }

                editor.WriteMessage(string.Format("\nFast dependency graph version scan checked {0} DWG file(s), missing={1}, elapsed {2:0.0}s; no high-version DWG found.", checkedCount, missingCount, stopwatch.Elapsed.TotalSeconds));
                return false;
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found for dependency graph scan; falling back to DWG open scan.");
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown while a malformed dependency path is
                // normalized, also returns null and sends the caller to the open-file scan.
                editor.WriteMessage("\nFast dependency graph version scan failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the first six bytes as ASCII and parses the four characters after AC as a number;
        /// a header AC1032 gives 1032. Files shorter than six bytes, headers without AC,
        /// non-numeric digits and any I/O error all return false, leaving version at 0.
        /// </summary>
        private static bool TryReadDwgHeaderVersion(string path, out int version)
        {
            version = 0;
            try
            {
                // FileShare.ReadWrite lets the header be read while another process, AutoCAD
                // included, has the drawing open for writing.
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[6];
                    // A single Read is taken as the whole header; a short read returns false
                    // without retrying.
                    if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                    {
                        return false;
                    }

                    string header = Encoding.ASCII.GetString(buffer);
                    if (!header.StartsWith("AC", StringComparison.Ordinal) || !int.TryParse(header.Substring(2), out version))
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lazily turns the bridge's dependency report into DependencyInfo values. Each non-empty
        /// line is split on tabs: field 0 is the type, field 1 the exists flag, field 2 is not
        /// read, and fields 3 to 8 are device, directory, file name, name, extension and source
        /// path. Lines with fewer than eight fields are skipped; a line with exactly eight gets an
        /// empty source path.
        /// </summary>
        private static IEnumerable<DependencyInfo> ParseDependencyList(string text)
        {
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] fields = line.Split('\t');
                // After this check fields 0 to 7 are always present, so of the later bounds tests
                // only the one for field 8 can fail.
                if (fields.Length < 8)
                {
                    continue;
                }

                // Only the exact text 1 marks an existing file; any other value counts as missing.
                bool exists = fields.Length > 1 && fields[1] == "1";
                int type;
                // A non-numeric type parses to 0, which LooksLikeDwg accepts as a DWG entry.
                int.TryParse(fields.Length > 0 ? fields[0] : string.Empty, out type);
                yield return new DependencyInfo(
                    type,
                    exists,
                    UnescapeDependencyField(fields.Length > 3 ? fields[3] : string.Empty),
                    UnescapeDependencyField(fields.Length > 4 ? fields[4] : string.Empty),
                    UnescapeDependencyField(fields.Length > 5 ? fields[5] : string.Empty),
                    UnescapeDependencyField(fields.Length > 6 ? fields[6] : string.Empty),
                    UnescapeDependencyField(fields.Length > 7 ? fields[7] : string.Empty),
                    UnescapeDependencyField(fields.Length > 8 ? fields[8] : string.Empty));
            }
        }

        /// <summary>
        /// An entry is treated as a drawing when its type code is 0, 1, 16 or 17, or when its
        /// extension with or without the dot, its source path, its file name or its name ends in
        /// dwg, all compared ignoring case. The strings are never null when the value comes from
        /// ParseDependencyList.
        /// </summary>
        private static bool LooksLikeDwg(DependencyInfo dependency)
        {
            return dependency.Type == 0
                || dependency.Type == 1
                || dependency.Type == 16
                || dependency.Type == 17
                || string.Equals(dependency.Extension, ".dwg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dependency.Extension, "dwg", StringComparison.OrdinalIgnoreCase)
                || dependency.SourcePath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                || dependency.FileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                || dependency.Name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a file path from a dependency entry, trying in order: the source path as given, a
        /// rooted file name, then directory plus file name with the device placed before the
        /// directory. Example: device C:, directory \Proj\, file name plan and extension .dwg give
        /// C:\Proj\plan.dwg. If nothing applies, the raw file name is returned, which may be empty.
        /// </summary>
        private static string ResolveDependencyFilePath(DependencyInfo dependency)
        {
            if (!string.IsNullOrWhiteSpace(dependency.SourcePath))
            {
                return dependency.SourcePath;
            }

            // A relative file name is not returned here; it falls through so the directory fields
            // can complete it.
            if (!string.IsNullOrWhiteSpace(dependency.FileName) && Path.IsPathRooted(dependency.FileName))
            {
                return dependency.FileName;
            }

            if (!string.IsNullOrWhiteSpace(dependency.Device) || !string.IsNullOrWhiteSpace(dependency.DirectoryPath))
            {
                string directory = dependency.DirectoryPath;
                if (!string.IsNullOrWhiteSpace(dependency.Device))
                {
                    // A directory starting with one backslash is rooted on the device's drive, so
                    // the device is joined as text; Path.Combine would drop the device because
                    // such a directory already counts as rooted. A directory starting with two
                    // backslashes is left as it is.
                    if (directory.StartsWith("\\", StringComparison.Ordinal) && !directory.StartsWith("\\\\", StringComparison.Ordinal))
                    {
                        directory = dependency.Device.TrimEnd('\\') + directory;
                    }
                    else if (!Path.IsPathRooted(directory))
                    {
                        directory = Path.Combine(dependency.Device, directory);
                    }
                }

                // Name stands in when FileName is blank, and the extension is appended only when
                // the chosen name does not already end with it.
                string fileName = !string.IsNullOrWhiteSpace(dependency.FileName) ? dependency.FileName : dependency.Name;
                if (!string.IsNullOrWhiteSpace(fileName)
                    && !string.IsNullOrWhiteSpace(dependency.Extension)
                    && !fileName.EndsWith(dependency.Extension, StringComparison.OrdinalIgnoreCase))
                {
                    fileName += dependency.Extension;
                }

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    // GetFullPath resolves dot segments; it throws on invalid path characters,
                    // which the caller's catch handles.
                    return Path.GetFullPath(Path.Combine(directory, fileName));
                }
            }

            return dependency.FileName;
        }

        /// <summary>
        /// Reverses the bridge's backslash escapes: a doubled backslash becomes one, backslash plus
        /// t, n or r becomes tab, newline or carriage return, backslash plus any other character
        /// stands for that character, and a lone trailing backslash is kept. Example: C:\\Proj with
        /// a doubled backslash becomes C:\Proj.
        /// </summary>
        private static string UnescapeDependencyField(string value)
        {
            // Text without any backslash is returned unchanged, with no allocation.
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length)
                {
                    builder.Append(c);
                    continue;
                }

                // The pre-increment consumes the escaped character, so the loop does not visit it
                // again.
                char next = value[++i];
                switch (next)
                {
                    case '\\':
                        builder.Append('\\');
                        break;
                    case 't':
                        builder.Append('\t');
                        break;
                    case 'n':
                        builder.Append('\n');
                        break;
                    case 'r':
                        builder.Append('\r');
                        break;
                    default:
                        builder.Append(next);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Immutable record of one parsed dependency line; its strings come straight from the
        /// unescaped fields.
        /// </summary>
        private readonly struct DependencyInfo
        {
            public DependencyInfo(int type, bool exists, string device, string directoryPath, string fileName, string name, string extension, string sourcePath)
            {
                Type = type;
                Exists = exists;
                Device = device;
                DirectoryPath = directoryPath;
                FileName = fileName;
                Name = name;
                Extension = extension;
                SourcePath = sourcePath;
            }

            public int Type { get; }
            public bool Exists { get; }
            public string Device { get; }
            public string DirectoryPath { get; }
            public string FileName { get; }
            public string Name { get; }
            public string Extension { get; }
            public string SourcePath { get; }
        }

        /// <summary>
        /// Converts the drawing tree into a new temp folder with the bridge and returns the
        /// converted copy of the host drawing. If the graph conversion returns non-zero, its report
        /// and file list are printed and the transmittal package conversion is tried once in a
        /// second, separate folder. Returns false with an empty convertedHostPath when both fail,
        /// when the root copy cannot be found, or on any exception.
        /// </summary>
        private static bool TryConvertDwgTreeWithAcETransmit(string sourcePath, out string convertedHostPath, Editor editor)
        {
            convertedHostPath = string.Empty;
            try
            {
                string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
                SetDllDirectory(pluginDirectory);
                string outputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtGraphConvert_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outputDirectory);
                editor.WriteMessage("\nRunning AutoCAD transmittal graph conversion: " + outputDirectory);
                editor.WriteMessage("\nAutoCAD transmittal source: " + sourcePath);
                editor.WriteMessage("\nAutoCAD transmittal bridge: " + Path.Combine(pluginDirectory, "AcETransmitBridge.dll"));

                Stopwatch stopwatch = Stopwatch.StartNew();
                StringBuilder report = new StringBuilder(8388608);
                int result = AcEtConvertDwgTree(sourcePath, outputDirectory, report, report.Capacity);
                stopwatch.Stop();
                // The report of a successful run is printed only in verbose mode; after a failure
                // it is printed unconditionally just below.
                WriteVerboseProcessText(editor, report.ToString());
                editor.WriteMessage(string.Format("\nAutoCAD transmittal graph conversion exit code {0}, elapsed {1:0.0}s.", result, stopwatch.Elapsed.TotalSeconds));
                if (result != 0)
                {
                    WriteProcessText(editor, report.ToString());
                    WriteTransmittalOutputSummary(editor, outputDirectory);

                    string fallbackOutputDirectory = Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtTransmitConvert_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(fallbackOutputDirectory);
                    editor.WriteMessage("\nRetrying AutoCAD transmittal package conversion: " + fallbackOutputDirectory);
                    // The same buffer is reused for the retry; Clear keeps its capacity, so
                    // report.Capacity still matches the size the bridge is told.
                    report.Clear();
                    stopwatch.Restart();
                    result = AcEtProbeTransmittalConvert(sourcePath, fallbackOutputDirectory, report, report.Capacity);
                    stopwatch.Stop();
                    WriteProcessText(editor, report.ToString());
                    editor.WriteMessage(string.Format("\nAutoCAD transmittal package conversion exit code {0}, elapsed {1:0.0}s.", result, stopwatch.Elapsed.TotalSeconds));
                    if (result != 0)
                    {
                        WriteTransmittalOutputSummary(editor, fallbackOutputDirectory);
                        return false;
                    }

                    // From here the root file is sought in the folder of whichever conversion
                    // succeeded.
                    outputDirectory = fallbackOutputDirectory;
                }

                // An empty result means neither the mirrored path nor the search by file name
                // found the host drawing's copy.
                convertedHostPath = FindConvertedRootPath(outputDirectory, sourcePath);
                if (string.IsNullOrWhiteSpace(convertedHostPath) || !File.Exists(convertedHostPath))
                {
                    editor.WriteMessage("\nConverted root DWG was not found in the transmittal output tree.");
                    return false;
                }

                editor.WriteMessage("\nConverted root DWG: " + convertedHostPath);
                return true;
            }
            catch (DllNotFoundException)
            {
                editor.WriteMessage("\nAcETransmitBridge.dll not found. Build native_acetransmit_bridge first.");
                return false;
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nAutoCAD transmittal graph conversion failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prints the total number of files under the folder but lists only the first 20 with their
        /// sizes; errors are printed, not thrown.
        /// </summary>
        private static void WriteTransmittalOutputSummary(Editor editor, string outputDirectory)
        {
            try
            {
                if (!Directory.Exists(outputDirectory))
                {
                    editor.WriteMessage("\nAutoCAD transmittal output directory was not created.");
                    return;
                }

                string[] files = Directory.GetFiles(outputDirectory, "*", SearchOption.AllDirectories);
                editor.WriteMessage(string.Format("\nAutoCAD transmittal output file count: {0}", files.Length));
                foreach (string file in files.Take(20))
                {
                    FileInfo info = new FileInfo(file);
                    editor.WriteMessage(string.Format("\n  output: {0} ({1} bytes)", file, info.Length));
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nAutoCAD transmittal output summary failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Locates the host drawing's converted copy: first at the path BuildTransmittalRootedPath
        /// predicts, else the shortest path of any file with the same name anywhere under the
        /// folder, which favours the copy nearest the top. Returns an empty string when nothing
        /// matches.
        /// </summary>
        private static string FindConvertedRootPath(string outputDirectory, string sourcePath)
        {
            string candidate = BuildTransmittalRootedPath(outputDirectory, sourcePath);
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }

            string fileName = Path.GetFileName(sourcePath);
            if (string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(outputDirectory))
            {
                return string.Empty;
            }

            // Ordering by length breaks ties between several files of the same name; equal lengths
            // keep enumeration order.
            return Directory.EnumerateFiles(outputDirectory, fileName, SearchOption.AllDirectories)
                .OrderBy(path => path.Length)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Predicts where the conversion mirrors a source path. A drive path keeps its folders
        /// under DRIVE_ plus the upper-case drive letter, so d:\Proj\plan.dwg maps to
        /// outputDirectory\DRIVE_D\Proj\plan.dwg. A UNC path loses its leading backslashes and goes
        /// under UNC. Any other form returns null, which sends the caller to the file-name search.
        /// </summary>
        private static string BuildTransmittalRootedPath(string outputDirectory, string sourcePath)
        {
            string root = Path.GetPathRoot(sourcePath) ?? string.Empty;
            if (root.Length >= 2 && root[1] == ':')
            {
                string drive = char.ToUpperInvariant(root[0]).ToString();
                string rest = sourcePath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return Path.Combine(outputDirectory, "DRIVE_" + drive, rest);
            }

            if (sourcePath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                string unc = sourcePath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
                return Path.Combine(outputDirectory, "UNC", unc);
            }

            return null;
        }

        /// <summary>
        /// Returns the stored path of every attached or overlaid xref definition in the database,
        /// unresolved and possibly relative; definitions with a blank path are dropped. Callers
        /// resolve each path against the folder of the drawing it came from.
        /// </summary>
        private static IList<string> CollectXrefDefinitionPaths(Database database)
        {
            List<string> paths = new List<string>();
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    if (block.IsFromExternalReference || block.IsFromOverlayReference)
                    {
                        if (!string.IsNullOrWhiteSpace(block.PathName))
                        {
                            paths.Add(block.PathName);
                        }
                    }
                }

                transaction.Commit();
            }

            return paths;
        }

        /// <summary>
        /// Erases every block reference, in every block record including model and paper space,
        /// whose definition is xrefBlockId, and returns how many it erased. The ObjectClass test
        /// avoids opening entities that are not references. It runs inside the caller's
        /// transaction, which owns the erasures.
        /// </summary>
        private static int EraseBlockReferencesToXref(BlockTable blockTable, ObjectId xrefBlockId, Transaction transaction)
        {
            int erased = 0;
            RXClass blockRefClass = RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId ownerBlockId in blockTable)
            {
                BlockTableRecord ownerBlock = (BlockTableRecord)transaction.GetObject(ownerBlockId, OpenMode.ForRead);
                foreach (ObjectId entityId in ownerBlock)
                {
                    if (entityId.ObjectClass.IsDerivedFrom(blockRefClass))
                    {
                        BlockReference reference = (BlockReference)transaction.GetObject(entityId, OpenMode.ForRead);
                        if (reference.BlockTableRecord != xrefBlockId)
                        {
                            continue;
                        }

                        // Upgraded only after the definition matches, so every other reference
                        // stays open for read only.
                        reference.UpgradeOpen();
                        reference.Erase();
                        erased++;
                    }
                }
            }

            return erased;
        }

        /// <summary>
        /// Returns null instead of throwing when the variable is unknown or cannot be read.
        /// </summary>
        private static object TryGetSystemVariable(string name)
        {
            try
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures, such as an unknown name or a read-only variable, are swallowed.
        /// </summary>
        private static void TrySetSystemVariable(string name, object value)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes xref definitions still left in a database by erasing their references and
        /// detaching them, for up to eight passes, since one pass may leave definitions behind. The
        /// loop ends when no xrefs remain or when a pass neither detached a definition nor erased a
        /// reference. Returns the total detached across passes.
        /// </summary>
        private static int ClearResidualXrefsWithAutoCAD(Database database, Editor editor)
        {
            int totalDetached = 0;

            // Example: pass 1 detaches two xrefs, pass 2 finds none, commits and breaks, and the
            // method returns 2.
            for (int pass = 1; pass <= 8; pass++)
            {
                int detached = 0;
                int erasedReferences = 0;
                int failed = 0;

                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    List<ObjectId> xrefIds = new List<ObjectId>();
                    foreach (ObjectId blockId in blockTable)
                    {
                        BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                        if (block.IsFromExternalReference || block.IsFromOverlayReference)
                        {
                            xrefIds.Add(blockId);
                        }
                    }

                    if (xrefIds.Count == 0)
                    {
                        transaction.Commit();
                        break;
                    }

                    foreach (ObjectId xrefId in xrefIds)
                    {
                        // The handle serves as the label in the error message if opening the
                        // definition itself fails.
                        string name = xrefId.Handle.ToString();
                        try
                        {
                            name = ((BlockTableRecord)transaction.GetObject(xrefId, OpenMode.ForRead)).Name;
                            // References are erased before DetachXref so the definition has no
                            // inserts left when it is detached; a failure for one xref is counted
                            // and the pass continues with the rest.
                            int erased = EraseBlockReferencesToXref(blockTable, xrefId, transaction);
                            erasedReferences += erased;
                            database.DetachXref(xrefId);
                            detached++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            editor.WriteMessage(string.Format("\nAutoCAD residual xref detach failed pass {0}: {1}, error={2}", pass, name, ex.Message));
                        }
                    }

                    transaction.Commit();
                }

                totalDetached += detached;
                editor.WriteMessage(string.Format("\nAutoCAD residual xref cleanup pass {0}: detached={1}, erasedRefs={2}, failed={3}", pass, detached, erasedReferences, failed));
                // A pass that neither detached nor erased anything ends the loop, so an xref that
                // fails before any erasure is not retried in later passes.
                if (detached == 0 && erasedReferences == 0)
                {
                    break;
                }
            }

            return totalDetached;
        }

        /// <summary>
        /// Opens a drawing file into a side database and prints its ProxyStats under the given
        /// label; any failure is printed with the label instead of thrown.
        /// </summary>
        private static void TryWriteProxyStatsForFile(string path, string label, Editor editor)
        {
            try
            {
                using (Database database = new Database(false, true))
                {
                    database.ReadDwgFile(path, FileShare.ReadWrite, false, string.Empty);
                    database.CloseInput(true);
                    editor.WriteMessage(string.Format("\n{0}: {1}", label, ProxyStats.FromDatabase(database)));
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n" + label + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-block counters filled by GetBlockStats; References and DynamicReferences count
        /// inserts of this block anywhere in the drawing.
        /// </summary>
        private sealed class BlockStatRow
        {
            public string Name { get; set; } = string.Empty;

            public int Entities { get; set; }

            public int References { get; set; }

            public int DynamicReferences { get; set; }

            public int ProxyEntities { get; set; }

            public bool IsXref { get; set; }
        }

        /// <summary>
        /// Lazily yields a text report of every block definition. The first pass counts each
        /// block's own entities and proxy entities; the second pass walks every block again and
        /// credits each reference to the block it inserts through rowsById. Being an iterator, all
        /// of this runs only once the caller starts enumerating.
        /// </summary>
        private static IEnumerable<string> GetBlockStats(Database database)
        {
            List<BlockStatRow> rows = new List<BlockStatRow>();
            Dictionary<ObjectId, BlockStatRow> rowsById = new Dictionary<ObjectId, BlockStatRow>();

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    BlockStatRow row = new BlockStatRow();
                    row.Name = block.Name;
                    row.Entities = 0;
                    row.IsXref = block.IsFromExternalReference || block.IsFromOverlayReference;
                    foreach (ObjectId entityId in block)
                    {
                        Entity entity = (Entity)transaction.GetObject(entityId, OpenMode.ForRead);
                        row.Entities++;
                        if (entity is ProxyEntity)
                        {
                            row.ProxyEntities++;
                        }
                    }

                    rows.Add(row);
                    rowsById[blockId] = row;
                }

                foreach (ObjectId blockId in blockTable)
                {
                    BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    foreach (ObjectId entityId in block)
                    {
                        // Entities that are not block references come back as null from the as
                        // cast and are skipped.
                        BlockReference reference = transaction.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                        BlockStatRow row;
                        if (reference == null || !rowsById.TryGetValue(reference.BlockTableRecord, out row))
                        {
                            continue;
                        }

                        row.References++;
                        if (reference.IsDynamicBlock)
                        {
                            row.DynamicReferences++;
                        }
                    }
                }

                transaction.Commit();
            }

            // The begin and end lines frame the table on the command line. Rows with no entities,
            // no references and no xref flag are left out; the rest are sorted by entity count,
            // highest first, then by name ignoring case.
            yield return "BLOCKSTATS_BEGIN";
            foreach (BlockStatRow row in rows
                .Where(row => row.Entities > 0 || row.References > 0 || row.IsXref)
                .OrderByDescending(row => row.Entities)
                .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Tabs inside a block name become spaces so every row keeps exactly seven
                // tab-separated fields.
                yield return "BLOCKSTAT\t" + row.Name.Replace('\t', ' ') + "\tentities=" + row.Entities + "\treferences=" + row.References + "\tdynamicRefs=" + row.DynamicReferences + "\tproxyEntities=" + row.ProxyEntities + "\tisXref=" + row.IsXref;
            }
            yield return "BLOCKSTATS_END";
        }

        /// <summary>
        /// Counts entities, block references, dynamic block references and proxy entities of a
        /// whole database or of one block tree, and groups the proxies by original class, DXF name
        /// and application. Instances come only from the two factory methods.
        /// </summary>
        private sealed class ProxyStats
        {
            /// <summary>
            /// Keyed by the combined class, DXF and application text, compared ignoring case.
            /// </summary>
            private Dictionary<string, int> ProxyTypes { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            private ProxyStats()
            {
            }

            public int Entities { get; private set; }

            public int BlockReferences { get; private set; }

            public int DynamicBlockReferences { get; private set; }

            /// <summary>
            /// Counts entities whose IsAProxy flag is set, kept apart from ProxyEntities, which
            /// counts ProxyEntity objects.
            /// </summary>
            public int IsAProxy { get; private set; }

            public int ProxyEntities { get; private set; }

            /// <summary>
            /// Of the proxy entities, how many carry a draw stream and how many do not; together
            /// the two always equal ProxyEntities.
            /// </summary>
            public int ProxyDrawStreamPresent { get; private set; }

            public int ProxyDrawStreamMissing { get; private set; }

            public int BlocksVisited { get; private set; }

            /// <summary>
            /// Visits every block record once, including layouts, anonymous blocks and xref
            /// definitions, so each entity is counted once per definition however often that block
            /// is inserted.
            /// </summary>
            public static ProxyStats FromDatabase(Database database)
            {
                ProxyStats stats = new ProxyStats();
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId blockId in blockTable)
                    {
                        AddBlockStats(transaction, blockId, stats);
                    }

                    transaction.Commit();
                }

                return stats;
            }

            /// <summary>
            /// Starts at one block and follows each block reference into its definition, counting
            /// each definition once. Example: a block inserted three times in the starting block
            /// adds three block references but its own entities only once.
            /// </summary>
            public static ProxyStats FromBlock(Database database, ObjectId blockId)
            {
                ProxyStats stats = new ProxyStats();
                HashSet<ObjectId> visitedBlocks = new HashSet<ObjectId>();
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    AddBlockStatsRecursive(transaction, blockId, stats, visitedBlocks);
                    transaction.Commit();
                }

                return stats;
            }

            /// <summary>
            /// Produces one line such as entities=12, blockRefs=3, dynamicBlockRefs=0 followed by
            /// the proxy counters and up to eight proxy groups inside the brackets.
            /// </summary>
            public override string ToString()
            {
                return string.Format("entities={0}, blockRefs={1}, dynamicBlockRefs={2}, ", Entities, BlockReferences, DynamicBlockReferences)
                    + string.Format("isAProxy={0}, ", IsAProxy)
                    + string.Format("proxyEntities={0}, drawStreamPresent={1}, ", ProxyEntities, ProxyDrawStreamPresent)
                    + string.Format("drawStreamMissing={0}, blocksVisited={1}, ", ProxyDrawStreamMissing, BlocksVisited)
                    + "proxyTypes=[" + FormatTopProxyTypes() + "]";
            }

            private static void AddBlockStatsRecursive(Transaction transaction, ObjectId blockId, ProxyStats stats, HashSet<ObjectId> visitedBlocks)
            {
                // The visited set stops both repeated counting and endless recursion through a
                // block that references itself, directly or through others.
                if (blockId.IsNull || visitedBlocks.Contains(blockId))
                {
                    return;
                }

                visitedBlocks.Add(blockId);
                BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                stats.BlocksVisited++;
                foreach (ObjectId entityId in block)
                {
                    Entity entity = (Entity)transaction.GetObject(entityId, OpenMode.ForRead);
                    AddEntityStats(entity, stats);
                    BlockReference reference = entity as BlockReference;
                    if (reference != null)
                    {
                        AddBlockStatsRecursive(transaction, reference.BlockTableRecord, stats, visitedBlocks);
                    }
                }
            }

            private static void AddBlockStats(Transaction transaction, ObjectId blockId, ProxyStats stats)
            {
                BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                stats.BlocksVisited++;
                foreach (ObjectId entityId in block)
                {
                    Entity entity = (Entity)transaction.GetObject(entityId, OpenMode.ForRead);
                    AddEntityStats(entity, stats);
                }
            }

            /// <summary>
            /// One entity can raise several counters; a proxy entity, for example, adds to
            /// Entities, ProxyEntities and, when its flag is set, IsAProxy.
            /// </summary>
            private static void AddEntityStats(Entity entity, ProxyStats stats)
            {
                stats.Entities++;
                if (entity is BlockReference)
                {
                    stats.BlockReferences++;
                    BlockReference reference = (BlockReference)entity;
                    if (reference.IsDynamicBlock)
                    {
                        stats.DynamicBlockReferences++;
                    }
                }

                if (entity.IsAProxy)
                {
                    stats.IsAProxy++;
                }

                ProxyEntity proxy = entity as ProxyEntity;
                if (proxy != null)
                {
                    stats.ProxyEntities++;
                    if (proxy.DrawStream == null)
                    {
                        stats.ProxyDrawStreamMissing++;
                    }
                    else
                    {
                        stats.ProxyDrawStreamPresent++;
                    }

                    // Example key: class=X; dxf=Y; app=Z, built from the proxy's reported original
                    // class name, DXF name and application description.
                    string key = "class=" + proxy.OriginalClassName + "; dxf=" + proxy.OriginalDxfName + "; app=" + proxy.ApplicationDescription;
                    if (!stats.ProxyTypes.ContainsKey(key))
                    {
                        stats.ProxyTypes.Add(key, 0);
                    }

                    stats.ProxyTypes[key]++;
                }
            }

            /// <summary>
            /// Sorts the proxy groups by count, highest first, and joins at most eight as count x
            /// key separated by a vertical bar. List.Sort is not stable, so equal counts come in no
            /// fixed order. Returns an empty string when there are no proxies.
            /// </summary>
            private string FormatTopProxyTypes()
            {
                List<KeyValuePair<string, int>> items = new List<KeyValuePair<string, int>>(ProxyTypes);
                items.Sort(delegate(KeyValuePair<string, int> left, KeyValuePair<string, int> right)
                {
                    return right.Value.CompareTo(left.Value);
                });

                int count = Math.Min(items.Count, 8);
                List<string> parts = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    parts.Add(string.Format("{0} x {1}", items[i].Value, items[i].Key));
                }

                return string.Join(" | ", parts);
            }
        }

        /// <summary>
        /// Lists the worker executables that exist among four fixed locations, in order of
        /// preference: beside this assembly, in a DebugCore folder next to the plug-in folder,
        /// under bin\DebugCore two levels up, and in the AppDomain base directory. A path listed
        /// twice is kept once.
        /// </summary>
        private static IList<string> FindCoreWorkerPaths()
        {
            List<string> workerPaths = new List<string>();
            string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            string parentDirectory = Directory.GetParent(pluginDirectory)?.FullName ?? pluginDirectory;
            string grandParentDirectory = Directory.GetParent(parentDirectory)?.FullName ?? parentDirectory;
            string[] candidates =
            {
                Path.Combine(pluginDirectory, "CxbWorker.exe"),
                Path.Combine(parentDirectory, "DebugCore", "CxbWorker.exe"),
                Path.Combine(grandParentDirectory, "bin", "DebugCore", "CxbWorker.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CxbWorker.exe")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate) && !workerPaths.Contains(candidate))
                {
                    workerPaths.Add(candidate);
                }
            }

            return workerPaths;
        }

        /// <summary>
        /// Writes each non-blank line of captured text to the command line, skipping worker
        /// progress lines unless CADXREFBINDER_VERBOSE_LOG is set. Null, blank or whitespace-only
        /// text writes nothing.
        /// </summary>
        private static void WriteProcessText(Editor editor, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The flag is read again for every line rather than once per call.
                    if (!GetEnvironmentFlag("CADXREFBINDER_VERBOSE_LOG", false) && IsNoisyWorkerProgressLine(line))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        editor.WriteMessage("\n" + line);
                    }
                }
            }
        }

        /// <summary>
        /// A line counts as progress noise when its trimmed text starts with one of these four
        /// prefixes, ignoring case.
        /// </summary>
        private static bool IsNoisyWorkerProgressLine(string line)
        {
            string trimmed = line.Trim();
            return trimmed.StartsWith("Progress:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Meter Limit:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("------- Started", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("------- Stopped", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints the text only in verbose mode, used for reports from runs that otherwise
        /// succeeded or will be retried.
        /// </summary>
        private static void WriteVerboseProcessText(Editor editor, string text)
        {
            if (GetEnvironmentFlag("CADXREFBINDER_VERBOSE_LOG", false))
            {
                WriteProcessText(editor, text);
            }
        }

        /// <summary>
        /// Reads a Boolean switch from an environment variable. Unset or blank returns
        /// defaultValue; 1, true, yes and on, ignoring case, return true; any other value returns
        /// false. Example: CADXREFBINDER_WORKER_BELOW_NORMAL set to 0 turns off the priority change
        /// even though its default is true.
        /// </summary>
        private static bool GetEnvironmentFlag(string name, bool defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lowers the worker to below-normal priority unless the flag turns it off; failures, for
        /// example when the process has already exited, are ignored.
        /// </summary>
        private static void SetProcessBelowNormalWhenRequested(Process process)
        {
            if (!GetEnvironmentFlag("CADXREFBINDER_WORKER_BELOW_NORMAL", true))
            {
                return;
            }

            try
            {
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each embedded quote, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Compares two paths as files: blank input never matches; otherwise both are made
        /// absolute, trailing separators are removed, and they are compared ignoring case. If
        /// normalizing throws, whatever each string was at that point is compared as it stands.
        /// </summary>
        private static bool SameFilePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                left = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                right = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects references that insert a resolved external-reference definition. Only block
        /// records that are neither xref definitions nor dependent on one are scanned, so inserts
        /// nested inside xrefs are not included. Each result keeps the reference id, the definition
        /// id and the definition's stored name and path.
        /// </summary>
        private static IList<XrefReference> CollectXrefReferences(Database database)
        {
            List<XrefReference> references = new List<XrefReference>();

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    if (block.IsFromExternalReference || block.IsDependent)
                    {
                        continue;
                    }

                    foreach (ObjectId entityId in block)
                    {
                        if (!entityId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference))))
                        {
                            continue;
                        }

                        BlockReference reference = (BlockReference)transaction.GetObject(entityId, OpenMode.ForRead);
                        BlockTableRecord referencedBlock = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                        // Only definitions whose XrefStatus is Resolved are collected; every other
                        // state is left out.
                        if (referencedBlock.IsFromExternalReference && referencedBlock.XrefStatus == XrefStatus.Resolved)
                        {
                            references.Add(new XrefReference(entityId, referencedBlock.ObjectId, referencedBlock.Name, referencedBlock.PathName));
                        }
                    }
                }

                transaction.Commit();
            }

            return references;
        }

        /// <summary>
        /// Replaces each collected xref reference with a reference to a local block built from the
        /// xref file and returns the number replaced. The dictionary, keyed by resolved path
        /// ignoring case, lets several references to the same file share one local block, so each
        /// file is inserted once. References whose file does not exist are reported and skipped.
        /// </summary>
        private static int ReplaceXrefReferences(Database hostDatabase, string hostDirectory, IList<XrefReference> references, Editor editor)
        {
            int replaced = 0;
            Dictionary<string, ObjectId> localBlockByXrefPath = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            foreach (XrefReference reference in references)
            {
                string resolvedPath = ResolveXrefPath(hostDirectory, reference.PathName);
                if (!File.Exists(resolvedPath))
                {
                    editor.WriteMessage("\nXref skipped, file not found: " + reference.Name + " -> " + resolvedPath);
                    continue;
                }

                ObjectId localBlockId;
                if (!localBlockByXrefPath.TryGetValue(resolvedPath, out localBlockId))
                {
                    localBlockId = InsertXrefAsLocalBlock(hostDatabase, resolvedPath, reference.Name, editor);
                    localBlockByXrefPath.Add(resolvedPath, localBlockId);
                }

                ReplaceReferenceWithLocalBlock(hostDatabase, reference.ReferenceId, localBlockId);
                replaced++;
            }

            return replaced;
        }

        /// <summary>
        /// Builds a local block in the host from an xref file. The file is read into a side
        /// database, its symbols pass through PrefixSourceDatabaseSymbols with a prefix derived
        /// from the block name, and the whole drawing is then inserted as that block. If the insert
        /// throws, an empty block of the same name is created and the model space entities are
        /// copied into it one at a time with fallbacks.
        /// </summary>
        private static ObjectId InsertXrefAsLocalBlock(Database hostDatabase, string xrefPath, string xrefName, Editor editor)
        {
            string localBlockName = CreateLocalBlockName(hostDatabase, xrefName, xrefPath);

            using (Database sourceDatabase = new Database(false, true))
            {
                // The third argument true allows code-page conversion while reading; CloseInput
                // loads everything and releases the file before the database is changed.
                sourceDatabase.ReadDwgFile(xrefPath, FileOpenMode.OpenForReadAndAllShare, true, null);
                sourceDatabase.CloseInput(true);
                ProxyStats sourceStats = ProxyStats.FromDatabase(sourceDatabase);
                editor.WriteMessage(string.Format("\nSource xref proxy stats: {0}", sourceStats));

                // The prefixing runs on the side database before anything is inserted, so whatever
                // it renames is already in place when the drawing is copied into the host.
                string senderPrefix = CreateSymbolPrefix(localBlockName);
                PrefixSourceDatabaseSymbols(sourceDatabase, senderPrefix, editor);

                try
                {
                    // Insert with preserveSourceDatabase false copies the source drawing's model
                    // space into a new block named localBlockName and returns its id.
                    ObjectId wholeDwgBlockId = hostDatabase.Insert(localBlockName, sourceDatabase, false);
                    ProxyStats localStats = ProxyStats.FromBlock(hostDatabase, wholeDwgBlockId);
                    editor.WriteMessage("\nXref " + xrefName + ": inserted whole DWG as local block.");
                    editor.WriteMessage(string.Format("\nInserted local block proxy stats: {0}", localStats));
                    return wholeDwgBlockId;
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\nWhole-DWG insert failed for " + xrefName + ": " + ex.Message + ". Falling back to recursive clone.");
                }

                // Fallback path: an empty definition receives the copies, and a fresh map of
                // nested block definitions serves this xref only.
                ObjectId localBlockId = CreateEmptyBlockDefinition(hostDatabase, localBlockName);
                ObjectIdCollection sourceEntityIds = CollectSourceModelSpaceEntities(sourceDatabase);

                if (sourceEntityIds.Count > 0)
                {
                    Dictionary<ObjectId, ObjectId> fallbackBlockMap = new Dictionary<ObjectId, ObjectId>();
                    CloneEntitiesWithProxyFallback(hostDatabase, sourceDatabase, sourceEntityIds, localBlockId, fallbackBlockMap, editor, xrefName);
                }

                return localBlockId;
            }
        }

        /// <summary>
        /// Builds the symbol prefix by trimming dollar signs and underscores at both ends of the
        /// sanitized name and appending one dollar sign. Example: $XREFBIND$_plan_1A2B becomes
        /// XREFBIND$_plan_1A2B$.
        /// </summary>
        private static string CreateSymbolPrefix(string blockName)
        {
            return SanitizeBlockName(blockName).Trim('$', '_') + "$";
        }

        /// <summary>
        /// Runs PrefixSymbolTable on six symbol tables in one transaction, each paired with a
        /// predicate: layers with IsReservedLayerName, linetypes with IsReservedLinetypeName,
        /// blocks with IsReservedBlockName, and text styles, dimension styles and registered
        /// applications with IsReservedSymbolName.
        /// </summary>
        private static void PrefixSourceDatabaseSymbols(Database database, string prefix, Editor editor)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                PrefixSymbolTable(transaction, database.LayerTableId, prefix, IsReservedLayerName, editor);
                PrefixSymbolTable(transaction, database.LinetypeTableId, prefix, IsReservedLinetypeName, editor);
                PrefixSymbolTable(transaction, database.TextStyleTableId, prefix, IsReservedSymbolName, editor);
                PrefixSymbolTable(transaction, database.DimStyleTableId, prefix, IsReservedSymbolName, editor);
                PrefixSymbolTable(transaction, database.RegAppTableId, prefix, IsReservedSymbolName, editor);
                PrefixSymbolTable(transaction, database.BlockTableId, prefix, IsReservedBlockName, editor);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Renames each record of one table that isReserved does not match to prefix plus its
        /// name; while that name is taken, _1, _2 and so on are appended. A record that cannot be
        /// renamed is reported and keeps its name.
        /// </summary>
        private static void PrefixSymbolTable(Transaction transaction, ObjectId tableId, string prefix, Func<string, bool> isReserved, Editor editor)
        {
            SymbolTable table = (SymbolTable)transaction.GetObject(tableId, OpenMode.ForRead);
            foreach (ObjectId recordId in table)
            {
                SymbolTableRecord record = (SymbolTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
                if (isReserved(record.Name))
                {
                    continue;
                }

                string newName = prefix + record.Name;
                for (int suffix = 1; table.Has(newName); suffix++)
                {
                    newName = prefix + record.Name + "_" + suffix.ToString();
                }

                try
                {
                    record.UpgradeOpen();
                    record.Name = newName;
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\nCould not rename symbol " + record.Name + " to " + newName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Matches layer 0 and Defpoints, ignoring case.
        /// </summary>
        private static bool IsReservedLayerName(string name)
        {
            return name.Equals("0", StringComparison.OrdinalIgnoreCase) || name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the ByLayer, ByBlock and Continuous linetypes, ignoring case.
        /// </summary>
        private static bool IsReservedLinetypeName(string name)
        {
            return name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Continuous", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches model space, paper space and any name beginning with an asterisk, which also
        /// covers other layout and anonymous blocks.
        /// </summary>
        private static bool IsReservedBlockName(string name)
        {
            return name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)
                || name.Equals(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("*", StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches blank names and names that start with an asterisk.
        /// </summary>
        private static bool IsReservedSymbolName(string name)
        {
            return string.IsNullOrWhiteSpace(name) || name.StartsWith("*", StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies source entities into a host block one at a time, so one failing entity cannot
        /// abort the rest. Each entity first gets a WblockCloneObjects copy; if that throws, it
        /// tries rebuilding a block reference, then an in-memory Clone, then exploding, and is
        /// listed as skipped only when all fail. blockMap is shared with
        /// EnsureSourceBlockDefinition so nested definitions are built once across the recursion. A
        /// summary line and one line per skipped entity are printed at the end.
        /// </summary>
        private static void CloneEntitiesWithProxyFallback(Database hostDatabase, Database xrefDatabase, ObjectIdCollection sourceEntityIds, ObjectId localBlockId, Dictionary<ObjectId, ObjectId> blockMap, Editor editor, string xrefName)
        {
            int cloned = 0;
            int rebuiltReferences = 0;
            int directCloned = 0;
            int explodedFallback = 0;
            List<string> skipped = new List<string>();
            foreach (ObjectId sourceEntityId in sourceEntityIds)
            {
                ObjectIdCollection oneEntity = new ObjectIdCollection();
                oneEntity.Add(sourceEntityId);
                try
                {
                    IdMapping mapping = new IdMapping();
                    // MangleName renames clashing symbol records instead of overwriting the
                    // host's; a new IdMapping per entity keeps each copy independent.
                    hostDatabase.WblockCloneObjects(oneEntity, localBlockId, mapping, DuplicateRecordCloning.MangleName, false);
                    cloned++;
                }
                catch (Exception ex)
                {
                    if (TryRebuildBlockReference(hostDatabase, xrefDatabase, sourceEntityId, localBlockId, blockMap, editor))
                    {
                        rebuiltReferences++;
                        continue;
                    }

                    if (TryAppendClonedEntityIntoBlock(hostDatabase, xrefDatabase, sourceEntityId, localBlockId))
                    {
                        directCloned++;
                        continue;
                    }

                    if (TryExplodeEntityIntoBlock(hostDatabase, xrefDatabase, sourceEntityId, localBlockId))
                    {
                        explodedFallback++;
                        continue;
                    }

                    // The description carries the exception from WblockCloneObjects, not from any
                    // of the fallbacks.
                    skipped.Add(DescribeSourceEntity(xrefDatabase, sourceEntityId, ex));
                }
            }

            editor.WriteMessage(string.Format("\nXref {0}: wblock cloned {1}, rebuilt INSERT {2}, direct cloned {3}, exploded fallback {4}, skipped {5}.", xrefName, cloned, rebuiltReferences, directCloned, explodedFallback, skipped.Count));
            foreach (string item in skipped)
            {
                editor.WriteMessage("\n  skipped: " + item);
            }
        }

        /// <summary>
        /// Rebuilds a source block reference as a new reference in the host that points at a host
        /// copy of its definition from EnsureSourceBlockDefinition. Returns false at once when the
        /// entity is not a block reference, and false with a message when building it throws.
        /// </summary>
        private static bool TryRebuildBlockReference(Database hostDatabase, Database sourceDatabase, ObjectId sourceEntityId, ObjectId destinationBlockId, Dictionary<ObjectId, ObjectId> blockMap, Editor editor)
        {
            SourceBlockReferenceData source = ReadSourceBlockReferenceData(sourceDatabase, sourceEntityId);
            if (source == null)
            {
                return false;
            }

            try
            {
                ObjectId nestedBlockId = EnsureSourceBlockDefinition(hostDatabase, sourceDatabase, source.BlockTableRecordId, blockMap, editor);
                using (Transaction transaction = hostDatabase.TransactionManager.StartTransaction())
                {
                    BlockTableRecord destinationBlock = (BlockTableRecord)transaction.GetObject(destinationBlockId, OpenMode.ForWrite);
                    // Created at the origin, given the source's display properties, and only then
                    // moved by the source's full BlockTransform, which carries position, rotation,
                    // scale and normal in one matrix.
                    BlockReference clone = new BlockReference(Point3d.Origin, nestedBlockId);
                    clone.SetDatabaseDefaults(hostDatabase);
                    ApplyEntityProperties(source, clone);
                    clone.TransformBy(source.BlockTransform);
                    destinationBlock.AppendEntity(clone);
                    transaction.AddNewlyCreatedDBObject(clone, true);
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n  failed to rebuild INSERT " + source.Handle + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the host block that stands for a source block definition, creating it on first
        /// use. The child ids are read in a short source transaction, an empty host block with a
        /// unique name is created, and the mapping is recorded before any child is cloned.
        /// </summary>
        private static ObjectId EnsureSourceBlockDefinition(Database hostDatabase, Database sourceDatabase, ObjectId sourceBlockId, Dictionary<ObjectId, ObjectId> blockMap, Editor editor)
        {
            ObjectId localBlockId;
            if (blockMap.TryGetValue(sourceBlockId, out localBlockId))
            {
                return localBlockId;
            }

            string sourceName;
            ObjectIdCollection childIds = new ObjectIdCollection();
            using (Transaction transaction = sourceDatabase.TransactionManager.StartTransaction())
            {
                BlockTableRecord sourceBlock = (BlockTableRecord)transaction.GetObject(sourceBlockId, OpenMode.ForRead);
                sourceName = CreateNestedBlockName(hostDatabase, sourceBlock.Name, sourceBlock.Handle.ToString());
                foreach (ObjectId childId in sourceBlock)
                {
                    childIds.Add(childId);
                }

                transaction.Commit();
            }

            localBlockId = CreateEmptyBlockDefinition(hostDatabase, sourceName);
            // Recording the mapping before the children are cloned means a reference back to this
            // same block during the recursion finds the entry and stops instead of recursing
            // forever.
            blockMap.Add(sourceBlockId, localBlockId);

            if (childIds.Count > 0)
            {
                CloneEntitiesWithProxyFallback(hostDatabase, sourceDatabase, childIds, localBlockId, blockMap, editor, sourceName);
            }

            return localBlockId;
        }

        /// <summary>
        /// Copies what a rebuild needs into a plain object, so nothing from the source transaction
        /// is used after it ends. Returns null for entities that are not block references.
        /// </summary>
        private static SourceBlockReferenceData ReadSourceBlockReferenceData(Database sourceDatabase, ObjectId sourceEntityId)
        {
            using (Transaction transaction = sourceDatabase.TransactionManager.StartTransaction())
            {
                BlockReference source = transaction.GetObject(sourceEntityId, OpenMode.ForRead) as BlockReference;
                if (source == null)
                {
                    return null;
                }

                SourceBlockReferenceData data = new SourceBlockReferenceData(
                    source.BlockTableRecord,
                    source.BlockTransform,
                    source.Handle.ToString(),
                    source.Layer,
                    source.Linetype,
                    source.Color,
                    source.LinetypeScale,
                    source.LineWeight,
                    source.Transparency,
                    source.Visible);
                transaction.Commit();
                return data;
            }
        }

        /// <summary>
        /// Layer and linetype are set by name and may not exist in the host; each is tried and
        /// skipped on error, keeping the value from SetDatabaseDefaults. The remaining properties
        /// are plain values and are copied directly.
        /// </summary>
        private static void ApplyEntityProperties(SourceBlockReferenceData source, Entity target)
        {
            TrySetLayer(target, source.LayerName);
            TrySetLinetype(target, source.LinetypeName);
            target.Color = source.Color;
            target.LinetypeScale = source.LinetypeScale;
            target.LineWeight = source.LineWeight;
            target.Transparency = source.Transparency;
            target.Visible = source.Visible;
        }

        /// <summary>
        /// Leaves the layer as it was when the name is blank or the assignment throws.
        /// </summary>
        private static void TrySetLayer(Entity entity, string layerName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(layerName))
                {
                    entity.Layer = layerName;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Leaves the linetype as it was when the name is blank or the assignment throws.
        /// </summary>
        private static void TrySetLinetype(Entity entity, string linetypeName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(linetypeName))
                {
                    entity.Linetype = linetypeName;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Snapshot of a source block reference: its definition id in the source database, its
        /// transform, its handle text for messages, and the display properties copied onto the
        /// rebuilt reference.
        /// </summary>
        private sealed class SourceBlockReferenceData
        {
            public SourceBlockReferenceData(
                ObjectId blockTableRecordId,
                Matrix3d blockTransform,
                string handle,
                string layerName,
                string linetypeName,
                Autodesk.AutoCAD.Colors.Color color,
                double linetypeScale,
                LineWeight lineWeight,
                Autodesk.AutoCAD.Colors.Transparency transparency,
                bool visible)
            {
                BlockTableRecordId = blockTableRecordId;
                BlockTransform = blockTransform;
                Handle = handle;
                LayerName = layerName;
                LinetypeName = linetypeName;
                Color = color;
                LinetypeScale = linetypeScale;
                LineWeight = lineWeight;
                Transparency = transparency;
                Visible = visible;
            }

            public ObjectId BlockTableRecordId { get; }
            public Matrix3d BlockTransform { get; }
            public string Handle { get; }
            public string LayerName { get; }
            public string LinetypeName { get; }
            public Autodesk.AutoCAD.Colors.Color Color { get; }
            public double LinetypeScale { get; }
            public LineWeight LineWeight { get; }
            public Autodesk.AutoCAD.Colors.Transparency Transparency { get; }
            public bool Visible { get; }
        }

        /// <summary>
        /// Copies one source entity with Clone inside a source transaction and appends the copy to
        /// the host block. Returns false when the copy is not an entity or any step throws.
        /// </summary>
        private static bool TryAppendClonedEntityIntoBlock(Database hostDatabase, Database xrefDatabase, ObjectId sourceEntityId, ObjectId localBlockId)
        {
            Entity clone = null;
            try
            {
                using (Transaction sourceTransaction = xrefDatabase.TransactionManager.StartTransaction())
                {
                    Entity sourceEntity = (Entity)sourceTransaction.GetObject(sourceEntityId, OpenMode.ForRead);
                    clone = sourceEntity.Clone() as Entity;

                    // For a proxy entity whose source has a draw stream, the stream is cloned and
                    // assigned to the copy explicitly.
                    ProxyEntity proxyClone = clone as ProxyEntity;
                    if (proxyClone != null)
                    {
                        ProxyEntity proxySource = sourceEntity as ProxyEntity;
                        if (proxySource != null && proxySource.DrawStream != null)
                        {
                            proxyClone.DrawStream = (Autodesk.AutoCAD.GraphicsInterface.DrawStream)proxySource.DrawStream.Clone();
                        }
                    }

                    sourceTransaction.Commit();
                }

                if (clone == null)
                {
                    return false;
                }

                using (Transaction hostTransaction = hostDatabase.TransactionManager.StartTransaction())
                {
                    BlockTableRecord localBlock = (BlockTableRecord)hostTransaction.GetObject(localBlockId, OpenMode.ForWrite);
                    // SetDatabaseDefaults is applied against the host before the copy is appended.
                    clone.SetDatabaseDefaults(hostDatabase);
                    localBlock.AppendEntity(clone);
                    hostTransaction.AddNewlyCreatedDBObject(clone, true);
                    // Once added, the transaction owns the copy; clearing the local keeps the
                    // catch block from disposing an object that now belongs to the database.
                    clone = null;
                    hostTransaction.Commit();
                }

                return true;
            }
            catch (Exception)
            {
                if (clone != null)
                {
                    clone.Dispose();
                }

                return false;
            }
        }

        /// <summary>
        /// Explodes one source entity and appends every resulting entity to the host block,
        /// disposing pieces that are not entities. Returns false when the explosion yields nothing
        /// or any step throws, disposing whatever is still in the collection.
        /// </summary>
        private static bool TryExplodeEntityIntoBlock(Database hostDatabase, Database xrefDatabase, ObjectId sourceEntityId, ObjectId localBlockId)
        {
            DBObjectCollection exploded = new DBObjectCollection();
            try
            {
                using (Transaction sourceTransaction = xrefDatabase.TransactionManager.StartTransaction())
                {
                    Entity sourceEntity = (Entity)sourceTransaction.GetObject(sourceEntityId, OpenMode.ForRead);
                    sourceEntity.Explode(exploded);
                    sourceTransaction.Commit();
                }

                if (exploded.Count == 0)
                {
                    return false;
                }

                using (Transaction hostTransaction = hostDatabase.TransactionManager.StartTransaction())
                {
                    BlockTableRecord localBlock = (BlockTableRecord)hostTransaction.GetObject(localBlockId, OpenMode.ForWrite);
                    foreach (DBObject dbObject in exploded)
                    {
                        Entity explodedEntity = dbObject as Entity;
                        if (explodedEntity != null)
                        {
                            explodedEntity.SetDatabaseDefaults(hostDatabase);
                            localBlock.AppendEntity(explodedEntity);
                            hostTransaction.AddNewlyCreatedDBObject(explodedEntity, true);
                        }
                        else
                        {
                            dbObject.Dispose();
                        }
                    }

                    hostTransaction.Commit();
                }

                // Clearing the collection after the commit leaves nothing for later disposal; the
                // appended pieces now belong to the host database.
                exploded.Clear();
                return true;
            }
            catch (Exception)
            {
                foreach (object dbObject in exploded)
                {
                    ((DBObject)dbObject).Dispose();
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a one-line description of a source entity for the skipped list: managed type, DXF
        /// class name, handle and the clone error, plus original class and application for proxies.
        /// If the entity itself cannot be read, a shorter line with the object id and both error
        /// messages is returned.
        /// </summary>
        private static string DescribeSourceEntity(Database xrefDatabase, ObjectId sourceEntityId, Exception exception)
        {
            try
            {
                using (Transaction transaction = xrefDatabase.TransactionManager.StartTransaction())
                {
                    Entity entity = (Entity)transaction.GetObject(sourceEntityId, OpenMode.ForRead);
                    string description = string.Format(
                        "{0}, DXF={1}, handle={2}, error={3}",
                        entity.GetType().Name,
                        entity.GetRXClass().DxfName,
                        entity.Handle,
                        exception.Message);

                    ProxyEntity proxy = entity as ProxyEntity;
                    if (proxy != null)
                    {
                        description += ", original=" + proxy.OriginalClassName + ", app=" + proxy.ApplicationDescription;
                    }

                    transaction.Commit();
                    return description;
                }
            }
            catch (Exception describeException)
            {
                return string.Format("ObjectId={0}, error={1}, describeError={2}", sourceEntityId, exception.Message, describeException.Message);
            }
        }

        /// <summary>
        /// Adds an empty block definition with its origin at the world origin under blockName and
        /// returns its id; the name must be free, which the name builders check beforehand.
        /// </summary>
        private static ObjectId CreateEmptyBlockDefinition(Database database, string blockName)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord block = new BlockTableRecord();
                block.Name = blockName;
                block.Origin = Point3d.Origin;
                ObjectId blockId = blockTable.Add(block);
                transaction.AddNewlyCreatedDBObject(block, true);
                transaction.Commit();
                return blockId;
            }
        }

        /// <summary>
        /// Collects the ids of all model space entities of the source drawing; paper space content
        /// is not included.
        /// </summary>
        private static ObjectIdCollection CollectSourceModelSpaceEntities(Database sourceDatabase)
        {
            ObjectIdCollection ids = new ObjectIdCollection();

            using (Transaction transaction = sourceDatabase.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(sourceDatabase.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    ids.Add(id);
                }

                transaction.Commit();
            }

            return ids;
        }

        /// <summary>
        /// Builds a unique block name of the form $XREFBIND$_name_hash, using the sanitized xref
        /// name or, when that is blank, the file name from the path. The hash is the
        /// case-insensitive string hash of the path, made positive and written in hexadecimal; if
        /// the name is taken, _1, _2 and so on are appended until it is free.
        /// </summary>
        private static string CreateLocalBlockName(Database hostDatabase, string xrefName, string xrefPath)
        {
            string cleanName = SanitizeBlockName(Path.GetFileNameWithoutExtension(xrefName));
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                cleanName = SanitizeBlockName(Path.GetFileNameWithoutExtension(xrefPath));
            }

            // Example: xref plan with a path whose hash is 0x1A2B gives $XREFBIND$_plan_1A2B, and
            // if that block exists the next candidate is $XREFBIND$_plan_1A2B_1.
            string hash = Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(xrefPath)).ToString("X");
            string baseName = "$XREFBIND$_" + cleanName + "_" + hash;
            string blockName = baseName;
            int suffix = 1;

            using (Transaction transaction = hostDatabase.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(hostDatabase.BlockTableId, OpenMode.ForRead);
                while (blockTable.Has(blockName))
                {
                    blockName = baseName + "_" + suffix.ToString();
                    suffix++;
                }

                transaction.Commit();
            }

            return blockName;
        }

        /// <summary>
        /// Same scheme for nested blocks, with the source handle keeping equal names from different
        /// source blocks apart. Example: source block *U12 with handle 2F gives
        /// $XREFBIND_NESTED$__U12_2F, since the asterisk is sanitized to an underscore.
        /// </summary>
        private static string CreateNestedBlockName(Database hostDatabase, string sourceName, string sourceHandle)
        {
            string cleanName = SanitizeBlockName(sourceName);
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                cleanName = "anonymous";
            }

            string baseName = "$XREFBIND_NESTED$_" + cleanName + "_" + sourceHandle;
            string blockName = baseName;
            int suffix = 1;

            using (Transaction transaction = hostDatabase.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(hostDatabase.BlockTableId, OpenMode.ForRead);
                while (blockTable.Has(blockName))
                {
                    blockName = baseName + "_" + suffix.ToString();
                    suffix++;
                }

                transaction.Commit();
            }

            return blockName;
        }

        /// <summary>
        /// Replaces each listed character with an underscore and trims outer whitespace; every
        /// other character, dollar signs included, is kept. Example: A:B*C becomes A_B_C.
        /// </summary>
        private static string SanitizeBlockName(string value)
        {
            char[] invalid = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };
            string clean = value;
            foreach (char c in invalid)
            {
                clean = clean.Replace(c, '_');
            }

            return clean.Trim();
        }

        /// <summary>
        /// Swaps one reference for a new one to a local block inside the same owner. The new
        /// reference is built at the origin, takes the old one's properties and then its
        /// BlockTransform, so it lands with the same position, rotation and scale before the old
        /// reference is erased in the same transaction.
        /// </summary>
        private static void ReplaceReferenceWithLocalBlock(Database database, ObjectId referenceId, ObjectId localBlockId)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockReference reference = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForWrite);
                BlockTableRecord hostBlock = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite);

                BlockTableRecord localBlock = (BlockTableRecord)transaction.GetObject(localBlockId, OpenMode.ForRead);
                Matrix3d transform = reference.BlockTransform * Matrix3d.Displacement(localBlock.Origin.GetAsVector());
                BlockReference clone = new BlockReference(Point3d.Origin, localBlockId);
                clone.SetDatabaseDefaults(database);
                CopyReferenceProperties(reference, clone);
                clone.TransformBy(transform);

                hostBlock.AppendEntity(clone);
                transaction.AddNewlyCreatedDBObject(clone, true);
                reference.Erase();

                transaction.Commit();
            }
        }

        /// <summary>
        /// Copies display properties by object id, which works because source and target live in
        /// the same database. PlotStyleNameId is tried last and any error from it is ignored, so
        /// the other properties are set either way.
        /// </summary>
        private static void CopyReferenceProperties(BlockReference source, BlockReference target)
        {
            target.LayerId = source.LayerId;
            target.Color = source.Color;
            target.LinetypeId = source.LinetypeId;
            target.LinetypeScale = source.LinetypeScale;
            target.LineWeight = source.LineWeight;
            target.Transparency = source.Transparency;
            target.Visible = source.Visible;

            try
            {
                target.PlotStyleNameId = source.PlotStyleNameId;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets PROXYGRAPHICS and PROXYSHOW to 1, printing rather than throwing when either cannot
        /// be set.
        /// </summary>
        private static void EnableProxyGraphics(Editor editor)
        {
            SetSystemVariableIfAvailable(editor, "PROXYGRAPHICS", 1);
            SetSystemVariableIfAvailable(editor, "PROXYSHOW", 1);
        }

        private static void SetSystemVariableIfAvailable(Editor editor, string name, object value)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value);
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nCould not set " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches each distinct xref definition named in the references, once per definition id
        /// even when many references point at it, and returns the number detached; failures are
        /// printed and the loop goes on.
        /// </summary>
        private static int DetachUnusedXrefs(Database database, IList<XrefReference> references, Editor editor)
        {
            int detached = 0;
            HashSet<ObjectId> xrefIds = new HashSet<ObjectId>();
            foreach (XrefReference reference in references)
            {
                xrefIds.Add(reference.XrefBlockId);
            }

            foreach (ObjectId xrefId in xrefIds)
            {
                try
                {
                    database.DetachXref(xrefId);
                    detached++;
                }
                catch (Exception ex)
                {
                    editor.WriteMessage(string.Format("\nCould not detach xref definition {0}: {1}", xrefId, ex.Message));
                }
            }

            return detached;
        }

        /// <summary>
        /// Turns a stored xref path into a full path. Blank input is returned unchanged and rooted
        /// paths are only normalized. A relative path is tried against hostDirectory first, and
        /// that result is returned if the file exists or no rootDirectory is given. Otherwise it
        /// tries rootDirectory, then either result with a repeated folder name collapsed, then a
        /// file-name search, and finally returns the host-relative path even though no file is
        /// there.
        /// </summary>
        private static string ResolveXrefPath(string hostDirectory, string pathName, string rootDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(pathName))
            {
                return pathName;
            }

            if (Path.IsPathRooted(pathName))
            {
                return Path.GetFullPath(pathName);
            }

            // Example: host D:\Proj\sub with ..\ref\plan.dwg resolves to D:\Proj\ref\plan.dwg.
            string hostResolved = Path.GetFullPath(Path.Combine(hostDirectory, pathName));
            if (File.Exists(hostResolved) || string.IsNullOrWhiteSpace(rootDirectory))
            {
                return hostResolved;
            }

            string rootResolved = Path.GetFullPath(Path.Combine(rootDirectory, pathName));
            if (File.Exists(rootResolved))
            {
                return rootResolved;
            }

            string collapsedHostResolved = TryCollapseRepeatedDirectorySegments(hostResolved);
            if (!string.IsNullOrWhiteSpace(collapsedHostResolved) && File.Exists(collapsedHostResolved))
            {
                return collapsedHostResolved;
            }

            string collapsedRootResolved = TryCollapseRepeatedDirectorySegments(rootResolved);
            if (!string.IsNullOrWhiteSpace(collapsedRootResolved) && File.Exists(collapsedRootResolved))
            {
                return collapsedRootResolved;
            }

            // Reached only when rootDirectory was given, since the earlier return covers the case
            // without one.
            string found = TryFindXrefByFileName(hostDirectory, pathName, rootDirectory);
            return found ?? hostResolved;
        }

        /// <summary>
        /// Removes a folder name that directly repeats the one before it, ignoring case, so
        /// D:\Proj\A\A\plan.dwg becomes D:\Proj\A\plan.dwg. Returns null when the path cannot be
        /// normalized, has fewer than three segments after the root, or has no repeat.
        /// </summary>
        private static string TryCollapseRepeatedDirectorySegments(string path)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch
            {
                return null;
            }

            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            string remainder = fullPath.Substring(root.Length);
            string[] segments = remainder.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 3)
            {
                return null;
            }

            List<string> collapsed = new List<string>();
            bool changed = false;
            foreach (string segment in segments)
            {
                if (collapsed.Count > 0 && string.Equals(collapsed[collapsed.Count - 1], segment, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    continue;
                }

                collapsed.Add(segment);
            }

            if (!changed)
            {
                return null;
            }

            return Path.Combine(root, Path.Combine(collapsed.ToArray()));
        }

        /// <summary>
        /// Searches nearby folders for a file with the xref's name and returns the best-scoring
        /// match, or null. Results, null included, are cached by host folder, root folder and
        /// stored path, so a failed search is not repeated. The whole search over all roots stops
        /// after about eight seconds.
        /// </summary>
        private static string TryFindXrefByFileName(string hostDirectory, string pathName, string rootDirectory)
        {
            string fileName = Path.GetFileName(pathName);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // Both folders are normalized so different spellings of the same folder share a cache
            // entry; the dictionary compares keys ignoring case.
            string cacheKey = Path.GetFullPath(hostDirectory) + "|" + (string.IsNullOrWhiteSpace(rootDirectory) ? string.Empty : Path.GetFullPath(rootDirectory)) + "|" + pathName;
            string cached;
            if (XrefPathSearchCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            string best = null;
            int bestScore = int.MinValue;

            foreach (string searchRoot in EnumerateXrefSearchRoots(hostDirectory, rootDirectory))
            {
                // The time budget is checked between roots as well as inside TryFindXrefUnder.
                if (stopwatch.ElapsedMilliseconds > 8000)
                {
                    break;
                }

                TryFindXrefUnder(searchRoot, fileName, pathName, stopwatch, ref best, ref bestScore);
            }

            XrefPathSearchCache[cacheKey] = best;
            return best;
        }

        /// <summary>
        /// Scans one root recursively for files named fileName, scoring each and keeping the best
        /// in the ref parameters, which carry over from root to root. It stops after 64 matches in
        /// this root or once the shared stopwatch passes 8000 ms. An exception, such as a folder it
        /// may not read, ends this root quietly and keeps the best found so far.
        /// </summary>
        private static void TryFindXrefUnder(string searchRoot, string fileName, string pathName, Stopwatch stopwatch, ref string best, ref int bestScore)
        {
            if (!Directory.Exists(searchRoot))
            {
                return;
            }

            int scanned = 0;
            try
            {
                foreach (string candidate in Directory.EnumerateFiles(searchRoot, fileName, SearchOption.AllDirectories))
                {
                    int score = ScoreXrefCandidate(candidate, pathName, searchRoot);
                    if (score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                    }

                    scanned++;
                    if (scanned >= 64 || stopwatch.ElapsedMilliseconds > 8000)
                    {
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Yields the host folder and its parent, then the root folder and its parent, skipping
        /// folders that do not exist or were already yielded. Example: host D:\Proj\sub yields
        /// D:\Proj\sub and then D:\Proj.
        /// </summary>
        private static IEnumerable<string> EnumerateXrefSearchRoots(string hostDirectory, string rootDirectory)
        {
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in EnumerateDirectoryAndParents(hostDirectory, 1))
            {
                yield return root;
            }

            foreach (string root in EnumerateDirectoryAndParents(rootDirectory, 1))
            {
                yield return root;
            }

            IEnumerable<string> EnumerateDirectoryAndParents(string start, int maxParents)
            {
                if (string.IsNullOrWhiteSpace(start))
                {
                    yield break;
                }

                DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(start));
                int parent = 0;
                while (directory != null && parent <= maxParents)
                {
                    if (Directory.Exists(directory.FullName) && roots.Add(directory.FullName))
                    {
                        yield return directory.FullName;
                    }

                    // Stops before stepping onto the drive root, so a drive root is searched only
                    // when it is itself the starting folder.
                    if (directory.Parent == null || directory.Parent.FullName == directory.Root.FullName)
                    {
                        break;
                    }

                    directory = directory.Parent;
                    parent++;
                }
            }
        }

        /// <summary>
        /// Rates a candidate file: ten points for every folder part of the stored path found
        /// anywhere in the candidate, ignoring case, minus one point per twenty characters the
        /// candidate extends past the search root. Example: stored Arch\plan.dwg and candidate
        /// D:\Proj\Arch\plan.dwg under root D:\Proj score 10 minus 14/20, which is 0 in integer
        /// division, so 10.
        /// </summary>
        private static int ScoreXrefCandidate(string candidate, string pathName, string searchRoot)
        {
            int score = 0;
            string candidateUpper = candidate.ToUpperInvariant();
            string[] pathParts = pathName.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The last part, the file name, is left out because every candidate already carries
            // that name.
            for (int i = 0; i < pathParts.Length - 1; i++)
            {
                if (!string.IsNullOrWhiteSpace(pathParts[i]) && candidateUpper.Contains(pathParts[i].ToUpperInvariant()))
                {
                    score += 10;
                }
            }

            score -= Math.Max(0, candidate.Length - searchRoot.Length) / 20;
            return score;
        }

        /// <summary>
        /// Cache for TryFindXrefByFileName, keyed by folders and stored path and compared ignoring
        /// case; values are null for searches that found nothing, and nothing in this class removes
        /// entries.
        /// </summary>
        private static Dictionary<string, string> XrefPathSearchCache { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a reference found by CollectXrefReferences with the xref definition it inserts and
        /// that definition's stored name and path.
        /// </summary>
        private sealed class XrefReference
        {
            public XrefReference(ObjectId referenceId, ObjectId xrefBlockId, string name, string pathName)
            {
                ReferenceId = referenceId;
                XrefBlockId = xrefBlockId;
                Name = name;
                PathName = pathName;
            }

            public ObjectId ReferenceId { get; }
            public ObjectId XrefBlockId { get; }
            public string Name { get; }
            public string PathName { get; }
        }
    }
}
