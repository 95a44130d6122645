/*
 * Works out the running program's major release number once from ACADVER, or from
 * Application.Version when ACADVER is null. It caches that number and the raw string. From the
 * number it derives a description, a year, feature checks and the expected plugin assembly name.
 * Every other member goes through GetCurrentVersion, so a failed read leaves 22 in use until
 * ClearCache is called.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace AutoCadAgentPlugin;

/// <summary>
/// AutoCAD 版本适配器 - 处理不同AutoCAD版本间的API差异
/// </summary>
public static class CadVersionAdapter
{
    private static int? _cachedVersion = null;
    private static string? _cachedVersionString = null;

    /// <summary>
    /// 获取当前AutoCAD版本号（如22代表2018, 23代表2021）
    /// </summary>
    public static int GetCurrentVersion()
    {
        if (_cachedVersion != null) return _cachedVersion.Value;

        try
        {
            var acadVer = Application.GetSystemVariable("ACADVER")?.ToString() 
                       ?? Application.Version.ToString();
            // The raw string is cached even if the parse below fails.
            _cachedVersionString = acadVer;

            // ACADVER 格式如 "R22.0" 或 "24.0"
            if (acadVer.StartsWith("R"))
            {
                // 'R22.0' becomes '22.0', then '22', then 22. '24.0' takes the else branch and
                // also yields its leading number.
                if (int.TryParse(acadVer.Substring(1).Split('.')[0], out int version))
                {
                    _cachedVersion = version;
                    return version;
                }
            }
            else if (int.TryParse(acadVer.Split('.')[0], out int version))
            {
                _cachedVersion = version;
                return version;
            }
        }
        catch (Exception)
        {
            // 降级处理
        }

        // 默认使用2018版本的适配（作为基准版本）
        _cachedVersion = 22;
        // Any exception or unparsable string ends here, and this 22 is cached like a real reading.
        return 22;
    }

    /// <summary>
    /// 获取AutoCAD版本描述
    /// </summary>
    public static string GetVersionDescription()
    {
        // The version is cached, so the second call in the fallback arm costs nothing. An unlisted
        // 26 gives 'AutoCAD R26'.
        return GetCurrentVersion() switch
        {
            18 => "AutoCAD 2012",
            19 => "AutoCAD 2014",
            20 => "AutoCAD 2016",
            21 => "AutoCAD 2017",
            22 => "AutoCAD 2018/2019/2020",
            23 => "AutoCAD 2021",
            24 => "AutoCAD 2021/2022/2023/2024",
            25 => "AutoCAD 2025/2026",
            _ => $"AutoCAD R{GetCurrentVersion()}"
        };
    }

    /// <summary>
    /// 获取AutoCAD原始版本字符串
    /// </summary>
    public static string GetRawVersionString()
    {
        if (_cachedVersionString == null) GetCurrentVersion();
        // If the read threw before the raw string was stored, this stays 'Unknown' even after the
        // call above.
        return _cachedVersionString ?? "Unknown";
    }

    /// <summary>
    /// 是否支持原生预览控件（Preview API）
    /// </summary>
    public static bool SupportsNativePreview()
    {
        return GetCurrentVersion() >= 20;
    }

    /// <summary>
    /// 是否支持内置WPF宿主
    /// </summary>
    public static bool SupportsWpfIntegration()
    {
        return GetCurrentVersion() >= 19;
    }

    /// <summary>
    /// 是否支持带Ribbon的UI
    /// </summary>
    public static bool SupportsRibbon()
    {
        return GetCurrentVersion() >= 17;
    }

    /// <summary>
    /// 获取版本对应的年份标识
    /// </summary>
    public static int GetYearVersion()
    {
        // Versions missing from the table map to 2018, the same as 22.
        return GetCurrentVersion() switch
        {
            18 => 2012,
            19 => 2014,
            20 => 2016,
            21 => 2017,
            22 => 2018,
            23 => 2021,
            24 => 2022,
            25 => 2025,
            _ => 2018
        };
    }

    /// <summary>
    /// 根据CAD版本获取推荐的DLL版本号
    /// </summary>
    public static int GetDllVersionForCadVersion(int cadVersion)
    {
        // Only 25 is remapped, to 24. Every other number is returned as given.
        return cadVersion switch
        {
            25 => 24,   // R25.x 使用 24x64 版本
            _ => cadVersion
        };
    }

    /// <summary>
    /// 检查当前插件是否适配
    /// </summary>
    public static bool IsDllVersionMatching()
    {
        try
        {
            var loadedAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            // For version 25 the recommended number is 24, so an assembly name containing '.24x64'
            // or '.24' counts as matching.
            var recommendedDllVersion = GetDllVersionForCadVersion(GetCurrentVersion());

            // 检查当前加载的DLL是否是推荐版本
            return loadedAssemblyName.Contains($".{recommendedDllVersion}x64")
                || loadedAssemblyName.Contains($".{recommendedDllVersion}");
        }
        catch
        {
            // Any failure reading the assembly name counts as a match.
            return true; // 降级：假设匹配
        }
    }

    /// <summary>
    /// 获取推荐的DLL名称
    /// </summary>
    public static string GetRecommendedDllName()
    {
        var dllVersion = GetDllVersionForCadVersion(GetCurrentVersion());
        // Example: version 25 gives 'AutoCadAgentPlugin.24x64.dll'.
        return $"AutoCadAgentPlugin.{dllVersion}x64.dll";
    }

    /// <summary>
    /// 清除版本缓存
    /// </summary>
    public static void ClearCache()
    {
        // The next version query reads the system variable again.
        _cachedVersion = null;
        _cachedVersionString = null;
    }
}
