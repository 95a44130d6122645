// Stand-in for the CAD host's parts that the drawing split calls, written from those callers; not
// the maker's code: the -WBLOCK command (the selected objects to a new drawing file, erased from
// this one), UNDO Mark/Back (the drawing as it was at the mark), TILEMODE typed as a command,
// objects by handle, the UCS kept with a viewport record, a viewport's clip boundary, the system
// variables the split saves and restores, and the wrapper type the split compares documents and
// records as.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD
{
    public static partial class Host
    {
        /// <summary>
        /// Writes objects to a new drawing file. Answers: the file name; Enter or O (objects) at
        /// the block prompt; the objects, "P" taking the previous (pickfirst) set, Enter ending;
        /// the insertion base point. The objects written are erased from this drawing.
        /// </summary>
        [HostCommand("-WBLOCK")]
        static void WblockObjects(Document doc)
        {
            var ed = doc.Editor;
            var file = ed.GetString(new PromptStringOptions("\n输入文件名:") { AllowSpaces = true });
            if (file.Status != EditorInput.PromptStatus.OK || file.StringResult.Trim('"').Length == 0) return;
            var mode = ed.GetString(new PromptStringOptions("\n输入现有块名或 [块=输出文件(=)/整个图形(*)/对象(O)] <定义新图形>:"));
            if (mode.Status != EditorInput.PromptStatus.OK) return;
            if (!new[] { "", "O", "OBJECTS" }.Contains(mode.StringResult.TrimStart('_').ToUpperInvariant())) { Write("\n无效选项。"); return; }
            var ids = new List<ObjectId>();
            while (true)
            {
                var r = ed.GetString(new PromptStringOptions("\n选择对象:"));
                if (r.Status != EditorInput.PromptStatus.OK) return;
                if (r.StringResult.Length == 0) break;
                if (r.StringResult.TrimStart('_').Equals("P", System.StringComparison.OrdinalIgnoreCase)) ids.AddRange(ed.Implied);
                else Write("\n无效选择。");
            }
            var basePoint = ed.GetPoint(new PromptPointOptions("\n指定插入基点:"));
            if (basePoint.Status != EditorInput.PromptStatus.OK) return;
            var entities = ids.Distinct().Select(i => i.Target as Entity).Where(e => e != null && !e.IsErased).ToList();
            if (entities.Count == 0) { Write("\n未选择对象。"); return; }

            var db = doc.Database;
            using (var output = new Database(true, true))
            {
                var copier = new XrefLoader(db, output, n => n, DuplicateRecordCloning.Ignore);
                var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(output).Target;
                foreach (var e in entities) copier.CopyEntity(e, ms);
                output.SaveAs(file.StringResult.Trim('"'), DwgVersion.Current);
            }
            db.TransactionManager.NoteWrite();
            foreach (var e in entities.Where(e => !e.IsOnLockedLayer())) e.Erase();
            Write($"\n已写出 {entities.Count} 个对象。");
        }

        /// <summary>TILEMODE typed as a command: its new value, Enter keeping it.</summary>
        [HostCommand("TILEMODE")]
        static void TileMode(Document doc)
        {
            var r = doc.Editor.GetInteger(new PromptIntegerOptions($"\n输入 TILEMODE 的新值 <{(doc.Database.TileMode ? 1 : 0)}>:") { AllowNone = true });
            if (r.Status == EditorInput.PromptStatus.OK) ApplicationServices.Core.Application.SetSystemVariable("TILEMODE", r.Value);
        }

        /// <summary>UNDO: M (Mark) keeps the drawing as it is now; B (Back) puts it back as at the last mark and drops that mark.</summary>
        [HostCommand("UNDO")]
        static void Undo(Document doc)
        {
            var r = doc.Editor.GetString(new PromptStringOptions("\n输入要放弃的操作数目或 [自动(A)/控制(C)/开始(BE)/结束(E)/标记(M)/后退(B)] <1>:"));
            if (r.Status != EditorInput.PromptStatus.OK) return;
            var db = doc.Database;
            switch (r.StringResult.TrimStart('_').ToUpperInvariant())
            {
                case "M": case "MARK": db.UndoMarks.Push(DwgFile.SnapshotObjects(db)); break;
                case "B": case "BACK":
                    if (db.UndoMarks.Count == 0) Write("\n没有标记可以后退。");
                    else DwgFile.RestoreObjects(db, db.UndoMarks.Pop());
                    break;
                default: Write("\n此处只支持 标记(M)/后退(B)。"); break;
            }
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The base the host's managed wrappers share; compared by reference here.</summary>
    public abstract partial class DisposableWrapper { }

    public partial class RXObject : DisposableWrapper { }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Document : Runtime.DisposableWrapper { }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        // Defaults of the session variables the split sets in batch mode and puts back afterwards.
        static Application()
        {
            foreach (var kv in new Dictionary<string, object>
            {
                ["ATTDIA"] = (short)1, ["DELOBJ"] = (short)3, ["ISAVEBAK"] = (short)1, ["RECOVERYMODE"] = (short)2, ["PROXYSHOW"] = (short)1,
                ["SAVEFIDELITY"] = (short)1, ["REPORTERROR"] = (short)1, ["QAFLAGS"] = (short)0, ["FONTALT"] = "simplex.shx",
            })
                if (!SessionVariables.ContainsKey(kv.Key)) SessionVariables[kv.Key] = kv.Value;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        /// <summary>Drawings saved by UNDO Mark, the last on top.</summary>
        internal readonly Stack<string> UndoMarks = new Stack<string>();

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => Objects.ContainsKey(objHandle.Value) ? IdOf(objHandle.Value) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eUnknownHandle");
    }

    public partial class ViewportTableRecord
    {
        public Point3d UcsOrigin { get; set; }
        public Vector3d UcsXAxis { get; set; } = Vector3d.XAxis;
        public Vector3d UcsYAxis { get; set; } = Vector3d.YAxis;
        public long UcsH { get; set; }
        public bool UcsSavedWithViewport { get; set; }
        public bool UcsFollowMode { get; set; }

        public void SetUcs(Point3d origin, Vector3d xAxis, Vector3d yAxis) { UcsOrigin = origin; UcsXAxis = xAxis; UcsYAxis = yAxis; UcsH = 0; }

        /// <summary>Takes a named UCS: its axes, and the record itself.</summary>
        public void SetUcs(ObjectId ucsId)
        {
            var ucs = ucsId.Target as UcsTableRecord ?? throw new Runtime.Exception(Runtime.ErrorStatus.WrongObjectType, "eWrongObjectType");
            SetUcs(ucs.Origin, ucs.XAxis, ucs.YAxis);
            UcsH = ucsId.Handle.Value;
        }
    }

    public partial class Viewport
    {
        public bool NonRectClipOn { get; set; }
        public long NonRectClipEntityH { get; set; }
        [JsonIgnore] public ObjectId NonRectClipEntityId { get => Database.IdOf(NonRectClipEntityH); set => NonRectClipEntityH = value.H; }
    }
}
