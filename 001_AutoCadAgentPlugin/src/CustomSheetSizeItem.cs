/*
 * Holds one cached custom sheet size: its name, width and height in millimetres, other frame sheet
 * names it was recovered under, display strings, and conversion to SheetSize. The cache of these
 * items and its JSON store follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    public class CustomSheetSizeItem
    {
        public string Name { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        public List<string> FrameSheetNames { get; set; } = new List<string>();

        public string SizeText => string.Format("{0:0.###} x {1:0.###}", Width, Height);
        public string DisplayText => string.Format("{0}  ({1:0.###}x{2:0.###})mm", Name, Width, Height);

        public SheetSize ToSheetSize()
        {
            return new SheetSize(Name, Width, Height);
        }
    }

    /// <summary>
    /// The custom sizes the user keeps, and the paper names last written into the plotter files.
    /// </summary>
    public class CustomSheetSizeCache
    {
        public List<CustomSheetSizeItem> Items { get; set; } = new List<CustomSheetSizeItem>();
        public List<string> ManagedPaperNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// Keeps the custom sheet size cache as indented JSON beside the plug-in's other caches; a
    /// missing or unreadable file loads as an empty cache.
    /// </summary>
    public static class CustomSheetSizeStore
    {
        public static string CacheFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoCadAgentPlugin",
            "custom_sheet_sizes.json");

        public static CustomSheetSizeCache LoadCache()
        {
            CustomSheetSizeCache cache = null;
            try
            {
                if (File.Exists(CacheFile))
                    cache = JsonConvert.DeserializeObject<CustomSheetSizeCache>(File.ReadAllText(CacheFile));
            }
            catch
            {
            }

            cache = cache ?? new CustomSheetSizeCache();
            cache.Items = cache.Items ?? new List<CustomSheetSizeItem>();
            cache.ManagedPaperNames = cache.ManagedPaperNames ?? new List<string>();
            return cache;
        }

        public static void SaveCache(CustomSheetSizeCache cache)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllText(CacheFile, JsonConvert.SerializeObject(cache ?? new CustomSheetSizeCache(), Formatting.Indented));
        }
    }
}
