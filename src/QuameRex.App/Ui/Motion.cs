/*
 * Builds the app's decorative motion. Some methods animate an element the caller passes in and
 * return it. Others build a new element, such as a badge, a row of bars, a dot or a confetti
 * layer, with its storyboard already wired. Three private helpers do the shared work: Anim binds a
 * DoubleAnimation to a target property, Transform finds or installs a centred CompositeTransform,
 * and Loop runs a storyboard while its element is in the tree. Each public method checks Reduced
 * and then either skips the motion or leaves the element in a resting state.
 */
using System;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace QuameRex.App.Ui;

/// <summary>
/// Alive but not busy: the small springs and continuous animations that give the
/// application its character — level badges, equalizer bars and confetti. Every
/// piece defers to the operating system's reduced-motion setting.
/// </summary>
public static class Motion
{
    /// <summary>
    /// Evaluated the first time Reduced is read and then fixed for the life of the process, so a
    /// later change to the system setting is not picked up. If UISettings throws, the app falls
    /// back to animating.
    /// </summary>
    static readonly Lazy<bool> still = new(() =>
    {
        try { return !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled; }
        catch (Exception) { return false; }
    });

    /// <summary>
    /// Default easing for Anim. InOut is used for the looping back-and-forth effects.
    /// </summary>
    static readonly EasingFunctionBase Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
    static readonly EasingFunctionBase InOut = new SineEase { EasingMode = EasingMode.EaseInOut };

    /// <summary>True when the operating system asks for still interfaces.</summary>
    public static bool Reduced => still.Value;

