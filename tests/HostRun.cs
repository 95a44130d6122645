using System;
using System.IO;
using Autodesk.AutoCAD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace AutoCadAgent.Tests
{
    /// <summary>Runs the stand-in host in this process with a script, as acad.exe does, and returns what it printed.</summary>
    public static class HostRun
    {
        /// <summary>A settings folder of the run's own, so that no test reads or writes the user's.</summary>
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "acad-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => Directory.CreateDirectory(ConfigHome);

        static HostRun()
        {
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConfigHome);
        }

        /// <summary>The plug-in this test assembly was built with (so NETLOAD finds the same copy).</summary>
        public static string PluginDll => typeof(AutoCadAgentPlugin.LicenseManager).Assembly.Location;

        public static string RepoRoot
        {
            get
            {
                var dir = AppContext.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "AutoCadAgent.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        public static string TempDir()
        {
            var d = Path.Combine(ConfigHome, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Run(string script, string drawing = null)
        {
            var output = new StringWriter();
            Host.Run(new StringReader(script), output, drawing);
            return output.ToString();
        }

        /// <summary>Loads the plug-in first, then runs the script.</summary>
        public static string RunWithPlugin(string script, string drawing = null) => Run("NETLOAD " + PluginDll + "\n" + script, drawing);
    }
}
