/*
 * Starts the standalone manager executable as a separate process and does not wait for it.
 * FindManagerPath probes the same folder layout as the job-worker lookup. TryLaunch reports the
 * outcome as a user-facing message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CadXrefBinder
{
    internal static class XrefBindManagerLauncher
    {
        /// <summary>
        /// Returns false with a message if no executable is found or Process.Start throws. Success
        /// only means the process was started.
        /// </summary>
        public static bool TryLaunch(out string message)
        {
            message = string.Empty;
            string managerPath = FindManagerPath();
            if (string.IsNullOrWhiteSpace(managerPath) || !File.Exists(managerPath))
            {
                message = "CadXrefBindManager.exe was not found.";
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = managerPath,
                    WorkingDirectory = Path.GetDirectoryName(managerPath) ?? string.Empty,
                    UseShellExecute = false
                });
                message = "参照绑定独立面板已启动。";
                return true;
            }
            catch (Exception ex)
            {
                message = "启动参照绑定独立面板失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Candidates are checked in order: the add-in folder, Manager under its parent,
        /// bin\Manager two levels up, then the host base folder. The first existing file wins;
        /// otherwise an empty string is returned.
        /// </summary>
        private static string FindManagerPath()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string pluginRoot = Path.GetDirectoryName(assemblyDir) ?? assemblyDir;
            string repoRoot = Path.GetFullPath(Path.Combine(assemblyDir, "..", ".."));
            string[] candidates =
            {
                Path.Combine(assemblyDir, "CadXrefBindManager.exe"),
                Path.Combine(pluginRoot, "Manager", "CadXrefBindManager.exe"),
                Path.Combine(repoRoot, "bin", "Manager", "CadXrefBindManager.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CadXrefBindManager.exe")
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return string.Empty;
        }
    }
}
