/*
 * Works out the running AutoCAD's major release number once, then derives feature checks, display
 * names and an expected plug-in DLL name from it. GetCurrentVersion reads ACADVER, falling back to
 * Application.Version, and parses the leading number. It caches both the number and the raw string
 * in static fields, which every other member reads through it. Any failure leaves the number at
 * 22, and ClearCache forces the next call to read again.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Reflection;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// CAD版本适配器 - 统一处理不同AutoCAD版本的差异
    /// </summary>
    public static class CadVersionAdapter
    {
        // 缓存当前版本信息
        private static int? _cachedVersion = null;
        /// <summary>
        /// This is set even when parsing fails, so the raw text stays available through
        /// GetRawVersionString.
        /// </summary>
        private static string _cachedVersionString = null;

        /// <summary>
        /// 获取当前AutoCAD版本号
        /// </summary>
        public static int GetCurrentVersion()
        {
            if (_cachedVersion.HasValue)
                return _cachedVersion.Value;

            try
            {
                // 方法1：从系统变量ACADVER读取
                var version = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")?.ToString()
                    ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString();

                _cachedVersionString = version;

                // 解析以 "R" 开头的版本号
                if (version.StartsWith("R"))
                {
                    // In this branch, "R24.1" becomes "24.1" and then "24".
                    var versionPart = version.Substring(1).Split('.')[0];
                    if (int.TryParse(versionPart, out int v))
                    {
                        _cachedVersion = v;
                        return v;
                    }
                }
                else
                {
                    // 直接解析数字格式
                    var numPart = version.Split('.')[0];
                    // "23.0s" splits to "23" and parses as 23. Text with no digits before the
                    // first dot fails and falls through to the default.
                    if (int.TryParse(numPart, out int num))
                    {
                        _cachedVersion = num;
                        return num;
                    }
                }
            }
            catch (Exception)
            {
            }

            // 兜底：默认版本
            _cachedVersion = 22; // 默认AutoCAD 2018
            // Reached when parsing fails or an exception is swallowed. The default is cached, so
            // later calls do not retry until ClearCache.
            return 22;
        }

        /// <summary>
        /// 获取版本描述
        /// </summary>
        public static string GetVersionDescription()
        {
            int version = GetCurrentVersion();

            switch (version)
            {
                case 18: return "AutoCAD 2012";
                case 19: return "AutoCAD 2014";
                case 20: return "AutoCAD 2016";
                case 21: return "AutoCAD 2017";
                case 22: return "AutoCAD 2018/2019/2020";
                case 23: return "AutoCAD 2021";
                case 24: return "AutoCAD 2022/2023/2024";
                // Releases outside the table are shown as the bare number, e.g. 25 gives "AutoCAD
                // R25".
                default: return $"AutoCAD R{version}";
            }
        }

        /// <summary>
        /// 获取原始版本字符串
        /// </summary>
        public static string GetRawVersionString()
        {
            if (_cachedVersionString == null)
            {
                GetCurrentVersion();
            }
            // If the read threw before the string was stored, the default number is still cached.
            // The lookup above then returns early, so this keeps returning "Unknown" until
            // ClearCache.
            return _cachedVersionString ?? "Unknown";
        }

        /// <summary>
        /// 判断版本是否支持原生预览（AutoCAD 2016+）
        /// </summary>
        public static bool SupportsNativePreview()
        {
            return GetCurrentVersion() >= 20; // AutoCAD 2016+
        }

        /// <summary>
        /// 判断版本是否支持WPF（AutoCAD 2014+）
        /// </summary>
        public static bool SupportsWpfIntegration()
        {
            return GetCurrentVersion() >= 19; // AutoCAD 2014+
        }

        /// <summary>
        /// 判断版本是否支持Ribbon
        /// </summary>
        public static bool SupportsRibbon()
        {
            return GetCurrentVersion() >= 17; // AutoCAD 2010+
        }

        /// <summary>
        /// 获取对应的年份版本号
        /// </summary>
        public static int GetYearVersion()
        {
            int version = GetCurrentVersion();

            switch (version)
            {
                case 18: return 2012;
                case 19: return 2014;
                case 20: return 2016;
                case 21: return 2017;
                case 22: return 2018;
                case 23: return 2021;
                case 24: return 2022;
                // Unknown releases map to 2018, whereas GetVersionDescription echoes the number.
                default: return 2018;
            }
        }

        /// <summary>
        /// 检查是否需要使用特定版本的DLL
        /// </summary>
        public static bool IsDllVersionMatching()
        {
            try
            {
                var currentAssembly = Assembly.GetExecutingAssembly();
                var assemblyName = currentAssembly.GetName().Name;
                // On release 24, an assembly named like "AutoCadAgentPlugin.24x64" matches. Any
                // exception counts as a match.
                int currentVersion = GetCurrentVersion();

                // 根据程序集名称判断对应的版本
                return assemblyName.Contains($".{currentVersion}x64") ||
                    assemblyName.Contains($".{currentVersion}");
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 获取推荐的DLL文件名
        /// </summary>
        public static string GetRecommendedDllName()
        {
            // Builds the name in the same ".{version}x64" pattern that IsDllVersionMatching looks
            // for.
            return $"AutoCadAgentPlugin.{GetCurrentVersion()}x64.dll";
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        public static void ClearCache()
        {
            // Clearing both fields makes the next call to any member read ACADVER again.
            _cachedVersion = null;
            _cachedVersionString = null;
        }
    }
}
