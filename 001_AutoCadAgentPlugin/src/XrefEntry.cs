/*
 * Plain data holders for external-reference details and for the results of a proxy-object scan,
 * plus a one-line label builder for each proxy source. The analysis object collects sample
 * strings, grouped sources and a total count, and carries a scan error message in place of
 * throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoCadAgentPlugin
{
    public sealed class XrefInfo
    {
        public ObjectId BlockTableRecordId { get; set; }

        public string Name { get; set; }

        public string? Path { get; set; }

        public string StatusText { get; set; }

        public bool IsOverlay { get; set; }

        public bool IsNested { get; set; }

        public bool IsResolved { get; set; }

        public bool IsDependent { get; set; }

        public bool IsUnloaded { get; set; }
    }

    public sealed class XrefProxySource
    {
        public string Software { get; set; }

        public string ApplicationDescription { get; set; }

        public string OriginalClassName { get; set; }

        public string OriginalDxfName { get; set; }

        public string TypeName { get; set; }

        public string BlockName { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Picks the first non-blank of description, original class name, original DXF name and
        /// type name, with fixed fallbacks for detail and software. The count is appended only when
        /// above 1: Software "S", only TypeName "T" and Count 3 give "S(T 3个)", while Count 1 gives
        /// "S(T)".
        /// </summary>
        public string ToDisplayText()
        {
            string detail = FirstNonEmpty(
                ApplicationDescription,
                OriginalClassName,
                OriginalDxfName,
                TypeName);

            if (string.IsNullOrWhiteSpace(detail))
            {
                detail = "未知代理对象";
            }

            string software = string.IsNullOrWhiteSpace(Software)
                ? "未知软件"
                : Software;

            string countText = Count > 1
                ? $" {Count}个"
                : "";

            return $"{software}({detail}{countText})";
        }

        /// <summary>
        /// Returns an empty string when the array is null or every value is null or whitespace, so
        /// the caller only needs a blank check.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            return values?.FirstOrDefault(
                x => !string.IsNullOrWhiteSpace(x)) ?? "";
        }
    }

    public sealed class XrefProxyAnalysis
    {
        /// <summary>
        /// Get-only and created once, so callers add to these lists instead of replacing them.
        /// </summary>
        public List<string> Samples { get; } = new();

        public List<XrefProxySource> Sources { get; } = new();

        public int ProxyObjectCount { get; set; }

        public string? ScanError { get; set; }
    }
}
