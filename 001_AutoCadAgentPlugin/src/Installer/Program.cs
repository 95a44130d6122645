/*
 * Finds installed AutoCAD versions, first from registry keys and then from a fixed set of Program
 * Files folders, and merges the two into one list sorted by version. Both searches accept only
 * versions listed in VersionToYear and fill support and plotter folders through shared helpers.
 * The static helpers at the end map a CAD version to the plug-in DLL name that should be used for
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace AutoCadAgentPlugin.Installer
{
    /// <summary>
    /// Detected AutoCAD installation information
    /// </summary>
    public class CadInstallation
    {
        public int Version { get; set; }
        public int Year { get; set; }
        public string InstallPath { get; set; }
        public string SupportPath { get; set; }
        public string PrinterConfigPath { get; set; }

        public string VersionString => $"R{Version}";
        /// <summary>
        /// Builds the same name as GetDllFileName, so both share the version mapping.
        /// </summary>
        public string DllFileName => $"AutoCadAgentPlugin.{CadDetector.GetDllVersionForCadVersion(Version)}x64.dll";
    }

    /// <summary>
    /// Detects installed AutoCAD versions from registry and file system
    /// </summary>
    public static class CadDetector
    {
        /// <summary>
        /// Acts as the allow-list for both searches: a registry key R23 is kept and gets Year 2021,
        /// while R26 is skipped, and folder names are matched against the year values.
        /// </summary>
        static readonly Dictionary<int, int> VersionToYear = new()
        {
            { 18, 2012 }, { 19, 2014 }, { 20, 2016 }, { 21, 2017 },
            { 22, 2018 }, { 23, 2021 }, { 24, 2022 }, { 25, 2025 }
        };

        /// <summary>
        /// Detect all installed AutoCAD versions
        /// </summary>
        public static List<CadInstallation> DetectAllInstallations()
        {
            var installations = new List<CadInstallation>();

            // Method 1: Registry detection
            installations.AddRange(DetectFromRegistry());

            // Method 2: File system search (fallback)
            foreach (var fsInst in DetectFromFileSystem())
            {
                // A folder hit is added only when no entry already has the same version and the
                // same path (ignoring case).
                if (!installations.Any(i => i.Version == fsInst.Version &&
                    i.InstallPath.Equals(fsInst.InstallPath, StringComparison.OrdinalIgnoreCase)))
                {
                    installations.Add(fsInst);
                }
            }

            // OrderBy is stable, so for equal versions registry entries stay ahead of folder
            // entries.
            return installations.OrderBy(i => i.Version).ToList();
        }

        /// <summary>
        /// Registry detection: HKLM\SOFTWARE\Autodesk\AutoCAD\R{Version}\
        /// </summary>
        private static List<CadInstallation> DetectFromRegistry()
        {
            var installations = new List<CadInstallation>();

            string[] acadRootKeys = {
                @"SOFTWARE\Autodesk\AutoCAD",
                @"SOFTWARE\Wow6432Node\Autodesk\AutoCAD"
            };

            foreach (string rootKeyPath in acadRootKeys)
            {
                using var acadKey = Registry.LocalMachine.OpenSubKey(rootKeyPath);
                if (acadKey == null) continue;

                foreach (string subKeyName in acadKey.GetSubKeyNames())
                {
                    // The "R" check is case-sensitive. For "R24.1", Substring gives "24.1", Split
                    // gives "24", and the version is 24.
                    if (!subKeyName.StartsWith("R")) continue;
                    if (!int.TryParse(subKeyName.Substring(1).Split('.')[0], out int version)) continue;
                    if (!VersionToYear.ContainsKey(version)) continue;

                    using var prodKey = acadKey.OpenSubKey(subKeyName);
                    if (prodKey == null) continue;

                    // Look for configuration keys (e.g., "ACAD-1:409")
                    foreach (string configName in prodKey.GetSubKeyNames())
                    {
                        using var configKey = prodKey.OpenSubKey(configName);
                        if (configKey == null) continue;

                        // The "as" cast yields null for a non-string value, so that config is
                        // skipped like a missing one.
                        string acadLocation = configKey.GetValue("AcadLocation") as string;
                        if (string.IsNullOrEmpty(acadLocation)) continue;
                        // Registry entries that point at a folder that no longer exists are
                        // dropped.
                        if (!Directory.Exists(acadLocation)) continue;

                        var installation = new CadInstallation
                        {
                            Version = version,
                            Year = VersionToYear[version],
                            InstallPath = acadLocation,
                            SupportPath = GetSupportPath(acadLocation),
                            PrinterConfigPath = GetPrinterConfigPath(acadLocation)
                        };

                        installations.Add(installation);
                    }
                }
            }

            return installations;
        }

        /// <summary>
        /// File system search: C:\Program Files\Autodesk\AutoCAD 20xx\
        /// </summary>
        private static List<CadInstallation> DetectFromFileSystem()
        {
            var installations = new List<CadInstallation>();

            // Only these drives and folder names are searched; installs elsewhere are found only
            // through the registry.
            string[] searchBasePaths = {
                @"C:\Program Files\Autodesk",
                @"C:\Program Files (x86)\Autodesk",
                @"D:\Program Files\Autodesk",
                @"D:\Program Files (x86)\Autodesk",
                @"E:\Program Files\Autodesk",
                @"E:\Program Files (x86)\Autodesk"
            };

            foreach (string basePath in searchBasePaths)
            {
                if (!Directory.Exists(basePath)) continue;

                foreach (string dir in Directory.GetDirectories(basePath, "AutoCAD*"))
                {
                    string dirName = Path.GetFileName(dir);
                    // The first pair whose year appears in the folder name decides the version:
                    // "AutoCAD 2022" contains "2022", giving Version 24.
                    foreach (var kvp in VersionToYear)
                    {
                        if (dirName.Contains(kvp.Value.ToString()))
                        {
                            string exePath = Path.Combine(dir, "acad.exe");
                            // The break ends the year loop, so a folder without acad.exe is
                            // dropped without trying other years.
                            if (!File.Exists(exePath)) break;

                            installations.Add(new CadInstallation
                            {
                                Version = kvp.Key,
                                Year = kvp.Value,
                                InstallPath = dir,
                                SupportPath = GetSupportPath(dir),
                                PrinterConfigPath = GetPrinterConfigPath(dir)
                            });
                            // The break stops a single folder from being added once for each year
                            // it happens to contain.
                            break;
                        }
                    }
                }
            }

            return installations;
        }

        /// <summary>
        /// Returns the first existing folder among Support, Support\en-US and Support\zh-CN, and
        /// otherwise the install folder itself, so the result is never null.
        /// </summary>
        private static string GetSupportPath(string installPath)
        {
            string[] supportCandidates = {
                Path.Combine(installPath, "Support"),
                Path.Combine(installPath, @"Support\en-US"),
                Path.Combine(installPath, @"Support\zh-CN")
            };

            foreach (string path in supportCandidates)
            {
                if (Directory.Exists(path))
                    return path;
            }

            return installPath;
        }

        /// <summary>
        /// Can return null when no candidate matches, so callers must allow a missing plotter path.
        /// </summary>
        private static string GetPrinterConfigPath(string installPath)
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] printerCandidates = {
                Path.Combine(userProfile, @"AppData\Roaming\Autodesk\AutoCAD 20xx\Rxx.x\enu\Plotters"),
                Path.Combine(installPath, "Plotters"),
                Path.Combine(installPath, @"Support\Plotters")
            };

            foreach (string candidate in printerCandidates)
            {
                // The placeholder segments become wildcards. Each segment of a candidate is used
                // as a search pattern in turn, so for the install-folder candidates a match means
                // a folder named Plotters exists.
                string normalized = candidate
                    .Replace("20xx", "20*").Replace("Rxx.x", "R*");

                // Any failure on one candidate, such as a missing parent folder, is swallowed and
                // the next candidate is tried.
                try
                {
                    var matches = ExpandWildcardPath(normalized);

                    // When several folders match, the first one returned by the enumeration is
                    // used.
                    if (matches.Length > 0)
                        return matches[0];
                }
                catch { }
            }

            return null;
        }

        private static string[] ExpandWildcardPath(string path)
        {
            string root = Path.GetPathRoot(path);
            var current = new List<string> { root };
            foreach (string segment in path.Substring(root.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = new List<string>();
                foreach (string dir in current)
                {
                    if (!Directory.Exists(dir)) continue;
                    next.AddRange(Directory.GetDirectories(dir, segment, SearchOption.TopDirectoryOnly));
                }
                current = next;
            }
            return current.ToArray();
        }

        /// <summary>
        /// Get expected DLL filename for a given AutoCAD version
        /// </summary>
        public static string GetDllFileName(int version)
        {
            return $"AutoCadAgentPlugin.{GetDllVersionForCadVersion(version)}x64.dll";
        }

        /// <summary>
        /// Version 25 reuses the version 24 build and every other version maps to itself, so 25
        /// gives "AutoCadAgentPlugin.24x64.dll".
        /// </summary>
        public static int GetDllVersionForCadVersion(int version)
        {
            return version == 25 ? 24 : version;
        }

        /// <summary>
        /// Check if a DLL file is compatible with a given AutoCAD version
        /// </summary>
        public static bool IsDllCompatible(string dllPath, int cadVersion)
        {
            // Only the file's existence and its name (ignoring case) are checked. The file's
            // contents are never inspected.
            if (!File.Exists(dllPath)) return false;

            string fileName = Path.GetFileNameWithoutExtension(dllPath);
            string expectedName = $"AutoCadAgentPlugin.{GetDllVersionForCadVersion(cadVersion)}x64";

            return fileName.Equals(expectedName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
