/*
 * Turns a sheet-size label into the name shown to the user and used in file names, optionally
 * translating it through one of two lookup tables kept as indented JSON under the user's roaming
 * application data folder. Resolve normalizes the input and returns it unchanged for the default
 * mode. For other modes it calls LoadConfig, which first makes sure the file exists, writing the
 * built-in table if it is absent, and then rebuilds both tables with case-insensitive keys. Keys
 * and mapped values both go through NormalizeSheetName, so a fraction written as 1/4 and one
 * written as 0.25 hit the same entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    public static class FrameOptionConfigManager
    {
        public const string ModeDefault = "默认图幅";
        public const string ModeZhejiang = "浙江图幅";
        public const string ModeCustom = "自定义图幅";

        public static string GetConfigDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AutoCadAgentPlugin");
        }

        public static string GetConfigPath()
        {
            return Path.Combine(GetConfigDirectory(), "frame_option_mappings.json");
        }

        /// <summary>
        /// Writes the built-in table only when the file is absent, so user edits survive;
        /// ResetToDefault is the method that overwrites it.
        /// </summary>
        public static void EnsureConfigExists()
        {
            string path = GetConfigPath();
            string dir = Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(path))
                File.WriteAllText(path, JsonConvert.SerializeObject(CreateDefaultConfig(), Formatting.Indented));
        }

        public static void ResetToDefault()
        {
            string path = GetConfigPath();
            string dir = Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, JsonConvert.SerializeObject(CreateDefaultConfig(), Formatting.Indented));
        }

        /// <summary>
        /// The shell needs an existing file to open, hence EnsureConfigExists first;
        /// UseShellExecute lets the OS choose the program associated with .json.
        /// </summary>
        public static void OpenConfigFile()
        {
            EnsureConfigExists();
            string path = GetConfigPath();
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// A blank input gives IsMissing with an empty file-name value. A default or blank mode
        /// returns the normalized input. A hit in the selected table returns the normalized mapped
        /// value. Anything else, including an unknown mode, sets IsMissing but keeps the source.
        /// E.g. ModeZhejiang with "A1+1/2" normalizes to "A1+0.5" and resolves to "A1+2".
        /// </summary>
        public static ResolveResult Resolve(string originalSheet, string mode)
        {
            string source = NormalizeSheetName(originalSheet);
            var result = new ResolveResult
            {
                DisplayValue = source,
                FileNameValue = source,
                IsMissing = false
            };

            if (string.IsNullOrWhiteSpace(source))
            {
                result.DisplayValue = "未有图幅";
                result.FileNameValue = "";
                result.IsMissing = true;
                return result;
            }

            // Returning here, before LoadConfig, means the default mode never reads or creates the
            // settings file.
            if (string.IsNullOrWhiteSpace(mode) ||
                string.Equals(mode, ModeDefault, StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            FrameOptionConfig cfg = LoadConfig();
            Dictionary<string, string> map = null;

            if (string.Equals(mode, ModeZhejiang, StringComparison.OrdinalIgnoreCase))
                map = cfg.浙江图幅;
            else if (string.Equals(mode, ModeCustom, StringComparison.OrdinalIgnoreCase))
                map = cfg.自定义图幅;

            // A key mapped to a blank value counts as missing instead of yielding an empty name.
            if (map != null && map.TryGetValue(source, out string mapped) && !string.IsNullOrWhiteSpace(mapped))
            {
                string normalized = NormalizeSheetName(mapped);
                result.DisplayValue = normalized;
                result.FileNameValue = normalized;
                result.IsMissing = false;
                return result;
            }

            // The display text becomes a placeholder, but FileNameValue keeps the normalized
            // source so callers can still build a file name.
            result.DisplayValue = "未有图幅";
            result.FileNameValue = source;
            result.IsMissing = true;
            return result;
        }

        /// <summary>
        /// Any read or parse failure silently falls back to the built-in table and leaves the file
        /// on disk as it is.
        /// </summary>
        private static FrameOptionConfig LoadConfig()
        {
            EnsureConfigExists();

            try
            {
                string json = File.ReadAllText(GetConfigPath());
                FrameOptionConfig cfg = JsonConvert.DeserializeObject<FrameOptionConfig>(json);
                if (cfg == null) cfg = CreateDefaultConfig();

                // Null tables from the file become empty ones; both are then copied into
                // OrdinalIgnoreCase dictionaries with normalized keys, so lookups ignore case and
                // fraction form whatever the file holds.
                if (cfg.浙江图幅 == null)
                    cfg.浙江图幅 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (cfg.自定义图幅 == null)
                    cfg.自定义图幅 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // 统一做大小写无关处理
                cfg.浙江图幅 = NormalizeKeys(cfg.浙江图幅);
                cfg.自定义图幅 = NormalizeKeys(cfg.自定义图幅);
                return cfg;
            }
            catch
            {
                return CreateDefaultConfig();
            }
        }

        private static Dictionary<string, string> NormalizeKeys(Dictionary<string, string> map)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in map)
                result[NormalizeSheetName(kv.Key)] = kv.Value;
            return result;
        }

        /// <summary>
        /// Only the ModeZhejiang table is filled, while the custom table stays empty. Sources step
        /// in quarters and the targets count those steps, e.g. A2+1.75 maps to A2+7.
        /// </summary>
        private static FrameOptionConfig CreateDefaultConfig()
        {
            var cfg = new FrameOptionConfig();

            // 浙江图幅默认表
            AddZhejiangMapping(cfg, "A0", "A0");
            AddZhejiangMapping(cfg, "A0+0.25", "A0+1");
            AddZhejiangMapping(cfg, "A0+0.5", "A0+2");
            AddZhejiangMapping(cfg, "A0+0.75", "A0+3");
            AddZhejiangMapping(cfg, "A0+1", "A0+4");

            AddZhejiangMapping(cfg, "A1", "A1");
            AddZhejiangMapping(cfg, "A1+0.25", "A1+1");
            AddZhejiangMapping(cfg, "A1+0.5", "A1+2");
            AddZhejiangMapping(cfg, "A1+0.75", "A1+3");
            AddZhejiangMapping(cfg, "A1+1", "A1+4");
            AddZhejiangMapping(cfg, "A1+1.25", "A1+5");
            AddZhejiangMapping(cfg, "A1+1.5", "A1+6");

            AddZhejiangMapping(cfg, "A2", "A2");
            AddZhejiangMapping(cfg, "A2+0.25", "A2+1");
            AddZhejiangMapping(cfg, "A2+0.5", "A2+2");
            AddZhejiangMapping(cfg, "A2+0.75", "A2+3");
            AddZhejiangMapping(cfg, "A2+1", "A2+4");
            AddZhejiangMapping(cfg, "A2+1.25", "A2+5");
            AddZhejiangMapping(cfg, "A2+1.5", "A2+6");
            AddZhejiangMapping(cfg, "A2+1.75", "A2+7");
            AddZhejiangMapping(cfg, "A2+2", "A2+8");

            AddZhejiangMapping(cfg, "A3", "A3");
            AddZhejiangMapping(cfg, "A4", "A4");

            return cfg;
        }

        private static void AddZhejiangMapping(FrameOptionConfig cfg, string source, string target)
        {
            cfg.浙江图幅[NormalizeSheetName(source)] = target;
        }

        /// <summary>
        /// Trims the value, then replaces fractions with decimals by plain substring replacement,
        /// so "A1+1/4" becomes "A1+0.25"; null or whitespace-only input gives an empty string.
        /// </summary>
        public static string NormalizeSheetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return value
                .Trim()
                .Replace("1/8", "0.125")
                .Replace("1/4", "0.25")
                .Replace("3/8", "0.375")
                .Replace("1/2", "0.5")
                .Replace("5/8", "0.625")
                .Replace("3/4", "0.75")
                .Replace("7/8", "0.875");
        }

        private class FrameOptionConfig
        {
            public Dictionary<string, string> 浙江图幅 { get; set; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, string> 自定义图幅 { get; set; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When IsMissing is true, DisplayValue holds a placeholder and not a usable name.
        /// </summary>
        public class ResolveResult
        {
            public string DisplayValue { get; set; } = "";
            public string FileNameValue { get; set; } = "";
            public bool IsMissing { get; set; }
        }
    }
}
