/*
 * Runs the xref binder plug-in's commands against a drawing built on the spot and checks the text
 * they print and the files they write. Sample saves ref.dwg (and nest.dwg when asked) and a
 * host.dwg that points at them into a fresh temporary folder. Run prepends a NETLOAD of the binder
 * DLL to each script. Most tests run in-process; one starts the host executable on its own so that
 * the first plug-in is absent. Two tests call binder members directly through reflection on the
 * loaded DLL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;

namespace AutoCadAgent.Tests;

// CadXrefBinder's commands, run through the host with CadXrefBinder.dll loaded from the
// ExternalXrefBinder folder beside the first plug-in (here, the tests' copy); that plug-in is loaded too.
public class BinderTests
{
    /// <summary>
    /// Each test instance gets its own folder, so the drawings Sample writes never clash between
    /// tests.
    /// </summary>
    readonly string tmp = HostRun.TempDir();

    /// <summary>
    /// Names the build configuration: a base directory of ".../bin/Release/net48/" loses its
    /// trailing slash, its parent is ".../bin/Release", and the file name of that is "Release"; the
    /// refusal test uses it to find the host executable built alongside.
    /// </summary>
    static string Config => Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')));
    static string BinderDll => Path.Combine(AppContext.BaseDirectory, "ExternalXrefBinder", "CadXrefBinder.dll");

    /// <summary>
    /// The NETLOAD line comes first so the binder's commands exist before the script names them.
    /// </summary>
    static string Run(string script, string drawing) => HostRun.RunWithPlugin("NETLOAD " + BinderDll + "\n" + script, drawing);

    /// <summary>
    /// host.dwg: block B (2 entities) inserted once, xref REF (ref.dwg, a line and a circle; nested, also
    /// xref NEST: nest.dwg by a relative path, one line) attached, and a proxy with graphics. The xref is
    /// loaded when the host opens the drawing.
    /// </summary>
    string Sample(bool nested = false)
    {
        string xref = Path.Combine(tmp, "ref.dwg"), host = Path.Combine(tmp, "host.dwg");
        using (var x = new Database(true, true))
        {
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(x).GetObject(OpenMode.ForWrite);
            ms.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
            ms.AppendEntity(new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 2));
            if (nested)
            {
                // nest.dwg goes into the same temporary folder as ref.dwg, so the bare relative
                // path "nest.dwg" names a file beside the drawing that refers to it.
                using (var n = new Database(true, true))
                {
                    ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(n).GetObject(OpenMode.ForWrite)).AppendEntity(new Line(Point3d.Origin, new Point3d(0, 10, 0)));
                    n.SaveAs(Path.Combine(tmp, "nest.dwg"), DwgVersion.Current);
                }
                var nest = new BlockTableRecord { Name = "NEST", PathName = "nest.dwg" };
                ((BlockTable)x.BlockTableId.GetObject(OpenMode.ForWrite)).Add(nest);
                // The NEST reference joins ref.dwg's model space, so after binding, REF holds
                // three entities: the line, the circle and this reference.
                ms.AppendEntity(new BlockReference(Point3d.Origin, nest.ObjectId));
            }
            x.SaveAs(xref, DwgVersion.Current);
        }
        using var db = new Database(true, true);
        var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite);
        var b = new BlockTableRecord { Name = "B" };
        bt.Add(b);
        b.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 0)));
        b.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
        // A PathName makes REF an xref rather than an ordinary block, which the stats report as
        // isXref=True.
        var r = new BlockTableRecord { Name = "REF", PathName = xref };
        bt.Add(r);
        var space = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForWrite);
        space.AppendEntity(new BlockReference(new Point3d(50, 0, 0), b.ObjectId));
        space.AppendEntity(new BlockReference(Point3d.Origin, r.ObjectId));
        // The proxy carries a non-empty draw stream, which is what the stats count as
        // drawStreamPresent=1 with drawStreamMissing=0.
        space.AppendEntity(new ProxyEntity { OriginalClassName = "AcDbZombie", OriginalDxfName = "ZOMBIE", ApplicationDescription = "Zombie App", DrawStream = new DrawStream { Data = new byte[] { 1, 2 } } });
        db.SaveAs(host, DwgVersion.Current);
        return host;
    }

    [Fact]
    public void StatsCountWhatTheDrawingHolds()
    {
        var output = Run("XREFBINDSTATS\nXREFBLOCKSTATS", Sample());
        // entities=7 is model space's 3 (two references and the proxy) plus B's 2 and REF's 2;
        // blocksVisited=4 adds the empty paper space to the three blocks listed below.
        Assert.Contains("Current drawing stats: entities=7, blockRefs=2, dynamicBlockRefs=0, isAProxy=1, proxyEntities=1, drawStreamPresent=1, drawStreamMissing=0, blocksVisited=4, proxyTypes=[1 x class=AcDbZombie; dxf=ZOMBIE; app=Zombie App]", output);
        Assert.Contains("BLOCKSTATS_BEGIN\nBLOCKSTAT\t*Model_Space\tentities=3\treferences=0\tdynamicRefs=0\tproxyEntities=1\tisXref=False"
            + "\nBLOCKSTAT\tB\tentities=2\treferences=1\tdynamicRefs=0\tproxyEntities=0\tisXref=False"
            + "\nBLOCKSTAT\tREF\tentities=2\treferences=1\tdynamicRefs=0\tproxyEntities=0\tisXref=True\nBLOCKSTATS_END", output);
    }

    [Fact]
    public void NewSaveRunsTheWorkerAndSavesTheBoundFileBeside()
    {
        var host = Sample(nested: true);
        var output = Run("XREFBINDNEWSAVE", host);
        // The bound copy is expected beside the source drawing, under the source's name with a
        // suffix.
        var bound = Path.Combine(tmp, "host_新.dwg");
        Assert.Contains("Starting external xref bind worker: " + host, output);
        Assert.Contains("\nWorkerStarting: CadXrefBindJobWorker.exe", output);
        Assert.Contains("\nSaved as: " + bound, output);
        using var db = new Database(false, true);
        db.ReadDwgFile(bound, FileShare.Read, true, "");
        var blocks = ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => (BlockTableRecord)id.GetObject(OpenMode.ForRead)).ToList();
        // No block may still be an xref after binding; the nested xref becomes the ordinary block
        // REF$0$NEST holding nest.dwg's single line.
        Assert.DoesNotContain(blocks, b => b.IsFromExternalReference);
        Assert.Equal(3, blocks.Single(b => b.Name == "REF").Cast<ObjectId>().Count());
        Assert.IsType<Line>(blocks.Single(b => b.Name == "REF$0$NEST").Cast<ObjectId>().Single().GetObject(OpenMode.ForRead));
    }

    [Fact]
    public void NewSaveReportsTheWorkersFailure()
    {
        var host = Sample();
        // With ref.dwg gone, the worker cannot resolve REF and must report FileNotFound without
        // writing the bound file.
        File.Delete(Path.Combine(tmp, "ref.dwg"));
        var output = Run("XREFBINDNEWSAVE", host);
        Assert.Contains("\nExternal xref bind worker failed: Xref not resolved: REF -> " + Path.Combine(tmp, "ref.dwg") + " (FileNotFound)", output);
        Assert.False(File.Exists(Path.Combine(tmp, "host_新.dwg")));
    }

    // Run as a user would, in a host process of its own, with CadXrefBinder.dll copied to a folder
    // that has no first plug-in beside or above it and without loading that plug-in: the guard finds
    // none and the commands behind it refuse.
    [Fact]
    public void WithoutTheFirstPluginTheGuardedCommandsRefuse()
    {
        var dir = Directory.CreateDirectory(Path.Combine(tmp, "a", "b", "c")).FullName;
        // Every file in the binder's folder is copied, not just the DLL, so its dependencies load
        // from the new place too.
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(BinderDll))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        var script = Path.Combine(tmp, "job.scr");
        File.WriteAllText(script, $"NETLOAD {Path.Combine(dir, "CadXrefBinder.dll")}\nXREFBINDNEWSAVE\nXREFBINDEROPENPENDING\n");
        var acad = Path.Combine(HostRun.RepoRoot, "stubs", "acad", "bin", Config, "net48", "acad.exe");
        // Output is redirected so the test can read what the separate host process prints.
        var psi = new ProcessStartInfo("mono", $"\"{acad}\" \"{Sample()}\" --script \"{script}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        // Reading to the end before waiting keeps the child from blocking on a full output pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        const string refusal = "\n未检测到批量打印插件，参照绑定功能不可单独使用。请先安装并加载批量打印插件。";
        Assert.Contains("命令: XREFBINDNEWSAVE" + refusal, output);
        Assert.Contains("命令: XREFBINDEROPENPENDING" + refusal, output);
        Assert.DoesNotContain("Starting external xref bind worker", output);
    }

    [Fact]
    public void AcetProbeReportsTheDrawingAndItsXref()
    {
        var host = Sample();
        var output = Run("XREFACETPROBE", host);
        Assert.Contains("\nAcETransmit native probe result=0\nsource=" + host + "\nexists=1\n", output);
        Assert.Contains("xref=" + Path.Combine(tmp, "ref.dwg") + "\tresolved=" + Path.Combine(tmp, "ref.dwg") + "\texists=1\nxrefs=1\n", output);
    }

    [Fact]
    public void AcetRepathProbeWritesTheRepathedDrawing()
    {
        var output = Run("XREFACETREPATHPROBE", Sample());
        Assert.Contains("\nAcETransmit repath probe result=0\nOutput directory: ", output);
        // 18 is the length of "Output directory: ", so what remains is the folder path alone.
        var outDir = output.Split('\n').First(l => l.StartsWith("Output directory: ")).Substring(18);
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "CadXrefBinder_AcEtRepathProbe_"), outDir);
        // The absolute xref path is rewritten to the bare file name, and the reopened copy must
        // hold that same relative path.
        Assert.Contains("repath: " + Path.Combine(tmp, "ref.dwg") + " -> ref.dwg", output);
        using var db = new Database(false, true);
        db.ReadDwgFile(Path.Combine(outDir, "host.dwg"), FileShare.Read, true, "");
        var r = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))["REF"].GetObject(OpenMode.ForRead);
        Assert.Equal("ref.dwg", r.PathName);
        Directory.Delete(outDir, true);
    }

    // The other probes and the two Session commands, once each: the tree conversions write every
    // drawing of the tree, the relocation gets the side database's handle.
    [Fact]
    public void OtherProbesAndSessionCommands()
    {
        var output = Run("XREFACETTRANSMITPROBE\nXREFACETGRAPHCONVERTPROBE\nXREFACETRELOCATEPROBE\nXREFBINDEROPENPENDING", Sample());
        Assert.Contains("\nAcETransmit transmittal probe result=0", output);
        Assert.Matches(@"\nAcETransmit graph convert probe result=0, elapsed [0-9.]+s", output);
        Assert.Contains("\nAutoCAD transmittal output file count: 2", output);
        Assert.Contains("\nAcETransmit relocate probe result=0", output);
        // Exactly three "written:" lines for ref.dwg are expected across the conversion probes.
        Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("written: ") && l.EndsWith("/ref.dwg")));
        Assert.Contains("命令: XREFBINDEROPENPENDING\nOutput file was not found.", output);
        // The probes' output folders are deleted so the temporary directory does not keep filling.
        foreach (var dir in output.Split('\n').Where(l => l.StartsWith("Output directory: "))) Directory.Delete(dir.Substring(18), true);
    }

    // XREFBINDSAVES can't run here: its method names WPF's MessageBox, which Mono can't load, so the
    // host reports that. What it does when the guard passes is start the manager program and print
    // the launcher's message; that step is run on its own.
    [Fact]
    public void SavesPanelCommandStartsTheManager()
    {
        // A null drawing starts the host with no file open, and the host's error line stands in
        // for the command's result.
        Assert.Contains("命令: XREFBINDSAVES\n; 错误: System.IO.FileNotFoundException: Could not load file or assembly 'PresentationFramework", Run("XREFBINDSAVES", null));
        var launcher = Assembly.LoadFrom(BinderDll).GetType("CadXrefBinder.XrefBindManagerLauncher", true);
        // The single slot receives TryLaunch's out parameter, so after the call args[0] holds the
        // launcher's message.
        var args = new object[] { null };
        Assert.True((bool)launcher.GetMethod("TryLaunch").Invoke(null, args));
        Assert.Equal("参照绑定独立面板已启动。", args[0]);
    }

    // PrefixSymbolTable, through PrefixSourceDatabaseSymbols on a side database: reserved names stay,
    // the rest take the prefix, and a name already taken gets a number.
    [Fact]
    public void SourceSymbolsTakeThePrefixAndStayUnique()
    {
        var doc = Autodesk.AutoCAD.Host.Start(new StringWriter());
        using var db = new Database(true, true);
        var layers = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForWrite);
        layers.Add(new LayerTableRecord { Name = "Walls" });
        // P$Walls already exists, so prefixing Walls would collide with it: Walls becomes
        // P$Walls_1 and P$Walls itself becomes P$P$Walls.
        layers.Add(new LayerTableRecord { Name = "P$Walls" });
        ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite)).Add(new BlockTableRecord { Name = "Door" });
        // The method is private and static, so it is looked up with NonPublic and Static flags and
        // invoked with a null target.
        var prefix = Assembly.LoadFrom(BinderDll).GetType("CadXrefBinder.XrefBindSaveCommand", true).GetMethod("PrefixSourceDatabaseSymbols", BindingFlags.NonPublic | BindingFlags.Static);
        prefix.Invoke(null, new object[] { db, "P$", doc.Editor });
        string[] Names(ObjectId table) => ((SymbolTable)table.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => ((SymbolTableRecord)id.GetObject(OpenMode.ForRead)).Name).ToArray();
        Assert.Equal(new[] { "0", "P$Walls_1", "P$P$Walls" }, Names(db.LayerTableId));
        Assert.Equal(new[] { "*Model_Space", "*Paper_Space", "P$Door" }, Names(db.BlockTableId));
        // Linetypes keep their names, as do layer 0 and the two space blocks, while Door and the
        // Standard text style take the prefix.
        Assert.Equal(new[] { "ByBlock", "ByLayer", "Continuous" }, Names(db.LinetypeTableId));
        Assert.Equal(new[] { "P$Standard" }, Names(db.TextStyleTableId));
    }
}
