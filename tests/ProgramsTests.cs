using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutoCadAgent.Tests;

// The plug-in's console programs, run with mono as a user runs them.
public class ProgramsTests
{
    readonly string tmp = HostRun.TempDir();

    // Built beside the tests, in the same configuration: <project>/bin/<config>/net48/<project>.exe
    static string Exe(string project)
    {
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')));
        return Path.Combine(HostRun.RepoRoot, "001_AutoCadAgentPlugin", "src", project, "bin", config, "net48", project + ".exe");
    }

    static string Run(string project, string args, string registry = null)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Exe(project)}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true };
        if (registry != null) psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        using var p = Process.Start(psi);
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // Registers an install under HKLM in a Mono registry store of the test's own (the folder that
    // MONO_REGISTRY_PATH names): Mono keeps a key as a lower-case folder, its values in values.xml.
    // An upper-case twin folder gives the key listing the "R" the detector looks for, and opening
    // that name finds the lower-case key.
    string Register(string release, string location)
    {
        var reg = Path.Combine(tmp, "reg");
        var root = Path.Combine(reg, "LocalMachine", "software", "autodesk", "autocad");
        var key = Directory.CreateDirectory(Path.Combine(root, release.ToLowerInvariant(), "acad-1:409")).FullName;
        Directory.CreateDirectory(Path.Combine(root, release));
        File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"AcadLocation\" type=\"string\">{location}</value></values>");
        return reg;
    }

    [Fact]
    public void InstallerListsRegisteredInstallation()
    {
        var install = Directory.CreateDirectory(Path.Combine(tmp, "CAD 2022")).FullName;
        var output = Run("Installer", "", Register("R24.1", install));
        Assert.Contains($"R24 (2022) {install}", output);
        Assert.Contains("AutoCadAgentPlugin.24x64.dll compatible: False", output);
    }

    [Fact]
    public void InstallerSkipsUnknownReleaseAndMissingFolder()
    {
        Register("R26.0", tmp);
        var output = Run("Installer", "", Register("R24.1", Path.Combine(tmp, "gone")));
        Assert.Contains("No CAD installation found.", output);
    }

    [Fact]
    public void PmpToolRoundTripsAndReadsWhatCadPiaFileWrote()
    {
        string pmp = Path.Combine(tmp, "a.pmp"), txt = Path.Combine(tmp, "a.txt");
        File.WriteAllText(txt, "meta_data{\n}\n");
        Assert.StartsWith("Compressed", Run("PmpTool", $"\"{txt}\" \"{pmp}\" compress"));
        Assert.StartsWith("Decompressed", Run("PmpTool", $"\"{pmp}\" \"{Path.Combine(tmp, "b.txt")}\" decompress"));
        Assert.Equal("meta_data{\n}\n", File.ReadAllText(Path.Combine(tmp, "b.txt")));

        var text = "meta_data{\n user_defined_paper=\"A3\"\n}\n";
        AutoCadAgentPlugin.CadPiaFile.WriteText(pmp, text);
        Assert.StartsWith("Decompressed", Run("PmpTool", $"\"{pmp}\" \"{txt}\" decompress"));
        Assert.Equal(text, File.ReadAllText(txt));
    }
}
