// Stand-in for the CAD host's plotter folders, written from what the project's files call; not the
// maker's code. The printer configuration folder (PRINTERCONFIGDIR, Preferences.Files.PrinterConfigPath)
// and the paper description folder (PRINTERDESCDIR, Preferences.Files.PrinterDescPath) are one
// setting each, kept as session system variables. They start from the environment variables of the
// same names, else from "Plotters" and "Plotters/PMP Files" under the run's settings folder
// (ApplicationData), which are made when first used; a run may set them. PlotConfigManager.RefreshList
// reads again which plotter and paper files these folders hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class AcadPreferencesFiles
    {
        public AcadPreferencesFiles()
        {
            var config = Environment.GetEnvironmentVariable("PRINTERCONFIGDIR");
            if (string.IsNullOrEmpty(config)) config = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "acad", "Plotters")).FullName;
            var desc = Environment.GetEnvironmentVariable("PRINTERDESCDIR");
            if (string.IsNullOrEmpty(desc)) desc = Directory.CreateDirectory(Path.Combine(config, "PMP Files")).FullName;
            if (!CoreApp.SessionVariables.ContainsKey("PRINTERCONFIGDIR")) CoreApp.SessionVariables["PRINTERCONFIGDIR"] = config;
            if (!CoreApp.SessionVariables.ContainsKey("PRINTERDESCDIR")) CoreApp.SessionVariables["PRINTERDESCDIR"] = desc;
        }

        public string PrinterConfigPath { get => (string)CoreApp.GetSystemVariable("PRINTERCONFIGDIR"); set => CoreApp.SetSystemVariable("PRINTERCONFIGDIR", value); }
        public string PrinterDescPath { get => (string)CoreApp.GetSystemVariable("PRINTERDESCDIR"); set => CoreApp.SetSystemVariable("PRINTERDESCDIR", value); }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum RefreshCode { All = 0 }

    public partial class PlotConfigManager
    {
        /// <summary>The plotter configuration (.pc3) and paper (.pmp) files the folders held at the last refresh.</summary>
        internal static List<string> PlotterFiles { get; private set; } = new List<string>();

        public static void RefreshList(RefreshCode code)
        {
            var dirs = new[] { "PRINTERCONFIGDIR", "PRINTERDESCDIR" }.SelectMany(v => Convert.ToString(CoreApp.GetSystemVariable(v)).Split(';')).Where(Directory.Exists);
            PlotterFiles = dirs.SelectMany(Directory.GetFiles)
                .Where(f => f.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pmp", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
        }
    }
}
