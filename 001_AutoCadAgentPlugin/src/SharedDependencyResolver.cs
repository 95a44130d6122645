/*
 * Registers an AppDomain AssemblyResolve handler that looks for a missing assembly's DLL, by
 * simple name, in a fixed set of existing folders: the add-in's own folder, a lib folder beside it
 * and one and two levels up, and lib under the add-in's named folder in both Program Files roots.
 * Install fills the folder set and attaches the handler once; Resolve reads the set on every
 * failed load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using static AutoCadAgentPlugin.SelectedDwgPdfPrinter;
using MessageBox = System.Windows.MessageBox;

namespace AutoCadAgentPlugin
{
    internal static class SharedDependencyResolver
    {
        private static readonly HashSet<string> Directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool installed;

        public static void Install()
        {
            var binDir = Path.GetDirectoryName(typeof(SharedDependencyResolver).Assembly.Location) ?? string.Empty;
            Add(binDir);
            Add(Path.Combine(binDir, "lib"));
            Add(Path.GetFullPath(Path.Combine(binDir, "..", "lib")));
            Add(Path.GetFullPath(Path.Combine(binDir, "..", "..", "lib")));
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CAD批量打印插件", "lib"));
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CAD批量打印插件", "lib"));
            // Folders are added again on each call, and the case-insensitive set collapses the
            // repeats, but this flag keeps the handler from being attached twice.
            if (installed) return;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            installed = true;
        }

        private static void Add(string directory)
        {
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) Directories.Add(directory);
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name + ".dll";
                // Enumerates a copy, so an Install call that adds folders meanwhile cannot
                // invalidate the iteration.
                foreach (var directory in Directories.ToArray())
                {
                    var candidate = Path.Combine(directory, name);
                    // The first existing file wins; a HashSet does not promise to enumerate
                    // folders in the order they were added.
                    if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
                }
            }
            catch { }
            // Returning null, also after any swallowed error, tells the runtime this handler has
            // nothing, so the load fails as it otherwise would.
            return null;
        }
    }
}
