/*
 * Collects every valid custom sheet size from the cache and turns each into a canonical metric
 * paper name. These names are written into the 批量打印PDF and 批量打印DWF .pmp files found in every
 * printer configuration folder. After a .pmp is updated, the .pc3 with the same base name in that
 * folder is pointed at it by full path and file name. Folders come from the application
 * preferences, system variables and a scan of the roaming profile. Once every folder is processed,
 * the plotter lists are refreshed and the cache records the new name set, which the next run
 * receives as the previously managed names.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 把当前配置软件里的自定义纸张同步成标准 .pmp，再把 .pc3 绑定到这个标准 .pmp。
    /// </summary>
    public static class PlotterCustomPaperService
    {
        /// <summary>
        /// Only these two base names are touched. Each needs a .pmp in the folder, and its .pc3 is
        /// bound only if that file is present.
        /// </summary>
        private static readonly string[] PlotterBaseNames = { "批量打印PDF", "批量打印DWF" };

        public static List<string> SyncCustomPapers(CustomSheetSizeCache cache)
        {
            List<string> warnings = new List<string>();

            if (cache == null)
            {
                cache = new CustomSheetSizeCache();
            }

            // Sizes with a non-positive side are dropped, and sizes that differ only in
            // orientation collapse into one name, so 420 x 297 and 297 x 420 both give
            // "UserDefinedMetric (297.00 x 420.00毫米)".
            List<string> desiredPaperNames = cache.Items.Where(x => x != null && x.Width > 0 && x.Height > 0).Select(x => CreateCanonicalPaperName(x.Width, x.Height)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> knownPaperNames = (cache.ManagedPaperNames ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> plotterDirs = GetAcadPrinterDirectories();

            if (plotterDirs.Count == 0)
            {
                warnings.Add("未找到CAD打印机配置目录");
                // The desired names are still recorded even though no file was written.
                cache.ManagedPaperNames = desiredPaperNames;
                return warnings;
            }

            foreach (string dir in plotterDirs)
            {
                foreach (string baseName in PlotterBaseNames)
                {
                    string pmpPath = Path.Combine(dir, baseName + ".pmp");
                    if (!File.Exists(pmpPath)) continue;

                    // A failure in one file becomes a warning, and the loop goes on to the next
                    // base name and folder.
                    try
                    {

                        SyncPmp(pmpPath, cache.Items, knownPaperNames, desiredPaperNames);

                        string pc3Path = Path.Combine(dir, baseName + ".pc3");
                        if (File.Exists(pc3Path))
                        {
                            BindPc3ToLocalPmp(pc3Path, pmpPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(Path.GetFileName(pmpPath) + " 写入失败: " + ex.Message);
                    }
                }
            }

            RefreshPlotterLists();
            cache.ManagedPaperNames = desiredPaperNames;
            return warnings;
        }

        public static string CreateCanonicalPaperName(double width, double height)
        {
            double shortSide;
            double longSide;
            NormalizePaperSize(width, height, out shortSide, out longSide);

            // The short side always comes first, with two decimals and invariant formatting, so
            // the name depends neither on input orientation nor on the machine's locale.
            return "UserDefinedMetric (" + FormatNumber(shortSide, "0.00") + " x " + FormatNumber(longSide, "0.00") + "毫米)";
        }

        public static void NormalizePaperSize(double width, double height, out double shortSide, out double longSide)
        {
            // Absolute values make the sign of each side irrelevant.
            shortSide = Math.Min(Math.Abs(width), Math.Abs(height));
            longSide = Math.Max(Math.Abs(width), Math.Abs(height));
        }

        private static void SyncPmp(string pmpPath, IEnumerable<CustomSheetSizeItem> items, List<string> knownPaperNames, List<string> desiredPaperNames)
        {
            string text = CadPiaFile.ReadText(pmpPath);
            string updated = PmpCustomPaperTextEditor.SyncCustomPapers(text, items, knownPaperNames, desiredPaperNames);

            // The file is rewritten only when the editor produced different text, compared
            // ordinally, so a .pmp that already matches is left as it is.
            if (!string.Equals(text, updated, StringComparison.Ordinal))
            {
                CadPiaFile.WriteText(pmpPath, updated);
            }
        }

        internal static string CreateDescriptionName(double width, double height)
        {
            double shortSide;
            double longSide;
            NormalizePaperSize(width, height, out shortSide, out longSide);

            // Example for 420 by 297: "UserDefinedMetric 纵向 297.00W x 420.00H - (0, 0) x (297,
            // 420) =124740 毫米". The last number is the area 297 * 420, rounded to a whole number.
            return "UserDefinedMetric 纵向 " +
                   FormatNumber(shortSide, "0.00") + "W x " +
                   FormatNumber(longSide, "0.00") + "H - (0, 0) x (" +
                   FormatNumber(shortSide, "0") + ", " +
                   FormatNumber(longSide, "0") + ") =" +
                   FormatNumber(shortSide * longSide, "0") + " 毫米";
        }

        internal static string CreateLegacyDescriptionName(double width, double height)
        {
            double shortSide;
            double longSide;
            NormalizePaperSize(width, height, out shortSide, out longSide);

            // Gives the same text as CreateDescriptionName without the trailing "=area 毫米" part.
            return "UserDefinedMetric 纵向 " +
                   FormatNumber(shortSide, "0.00") + "W x " +
                   FormatNumber(longSide, "0.00") + "H - (0, 0) x (" +
                   FormatNumber(shortSide, "0") + ", " +
                   FormatNumber(longSide, "0") + ")";
        }

        private static void BindPc3ToLocalPmp(string pc3Path, string pmpPath)
        {
            // Both keys are rewritten through CadPiaFile: one receives the absolute path of the
            // .pmp, the other only its file name.
            CadPiaFile.ReplaceCompressedLineValue(pc3Path, "user_defined_model_pathname", Path.GetFullPath(pmpPath));
            CadPiaFile.ReplaceCompressedLineValue(pc3Path, "user_defined_model_basename", Path.GetFileName(pmpPath));
        }

        private static List<string> GetAcadPrinterDirectories()
        {
            var dirs = new List<string>();

            try
            {
                // Late binding reads the configuration and description search paths from the
                // application's preferences object. Any failure here is ignored, so the system
                // variables and the folder scan are still tried.
                dynamic acad = Application.AcadApplication;
                dynamic prefs = acad.Preferences;
                AddPathList(dirs, (string)prefs.Files.PrinterConfigPath);
                AddPathList(dirs, (string)prefs.Files.PrinterDescPath);
            }
            catch
            {
            }

            try { AddPathList(dirs, Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PRINTERCONFIGDIR") as string); } catch { }
            try { AddPathList(dirs, Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PRINTERDESCdir") as string); } catch { }

            AddInstalledAcadPlotterDirectories(dirs);

            // Entries may repeat across sources and may carry quotes or surrounding spaces. They
            // are trimmed, kept only if the folder exists, and de-duplicated case-insensitively.
            return dirs.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim().Trim('"')).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void AddInstalledAcadPlotterDirectories(List<string> dirs)
        {
            try
            {
                string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
                if (!Directory.Exists(roaming)) return;

                // Searches every level below the Autodesk roaming folder for folders named
                // Plotters. It keeps only those whose path contains a folder name starting with
                // "AutoCAD " including the space.
                foreach (string dir in Directory.GetDirectories(roaming, "Plotters", SearchOption.AllDirectories))
                {
                    string normalized = dir.Replace('/', '\\');
                    if (normalized.IndexOf("\\AutoCAD ", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        dirs.Add(dir);
                    }
                }
            }
            catch
            {
            }
        }

        private static void AddPathList(List<string> dirs, string pathList)
        {
            if (string.IsNullOrWhiteSpace(pathList)) return;

            // Values are semicolon-separated lists, and empty segments from doubled or trailing
            // semicolons are skipped.
            foreach (string item in pathList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                dirs.Add(item);
            }
        }

        private static void RefreshPlotterLists()
        {
            // Each refresh is tried on its own, so a failure in the first does not skip the
            // second.
            try { PlotConfigManager.RefreshList((RefreshCode)4); } catch { }
            try { PlotConfigManager.RefreshList((RefreshCode)1); } catch { }
        }

        private static string FormatNumber(double value, string format)
        {
            // Invariant culture keeps the decimal separator a dot regardless of locale, so
            // generated names compare consistently.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
