// Stand-in for the CAD host's window calls (Application.ShowModalWindow, ShowModelessWindow,
// MainWindow) and the plot style folder of its late-bound preferences, written from what the project's
// files call; not the maker's code. WPF windows are shown by WPF itself; the stand-in host has no
// main window of its own, so its handle is zero. A document event handler that throws is reported and
// the rest still run.
using System;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A host window, known by its native handle.</summary>
    public partial class Window
    {
        internal Window(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static Windows.Window MainWindow { get; } = new Windows.Window(IntPtr.Zero);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();
        public static void ShowModelessWindow(System.Windows.Window formToShow) => formToShow.Show();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        public static Windows.Window MainWindow => Core.Application.MainWindow;
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
        public static void ShowModelessWindow(System.Windows.Window formToShow) => Core.Application.ShowModelessWindow(formToShow);
    }

    public partial class DocumentCollection
    {
        /// <summary>
        /// Calls each handler in turn; one that throws (a plug-in handler naming a WPF window, which
        /// doesn't load under Mono) is reported as the host reports it, and the rest still run.
        /// </summary>
        void Raise(DocumentCollectionEventHandler handler, Document doc)
        {
            if (handler == null) return;
            var e = new DocumentCollectionEventArgs(doc);
            foreach (DocumentCollectionEventHandler h in handler.GetInvocationList())
            {
                try { h(this, e); }
                catch (System.Exception ex) { Host.Write($"\n; 错误: {ex.GetType().FullName}: {ex.Message}"); }
            }
        }
    }

    public partial class AcadApplication
    {
        /// <summary>The folder the host program runs from.</summary>
        public string Path => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Plot style tables are looked for in the STYLESDIR folders (';'-separated), a session
    /// variable that starts from the environment variable of that name, else "Plot Styles" in the
    /// printer configuration folder.
    /// </summary>
    public partial class AcadPreferencesFiles
    {
        public string PrinterStyleSheetPath
        {
            get
            {
                if (!Core.Application.SessionVariables.ContainsKey("STYLESDIR"))
                {
                    var dir = Environment.GetEnvironmentVariable("STYLESDIR");
                    Core.Application.SessionVariables["STYLESDIR"] = string.IsNullOrEmpty(dir) ? System.IO.Path.Combine(PrinterConfigPath, "Plot Styles") : dir;
                }
                return (string)Core.Application.GetSystemVariable("STYLESDIR");
            }
            set => Core.Application.SetSystemVariable("STYLESDIR", value);
        }
    }
}
