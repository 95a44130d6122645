/*
 * Entry point: lists the installations CadDetector finds, with the plug-in DLL each one takes and
 * whether that DLL, looked for beside this program, fits it.
 */
using System;
using System.IO;

namespace AutoCadAgentPlugin.Installer
{
    static class Program
    {
        static void Main()
        {
            var installations = CadDetector.DetectAllInstallations();
            if (installations.Count == 0)
            {
                Console.WriteLine("No CAD installation found.");
                return;
            }

            foreach (var inst in installations)
            {
                string dllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, inst.DllFileName);
                Console.WriteLine($"{inst.VersionString} ({inst.Year}) {inst.InstallPath}");
                Console.WriteLine($"  {inst.DllFileName} compatible: {CadDetector.IsDllCompatible(dllPath, inst.Version)}");
            }
        }
    }
}
