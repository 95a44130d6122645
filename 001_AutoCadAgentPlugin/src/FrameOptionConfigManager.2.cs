/*
 * Maps a drawing's sheet-size label to the value shown to the user and used in file names,
 * according to a mode. The default mode passes the normalized label through. The Zhejiang and
 * custom modes look the label up in per-mode tables kept in a JSON file under the user's roaming
 * AppData folder. The file is created with built-in Zhejiang mappings when missing, and can be
 * reset or opened in the shell's associated program. It is reread on each non-default Resolve, so
 * edits apply at once. Keys and lookups both go through NormalizeSheetName, which rewrites eighth
 * and quarter fractions as decimals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 图框选项配置管理器
    /// 配置文件模型在这里就确定下来：
    /// { "浙江图幅": { "A1+3/8/1/16": "A1+2", ... }, "自定义图幅": { ... } }
    /// </summary>
    public static class FrameOptionConfigManager
    {
        /// <summary>
        /// Resolve compares mode strings case-insensitively. Any other mode finds no table and
        /// resolves as missing.
        /// </summary>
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

        public static void EnsureConfigExists()
        {
            var configPath = GetConfigPath();
            var directory = Path.GetDirectoryName(configPath);

            // The folder is created first because File.WriteAllText does not create directories.
            // An existing file is never touched, even if it is corrupt.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!File.Exists(configPath))
            {
                var defaultConfig = CreateDefaultConfig();
                var json = JsonConvert.SerializeObject(defaultConfig, Formatting.Indented);
                File.WriteAllText(configPath, json);
            }
        }

        public static void ResetToDefault()
        {
            var configPath = GetConfigPath();
            var directory = Path.GetDirectoryName(configPath);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Unlike EnsureConfigExists, this overwrites any user edits with the built-in
            // mappings.
            var defaultConfig = CreateDefaultConfig();
            var json = JsonConvert.SerializeObject(defaultConfig, Formatting.Indented);
            File.WriteAllText(configPath, json);
        }

        public static void OpenConfigFile()
        {
            EnsureConfigExists();
            var configPath = GetConfigPath();

            // UseShellExecute makes the OS open the JSON with its associated program instead of
            // trying to run it.
            Process.Start(new ProcessStartInfo
            {
                FileName = configPath,
                UseShellExecute = true
            });
        }

        public static ResolveResult Resolve(string originalSheet, string mode)
        {
            // Example: in Zhejiang mode, " A1+1/4 " normalizes to "A1+0.25", which the default
            // table maps to "A1+1" for both display and file name.
            var normalizedOriginal = NormalizeSheetName(originalSheet);

            var result = new ResolveResult
            {
                DisplayValue = normalizedOriginal,
                FileNameValue = normalizedOriginal,
                IsMissing = false
            };

            // Whatever the mode, a blank label gives the placeholder display text, an empty
            // file-name value and IsMissing.
            if (string.IsNullOrWhiteSpace(normalizedOriginal))
            {
                result.DisplayValue = "未有图幅";
                result.FileNameValue = "";
                result.IsMissing = true;
                return result;
            }

            // Blank or default mode needs no table, so nothing is read from disk on this path.
            if (string.IsNullOrWhiteSpace(mode) || string.Equals(mode, ModeDefault, StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            var config = LoadConfig();
            Dictionary<string, string> map = null;

            if (string.Equals(mode, ModeZhejiang, StringComparison.OrdinalIgnoreCase))
            {
                map = config.浙江图幅;
            }
            else if (string.Equals(mode, ModeCustom, StringComparison.OrdinalIgnoreCase))
            {
                map = config.自定义图幅;
            }

            // A key present with a blank value counts as not found. A hit is normalized again, so
            // fractions in mapped values also become decimals.
            if (map != null && map.TryGetValue(normalizedOriginal, out var mapped) && !string.IsNullOrWhiteSpace(mapped))
            {
                var normalizedMapped = NormalizeSheetName(mapped);
                result.DisplayValue = normalizedMapped;
                result.FileNameValue = normalizedMapped;
                result.IsMissing = false;
                return result;
            }

            // On a miss, the display shows the placeholder, but FileNameValue keeps the normalized
            // original so file naming still has a value.
            result.DisplayValue = "未有图幅";
            result.FileNameValue = normalizedOriginal;
            result.IsMissing = true;
            return result;
        }

        private static FrameOptionConfig LoadConfig()
        {
            EnsureConfigExists();

            // Any read or parse failure falls back to the built-in defaults in memory only; the
            // file on disk is left as it is.
            try
            {
                var json = File.ReadAllText(GetConfigPath());
                var config = JsonConvert.DeserializeObject<FrameOptionConfig>(json);

                // A JSON literal null deserializes to null, and a table set to null in the file
                // arrives as null. Each case is replaced here before use.
                if (config == null)
                {
                    config = CreateDefaultConfig();
                }

                if (config.浙江图幅 == null)
                {
                    config.浙江图幅 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                if (config.自定义图幅 == null)
                {
                    config.自定义图幅 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                // 忽略大小写
                config.浙江图幅 = NormalizeKeys(config.浙江图幅);
                // Rebuilding both tables gives them an OrdinalIgnoreCase comparer and normalized
                // keys. Two file keys that normalize alike, such as "A1+1/4" and "A1+0.25",
                // collapse into one entry, and only one of their values survives.
                config.自定义图幅 = NormalizeKeys(config.自定义图幅);

                return config;
            }
            catch
            {
                return CreateDefaultConfig();
            }
        }

        private static FrameOptionConfig CreateDefaultConfig()
        {
            var cfg = new FrameOptionConfig();

            // 先给一批常用系统图幅默认映射；你以后想自定义，直接改 JSON 就行
            AddZhejiangMapping(cfg, "A0", "A0");
            // Each quarter step in the source label becomes one whole step in the target, e.g.
            // "A0+0.75" maps to "A0+3" and "A2+2" to "A2+8".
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

            // 自定义图幅默认留空，可在 JSON 中手工填写
            return cfg;
        }

        private static Dictionary<string, string> NormalizeKeys(Dictionary<string, string> source)
        {
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source)
            {
                // Only keys are normalized here; values are copied unchanged.
                normalized[NormalizeSheetName(pair.Key)] = pair.Value;
            }
            return normalized;
        }

        private static void AddZhejiangMapping(FrameOptionConfig cfg, string source, string target)
        {
            cfg.浙江图幅[NormalizeSheetName(source)] = target;
        }

        public static string NormalizeSheetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // Replacements apply to substrings anywhere in the text, so "A1+3/8" becomes
            // "A1+0.375". A label with none of the listed fractions is only trimmed.
            return value.Trim()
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

        public class ResolveResult
        {
            /// <summary>
            /// FileNameValue is empty only for a blank input label. Otherwise it holds either the
            /// mapped value or the normalized original.
            /// </summary>
            public string DisplayValue { get; set; } = "";
            public string FileNameValue { get; set; } = "";
            public bool IsMissing { get; set; }
        }
    }
}
