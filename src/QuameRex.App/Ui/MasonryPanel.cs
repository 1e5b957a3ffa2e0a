/*
 * Stacks children into columns, each going under whichever column is currently shortest; ties go
 * to the leftmost, since IndexOf returns the first minimum. Measure records each child's column
 * and top in a list that arrange replays, recomputing only the column width from the final size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuameRex.App.Ui;

public sealed class MasonryPanel : Panel
{
    public double MinColumnWidth { get; set; } = 460;
    public int MaxColumns { get; set; } = 3;
    public double Spacing { get; set; } = 10;
    /// <summary>
    /// An unbounded width falls back to a single column of MinColumnWidth.
    /// </summary>
    private int Columns(double width) => double.IsInfinity(width) ? 1 : Math.Clamp((int)((width + Spacing) / (MinColumnWidth + Spacing)), 1, MaxColumns);
    private readonly List<(UIElement Element, int Column, double Top)> places = [];
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var n = Columns(available.Width);
        var w = double.IsInfinity(available.Width) ? MinColumnWidth : (available.Width - Spacing * (n - 1)) / n;
        var heights = new double[n];
        places.Clear();
        foreach (var item in Children)
        {
            item.Measure(new(w, double.PositiveInfinity));
            var i = Array.IndexOf(heights, heights.Min());
            places.Add((item, i, heights[i]));
            heights[i] += item.DesiredSize.Height + Spacing;
        }
        // The Spacing added after each column's last child is dropped from the height; an empty
        // panel reports zero.
        return new(double.IsInfinity(available.Width) ? w : available.Width, Math.Max(heights.Max() - Spacing, 0));
    }
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var n = Columns(final.Width);
        var w = (final.Width - Spacing * (n - 1)) / n;
        foreach (var (item, column, top) in places)
            item.Arrange(new(column * (w + Spacing), top, w, item.DesiredSize.Height));
        return final;
    }
}
