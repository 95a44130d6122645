/*
 * Splits a drawing into one output file per frame by working on a temporary copy that stays open
 * for the whole run. ModelSplitSession records the source layout, view and UCS, copies the drawing
 * and prepares its external references, then opens the copy. Each Split call switches to the
 * frame's space, reapplies the source UCS and view, selects the frame's objects, runs WBLOCK to
 * the output path and undoes that change. While a BatchSplitAutomationScope is alive, a shared
 * depth counter marks batch mode. In that mode, CommandDialogSuppressionScope swaps system
 * variables and restores them, and a background responder types substitute font names at
 * command-line prompts. Small helpers build sanitized, unique file names and culture-independent
 * text for points, vectors and extents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace AutoCadAgentPlugin
{
    public static partial class DrawingSplitService
    {
        /// <summary>
        /// Searches breadth-first from root, so a match in a shallower directory always wins over a
        /// deeper one. At most maxDirectories directories are examined. Any failure outside the
        /// per-directory enumeration, such as an invalid root or file name, ends the search with
        /// null.
        /// </summary>
        private static string TryFindFileBreadthFirst(string root, string fileName, int maxDirectories)
        {
            try
            {
                var queue = new Queue<string>();
                queue.Enqueue(root);
                var scanned = 0;
                // The post-increment compares the old count. With maxDirectories = 3, the loop
                // sees scanned values 0, 1 and 2, so exactly three directories are dequeued.
                while (queue.Count > 0 && scanned++ < maxDirectories)
                {
                    var dir = queue.Dequeue();
                    var candidate = Path.Combine(dir, fileName);
                    if (File.Exists(candidate)) return candidate;

                    IEnumerable<string> subDirs;
                    // A directory that cannot be listed, for example because access is denied, is
                    // skipped without ending the search.
                    try { subDirs = Directory.EnumerateDirectories(dir); }
                    catch { continue; }

                    foreach (var sub in subDirs)
                    {
                        // scanned has already been incremented for the current directory. The
                        // first 29 dequeued directories therefore enqueue every child, and after
                        // that only children whose names match the filters below are enqueued.
                        var name = Path.GetFileName(sub) ?? "";
                        // Prefer directories likely to contain external references
                        if (name.EndsWith(".Attach", StringComparison.OrdinalIgnoreCase)
                            || name.IndexOf("xref", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("鍙傜収", StringComparison.OrdinalIgnoreCase) >= 0
                            || scanned < 30)
                        {
                            queue.Enqueue(sub);
                        }
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns "" for blank input or when the path cannot be parsed. Path.GetDirectoryName
        /// itself returns null for a root such as "C:\", so callers can still receive null.
        /// </summary>
        private static string SafeDirectoryName(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) ? "" : Path.GetDirectoryName(path);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Uses the item's OutputFileName, or falls back to its Index when that is positive,
        /// otherwise to a fixed default name. The same base name can come back for different items;
        /// uniqueness on disk comes only from EnsureUniquePath.
        /// </summary>
        private static string BuildSplitFileBaseName(PrintItem item)
        {
            var name = item.OutputFileName;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = item.Index > 0 ? item.Index.ToString(CultureInfo.InvariantCulture) : "鎷嗗垎鍥剧焊";
            }

            var safe = SanitizeFileName(name);
            // Sanitizing can empty a name made only of dots or spaces, for example "...", so the
            // same fallback is applied a second time.
            if (string.IsNullOrWhiteSpace(safe))
            {
                safe = item.Index > 0 ? item.Index.ToString(CultureInfo.InvariantCulture) : "鎷嗗垎鍥剧焊";
            }

            return safe;
        }

        /// <summary>
        /// Returns the path unchanged when no file exists there. Otherwise it appends "_1", "_2"
        /// and so on before the extension: if "a.dwg" and "a_1.dwg" both exist, the result is
        /// "a_2.dwg".
        /// </summary>
        private static string EnsureUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var i = 1;
            while (true)
            {
                var candidate = Path.Combine(dir ?? "", name + "_" + i.ToString() + ext);
                if (!File.Exists(candidate)) return candidate;
                i++;
            }
        }

        /// <summary>
        /// Replaces each character Windows forbids in file names with '_' and then trims
        /// whitespace, then dots. For example, "A/B. " becomes "A_B. ", then "A_B.", then "A_B".
        /// Because whitespace is trimmed first, "x. ." keeps a trailing space after the dots are
        /// removed.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            return value.Trim().Trim('.');
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark, so the commas always separate
        /// coordinates. "0.###" gives at most three decimals with no trailing zeros: 2.0 becomes
        /// "2" and 1.23456 becomes "1.235".
        /// </summary>
        private static string FormatPoint(Point3d point)
        {
            return "(" + point.X.ToString("0.###", CultureInfo.InvariantCulture)
                + "," + point.Y.ToString("0.###", CultureInfo.InvariantCulture)
                + "," + point.Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Same layout as FormatPoint but with six decimals, so small direction components such as
        /// 0.000001 still show as non-zero.
        /// </summary>
        private static string FormatVector(Vector3d vector)
        {
            return "(" + vector.X.ToString("0.######", CultureInfo.InvariantCulture)
                + "," + vector.Y.ToString("0.######", CultureInfo.InvariantCulture)
                + "," + vector.Z.ToString("0.######", CultureInfo.InvariantCulture) + ")";
        }

        private static string FormatPoint(Point2d point)
        {
            return "(" + point.X.ToString("0.###", CultureInfo.InvariantCulture)
                + "," + point.Y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        private static string FormatExtents(Extents3d extents)
        {
            return "min=" + FormatPoint(extents.MinPoint) + ",max=" + FormatPoint(extents.MaxPoint);
        }

        /// <summary>
        /// Builds the log path under the user's roaming application-data folder and creates the
        /// AutoCadAgentPlugin directory on first use.
        /// </summary>
        private static string GetLogFile()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoCadAgentPlugin");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "multi_file_split.log");
        }

        private static void Log(string message)
        {
        }

        /// <summary>
        /// Marks batch mode for as long as the scope lives. Interlocked keeps the shared depth
        /// counter correct when scopes nest or the responder thread reads it. The counter, not a
        /// flag, lets an inner scope end without switching off an outer one.
        /// </summary>
        private sealed class BatchSplitAutomationScope : IDisposable
        {
            private bool _disposed;

            public BatchSplitAutomationScope()
            {
                Interlocked.Increment(ref _batchSplitAutomationDepth);
                Log("Batch split automation dialog suppression enabled");
            }

            public void Dispose()
            {
                // Guards against a second Dispose, which would otherwise decrement the counter
                // twice and end batch mode for another scope.
                if (_disposed) return;
                _disposed = true;
                Interlocked.Decrement(ref _batchSplitAutomationDepth);
                Log("Batch split automation dialog suppression disabled");
            }
        }

        /// <summary>
        /// Holds one temporary copy of the source drawing open across many Split calls. Dispose
        /// closes and deletes the copy and returns the user to the source drawing's layout and
        /// view.
        /// </summary>
        private sealed class ModelSplitSession : IDisposable
        {
            private readonly Document _sourceDoc;
            private readonly string _tempPath;
            private readonly string _oldLayout;
            private readonly ViewTableRecord _oldView;
            private readonly Matrix3d _sourceUcs;
            private Document _tempDoc;

            public ViewTableRecord SourceView
            {
                get { return _oldView; }
            }

            public Matrix3d SourceUcs
            {
                get { return _sourceUcs; }
            }

            /// <summary>
            /// The source layout, view and UCS are read before the copy is made and opened, because
            /// opening the copy changes the active document.
            /// </summary>
            public ModelSplitSession(Document sourceDoc, string outputDir, string sourceBaseName, SplitXrefContext xrefContext)
            {
                _sourceDoc = sourceDoc ?? throw new ArgumentNullException("sourceDoc");
                _oldLayout = SafeCurrentLayout();
                _oldView = SafeGetCurrentView(sourceDoc.Editor);
                _sourceUcs = GetWorkingUcsForSplit(SafeGetCurrentUcs(sourceDoc.Editor));
                _tempPath = CreateTemporaryDrawingCopy(sourceDoc);
                // External references are prepared on the copy's file before it is opened.
                DrawingSplitService.PrepareTemporarySourceXrefs(_tempPath, outputDir, sourceBaseName, xrefContext);
                // If opening the copy fails, Dispose deletes the copy and reactivates the source
                // document before the exception propagates.
                try
                {
                    _tempDoc = DrawingSplitService.OpenDocumentWithMultiFileFontLogic(_tempPath);
                    Log("涓存椂鎷嗗垎鍥惧凡鎵撳紑骞跺\uE632鐢? temp=" + _tempDoc.Name + ", source=" + sourceDoc.Name + ", oldLayout=" + _oldLayout);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Can be called once per frame on the same session. Each call leaves the temporary
            /// drawing as it found it by undoing its own WBLOCK change.
            /// </summary>
            public void Split(PrintItem frame, string outputPath)
            {
                if (_tempDoc == null) throw new InvalidOperationException("Temporary split drawing is not open.");
                // Makes the temporary copy the active document before its editor is used for space
                // switching, selection and WBLOCK.
                Application.DocumentManager.MdiActiveDocument = _tempDoc;
                var editor = _tempDoc.Editor;
                Log("澶嶇敤涓存椂鍥炬媶鍒? temp=" + _tempDoc.Name + ", frameSpace=" + frame.SpaceType + "/" + frame.SpaceName);

                SwitchToFrameSpace(_tempDoc, frame);
                // The source drawing's UCS and view are reapplied so the copy is viewed the same
                // way as the source before frame objects are selected.
                ApplySourceUcsAndView(editor, _sourceUcs, _oldView);

                var ids = SelectFrameObjects(_tempDoc, frame);
                // An empty selection stops the split here, so WBLOCK is never run without objects.
                if (ids == null || ids.Length == 0) throw new InvalidOperationException("No objects selected in frame range.");
                Log("閫夋嫨闆嗗畬鎴? count=" + ids.Length + ", layout=" + SafeCurrentLayout());

                var createdWblock = false;
                using (new CommandDialogSuppressionScope())
                {
                    try
                    {
                        // Only when this marking reports success does the finally block undo, so a
                        // failed marking never triggers an undo of unrelated work.
                        createdWblock = MarkTemporaryDrawingState(editor);
                        RunWblockCommand(editor, outputPath, ids);
                        // Waits up to 90 seconds for WBLOCK to finish, then up to 30 seconds more
                        // for the output file to be ready. A missing file is treated as a failed
                        // split.
                        WaitForCommandIdle("WBLOCK", 90000);
                        if (!WaitForFileReady(outputPath, 30000))
                        {
                            LogWblockNoOutput(outputPath);
                            throw new InvalidOperationException("WBLOCK did not generate output file.");
                        }
                    }
                    finally
                    {
                        if (createdWblock) UndoLastWblockOnTemporaryDrawing(editor);
                    }
                }
            }

            /// <summary>
            /// Safe to run from the constructor's failure path, where _tempDoc is still null; the
            /// null-conditional calls and the close helper receive that null.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    // Clears any selection left on the copy before the copy is closed.
                    _tempDoc?.Editor?.SetImpliedSelection(Array.Empty<ObjectId>());
                }
                catch { }

                CloseTemporaryDocument(_tempDoc);
                _tempDoc = null;
                DeleteTemporaryDrawingCopy(_tempPath);
                try
                {
                    Application.DocumentManager.MdiActiveDocument = _sourceDoc;
                }
                catch { }
                // Restores the layout and view recorded in the constructor, after the source
                // document is active again.
                RestoreAfterWblock(_sourceDoc.Editor, _oldLayout, _oldView);
                Log("临时拆分图复用会话结束: source=" + _sourceDoc.Name);
            }
        }

        /// <summary>
        /// Holds per-layer display state: visibility, freeze, lock, plot, line weight, color and
        /// transparency. Color and Transparency are kept as object.
        /// </summary>
        private sealed class XrefLayerState
        {
            public string Name { get; set; }
            public string XrefPrefix { get; set; }
            public string LayerSuffix { get; set; }
            public bool IsOff { get; set; }
            public bool IsFrozen { get; set; }
            public bool IsLocked { get; set; }
            public bool IsPlottable { get; set; }
            public LineWeight LineWeight { get; set; }
            public object Color { get; set; }
            public object Transparency { get; set; }
        }

        /// <summary>
        /// SourceXrefAliases and LayerStates compare keys without regard to case.
        /// </summary>
        private sealed class SplitXrefContext
        {
            public string SourceDir { get; set; }
            public List<XrefInfo> SourceXrefs { get; set; } = new List<XrefInfo>();
            public IReadOnlyDictionary<string, XrefLayerState> LayerStates { get; set; } = new Dictionary<string, XrefLayerState>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> SourceXrefAliases { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<XrefCopyInfo> PreparedCopies { get; set; } = new List<XrefCopyInfo>();
            /// <summary>
            /// True when at least one reference is non-null, not unloaded and has a non-blank path.
            /// A list holding only unloaded references gives false.
            /// </summary>
            public bool HasActiveXrefs { get { return SourceXrefs.Any(x => x != null && !x.IsUnloaded && !string.IsNullOrWhiteSpace(x.Path)); } }
        }

        private sealed class XrefCopyInfo
        {
            public XrefInfo SourceXref { get; set; }
            public string SourcePath { get; set; }
            public string DestPath { get; set; }
        }

        /// <summary>
        /// Stores the viewport's paper geometry, model view, scale, twist, direction, target and
        /// lock flag for one viewport id.
        /// </summary>
        private sealed class LayoutViewportState
        {
            public ObjectId Id { get; set; }
            public Point3d CenterPoint { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public Point2d ViewCenter { get; set; }
            public double ViewHeight { get; set; }
            public double CustomScale { get; set; }
            public double TwistAngle { get; set; }
            public Vector3d ViewDirection { get; set; }
            public Point3d ViewTarget { get; set; }
            public bool Locked { get; set; }
        }

        /// <summary>
        /// Outside batch mode the constructor returns at once. _autoConfirm then stays null and
        /// _oldValues stays empty, so Dispose swallows the failed call and restores nothing.
        /// </summary>
        private sealed class CommandDialogSuppressionScope : IDisposable
        {
            private readonly AutoCadModalAutoConfirmScope _autoConfirm;
            private readonly Dictionary<string, object> _oldValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public CommandDialogSuppressionScope()
            {
                if (!IsBatchSplitAutomationActive()) return;

                _autoConfirm = new AutoCadModalAutoConfirmScope();
                // File, command and attribute dialogs and confirmation prompts are turned off so
                // commands take their input from the command line during batch runs.
                Set("FILEDIA", 0);
                Set("CMDDIA", 0);
                Set("ATTDIA", 0);
                Set("EXPERT", 5);
                Set("DELOBJ", 0);
                Set("ISAVEBAK", 0);
                Set("RECOVERYMODE", 0);
                Set("PROXYNOTICE", 0);
                Set("PROXYSHOW", 1);
                Set("SAVEFIDELITY", 0);
                Set("REPORTERROR", 0);
                Set("QAFLAGS", 1);
                ApplyFontSystemVariables();
            }

            /// <summary>
            /// Reads the saved font settings, fills in defaults and normalizes them. FONTALT and
            /// BIGFONT are set only for non-blank values. A failure here leaves the other variables
            /// already set.
            /// </summary>
            private void ApplyFontSystemVariables()
            {
                try
                {
                    var settings = MultiFileOpenDialog.ApplyDefaultFontSettings(MultiFileOpenDialog.LoadSettings());
                    var regular = MultiFileOpenDialog.NormalizeFontValue(settings.RegularFont, settings.RegularFontPath);
                    var big = MultiFileOpenDialog.NormalizeFontValue(settings.BigFont, settings.BigFontPath);
                    if (!string.IsNullOrWhiteSpace(regular)) Set("FONTALT", regular);
                    if (!string.IsNullOrWhiteSpace(big)) Set("BIGFONT", big);
                }
                catch (Exception ex)
                {
                    Log("鎵归噺鎷嗗垎瀛椾綋绯荤粺鍙橀噺璁剧疆澶辫触: " + ex.Message);
                }
            }

            /// <summary>
            /// The old value is recorded before the new one is written, so Dispose can put it back.
            /// If reading fails, nothing is recorded and that variable is not restored later.
            /// </summary>
            private void Set(string name, object value)
            {
                try { _oldValues[name] = Application.GetSystemVariable(name); } catch { }
                try { Application.SetSystemVariable(name, value); } catch { }
            }

            public void Dispose()
            {
                // Restoring happens after the auto-confirm scope ends. Each variable is restored
                // on its own, so one failure does not stop the rest.
                try { _autoConfirm.Dispose(); } catch { }
                foreach (var kv in _oldValues)
                {
                    try { Application.SetSystemVariable(kv.Key, kv.Value); } catch { }
                }
            }
        }

        /// <summary>
        /// Confirms the host's modal font prompts on its own for as long as it lives: it runs an
        /// AutoCadCommandLineFontResponder and stops it on Dispose.
        /// </summary>
        private sealed class AutoCadModalAutoConfirmScope : IDisposable
        {
            private readonly AutoCadCommandLineFontResponder _responder = new AutoCadCommandLineFontResponder();

            public void Dispose()
            {
                _responder.Dispose();
            }
        }

        /// <summary>
        /// Watches the command line from a background thread and, only while batch mode is active,
        /// answers font and shape-file prompts by typing a configured font file name. The host is
        /// read and typed into only on the thread that created the responder, through its
        /// dispatcher, which runs the posted check while a prompt waits for input.
        /// </summary>
        private sealed class AutoCadCommandLineFontResponder : IDisposable
        {
            private volatile bool _disposed;
            private readonly Thread _thread;
            private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            private readonly string _regularFont;
            private readonly string _bigFont;
            private int _lastSendTick;
            private string _lastPrompt = "";

            public AutoCadCommandLineFontResponder()
            {
                // Font names are read once here. Settings changed later in the run are not seen by
                // this responder.
                _regularFont = GetCommandLineFont(false);
                _bigFont = GetCommandLineFont(true);
                _thread = new System.Threading.Thread(Watch)
                {
                    IsBackground = true,
                    Name = "AutoCadCommandLineFontResponder"
                };
                // The thread is set to single-threaded apartment before Start, since an apartment
                // state can only be set on a thread that has not started; a failure is ignored.
                try { _thread.SetApartmentState(ApartmentState.STA); } catch { }
                _thread.Start();
            }

            public void Dispose()
            {
                // The loop sees the volatile flag within one 120 ms sleep. Join waits at most 500
                // ms, and because the thread is a background thread it cannot keep the process
                // alive.
                _disposed = true;
                try { _thread?.Join(500); } catch { }
            }

            private void Watch()
            {
                while (!_disposed)
                {
                    try
                    {
                        if (IsBatchSplitAutomationActive())
                        {
                            _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) TryAnswerFontPrompt(); }));
                        }
                    }
                    catch { }
                    // Polling every 120 ms bounds how soon a new prompt is answered.
                    Thread.Sleep(120);
                }
            }

            private void TryAnswerFontPrompt()
            {
                var prompt = SafeGetSystemVariableText("LASTPROMPT");
                // Prompts saying the typed answer was not a shape or font file are skipped, so the
                // same rejected name is not typed again.
                if (IsRejectedFontAnswerPrompt(prompt))
                {
                    return;
                }
                if (!IsLikelyFontPrompt(prompt) && !IsCommandLineFontPrompt(prompt))
                {
                    return;
                }

                var tick = Environment.TickCount;
                // The same prompt is not answered twice within 800 ms. The unchecked subtraction
                // handles the TickCount wrap: with _lastSendTick = int.MaxValue - 100 and tick =
                // int.MinValue + 100, the difference is 201, not a huge negative number.
                if (string.Equals(prompt, _lastPrompt, StringComparison.OrdinalIgnoreCase)
                    && unchecked(tick - _lastSendTick) < 800)
                {
                    return;
                }

                var answer = GetPromptAnswer(prompt);
                if (string.IsNullOrWhiteSpace(answer)) return;
                // _lastPrompt and _lastSendTick change only after a successful send, so a failed
                // send is retried on the next poll.
                if (!SendCommandToActiveDocument(answer + "\n")) return;
                _lastPrompt = prompt;
                _lastSendTick = tick;
                Log("鑷\uE044姩鍝嶅簲AutoCAD鍛戒护琛屽瓧浣?褰㈡枃浠舵彁绀? prompt=" + prompt + ", answer=" + answer);
            }

            /// <summary>
            /// Chooses the big font when the prompt looks like a big-font prompt, and the regular
            /// font otherwise. Each choice falls back to the other font when its own is empty. For
            /// example, a prompt containing "bigfont" with no big font configured gets the regular
            /// font.
            /// </summary>
            private string GetPromptAnswer(string prompt)
            {
                if (IsShapePrompt(prompt))
                {
                    return IsLikelyBigFontPrompt(prompt)
                        ? FirstNonEmpty(_bigFont, _regularFont)
                        : FirstNonEmpty(_regularFont, _bigFont);
                }
                if (IsLikelyBigFontPrompt(prompt))
                {
                    return FirstNonEmpty(_bigFont, _regularFont);
                }
                if (prompt != null && (prompt.IndexOf("大字体", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("bigfont", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("big font", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return FirstNonEmpty(_bigFont, _regularFont);
                }
                return FirstNonEmpty(_regularFont, _bigFont);
            }

            /// <summary>
            /// Each token is matched anywhere in the prompt, including inside longer words, and
            /// without regard to case.
            /// </summary>
            private static bool IsLikelyBigFontPrompt(string prompt)
            {
                if (string.IsNullOrWhiteSpace(prompt)) return false;
                var lower = prompt.ToLowerInvariant();
                return prompt.IndexOf("大字体", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("bigfont", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("big font", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("chn", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("hz", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("gb", StringComparison.OrdinalIgnoreCase) >= 0
                    || lower.IndexOf("fs", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// True whenever "shape" appears at all, which also covers the two longer phrases.
            /// </summary>
            private static bool IsShapePrompt(string prompt)
            {
                if (string.IsNullOrWhiteSpace(prompt)) return false;
                return prompt.IndexOf("shape file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape definition", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            private static bool IsRejectedFontAnswerPrompt(string prompt)
            {
                if (string.IsNullOrWhiteSpace(prompt)) return false;
                return prompt.IndexOf("not a shape file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("涓嶆槸瀛椾綋鏂囦欢", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("not a shape", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("not a font", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Returns only the file-name part, so "C:\Fonts\a.shx" is typed as "a.shx". Any
            /// settings failure gives "".
            /// </summary>
            private static string GetCommandLineFont(bool bigFont)
            {
                try
                {
                    var settings = MultiFileOpenDialog.ApplyDefaultFontSettings(MultiFileOpenDialog.LoadSettings());
                    var value = bigFont
                        ? MultiFileOpenDialog.NormalizeFontValue(settings.BigFont, settings.BigFontPath)
                        : MultiFileOpenDialog.NormalizeFontValue(settings.RegularFont, settings.RegularFontPath);
                    value = Path.GetFileName(value);
                    return string.IsNullOrWhiteSpace(value) ? "" : value;
                }
                catch
                {
                    return "";
                }
            }

            /// <summary>
            /// A font or shape keyword alone is enough for a true result.
            /// </summary>
            private static bool IsLikelyFontPrompt(string prompt)
            {
                if (string.IsNullOrWhiteSpace(prompt)) return false;
                var fontTarget = prompt.IndexOf("瀛椾綋", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("瀛楀瀷", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("瀛楁牱", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("font", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf(".shx", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf(".ttf", StringComparison.OrdinalIgnoreCase) >= 0;
                var shapeTarget = prompt.IndexOf("shape file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape definition", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape", StringComparison.OrdinalIgnoreCase) >= 0;
                if (fontTarget || shapeTarget) return true;

                var missingTarget = prompt.IndexOf("杈撳叆", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("鎸囧畾", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("鏇挎崲", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("鏇夸唬", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("missing", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("缂哄皯", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("enter", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("specify", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("substitute", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("missing", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;
                return (fontTarget || shapeTarget) && missingTarget;
            }

            /// <summary>
            /// A second matcher for alternate font or shape wording, font-file wording and ".shx"
            /// mentions. TryAnswerFontPrompt answers when either matcher accepts the prompt.
            /// </summary>
            private static bool IsCommandLineFontPrompt(string prompt)
            {
                if (string.IsNullOrWhiteSpace(prompt)) return false;
                return prompt.IndexOf("鍏朵粬瀛椾綋", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("鍏跺畠瀛椾綋", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("alternate shape", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("other shape", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("瀛椾綋鏂囦欢", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("alternate font", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("alternate shape", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("shape file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("font file", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf(".shx", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Returns "" when the variable cannot be read, and every prompt matcher treats "" as
            /// no match.
            /// </summary>
            private static string SafeGetSystemVariableText(string name)
            {
                try { return Convert.ToString(Application.GetSystemVariable(name), CultureInfo.InvariantCulture) ?? ""; }
                catch { return ""; }
            }

            /// <summary>
            /// A null array is treated as empty, so the result is "" and never null.
            /// </summary>
            private static string FirstNonEmpty(params string[] values)
            {
                foreach (var value in values ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                return "";
            }

            /// <summary>
            /// Returns false only when both sending routes fail or no document is active for the
            /// first route and the COM route also fails.
            /// </summary>
            private static bool SendCommandToActiveDocument(string command)
            {
                try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        // The appended newline in the command acts as Enter, submitting the font
                        // name to the waiting prompt.
                        doc.SendStringToExecute(command, true, false, false);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log("鑷\uE044姩鍝嶅簲AutoCAD鍛戒护琛屾彁绀?SendStringToExecute 澶辫触: " + ex.Message);
                }
                // Falls back to the COM application's active document through dynamic binding when
                // no document is active or SendStringToExecute throws.
                try
                {
                    dynamic app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                    dynamic doc = app.ActiveDocument;
                    doc.SendCommand(command);
                    return true;
                }
                catch (Exception ex)
                {
                    Log("鑷\uE044姩鍝嶅簲AutoCAD鍛戒护琛屾彁绀哄け璐? " + ex.Message);
                }
                return false;
            }
        }
    }
}
