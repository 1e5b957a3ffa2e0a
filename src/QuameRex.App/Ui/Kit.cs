/*
 * Builds the styled WinUI pieces that the app's screens are assembled from: text styles, buttons,
 * chips, fields, switches, sliders, progress shapes, badges, cards, page headers and reflowing
 * panels. Static factories in Kit read colours from Theme.P at call time, so each element keeps
 * the palette that was active when it was built. Clickable pieces mostly start from the private
 * Clickable helper, then get sizes and radii. Paint writes both their brushes and their per-state
 * button resources, while Capsule and DimWhenDisabled add rounding and dimming through event
 * handlers. Row and Col drop null children so optional parts can be passed inline. The nested
 * Ring, Bar and Factory types hold their own state: clamped progress fractions and a per-index
 * cache of built list elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuameRex.Core;
using Color = Windows.UI.Color;

namespace QuameRex.App.Ui;

public static class Kit
{
    /// <summary>
    /// Fixed colours that stay the same in light and dark palettes, unlike the values read from
    /// Theme.P.
    /// </summary>
    public static readonly Color White = Microsoft.UI.Colors.White;
    public static readonly Color GoldInk = Color.FromArgb(255, 36, 27, 8);
    public static readonly Color Heart = Color.FromArgb(255, 208, 80, 107);
    public static readonly Color ErrorColor = Color.FromArgb(255, 198, 40, 40);
    /// <summary>
    /// NumberBadge cycles through these six tones by number, so badges 1 and 7 share a tone.
    /// </summary>
    private static readonly Tone[] BadgeTones = [Tone.Emerald, Tone.Sky, Tone.Amber, Tone.Violet, Tone.Rose, Tone.Orange];

    public static bool Animate { get; set; } = true;
    /// <summary>
    /// Read by TextAction when it builds a label, so it must be set before elements are built;
    /// arrows already created keep the direction they were given.
    /// </summary>
    public static bool Rtl { get; set; }

    /// <summary>
    /// Keeps the RGB channels and replaces alpha with a taken as a fraction of 255, e.g. a = 0.08
    /// gives (byte)20.4 = 20; callers pass fractions between 0 and 1.
    /// </summary>
    public static Color Alpha(Color c, double a) => Color.FromArgb((byte)(255 * a), c.R, c.G, c.B);
    /// <summary>
    /// Evaluated on every read: the plain text colour in the dark palette, Ink700 in the light one,
    /// so it follows whichever palette is current when an element is built.
    /// </summary>
    public static Color Strong => Theme.P.Dark ? Theme.P.Text : Theme.P.Ink700;

    /// <summary>
    /// Maps each type style to (font size, weight code for Weigh, line height, character spacing in
    /// thousandths of an em). Any style not listed, including the LabelS used by Eyebrow, Pill and
    /// the badges, falls to the last arm: 11 px, extra-bold, 14 px lines and tracking of 60.
    /// </summary>
    private static (double Size, int Weight, double Line, int Tracking) Spec(Ty t) => t switch
    {
        Ty.Display => (34, 3, 38, -40),
        Ty.HeadlineL => (30, 3, 34, -35),
        Ty.HeadlineM => (26, 3, 31, -30),
        Ty.HeadlineS => (22, 3, 27, -20),
        Ty.TitleL => (19, 3, 25, -10),
        Ty.TitleM => (16, 2, 22, 0),
        Ty.TitleS => (14, 2, 20, 0),
        Ty.BodyL => (16, 0, 25, 0),
        Ty.BodyM => (14, 0, 21, 0),
        Ty.BodyS => (12, 0, 17, 0),
        Ty.LabelL => (14, 2, 18, 0),
        Ty.LabelM => (12, 2, 16, 0),
        _ => (11, 3, 14, 60),
    };

    /// <summary>0 regular, 1 semibold, 2 bold, 3 extra-bold — matching the bundled families.</summary>
    public static void Weigh(TextBlock t, int weight)
    {
        (t.FontFamily, t.FontWeight) = weight switch
        {
            1 => (Theme.UiSemiBold, FontWeights.Normal),
            2 => (Theme.UiBold, FontWeights.Bold),
            3 => (Theme.UiExtraBold, FontWeights.Normal),
            _ => (Theme.UiFont, FontWeights.Normal),
        };
    }

    /// <summary>
    /// Builds a TextBlock from the style's Spec, with each explicit argument overriding one part.
    /// maxLines 0 means unlimited wrapping. A value of 1 gives a single unwrapped line ending in an
    /// ellipsis. Values above 1 wrap at whole words, capped at that many lines. An explicit size
    /// sets LineHeight to 0, which means automatic, because the spec's line height only fits the
    /// spec's size.
    /// </summary>
    public static TextBlock Text(string text, Ty style = Ty.BodyM, Color? color = null, int maxLines = 0,
        TextAlignment? align = null, int? weight = null, double? size = null)
    {
        var (sz, w, line, tracking) = Spec(style);

        var tb = new TextBlock
        {
            Text = text,
            FontSize = size ?? sz,
            Foreground = Theme.B(color ?? Theme.P.Text),
            CharacterSpacing = tracking,
            // Whole words: a single long token wrapping mid-syllable ("البق…رة")
            // is exactly what makes Arabic look broken. Wrap only at word
            // boundaries; only a label too long for its whole line is trimmed.
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.WrapWholeWords,
            TextTrimming = maxLines > 0 ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            LineHeight = size is null ? line : 0,
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
            TextAlignment = align ?? TextAlignment.Start,
            IsTextScaleFactorEnabled = true,
        };
        // MaxLines is set only above 1: NoWrap already holds a single line for 1, and 0 leaves the
        // line count open.
        if (maxLines > 1)
        {
            tb.MaxLines = maxLines;
        }

        // An explicit weight replaces the spec's weight code. Weigh then picks the bundled family
        // and FontWeight for that code, so the font family always comes from here, never from the
        // initializer.
        Weigh(tb, weight ?? w);
        return tb;
    }

    /// <summary>
    /// Shortcut for secondary text in the palette's Muted colour, BodyS unless a style is given.
    /// </summary>
    public static TextBlock Muted(string text, Ty style = Ty.BodyS, int maxLines = 0) => Text(text, style, Theme.P.Muted, maxLines);

    /// <summary>
    /// Arabic-script label in the Amiri families that always flows right to left, whatever the
    /// page's flow. maxLines 1 keeps it on one trimmed line. Any other value only switches on
    /// wrapping; no line cap is applied here.
    /// </summary>
    public static TextBlock Arabic(string text, double size, Color? color = null, bool bold = false, int maxLines = 1)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = bold ? Theme.AmiriBold : Theme.Amiri,
            FontSize = size,
            Foreground = Theme.B(color ?? Theme.P.Ink500),
            FlowDirection = FlowDirection.RightToLeft,
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Verse text in the Quran font with a line pitch of 1.9 times the size, e.g. 28 px type gives
    /// 53.2 px lines. BlockLineHeight makes every line exactly that tall, whatever glyphs it holds.
    /// </summary>
    public static TextBlock QuranText(string text, double size, Color? color = null, TextAlignment align = TextAlignment.Center)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = Theme.Quran,
            FontSize = size,
            LineHeight = size * 1.9,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Theme.B(color ?? Theme.P.Text),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = align,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// Upper-cases with the invariant culture; scripts without case, such as Arabic, come through
    /// unchanged. It always renders as one trimmed LabelS line.
    /// </summary>
    public static TextBlock Eyebrow(string text, Color? color = null) =>
        Text(text.ToUpperInvariant(), Ty.LabelS, color ?? Theme.P.Ink500, maxLines: 1);

    /// <summary>
    /// Draws a glyph from the filled or outlined icon font. Text scaling is off, so icons keep
    /// their box size when the user enlarges text. Only the glyphs in the list are mirrored under
    /// right-to-left flow; every other glyph is drawn as is.
    /// </summary>
    public static FontIcon Icon(string ic, double size = 24, Color? color = null, bool outlined = false)
    {
        return new FontIcon
        {
            Glyph = ic,
            FontFamily = outlined ? Theme.IconsOutlined : Theme.IconsFilled,
            FontSize = size,
            Foreground = Theme.B(color ?? Theme.P.Text),
            IsTextScaleFactorEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MirroredWhenRightToLeft = ic is Ic.ArrowBack or Ic.ArrowForward or Ic.ChevronStart or Ic.ChevronEnd or Ic.ShortText or Ic.OpenInNew
                or Ic.PlaylistAdd or Ic.PlaylistPlay or Ic.Send or Ic.Before or Ic.Next,
        };
    }

    /// <summary>
    /// Square tile with a corner radius of 30% of the side and an icon half the side, e.g. size 40
    /// gives radius 12 and a 20 px outlined icon.
    /// </summary>
    public static Border IconTile(string ic, Tone tone = Tone.Emerald, double size = 40)
    {
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.3),
            Background = Theme.B(Tones.Bg(tone)),
            Child = Icon(ic, size * 0.5, Tones.Fg(tone), outlined: true),
        };
    }

    /// <summary>
    /// Tone-tinted label that resets the LabelS tracking from 60 to 0. Capsule then keeps the
    /// radius at half the measured height.
    /// </summary>
    public static Border Pill(string text, Tone tone)
    {
        var label = Text(text, Ty.LabelS, Tones.Fg(tone), maxLines: 1);
        label.CharacterSpacing = 0;
        return Capsule(new Border
        {
            Background = Theme.B(Tones.Bg(tone)),
            Padding = new Thickness(8, 2, 8, 2),
            Child = label,
            VerticalAlignment = VerticalAlignment.Center,
        });
    }

    /// <summary>
    /// Stacks only the non-null children, in order, so callers can pass cond ? element : null
    /// inline.
    /// </summary>
    public static StackPanel Col(double spacing, params UIElement?[] children)
    {
        var s = new StackPanel { Spacing = spacing };
        foreach (var c in children)
        {
            if (c is not null)
            {
                s.Children.Add(c);
            }
        }

        return s;
    }

    /// <summary>
    /// Materializes the sequence once and defers to the params overload, so the same null skipping
    /// applies.
    /// </summary>
    public static StackPanel Col(double spacing, IEnumerable<UIElement?> children) => Col(spacing, children.ToArray());

    /// <summary>
    /// A column that fills the band its row's star weights give it and
    /// centers its content there — how a voice card or an option row fills
    /// its share of the window instead of huddling at the top of one.
    /// </summary>
    public static Weight W(UIElement child, double weight = 1)
    {
        // Sets VerticalAlignment locally to Center; Row sees this local value and leaves it alone.
        return new Weight { Child = child, Value = weight, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The bare 1* band — a spacer row in what would otherwise overflow its content.</summary>
    public static Weight Grow() => new() { Value = 1 };

    /// <summary>
    /// One-row Grid that gives each non-null child its own column: a Weight becomes a star column
    /// of its Value, and anything else an Auto column. Column numbers count only non-null children,
    /// so for (icon, null, text) the text lands in column 1. With several Weights, the widths are
    /// split by their values, e.g. 2 and 1 share the free width two to one.
    /// </summary>
    public static Grid Row(double spacing, params UIElement?[] children)
    {
        var g = new Grid { ColumnSpacing = spacing };
        var i = 0;
        foreach (var c in children)
        {
            if (c is null)
            {
                continue;
            }

            g.ColumnDefinitions.Add(c switch
            {
                Weight wt => new ColumnDefinition { Width = new GridLength(wt.Value, GridUnitType.Star) },
                _ => new ColumnDefinition { Width = GridLength.Auto },
            });
            Grid.SetColumn((FrameworkElement)c, i++);
            // Centres a child vertically only when no local VerticalAlignment exists. This means
            // Top or Bottom applied before Row is kept. A value that comes only from a style does
            // not count as local.
            if (c is FrameworkElement fe && fe.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            g.Children.Add(c);
        }

        return g;
    }

    public static Grid Row(double spacing, IEnumerable<UIElement?> children) => Row(spacing, children.ToArray());

    /// <summary>
    /// This and the Top, Bottom and Centered helpers return the same element, so they can wrap an
    /// argument inline, e.g. Margin(Icon(...), 14, 0, 4, 0).
    /// </summary>
    public static T Margin<T>(T e, double left, double top, double right, double bottom) where T : FrameworkElement
    {
        e.Margin = new Thickness(left, top, right, bottom);
        return e;
    }

    public static T Top<T>(T e) where T : FrameworkElement
    {
        e.VerticalAlignment = VerticalAlignment.Top;
        return e;
    }

    public static T Bottom<T>(T e) where T : FrameworkElement
    {
        e.VerticalAlignment = VerticalAlignment.Bottom;
        return e;
    }

    public static T Centered<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        return e;
    }

    /// <summary>
    /// FlowPanel of the non-null items; spacing is used both between items and between wrapped
    /// lines.
    /// </summary>
    public static FlowPanel Chips(IEnumerable<UIElement?> items, double spacing = 8, bool center = false)
    {
        var p = new FlowPanel { Spacing = spacing, LineSpacing = spacing, Center = center };
        foreach (var i in items)
        {
            if (i is not null)
            {
                p.Children.Add(i);
            }
        }

        return p;
    }

    /// <summary>
    /// The params form always uses spacing 8 and no centring.
    /// </summary>
    public static FlowPanel Chips(params UIElement?[] items) => Chips(items, 8);

    /// <summary>
    /// A card deck sized by a *minimum width*, so it reflows with the window
    /// instead of pinning a column count. Every card in a line is equally
    /// wide, because every cell is an equal share of the width the column
    /// count leaves over. What fits is a count, not a number the design
    /// assumed. These are windows, not phones.
    /// </summary>
    public static UniformPanel Cards(IEnumerable<UIElement?> items, double minWidth = 360, int maxColumns = 6, double spacing = 10)
    {
        var p = new UniformPanel { MinItemWidth = minWidth, MaxColumns = maxColumns, Spacing = spacing };
        var i = 0;
        foreach (var c in items)
        {
            if (c is not null)
            {
                // Each FrameworkElement goes through Motion.Rise with its position among the
                // non-null items, so skipped nulls leave no gap in that sequence. Other UIElements
                // are added as they are.
                p.Children.Add(c is FrameworkElement f ? Motion.Rise(f, i++) : c);
            }
        }

        return p;
    }

    /// <summary>
    /// Loosely sized tiles in a pinned number of equal columns — screens
    /// that scramble below a width rather than reflow through it.
    /// </summary>
    public static MasonryPanel Masonry(IEnumerable<UIElement?> items, double minWidth = 460, int maxColumns = 3, double spacing = 10)
    {
        // Nulls are skipped; unlike Cards, items are added without Motion.Rise.
        var p = new MasonryPanel { MinColumnWidth = minWidth, MaxColumns = maxColumns, Spacing = spacing };
        foreach (var i in items)
        {
            if (i is not null)
            {
                p.Children.Add(i);
            }
        }

        return p;
    }

    /// <summary>
    /// Two halves that stand side by side while the window is at least
    /// <paramref name="threshold"/> wide and scramble one above the other below it.
    /// The <paramref name="ratio"/> is the leading half's share of the width.
    /// </summary>
    public static SplitPanel Split(UIElement first, UIElement second, double threshold = 900, double ratio = 0.5, double spacing = 16, bool stretch = true)
    {
        // The collection initializer adds first and then second, so first is the leading half
        // whose share Ratio sets.
        return new SplitPanel { Threshold = threshold, Ratio = ratio, Spacing = spacing, StretchHeight = stretch, Children = { first, second } };
    }

    /// <summary>
    /// Repeats a card until the surface runs out of room — a design that
    /// decides how many columns fit decides how many will fit. A sidebar
    /// takes room but keeps none (windows expose no size that has had it
    /// subtracted), so columns are checked against the width one trial width
    /// up in the same layout pass — an Invalidate ladder would clear every
    /// virtualized element between steps.
    /// </summary>
    public static ItemsRepeater CardGrid<T>(IReadOnlyList<T> items, Func<T, UIElement?> build, double minWidth = 380, double rowSpacing = 8, double columnSpacing = 10)
    {
        // Fill stretch widens items so each row's items share the available width equally once
        // MinItemWidth has decided the column count.
        var layout = new UniformGridLayout
        {
            MinItemWidth = minWidth,
            MinRowSpacing = rowSpacing,
            MinColumnSpacing = columnSpacing,
            ItemsStretch = UniformGridLayoutItemsStretch.Fill,
            ItemsJustification = UniformGridLayoutItemsJustification.Start,
        };
        // The source is the list of indexes 0..Count-1, not the items themselves; the Factory
        // turns each index back into build(items[i]). The count is taken once here, so items added
        // to the list later are never shown.
        var r = new ItemsRepeater { Layout = layout, ItemsSource = Enumerable.Range(0, items.Count).ToList(), ItemTemplate = new Factory(i => build(items[i])) };
        r.SizeChanged += (_, e) =>
        {
            // Counts how many minWidth columns fit, with one spacing per column: (width + spacing)
            // / (minWidth + spacing). Only when that is 1 does the minimum drop to width − 1, so a
            // single card fits a narrower window. For example, minWidth 380, spacing 10 and width
            // 300 give 310/390 = 0, clamped to 1, so MinItemWidth becomes 299. A width of 800
            // gives 810/390 = 2, and the minimum returns to 380.
            var width = Math.Max(1, (int)((e.NewSize.Width + columnSpacing) / (minWidth + columnSpacing))) == 1
                ? Math.Max(e.NewSize.Width - 1, 1)
                : minWidth;
            // Writes only on a change above half a pixel, so resizes that leave the target
            // unchanged don't touch the layout's settings.
            if (Math.Abs(layout.MinItemWidth - width) > 0.5)
            {
                layout.MinItemWidth = width;
            }
        };
        return r;
    }

    /// <summary>A reflowing list of full-width rows that inflates rows only as the user reaches them.</summary>
    public static ItemsRepeater LazyList<T>(IReadOnlyList<T> items, Func<T, UIElement?> build, double spacing = 8)
    {
        // Uses the same index-source scheme as CardGrid. StackLayout asks the Factory only for
        // indexes near the viewport, and the Factory keeps each row once it has been built.
        var r = new ItemsRepeater
        {
            Layout = new StackLayout { Spacing = spacing },
            ItemsSource = Enumerable.Range(0, items.Count).ToList(),
            ItemTemplate = new Factory(i => build(items[i])),
        };
        return r;
    }

    /// <summary>
    /// Wraps content in a scroller that scrolls only vertically. The padding becomes the content's
    /// Margin, replacing any margin the caller set. Content that is not a FrameworkElement gets no
    /// padding.
    /// </summary>
    public static ScrollViewer Page(UIElement content, Thickness? padding = null)
    {
        if (content is FrameworkElement fe)
        {
            fe.Margin = padding ?? new Thickness(28, 8, 28, 40);
        }

        return new ScrollViewer
        {
            Content = content,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Tag = "page",
        };
    }

    /// <summary>Keeps a [Border] or a [Control] fully rounded at any height.</summary>
    public static T Capsule<T>(this T b) where T : FrameworkElement
    {
        // On every SizeChanged the radius becomes half the new height, e.g. a 44 px high element
        // gets 22. Until the first layout, the element keeps the radius it already had. Only a
        // Border or a Control is rounded; any other element type is left as is.
        b.SizeChanged += (_, e) =>
        {
            var radius = new CornerRadius(e.NewSize.Height / 2);

            switch (b)
            {
                case Border border:

                    border.CornerRadius = radius;
                    break;

                case Control ctl:

                    ctl.CornerRadius = radius;
                    break;
            }
        };
        return b;
    }

    /// <summary>
    /// Paints one control — and all three standard states, because the guard
    /// repaints every Button, and a button does not know whether it sits on
    /// the shelf or on the sheet. The pressed and hovered colours arrive as
    /// the theme resolves, which builds the set exact instead of guessed.
    /// </summary>
    public static void Paint(Microsoft.UI.Xaml.Controls.Control b, Color background, Color border, Color? hover = null, Color? pressed = null, Color? hoverBorder = null)
    {
        // Sets the resting brushes directly, then writes the theme resources that the Button,
        // ToggleButton and RepeatButton templates read per state into this element's own
        // Resources, so only this control is affected. Fallbacks: hover uses background, and
        // pressed uses hover, then background. Both border states use hoverBorder or border.
        // Disabled states reuse the resting colours.
        b.Background = Theme.B(background);
        b.BorderBrush = Theme.B(border);
        foreach (var k in new[] { "Button", "ToggleButton", "RepeatButton" })
        {
            b.Resources[$"{k}Background"] = Theme.B(background);
            b.Resources[$"{k}BackgroundPointerOver"] = Theme.B(hover ?? background);
            b.Resources[$"{k}BackgroundPressed"] = Theme.B(pressed ?? hover ?? background);
            b.Resources[$"{k}BackgroundDisabled"] = Theme.B(background);
            b.Resources[$"{k}BorderBrush"] = Theme.B(border);
            b.Resources[$"{k}BorderBrushPointerOver"] = Theme.B(hoverBorder ?? border);
            b.Resources[$"{k}BorderBrushPressed"] = Theme.B(hoverBorder ?? border);
            b.Resources[$"{k}BorderBrushDisabled"] = Theme.B(border);
        }
    }

    /// <summary>
    /// Gives 0.38 opacity while disabled, both now and on every later IsEnabled change. Because
    /// Paint keeps disabled colours equal to resting ones, this opacity is the only visual cue for
    /// the disabled state.
    /// </summary>
    private static void DimWhenDisabled(Control c)
    {
        // Matches the platform's disabled control; the page behind stays the judge.
        c.Opacity = c.IsEnabled ? 1.0 : 0.38;
        c.IsEnabledChanged += (_, _) => c.Opacity = c.IsEnabled ? 1.0 : 0.38;
    }

    /// <summary>
    /// A real Button in invisible clothes: keyboard-operable, in the tab order,
    /// click-scaling — where the Android surface is a clickable div. Callers
    /// add the corner radius that matches their painted shape.
    /// </summary>
    private static Button Clickable(UIElement content, Action onClick, string? name)
    {
        // Content stretches to fill the button and padding starts at zero, so the caller's content
        // sets the hit area. The 1 px border suits callers that paint an edge; Tap, IconButton and
        // PlayButton set it back to 0.
        var b = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            IsTabStop = true,
            UseSystemFocusVisuals = true,
        };
        b.Click += (_, _) => onClick();
        // A name becomes both the accessible name and the tooltip. Without one the button has
        // neither, which is why Chip and Filled set an accessible name themselves.
        if (name is not null)
        {
            AutomationProperties.SetName(b, name);
            ToolTipService.SetToolTip(b, name);
        }

        // Every button built through Clickable gets the Motion.Press effect with the value 0.96.
        Motion.Press(b, 0.96f);
        return b;
    }

    /// <summary>
    /// Returns a plain Border when there is no click action and a Clickable Button otherwise, with
    /// the same fill, edge, padding and radius either way. The return type is therefore
    /// FrameworkElement, and callers cannot count on a Button.
    /// </summary>
    public static FrameworkElement Card(UIElement content, Action? onClick = null, Color? color = null,
        Color? border = null, Thickness? padding = null, string? name = null, double radius = 20)
    {
        var fill = color ?? Theme.P.Card;
        var edge = border ?? Theme.P.Line;
        var inner = padding ?? new Thickness(16);

        if (onClick is null)
        {
            return new Border
            {
                Child = content,
                Background = Theme.B(fill),
                BorderBrush = Theme.B(edge),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(radius),
                Padding = inner,
            };
        }

        var b = Clickable(content, onClick, name);
        b.Padding = inner;
        b.CornerRadius = new CornerRadius(radius);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.VerticalAlignment = VerticalAlignment.Stretch;
        // Only the clickable form gets state colours. Hover keeps the fill and only turns the
        // border Ink300; pressed is Ink100 in the dark palette and Ink50 in the light one.
        Paint(b, fill, edge, pressed: Theme.P.Dark ? Theme.P.Ink100 : Theme.P.Ink50, hoverBorder: Theme.P.Ink300);
        return b;
    }

    /// <summary>A full-height hit layer for whole rows, answering like the pages.</summary>
    public static Button Tap(UIElement content, Action onClick, string? name = null, Color? color = null, double radius = 12, Thickness? padding = null)
    {
        // Borderless, full-width hit area. With no color it is transparent at rest, with Ink500 at
        // 8% alpha on hover and 14% when pressed. With a color, that colour holds in every state.
        var b = Clickable(content, onClick, name);
        b.BorderThickness = new Thickness(0);
        b.CornerRadius = new CornerRadius(radius);
        b.Padding = padding ?? new Thickness(0);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        var c = color ?? Microsoft.UI.Colors.Transparent;
        Paint(b, c, Microsoft.UI.Colors.Transparent,
            hover: color is null ? Alpha(Theme.P.Ink500, 0.08) : c,
            pressed: color is null ? Alpha(Theme.P.Ink500, 0.14) : c);
        return b;
    }

    /// <summary>
    /// Icon-and-text row; a null icon is dropped by Row, so the text then sits in column 0.
    /// </summary>
    private static Grid Label(string text, string? icon, Color color, Ty style = Ty.LabelL, double iconSize = 18)
    {
        var t = Text(text, style, color, maxLines: 1);
        return Row(8, icon is null ? null : Icon(icon, iconSize, color), t);
    }

    /// <summary>
    /// The selection look is fixed when the chip is built: selected chips are Ink700 with white
    /// text and icon, others use the card colour with Strong text. Showing a new selection means
    /// building new chips.
    /// </summary>
    public static Button Chip(string label, bool selected, Action onClick, string? icon = null)
    {
        var content = Row(6, icon is null ? null : Icon(icon, 16, selected ? White : Theme.P.Ink500),
            Text(label, Ty.LabelM, selected ? White : Strong, maxLines: 1));

        var b = Clickable(content, onClick, null);
        b.MinHeight = 36;
        b.Padding = new Thickness(14, 8, 14, 8);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.CornerRadius = new CornerRadius(18);
        Paint(b, selected ? Theme.P.Ink700 : Theme.P.Card, selected ? Theme.P.Ink700 : Theme.P.Line,
            hover: selected ? Theme.P.Ink600 : Theme.P.Ink50,
            pressed: selected ? Theme.P.Ink700 : Theme.P.Ink100,
            hoverBorder: selected ? Theme.P.Ink600 : Theme.P.Ink300);
        // Capsule replaces the 18 px starting radius with half the measured height, so a chip
        // taller than 36 stays fully round.
        Capsule(b);
        AutomationProperties.SetName(b, label);
        // The ItemStatus carries the selection for accessibility tools, since a chip's look alone
        // does not expose it.
        AutomationProperties.SetItemStatus(b, selected ? "selected" : "");
        return b;
    }

    /// <summary>
    /// Horizontal row of chips with a hidden scrollbar. Each lambda captures its own loop id, so
    /// every chip reports its own tab. When selected is null or matches no id, nothing is scrolled
    /// into view. With duplicate ids, the last match is the chip brought into view.
    /// </summary>
    public static ScrollViewer ChipTabs(IEnumerable<(string Id, string Label)> tabs, string? selected, Action<string> onSelect)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button? current = null;
        foreach (var (id, label) in tabs)
        {
            var chip = Chip(label, id == selected, () => onSelect(id));
            if (id == selected)
            {
                current = chip;
            }

            row.Children.Add(chip);
        }

        // The selected chip is brought into view once it has been laid out.
        var scroller = new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        if (current is not null)
        {
            // Waits for Loaded because the chip has no position inside the scroller before layout.
            // Animation is off, so the row appears already scrolled to the chip.
            current.Loaded += (_, _) => current.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        }

        return scroller;
    }

    /// <summary>
    /// Common base for pill buttons. The radius starts at half the minimum height, and Capsule then
    /// tracks the real height. The button is left-aligned unless stretch is set, and the label
    /// doubles as the accessible name.
    /// </summary>
    private static Button Filled(string label, Action onClick, string? icon, bool enabled, bool stretch,
        Color bg, Color fg, Color hover, Color pressed, Color border, double height = 44)
    {
        var content = Label(label, icon, fg, Ty.LabelL);
        var b = Clickable(content, onClick, null);
        b.MinHeight = height;
        b.Padding = new Thickness(18, 10, 18, 10);
        b.CornerRadius = new CornerRadius(height / 2);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // IsEnabled is set before DimWhenDisabled, so its first opacity already matches the
        // requested state.
        b.IsEnabled = enabled;
        Paint(b, bg, border, hover, pressed);
        Capsule(b);
        DimWhenDisabled(b);
        AutomationProperties.SetName(b, label);
        return b;
    }

    /// <summary>
    /// The pressed colour depends on the palette: Ink500 in dark and Ink800 in light, so a press
    /// always differs from the Ink700 rest.
    /// </summary>
    public static Button DarkButton(string label, Action onClick, string? icon = null, bool enabled = true, bool stretch = false) =>
        Filled(label, onClick, icon, enabled, stretch, Theme.P.Ink700, White, Theme.P.Ink600,
            Theme.P.Dark ? Theme.P.Ink500 : Theme.P.Ink800, Theme.P.Ink700);

    public static Button OutlineButton(string label, Action onClick, string? icon = null, bool enabled = true, bool stretch = false)
    {
        // Transparent at rest with an Ink300 border, Strong text, and 8% and 16% Ink500 washes on
        // hover and press. The padding is then narrowed by 2 px per side from what Filled set.
        var b = Filled(label, onClick, icon, enabled, stretch, Microsoft.UI.Colors.Transparent, Strong,
            Alpha(Theme.P.Ink500, 0.08), Alpha(Theme.P.Ink500, 0.16), Theme.P.Ink300);
        b.Padding = new Thickness(16, 10, 16, 10);
        return b;
    }

    public static Button GoldButton(string label, Action onClick, string? icon = null)
    {
        // Always enabled and stretched, 52 px high, with GoldInk text on Gold400.
        var b = Filled(label, onClick, icon, true, true, Theme.P.Gold400, GoldInk, Theme.P.Gold200, Theme.P.Gold600, Theme.P.Gold400, height: 52);

        // Reaches into the Row built by Label and restyles its first TextBlock as bold 14 px. An
        // icon, if any, is a FontIcon, so the first TextBlock is still the label.
        if (b.Content is Grid g && g.Children.OfType<TextBlock>().FirstOrDefault() is { } t)
        {
            Weigh(t, 2);
            t.FontSize = 14;
        }

        return b;
    }

    /// <summary>One line of type. No pill, no frame, no fill.</summary>
    public static Button TextButton(string label, Action onClick, Color? color = null, bool enabled = true)
    {
        // A Tap with a transparent background around one LabelL line, left-aligned instead of
        // Tap's stretch.
        var b = Tap(Text(label, Ty.LabelL, color ?? Theme.P.Ink500, maxLines: 1), onClick,
            padding: new Thickness(12, 10, 12, 10), radius: 20);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.IsEnabled = enabled;
        DimWhenDisabled(b);
        return b;
    }

    /// <summary>A text-only inline action with an arrow, sized for a compact card footer.</summary>
    public static Button TextAction(string label, Action onClick)
    {
        // Rtl picks a left-pointing arrow and otherwise a right-pointing one, appended after the
        // label text.
        var t = Text(Rtl ? $"{label} ←" : $"{label} →", Ty.LabelL, Theme.P.Ink500, maxLines: 1);
        var b = Tap(t, onClick, radius: 10, padding: new Thickness(6, 4, 6, 4));
        b.HorizontalAlignment = HorizontalAlignment.Right;
        return b;
    }

    public static Button RoundIcon(string ic, string description, Action onClick, double size = 40, bool filled = false, bool enabled = true, Color? tint = null)
    {
        // Icon colour precedence: tint, then white on a filled circle, then Strong. The icon is
        // 48% of the circle, e.g. about 19.2 px in a 40 px button.
        var col = tint ?? (filled ? White : Strong);
        var b = Clickable(Icon(ic, size * 0.48, col), onClick, description);
        b.Width = b.Height = size;
        b.CornerRadius = new CornerRadius(size / 2);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.IsEnabled = enabled;
        // A filled circle uses the dark-button colours. Otherwise the circle is transparent with a
        // Line border and Ink500 washes of 8% and 16%.
        if (filled)
        {
            Paint(b, Theme.P.Ink700, Theme.P.Ink700, hover: Theme.P.Ink600, pressed: Theme.P.Dark ? Theme.P.Ink500 : Theme.P.Ink800);
        }
        else
        {
            Paint(b, Microsoft.UI.Colors.Transparent, Theme.P.Line, hover: Alpha(Theme.P.Ink500, 0.08), pressed: Alpha(Theme.P.Ink500, 0.16), hoverBorder: Theme.P.Ink300);
        }
        DimWhenDisabled(b);
        return b;
    }

    public static Button IconButton(string ic, string description, Action onClick, Color? tint = null,
        double size = 24, bool enabled = true, bool outlined = false, double box = 44)
    {
        // The glyph size and the hit box are separate: by default a 24 px icon sits in a 44 px
        // round target, borderless and transparent with 10% and 18% Ink500 washes.
        var b = Clickable(Icon(ic, size, tint ?? Theme.P.Text, outlined), onClick, description);
        b.Width = b.Height = box;
        b.BorderThickness = new Thickness(0);
        b.CornerRadius = new CornerRadius(box / 2);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.IsEnabled = enabled;
        Paint(b, Microsoft.UI.Colors.Transparent, Microsoft.UI.Colors.Transparent, hover: Alpha(Theme.P.Ink500, 0.1), pressed: Alpha(Theme.P.Ink500, 0.18));
        DimWhenDisabled(b);
        return b;
    }

    public static Button FavoriteButton(bool on, string description, Action onClick)
    {
        // on picks the glyph and colour (Heart versus Ink300) together with the item status; the
        // built button keeps that state.
        var b = IconButton(on ? Ic.Favorite : Ic.FavoriteBorder, description, onClick, on ? Heart : Theme.P.Ink300, 24, true);
        AutomationProperties.SetItemStatus(b, on ? "selected" : "");
        return b;
    }

    /// <summary>The round play control, showing a spinner while loading.</summary>
    public static Button PlayButton(bool running, bool loading, double size, Action onClick, string? description = null)
    {
        // While loading, an active ProgressRing at half the size replaces the icon; otherwise
        // running chooses between the two glyphs. The button stays clickable in every state.
        FrameworkElement label = loading
            ? new ProgressRing { IsActive = true, Width = size * 0.5, Height = size * 0.5, Foreground = Theme.B(White) }
            : Icon(running ? Ic.Pause : Ic.Play, size * 0.5, White);

        var b = Clickable(label, onClick, description);
        b.Width = b.Height = size;
        b.BorderThickness = new Thickness(0);
        b.CornerRadius = new CornerRadius(size / 2);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        Paint(b, Theme.P.Ink700, Theme.P.Ink700, hover: Theme.P.Ink600, pressed: Theme.P.Dark ? Theme.P.Ink500 : Theme.P.Ink800);
        return b;
    }

    // --- Fields and controls --------------------------------------------------

    private static void PlainTextBox(TextBox box)
    {
        // Clears the background and border brushes for each state the TextBox template looks up:
        // rest, pointer-over, focused and disabled. The focused border thickness is also zeroed,
        // so the box draws no frame of its own and the Border in SearchField provides it.
        foreach (var s in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources[$"TextControlBackground{s}"] = Theme.Transparent;
            box.Resources[$"TextControlBorderBrush{s}"] = Theme.Transparent;
            box.Resources[$"TextControlForeground{s}"] = Theme.B(Theme.P.Text);
            box.Resources[$"TextControlPlaceholderForeground{s}"] = Theme.B(Theme.P.Muted);
        }
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.Background = Theme.Transparent;
        box.BorderThickness = new Thickness(0);
        box.Foreground = Theme.B(Theme.P.Text);
        box.FontFamily = Theme.UiFont;
        box.FontSize = 14;
        box.SelectionHighlightColor = Theme.B(Theme.P.Ink500);
    }

    /// <summary>
    /// Search that owns its layout: leading icon, clear button and a
    /// field that never gets narrower than its container.
    /// </summary>
    public static (FrameworkElement Element, TextBox Box) SearchField(string value, Action<string> onChange, string placeholder,
        Action? onSearch = null)
    {
        // Returns the framed element to place and the TextBox inside it, so callers can also focus
        // or read the box.
        var box = new TextBox
        {
            Text = value,
            PlaceholderText = placeholder,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 6, 4, 6),
            MinHeight = 0,
        };
        PlainTextBox(box);
        AutomationProperties.SetName(box, placeholder);

        Button? clear = null;
        // clear is declared before it is assigned so the TextChanged lambda can use it. Clearing
        // sets Text to empty, which raises TextChanged: onChange gets the empty string, the button
        // hides itself, and focus returns to the box.
        clear = IconButton(Ic.Close, "×", () => { box.Text = ""; box.Focus(FocusState.Programmatic); }, Theme.P.Muted, 20, box: 40);
        // The starting visibility follows the initial value, because TextChanged only keeps it
        // current afterwards.
        clear.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) =>
        {
            clear.Visibility = box.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            onChange(box.Text);
        };
        // Enter is marked handled whether or not onSearch was given, so the key never reaches
        // parent elements.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                onSearch?.Invoke();
                e.Handled = true;
            }
        };

        // Search icon in an Auto column, the box in a star column through W so it takes all
        // remaining width, and the clear button in an Auto column at the end.
        var inner = Row(4, Margin(Icon(Ic.Search, 22, Theme.P.Muted), 14, 0, 4, 0), W(box), clear);
        var field = new Border
        {
            Child = inner,
            MinHeight = 52,
            CornerRadius = new CornerRadius(26),
            Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Line),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 0, 6, 0),
        };
        // Focus is shown on the outer Border, since PlainTextBox removed the box's own border.
        box.GotFocus += (_, _) => field.BorderBrush = Theme.B(Theme.P.Ink400);
        box.LostFocus += (_, _) => field.BorderBrush = Theme.B(Theme.P.Line);

        return (field, box);
    }

    /// <summary>
    /// Labelled box: a maxLength of 0 leaves length unlimited in TextBox, and a height is set only
    /// when positive, otherwise the box sizes to its content. Every change, typed or set in code,
    /// reaches onChange.
    /// </summary>
    public static TextBox Field(string value, string label, Action<string> onChange, int maxLength = 0, bool multiline = false, double height = 0)
    {
        var box = new TextBox
        {
            Text = value,
            Header = label,
            MaxLength = maxLength,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            CornerRadius = new CornerRadius(14),
            FontFamily = Theme.UiFont,
            FontSize = 14,
            Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Ink300),
        };
        box.Resources["TextControlBackgroundFocused"] = Theme.B(Theme.P.Card);
        box.Resources["TextControlBackgroundPointerOver"] = Theme.B(Theme.P.Card);
        box.Resources["TextControlBorderBrushFocused"] = Theme.B(Theme.P.Ink500);
        box.Resources["TextControlBorderBrushPointerOver"] = Theme.B(Theme.P.Ink400);
        if (height > 0)
        {
            box.Height = height;
        }

        box.TextChanged += (_, _) => onChange(box.Text);
        return box;
    }

    public static StackPanel Select<T>(string label, T value, IReadOnlyList<T> options, Func<T, string> text, Action<T> onSelect)
    {
        var box = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 42,
            CornerRadius = new CornerRadius(12),
            MaxDropDownHeight = 380,
            Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Line),
            Foreground = Theme.B(Theme.P.Text),
            FontFamily = Theme.UiBold,
            FontSize = 14,
        };
        box.Resources["ComboBoxBackgroundPointerOver"] = Theme.B(Theme.P.Card);
        box.Resources["ComboBoxBackgroundPressed"] = Theme.B(Theme.P.Ink50);
        box.Resources["ComboBoxBorderBrushPointerOver"] = Theme.B(Theme.P.Ink300);
        box.Resources["ComboBoxBackgroundFocused"] = Theme.B(Theme.P.Card);
        box.Resources["ComboBoxForegroundFocused"] = Theme.B(Theme.P.Text);
        // Items are the display strings from text, in the order of options, so an item's index is
        // also its option's index.
        foreach (var o in options)
        {
            box.Items.Add(text(o));
        }

        // value is looked up with the default equality for T; if no option equals it, the index
        // stays −1 and nothing shows as selected.
        var index = -1;
        for (var i = 0; i < options.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(options[i], value))
            {
                index = i;
                break;
            }
        }

        box.SelectedIndex = index;
        // SelectedIndex was set before this handler existed, so building never reports a
        // selection. index holds the last reported position, so picking the current item again or
        // a −1 clear never calls onSelect.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0 && box.SelectedIndex != index)
            {
                index = box.SelectedIndex;
                onSelect(options[box.SelectedIndex]);
            }
        };
        AutomationProperties.SetName(box, label);
        // Returns the label and box stacked together, not the ComboBox itself, so callers cannot
        // reach the box through the return value.
        return Col(4, Text(label, Ty.LabelM, Theme.P.Muted, maxLines: 1), box);
    }

    public static ToggleSwitch Switch(bool on, Action<bool> changed, string? name = null)
    {
        // Empty On and Off content with MinWidth 0 leaves only the track, aligned right. Only the
        // On-state fills are recoloured below.
        var t = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Right };
        t.Resources["ToggleSwitchFillOn"] = Theme.B(Theme.P.Ink700);
        t.Resources["ToggleSwitchFillOnPointerOver"] = Theme.B(Theme.P.Ink600);
        t.Resources["ToggleSwitchFillOnPressed"] = Theme.B(Theme.P.Ink800);
        t.Toggled += (_, _) => changed(t.IsOn);
        if (name is not null)
        {
            AutomationProperties.SetName(t, name);
        }

        return t;
    }

    public static Slider Slider(double value, double min, double max, Action<double> changed, double step = 1, string? name = null)
    {
        var s = new Slider { Minimum = min, Maximum = max, StepFrequency = step, Value = value, HorizontalAlignment = HorizontalAlignment.Stretch, IsThumbToolTipEnabled = true };
        s.Resources["SliderTrackValueFill"] = Theme.B(Theme.P.Ink500);
        s.Resources["SliderTrackValueFillPointerOver"] = Theme.B(Theme.P.Ink500);
        s.Resources["SliderTrackValueFillPressed"] = Theme.B(Theme.P.Ink500);
        s.Resources["SliderTrackFill"] = Theme.B(Theme.P.Ink100);
        s.Resources["SliderTrackFillPointerOver"] = Theme.B(Theme.P.Ink100);
        s.Resources["SliderThumbBackground"] = Theme.B(Theme.P.Ink700);
        s.Resources["SliderThumbBackgroundPointerOver"] = Theme.B(Theme.P.Ink600);
        s.Resources["SliderThumbBackgroundPressed"] = Theme.B(Theme.P.Ink800);
        // Reports only changes of at least half a step, e.g. 0.5 or more with step 1. Value was
        // set in the initializer before this handler was attached, so the starting value is never
        // reported.
        s.ValueChanged += (_, e) =>
        {
            if (Math.Abs(e.NewValue - e.OldValue) >= step / 2)
            {
                changed(e.NewValue);
            }
        };
        if (name is not null)
        {
            AutomationProperties.SetName(s, name);
        }

        return s;
    }

    /// <summary>
    /// A ring that starts at 12 o'clock and sweeps clockwise by fraction.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Geometry? ArcGeometry(double fraction, double size, double stroke)
    {
        // A fraction of 0 or less returns null, so a Path given this result draws nothing.
        if (fraction <= 0)
        {
            return null;
        }

        // The radius is inset by half the stroke, e.g. size 44 with stroke 4 gives radius 20
        // around the centre (22, 22).
        var radius = (size - stroke) / 2;
        var center = size / 2;
        // From 0.9999 up a full ellipse is returned, because an arc whose end point equals its
        // start point draws nothing.
        if (fraction >= 0.9999)
        {
            return new EllipseGeometry { Center = new Windows.Foundation.Point(center, center), RadiusX = radius, RadiusY = radius };
        }

        // The end point is measured clockwise from 12 o'clock: x = c + r·sin and y = c − r·cos,
        // since y grows downward. A fraction of 0.25 ends at (c + r, c), the 3 o'clock point.
        var angle = fraction * 2 * Math.PI;
        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(center, center - radius), IsClosed = false };
        // IsLargeArc above one half takes the long way between the two points; otherwise 0.75
        // would draw the short quarter instead.
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle)),
            Size = new Windows.Foundation.Size(radius, radius),
            IsLargeArc = fraction > 0.5,
            SweepDirection = SweepDirection.Clockwise,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>An ayah-end ornament: a scalloped rosette and a ring around the verse number.</summary>
    public static Grid VerseMarker(int n, double size = 30, Color? color = null)
    {
        var ink = color ?? Theme.P.Gold600;
        // The outline coordinates below use a 48-unit design grid, and k scales them to pixels,
        // e.g. size 30 gives k = 0.625.
        var k = size / 48.0;
        (double X, double Y)[] points =
        [
            (24, 3), (28, 3), (29, 7), (32, 8), (35, 7), (40, 9), (40, 13), (44, 15), (46, 20), (43, 24),
            (46, 28), (44, 33), (40, 35), (40, 39), (35, 41), (32, 40), (29, 41), (28, 45), (24, 45), (20, 45),
            (19, 41), (16, 40), (13, 41), (8, 39), (8, 35), (4, 33), (2, 28), (5, 24), (2, 20), (4, 15),
            (8, 13), (8, 9), (13, 7), (16, 8), (19, 7), (20, 3), (24, 3),
        ];

        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(points[0].X * k, points[0].Y * k), IsClosed = true };
        // Point 0 starts the figure, and each following triple is one cubic Bézier: two control
        // points, then an end point. The 36 points after the start make 12 curves, and the loop
        // stops once fewer than three points remain.
        for (var i = 1; i + 2 < points.Length; i += 3)
        {
            figure.Segments.Add(new BezierSegment
            {
                Point1 = new Windows.Foundation.Point(points[i].X * k, points[i].Y * k),
                Point2 = new Windows.Foundation.Point(points[i + 1].X * k, points[i + 1].Y * k),
                Point3 = new Windows.Foundation.Point(points[i + 2].X * k, points[i + 2].Y * k),
            });
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        // Forced to flow left to right so a right-to-left page never mirrors the drawing.
        var grid = new Grid { Width = size, Height = size, FlowDirection = FlowDirection.LeftToRight };
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = geometry, Stroke = Theme.B(ink), StrokeThickness = 1.3 * k });
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 35 * k,
            Height = 35 * k,
            Stroke = Theme.B(ink),
            StrokeThickness = 1.2 * k,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The number is 34% of the size, and its spec line height is dropped because the size is
        // explicit, e.g. size 30 gives 10.2 px text.
        var t = Text(n.ToString(), Ty.LabelS, ink, maxLines: 1, align: TextAlignment.Center, weight: 3, size: size * 0.34);
        t.CharacterSpacing = 0;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(t);
        return grid;
    }

    /// <summary>
    /// Progress painted around its child: the track ring, then an arc from
    /// 12 o'clock. Keeps the fraction fresh by redrawing the arc.
    /// </summary>
    public sealed class Ring : Grid
    {
        /// <summary>
        /// The progress arc. It is replaced on each Set, while the track ellipse drawn beneath it
        /// stays fixed.
        /// </summary>
        private readonly Microsoft.UI.Xaml.Shapes.Path arc;
        private readonly double size;
        private readonly double stroke;
        private readonly Color? fill;

        /// <summary>
        /// Children are added in drawing order: the track ellipse, then the arc on top of it, then
        /// the optional centred content above both.
        /// </summary>
        public Ring(double value, double size = 44, double stroke = 4, UIElement? content = null, string? description = null,
            Color? track = null, Color? fill = null)
        {
            this.size = size;
            this.stroke = stroke;
            this.fill = fill;
            Width = Height = size;
            Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Stroke = Theme.B(track ?? Theme.P.Ink100),
                StrokeThickness = stroke,
                Margin = new Thickness(stroke / 2),
            });
            // Round caps give both ends of the open arc rounded tips.
            arc = new Microsoft.UI.Xaml.Shapes.Path { StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            Children.Add(arc);
            if (content is FrameworkElement fe)
            {
                fe.HorizontalAlignment = HorizontalAlignment.Center;
                fe.VerticalAlignment = VerticalAlignment.Center;
                Children.Add(fe);
            }

            // The description becomes the accessible name of the whole ring, not of its content.
            if (description is not null)
            {
                AutomationProperties.SetName(this, description);
            }

            Set(value);
        }

        public void Set(double value)
        {
            // NaN counts as 0 and the value is clamped to 0..1, e.g. 1.3 becomes 1. The colour is
            // picked again on each call: gold once complete and Ink500 before, unless a fixed fill
            // was given.
            value = Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 1);
            arc.Stroke = Theme.B(fill ?? (value >= 1 ? Theme.P.Gold400 : Theme.P.Ink500));
            // A fresh geometry on every call; at 0 it is null, which hides the arc while the track
            // stays visible.
            arc.Data = ArcGeometry(value, size, stroke);
        }
    }

    /// <summary>A thin rounded progress bar, gradient from emerald to gold (the Learn trail).</summary>
    public sealed class Bar : Grid
    {
        private readonly Border fillBar;
        /// <summary>
        /// The last clamped fraction, kept so Layout can resize the fill whenever the bar's width
        /// changes.
        /// </summary>
        private double value;

        public Bar(double value, double height = 8, bool gradient = false, Color? track = null, Brush? fill = null)
        {
            Height = height;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            Children.Add(new Border { CornerRadius = new CornerRadius(height / 2), Background = Theme.B(track ?? Theme.P.Ink100) });
            // Left-aligned so a Width below the full width fills from the start edge. The default
            // gradients run from Learned to Gold400 or from Ink500 to Ink400.
            fillBar = new Border
            {
                CornerRadius = new CornerRadius(height / 2),
                Background = fill ?? (gradient ? Theme.Gradient(Theme.P.Learned, Theme.P.Gold400, 0) : Theme.Gradient(Theme.P.Ink500, Theme.P.Ink400, 0)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
            };
            Children.Add(fillBar);
            // ActualWidth is 0 until layout, so the fill is recomputed on each size change; a Set
            // before the first layout takes effect only then.
            SizeChanged += (_, _) => Layout();
            Set(value);
        }

        public void Set(double v)
        {
            value = Math.Clamp(double.IsNaN(v) ? 0 : v, 0, 1);
            Layout();
        }

        private void Layout()
        {
            // The fill width is the fraction times the actual width, e.g. 0.4 of a 250 px bar is
            // 100 px.
            fillBar.Width = Math.Max(0, ActualWidth * value);
        }
    }

    /// <summary>A rounded ayah-number badge, tinted by number.</summary>
    public static Border NumberBadge(int n, double size = 40)
    {
        // (n − 1) mod 6 picks the tone, so 1 gives Emerald, 6 gives Orange and 7 gives Emerald
        // again. n must be at least 1, because the % operator in C# keeps the sign of a negative
        // left side.
        var tone = BadgeTones[(n - 1) % BadgeTones.Length];
        var t = Text(n.ToString(), Ty.LabelL, Tones.Fg(tone), maxLines: 1, align: TextAlignment.Center, weight: 3);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(12),
            Background = Theme.B(Tones.Bg(tone)),
            Child = t,
        };
    }

    public static Border PlainNumberBadge(int n, double size = 40)
    {
        // Same size and radius as NumberBadge, but with fixed Ink colours, so any n works.
        var t = Text(n.ToString(), Ty.LabelL, Theme.P.Ink500, maxLines: 1, align: TextAlignment.Center, weight: 3);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(12),
            Background = Theme.B(Theme.P.Ink100),
            Child = t,
        };
    }

    public static FrameworkElement SurahCard(SurahMeta s, Strings strings, Action onClick, bool favorite = false, double learned = 0, Action? onPlay = null)
    {
        // A small heart is added only for favourites; the null otherwise is dropped by Row.
        var names = Row(4, Text(s.Name, Ty.TitleS, Theme.P.Text, maxLines: 1), favorite ? Icon(Ic.Favorite, 12, Heart) : null);
        names.HorizontalAlignment = HorizontalAlignment.Left;
        // The meta line is Meccan or Medinan plus the verse count, filled into counts.verses under
        // the key count.
        var meta = Col(0, names,
            Muted((s.Meccan ? strings["ui.meccan"] : strings["ui.medinan"]) + " · " + strings.Get("counts.verses", ("count", s.Ayahs)), maxLines: 1));

        // A positive learned fraction replaces the tinted badge with a Ring that shows the chapter
        // number, so progress and number share one slot.
        UIElement badge = learned > 0
            ? new Ring(learned, 40, 3.5, Text(s.N.ToString(), Ty.LabelM, Theme.P.Ink500, maxLines: 1), null)
            : NumberBadge(s.N);

        // Without onPlay, a 10 px spacer takes the play button's place so the Arabic name stays
        // clear of the card edge, where the right padding is only 6.
        var card = Row(0,
            badge,
            W(Margin(meta, 12, 0, 12, 0)),
            Arabic(s.Ar, 20, maxLines: 1),
            onPlay is null
                ? new Border { Width = 10 }
                : IconButton(Ic.Play, strings["ui.listen"], onPlay, Theme.P.Dark ? Theme.P.Ink500 : Theme.P.Ink700, 24, true));
        // With a click action, the whole row is a Card button named after the chapter; the play
        // IconButton inside is a separate button.
        return Card(card, onClick, padding: new Thickness(14, 12, 6, 12), name: s.Name, radius: 20);
    }

    public static FrameworkElement EmptyState(string text, string icon = Ic.Spa, UIElement? action = null)
    {
        // The action is centred only when it is a FrameworkElement; any other UIElement is added
        // as it is, and a null action is dropped.
        var col = Col(10, Centered(IconTile(icon, Tone.Emerald, 56)),
            Text(text, Ty.BodyM, Theme.P.Muted, align: TextAlignment.Center),
            action is FrameworkElement fe ? Centered(fe) : action);
        return new Border
        {
            Child = col,
            Margin = new Thickness(0, 28, 0, 28),
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(22),
            Background = Theme.B(Theme.P.Paper2),
        };
    }

    // --- Page chrome ----------------------------------------------------------

    public static FrameworkElement PageHero(string eyebrow, string title, string? text = null, UIElement? trailing = null)
    {
        // The optional text line is left out when it is null or only whitespace.
        var head = Col(4, Eyebrow(eyebrow), Text(title, Ty.HeadlineL),
            string.IsNullOrWhiteSpace(text) ? null : Text(text, Ty.BodyM, Theme.P.Muted));

        // The wordmark's macle, outlined and gold-starred, as a faint corner
        // watermark - the identity mark is the art; nothing here is painted.
        // The React surface rotates it 12 degrees. WinUI 3 can rotate a
        // Shape's own geometry but only a Panel clips overflow - the parent
        // here clears its corner radius - and kit Grids must not mirror under
        // right-to-left.
        var mark = LogoMark(150, Alpha(Theme.P.Ink500, Theme.P.Dark ? 0.16 : 0.12));
        mark.HorizontalAlignment = HorizontalAlignment.Right;
        mark.VerticalAlignment = VerticalAlignment.Center;
        // Negative top and bottom margins of 30 let the 150 px mark overhang the text row without
        // making the row taller.
        mark.Margin = new Thickness(0, -30, 30, -30);
        mark.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // A render transform leaves layout alone, so the unrotated 150 px box is what layout
        // reserves.
        mark.RenderTransform = new RotateTransform { Angle = 12 };

        // the macle's star, as React's two drifting translucent dots
        var star = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = Theme.B(Alpha(Theme.P.Gold400, 0.55)),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 210, 0),
            IsHitTestVisible = false,
        };
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = Theme.B(Alpha(Theme.P.Ink400, 0.6)),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 190, 22),
            IsHitTestVisible = false,
        };

        // Children share one cell and draw in order, so the mark and the two dots lie behind the
        // text row added last.
        var body = new Grid();
        body.Children.Add(mark);
        body.Children.Add(star);
        body.Children.Add(dot);
        body.Children.Add(Row(12, W(head), trailing));
        var panel = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(24, 22, 24, 22),
            Margin = new Thickness(0, 0, 0, 14),
            Background = Theme.Gradient(Theme.P.Ink100, Theme.P.Paper2, 30),
            BorderBrush = Theme.B(Theme.P.Line),
            BorderThickness = new Thickness(1),
        };
        Motion.Rise(panel, 0);
        return panel;
    }

    public static FrameworkElement SectionTop(string eyebrow, string title, UIElement? action = null)
    {
        // The title column is the star column. Bottom sets a local alignment, which Row keeps
        // instead of centring, so the action lines up with the bottom of the title.
        var g = Row(8, W(Col(0, Eyebrow(eyebrow), Text(title, Ty.HeadlineS)), 1),
            action is FrameworkElement fe ? Bottom(fe) : null);
        g.Margin = new Thickness(0, 22, 0, 10);
        return g;
    }

    public static FrameworkElement SectionHead(string icon, Tone tone, string title)
    {
        // A 34 px tinted tile next to a TitleM heading, with 10 px of space below.
        return Margin(Row(10, IconTile(icon, tone, 34), Text(title, Ty.TitleM)), 0, 0, 0, 10);
    }

    public static FrameworkElement LinkRow(string text, Action onClick)
    {
        // The text is also the accessible name and tooltip; its star column pushes the trailing
        // icon to the far edge.
        return Tap(Row(8, W(Text(text, Ty.BodyM, Theme.P.Ink500)), Icon(Ic.OpenInNew, 16, Theme.P.Ink300)), onClick, text,
            radius: 10, padding: new Thickness(0, 6, 0, 6));
    }

    // --- Mark -----------------------------------------------------------------

    /// <summary>Two macles (stroked squares) interlocking at 45°, ringed at the centre.</summary>
    public static Grid LogoMark(double size, Color color)
    {
        // Coordinates use a 24-unit design grid; e.g. size 150 gives k = 6.25, 80 px squares and
        // 10 px strokes.
        var k = size / 24.0;
        var side = 12.8 * k;
        var stroke = 1.6 * k;

        // Each square is rotated about its own centre, so the 0° and 45° copies overlap around the
        // same point.
        Microsoft.UI.Xaml.Shapes.Rectangle Square(double angle)
        {
            var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = side, Height = side, Stroke = Theme.B(color), StrokeThickness = stroke, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            rect.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            rect.RenderTransform = new RotateTransform { Angle = angle };
            return rect;
        }

        // Fixed left to right and not hit-testable, so the mark is never mirrored and never takes
        // pointer input.
        var grid = new Grid { Width = size, Height = size, FlowDirection = FlowDirection.LeftToRight, IsHitTestVisible = false };
        grid.Children.Add(Square(0));
        grid.Children.Add(Square(45));
        // An Ellipse draws its stroke inside its size, so adding one stroke width puts the
        // stroke's centre line on a 6.6-unit diameter.
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 6.6 * k + stroke, Height = 6.6 * k + stroke, Stroke = Theme.B(color), StrokeThickness = stroke, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return grid;
    }

    // --- Numbers and dates ----------------------------------------------------

    public static string Time(long ms)
    {
        // Milliseconds are truncated to whole seconds, and negative input shows as 0:00. Hours
        // appear from 3600 s: 3,725,000 ms gives 1:02:05, while 125,000 ms gives 2:05, with only
        // the leading field unpadded.
        var total = Math.Max(ms / 1000, 0);
        return total >= 3600 ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}" : $"{total / 60}:{total % 60:00}";
    }

    public static string LongDate(string iso, string locale)
    {
        // Only the exact yyyy-MM-dd form is parsed; it is then written with the locale's long date
        // pattern "D". An unparsable date or an unknown locale name returns the input unchanged.
        if (DateOnly.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
        {
            try
            {
                return d.ToString("D", System.Globalization.CultureInfo.GetCultureInfo(locale));
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                // Fall through to the raw value.
            }
        }
        return iso;
    }

    // --- One tone, one colour: Windows has no Object.hashCode -----------------

    private static int JavaHash(string s)
    {
        // Multiplies the running value by 31 and adds each UTF-16 char, wrapping on int overflow
        // in the default unchecked context; e.g. "ab" gives 31·97 + 98 = 3105.
        var h = 0;
        foreach (var c in s)
        {
            h = (31 * h) + c;
        }

        return h;
    }

    /// <summary>React's Initials: letters of the first two words, on their own palette pick.</summary>
    public static Border Initials(string name, double size = 52, double corner = 16)
    {
        var tones = new[] { Tone.Emerald, Tone.Sky, Tone.Amber, Tone.Rose, Tone.Violet, Tone.Orange };
        // The hash can be negative, so ((h % 6) + 6) % 6 folds it into 0..5; e.g. h = −7 gives −1
        // + 6 = 5. This tone list has a different order from BadgeTones.
        var tone = tones[((JavaHash(name) % 6) + 6) % 6];
        // Takes the first UTF-16 unit of up to two space-separated words and upper-cases them; a
        // blank name gives empty letters.
        var letters = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w.Substring(0, 1))).ToUpperInvariant();
        var t = Text(letters, Ty.TitleM, Tones.Fg(tone), maxLines: 1, align: TextAlignment.Center, weight: 3);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(corner),
            Background = Theme.B(Tones.Bg(tone)),
            Child = t,
        };
    }

    // --- Back to top ----------------------------------------------------------

    /// <summary>Circular back-to-top control, visible once scrolled past ~one screen (React's 1400px).</summary>
    public static Button BackToTop(ScrollViewer scroll, string label)
    {
        // A click scrolls to vertical offset 0 with animation allowed, leaving horizontal offset
        // and zoom unchanged.
        var b = Clickable(Icon(Ic.ArrowUp, 24, Strong), () => scroll.ChangeView(null, 0, null, false), label);
        b.Width = b.Height = 46;
        b.CornerRadius = new CornerRadius(23);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.HorizontalAlignment = HorizontalAlignment.Right;
        b.VerticalAlignment = VerticalAlignment.Bottom;
        b.Margin = new Thickness(16);
        Paint(b, Theme.P.Card, Theme.P.Line, hover: Theme.P.Ink50, pressed: Theme.P.Ink100, hoverBorder: Theme.P.Ink300);
        // Starts collapsed, and the ViewChanged handler below is the only thing that shows it.
        b.Visibility = Visibility.Collapsed;
        // Visibility follows the offset on every view change: shown beyond 1400 px and collapsed
        // again at or above the top.
        scroll.ViewChanged += (_, _) => b.Visibility = scroll.VerticalOffset > 1400 ? Visibility.Visible : Visibility.Collapsed;
        return b;
    }

    /// <summary>
    /// Builds build(i) on demand, the way a lazy list inflates rows, and keeps
    /// every built element so it is reused when its index comes back.
    /// </summary>
    public sealed class Factory : IElementFactory
    {
        private Func<int, UIElement> build;
        /// <summary>
        /// Cache keyed by index. Entries are never removed, so each element built once stays alive
        /// as long as the factory does.
        /// </summary>
        private readonly Dictionary<int, UIElement> built;

        public Factory(Func<int, UIElement> build)
        {
            this.build = build;
            built = [];
        }

        /// <summary>Every realized cell, so callers can recolour them in place.</summary>
        public IReadOnlyDictionary<int, UIElement> Built => built;

        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            // args.Data is the index from ItemsSource, since CardGrid and LazyList pass lists of
            // ints rather than the items.
            var i = (int)args.Data!;
            // The same instance is returned whenever an index comes back, so state set on a built
            // element survives scrolling away and back.
            if (!built.TryGetValue(i, out var element))
            {
                built[i] = element = build(i);
            }

            return element;
        }

        /// <summary>
        /// Recycled elements are left as they are and stay in the cache, ready for GetElement to
        /// hand out again for their index.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args)
        {
        }
    }
}
