/*
 * Tests for binding external references, run against real drawing files written to a temporary
 * folder. Each test uses the static helpers to save a host drawing that attaches other drawings,
 * then drives the plugin, either through the AIBT_XREF_BIND command with scripted dialog answers
 * or by calling XrefBindService directly. Results are checked by reading the saved files back and
 * looking for xref block definitions, block contents and renamed layers. The source host file is
 * reread in several tests to show that binding leaves it untouched.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCadAgentPlugin;
using Xunit;

namespace AutoCadAgent.Tests
{
    public class XrefBindTests
    {
        /// <summary>A saved sample drawing: model space filled by the caller.</summary>
        static string Drawing(string path, Action<Database, BlockTableRecord> fill = null)
        {
            // The two true flags build a default drawing, so model space and the standard tables
            // exist before fill runs; with no fill the saved file is an empty drawing.
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    fill?.Invoke(db, (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite));
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>Attaches (or overlays) the drawing at path as an xref named name, with one reference to it.</summary>
        static void Attach(Database db, BlockTableRecord space, string name, string path, bool overlay = false, bool unloaded = false)
        {
            // The overlay and unloaded flags are set on the definition itself, so CollectXrefs can
            // read them back without the referenced file.
            var xref = new BlockTableRecord { Name = name, PathName = path, IsFromOverlayReference = overlay, IsUnloaded = unloaded };
            ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite)).Add(xref);
            // Adds one insert of the new definition; the point is arbitrary and no test checks it.
            space.AppendEntity(new BlockReference(new Point3d(100, 0, 0), xref.ObjectId));
        }

        /// <summary>b.dwg: a line on layer Walls.</summary>
        static string Walls(string dir) => Drawing(Path.Combine(dir, "b.dwg"), (db, ms) =>
        {
            ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForWrite)).Add(new LayerTableRecord { Name = "Walls" });
            ms.AppendEntity(new Line(Point3d.Origin, new Point3d(10, 0, 0)) { Layer = "Walls" });
        });

        static Database Read(string path)
        {
            // Unlike Drawing, this starts an empty database that ReadDwgFile fills from disk; the
            // caller owns and disposes it.
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileShare.Read, true, "");
            return db;
        }

        static BlockTableRecord Block(Database db, string name) => (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[name].GetObject(OpenMode.ForRead);

        /// <summary>
        /// True if any block definition still comes from an external file, which is how tests tell
        /// a bound drawing from an unbound one.
        /// </summary>
        static bool HasXref(Database db) => ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Any(id => ((BlockTableRecord)id.GetObject(OpenMode.ForRead)).IsFromExternalReference);

        [Fact]
        public void BindCommandSavesBoundCopyUnderSuggestedName()
        {
            var dir = HostRun.TempDir();
            Walls(dir);
            // The xref path is relative (b.dwg), which is why the summary below counts one
            // repaired path.
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => Attach(db, ms, "B", "b.dwg"));

            string output;
            // Supplies two Accept answers, matching the two dialog titles the test then expects:
            // the bind-and-save-as prompt and the completion notice.
            using (var person = new DialogAnswers(DialogAnswers.Accept, DialogAnswers.Accept))
            {
                output = HostRun.RunWithPlugin("AIBT_XREF_BIND\n", host);
                Assert.Equal(new[] { "绑定全部外部参照并另存为", "外部参照绑定完成" }, person.Titles);
            }

            // The bound copy goes beside the host, under the host's base name plus a fixed suffix.
            var saved = Path.Combine(dir, "a_绑定外参.dwg");
            Assert.Contains("外部参照绑定完成：发现 1 个，修复路径 1 个，绑定 1 个，已另存为 " + saved, output);
            using (var db = Read(saved))
            {
                Assert.False(HasXref(db));
                var line = Assert.IsType<Line>(Assert.Single(Block(db, "B").Cast<ObjectId>()).GetObject(OpenMode.ForRead));
                // Binding, unlike inserting, keeps xref layers apart by prefixing them with the
                // xref name and $0$, so Walls becomes B$0$Walls.
                Assert.Equal("B$0$Walls", line.Layer);
            }
            // The host on disk still holds its xref, so only the copy was bound.
            using (var db = Read(host)) Assert.True(HasXref(db));
        }

        [Fact]
        public void BindCommandWithMissingFileNamesItAndSavesNothing()
        {
            var dir = HostRun.TempDir();
            Walls(dir);
            var missing = Path.Combine(dir, "gone", "m.dwg");
            // B can be found, but M points into a folder that does not exist.
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => { Attach(db, ms, "B", "b.dwg"); Attach(db, ms, "M", missing); });

            string output;
            // Three answers for three dialogs; the middle one declines the offer to fix M's path.
            using (var person = new DialogAnswers(DialogAnswers.Accept, DialogAnswers.Press("No"), DialogAnswers.Accept))
            {
                output = HostRun.RunWithPlugin("AIBT_XREF_BIND\n", host);
                Assert.Equal(new[] { "绑定全部外部参照并另存为", "修复外部参照路径", "外部参照绑定未完成" }, person.Titles);
            }

            // The missing xref is listed by kind, name and full path, and with one file unresolved
            // no output copy is written.
            Assert.Contains(" - FileNotFound: M (" + missing + ") - 外部参照文件不存在。", output);
            Assert.False(File.Exists(Path.Combine(dir, "a_绑定外参.dwg")));
        }

        [Fact]
        public void BindOpenDocumentInPlaceLeavesTheFile()
        {
            var dir = HostRun.TempDir();
            Walls(dir);
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => Attach(db, ms, "B", Path.Combine(dir, "b.dwg")));
            var doc = Host.Start(TextWriter.Null, host);

            // A null output path with save-as off binds inside the open database.
            var result = XrefBindService.BindOpenDocument(doc, null, false);

            Assert.True(result.Success, result.Summary);
            // With no save-as target the result's output path is the document's own file.
            Assert.Equal(host, result.OutputPath);
            Assert.False(HasXref(doc.Database));
            Assert.Single(Block(doc.Database, "B").Cast<ObjectId>());
            // The file on disk still has its xref because nothing was saved.
            using (var db = Read(host)) Assert.True(HasXref(db));
        }

        [Fact]
        public void BindOpenDocumentSaveAsWritesCopyAndKeepsDocumentName()
        {
            var dir = HostRun.TempDir();
            Walls(dir);
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => Attach(db, ms, "B", Path.Combine(dir, "b.dwg")));
            var doc = Host.Start(TextWriter.Null, host);
            // The out folder is not created by the test before the call.
            var copy = Path.Combine(dir, "out", "bound.dwg");

            var result = XrefBindService.BindOpenDocument(doc, copy, true);

            Assert.True(result.Success, result.Summary);
            // Saving a copy must not rename the open document.
            Assert.Equal(host, doc.Database.Filename);
            using (var db = Read(copy)) { Assert.False(HasXref(db)); Assert.Single(Block(db, "B").Cast<ObjectId>()); }
            using (var db = Read(host)) Assert.True(HasXref(db));
        }

        [Fact]
        public void CollectXrefsTellsNestedOverlayAndUnloaded()
        {
            var dir = HostRun.TempDir();
            Drawing(Path.Combine(dir, "c.dwg"), (db, ms) => ms.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 5)));
            Drawing(Path.Combine(dir, "b.dwg"), (db, ms) => Attach(db, ms, "C", "c.dwg"));
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) =>
            {
                Attach(db, ms, "B", "b.dwg");
                Attach(db, ms, "O", "c.dwg", overlay: true);
                Attach(db, ms, "U", "c.dwg", unloaded: true);
            });
            using var a = Read(host);
            // Resolving first loads B's own reference to c.dwg, so the nested entry B|C can appear
            // in the list.
            a.ResolveXrefs(true, false);

            var xrefs = XrefBindService.CollectXrefs(a);

            // Order is B, then its nested C named parent|child, then O and U; a nested entry's
            // name includes its parent's name.
            Assert.Equal(new[] { "B", "B|C", "O", "U" }, xrefs.Select(x => x.Name));
            Assert.Equal(new[] { false, true, false, false }, xrefs.Select(x => x.IsNested));
            Assert.Equal(new[] { false, false, true, false }, xrefs.Select(x => x.IsOverlay));
            // U is reported Unloaded rather than Resolved, even though c.dwg exists.
            Assert.Equal(new[] { "Resolved", "Resolved", "Resolved", "Unloaded" }, xrefs.Select(x => x.StatusText));
            Assert.True(xrefs[3].IsUnloaded);
        }

        [Fact]
        public void OutputOverReferencedFileIsSelfReference()
        {
            var dir = HostRun.TempDir();
            var b = Walls(dir);
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => Attach(db, ms, "B", "b.dwg"));
            // The referenced file's text is kept so the test can show it was not overwritten.
            var before = File.ReadAllText(b);

            // The output path is the referenced drawing b.dwg itself, which must be refused.
            var result = XrefBindService.BindSavedDrawingCopyAndSaveAs(host, b);

            Assert.False(result.Success);
            Assert.Equal(XrefBindIssueKind.SelfReference, Assert.Single(result.Issues).Kind);
            Assert.Equal(before, File.ReadAllText(b));

            // The open drawing saved as its reference is refused the same way.
            result = XrefBindService.BindOpenDocument(Host.Start(TextWriter.Null, host), b, true);

            Assert.Equal(XrefBindIssueKind.SelfReference, Assert.Single(result.Issues).Kind);
            Assert.Equal(before, File.ReadAllText(b));
        }

        [Fact]
        public void DrawingReferencingItselfIsReportedNotBound()
        {
            var dir = HostRun.TempDir();
            // A drawing that attaches itself through a relative path.
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) => Attach(db, ms, "SELF", "a.dwg"));
            var output = Path.Combine(dir, "out.dwg");

            var result = XrefBindService.BindSavedDrawingCopyAndSaveAs(host, output);

            var issue = Assert.Single(result.Issues);
            Assert.Equal(XrefBindIssueKind.Unresolved, issue.Kind);
            // The issue carries the full path, not the relative one stored in the attachment.
            Assert.Equal(host, issue.Path);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void BindFailureNamesProxyObjectsAndTheirSoftware()
        {
            var dir = HostRun.TempDir();
            // b.dwg attaches c.dwg, which is never written, so the nested xref B|C cannot bind.
            Drawing(Path.Combine(dir, "b.dwg"), (db, ms) => Attach(db, ms, "C", "c.dwg"));
            var host = Drawing(Path.Combine(dir, "a.dwg"), (db, ms) =>
            {
                Attach(db, ms, "B", "b.dwg");
                // Two proxy entities with the same class and description are added, so the message
                // counts them together as 2.
                for (int i = 0; i < 2; i++) ms.AppendEntity(new ProxyEntity { OriginalClassName = "TDbWall", ApplicationDescription = "TArch wall" });
            });

            var result = XrefBindService.BindSavedDrawingCopyAndSaveAs(host, Path.Combine(dir, "out.dwg"));

            var issue = Assert.Single(result.Issues);
            Assert.Equal(XrefBindIssueKind.BindFailed, issue.Kind);
            // The failure message names the nested xref that failed, and its ending gives the
            // proxy count and likely source.
            Assert.Contains("B|C", issue.Message);
            Assert.EndsWith("；检测到代理对象 2 个，可能来源：天正(TArch wall 2个)", issue.Message);
        }
    }
}
