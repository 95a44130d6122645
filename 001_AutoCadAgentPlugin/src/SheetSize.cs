/*
 * Describes a paper size by name and millimetre width and height, and keeps a fixed table of A0 to
 * A4 landscape sizes with extended lengths in eighth steps. Each entry turns the fraction after
 * "+" in its name into a decimal printer media name when it is constructed. The static lookups
 * match either the fraction form or the decimal form of a name against that table. The table is
 * built once when the type is first used.
 */
using System.Collections.Generic;

namespace AutoCadAgentPlugin
{
    public class SheetSize
    {
        public string Name { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The cast drops any decimals: A0+1/8 shows as "A0+1/8  (1338×841)mm".
        /// </summary>
        public string DisplayText => $"{Name}  ({(int)Width}×{(int)Height})mm";
        /// <summary>
        /// Derived once in the constructor; setting Name later does not update it.
        /// </summary>
        public string PrinterMediaName { get; set; } = "";

        public SheetSize(string name, double width, double height)
        {
            Name = name;
            Width = width;
            Height = height;
            PrinterMediaName = ConvertToPrinterMediaName(name);
        }

        /// <summary>
        /// Example: "A0+3/4" splits at index 2 into "A0" and "3/4", formats as "A0+0.750" and trims
        /// to "A0+0.75"; "A0+1" gives "A0+1.000", then "A0+1.", then "A0+1".
        /// </summary>
        private static string ConvertToPrinterMediaName(string name)
        {
            string baseName = name;
            double fraction = 0.0;
            int plusIdx = name.IndexOf('+');
            // Requiring an index above zero means a leading "+" is not taken as a separator.
            if (plusIdx > 0)
            {
                baseName = name.Substring(0, plusIdx);
                string fracStr = name.Substring(plusIdx + 1);
                switch (fracStr)
                {
                    case "1/8":  fraction = 0.125; break;
                    case "1/4":  fraction = 0.25;  break;
                    case "3/8":  fraction = 0.375; break;
                    case "1/2":  fraction = 0.5;   break;
                    case "5/8":  fraction = 0.625; break;
                    case "3/4":  fraction = 0.75;  break;
                    case "7/8":  fraction = 0.875; break;
                    case "1":    fraction = 1.0;   break;
                }
            }

            // No "+" or an unlisted fraction leaves fraction at zero, so only the base name comes
            // back: "A0+2" gives "A0".
            if (fraction == 0.0) return baseName;
            string result = $"{baseName}+{fraction:F3}";
            return result.TrimEnd('0').TrimEnd('.');
        }

        /// <summary>
        /// 将带分数的图幅名称转为小数形式
        /// 如 A0+3/4 → A0+0.75, A4+1/8 → A4+0.125
        /// </summary>
        public static string GetSafeName(string name)
        {
            // Plain substring replacement over the whole string, in the listed order; "A4+1/8"
            // gives "A4+0.125", "A0+1" is unchanged, and null gives an empty string.
            return (name ?? string.Empty)
                .Replace("1/8", "0.125")
                .Replace("1/4", "0.25")
                .Replace("3/8", "0.375")
                .Replace("1/2", "0.5")
                .Replace("5/8", "0.625")
                .Replace("3/4", "0.75")
                .Replace("7/8", "0.875");
        }

        /// <summary>
        /// 根据图幅名称查找打印介质名
        /// </summary>
        public static string GetPrinterMediaName(string sheetSizeName)
        {
            // Exact-case match on the stored name or its decimal form, taking the first hit:
            // "A1+0.5" finds "A1+1/2" and returns "A1+0.5"; an unknown name gives an empty string.
            var match = StandardSizes.Find(s => s.Name == sheetSizeName || GetSafeName(s.Name) == sheetSizeName);
            return match == null ? "" : match.PrinterMediaName;
        }

        /// <summary>
        /// The stored name must match exactly, but the decimal and media forms are compared
        /// ignoring case, so "a1" and "a1+0.5" both count as standard.
        /// </summary>
        public static bool IsStandardSheetName(string sheetSizeName)
        {
            if (string.IsNullOrWhiteSpace(sheetSizeName)) return false;
            return StandardSizes.Exists(s =>
                s.Name == sheetSizeName ||
                GetSafeName(s.Name).Equals(sheetSizeName, System.StringComparison.OrdinalIgnoreCase) ||
                s.PrinterMediaName.Equals(sheetSizeName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 标准图幅尺寸表（A0 ～ A4，含加长规格）
        /// </summary>
        public static List<SheetSize> StandardSizes { get; } = new List<SheetSize>
        {
            // ── A0 基础(横放) ──
            new SheetSize("A0",      1189, 841),
            // A0 加长
            new SheetSize("A0+1/8",  1338, 841),
            new SheetSize("A0+1/4",  1486, 841),
            new SheetSize("A0+3/8",  1635, 841),
            new SheetSize("A0+1/2",  1783, 841),
            new SheetSize("A0+5/8",  1932, 841),
            new SheetSize("A0+3/4",  2080, 841),
            new SheetSize("A0+7/8",  2230, 841),
            new SheetSize("A0+1",    2378, 841),

            // ── A1 基础(横放) ──
            new SheetSize("A1",      841, 594),
            // A1 加长
            new SheetSize("A1+1/8",  946, 594),
            new SheetSize("A1+1/4",  1051, 594),
            new SheetSize("A1+3/8",  1156, 594),
            new SheetSize("A1+1/2",  1261, 594),
            new SheetSize("A1+5/8",  1366, 594),
            new SheetSize("A1+3/4",  1471, 594),
            new SheetSize("A1+7/8",  1576, 594),
            new SheetSize("A1+1",    1682, 594),

            // ── A2 基础(横放) ──
            new SheetSize("A2",      594, 420),
            // A2 加长
            new SheetSize("A2+1/8",  668, 420),
            new SheetSize("A2+1/4",  743, 420),
            new SheetSize("A2+3/8",  817, 420),
            new SheetSize("A2+1/2",  891, 420),
            new SheetSize("A2+5/8",  966, 420),
            new SheetSize("A2+3/4",  1041, 420),
            new SheetSize("A2+7/8",  1115, 420),
            new SheetSize("A2+1",    1189, 420),

            // ── A3 基础(横放) ──
            new SheetSize("A3",      420, 297),
            // A3 加长
            new SheetSize("A3+1/8",  473, 297),
            new SheetSize("A3+1/4",  525, 297),
            new SheetSize("A3+3/8",  578, 297),
            new SheetSize("A3+1/2",  630, 297),
            new SheetSize("A3+5/8",  683, 297),
            new SheetSize("A3+3/4",  735, 297),
            new SheetSize("A3+7/8",  788, 297),
            new SheetSize("A3+1",    841, 297),

            // ── A4 基础(横放) ──
            new SheetSize("A4",      297, 210),
            // A4 加长
            new SheetSize("A4+1/8",  334, 210),
            new SheetSize("A4+1/4",  371, 210),
            new SheetSize("A4+3/8",  408, 210),
            new SheetSize("A4+1/2",  446, 210),
            new SheetSize("A4+5/8",  483, 210),
            new SheetSize("A4+3/4",  520, 210),
            new SheetSize("A4+7/8",  557, 210),
            new SheetSize("A4+1",    594, 210)
        };
    }
}
