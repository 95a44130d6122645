// Stand-in for the CAD host's palette windows (Autodesk.AutoCAD.Windows), written from what the
// project's files call; not the maker's code. A palette set keeps its pages; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NoTitleBar = 32768 }

    public partial class PaletteSet : IDisposable
    {
        readonly List<(string name, System.Windows.Forms.Control control)> _pages = new List<(string, System.Windows.Forms.Control)>();
        public PaletteSet(string name) { Name = name; }
        public PaletteSet(string name, Guid toolId) { Name = name; }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public bool Visible { get; set; }
        public bool KeepFocus { get; set; }
        public int Count => _pages.Count;
        public object Add(string name, System.Windows.Forms.Control control) { _pages.Add((name, control)); return control; }
        public void Activate(int index) { }
        public void Dispose() { }
    }
}
