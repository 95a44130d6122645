// Stand-in for the CAD host's UNDO command, as far as the project's files use it (Mark and Back),
// written from its callers; not the maker's code. A mark keeps the whole drawing as it is; Back
// puts the drawing back to the last mark and drops it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD
{
    public static partial class Host
    {
        static readonly ConditionalWeakTable<Document, Stack<string>> UndoMarks = new ConditionalWeakTable<Document, Stack<string>>();

        [HostCommand("UNDO")]
        static void Undo(Document doc)
        {
            var marks = UndoMarks.GetOrCreateValue(doc);
            var option = (NextInput() ?? "").Trim().TrimStart('_').ToUpperInvariant();
            if (option == "M" || option == "MARK") marks.Push(DwgFile.SnapshotObjects(doc.Database));
            else if (option == "B" || option == "BACK")
            {
                if (marks.Count == 0) { Write("\n未找到标记。"); return; }
                DwgFile.RestoreObjects(doc.Database, marks.Pop());
            }
            else Write($"\n此处只有 标记(M)/后退(B) 选项: {option}");
        }
    }
}
