/*
 * Grid of equal-width cells: the column count follows the width, cells fill rows left to right,
 * and each row is as tall as its tallest cell. Measure and arrange each take those row heights
 * for their own column count.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuameRex.App.Ui;

public sealed class UniformPanel : Panel
{
    public double MinItemWidth { get; set; } = 320;
    public int MaxColumns { get; set; } = 6;
    public double Spacing { get; set; } = 10;
    /// <summary>
    /// Columns are capped by MaxColumns and by the child count, and never drop below one. For
    /// example, width 1000, Spacing 10 and MinItemWidth 320 give floor(1010 / 330) = 3.
    /// </summary>
    private int Columns(double width) =>
        double.IsInfinity(width) ? Math.Max(Math.Min(Children.Count, MaxColumns), 1)
            : Math.Clamp((int)((width + Spacing) / (MinItemWidth + Spacing)), 1, Math.Max(Math.Min(MaxColumns, Children.Count), 1));
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var n = Columns(available.Width);
        // With no width limit, cells take MinItemWidth.
        var w = double.IsInfinity(available.Width) ? MinItemWidth : (available.Width - Spacing * (n - 1)) / n;
        var rowCount = (Children.Count + n - 1) / n;
        var rows = new double[rowCount];
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new(w, double.PositiveInfinity));
            rows[i / n] = Math.Max(rows[i / n], Children[i].DesiredSize.Height);
        }
        var h = rows.Sum() + Spacing * Math.Max(rowCount - 1, 0);
        return new(double.IsInfinity(available.Width) ? w * n + Spacing * (n - 1) : available.Width, h);
    }
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var n = Columns(final.Width);
        var w = (final.Width - Spacing * (n - 1)) / n;
        // The column count may differ from measure's, so the rows are taken again for this one.
        var rows = new double[(Children.Count + n - 1) / n];
        for (int i = 0; i < Children.Count; i++) rows[i / n] = Math.Max(rows[i / n], Children[i].DesiredSize.Height);
        double y = 0;
        for (int r = 0; r < rows.Length; r++)
        {
            for (int c = 0; c < n; c++)
            {
                int i = r * n + c;
                if (i >= Children.Count) break;
                // Every cell is stretched to its row's height.
                Children[i].Arrange(new(c * (w + Spacing), y, w, rows[r]));
            }
            y += rows[r] + Spacing;
        }
        return final;
    }
}
