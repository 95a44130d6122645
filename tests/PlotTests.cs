/*
 * Builds a fake plotter setup and a sample drawing, then exercises LegacyPlotEngine and
 * PlotRunner, reaching their non-public static methods by reflection. Plotters writes a .pc3 and
 * its .pmp in the host's compressed PIA form, with three user paper sizes, and points
 * PRINTERCONFIGDIR at that folder. OpenSample saves a drawing with one frame in model space and
 * one on Layout1, opens it in the host, and returns a matching print item for each frame. The
 * tests that plot or look up media call Plotters before opening or starting the host. The plotting
 * tests then check the PDFs and that the current layout and view are restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using AutoCadAgentPlugin;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgent.Tests
{
    /// <summary>Plotting: the legacy engine on a drawing with a model and a layout frame, and the rules PlotRunner rests on.</summary>
    public class PlotTests
    {
        /// <summary>
        /// Canonical names of two of the .pmp's sizes; the media matchers are expected to return
        /// these exact strings.
        /// </summary>
        const string A1Half = "UserDefinedMetric (594.00 x 1261.00毫米)", A3 = "UserDefinedMetric (297.00 x 420.00毫米)";

        /// <summary>A PIA file as the host keeps .pc3/.pmp: header, marker, checksum and lengths, then a zlib stream.</summary>
        static void WritePia(string path, string text)
        {
            // The checksum and the stored length are both taken over these code page 936 bytes, so
            // the Chinese names count at their multi-byte length.
            var raw = Encoding.GetEncoding(936).GetBytes(text);
            var deflated = new MemoryStream();
            using (var d = new DeflateStream(deflated, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            // Adler-32 over the uncompressed bytes: a starts at 1, b at 0, both modulo 65521. For
            // the single byte 0x41, a = 66 and b = 66, giving 0x00420042.
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            var f = new MemoryStream();
            var head = Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec");
            f.Write(head, 0, head.Length);
            // Checksum, uncompressed length and compressed length, each as four bytes in the
            // machine's byte order. The +6 counts the two-byte zlib header and the four-byte
            // trailer written around the deflate data.
            foreach (var v in new[] { adler, (uint)raw.Length, (uint)deflated.Length + 6 }) f.Write(BitConverter.GetBytes(v), 0, 4);
            // DeflateStream writes raw deflate, so the zlib header is added here by hand. 0x78
            // 0xDA marks a 32K window at best compression.
            f.WriteByte(0x78); f.WriteByte(0xDA);
            deflated.WriteTo(f);
            // The zlib trailer holds the Adler-32 big-endian, hence the reversed bytes.
            f.Write(Enumerable.Reverse(BitConverter.GetBytes(adler)).ToArray(), 0, 4);
            File.WriteAllBytes(path, f.ToArray());
        }

        /// <summary>
        /// A size entry holding the canonical name and the localized name; media_description_name
        /// links it to the description entry D{i}.
        /// </summary>
        static string PmpSize(int i, string name, string local, double w, double h)
            => $"   {i}{{\n    caps_type=2\n    name=\"{name}\n    localized_name=\"{local}\n    media_description_name=\"D{i}\n    media_group=15\n   }}\n";
        /// <summary>
        /// The description entry carries the paper bounds with one decimal, so 594 is written as
        /// 594.0.
        /// </summary>
        static string PmpDesc(int i, double w, double h)
            => $"   {i}{{\n    caps_type=2\n    name=\"D{i}\n    media_bounds_urx={w:0.0}\n    media_bounds_ury={h:0.0}\n   }}\n";

        /// <summary>A plotter folder with 批量打印PDF.pc3 bound to its .pmp of three user sizes (one named A4 but not of A4's size).</summary>
        static string Plotters()
        {
            // Each call gets a fresh folder, so a test never sees another test's plotter files.
            var dir = Path.Combine(HostRun.TempDir(), "Plotters");
            Directory.CreateDirectory(dir);
            var pmp = Path.Combine(dir, "批量打印PDF.pmp");
            // Index 2 is localized as "A4" but measures 250 x 300. The locale-name test relies on
            // that mismatch.
            WritePia(pmp, "udm{\n media{\n  size{\n" + PmpSize(0, A1Half, "A1+0.5", 594, 1261) + PmpSize(1, A3, "A3", 297, 420)
                + PmpSize(2, "UserDefinedMetric (250.00 x 300.00毫米)", "A4", 250, 300) + "  }\n  description{\n" + PmpDesc(0, 594, 1261) + PmpDesc(1, 297, 420) + PmpDesc(2, 250, 300) + "  }\n }\n}\n");
            // The .pc3 names its .pmp both by full path and by file name.
            WritePia(Path.Combine(dir, "批量打印PDF.pc3"), "meta{\n user_defined_model_pathname=\"" + pmp + "\n user_defined_model_basename=\"批量打印PDF.pmp\n}\n");
            // Lets plot settings find 批量打印PDF.pc3 by its bare name, as the locale-name test does.
            CoreApp.SetSystemVariable("PRINTERCONFIGDIR", dir);
            return dir;
        }

        /// <summary>A frame: border (a block on the frame layer, which doesn't plot), inner border, a title block with its rows and two texts.</summary>
        static void AddFrame(Transaction tr, ObjectId spaceId, double x, double y, double w, double h, string no)
        {
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
            Polyline Rect(double x0, double y0, double x1, double y1)
            {
                var p = new Polyline { IsClosed = true };
                // Four corners counter-clockwise from (x0, y0), with zero bulge and zero widths.
                foreach (var (px, py) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }) p.AddVertexAt(p.NumberOfVertices, new Point2d(px, py), 0, 0, 0);
                return p;
            }
            // The outer rectangle lives in a block whose coordinates are absolute. A reference
            // inserted at the origin therefore lies exactly on the frame, and its layer keeps it
            // out of the plot.
            var border = new BlockTableRecord { Name = "AI图框-" + no };
            ((BlockTable)tr.GetObject(space.Database.BlockTableId, OpenMode.ForWrite)).Add(border);
            border.AppendEntity(Rect(x, y, x + w, y + h));
            // The inner border is inset 25 on the left and 5 on the other sides, and the title
            // block is 180 x 56 in the bottom-right corner. For the 297-wide frame at the origin,
            // the inner border runs from x 25 to 292 and the title block from x 112 to 292, y 5 to
            // 61.
            var parts = new List<Entity> { new BlockReference(Point3d.Origin, border.ObjectId) { Layer = "AI打印图框_非打印" }, Rect(x + 25, y + 5, x + w - 5, y + h - 5), Rect(x + w - 185, y + 5, x + w - 5, y + 61) };
            // Lines at y+19, y+33 and y+47 split the 56-high title block into four 14-high rows.
            for (int i = 1; i < 4; i++) parts.Add(new Line(new Point3d(x + w - 185, y + 5 + 14 * i, 0), new Point3d(x + w - 5, y + 5 + 14 * i, 0)));
            // The sheet number text, which the plot test finds in the page content as "(S-01) Tj"
            // or "(S-02) Tj".
            parts.Add(new DBText { TextString = no, Position = new Point3d(x + w - 180, y + 9, 0), Height = 5 });
            parts.Add(new DBText { TextString = "Sheet " + no + " general arrangement", Position = new Point3d(x + w - 180, y + 23, 0), Height = 3.5 });
            foreach (var e in parts) { space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
        }

        /// <summary>
        /// Window and frame corners come from one rectangle at scale 1: P0 bottom-left, P1
        /// bottom-right, P3 top-left. Item(..., 1000, 2000, 1261, 594) gives the window (1000,2000)
        /// to (2261,2594).
        /// </summary>
        static PrintItem Item(string name, string sheet, string spaceType, string spaceName, double x, double y, double w, double h)
            => new PrintItem
            {
                OutputFileName = name, SheetSize = sheet, SpaceType = spaceType, SpaceName = spaceName, FrameScale = 1, PrintWidth = w, PrintHeight = h,
                WindowX1 = x, WindowY1 = y, WindowX2 = x + w, WindowY2 = y + h, FrameP0X = x, FrameP0Y = y, FrameP1X = x + w, FrameP1Y = y, FrameP3X = x, FrameP3Y = y + h,
            };

        /// <summary>The sample drawing: an A1+1/2 frame in model space, a portrait A3 frame on Layout1; opened in the host with Layout1 current.</summary>
        static (Autodesk.AutoCAD.ApplicationServices.Document doc, List<PrintItem> items) OpenSample(StringWriter output)
        {
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = "AI打印图框_非打印", IsPlottable = false });
                // A landscape 1261 x 594 frame in model space at (1000, 2000), and a portrait 297
                // x 420 frame at the paper-space origin.
                AddFrame(tr, SymbolUtilityServices.GetBlockModelSpaceId(db), 1000, 2000, 1261, 594, "S-01");
                AddFrame(tr, SymbolUtilityServices.GetBlockPaperSpaceId(db), 0, 0, 297, 420, "S-02");
                tr.Commit();
            }
            var path = Path.Combine(HostRun.TempDir(), "frames.dwg");
            db.SaveAs(path, DwgVersion.Current);
            var doc = Host.Start(output, path);
            // Layout1 is made current so the tests can check that plotting leaves it current.
            LayoutManager.Current.CurrentLayout = "Layout1";
            // The layout item comes first and the model item second. SpaceType "布局" marks a layout
            // and "模型" the model.
            return (doc, new List<PrintItem> { Item("S-02 节点详图", "A3", "布局", "Layout1", 0, 0, 297, 420), Item("S-01 总平面图", "A1+1/2", "模型", "模型", 1000, 2000, 1261, 594) });
        }

        /// <summary>
        /// Finds the first non-public static method with this name. Exceptions thrown inside it
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        static object Call(Type type, string name, params object[] args)
            => type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        static string[] PlotSample(string outDir)
        {
            var plotters = Plotters();
            var (doc, items) = OpenSample(new StringWriter());
            LegacyPlotEngine.BatchPlotLegacy(items, Path.Combine(plotters, "批量打印PDF.pc3"), "acad.ctb", outDir, 0, 0, 0, 0, null);
            // The returned paths follow item order, with the space in each output name turned into
            // an underscore.
            return new[] { Path.Combine(outDir, "S-02_节点详图.pdf"), Path.Combine(outDir, "S-01_总平面图.pdf") };
        }

        [Fact]
        public void LegacyBatchPlotWritesOnePdfPageOfEachFramesSheetAndPutsLayoutAndViewBack()
        {
            var plotters = Plotters();
            var output = new StringWriter();
            var (doc, items) = OpenSample(output);
            var view = doc.Editor.GetCurrentView();
            // A shifted target and a twist, so the test can tell that the view was put back rather
            // than reset.
            view.Target = new Point3d(100, 50, 0); view.ViewTwist = 0.25;
            doc.Editor.SetCurrentView(view);
            var outDir = HostRun.TempDir();

            LegacyPlotEngine.BatchPlotLegacy(items, Path.Combine(plotters, "批量打印PDF.pc3"), "acad.ctb", outDir, 0, 0, 0, 0, null);

            Assert.Contains("成功: 2 | 失败: 0", output.ToString());
            Assert.All(items, i => Assert.Equal("已完成", i.PrintStatus));
            Assert.Equal(new[] { "S-01_总平面图.pdf", "S-02_节点详图.pdf" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            foreach (var (file, w, h) in new[] { ("S-01_总平面图.pdf", 1261.0, 594.0), ("S-02_节点详图.pdf", 297.0, 420.0) })
            {
                var reader = new iTextSharp.text.pdf.PdfReader(Path.Combine(outDir, file));
                Assert.Equal(1, reader.NumberOfPages);
                var size = reader.GetPageSizeWithRotation(1);
                // Millimetres to points: 1261 mm is 1261 × 72 / 25.4 ≈ 3574.5 pt, compared to
                // whole points.
                Assert.Equal(w * 72 / 25.4, size.Width, 0);
                Assert.Equal(h * 72 / 25.4, size.Height, 0);
                // The inner border, the title block and its three rows, and the two texts; not the border on the frame layer.
                var content = Encoding.ASCII.GetString(reader.GetPageContent(1));
                Assert.Equal(5, content.Split('\n').Count(l => l.EndsWith(" S")));
                // The first four characters of the file name are the sheet number drawn as the
                // small title text.
                Assert.Contains("(" + file.Substring(0, 4) + ") Tj", content);
                reader.Close();
            }
            Assert.Equal("Layout1", LayoutManager.Current.CurrentLayout);
            var after = doc.Editor.GetCurrentView();
            Assert.Equal(0.25, after.ViewTwist);
            Assert.Equal(new Point3d(100, 50, 0), after.Target);
        }

        [Fact]
        public void ModelFrameEdgeJustShortOfAFullTurnGivesNoTwist()
        {
            var angle = typeof(PrintItem).Assembly.GetType("AutoCadAgentPlugin.PlotViewNormalizer").GetMethod("GetFrameAngle", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new PrintItem { SpaceType = "模型", FrameP1X = 1000, FrameP1Y = 1, FrameP3Y = 594 } });
            Assert.Equal(0.0, angle);
        }

        [Fact]
        public void MergeJoinsThePlottedPagesInOrder()
        {
            var pages = PlotSample(HostRun.TempDir());
            var merged = Path.Combine(HostRun.TempDir(), "out", "合并.pdf");

            // A path that doesn't exist is added at the end. The merged file still has two pages,
            // and its "out" folder doesn't exist before the call.
            Call(typeof(PlotRunner), "MergePdfFiles", pages.Concat(new[] { "missing.pdf" }).ToList(), merged);

            var reader = new iTextSharp.text.pdf.PdfReader(merged);
            Assert.Equal(2, reader.NumberOfPages);
            // Page 1 is the portrait A3 and page 2 the landscape model sheet, so the pages keep
            // their input order.
            Assert.True(reader.GetPageSizeWithRotation(1).Height > reader.GetPageSizeWithRotation(1).Width);
            Assert.True(reader.GetPageSizeWithRotation(2).Width > reader.GetPageSizeWithRotation(2).Height);
            reader.Close();
        }

        [Fact]
        public void BatchPlotStopsAtTheIntegrityCheckBeforeTouchingAnything()
        {
            Plotters();
            var (doc, items) = OpenSample(new StringWriter());
            var outDir = Path.Combine(HostRun.TempDir(), "pdf");

            // The check's method also opens a WPF message box, which cannot load here, so the call fails at the check.
            var ex = Assert.Throws<FileNotFoundException>(() => PlotRunner.BatchPlot(items, "批量打印PDF.pc3", "", outDir, 0, 0, 0, 0, true, "", true, null));
            Assert.Contains("PresentationFramework", ex.Message);

            // The output folder was not created, the layout did not change and every status is
            // still the initial one.
            Assert.False(Directory.Exists(outDir));
            Assert.Equal("Layout1", LayoutManager.Current.CurrentLayout);
            Assert.All(items, i => Assert.Equal("待打印", i.PrintStatus));
        }

        [Fact]
        public void RunnerMatchesPc3UserSizesExactlyThenTurnedThenSmallestThatHolds()
        {
            var plotters = Plotters();
            var doc = Host.Start(new StringWriter());
            // Sizes are read from the .pc3 through its linked .pmp and keyed by canonical name.
            var sizes = (Dictionary<string, (double, double)>)Call(typeof(PlotRunner), "GetCustomPaperSizesFromPC3", Path.Combine(plotters, "批量打印PDF.pc3"), doc.Editor);
            Assert.Equal(3, sizes.Count);
            Assert.All(sizes.Keys, k => Assert.StartsWith("UserDefinedMetric", k));

            string Match(double w, double h, out string layer)
            {
                // The last slot receives the out parameter, which reflection writes back into this
                // array. The seventh slot passes whether the sheet is landscape.
                var args = new object[] { "", null, null, new List<string>(), w, h, w >= h, doc.Editor, sizes, null };
                var r = (string)Call(typeof(PlotRunner), "FindMatchingMedia", args);
                layer = (string)args[9];
                return r;
            }
            Assert.Equal(A3, Match(297, 420, out var l1)); Assert.Equal("L1", l1);
            // 422 x 298 is A3 turned and about 2 mm over; 500 x 300 has no close match, so the
            // smallest size that holds it wins, which is 594 x 1261 turned. Nothing holds 700 x
            // 1300, because 1261 is short of 1300.
            Assert.Equal(A3, Match(422, 298, out _));
            Assert.Equal(A1Half, Match(500, 300, out _));
            Assert.Equal("", Match(700, 1300, out _));
        }

        [Fact]
        public void LegacyLocaleNameHitIsRefusedWhenItsSizeIsNotTheSheets()
        {
            Plotters();
            var doc = Host.Start(new StringWriter());
            var ps = new PlotSettings(true);
            var psv = PlotSettingsValidator.Current;
            // Found by bare name through the PRINTERCONFIGDIR set in Plotters.
            psv.SetPlotConfigurationName(ps, "批量打印PDF.pc3", null);
            var media = psv.GetCanonicalMediaNameList(ps).Cast<string>().ToList();

            Assert.Equal(A3, Call(typeof(LegacyPlotEngine), "FindMatchingMedia", "A3", psv, ps, media, doc.Editor));
            // The localized name "A4" hits the 250 x 300 entry, but its size is not the 210 x 297
            // of ISO A4, so no media is returned.
            Assert.Equal("", Call(typeof(LegacyPlotEngine), "FindMatchingMedia", "A4", psv, ps, media, doc.Editor));
        }

        [Fact]
        public void ItemsGoBySpaceStartingWithThePreferredLayout()
        {
            PrintItem P(string type, string space) => new PrintItem { SpaceType = type, SpaceName = space };
            var a = P("布局", "L1"); var b = P("模型", "模型"); var c = P("布局", "L1"); var d = P("布局", "L2");

            // Null entries are dropped. The preferred layout L2 comes first, then the other
            // layouts in list order, and model space last.
            var order = ((IEnumerable<PrintItem>)Call(typeof(PlotRunner), "EnumerateItemsBySpace", new List<PrintItem> { a, b, null, c, d }, "L2")).ToList();

            Assert.Equal(new[] { d, a, c, b }, order);
        }
    }
}
