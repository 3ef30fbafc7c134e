/*
 * Builds a WPF flow-document table from a parsed Markdown table and fixes its column widths for a
 * given available width. Build makes one column per header cell and one row for the header and for
 * each data row, splitting every cell into plain and code runs. SizeColumns measures the same data
 * with the body font, and with a monospace font for code spans, then writes fixed widths into
 * table.Columns by header index. It therefore expects a table that Build produced from the same
 * data.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using TerminalManager.Services.Ai;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace TerminalManager.Controls;

/// <summary>Renders a Markdown table from an AI reply as a flow-document table.</summary>
internal static class AiTableView
{
    /// <summary>
    /// Added to every measured text width, which at least covers the 6 units of horizontal padding
    /// Row puts on each side of a cell.
    /// </summary>
    internal const double ColumnExtra = 14;

    public static Table Build(AiMessageSegments.MarkdownTable data)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var _ in data.Header) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        group.Rows.Add(Row(data.Header, data.Align, header: true));
        foreach (var cells in data.Rows) group.Rows.Add(Row(cells, data.Align, header: false));
        table.RowGroups.Add(group);
        return table;
    }

    private static TableRow Row(IReadOnlyList<string> cells, IReadOnlyList<AiMessageSegments.TableAlign> align, bool header)
    {
        var row = new TableRow();
        for (int i = 0; i < cells.Count; i++)
        {
            // Alignment is looked up by cell index, so align needs an entry for every cell in the
            // row.
            var paragraph = new Paragraph { Margin = new Thickness(0), TextAlignment = Alignment(align[i]) };
            foreach (var (text, code) in AiMessageSegments.SplitCell(cells[i]))
            {
                var run = new Run(text);
                if (code)
                {
                    run.FontFamily = MonoFont();
                    // A resource reference rather than a fixed brush, so the background follows
                    // later changes to the "Brush.CodeInline" resource.
                    run.SetResourceReference(TextElement.BackgroundProperty, "Brush.CodeInline");
                }
                paragraph.Inlines.Add(run);
            }
            var cell = new TableCell(paragraph) { BorderThickness = new Thickness(0.5), Padding = new Thickness(6, 2, 6, 2) };
            if (header) cell.FontWeight = FontWeights.Bold;
            cell.SetResourceReference(TableCell.BorderBrushProperty, "Brush.Border");
            if (header) cell.SetResourceReference(TextElement.BackgroundProperty, "Brush.CodeInline");
            row.Cells.Add(cell);
        }
        return row;
    }

    // Each column gets at least its longest word and at most its unwrapped
    // text; the space between the two totals is shared out proportionally.
    public static double SizeColumns(Table table, AiMessageSegments.MarkdownTable data, FontFamily font, double fontSize, double pixelsPerDip, double available)
    {
        var mono = MonoFont();
        int count = data.Header.Count;
        var minimum = new double[count];
        var natural = new double[count];
        // The header is measured first and in bold; cells past the header count are ignored, and
        // short rows add only the cells they have.
        foreach (var (cells, header) in data.Rows.Select(r => (cells: r, header: false)).Prepend((data.Header, true)))
        {
            for (int i = 0; i < count && i < cells.Count; i++)
            {
                var (min, full) = Measure(cells[i], header, font, mono, fontSize, pixelsPerDip);
                minimum[i] = Math.Max(minimum[i], min);
                natural[i] = Math.Max(natural[i], full);
            }
        }
        double minTotal = minimum.Sum(w => Math.Ceiling(w) + ColumnExtra);
        double naturalTotal = natural.Sum(w => Math.Ceiling(w) + ColumnExtra);
        // A NaN width fails the comparison and gets share 1. Example: minTotal 100, naturalTotal
        // 300, available 200 gives share (200-100)/(300-100) = 0.5. When both totals are equal,
        // the middle test returns 0 first, so there is no division by zero.
        double share = !(available < naturalTotal) ? 1 : available <= minTotal ? 0 : (available - minTotal) / (naturalTotal - minTotal);
        double total = 0;
        for (int i = 0; i < count; i++)
        {
            double min = Math.Ceiling(minimum[i]) + ColumnExtra;
            double full = Math.Ceiling(natural[i]) + ColumnExtra;
            double width = Math.Floor(min + (full - min) * share);
            // Floor keeps whole widths, and Max keeps each column at no less than its longest word
            // plus ColumnExtra.
            table.Columns[i].Width = new GridLength(Math.Max(min, width));
            total += table.Columns[i].Width.Value;
        }
        // When available is at or below minTotal, this total exceeds available.
        return total;
    }

    private static (double Min, double Full) Measure(string cell, bool header, FontFamily font, FontFamily mono, double size, double pixelsPerDip)
    {
        double longestWord = 0, word = 0, full = 0;
        foreach (var (text, code) in AiMessageSegments.SplitCell(cell))
        {
            var face = new Typeface(code ? mono : font, FontStyles.Normal, header ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            full += Width(text, face, size, pixelsPerDip);
            // The running word width carries across segments, so a word that runs from plain text
            // into a code span is measured as one word.
            var words = text.Split(' ', '\t');
            for (int i = 0; i < words.Length; i++)
            {
                if (i > 0)
                {
                    longestWord = Math.Max(longestWord, word);
                    word = 0;
                }
                if (words[i].Length > 0) word += Width(words[i], face, size, pixelsPerDip);
            }
        }
        // The last word never meets a separator, so it is compared here.
        return (Math.Max(longestWord, word), full);
    }

    private static double Width(string text, Typeface face, double size, double pixelsPerDip) =>
        text.Length == 0
            ? 0
            : new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace;

    private static TextAlignment Alignment(AiMessageSegments.TableAlign align) => align switch
    {
        AiMessageSegments.TableAlign.Center => TextAlignment.Center,
        AiMessageSegments.TableAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    private static FontFamily MonoFont() => MonoFont(Application.Current?.Resources);

    internal static FontFamily MonoFont(ResourceDictionary? resources) =>
        resources?["Font.Mono"] as FontFamily ?? new FontFamily("Consolas");
}
