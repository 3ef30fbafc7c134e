using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TerminalManager.Controls
{
    /// <summary>
    /// A grid of cards that arranges them in equal columns owning their full
    /// width rather than WrapPanel's float-at-content-width. Each row is as tall
    /// as its tallest card. The column count is the largest one keeping every
    /// card at least <see cref="MinColumnWidth"/> wide.
    /// </summary>
    public sealed class AdaptiveCardGrid : Panel
    {
        public static readonly DependencyProperty MinColumnWidthProperty =
            DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(AdaptiveCardGrid),
                new FrameworkPropertyMetadata(200d,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinColumnWidth
        {
            get { return (double)GetValue(MinColumnWidthProperty); }
            set { SetValue(MinColumnWidthProperty, value); }
        }

        public static readonly DependencyProperty DividerBrushProperty =
            DependencyProperty.Register(nameof(DividerBrush), typeof(Brush), typeof(AdaptiveCardGrid),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush DividerBrush
        {
            get { return (Brush)GetValue(DividerBrushProperty); }
            set { SetValue(DividerBrushProperty, value); }
        }

        // Results of the last measure pass, consumed by ArrangeOverride and
        // OnRender; ArrangeOverride checks for a column-count change and
        // invalidates measure.
        private double[] _rowHeights = System.Array.Empty<double>();     // row i's height; for dividers
        private int _columns = 1;                                          // column count, last measure

        /// <summary>Visible children only — a Collapsed card gives up its grid slot.</summary>
        private UIElement[] Cards()
            => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToArray();

        /// <summary>The largest column count (at most one per card) that keeps each
        /// column at least <paramref name="minColumnWidth"/> wide; an unbounded
        /// width puts every card in its own column.</summary>
        internal static int ColumnsFor(int count, double width, double minColumnWidth)
        {
            // Zero or one visible card still reports one column, so the divisions by the column
            // count in measure and arrange never divide by zero.
            if (count <= 1) return 1;
            if (double.IsInfinity(width)) return count;
            // Counts down from one column per card, so the first fit is the widest layout: 5
            // cards, width 700, minimum 200 gives 3 columns (233 each), since 4 would leave only
            // 175.
            for (int columns = count; columns > 1; columns--)
            {
                if (width / columns >= minColumnWidth)
                    return columns;
            }
            return 1;
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size available)
        {
            var cards = Cards();
            _columns = ColumnsFor(cards.Length, available.Width, MinColumnWidth);
            // Under unbounded width each card is measured at infinite width, so it reports its
            // natural size instead of a share.
            double columnWidth = double.IsInfinity(available.Width)
                ? double.PositiveInfinity : available.Width / _columns;

            // Ceiling division: 7 cards in 3 columns makes 3 rows, the last holding one card.
            int rows = (cards.Length + _columns - 1) / _columns;
            _rowHeights = new double[rows];
            double defaultCardWidth = 0;
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i].Measure(new System.Windows.Size(columnWidth, double.PositiveInfinity));
                _rowHeights[i / _columns] = Math.Max(_rowHeights[i / _columns], cards[i].DesiredSize.Height);
                defaultCardWidth = Math.Max(defaultCardWidth, cards[i].DesiredSize.Width);
            }
            // With no width limit the panel asks for the widest card (at least MinColumnWidth) times
            // the column count, so every column can be as wide as the widest card and arrange keeps
            // this column count.
            double desiredWidth = double.IsInfinity(available.Width) ? Math.Max(defaultCardWidth, MinColumnWidth) * _columns : available.Width;
            // Divider positions depend on this pass's columns and row heights, so repaint them.
            InvalidateVisual();
            return new System.Windows.Size(desiredWidth, _rowHeights.Sum());
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size final)
        {
            var cards = Cards();
            // Recomputed from the final width, which can differ from the width offered during
            // measure, so the cached row heights may belong to another column count.
            int columns = ColumnsFor(cards.Length, final.Width, MinColumnWidth);
            // The row heights must match the column count MeasureOverride used —
            // if it changed since then, ask for another pass.
            if (columns != _columns)
                InvalidateMeasure();

            // Columns always split the full width evenly, so cards are stretched to their column,
            // unlike a WrapPanel.
            double columnWidth = final.Width / columns;
            double y = 0;
            for (int i = 0; i < cards.Length; i++)
            {
                int column = i % columns;
                // Moving to a new row adds the height of the row just finished; heights come from
                // the last measure.
                if (i > 0 && column == 0)
                    y += RowHeight(i / columns - 1);

                cards[i].Arrange(new Rect(column * columnWidth, y, columnWidth, RowHeight(i / columns)));
            }
            return final;
        }

        /// <summary>
        /// Reads as zero past the cached rows, which can happen while the column count changes and
        /// a new measure is pending.
        /// </summary>
        private double RowHeight(int row) => row < _rowHeights.Length ? _rowHeights[row] : 0;

        /// <summary>Paints 1 px divider lines — vertical at each inter-column boundary
        /// (full height where the last row has a card on both sides, otherwise down
        /// to the last row), horizontal at each inter-row boundary (the last one
        /// only across the columns the last row's cards fill).</summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            System.Windows.Media.Brush divider = DividerBrush;
            var cards = Cards();
            if (divider is null || cards.Length < 2) return;
            var pen = new Pen(divider, 1d);
            pen.Freeze();
            // Uses the column count from the last measure, so the lines match the row heights
            // cached in the same pass.
            double cellWidth = ActualWidth / _columns;
            const double half = 0.5; // snap the 1 px line to a pixel center

            int rowCount = _rowHeights.Length, lastRow = rowCount - 1;
            int columns = _columns;
            // With 7 cards in 3 columns and lastRow 2, this is 7 − 6 = 1 card in the last row.
            int cardsInLastRow = cards.Length - lastRow * columns;
            double top = 0;
            for (int row = 0; row < lastRow; row++)
                top += _rowHeights[row];

            // A cardless cell's edge isn't a card boundary — stop the line above the last row.
            for (int column = 1; column < columns; column++)
            {
                double x = Math.Round(column * cellWidth) - half;
                // A boundary with cards on both sides in the last row runs to the full height;
                // otherwise the line stops at the top of the last row.
                dc.DrawLine(pen, new System.Windows.Point(x, 0), new System.Windows.Point(x, column < cardsInLastRow ? ActualHeight : Math.Round(top)));
            }

            double y = 0;
            for (int row = 0; row < lastRow; row++)
            {
                y += _rowHeights[row];
                double lineY = Math.Round(y) - half;
                // The line above the last row only spans the filled cells, e.g. 1 card in a
                // 300-wide, 3-column grid draws 100 px.
                double lineWidth = row + 1 == lastRow ? Math.Round(cardsInLastRow * cellWidth) : ActualWidth;
                dc.DrawLine(pen, new System.Windows.Point(0, lineY), new System.Windows.Point(lineWidth, lineY));
            }
        }
    }
}
