/*
 * Finds an AutoCAD install folder through the registry, falling back to one fixed folder, and
 * loads the AutoCAD managed assemblies found there. EnsureAutoCADLoaded calls GetAutoCADPath and
 * then loads each listed DLL that exists, skipping missing files rather than failing.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Loads AutoCAD .NET API assemblies from the AutoCAD installation directory.
    /// Reads path directly from Windows Registry (no external dependencies).
    /// </summary>
    public static class AutoCADAssemblyLoader
    {
        /// <summary>
        /// Set at the start of the first EnsureAutoCADLoaded call, so later calls return at once
        /// even if that first call found no folder and loaded nothing.
        /// </summary>
        private static bool _loaded = false;

        public static void EnsureAutoCADLoaded()
        {
            if (_loaded) return;
            _loaded = true;

            string path = GetAutoCADPath();
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;

            string[] assemblies = { "accoremgd.dll", "acdbmgd.dll", "acmgd.dll" };
            foreach (var asm in assemblies)
            {
                string fullPath = Path.Combine(path, asm);
                if (File.Exists(fullPath))
                {
                    Assembly.LoadFrom(fullPath);
                }
            }
        }

        /// <summary>
        /// Detect AutoCAD installation path from Windows Registry.
        /// Also checks a common fallback path.
        /// </summary>
        public static string GetAutoCADPath()
        {
            // The native root is tried first, then Wow6432Node, and within each root the versions
            // in listed order; the first InstalledPath naming an existing folder wins.
            string[] knownVersions = { "AutoCAD 2018", "AutoCAD 2019", "AutoCAD 2020", "AutoCAD 2021" };

            string[] registryRoots = { @"SOFTWARE\Autodesk\AutoCAD", @"SOFTWARE\Wow6432Node\Autodesk\AutoCAD" };

            foreach (string root in registryRoots)
            {
                foreach (string version in knownVersions)
                {
                    // Any exception while reading a key is swallowed and the search moves on to
                    // the next version.
                    try
                    {
                        // On Windows Path.Combine joins with a backslash, giving a subkey path
                        // such as SOFTWARE\Autodesk\AutoCAD\AutoCAD 2019.
                        string keyPath = Path.Combine(root, version);
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                        {
                            if (key != null)
                            {
                                string installedPath = key.GetValue("InstalledPath") as string;
                                if (!string.IsNullOrEmpty(installedPath) && Directory.Exists(installedPath))
                                {
                                    return installedPath;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Fallback: common default install path
            string defaultPath = @"C:\Program Files\Autodesk\AutoCAD 2018";
            if (Directory.Exists(defaultPath)) return defaultPath;

            // Null means neither the registry nor the fallback folder gave a path;
            // EnsureAutoCADLoaded then loads nothing.
            return null;
        }
    }
}
