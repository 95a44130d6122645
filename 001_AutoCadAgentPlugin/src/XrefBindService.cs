/*
 * Defines a record that holds one external-reference bind problem's kind (XrefBindIssueKind, in
 * XrefBinder.cs), name, path and message. The record formats itself as a single readable line for
 * summaries.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using AD = Autodesk.AutoCAD.DatabaseServices;
using AppCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace AutoCadAgentPlugin
{
    public sealed class XrefBindIssue
    {
        public XrefBindIssueKind Kind { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Example: kind MissingPath, name "Base", empty path and message "not found" give
        /// "MissingPath: Base - not found"; a blank name shows as "&lt;unknown&gt;".
        /// </summary>
        public override string ToString()
        {
            string label = string.IsNullOrWhiteSpace(Name) ? "<unknown>" : Name;
            string detail = string.IsNullOrWhiteSpace(Path) ? "" : " (" + Path + ")";
            return Kind.ToString() + ": " + label + detail + " - " + Message;
        }
    }
}
