using System.Text;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Parses assistant prose into a flat segment list: ordinary text, inline
/// `code`, fenced blocks, and markdown pipe tables. The model writes all
/// three the same way, so the renderer has to tell them apart.
/// Three rules keep it honest:
/// - tables only appear while prose is being built, so a pipe inside a fence
///   can never start one;
/// - a table is a header, an alignment row, then body rows, so a stray pipe
///   in ordinary text cannot trigger one on its own;
/// - one Text segment holds only prose, so a table's cells are never glued
///   onto the end of a line.
/// </summary>
public static class AiMessageSegments
{
    public enum TableAlign { None, Left, Center, Right }

    public sealed record MarkdownTable(
        IReadOnlyList<string> Header,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        IReadOnlyList<TableAlign> Align);

    public sealed record Segment(string Text, bool IsCode, bool IsBlock,
        MarkdownTable? Table = null);

    public const int MaxTableColumns = 24;

    // Rows beyond MaxTableRows are cut, bounding grid cells at roughly
    // MaxTableCells regardless of the model's shape.
    public const int MaxTableCells = 1200;

    // Past this many segments, the rest folds into one segment rather than
    // failing the message.
    public const int MaxSegments = 2000;

    // Body rows allowed for a table of the given width, keeping the header
    // and its rows within MaxTableCells.
    public static int MaxTableRows(int columns) => Math.Max(1, MaxTableCells / columns - 1);

    public static List<Segment> Parse(string? text)
    {
        // Folding runs after the full parse, so the segment cap never changes how fences, tables
        // or inline code are recognised, only how many pieces come back.
        return Bounded(ParseAll(text));
    }

    private static List<Segment> Bounded(List<Segment> segments)
    {
        if (segments.Count <= MaxSegments)
            return segments;

        // Keep the first 1999 as-is; what follows folds into one block so a
        // late header or fence lands there instead of being rendered again.
        var rest = new StringBuilder();
        // The last kept slot is the fold itself, so 2500 segments become 1999 originals plus one
        // text segment holding the other 501.
        for (int index = MaxSegments - 1; index < segments.Count; index++)
        {
            var segment = segments[index];
            // Each folded segment is written back with its fence or tick markers so the merged
            // text still reads as the model wrote it. A table segment's Text is its raw markdown,
            // so it folds as plain text.
            rest.Append(segment.IsBlock ? "```\n" + segment.Text + "\n```\n"
                : segment.IsCode ? "`" + segment.Text + "`"
                : segment.Text);
        }

        // Removes exactly the segments just appended to rest. For a count of 2500 that is 501
        // items starting at index 1999.
        segments.RemoveRange(MaxSegments - 1, segments.Count - MaxSegments + 1);
        segments.Add(new Segment(rest.ToString(), false, false));
        return segments;
    }

    private static List<Segment> ParseAll(string? text)
    {
        var result = new List<Segment>();
        if (string.IsNullOrEmpty(text))
            return result;

        int pos = 0;
        // Each pass consumes prose up to a fence, then the fence itself. An unclosed fence runs to
        // the end of the text, so the loop always ends.
        while (pos < text!.Length)
        {
            int open = text.IndexOf("```", pos, StringComparison.Ordinal);
            if (open < 0)
            {
                AddTextWithTables(result, text[pos..]);
                break;
            }

            AddTextWithTables(result, text[pos..open]);

            int bodyStart = open + 3;
            int lineEnd = FenceLineEnd(text, bodyStart);
            // The opening line is dropped only when it looks like a tag. If no newline falls
            // within the first 65 characters, nothing is dropped.
            if (lineEnd >= 0 && IsLanguageTag(text[bodyStart..lineEnd]))
                bodyStart = lineEnd + 1;

            int close = text.IndexOf("```", bodyStart, StringComparison.Ordinal);
            string body = close >= 0 ? text[bodyStart..close] : text[bodyStart..];
            // A tag on the opening line and a newline before the close are
            // fence syntax, not content. Interior lines stay intact.
            body = body.Trim('\n', '\r');
            // An empty fence adds no segment, so it cannot trim the prose before it.
            if (body.Length > 0) AddBlock(result, body);

            pos = close < 0 ? text.Length : close + 3;
        }

        return result;
    }

    // A fence info string is a language tag, not content: one word, short,
    // letters, digits and a few symbols only. The model sometimes puts the
    // first line of a command on the fence itself, and treating that word as
    // a tag would cost the command its first line.
    private static bool IsLanguageTag(string s)
    {
        s = TrimSpace(s);
        // An empty info string passes too, so a bare fence followed by a newline simply drops that
        // newline.
        if (s.Length > 20) return false;

        foreach (char c in s)
        {
            bool letterOrDigit = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');
            if (!letterOrDigit && c is not '+' and not '-' and not '#' and not '_')
                return false;
        }

        return true;
    }

    /// <summary>
    /// These are the Unicode White_Space characters; the ASCII range covers tab, line feed,
    /// vertical tab, form feed and carriage return.
    /// </summary>
    private static bool IsSpace(char c) =>
        c is >= '\x09' and <= '\x0d' or ' ' or '\u00a0' or '\u1680'
            or >= '\u2000' and <= '\u200a' or '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000';

