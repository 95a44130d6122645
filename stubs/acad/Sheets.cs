// Stand-in for the CAD host's parts that the sheet frame and region services call, written from
// those callers; not the maker's code: the RECTANG command (two corners, a closed polyline in the
// current space), polyline vertex widths, and a session that takes prompt answers from a reader
// for services called in-process. (A block definition's xref flags are in Xref.cs.)
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD
{
    public static partial class Host
    {
        /// <summary>A fresh session whose prompts read their answers from the given reader.</summary>
        public static Document Start(TextWriter output, string drawing, TextReader answers)
        {
            var doc = Start(output, drawing);
            _source = answers;
            return doc;
        }

        /// <summary>Draws a closed rectangle from two corners (in the UCS) on the current layer of the current space; false when cancelled.</summary>
        [HostCommand("RECTANG")]
        static bool Rectang(Document doc)
        {
            var ed = doc.Editor;
            var first = ed.GetPoint(new PromptPointOptions("\n指定第一个角点:"));
            if (first.Status != PromptStatus.OK) return false;
            var other = ed.GetCorner(new PromptCornerOptions("\n指定另一个角点:", first.Value));
            if (other.Status != PromptStatus.OK) return false;
            var a = first.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var b = other.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                pl.AddVertexAt(0, new Point2d(a.X, a.Y), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(b.X, a.Y), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(b.X, b.Y), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(a.X, b.Y), 0, 0, 0);
                pl.Closed = true;
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
            return true;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline
    {
        public double GetStartWidthAt(int index) => ConstantWidth;
        public double GetEndWidthAt(int index) => ConstantWidth;
    }
}
