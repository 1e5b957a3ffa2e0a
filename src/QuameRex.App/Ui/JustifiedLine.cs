/*
 * Lays out tokens on one line or on several. Measure decides the rows and stores them along with
 * the tallest token's height, and arrange reads that state, so arrange depends on the last
 * measure. The minimum gap between tokens is 12% of that height, e.g. 3 for 25-pixel tokens.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuameRex.App.Ui;

/// <summary>
/// One line of tokens laid out at explicit positions. A short line sits centred
/// with a small gap; a fuller one is justified edge to edge. With <c>Wrap</c> on,
/// tokens that don't fit the width break into further rows.
/// </summary>
public sealed class JustifiedLine : Panel
{
    private double rowHeight;
    private readonly List<List<UIElement>> rows = [];
    public bool Wrap { get; set; }              /* wrap to further rows when too long */
    public bool Centered { get; set; }          /* always centre, never justify */

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        double total = 0, height = 0;
        foreach (var child in Children)
        {
            // Tokens are measured unconstrained, so each one reports its natural width.
            child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            total += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        rowHeight = height;
        // An unbounded width falls back to the tokens' total width.
        var width = double.IsInfinity(available.Width) ? total : available.Width;
        var minGap = height * 0.12;

        rows.Clear();
        // Without Wrap, with an unbounded width, or when the tokens plus their minimum gaps fit,
        // everything stays on one row, which can then run past the width.
        if (!Wrap || double.IsInfinity(available.Width) || total + minGap * Math.Max(Children.Count - 1, 0) <= width)
        {
            rows.Add(Children.ToList()); /* all on one row (may later extend past) */
            return new(width, height);
        }
        /* fill rows greedily with the minimum gap until the width is reached */
        var current = new List<UIElement>();
        double run = 0;
        foreach (var child in Children)
        {
            var w = child.DesiredSize.Width;
            // A token starts a new row when it would overrun the width, but the first token of a
            // row is always placed, so a token wider than the panel gets a row to itself.
            if (current.Count > 0 && run + minGap + w > width)
            {
                rows.Add(current); current = []; run = 0;
            }
            run += (current.Count == 0 ? 0 : minGap) + w;
            current.Add(child);
        }
        if (current.Count > 0) rows.Add(current);
        // Height is one shared row height for each row.
        return new(width, height * rows.Count);
    }
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var minGap = rowHeight * 0.12;
        if (rows.Count == 1)
        {
            var row = rows[0];
            var total = row.Sum(c => c.DesiredSize.Width);
            /* once the tokens fill at least ~72% of the width, justify: sit flush at
               the edges with the remaining space spread evenly between them. */
            bool justify = !Centered && row.Count > 1 && total >= final.Width * 0.72;
            var gap = justify ? Math.Max((final.Width - total) / (row.Count - 1), 0) : minGap;
            var used = total + gap * Math.Max(row.Count - 1, 0);
            // When the tokens plus gaps exceed the width, x becomes negative and the line
            // overhangs both sides equally.
            double x = justify ? 0 : (final.Width - used) / 2; /* the line sits centred */
            foreach (var child in row)
            {
                child.Arrange(new(x, (final.Height - child.DesiredSize.Height) / 2, child.DesiredSize.Width, child.DesiredSize.Height));
                x += child.DesiredSize.Width + gap;
            }
            return final;
        }
        /* wrapped rows start at the left edge with the minimum gap */
        for (int i = 0; i < rows.Count; i++)
        {
            double x = 0;
            foreach (var child in rows[i])
            {
                child.Arrange(new(x, i * rowHeight + (rowHeight - child.DesiredSize.Height) / 2, child.DesiredSize.Width, child.DesiredSize.Height));
                x += child.DesiredSize.Width + minGap;
            }
        }
        return final;
    }
}
