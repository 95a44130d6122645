/*
 * Exercises the sheet-frame features on drawings built in code and opened in the test host. It
 * covers marking name and number regions on inserted frame blocks, reading text back from those
 * regions, recovering custom paper sizes into a cache and a plotter .pmp file, parsing scales and
 * sheet names, and resolving frame options per mode. Each drawing test builds a DWG with Drawing
 * and opens it with Host.Start fed a scripted input stream. It then finds the frame reference with
 * Frame and its definition with DefinitionOf. Regions are checked twice: as block-space polyline
 * extents, and as paper-unit numbers equal to those extents divided by the frame's scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCadAgentPlugin;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgent.Tests
{
    /// <summary>Sheet frames, their info regions and custom paper sizes, on drawings with inserted AI图框 frames.</summary>
    public class SheetsTests
    {
        /// <summary>
        /// Folder under the host's config home where the first test expects
        /// frame_region_templates.json to be written.
        /// </summary>
        static readonly string SettingsDir = Path.Combine(HostRun.ConfigHome, "AutoCadAgentPlugin");

        /// <summary>A drawing holding frames as the sheet insert makes them (outline at paper size × scale), and texts in model space.</summary>
        static string Drawing(string dir, (string block, double w, double h, double scale, Point3d at)[] frames, params (string text, Point3d at)[] texts)
        {
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var f in frames)
                {
                    // Frames that share a block name share one definition, so the restore test's
                    // two 管线总图 references point at a single outline.
                    var defId = bt.Has(f.block) ? bt[f.block] : bt.Add(new BlockTableRecord { Name = f.block });
                    var def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite);
                    // Geometry is added only while the definition is still empty, so a second
                    // reference never doubles the outline or the label.
                    if (!def.Cast<ObjectId>().Any())
                    {
                        var rect = new Polyline();
                        // The outline spans paper size times scale: an A3 at scale 100 gives a
                        // 42000 by 29700 rectangle with its corner at the block origin.
                        var pts = new[] { new Point2d(0, 0), new Point2d(f.w * f.scale, 0), new Point2d(f.w * f.scale, f.h * f.scale), new Point2d(0, f.h * f.scale) };
                        for (int i = 0; i < 4; i++) rect.AddVertexAt(i, pts[i], 0, 0, 0);
                        rect.Closed = true;
                        def.AppendEntity(rect);
                        // The label sits just above the outline, at 1.05 times its height, so it
                        // stays outside any region drawn inside the frame.
                        def.AppendEntity(new DBText { TextString = f.block, Height = 10 * f.scale, Position = new Point3d(0, f.h * f.scale * 1.05, 0) });
                    }
                    ms.AppendEntity(new BlockReference(f.at, defId));
                }
                // These model-space texts are what region extraction reads later; their positions
                // decide which region, if any, each one falls in.
                foreach (var t in texts) ms.AppendEntity(new DBText { TextString = t.text, Height = 350, Position = t.at });
                tr.Commit();
            }
            var path = Path.Combine(dir, "sample.dwg");
            // The drawing is saved to disk because Host.Start opens it by path.
            db.SaveAs(path, DwgVersion.Current);
            return path;
        }

        static ObjectId Frame(Database db, string block)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // First throws when no reference has this block name; when two do, it returns
            // whichever one model space lists first.
            return ms.Cast<ObjectId>().First(id => tr.GetObject(id, OpenMode.ForRead) is BlockReference br && br.Name == block);
        }

        /// <summary>Extents of the live polylines on a layer inside a block definition or space.</summary>
        static List<Extents3d> Polylines(Database db, ObjectId btrId, string layer)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
            // The layer match is an exact string comparison, so the frame outline and polylines on
            // other layers are left out.
            return btr.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Where(p => p.Layer == layer).Select(p => p.GeometricExtents).ToList();
        }

        static ObjectId DefinitionOf(ObjectId refId)
        {
            using var tr = refId.Database.TransactionManager.StartTransaction();
            // The reference's own database is used, so callers pass no Database.
            return ((BlockReference)tr.GetObject(refId, OpenMode.ForRead)).BlockTableRecord;
        }

        [Fact]
        public void DrawRegionRect_MarksTheNameRegionInTheFrameAndExtractsItsText()
        {
            var dir = HostRun.TempDir();
            var path = Drawing(dir, new[] { ("AI图框-A3-420x297-100", 420.0, 297.0, 100.0, new Point3d(1000, 0, 0)) },
                ("一层 平面图", new Point3d(31000, 2000, 0)), ("JS-01", new Point3d(31000, 800, 0)));
            var output = new StringWriter();
            // The script answers the first corner prompt with *Cancel*, then gives the two corners
            // of the real rectangle in world coordinates.
            var doc = Host.Start(output, path, new StringReader("*Cancel*\n30500,1500\n41000,2800\n"));
            var db = doc.Database;
            var frame = Frame(db, "AI图框-A3-420x297-100");
            var def = DefinitionOf(frame);

            // A cancelled first corner changes nothing.
            Assert.Equal("取点", InfoBlockManager.DrawRegionRect(frame, "Name"));
            Assert.Empty(Polylines(db, def, InfoBlockManager.LayerName_Name));
            Assert.Null(((BlockReference)frame.GetObject(OpenMode.ForRead)).XData);
            // The template cache is keyed by the sheet name parsed from the block name, here A3.
            Assert.Null(FrameRegionTemplateCache.GetTemplate("A3"));

            Assert.Equal("OK: 图名", InfoBlockManager.DrawRegionRect(frame, "Name"));

            var region = Assert.Single(Polylines(db, def, InfoBlockManager.LayerName_Name));
            // The picked corners are moved into block space by the insertion point (1000,0): 30500
            // minus 1000 gives 29500, 41000 minus 1000 gives 40000, and Y stays unchanged.
            Assert.Equal(new Point3d(29500, 1500, 0), region.MinPoint);
            Assert.Equal(new Point3d(40000, 2800, 0), region.MaxPoint);
            var info = SheetInfoStore.GetFromBlockRef(frame);
            // Stored in paper units, block coordinates divided by scale 100: 29500 becomes 295,
            // 1500 becomes 15, 40000 becomes 400 and 2800 becomes 28.
            Assert.Equal(new[] { 295.0, 15, 400, 28 }, info.NameRegion);
            Assert.Equal("A3", info.SheetSize);
            Assert.Equal(100, info.Scale);
            // The same paper-unit numbers are expected in the settings file's A3 template entry.
            var template = JObject.Parse(File.ReadAllText(Path.Combine(SettingsDir, "frame_region_templates.json")))["Templates"].Single(t => (string)t["SheetName"] == "A3");
            Assert.Equal(new[] { 295.0, 15, 400, 28 }, template["NameRegion"].ToObject<double[]>());

            // The text at (31000,2000) lies inside the region and comes back with its inner space
            // removed. JS-01, at y 800, is below the region's bottom of 1500.
            Assert.Equal("一层平面图", InfoBlockManager.ExtractTextFromInfoBlock(frame, "Name"));
            // No number region was drawn, so extraction is expected to yield an empty string
            // rather than throw.
            Assert.Equal("", InfoBlockManager.ExtractTextFromInfoBlock(frame, "Number"));
        }

        [Fact]
        public void DrawRegionRectToSelectedFrame_MovesTheRectangleDrawnByRectangIntoThePickedFrame()
        {
            var dir = HostRun.TempDir();
            var path = Drawing(dir, new[] { ("AI图框-A2-594x420-50", 594.0, 420.0, 50.0, new Point3d(0, 0, 0)) }, ("JS-02", new Point3d(25000, 500, 0)));
            // The script gives two rectangle corners, then the point (0,10000) on the outline's
            // left edge to pick the target frame; that outline is 29700 wide and inserted at the
            // origin.
            var doc = Host.Start(new StringWriter(), path, new StringReader("24500,300\n29000,1200\n0,10000\n"));
            var db = doc.Database;
            var frame = Frame(db, "AI图框-A2-594x420-50");

            // The queued command text is replayed below through Host.Execute, and every assert
            // runs after that replay.
            InfoBlockManager.DrawRegionRectToSelectedFrame("Number");
            foreach (var text in Host.QueuedText) Host.Execute(text);

            // The rectangle drawn in the current space must be gone once it has moved into the
            // frame's definition.
            Assert.Empty(Polylines(db, db.CurrentSpaceId, InfoBlockManager.LayerName_Number));
            var region = Assert.Single(Polylines(db, DefinitionOf(frame), InfoBlockManager.LayerName_Number));
            // The frame is inserted at the origin, so block and world coordinates coincide.
            Assert.Equal(new Point3d(24500, 300, 0), region.MinPoint);
            // Divided by scale 50: 24500 becomes 490, 300 becomes 6, 29000 becomes 580 and 1200
            // becomes 24.
            Assert.Equal(new[] { 490.0, 6, 580, 24 }, SheetInfoStore.GetFromBlockRef(frame).NumberRegion);
            // JS-02 at (25000,500) lies inside the new number region.
            Assert.Equal("JS-02", InfoBlockManager.ExtractTextFromInfoBlock(frame, "Number"));
        }

        /// <summary>A .pmp as the plotter files keep it: a header, then the paper text as a zlib stream written by CadPiaFile.</summary>
        static void WritePmp(string path, string text)
        {
            // The header bytes are written first, and the paper text is then handed to
            // CadPiaFile.WriteText on that same file.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec").Concat(new byte[12]).Concat(new byte[] { 0x78, 0xDA }).ToArray());
            CadPiaFile.WriteText(path, text);
        }

        /// <summary>
        /// A plotter description with one ISO_A4 paper at index 0 in both the size and description
        /// lists. Its model pathname matches the 批量打印PDF.pmp file that the restore test writes.
        /// </summary>
        const string PmpText = "meta{\n user_defined_model_pathname=\"批量打印PDF\n}\nudm{\n media{\n  size_max_x=5000.0\n  size{\n   0{\n    caps_type=2\n    name=\"ISO_A4_(210.00_x_297.00_MM)\n   }\n  }\n  description{\n   0{\n    caps_type=2\n    name=\"ISO_A4\n   }\n  }\n }\n}\n";
        /// <summary>
        /// Expected custom paper name, with width 500 before height 1000 even though the frame
        /// block names 1000x500.
        /// </summary>
        const string Paper = "UserDefinedMetric (500.00 x 1000.00毫米)";

        [Fact]
        public void RestoreAndSync_AddTheDrawingsCustomFrameSizeToTheCacheAndOnceToThePmp()
        {
            var dir = HostRun.TempDir();
            // An A3 frame plus two references of one custom-size frame: only the custom size
            // should be recovered, and only once.
            var path = Drawing(dir, new[]
            {
                ("AI图框-A3-420x297-100", 420.0, 297.0, 100.0, new Point3d(0, 0, 0)),
                ("AI图框-管线总图-1000x500-100", 1000.0, 500.0, 100.0, new Point3d(50000, 0, 0)),
                ("AI图框-管线总图-1000x500-100", 1000.0, 500.0, 100.0, new Point3d(160000, 0, 0)),
            });
            var output = new StringWriter();
            Host.Start(output, path);
            // The .pmp goes into the folder named by the PRINTERDESCDIR system variable.
            var pmp = Path.Combine((string)CoreApp.GetSystemVariable("PRINTERDESCDIR"), "批量打印PDF.pmp");
            WritePmp(pmp, PmpText);

            // The return value counts recovered sizes: the standard A3 is not counted, and the two
            // 管线总图 references count as one.
            Assert.Equal(1, CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(true));
            Assert.Contains("[自定义图幅] 已从当前图纸恢复 1 个自定义图幅纸张", output.ToString());
            var cache = CustomSheetSizeStore.LoadCache();
            var item = Assert.Single(cache.Items);
            // The frame is 1000 wide and 500 high, but the cache stores 500 by 1000, with the
            // shorter side as width.
            Assert.Equal(("管线总图", 500.0, 1000.0), (item.Name, item.Width, item.Height));
            Assert.Equal(new[] { Paper }, cache.ManagedPaperNames);

            var text = CadPiaFile.ReadText(pmp);
            // The existing A4 entry stays, and the new paper takes index 1 after it.
            Assert.Contains("name=\"ISO_A4_(210.00_x_297.00_MM)", text);
            Assert.Contains("   1{\n    caps_type=2\n    name=\"" + Paper + "\n    localized_name=\"管线总图 (500 x 1000毫米)", text);
            // The media bounds take the 500 width, and the printable area is 500 times 1000, which
            // is 500000.
            Assert.Contains("media_bounds_urx=500.0", text);

            // A second sync and a second restore must change nothing: the sync returns an empty
            // collection and the restore recovers zero.
            Assert.Empty(PlotterCustomPaperService.SyncCustomPapers(CustomSheetSizeStore.LoadCache()));
            Assert.Equal(0, CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(true));
            text = CadPiaFile.ReadText(pmp);
            // The paper name still appears exactly once, so repeated runs must not append
            // duplicates.
            Assert.Single(Regex.Matches(text, Regex.Escape("name=\"" + Paper + "\n")));
            Assert.Single(Regex.Matches(text, "printable_area=500000.0"));
        }

        [Fact]
        public void Scale_ComesFromTheBlockName_ElseFromTheFrameOutline()
        {
            // An underscore in the scale suffix reads as a decimal point: 2_5 gives 2.5.
            Assert.Equal(2.5, SheetInfoHelper.GetScaleFromBlockName("AI图框-A1-841x594-2_5"));
            // A name with no scale suffix falls back to 100.
            Assert.Equal(100, SheetInfoHelper.GetScaleFromBlockName("AI图框-A1-841x594"));
            // The sheet name keeps its +0.5 part as written.
            Assert.Equal("A1+0.5", SheetInfoHelper.GetSheetNameFromBlockName("AI图框-A1+0.5-1261x594-100"));

            var db = new Database(true, true);
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Each definition holds just one closed outline of the given size, added to the block
            // table inside a transaction that is never committed.
            BlockTableRecord Def(string name, double w, double h)
            {
                var btr = new BlockTableRecord { Name = name };
                bt.Add(btr);
                var pl = new Polyline();
                var pts = new[] { new Point2d(0, 0), new Point2d(w, 0), new Point2d(w, h), new Point2d(0, h) };
                for (int i = 0; i < 4; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
                pl.Closed = true;
                btr.AppendEntity(pl);
                return btr;
            }
            // A readable scale in the name wins over the outline: 84100 / 841 would give 100, but
            // 250 is returned.
            Assert.Equal(250, SheetInfoHelper.GetScaleFromFrameBlock(Def("AI图框-A1-841x594-250", 84100, 59400), tr));
            // A name without a readable scale: the largest closed outline against the named paper size.
            Assert.Equal(50, SheetInfoHelper.GetScaleFromFrameBlock(Def("AI图框-A1-594x841-1:50", 42050, 29700), tr), 6);
            // For the A1 case above, 42050 / 841 = 50 and 29700 / 594 = 50, even though its name
            // lists 594x841. For this A2, 11880 / 594 = 20 and 8400 / 420 = 20.
            Assert.Equal(20, SheetInfoHelper.GetScaleFromFrameBlock(Def("AI图框-A2-594x420", 11880, 8400), tr), 6);
            // A name with neither a sheet size nor a readable scale gives the fallback of 100.
            Assert.Equal(100, SheetInfoHelper.GetScaleFromFrameBlock(Def("图框", 5000, 3000), tr));
        }

        [Fact]
        public void FrameOptionResolve_MapsPerMode()
        {
            HostRun.TempDir();
            var config = FrameOptionConfigManager.GetConfigPath();
            // Starts without a config file so the built-in tables apply.
            if (File.Exists(config)) File.Delete(config);

            // Default mode trims the input and writes the fraction 1/2 as 0.5.
            var r = FrameOptionConfigManager.Resolve(" A1+1/2 ", FrameOptionConfigManager.ModeDefault);
            Assert.Equal(("A1+0.5", "A1+0.5", false), (r.DisplayValue, r.FileNameValue, r.IsMissing));
            // Resolving does not create the config file.
            Assert.False(File.Exists(config));

            r = FrameOptionConfigManager.Resolve("A1+1/2", FrameOptionConfigManager.ModeZhejiang);
            // The built-in Zhejiang table maps A1+1/2 to A1+2.
            Assert.Equal(("A1+2", "A1+2", false), (r.DisplayValue, r.FileNameValue, r.IsMissing));
            r = FrameOptionConfigManager.Resolve("A1+1/8", FrameOptionConfigManager.ModeZhejiang);
            // A size absent from the table is flagged missing: the display shows the placeholder,
            // while the file-name value keeps the decimal form, with 1/8 written as 0.125.
            Assert.Equal(("未有图幅", "A1+0.125", true), (r.DisplayValue, r.FileNameValue, r.IsMissing));
            r = FrameOptionConfigManager.Resolve("", FrameOptionConfigManager.ModeZhejiang);
            // Empty input counts as missing and gives an empty file-name value.
            Assert.Equal(("未有图幅", "", true), (r.DisplayValue, r.FileNameValue, r.IsMissing));

            // The user's own table, with keys in any case and fractions.
            File.WriteAllText(config, "{\"浙江图幅\":{},\"自定义图幅\":{\"a0+3/4\":\"A0+3/4加长\",\"A2\":\" \"}}");
            // The lower-case fraction key a0+3/4 matches A0+0.75, and the 3/4 in the mapped value
            // is also written as 0.75.
            r = FrameOptionConfigManager.Resolve("A0+0.75", FrameOptionConfigManager.ModeCustom);
            Assert.Equal(("A0+0.75加长", false), (r.FileNameValue, r.IsMissing));
            // A blank mapped value counts as missing.
            Assert.True(FrameOptionConfigManager.Resolve("A2", FrameOptionConfigManager.ModeCustom).IsMissing);
            // The empty Zhejiang table in the file takes the place of the built-in one, so A1+1/2
            // is now missing.
            Assert.True(FrameOptionConfigManager.Resolve("A1+1/2", FrameOptionConfigManager.ModeZhejiang).IsMissing);
        }

        [Fact]
        public void PmpText_DropsPapersNoLongerManagedAndRenumbersTheRest()
        {
            var stale = "UserDefinedMetric (100.00 x 200.00毫米)";
            // Inserts a stale managed paper at size index 1 and swaps the media block's closing
            // for a roll source with an empty size_names list. It also ends the text with a NUL.
            var text = PmpText.Replace("   }\n  }\n  description{", "   }\n   1{\n    caps_type=2\n    name=\"" + stale + "\n   }\n  }\n  description{")
                .Replace(" }\n}\n", "  source{\n   Roll_Source_1{\n    entry{\n     36_INCH_ROLL{\n      size_names{\n      }\n     }\n    }\n   }\n  }\n }\n}\n") + "\0";
            // The item is given as 1000 wide by 500 high; the output expects 500 by 1000.
            var items = new List<CustomSheetSizeItem> { new CustomSheetSizeItem { Name = "长图", Width = 1000, Height = 500 } };

            // The arguments are the current text, the wanted items, the names managed before
            // (which are dropped) and the names managed now.
            var result = PmpCustomPaperTextEditor.SyncCustomPapers(text, items, new List<string> { stale }, new List<string> { Paper });

            Assert.DoesNotContain(stale, result);
            // With the stale entry removed, the new paper takes index 1 after ISO_A4 at 0.
            Assert.Contains("   0{\n    caps_type=2\n    name=\"ISO_A4_(210.00_x_297.00_MM)\n   }\n   1{\n    caps_type=2\n    name=\"" + Paper + "\n    localized_name=\"长图 (500 x 1000毫米)", result);
            // The description entry carries the portrait form and the area 500 times 1000, which
            // is 500000.
            Assert.Contains("    name=\"UserDefinedMetric 纵向 500.00W x 1000.00H - (0, 0) x (500, 1000) =500000 毫米\n", result);
            // The roll source's size_names list gains the new paper at index 0.
            Assert.Contains("      size_names{\n       0{\n        name=\"" + Paper + "\n        caps_type=2\n       }\n      }", result);
            // The trailing NUL stays after the final brace.
            Assert.EndsWith("}\n\0", result);
        }
    }
}
