/*
 * Wrapping tile panel: measure walks the children once to size the rows, and arrange repeats the
 * same wrapping to group children into rows before placing them, so both passes must break rows by
 * the same rules. A row breaks when the next tile would overrun the width by more than half a
 * pixel, or when a fixed column count is full.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuameRex.App.Ui;

/// <summary>
/// A flex-wrap grid: tiles sized to an exact column count (if
/// `Columns` > 0) or natural width, wrapping to as many rows as it needs.
/// </summary>
public sealed class FlowPanel : Panel
{
    public double Spacing { get; set; } = 8;
    public double LineSpacing { get; set; } = 8;
    /// <summary>Centre each row horizontally.</summary>
    public bool Center { get; set; }
    /// <summary>Exact column count.</summary>
    public int Columns { get; set; }
    /// <summary>
    /// With Columns set and a finite width, each tile gets an equal share after the gaps: width
    /// 400, Spacing 8 and Columns 3 give (400 − 16) / 3 = 128; a width below the gaps gives 0.
    /// </summary>
    private double ItemWidth(double width) =>
        Columns <= 0 || double.IsInfinity(width)
            ? double.PositiveInfinity      /* natural width */
            : Math.Max((width - Spacing * (Columns - 1)) / Columns, 0);
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var wrap = ItemWidth(available.Width);
        double x = 0, y = 0, rowH = 0, maxW = 0;
        int count = 0;
        foreach (var child in Children)
        {
            // Natural-width tiles are measured against the whole available width, so no single
            // tile can ask for more than a row.
            child.Measure(new Windows.Foundation.Size(double.IsInfinity(wrap) ? available.Width : wrap, double.PositiveInfinity));
            var w = double.IsInfinity(wrap) ? child.DesiredSize.Width : wrap;
            if (count > 0 && (x + w > available.Width + 0.5 || (Columns > 0 && count % Columns == 0)))
            {
                y += rowH + LineSpacing; x = 0; rowH = 0;
            }
            x += w + Spacing;
            rowH = Math.Max(rowH, child.DesiredSize.Height);
            maxW = Math.Max(maxW, x - Spacing);
            count++;
        }
        // Width is the widest row when unconstrained; with Columns set it fills the available
        // width, otherwise it shrinks to the widest row. Height is zero with no children.
        return new(double.IsInfinity(available.Width) ? maxW : Math.Min(Math.Max(maxW, Columns > 0 ? available.Width : 0), available.Width), count == 0 ? 0 : y + rowH);
    }
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var wrap = ItemWidth(final.Width);
        /* group into rows first, then arrange each — `Center` span depends on the row */
        var rows = new List<List<(UIElement E, double W)>>();
        var row = new List<(UIElement, double)>();
        double x = 0;
        foreach (var child in Children)
        {
            // Natural widths are capped at the panel width, so an oversized tile still stays
            // within it.
            var w = double.IsInfinity(wrap) ? Math.Min(child.DesiredSize.Width, final.Width) : wrap;
            if (row.Count > 0 && (x + w > final.Width + 0.5 || (Columns > 0 && row.Count == Columns)))
            {
                rows.Add(row); row = []; x = 0;
            }
            row.Add((child, w));
            x += w + Spacing;
        }
        if (row.Count > 0) rows.Add(row);
        double y = 0;
        foreach (var r in rows)
        {
            var h = r.Max(c => c.E.DesiredSize.Height);
            var rowSpan = r.Sum(c => c.W) + Spacing * (r.Count - 1);
            double sx = Center ? Math.Max((final.Width - rowSpan) / 2, 0) : 0;
            foreach (var (child, w) in r)
            {
                // In column mode every tile is stretched to its row's tallest height; natural
                // tiles keep their own height at the top of the row.
                child.Arrange(new(sx, y, w, Columns > 0 ? h : child.DesiredSize.Height));
                sx += w + Spacing;
            }
            y += h + LineSpacing;
        }
        return final;
    }
}