    /// <summary>
    /// Times are in milliseconds. With reverse and forever together, the value runs from→to and
    /// back without end, so one full cycle takes 2 × ms. The property is a plain name resolved
    /// against the target, which is why callers pass nameof.
    /// </summary>
    static DoubleAnimation Anim(DependencyObject target, string property, double from, double to, double ms,
        double delay = 0, bool forever = false, bool reverse = false, EasingFunctionBase ease = null)
    {
        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            BeginTime = TimeSpan.FromMilliseconds(delay),
            EasingFunction = ease ?? Ease,
            AutoReverse = reverse
        };
        if (forever) anim.RepeatBehavior = RepeatBehavior.Forever;
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        return anim;
    }

    /// <summary>
    /// Begins now if the element is already in the tree, and again on every later Loaded, so an
    /// element that is removed and reinserted restarts its loop. Stop on Unloaded returns the
    /// animated properties to their base values.
    /// </summary>
    static void Loop(FrameworkElement e, Storyboard board)
    {
        if (e.IsLoaded) board.Begin();
        e.Loaded += (_, _) => board.Begin();
        e.Unloaded += (_, _) => board.Stop();
    }

    /// <summary>
    /// Reusing an existing CompositeTransform lets several effects share one transform. Any other
    /// transform type is replaced, and the centred origin is set only when a new transform is
    /// created.
    /// </summary>
    static CompositeTransform Transform(UIElement e)
    {
        if (e.RenderTransform is CompositeTransform c) return c;
        c = new CompositeTransform();
        e.RenderTransform = c;
        e.RenderTransformOrigin = new Point(0.5, 0.5);
        return c;
    }

    /// <summary>
    /// A surface that sinks on press, through an implicit scale transition.
    /// Declined when reduce-motion is requested.
    /// </summary>
    public static void Press(UIElement e, float scale = 0.96f)
    {
        if (Reduced) return;
        // The implicit transition animates every change to Scale, both sinking and recovering,
        // over 120 ms. Scale is separate from RenderTransform, so this does not clash with
        // Transform.
        e.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(120) };
        if (e is FrameworkElement fe)
        {
            // Size changes would leave the scale centred on the control's
            // original corner; keep the press anchored on its centre.
            fe.SizeChanged += (_, a) => e.CenterPoint =
                new Vector3((float)a.NewSize.Width / 2f, (float)a.NewSize.Height / 2f, 0);
        }
        // Passing true for handled events keeps the surface sinking even when a control such as a
        // button marks the press as handled.
        e.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(
            (s, a) => e.Scale = new Vector3(scale, scale, 1)), true);
        // One restore handler serves release, cancel, capture loss and exit, so the surface cannot
        // stay sunk when the pointer leaves or is interrupted mid-press.
        void release(object s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs a) => e.Scale = Vector3.One;
        e.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(release), true);
        e.AddHandler(UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(release), true);
        e.AddHandler(UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(release), true);
        e.PointerExited += new Microsoft.UI.Xaml.Input.PointerEventHandler(release);
    }

    /// <summary>
    /// An entrance: a small rise and fade, staggered by <paramref name="index"/>.
    /// Every control in a list of many is delayed ever so slightly after the
    /// other, so the stagger is capped at eight. Nothing moves horizontally, so
    /// nothing can land outside its container. The transforms are left settled
    /// afterwards.
    /// </summary>
    public static T Rise<T>(T e, int index = 0) where T : FrameworkElement
    {
        // When skipped, the element keeps its own opacity and offset and appears at once.
        if (Reduced || !Kit.Animate) return e;
        var t = Transform(e);
        // The start values are written before the element is attached, so its first frame is
        // already lowered and faint.
        t.TranslateY = 12;
        e.Opacity = 0.15;
        var board = new Storyboard();
        // Example: index 3 gives a 120 ms delay, and index 20 is capped at 8, giving 320 ms.
        int delay = 40 * Math.Min(index, 8);
        board.Children.Add(Anim(t, nameof(CompositeTransform.TranslateY), 12, 0, 500, delay));
        board.Children.Add(Anim(e, nameof(UIElement.Opacity), 0.15, 1, 500, delay));
        // The final values are written as local values, so a later Stop, which would drop back to
        // 12 and 0.15, still leaves the element settled.
        board.Completed += (_, _) => { t.TranslateY = 0; e.Opacity = 1; };
        // Loaded fires when the element is attached, which is when it
        // actually appears. A storyboard begun when Rise was called would
        // play out unseen.
        e.Loaded += (_, _) => board.Begin();
        return e;
    }

    /// <summary>
    /// The checkpoint flame: a gentle sway and swell on the tile of a live
    /// chapter, continuous but quiet, faded to rest for a finished one.
    /// </summary>
    public static T Flame<T>(T e, bool active) where T : FrameworkElement
    {
        // A finished chapter is dimmed whether or not motion is reduced.
        if (!active)
        {
            e.Opacity = 0.45;
            return e;
        }
        if (Reduced) return e;
        var t = Transform(e);
        var board = new Storyboard();
        // Sways between -4 and 4 degrees while swelling by 8%. All three animations share an 800
        // ms duration and easing, so the sway and swell stay in step through each 1.6 s cycle.
        board.Children.Add(Anim(t, nameof(CompositeTransform.Rotation), -4, 4, 800, 0, true, true, InOut));
        board.Children.Add(Anim(t, nameof(CompositeTransform.ScaleX), 1, 1.08, 800, 0, true, true, InOut));
        board.Children.Add(Anim(t, nameof(CompositeTransform.ScaleY), 1, 1.08, 800, 0, true, true, InOut));
        Loop(e, board);
        return e;
    }

    /// <summary>
    /// The level badge: the number over a gold gradient, with a shimmer
    /// travelling across it.
    /// </summary>
    public static Border LevelBadge(int level, double size, double corner, Ty style)
    {
        // The first and last stops share a colour, and all three start at or below zero. The
        // visible 0..1 span is therefore a flat fill, with the band parked off the start edge.
        var stops = new GradientStopCollection
        {
            new GradientStop { Color = Color.FromArgb(255, 199, 166, 109), Offset = -1.0 },
            new GradientStop { Color = Color.FromArgb(255, 243, 227, 189), Offset = -0.5 },
            new GradientStop { Color = Color.FromArgb(255, 199, 166, 109), Offset = 0.0 }
        };
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = stops
        };
        var t = Kit.Text(level.ToString(), style, Kit.GoldInk);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        var badge = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(corner), Background = brush, Child = t };
        if (Reduced)
        {
            // Without motion, the stops are spread across the badge so it shows the whole gradient
            // at rest.
            stops[0].Offset = 0;
            stops[1].Offset = 0.5;
            stops[2].Offset = 1;
            return badge;
        }
        // The travelling band is the brush's own gradient stops, animated in
        // lockstep, so the beam leaves one edge and crosses the badge as a band
        // of its own width. EnableDependentAnimation is what lets a storyboard
        // move a gradient stop.
        var board = new Storyboard();
        for (int i = 0; i < 3; i++)
        {
            // Stop i runs from -1+0.5i to 2+0.5i. Stop 0 goes -1→2, stop 1 goes -0.5→2.5 and stop
            // 2 goes 0→3, so each moves 3 units and the spacing of 0.5 holds. The linear ease
            // makes the band cross at an even speed. The loop restarts with the band off one edge
            // after it has left the other, so the jump back is never seen.
            var slide = Anim(stops[i], nameof(GradientStop.Offset), -1.0 + i * 0.5, 2.0 + i * 0.5, 2400, 0,
                forever: true, ease: new PowerEase { Power = 1 });
            slide.EnableDependentAnimation = true;
            board.Children.Add(slide);
        }
        // The gradient stops are not elements, so the badge's load state drives the loop.
        Loop(badge, board);
        return badge;
    }

    /// <summary>A spring scale from 1 to <paramref name="to"/> and back — the bounce of a reached goal.</summary>
    public static void Pop(UIElement e, double to = 1.28)
    {
        // Begun at once rather than on Loaded, so the element should already be visible.
        if (Reduced) return;
        var t = Transform(e);
        var board = new Storyboard();
        // One overshoot past 1 before settling gives the spring.
        var spring = new ElasticEase { Oscillations = 1, Springiness = 4, EasingMode = EasingMode.EaseOut };
        foreach (var p in new[] { nameof(CompositeTransform.ScaleX), nameof(CompositeTransform.ScaleY) })
        {
            var a = new DoubleAnimationUsingKeyFrames();
            // No From is set, so the scale climbs linearly from whatever value it has now to the
            // peak in 140 ms.
            a.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(140), Value = to });
            a.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(560), Value = 1, EasingFunction = spring });
            Storyboard.SetTarget(a, t);
            Storyboard.SetTargetProperty(a, p);
            board.Children.Add(a);
        }
        board.Begin();
    }

    /// <summary>
    /// A row of equaliser bars. Each bar animates on its own per-bar delay,
    /// scaling about its centre.
    /// </summary>
    public static FrameworkElement EqBars(bool playing, Color primary, Color secondary, int count = 32, double maxHeight = 44)
    {
        // One star column per bar spreads the bars evenly across whatever width the row gets.
        var root = new Grid { Height = maxHeight, HorizontalAlignment = HorizontalAlignment.Stretch };
        var sb = new Storyboard();
        for (int i = 0; i < count; i++)
        {
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // peak ranges from 11 to 48, for example 11, 28, 45 and 24 for i = 0 to 3. Scaling by
            // maxHeight/48 keeps the tallest bar within maxHeight.
            int peak = 11 + (i * 17 % 38);
            var bar = new Border
            {
                Width = 3,
                Height = peak * maxHeight / 48.0,
                CornerRadius = new CornerRadius(2),
                Background = Theme.B(i % 4 < 2 ? primary : secondary),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(bar, i);
            root.Children.Add(bar);
            if (playing && !Reduced)
            {
                var t = Transform(bar);
                // Bars shrink toward their vertical centre. The delays repeat every nine bars and
                // run from 0 to 800 ms, so bars 0 and 9 move together.
                sb.Children.Add(Anim(t, nameof(CompositeTransform.ScaleY), 1, 0.35, 450, i % 9 * 100, true, true, InOut));
            }
        }
        // While stopped or reduced, each bar simply stands at its peak height with no storyboard.
        if (playing && !Reduced) Loop(root, sb);
        return root;
    }

    /// <summary>The three bars of the playing indicator, scaling from the bottom, each starting a little later in the cycle than the last.</summary>
    public static FrameworkElement MiniEq(bool playing, Color color)
    {
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = 18, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var sb = new Storyboard();
        foreach (var start in new[] { 0.0, 0.4, 0.75 })
        {
            var bar = new Border
            {
                Width = 3,
                Height = 18,
                CornerRadius = new CornerRadius(2),
                Background = Theme.B(color),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            var t = Transform(bar);
            // CenterY puts the pivot at the bar's base; the origin adds to it, so it stays at the top.
            t.CenterY = 18;
            bar.RenderTransformOrigin = new Point(0.5, 0);
            // Half height is the resting pose when nothing is animating.
            t.ScaleY = 0.5;
            if (playing && !Reduced)
                sb.Children.Add(Anim(t, nameof(CompositeTransform.ScaleY), 0.3, 1, 700, start * 700, true, true, new PowerEase { Power = 1 }));
            host.Children.Add(bar);
        }
        if (playing && !Reduced) Loop(host, sb);
        return host;
    }

    /// <summary>A small record light that breathes quietly while the live hours are being taken.</summary>
    public static FrameworkElement LiveDot()
    {
        var dot = new Ellipse { Width = 8, Height = 8, Fill = Theme.B(Color.FromArgb(255, 244, 63, 94)), VerticalAlignment = VerticalAlignment.Center };
        if (Reduced) return dot;
        var sb = new Storyboard();
        // Fades between 35% and full opacity, 800 ms each way.
        sb.Children.Add(Anim(dot, nameof(UIElement.Opacity), 0.35, 1, 800, 0, true, true, InOut));
        Loop(dot, sb);
        return dot;
    }

    /// <summary>
    /// Confetti for the completion ritual. Pieces fall where the wind places
    /// them, across the width and height given by the caller.
    /// </summary>
    public static FrameworkElement Confetti(int burst, double width, double height)
    {
        var layer = new Canvas { IsHitTestVisible = false };
        // A zero or negative width yields an empty layer. Height is not checked.
        if (Reduced || width <= 0) return layer;
        var hues = new[]
        {
            Color.FromArgb(255, 199, 166, 109), Color.FromArgb(255, 47, 116, 86),
            Color.FromArgb(255, 100, 160, 120), Color.FromArgb(255, 231, 216, 182),
            Color.FromArgb(255, 189, 39, 88), Color.FromArgb(255, 8, 121, 154)
        };
        var board = new Storyboard();
        for (int i = 0; i < 70; i++)
        {
            var p = new Rectangle { Width = 8, Height = 14, Fill = Theme.B(hues[i % hues.Length]) };
            // The centre is half the 8 × 14 piece, so each piece spins about its middle.
            var t = new CompositeTransform { CenterX = 4, CenterY = 7 };
            p.RenderTransform = t;
            // The fraction runs from 0 to 0.99 of the width. Example: burst 0, i = 1 gives 0.37 ×
            // width. Each extra burst shifts the pattern by 13, so successive bursts scatter
            // differently.
            double x = width * ((i * 37 + burst * 13) % 100 / 100.0);
            Canvas.SetLeft(p, x);
            // Starts 20 above the top, more than the piece's 14-unit height, so it enters from out
            // of sight.
            Canvas.SetTop(p, -20);
            layer.Children.Add(p);
            // Ten staggered waves, delayed from 0 to 936 ms.
            int delay = i % 10 * 104;
            // Durations range from 2210 to 2678 ms. Example: i = 1 gives 2600 × 0.99 = 2574 ms.
            double dur = 2600 * (0.85 + (i * 7 % 10) / 50.0);
            // Falling height + 40 from -20 carries each piece past the bottom edge.
            board.Children.Add(Anim(t, nameof(CompositeTransform.TranslateY), 0, height + 40, dur, delay,
                false, false, new PowerEase { Power = 1, EasingMode = EasingMode.EaseIn }));
            // The wind carries them sideways, by an amount real air would,
            // and keeps them turning; each can come from either side.
            board.Children.Add(Anim(t, nameof(CompositeTransform.TranslateX), 0, (i * 53 % 160) - 80, dur, delay));
            // Each piece turns between 0 and 719 degrees over its fall.
            board.Children.Add(Anim(t, nameof(CompositeTransform.Rotation), 0, i * 97 % 720, dur, delay));
        }
        // Loaded, as with Rise: an eagerly begun storyboard would play out
        // before the layer had a layout.
        layer.Loaded += (_, _) => board.Begin();
        return layer;
    }
}
