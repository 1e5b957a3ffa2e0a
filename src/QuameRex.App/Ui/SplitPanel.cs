/*
 * Switches between two layouts by width. At or above Threshold with at least two children, the
 * first two sit side by side and any others collapse to zero size; otherwise all children stack
 * with Spacing between them. Measure and arrange apply the same Side test, so both passes choose
 * the same layout.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuameRex.App.Ui;

/// <summary>
/// Lays its first two children side by side once the width reaches <c>Threshold</c>;
/// below that, all children stack vertically, each at its own height.
/// </summary>
public sealed class SplitPanel : Panel
{
    public double Threshold { get; set; } = 900;
    public double Ratio { get; set; } = 0.5; /* the first column's share */
    public double Spacing { get; set; } = 16;
    /// <summary>Make both columns as tall as the panel (sheet pages).</summary>
    public bool StretchHeight { get; set; } = true;
    private bool Side(double width) => !double.IsInfinity(width) && width >= Threshold && Children.Count >= 2;
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        if (Children.Count == 0) return new(0, 0);
        if (Side(available.Width))
        {
            // The first child gets the Ratio share of the width minus the gap and is placed at the
            // left edge; the second takes the rest. For example, width 1016, Spacing 16 and Ratio
            // 0.5 give 500 each.
            var first = (available.Width - Spacing) * Ratio;
            var second = available.Width - Spacing - first;
            /* Children beyond the two columns measure to zero. */
            Children[0].Measure(new(first, double.PositiveInfinity));
            Children[1].Measure(new(second, double.PositiveInfinity));
            // Extra children are measured and arranged at zero size, so they take no space in this
            // mode.
            for (int i = 2; i < Children.Count; i++) Children[i].Measure(new(0, 0));
            // Height is that of the taller of the two columns.
            return new(available.Width, Math.Max(Children[0].DesiredSize.Height, Children[1].DesiredSize.Height));
        }
        double h = 0, w = 0;
        foreach (var child in Children)
        {
            child.Measure(new(available.Width, double.PositiveInfinity));
            h += child.DesiredSize.Height + Spacing;
            w = Math.Max(w, child.DesiredSize.Width);
        }
        // The stacked height drops the Spacing after the last child.
        return new(double.IsInfinity(available.Width) ? w : available.Width, Math.Max(h - Spacing, 0));
    }
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        if (Children.Count == 0) return final;
        if (Side(final.Width))
        {
            var first = (final.Width - Spacing) * Ratio;
            var second = final.Width - Spacing - first;
            var height = final.Height; /* stretch: both columns take the full height */
            // With StretchHeight on, both columns take the panel's full arranged height rather
            // than their own.
            Children[0].Arrange(new(0, 0, first, StretchHeight ? height : Children[0].DesiredSize.Height));
            Children[1].Arrange(new(first + Spacing, 0, second, StretchHeight ? height : Children[1].DesiredSize.Height));
            for (int i = 2; i < Children.Count; i++) Children[i].Arrange(new(0, 0, 0, 0));
            return final;
        }
        double y = 0;
        foreach (var child in Children)
        {
            child.Arrange(new(0, y, final.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height + Spacing;
        }
        return final;
    }
}
