/*
 * Runs the binding job in a separate worker executable and turns its results into an
 * XrefBindWorkerRunResult. BindToNewFile checks the dependency guard and its inputs, locates the
 * worker, and starts it with the source path and a fresh temp status-file path. While the worker
 * runs, it polls that file every 400 ms and forwards changed stage/detail pairs to the progress
 * callback. After exit it reads key=value results from the status file, falling back to captured
 * stdout, and combines them with the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CadXrefBinder
{
    internal static class XrefBindExternalJobRunner
    {
        private const int PollIntervalMilliseconds = 400;
        /// <summary>
        /// Upper bound on captured stdout; stderr gets half of this. AppendLimited trims the
        /// buffers against it.
        /// </summary>
        private const int MaxCapturedOutputChars = 131072;

        /// <summary>
        /// Always returns true.
        /// </summary>
        public static bool IsDefaultEnabled()
        {
            return true;
        }

        /// <summary>
        /// Ordinary failures do not throw: every early check and any caught exception returns a
        /// failed result with ExitCode -1. The progress callback is optional and is invoked on the
        /// calling thread, from inside the polling loop.
        /// </summary>
        public static XrefBindWorkerRunResult BindToNewFile(string sourcePath, Action<XrefBindWorkerProgress> progress)
        {
            string dependencyMessage;
            if (!BatchPrintDependencyGuard.IsAvailable(out dependencyMessage))
            {
                return Fail(dependencyMessage);
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return Fail("Source file path is empty.");
            }

            if (!File.Exists(sourcePath))
            {
                return Fail("Source file does not exist.");
            }

            string workerPath = FindJobWorkerPath();
            if (string.IsNullOrWhiteSpace(workerPath) || !File.Exists(workerPath))
            {
                return Fail("CadXrefBindJobWorker.exe was not found.");
            }

            // A new GUID per call keeps concurrent runs from reading each other's status.
            string statusPath = Path.Combine(Path.GetTempPath(), "CadXrefBinder_JobStatus_" + Guid.NewGuid().ToString("N") + ".txt");
            string stdout = string.Empty;
            string stderr = string.Empty;
            // Stays -1 if the process never starts.
            int exitCode = -1;

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = workerPath,
                    Arguments = "--source " + QuoteArgument(sourcePath) + " --status " + QuoteArgument(statusPath),
                    WorkingDirectory = Path.GetDirectoryName(workerPath) ?? string.Empty,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // The worker inherits this process's environment plus the guard token. The TTF
                // alias flag is passed through, with "0" used when it is unset. The DWG-convert
                // flag is always forced to "0".
                BatchPrintDependencyGuard.ApplySidecarToken(startInfo.EnvironmentVariables);
                startInfo.EnvironmentVariables["CADXREFBINDER_PREPARE_TTF_ALIASES_BEFORE_CONVERT"] = Environment.GetEnvironmentVariable("CADXREFBINDER_PREPARE_TTF_ALIASES_BEFORE_CONVERT") ?? "0";
                startInfo.EnvironmentVariables["CADXREFBINDER_USE_AUTOCAD_DWGCONVERT"] = "0";

                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    var outputBuilder = new StringBuilder();
                    var errorBuilder = new StringBuilder();
                    // These handlers run on thread-pool threads while the loop below runs. A
                    // closing stream delivers null Data, which is skipped.
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) AppendLimited(outputBuilder, e.Data, MaxCapturedOutputChars); };
                    process.ErrorDataReceived += (_, e) => { if (e.Data != null) AppendLimited(errorBuilder, e.Data, MaxCapturedOutputChars / 2); };

                    if (progress != null)
                    {
                        progress(new XrefBindWorkerProgress { Stage = "WorkerStarting", Detail = Path.GetFileName(workerPath) });
                    }

                    process.Start();
                    // Priority is lowered only after Start, because the process object has no
                    // handle before then.
                    SetProcessBelowNormalWhenRequested(process);
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    string lastStage = string.Empty;
                    string lastDetail = string.Empty;
                    // WaitForExit with a timeout returns false while the worker is still running,
                    // so each pass is one poll. A status read that fails or finds no keys is
                    // simply skipped.
                    while (!process.WaitForExit(PollIntervalMilliseconds))
                    {
                        Dictionary<string, string> status;
                        if (TryReadStatus(statusPath, out status))
                        {
                            string stage = GetStatusValue(status, "stage");
                            string detail = GetStatusValue(status, "detail");
                            // Only a change in stage or detail is reported, so a status file
                            // rewritten with the same values produces no repeated callbacks.
                            if (!string.Equals(stage, lastStage, StringComparison.Ordinal) ||
                                !string.Equals(detail, lastDetail, StringComparison.Ordinal))
                            {
                                lastStage = stage;
                                lastDetail = detail;
                                if (progress != null)
                                {
                                    progress(new XrefBindWorkerProgress { Stage = stage, Detail = detail });
                                }
                            }
                        }
                    }

                    // The parameterless wait also waits for the redirected output streams to
                    // drain, so both builders are complete before they are read.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    stdout = outputBuilder.ToString();
                    stderr = errorBuilder.ToString();
                }

                Dictionary<string, string> values;
                // The status file is preferred. Stdout is parsed only when the file is missing,
                // unreadable or has no keys.
                bool hasStatus = TryReadStatus(statusPath, out values);
                if (!hasStatus)
                {
                    values = ParseKeyValues(stdout);
                }

                // Either source can report success, but Success below also requires exit code 0.
                // For example, success=1 with exit code 2 is still a failure.
                bool success = string.Equals(GetStatusValue(values, "success"), "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ParseKeyValue(stdout, "success"), "1", StringComparison.OrdinalIgnoreCase);
                string outputPath = FirstNonEmpty(GetStatusValue(values, "output"), ParseKeyValue(stdout, "output"));
                string logPath = FirstNonEmpty(GetStatusValue(values, "log"), ParseKeyValue(stdout, "log"));
                // Fallback order: status message, stdout message, last non-blank stderr line, last
                // non-blank stdout line, then a generic text that includes the exit code.
                string message = FirstNonEmpty(
                    GetStatusValue(values, "message"),
                    ParseKeyValue(stdout, "message"),
                    LastImportantLine(stderr),
                    LastImportantLine(stdout),
                    "External job worker failed, exit=" + exitCode.ToString(CultureInfo.InvariantCulture));
                string worker = FirstNonEmpty(GetStatusValue(values, "worker"), ParseKeyValue(stdout, "worker"), Path.GetFileName(workerPath));

                return new XrefBindWorkerRunResult
                {
                    Success = success && exitCode == 0,
                    ExitCode = exitCode,
                    WorkerName = worker,
                    OutputPath = outputPath,
                    LogPath = logPath,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                return Fail("External job worker failed before start: " + ex.Message);
            }
            finally
            {
                // Runs after both the normal return and the catch, also removing a leftover .tmp
                // sibling of the status file.
                TryDelete(statusPath);
                TryDelete(statusPath + ".tmp");
            }
        }

        /// <summary>
        /// Checks the add-in folder, a JobWorker folder under its parent, bin\JobWorker two levels
        /// up, then the host base folder. Returns the first file that exists, or an empty string.
        /// </summary>
        private static string FindJobWorkerPath()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string pluginRoot = Path.GetDirectoryName(assemblyDir) ?? assemblyDir;
            string repoRoot = Path.GetFullPath(Path.Combine(assemblyDir, "..", ".."));

            string[] candidates =
            {
                Path.Combine(assemblyDir, "CadXrefBindJobWorker.exe"),
                Path.Combine(pluginRoot, "JobWorker", "CadXrefBindJobWorker.exe"),
                Path.Combine(repoRoot, "bin", "JobWorker", "CadXrefBindJobWorker.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CadXrefBindJobWorker.exe")
            };
            return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
        }

        /// <summary>
        /// values is always assigned; it is an empty case-insensitive dictionary when the file is
        /// missing. Returns true only when at least one key was parsed. Read errors, such as the
        /// file being in use, give false.
        /// </summary>
        private static bool TryReadStatus(string statusPath, out Dictionary<string, string> values)
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(statusPath) || !File.Exists(statusPath))
            {
                return false;
            }

            try
            {
                values = ParseKeyValues(File.ReadAllText(statusPath, Encoding.UTF8));
                return values.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each line is split at its first '=', so values may themselves contain '='. Lines with no
        /// '=', or starting with one, are skipped. Keys are trimmed and compared
        /// case-insensitively, and a repeated key keeps its last value. Example: "message=a=b"
        /// gives key message and value a=b.
        /// </summary>
        private static Dictionary<string, string> ParseKeyValues(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = line.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, index).Trim();
                string value = UnescapeLine(line.Substring(index + 1).Trim());
                if (!string.IsNullOrWhiteSpace(key))
                {
                    values[key] = value;
                }
            }

            return values;
        }

        private static string GetStatusValue(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Parses the whole text again on every call.
        /// </summary>
        private static string ParseKeyValue(string text, string key)
        {
            Dictionary<string, string> values = ParseKeyValues(text);
            return GetStatusValue(values, key);
        }

        /// <summary>
        /// A backslash starts an escape. \n and \r become newline and carriage return, and any
        /// other escaped char is kept as itself, so a doubled backslash yields one. A trailing lone
        /// backslash is kept. Example: a\nb followed by two backslashes and c becomes a, newline,
        /// b, one backslash, c.
        /// </summary>
        private static string UnescapeLine(string value)
        {
            var result = new StringBuilder(value.Length);
            bool escape = false;
            foreach (char c in value)
            {
                if (escape)
                {
                    if (c == 'n') result.Append('\n');
                    else if (c == 'r') result.Append('\r');
                    else result.Append(c);
                    escape = false;
                }
                else if (c == '\\')
                {
                    escape = true;
                }
                else
                {
                    result.Append(c);
                }
            }

            if (escape)
            {
                result.Append('\\');
            }

            return result.ToString();
        }

        /// <summary>
        /// The split does not trim, so whitespace-only lines survive it and are skipped by the
        /// filter instead.
        /// </summary>
        private static string LastImportantLine(string text)
        {
            string[] lines = (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Reverse().FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? string.Empty;
        }

        /// <summary>
        /// Whitespace-only strings count as empty. Returns the empty string when every value is
        /// blank or the array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Once the buffer has grown past maxChars, the trim runs before appending and keeps only
        /// the newest maxChars/2 characters. Example with maxChars 131072: at length 131100 it
        /// removes 131100 - 65536 = 65564 characters, leaving 65536, and then adds the new line.
        /// The cut can fall mid-line.
        /// </summary>
        private static void AppendLimited(StringBuilder builder, string line, int maxChars)
        {
            if (builder.Length > maxChars)
            {
                builder.Remove(0, builder.Length - maxChars / 2);
            }

            builder.AppendLine(line);
        }

        /// <summary>
        /// An unset or blank variable gives the default. Otherwise only "1", "true" or "yes"
        /// (case-insensitive) count as true; any other text is false.
        /// </summary>
        private static bool GetEnvironmentFlag(string name, bool defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lowering priority is on by default; setting the variable to a value such as "0" keeps
        /// normal priority. A failure to change priority, for example because the process already
        /// exited, is ignored.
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
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used for every failure detected before a worker result exists; the output and log paths
        /// stay unset.
        /// </summary>
        private static XrefBindWorkerRunResult Fail(string message)
        {
            return new XrefBindWorkerRunResult
            {
                Success = false,
                ExitCode = -1,
                WorkerName = "CadXrefBindJobWorker",
                Message = message
            };
        }
    }
}
