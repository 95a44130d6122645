/*
 * Enums naming the kinds of problems an external-reference bind can report, and whether to bind
 * into the current drawing or save a copy.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    public enum XrefBindIssueKind
    {
        FileNotFound,
        Unloaded,
        Unresolved,
        CircularReference,
        InvalidPath,
        BindFailed,
        SaveFailed,
        OutputLocked,
        SelfReference,
        ProxyObject
    }

    internal enum XrefBindMode
    {
        BindCurrent,
        SaveAs
    }
}
