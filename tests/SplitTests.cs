/*
 * Drives the drawing split's private steps by reflection on drawings built inside each test. The
 * steps covered are model frames written to their own files, a layout frame trimmed to what lies
 * in it, xref copies relinked beside the output, and safe output names. Call finds a private
 * static DrawingSplitService method by name and argument count and rethrows what it throws. Space
 * reads a saved file without a document to list a block's entities, and Frame turns three corners
 * into the PrintItem the split consumes. The model test builds the private split session without
 * its constructor, setting only the working document and an identity UCS.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCadAgentPlugin;
using Xunit;

namespace AutoCadAgent.Tests
{
    /// <summary>
    /// The drawing split's steps that need no window, called as the split calls them. The split
    /// itself opens its working copy through MultiFileOpenDialog's font logic (WPF), so here the
    /// host opens that copy and hands it to the split's session.
    /// </summary>
    public class SplitTests
    {
        static object Call(string name, params object[] args)
        {
            // Methods are matched on name and parameter count only, so two overloads with the same
            // count would make Single throw.
            var method = typeof(DrawingSplitService).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        static Entity[] Space(string path, string block)
        {
            // A side database with no document, so it lists what the saved file holds and not what
            // an open drawing holds.
            using var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return ((BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        }

        static PrintItem Frame(int index, string space, ObjectId block, Point3d p0, Point3d p1, Point3d p3)
        {
            // The fourth corner completes the parallelogram as p1 + (p3 - p0). For the 45° frame
            // below, p1 ≈ (1296.98, 296.98) and p3 ≈ (789.99, 210.01) give p2 ≈ (1086.97, 506.99).
            var p2 = p1 + (p3 - p0);
            // The print window is the axis-aligned box around all four corners; for the rotated
            // frame that is about x 789.99 to 1296.98 and y 0 to 506.99.
            var xs = new[] { p0.X, p1.X, p2.X, p3.X }; var ys = new[] { p0.Y, p1.Y, p2.Y, p3.Y };
            return new PrintItem
            {
                Index = index, SpaceType = space == "Model" ? "Model" : "Layout", SpaceName = space, BlockHandle = block.Handle.ToString(),
                FrameP0X = p0.X, FrameP0Y = p0.Y, FrameP1X = p1.X, FrameP1Y = p1.Y, FrameP3X = p3.X, FrameP3Y = p3.Y,
                WindowX1 = xs.Min(), WindowY1 = ys.Min(), WindowX2 = xs.Max(), WindowY2 = ys.Max(),
            };
        }

        /// <summary>Appends a frame outline block (420×297) reference, rotated by the angle, to the space.</summary>
        static ObjectId AddFrame(Transaction tr, Database db, BlockTableRecord space, Point3d at, double angle)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // The definition is made once per database: a 420 by 297 closed outline with its
            // corner at the block origin, which later calls reuse.
            if (!bt.Has("AI图框-A3"))
            {
                var def = new BlockTableRecord { Name = "AI图框-A3" };
                bt.Add(def);
                var rect = new Polyline { Closed = true };
                foreach (var (x, y) in new[] { (0, 0), (420, 0), (420, 297), (0, 297) }) rect.AddVertexAt(rect.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
                def.AppendEntity(rect);
            }
            // The rotation is in radians about the insertion point.
            return space.AppendEntity(new BlockReference(at, bt["AI图框-A3"]) { Rotation = angle });
        }

        [Fact]
        public void ModelFramesGoToTheirOwnFilesWithXrefCopiesRelinkedRelative()
        {
            var dir = HostRun.TempDir();
            // The xref lives in a subfolder of the source folder. Attached at the origin, its line
            // from (100,100) to (150,150) falls inside frame1.
            var xrefPath = Path.Combine(dir, "src", "xrefs", "base.dwg");
            Directory.CreateDirectory(Path.GetDirectoryName(xrefPath));
            using (var x = new Database(true, true))
            {
                using (var tr = x.TransactionManager.StartTransaction())
                {
                    ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(x), OpenMode.ForWrite)).AppendEntity(new Line(new Point3d(100, 100, 0), new Point3d(150, 150, 0)));
                    tr.Commit();
                }
                x.SaveAs(xrefPath, DwgVersion.Current);
            }
            var source = Path.Combine(dir, "src", "plan.dwg");
            ObjectId frame1, frame2;
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    frame1 = AddFrame(tr, db, ms, Point3d.Origin, 0);
                    // The second frame sits at (1000,0) turned 45°, so its window box is larger
                    // than its outline.
                    frame2 = AddFrame(tr, db, ms, new Point3d(1000, 0, 0), Math.PI / 4);
                    // This line lies inside frame1 only.
                    ms.AppendEntity(new Line(new Point3d(10, 10, 0), new Point3d(100, 10, 0)));
                    var xref = new BlockTableRecord { Name = "base", PathName = xrefPath };
                    ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(xref);
                    ms.AppendEntity(new BlockReference(Point3d.Origin, xref.ObjectId));
                    ms.AppendEntity(new Circle(new Point3d(1000, 300, 0), Vector3d.ZAxis, 5));   // inside the rotated frame
                    // In the rotated frame's axes, (1250,30) is 197.99 along and -155.56 across,
                    // so it lies outside the outline even though the window box holds it.
                    ms.AppendEntity(new Circle(new Point3d(1250, 30, 0), Vector3d.ZAxis, 2));    // inside its bounds only
                    tr.Commit();
                }
                db.SaveAs(source, DwgVersion.Current);
            }
            var doc = Host.Start(new StringWriter(), source);
            // GetUninitializedObject skips the constructor, so only the two fields set here have
            // values. The identity UCS keeps the frame corners in world coordinates.
            var session = FormatterServices.GetUninitializedObject(typeof(DrawingSplitService).GetNestedType("ModelSplitSession", BindingFlags.NonPublic));
            session.GetType().GetField("_tempDoc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, doc);
            session.GetType().GetField("_sourceUcs", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, Matrix3d.Identity);
            // One xref context, built from the source database, is shared by every Split call
            // below.
            var context = Call("CreateSplitXrefContext", doc.Database);
            var outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            string Split(PrintItem frame)
            {
                // As SplitDocumentByFrames and SplitOneModelFrameByCommand do, short of their font step (a WPF window's).
                var path = (string)Call("EnsureUniquePath", Path.Combine(outDir, Call("BuildSplitFileBaseName", frame) + ".dwg"));
                // Split is invoked through MethodInfo.Invoke rather than Call, so its failures
                // arrive wrapped in TargetInvocationException.
                session.GetType().GetMethod("Split").Invoke(session, new object[] { frame, path });
                // Relinks the output's xrefs, with outDir as the base folder and plan as the
                // source name.
                Call("ProcessOutputXrefsAndRestoreLayers", path, outDir, "plan", context, true);
                return path;
            }

            // Both frames get one output name; the second is written beside the first, not over it.
            var item1 = Frame(1, "Model", frame1, Point3d.Origin, new Point3d(420, 0, 0), new Point3d(0, 297, 0));
            double c = Math.Cos(Math.PI / 4), s = Math.Sin(Math.PI / 4);
            var item2 = Frame(2, "Model", frame2, new Point3d(1000, 0, 0), new Point3d(1000 + 420 * c, 420 * s, 0), new Point3d(1000 - 297 * s, 297 * c, 0));
            // Both items get the same name, so EnsureUniquePath turns the second into A3_1.dwg.
            item1.OutputFileName = item2.OutputFileName = "A3";
            var out1 = Split(item1);
            var out2 = Split(item2);
            Assert.Equal(new[] { "A3.dwg", "A3_1.dwg" }, new[] { Path.GetFileName(out1), Path.GetFileName(out2) });
            // A frame at (5000,0) covers empty space, and the split is expected to raise.
            var empty = Assert.Throws<TargetInvocationException>(() => Split(Frame(3, "Model", ObjectId.Null, new Point3d(5000, 0, 0), new Point3d(5420, 0, 0), new Point3d(5000, 297, 0))));

            Assert.Equal("No objects selected in frame range.", empty.InnerException.Message);
            var first = Space(out1, BlockTableRecord.ModelSpace);
            // Ordinal ordering puts upper-case names before lower-case, hence AI图框-A3, Line, base;
            // the circles and the rotated frame stay out.
            Assert.Equal(new[] { "AI图框-A3", "Line", "base" }, first.Select(e => e is BlockReference b ? b.Name : e.GetType().Name).OrderBy(n => n, StringComparer.Ordinal));
            var second = Space(out2, BlockTableRecord.ModelSpace);
            // Only the radius-5 circle inside the rotated outline comes along; the radius-2
            // circle, which is inside the box only, does not.
            Assert.Equal(5, Assert.Single(second.OfType<Circle>()).Radius);
            // The line at y 10 belongs to frame1 alone.
            Assert.DoesNotContain(second, e => e is Line);
            // The working drawing is back as it was after each frame's WBLOCK.
            Assert.Equal(6, ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Count());
            // The xref is copied beside the output and its path written relative to the output folder.
            Assert.True(File.Exists(Path.Combine(outDir, "plan参照底图", "base.dwg")));
            // The output is reopened from disk to read the xref path stored in it.
            using var o = new Database(false, true);
            o.ReadDwgFile(out1, FileOpenMode.OpenForReadAndAllShare, true, "");
            using var otr = o.TransactionManager.StartTransaction();
            var bt = (BlockTable)otr.GetObject(o.BlockTableId, OpenMode.ForRead);
            // The stored path is relative, so it resolves against outDir to the copy checked just
            // above.
            Assert.Equal(Path.Combine("plan参照底图", "base.dwg"), ((BlockTableRecord)otr.GetObject(bt["base"], OpenMode.ForRead)).PathName);
        }

        [Fact]
        public void LayoutFrameKeepsOnlyWhatLiesInItsFrame()
        {
            var dir = HostRun.TempDir();
            var source = Path.Combine(dir, "sheet.dwg");
            ObjectId frame;
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ps = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockPaperSpaceId(db), OpenMode.ForWrite);
                    // The 420 by 297 frame is placed at the origin in paper space.
                    frame = AddFrame(tr, db, ps, Point3d.Origin, 0);
                    ps.AppendEntity(new Viewport { CenterPoint = new Point3d(200, 150, 0), Width = 300, Height = 200, ViewHeight = 2000 });
                    // At x 600 this circle lies past the frame's right edge at 420, so the output
                    // must not keep it.
                    ps.AppendEntity(new Circle(new Point3d(600, 100, 0), Vector3d.ZAxis, 20));
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Model-space content that the trim is expected to leave in place.
                    ms.AppendEntity(new Line(new Point3d(5000, 0, 0), new Point3d(6000, 0, 0)));
                    tr.Commit();
                }
                db.SaveAs(source, DwgVersion.Current);
            }
            var doc = Host.Start(new StringWriter(), source);
            // An edit not yet saved goes into the output too.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockPaperSpaceId(doc.Database), OpenMode.ForWrite)).AppendEntity(new Circle(new Point3d(100, 100, 0), Vector3d.ZAxis, 10));
                // The circle is committed only in the open document; the source file on disk never
                // gets it.
                tr.Commit();
            }
            var output = Path.Combine(dir, "out", "A-01.dwg");
            Directory.CreateDirectory(Path.GetDirectoryName(output));

            // As SplitOneLayoutFrame does, short of its font step (a WPF window's).
            Call("CreateLayoutOutputCopy", doc, output);
            // Trimming works on the written output file, using the frame's corners and window.
            Call("TrimLayoutOutput", output, Frame(1, "Layout1", frame, Point3d.Origin, new Point3d(420, 0, 0), new Point3d(0, 297, 0)));

            var paper = Space(output, BlockTableRecord.PaperSpace);
            // Kept are the frame reference, the unsaved circle at (100,100) and the viewport; the
            // circle at (600,100) is dropped.
            Assert.Equal(new[] { "BlockReference", "Circle", "Viewport" }, paper.Select(e => e.GetType().Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Single(Space(output, BlockTableRecord.ModelSpace));
            // The source on disk still holds its three paper-space entities, untouched by the
            // trim.
            Assert.Equal(3, Space(source, BlockTableRecord.PaperSpace).Length);
        }

        [Fact]
        public void XrefsOfOneFileNameInTwoFoldersKeepTheirOwnCopies()
        {
            var dir = HostRun.TempDir();
            var source = Path.Combine(dir, "src", "plan.dwg");
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Two xrefs whose files are both named base.dwg, told apart by folder and by a
                    // circle of radius 1 or 2.
                    foreach (var (folder, radius) in new[] { ("a", 1), ("b", 2) })
                    {
                        var path = Path.Combine(dir, "src", folder, "base.dwg");
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var x = new Database(true, true))
                        {
                            using (var xtr = x.TransactionManager.StartTransaction())
                            {
                                ((BlockTableRecord)xtr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(x), OpenMode.ForWrite)).AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, radius));
                                xtr.Commit();
                            }
                            x.SaveAs(path, DwgVersion.Current);
                        }
                        // Each xref block is named after its folder.
                        var xref = new BlockTableRecord { Name = folder, PathName = path };
                        ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(xref);
                        ms.AppendEntity(new BlockReference(Point3d.Origin, xref.ObjectId));
                    }
                    tr.Commit();
                }
                db.SaveAs(source, DwgVersion.Current);
            }
            var doc = Host.Start(new StringWriter(), source);
            var outDir = Path.Combine(dir, "out");
            var output = Path.Combine(outDir, "A-01.dwg");
            Directory.CreateDirectory(outDir);
            // The output starts as a plain copy of the source, so both xrefs are in it to be
            // processed.
            File.Copy(source, output);

            Call("ProcessOutputXrefsAndRestoreLayers", output, outDir, "plan", Call("CreateSplitXrefContext", doc.Database), false);

            using var o = new Database(false, true);
            o.ReadDwgFile(output, FileOpenMode.OpenForReadAndAllShare, true, "");
            using var otr = o.TransactionManager.StartTransaction();
            var bt = (BlockTable)otr.GetObject(o.BlockTableId, OpenMode.ForRead);
            foreach (var (name, radius) in new[] { ("a", 1), ("b", 2) })
            {
                // Each stored path is resolved against outDir; if one copy had overwritten the
                // other, one radius check would fail.
                var copy = Path.Combine(outDir, ((BlockTableRecord)otr.GetObject(bt[name], OpenMode.ForRead)).PathName);
                Assert.Equal(radius, Assert.Single(Space(copy, BlockTableRecord.ModelSpace).OfType<Circle>()).Radius);
            }
        }

        [Fact]
        public void OutputNamesAreMadeSafeAndFallBackToTheIndex()
        {
            // The slash becomes an underscore, and the trailing dot and space are trimmed.
            Assert.Equal("A_B", Call("BuildSplitFileBaseName", new PrintItem { Index = 2, OutputFileName = "A/B. " }));
            // A name made only of dots leaves nothing, so the index is used.
            Assert.Equal("3", Call("BuildSplitFileBaseName", new PrintItem { Index = 3, OutputFileName = "..." }));
            // No name at all also falls back to the index.
            Assert.Equal("7", Call("BuildSplitFileBaseName", new PrintItem { Index = 7 }));
        }
    }
}