    private static string TrimSpace(string s)
    {
        int start = 0;
        int end = s.Length;
        while (start < end && IsSpace(s[start])) start++;
        while (end > start && IsSpace(s[end - 1])) end--;
        return start == 0 && end == s.Length ? s : s[start..end];
    }

    private static int FenceLineEnd(string text, int from)
    {
        // A language tag is one short line.
        int limit = Math.Min(text.Length, from + 65);
        // Stops at the first newline only. A carriage return stays in the candidate tag, where
        // TrimSpace removes it.
        for (int i = from; i < limit; i++)
            if (text[i] == '\n') return i;
        return -1;
    }

    private static void AddTextWithTables(List<Segment> result, string text)
    {
        // Text without any pipe can never hold a table, so it skips the line-by-line scan.
        if (text.IndexOf('|') < 0)
        {
            AddTextWithInline(result, text);
            return;
        }

        int textStart = 0;
        int pos = 0;
        while (pos < text.Length)
        {
            if (TryParseTable(text, pos, out var table, out int end))
            {
                AddTextWithInline(result, text[textStart..pos]);
                AddTable(result, text[pos..end].TrimEnd('\r', '\n'), table!);
                // Scanning resumes right after the table's last row, so a following table that
                // starts there is still found.
                textStart = pos = end;
                continue;
            }

            // Not a table; move to the next line so a header line is parsed
            // once, where it actually starts.
            int next = text.IndexOf('\n', pos);
            if (next < 0) break;
            pos = next + 1;
        }

        AddTextWithInline(result, text[textStart..]);
    }

    private static bool TryParseTable(string text, int start, out MarkdownTable? table, out int end)
    {
        table = null;
        end = start;

        int headerEnd = LineEnd(text, start);
        int alignStart = headerEnd + 1;
        // A header on the last line, with no alignment line after it, is not a table.
        if (alignStart >= text.Length) return false;

        var header = SplitRow(text[start..headerEnd]);
        // Too many columns, or only empty header cells, rejects the table, so the line stays as
        // prose.
        if (header is null || header.Count > MaxTableColumns || header.All(c => c.Length == 0))
            return false;

        int alignEnd = LineEnd(text, alignStart);
        var rule = SplitRow(text[alignStart..alignEnd]);
        // The alignment row must have exactly as many cells as the header. That lets "a | b"
        // followed by an unrelated line containing a pipe fail here.
        if (rule is null || rule.Count != header.Count) return false;

        var align = new List<TableAlign>();
        foreach (string cell in rule)
        {
            bool left = cell.StartsWith(':');
            // The length check keeps a lone ":" from counting as both left and right. It then
            // leaves an empty dash run and is rejected.
            bool right = cell.Length > 1 && cell.EndsWith(':');
            string dashes = cell[(left ? 1 : 0)..(cell.Length - (right ? 1 : 0))];
            // Cells like ":-:", "---:" or "-" are valid. Any other character, or no dashes at all,
            // rejects the whole table.
            if (dashes.Length == 0 || dashes.Any(ch => ch != '-')) return false;
            align.Add(left && right ? TableAlign.Center
                : left ? TableAlign.Left
                : right ? TableAlign.Right
                : TableAlign.None);
        }

        var rows = new List<IReadOnlyList<string>>();
        end = Math.Min(alignEnd + 1, text.Length); // past the rule line
        int maxRows = MaxTableRows(header.Count);
        // Rows stop at the first line without a pipe or at the row cap, whichever comes first.
        // With 24 columns the cap is 1200 / 24 - 1 = 49 body rows.
        while (end < text.Length && rows.Count < maxRows)
        {
            int rowEnd = LineEnd(text, end);
            var row = SplitRow(text[end..rowEnd]);
            if (row is null) break;
            // Body rows are padded or truncated to the header's width, so every row of a table has
            // the same column count.
            rows.Add(Fit(row, header.Count));
            end = Math.Min(rowEnd + 1, text.Length);
        }

        table = new MarkdownTable(header, rows, align);
        return true;
    }

    private static int LineEnd(string text, int from)
    {
        int i = text.IndexOf('\n', from);
        return i >= 0 ? i : text.Length;
    }

    private static List<string> Fit(List<string> cells, int width)
    {
        if (cells.Count > width) cells.RemoveRange(width, cells.Count - width);
        while (cells.Count < width) cells.Add("");
        return cells;
    }

