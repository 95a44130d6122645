// Stand-in for the CAD host's module loader (SystemObjects.DynamicLinker) and the one geometry type
// the plug-in's commands only name, written from what the project's files call; not the maker's
// code. Loading a module does what NETLOAD does: its commands are registered and each
// IExtensionApplication in it is initialized, once.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    public static partial class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public partial class DynamicLinker
    {
        /// <summary>True when an assembly from that file is loaded in this process.</summary>
        public bool IsModuleLoaded(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) return false;
            string full = Path.GetFullPath(moduleName);
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => !a.IsDynamic && string.Equals(a.Location, full, StringComparison.OrdinalIgnoreCase));
        }

        public void LoadModule(string fileName, bool promptOnError, bool createCommand)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "eFileNotFound: " + fileName);
            if (IsModuleLoaded(fileName)) return;
            Host.LoadModule(Path.GetFullPath(fileName));
        }
    }
}

namespace Autodesk.AutoCAD
{
    public static partial class Host
    {
        internal static void LoadModule(string path)
        {
            var asm = Assembly.LoadFrom(path);
            LoadCommands(asm);
            foreach (var t in LoadableTypes(asm).Where(t => !t.IsAbstract && Is<IExtensionApplication>(t)))
                ((IExtensionApplication)Activator.CreateInstance(t)).Initialize();
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Named by an alias in the plug-in; nothing of it is called.</summary>
    public partial struct Rectangle
    {
    }
}
