/*
 * Rewrites the text of a PMP plotter media file so its custom paper entries match a given list of
 * sheet sizes. SyncCustomPapers splits the text into lines and builds the set of entry names to
 * drop. It then handles up to three nested blocks, each found by its path of names: matching
 * numbered children are removed, freshly generated ones are appended, and all children are
 * renumbered from 0. Block lookup and child scanning rely only on lines ending with "{" and lines
 * that are exactly "}". The line list is the only shared state, so each block is searched again
 * after the previous edit has shifted line positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoCadAgentPlugin;

internal static class PmpCustomPaperTextEditor
{
    /// <summary>
    /// Matches a child header made only of digits and an opening brace, such as "  3{", which is
    /// how entries inside the size, description and size_names blocks are numbered.
    /// </summary>
    private static readonly Regex NumberedBlockStart = new Regex(@"^\s*\d+\s*\{\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the edited text and throws when the size or description block is missing. Entries
    /// named in knownPaperNames but not in desiredPaperNames are dropped. Any existing entry with
    /// the canonical name of an incoming item is dropped too, so rerunning with the same items
    /// replaces them rather than duplicating them.
    /// </summary>
    public static string SyncCustomPapers(
        string text,
        IEnumerable<CustomSheetSizeItem> items,
        IEnumerable<string> knownPaperNames,
        IEnumerable<string> desiredPaperNames)
    {
        // A trailing NUL is remembered and stripped before splitting, then added back once at the
        // end; several trailing NULs collapse into one.
        bool hasTrailingNul = (text ?? string.Empty).EndsWith("\0", StringComparison.Ordinal);
        List<string> lines = SplitLines((text ?? string.Empty).TrimEnd('\0'));
        // Case-insensitive set difference: known {"A","B"} with desired {"b"} leaves {"A"}; blank
        // known names are ignored.
        var removeSizeNames = new HashSet<string>(
            (knownPaperNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Except(desiredPaperNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (CustomSheetSizeItem item in items ?? Enumerable.Empty<CustomSheetSizeItem>())
        {
            // Items with a zero or negative side are skipped here and by IsValidItem below, so
            // they neither remove nor add entries.
            if (item == null || item.Width <= 0 || item.Height <= 0)
                continue;

            removeSizeNames.Add(PlotterCustomPaperService.CreateCanonicalPaperName(item.Width, item.Height));
        }

        // Description entries use different names from size entries, so their removal set is
        // derived from the canonical names, including the legacy form of each.
        HashSet<string> removeDescriptionNames = CreateDescriptionRemoveNames(removeSizeNames);

        if (!TryFindBlock(lines, new[] { "udm", "media", "size" }, out BlockRange sizeBlock))
            throw new InvalidOperationException("未找到 PMP 的 udm/media/size 节点");

        // The size block is edited before the description block is searched, because the edit
        // changes line counts and an earlier BlockRange would point at the wrong lines.
        ReplaceNumberedChildren(
            lines,
            sizeBlock,
            child => removeSizeNames.Contains(GetValue(child, "name")),
            (items ?? Enumerable.Empty<CustomSheetSizeItem>())
                .Where(IsValidItem)
                .Select(CreateSizeEntry));

        if (!TryFindBlock(lines, new[] { "udm", "media", "description" }, out BlockRange descriptionBlock))
            throw new InvalidOperationException("未找到 PMP 的 udm/media/description 节点");

        ReplaceNumberedChildren(
            lines,
            descriptionBlock,
            child => removeDescriptionNames.Contains(GetValue(child, "name")),
            (items ?? Enumerable.Empty<CustomSheetSizeItem>())
                .Where(IsValidItem)
                .Select(CreateDescriptionEntry));

        // This deeper path is optional; when it is absent, the text is returned without that list
        // being touched.
        if (TryFindBlock(lines, new[] { "udm", "media", "source", "Roll_Source_1", "entry", "36_INCH_ROLL", "size_names" }, out BlockRange sizeNamesBlock))
        {
            ReplaceNumberedChildren(
                lines,
                sizeNamesBlock,
                child => removeSizeNames.Contains(GetValue(child, "name")),
                (items ?? Enumerable.Empty<CustomSheetSizeItem>())
                    .Where(IsValidItem)
                    .Select(CreateSizeNameEntry));
        }

        // Lines are always rejoined with LF, so CRLF input comes back with LF endings.
        string normalized = string.Join("\n", lines);
        return hasTrailingNul ? normalized + "\0" : normalized;
    }

    private static bool IsValidItem(CustomSheetSizeItem item)
    {
        return item != null && item.Width > 0 && item.Height > 0;
    }

    /// <summary>
    /// Only names that parse as "(width x height)" contribute; each yields both the current and the
    /// legacy description name, so entries written in either form are removed.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> CreateDescriptionRemoveNames(IEnumerable<string> canonicalNames)
    {
        var removeDescriptionNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string canonicalName in canonicalNames ?? Enumerable.Empty<string>())
        {
            if (!TryParseCanonicalPaperName(canonicalName, out double width, out double height))
                continue;

            removeDescriptionNames.Add(PlotterCustomPaperService.CreateDescriptionName(width, height));
            removeDescriptionNames.Add(PlotterCustomPaperService.CreateLegacyDescriptionName(width, height));
        }

        return removeDescriptionNames;
    }

    private static List<string> CreateSizeEntry(CustomSheetSizeItem item)
    {
        // Sizes are normalized first, so the canonical name, the description name and the
        // displayed numbers all use the same values.
        PlotterCustomPaperService.NormalizePaperSize(item.Width, item.Height, out double width, out double height);
        string canonicalName = PlotterCustomPaperService.CreateCanonicalPaperName(width, height);
        string descriptionName = PlotterCustomPaperService.CreateDescriptionName(width, height);
        // Each side is shown with up to three decimals: name "X" with 420 by 297.5 gives "X (420 x
        // 297.5", then the unit text and a closing parenthesis.
        string localizedName = item.Name + " (" +
                               FormatNumber(width, "0.###") + " x " +
                               FormatNumber(height, "0.###") + "毫米)";

        // The header is always the unindented "0{", which ApplyIndentAndIndex uses to renumber and
        // re-indent the whole entry. String values open a quote without closing it, and GetValue
        // strips only that leading quote.
        return new List<string>
        {
            "0{",
            " caps_type=2",
            " name=\"" + canonicalName,
            " localized_name=\"" + localizedName,
            " media_description_name=\"" + descriptionName,
            " media_group=15",
            " landscape_mode=FALSE",
            "}"
        };
    }

    private static List<string> CreateDescriptionEntry(CustomSheetSizeItem item)
    {
        PlotterCustomPaperService.NormalizePaperSize(item.Width, item.Height, out double width, out double height);
        string descriptionName = PlotterCustomPaperService.CreateDescriptionName(width, height);
        // The printable area spans the whole sheet with zero margins: 420 by 297 gives bounds
        // 420.0 and 297.0 and printable_area 124740.0.
        double area = width * height;

        return new List<string>
        {
            "0{",
            " caps_type=2",
            " name=\"" + descriptionName,
            " media_bounds_urx=" + FormatNumber(width, "0.0"),
            " media_bounds_ury=" + FormatNumber(height, "0.0"),
            " printable_bounds_llx=0.0",
            " printable_bounds_lly=0.0",
            " printable_bounds_urx=" + FormatNumber(width, "0.0"),
            " printable_bounds_ury=" + FormatNumber(height, "0.0"),
            " printable_area=" + FormatNumber(area, "0.0"),
            " dimensional=TRUE",
            "}"
        };
    }

    private static List<string> CreateSizeNameEntry(CustomSheetSizeItem item)
    {
        PlotterCustomPaperService.NormalizePaperSize(item.Width, item.Height, out double width, out double height);
        string canonicalName = PlotterCustomPaperService.CreateCanonicalPaperName(width, height);

        return new List<string>
        {
            "0{",
            " name=\"" + canonicalName,
            " caps_type=2",
            "}"
        };
    }

    /// <summary>
    /// Rebuilds everything between the block's header and its closing brace: kept children in their
    /// original order, then new ones, numbered 0, 1, 2 and so on. Lines in the block that are not
    /// inside a numbered child are not carried over.
    /// </summary>
    private static void ReplaceNumberedChildren(
        List<string> lines,
        BlockRange block,
        Func<List<string>, bool> removePredicate,
        IEnumerable<List<string>> newChildren)
    {
        List<ChildBlock> existingChildren = GetNumberedChildBlocks(lines, block);
        var preservedChildren = new List<List<string>>();
        foreach (ChildBlock child in existingChildren)
        {
            if (removePredicate(child.Lines))
                continue;

            preservedChildren.Add(child.Lines);
        }

        preservedChildren.AddRange(newChildren ?? Enumerable.Empty<List<string>>());

        string baseIndent = GetLeadingWhitespace(lines[block.Start]);
        // New children take the indent of the first existing child. With no existing children they
        // sit one space deeper than the block header, and their values one space deeper still.
        string childIndent = existingChildren.FirstOrDefault()?.Indent ?? baseIndent + " ";
        string valueIndent = childIndent + " ";
        var replacementLines = new List<string>();
        for (int i = 0; i < preservedChildren.Count; i++)
            replacementLines.AddRange(ApplyIndentAndIndex(preservedChildren[i], i, childIndent, valueIndent));

        lines.RemoveRange(block.Start + 1, block.End - block.Start - 1);
        lines.InsertRange(block.Start + 1, replacementLines);
    }

    private static List<string> ApplyIndentAndIndex(List<string> child, int index, string childIndent, string valueIndent)
    {
        // A child whose header is indented is treated as already formatted: only its number is
        // rewritten, and its indent and body lines are kept as they are.
        if (!string.IsNullOrEmpty(GetLeadingWhitespace(child.FirstOrDefault())))
        {
            var headerOnly = new List<string>(child);
            headerOnly[0] = GetLeadingWhitespace(headerOnly[0]) + index.ToString(CultureInfo.InvariantCulture) + "{";
            return headerOnly;
        }

        // Unindented children, which include every generated entry, are laid out again: with a
        // childIndent of two spaces and index 3, "0{" becomes "  3{", " name=..." becomes "
        // name=..." and "}" becomes "  }".
        var normalized = new List<string>();
        for (int i = 0; i < child.Count; i++)
        {
            string trimmed = child[i].Trim();
            if (i == 0 && trimmed.EndsWith("{", StringComparison.Ordinal))
            {
                normalized.Add(childIndent + index.ToString(CultureInfo.InvariantCulture) + "{");
                continue;
            }

            if (trimmed == "}")
            {
                normalized.Add(childIndent + "}");
                continue;
            }

            normalized.Add(valueIndent + trimmed);
        }

        return normalized;
    }

    private static List<ChildBlock> GetNumberedChildBlocks(List<string> lines, BlockRange block)
    {
        var children = new List<ChildBlock>();
        int i = block.Start + 1;
        // Scans only the lines strictly between the block's braces, skipping anything that is not
        // a numbered header.
        while (i < block.End)
        {
            string line = lines[i];
            if (!NumberedBlockStart.IsMatch(line))
            {
                i++;
                continue;
            }

            int end = FindMatchingBrace(lines, i);
            // A child that is unclosed or closes past the block end stops the scan, so later
            // children are not collected.
            if (end < 0 || end > block.End)
                break;

            children.Add(new ChildBlock
            {
                Start = i,
                End = end,
                Indent = GetLeadingWhitespace(line),
                Lines = lines.GetRange(i, end - i + 1)
            });
            // Jumping past the child's closing brace keeps nested blocks inside a child from being
            // taken as separate children.
            i = end + 1;
        }

        return children;
    }

    /// <summary>
    /// Walks the whole text with a stack of open block names, each being the text before a trailing
    /// "{". It returns the first position where the stack equals the path (same length, compared
    /// case-insensitively) and whose brace closes.
    /// </summary>
    private static bool TryFindBlock(List<string> lines, string[] path, out BlockRange block)
    {
        var stack = new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.EndsWith("{", StringComparison.Ordinal))
            {
                // Numbered headers push names such as "0", so a path matches only when every level
                // is listed, numbered levels included.
                string name = trimmed.Substring(0, trimmed.Length - 1).Trim();
                stack.Add(name);
                if (PathEquals(stack, path))
                {
                    int end = FindMatchingBrace(lines, i);
                    if (end >= 0)
                    {
                        block = new BlockRange { Start = i, End = end };
                        return true;
                    }
                }
                continue;
            }

            // Pops only on lines that are exactly "}" after trimming; a closer met with an empty
            // stack is ignored.
            if (trimmed == "}" && stack.Count > 0)
                stack.RemoveAt(stack.Count - 1);
        }

        block = default;
        return false;
    }

    /// <summary>
    /// Counts depth from the opening line at start and returns the line whose "}" brings depth back
    /// to 0, or -1 when the text ends first. Braces inside value lines count only when a line ends
    /// with "{".
    /// </summary>
    private static int FindMatchingBrace(List<string> lines, int start)
    {
        int depth = 0;
        for (int i = start; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.EndsWith("{", StringComparison.Ordinal))
            {
                depth++;
                continue;
            }

            if (trimmed != "}")
                continue;

            depth--;
            if (depth == 0)
                return i;
        }

        return -1;
    }

    private static bool PathEquals(List<string> stack, string[] path)
    {
        if (stack.Count != path.Length)
            return false;

        for (int i = 0; i < path.Length; i++)
        {
            if (!string.Equals(stack[i], path[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the text after the first "key=" that starts a trimmed line (case-insensitive), with
    /// one leading quote removed. Because the match is at line start, "name" does not pick up
    /// localized_name or media_description_name.
    /// </summary>
    private static string GetValue(List<string> lines, string key)
    {
        string prefix = key + "=";
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            string value = trimmed.Substring(prefix.Length);
            return value.StartsWith("\"", StringComparison.Ordinal) ? value.Substring(1) : value;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads the text between the first "(" and the next ")", splits it on x or X and needs exactly
    /// two parts: "P (420 x 297)" gives 420 and 297, while a name without parentheses returns
    /// false.
    /// </summary>
    private static bool TryParseCanonicalPaperName(string canonicalName, out double width, out double height)
    {
        width = 0d;
        height = 0d;
        int start = (canonicalName ?? string.Empty).IndexOf('(');
        int end = (canonicalName ?? string.Empty).IndexOf(')', start + 1);
        if (start < 0 || end <= start)
            return false;

        string[] parts = canonicalName.Substring(start + 1, end - start - 1).Split(new[] { 'x', 'X' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return false;

        return TryParseNumber(parts[0], out width) && TryParseNumber(parts[1], out height);
    }

    /// <summary>
    /// Drops every character except digits, '.' and '-', then parses with invariant culture, so
    /// "297mm" reads as 297.
    /// </summary>
    private static bool TryParseNumber(string text, out double value)
    {
        return double.TryParse(
            new string((text ?? string.Empty).Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray()),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    private static List<string> SplitLines(string text)
    {
        // CRLF is replaced before lone CR, so one line break never becomes two.
        return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
    }

    private static string GetLeadingWhitespace(string line)
    {
        if (string.IsNullOrEmpty(line))
            return string.Empty;

        int index = 0;
        while (index < line.Length && char.IsWhiteSpace(line[index]))
            index++;

        return line.Substring(0, index);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the regional settings.
    /// </summary>
    private static string FormatNumber(double value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    private sealed class ChildBlock
    {
        public int Start;
        public int End;
        public string Indent;
        public List<string> Lines;
    }

    /// <summary>
    /// Line indices of a block's header and of its matching closing brace, both inclusive.
    /// </summary>
    private struct BlockRange
    {
        public int Start;
        public int End;
    }
}