    private static List<string>? SplitRow(string line)
    {
        line = TrimSpace(line);

        var cells = new List<string>();
        var current = new StringBuilder();
        bool sawPipe = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // A backslash-escaped pipe becomes part of the cell text rather than a column split.
            if (c == '\\' && i + 1 < line.Length && line[i + 1] == '|')
            {
                current.Append('|');
                i++;
                continue;
            }
            if (c == '|')
            {
                sawPipe = true;
                cells.Add(TrimSpace(current.ToString()));
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // A line with no real pipe is not a row, so it ends the table or rejects the header.
        if (!sawPipe) return null;
        // One trailing empty cell is everything past the final pipe, i.e.
        // the row ended in a pipe. The leading pipe is not a column either.
        if (line[0] == '|') cells.RemoveAt(0);
        string tail = TrimSpace(current.ToString());
        // Text after the final pipe is a column only if it is non-blank. For "| a | b |" this
        // gives ["a", "b"], and for "a | b" the same.
        if (tail.Length > 0) cells.Add(tail);
        return cells;
    }

    // Inline spans inside a cell: `code`, rendered monospaced. Splitting in
    // the parser keeps an unmatched backtick from swallowing a cell or a row.
    public static List<(string Text, bool IsCode)> SplitCell(string cell)
    {
        var parts = new List<(string Text, bool IsCode)>();
        int textStart = 0;
        int pos = 0;
        while (true)
        {
            int open = cell.IndexOf('`', pos);
            if (open < 0) break;
            int close = cell.IndexOf('`', open + 1);
            if (close < 0) break;
            // Two adjacent ticks are skipped one at a time, so in "``x`" the second tick pairs
            // with the last one and "x" becomes code.
            if (close == open + 1) // empty span; look for the next opening tick
            {
                pos = open + 1;
                continue;
            }

            // An unmatched trailing tick stays in the final text part.
            if (open > textStart) parts.Add((cell[textStart..open], false));
            parts.Add((cell[(open + 1)..close], true));
            textStart = pos = close + 1;
        }

        if (textStart < cell.Length) parts.Add((cell[textStart..], false));
        return parts;
    }

    // Blocks and tables sit on their own lines, so prose following them
    // drops its leading whitespace.
    private static bool Standalone(Segment s) => s.IsBlock || s.Table is not null;

    private static void AddTable(List<Segment> result, string markdown, MarkdownTable table)
    {
        // The prose before a table loses its trailing whitespace; prose left
        // empty by that is dropped.
        if (result.Count > 0 && !result[^1].IsCode && result[^1].Table is null)
        {
            // A preceding block has IsCode set, so only prose is trimmed here; an earlier table or
            // block is left as it is.
            string trimmed = result[^1].Text.TrimEnd('\r', '\n', ' ', '\t');
            if (trimmed.Length == 0)
                result.RemoveAt(result.Count - 1);
            else
                result[^1] = result[^1] with { Text = trimmed };
        }

        result.Add(new Segment(markdown, IsCode: false, IsBlock: false, Table: table));
    }

    private static void AddTextWithInline(List<Segment> result, string text)
    {
        int textStart = 0;
        int pos = 0;

        while (true)
        {
            int open = text.IndexOf('`', pos);
            if (open < 0) break;

            int close = text.IndexOf('`', open + 1);
            if (close < 0) break;

            var inner = text.AsSpan(open + 1, close - open - 1);
            // An empty span is two adjacent ticks; a span reaching a newline
            // is stray prose. Look for the next opening tick past it.
            if (inner.Length == 0 || inner.IndexOfAny('\n', '\r') >= 0)
            {
                pos = open + 1;
                continue;
            }

            // The text up to the tick is added before the code so segment order follows the
            // source.
            AddText(result, text[textStart..open]);

            // Code that is its own line is a command and reads as one; code
            // inside a sentence stays with it and reads as a term.
            if (AloneOnItsLine(text, open, close))
                AddBlock(result, text[(open + 1)..close]);
            else
                result.Add(new Segment(text[(open + 1)..close], IsCode: true, IsBlock: false));

            textStart = pos = close + 1;
        }

        AddText(result, text[textStart..]);
    }

    private static bool AloneOnItsLine(string text, int open, int close)
    {
        // Only spaces and tabs may separate the tick from the line break or from the string's
        // edge.
        int before = open - 1;
        while (before >= 0 && text[before] is ' ' or '\t') before--;
        if (before >= 0 && text[before] is not '\n' and not '\r')
            return false;

        int after = close + 1;
        while (after < text.Length && text[after] is ' ' or '\t') after++;
        return after >= text.Length || text[after] is '\n' or '\r';
    }

    private static void AddBlock(List<Segment> result, string body)
    {
        // The prose before a block loses its trailing whitespace so the gap
        // is not doubled; prose left empty by that is dropped.
        if (result.Count > 0 && !result[^1].IsCode && result[^1].Table is null)
        {
            string trimmed = result[^1].Text.TrimEnd('\r', '\n', ' ', '\t');
            if (trimmed.Length == 0)
                result.RemoveAt(result.Count - 1);
            else
                result[^1] = result[^1] with { Text = trimmed };
        }

        result.Add(new Segment(body, IsCode: true, IsBlock: true));
    }

    private static void AddText(List<Segment> result, string text)
    {
        // Prose that follows a block or table drops its leading whitespace. Prose left empty by
        // that adds no segment.
        if (result.Count > 0 && Standalone(result[^1]))
            text = text.TrimStart('\r', '\n', ' ', '\t');

        if (text.Length > 0)
            result.Add(new Segment(text, IsCode: false, IsBlock: false));
    }
}
