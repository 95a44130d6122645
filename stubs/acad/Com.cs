// Stand-in for the CAD host's late-bound (COM) application object, written from what the project's
// files call through `dynamic`; not the maker's code. A plain object graph that keeps what is done
// to it: menu groups and their menus, the menu bar, the file preferences, the active document.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class AcadApplication
    {
        internal static AcadApplication Instance { get; set; } = new AcadApplication();
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public AcadPreferences Preferences { get; } = new AcadPreferences();
        public string Version => "24.3s (LMS Tech)";
        public bool Visible { get; set; } = true;
        public AcadDocument ActiveDocument => CoreApp.DocumentManager.MdiActiveDocument is Document d ? new AcadDocument(d) : null;
        /// <summary>
        /// Update and ZoomExtents do nothing in this stub, whereas the host refreshes the window
        /// and zooms the active view to the drawing's extents.
        /// </summary>
        public void Update() { }
        public void ZoomExtents() { }
    }

    public partial class AcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(object index) => index is string s ? Menus.First(m => m.Name == s) : Menus[Convert.ToInt32(index)];
    }

    public partial class AcadMenuGroups
    {
        /// <summary>
        /// A fixed pair of groups in this stub; the host lists the menu groups actually loaded in
        /// the session.
        /// </summary>
        readonly List<AcadMenuGroup> _groups = new List<AcadMenuGroup> { new AcadMenuGroup("ACAD"), new AcadMenuGroup("EXPRESS") };
        public int Count => _groups.Count;
        public AcadMenuGroup Item(object index) => index is string s ? _groups.First(g => g.Name == s) : _groups[Convert.ToInt32(index)];
    }

    public partial class AcadMenuGroup
    {
        internal AcadMenuGroup(string name) { Name = name; }
        public string Name { get; }
        public AcadPopupMenus Menus { get; } = new AcadPopupMenus();
    }

    public partial class AcadPopupMenus
    {
        readonly List<AcadPopupMenu> _menus = new List<AcadPopupMenu>();
        public int Count => _menus.Count;
        public AcadPopupMenu Item(object index) => index is string s ? _menus.First(m => m.Name == s) : _menus[Convert.ToInt32(index)];
        public AcadPopupMenu Add(string name) { var m = new AcadPopupMenu(name); _menus.Add(m); return m; }
    }

    public partial class AcadPopupMenu
    {
        internal AcadPopupMenu(string name) { Name = name; }
        public string Name { get; }
        internal readonly List<AcadPopupMenuItem> Items = new List<AcadPopupMenuItem>();
        public int Count => Items.Count;
        public AcadPopupMenuItem Item(object index) => Items[Convert.ToInt32(index)];
        public bool OnMenuBar => AcadApplication.Instance.MenuBar.Menus.Contains(this);
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro)
        {
            var item = new AcadPopupMenuItem(label, macro);
            Items.Insert(Math.Min(Convert.ToInt32(index), Items.Count), item);
            return item;
        }
        public void InsertInMenuBar(object index)
        {
            var bar = AcadApplication.Instance.MenuBar.Menus;
            bar.Remove(this);
            bar.Insert(Math.Min(Convert.ToInt32(index), bar.Count), this);
        }
        public void RemoveFromMenuBar() => AcadApplication.Instance.MenuBar.Menus.Remove(this);
    }

    public partial class AcadPopupMenuItem
    {
        internal AcadPopupMenuItem(string label, string macro) { Label = label; Macro = macro; }
        public string Label { get; }
        public string Macro { get; }
    }

    public partial class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    public partial class AcadPreferencesFiles
    {
        /// <summary>
        /// Starts as the working directory in this stub, unlike the host, where it holds the
        /// configured support file search paths.
        /// </summary>
        public string SupportPath { get; set; } = Environment.CurrentDirectory;
    }

    public partial class AcadDocument
    {
        readonly Document _doc;
        internal AcadDocument(Document doc) { _doc = doc; }
        public string Name => System.IO.Path.GetFileName(_doc.Name);
        public string FullName => _doc.Name;
        /// <summary>Runs the text on the command line now, as the host's SendCommand does.</summary>
        public void SendCommand(string command) => Host.RunNow(Host.SplitCommandText(command));
    }
}
