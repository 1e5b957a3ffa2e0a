/*
 * Shows the 604 printed pages in a right-to-left FlipView, with one page or a two-page spread per
 * item, and a toolbar for page, surah and juz navigation, zoom, tajweed and layout. Build creates
 * the FlipView with every item empty. Changed runs queued after each selection change and on load;
 * it fills only the selected item and its two neighbours with Sheet instances and empties the
 * rest. Each Sheet takes its page from the shared static Cache or from QuranCom, loads a per-page
 * QCF font when one is available, and re-renders on resize. Player updates reach each live Sheet's
 * Highlight through OnPlayer, and library changes either refresh the toolbar or go to Invalidate.
 */
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.Core.Media;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuameRex.App.Screens;

public sealed class MushafScreen(Shell shell, int? requested) : Screen(shell)
{
    /// <summary>
    /// Page data keyed by page number. It is static, so every MushafScreen reuses pages already
    /// fetched; the shown code only ever adds entries.
    /// </summary>
    private static readonly Dictionary<int, MushafPage> Cache = [];
    private int? requestedPage = requested;
    private Border toolbar = new();
    private FlipView? flip;
    /// <summary>
    /// Item containers keyed by FlipView index. sheets maps a page number to its live Sheet and
    /// holds only pages inside the window of items kept by Changed.
    /// </summary>
    private readonly Dictionary<int, Grid> items = [];
    private readonly Dictionary<int, Sheet> sheets = [];
    private DispatcherQueueTimer? readTimer;
    private int page;
    private bool wide;
    private bool spread;
    private double measured;
    /// <summary>
    /// Snapshot of Look() taken in Build. OnStore compares against it to decide whether the whole
    /// screen must be rebuilt.
    /// </summary>
    private string look = "";
    /// <summary>
    /// The (surah, verse) the player last reported, or null. Sheets read it to colour their marks.
    /// </summary>
    private (int, int)? active;
    /// <summary>
    /// Key of the state the toolbar was last built for. An empty key forces the next RefreshToolbar
    /// to rebuild.
    /// </summary>
    private string toolbarKey = "";

    private Library Lib => Store.Library;
    private int Per => spread ? 2 : 1;
    public override double MaxWidth => double.PositiveInfinity;

    /// <summary>
    /// Combines the settings that change sheet sizes, fonts or the item count, plus language L. Any
    /// difference from look triggers Invalidate.
    /// </summary>
    private string Look() => $"{Lib.MushafZoom}|{Lib.Tajweed}|{Lib.MushafMode}|{L}";

    public override UIElement Build()
    {
        toolbar = new Border();
        toolbarKey = "";
        look = Look();
        // page is 0 only on the first Build, so a later rebuild keeps the reader's current page
        // rather than returning to the requested one.
        if (page == 0) page = Math.Clamp(requestedPage ?? Lib.MushafPage, 1, 604);
        // Uses the grid's last measured width when it is known; before that, it estimates from the
        // shell width, taking off 80 when the shell is 600 or wider. Example: a shell width of 760
        // gives 680, which is below 700, so the view is not wide. A shell width of 0 or less
        // counts as wide.
        wide = measured > 0 ? measured >= 700 : Shell.ContentWidth <= 0 || Shell.ContentWidth - (Shell.ContentWidth >= 600 ? 80 : 0) >= 700;
        spread = wide && Lib.MushafMode == "spread";
        // A spread holds two pages, so 604 pages need 302 items.
        var count = spread ? 302 : 604;
        items.Clear();
        sheets.Clear();
        flip = new FlipView { FlowDirection = FlowDirection.RightToLeft, Background = Theme.Transparent, UseTouchAnimationsForAllNavigation = true };
        // Items start as empty grids, and Changed fills only those near the selection, so hundreds
        // of pages are never rendered at once.
        for (var index = 0; index < count; index++)
        {
            var item = new Grid();
            items[index] = item;
            flip.Items.Add(item);
        }
        // Maps the page to an item index. Page 5 in spread mode gives (5-1)/2 = 2, the item that
        // shows pages 5 and 6.
        flip.SelectedIndex = Math.Clamp((page - 1) / Per, 0, count - 1);
        // The handler is attached after the initial SelectedIndex is set, so the first fill comes
        // from the Loaded handler. Changed runs queued on the dispatcher.
        flip.SelectionChanged += (_, _) => Shell.Queue.TryEnqueue(Changed);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(toolbar);
        Grid.SetRow(flip, 1);
        grid.Children.Add(flip);
        grid.SizeChanged += (_, e) =>
        {
            measured = e.NewSize.Width;
            var next = measured >= 700;
            if (next == wide) return;
            // In spread mode the item count depends on wide, so the layout goes to Invalidate. In
            // single mode only the toolbar's layout chips depend on wide.
            if (Lib.MushafMode == "spread") Invalidate();
            else { wide = next; RefreshToolbar(); }
        };
        grid.Loaded += (_, _) => Shell.Queue.TryEnqueue(Changed);
        RefreshToolbar();
        return grid;
    }

    public override void Leave() => readTimer?.Stop();
    /// <summary>
    /// Moves by one item: one page, or two in spread mode.
    /// </summary>
    public override bool Step(int direction) { Go(page + direction * Per); return true; }

    private void Go(int p)
    {
        // Clamps the page to 1..604 before converting, so Go(0) lands on item 0 and Go(700) on the
        // last item. The index is set only when it differs, which avoids a needless
        // SelectionChanged.
        var index = Math.Clamp((Math.Clamp(p, 1, 604) - 1) / Per, 0, flip!.Items.Count - 1);
        if (flip.SelectedIndex != index) flip.SelectedIndex = index;
    }

    private void Changed()
    {
        if (flip!.SelectedIndex < 0) return;
        var index = flip.SelectedIndex;
        // Sets page to the first page of the item, so in spread mode page is always odd.
        page = index * Per + 1;
        // Writing the library raises a Library change. OnStore answers it with a queued toolbar
        // refresh, which the key check then skips.
        if (Lib.MushafPage != page) Store.UpdateLibrary(l => l with { MushafPage = page });
        RefreshToolbar();
        foreach (var (i, item) in items)
        {
            // Keeps a window of three built items: previous, current and next. Items farther away
            // are emptied and their pages removed from sheets, so OnPlayer stops updating them.
            var near = Math.Abs(i - index) <= 1;
            if (near && item.Children.Count == 0) item.Children.Add(Spread(i));
            else if (!near && item.Children.Count > 0)
            {
                item.Children.Clear();
                foreach (var p in PagesOf(i)) sheets.Remove(p);
            }
        }
        // A new one-shot timer is made for each selection. A page is recorded as read only after
        // it stays selected for 8 seconds, and Leave stops the timer.
        readTimer?.Stop();
        readTimer = Shell.Queue.CreateTimer();
        readTimer.Interval = TimeSpan.FromSeconds(8);
        readTimer.IsRepeating = false;
        readTimer.Tick += (_, _) => Store.RecordPage();
        readTimer.Start();
    }

    /// <summary>
    /// Spread index 3 holds pages 7 and 8; single index 3 holds page 4.
    /// </summary>
    private int[] PagesOf(int index) => spread ? [index * 2 + 1, index * 2 + 2] : [index + 1];

    private UIElement Spread(int index)
    {
        if (!spread) return NewSheet(index + 1, HorizontalAlignment.Center);
        var grid = new Grid { ColumnSpacing = 0 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var pages = PagesOf(index);
        for (var i = 0; i < pages.Length; i++)
        {
            // The odd page goes in column 0 and the even page in column 1, each aligned toward the
            // other column so the two pages meet in the middle.
            var sheet = NewSheet(pages[i], i == 0 ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            Grid.SetColumn((FrameworkElement)sheet, i);
            grid.Children.Add(sheet);
        }
        return grid;
    }

    private UIElement NewSheet(int number, HorizontalAlignment align = HorizontalAlignment.Center)
    {
        var sheet = new Sheet(this, number, align);
        // Registers the sheet under its page number, replacing any older sheet for that page, so
        // OnPlayer reaches it.
        sheets[number] = sheet;
        return sheet.Root;
    }

    public override void OnStore(Changes changes)
    {
        // A Look change affects sizes, fonts or the item count and goes to Invalidate. Other
        // library changes only need the toolbar, which is refreshed on the dispatcher queue.
        if (changes.HasFlag(Changes.Library) && Look() != look) Invalidate();
        else if (changes.HasFlag(Changes.Library)) Shell.Queue.TryEnqueue(RefreshToolbar);
    }

    public override void OnPlayer(PlayerState state)
    {
        var current = state.Ayah is { } a ? (a.Surah, a.Verse) : ((int, int)?)null;
        // active is set before the loop because Highlight colours by comparing with s.active. The
        // previous verse therefore turns transparent and the current one gets the active colour.
        if (current == active) return;
        var previous = active;
        active = current;
        foreach (var sheet in sheets.Values)
        {
            sheet.Highlight(previous);
            sheet.Highlight(current);
        }
    }

    private void RefreshToolbar()
    {
        // Rebuilds only when a shown value changes, so repeated calls from Changed and OnStore
        // with the same state do nothing.
        var key = $"{page}|{Lib.MushafZoom}|{Lib.Tajweed}|{Lib.MushafMode}|{wide}";
        if (key == toolbarKey) return;
        toolbarKey = key;
        var surahs = Content.Surahs(L);
        // PageStarts gives the first surah and verse on the page. The surah and juz pickers and
        // the listen button all use that verse.
        var (pageSurah, pageAyah) = Content.PageStarts[Math.Max(page, 1)];
        var juz = Content.Surah(pageSurah).Ayahs[pageAyah - 1].J;
        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Previous is disabled on page 1. Next is disabled once page + Per exceeds 604, so in
        // spread mode the pair 603–604 has no next.
        foreach (var item in new FrameworkElement[]
        {
            Kit.Bottom(Kit.Margin(Kit.RoundIcon(Ic.Before, T("ui.previous"), () => Go(page - Per), 40, enabled: page > 1), 0, 0, 0, 1)),
            SetWidth(Kit.Select(T("ui.page"), page, Enumerable.Range(1, 604).ToList(), p => $"{p}", Go), 104),
            SetWidth(Kit.Select(T("ui.surah"), pageSurah, Enumerable.Range(1, 114).ToList(), s => $"{s}. {surahs[s - 1].Name}", s => Go(surahs[s - 1].Page)), 250),
            SetWidth(Kit.Select(T("ui.juz"), juz, Enumerable.Range(1, 30).ToList(), j => $"{j}", j => Go(Content.JuzPages[j])), 88),
            Kit.Bottom(Kit.Margin(Kit.RoundIcon(Ic.Next, T("ui.next"), () => Go(page + Per), 40, enabled: page + Per <= 604), 0, 0, 0, 1)),
        }) { item.VerticalAlignment = VerticalAlignment.Bottom; navigation.Children.Add(item); }
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
        // Zoom steps by 10, and the buttons stop at 80 and 160. The layout chips are null when the
        // view is not wide, and the type test below drops them.
        foreach (var item in new UIElement[]
        {
            Kit.RoundIcon(Ic.ZoomOut, T("ui.zoom") + " −", () => Store.UpdateLibrary(l => l with { MushafZoom = l.MushafZoom - 10 }), 40, enabled: Lib.MushafZoom > 80),
            Kit.Text($"{Lib.MushafZoom}%", Ty.LabelM, Theme.P.Muted, 1),
            Kit.RoundIcon(Ic.ZoomIn, T("ui.zoom") + " +", () => Store.UpdateLibrary(l => l with { MushafZoom = l.MushafZoom + 10 }), 40, enabled: Lib.MushafZoom < 160),
            Kit.Chip(T("tajweed.toggle"), Lib.Tajweed, () => Store.UpdateLibrary(l => l with { Tajweed = !l.Tajweed }), Ic.AutoAwesome),
            wide ? Kit.Chip(T("ui.single"), !spread, () => Store.UpdateLibrary(l => l with { MushafMode = "single" })) : null,
            wide ? Kit.Chip(T("ui.spread"), spread, () => Store.UpdateLibrary(l => l with { MushafMode = "spread" })) : null,
            Kit.RoundIcon(Ic.Play, T("ui.listen"), () => App.PlayVerse(pageSurah, pageAyah), 40, filled: true, enabled: true),
        })
        {
            if (item is FrameworkElement element) { element.VerticalAlignment = VerticalAlignment.Center; controls.Children.Add(element); }
        }
        var row = new FlowPanel { Spacing = 24, LineSpacing = 8, Center = true };
        row.Children.Add(navigation);
        row.Children.Add(Kit.Margin(controls, 0, 18, 0, 0));
        toolbar.Child = Kit.Margin(row, 16, 4, 16, 6);
    }

    /// <summary>
    /// The result of Kit.Select must be a StackPanel, or the cast throws.
    /// </summary>
    internal static StackPanel SetWidth(UIElement select, double width) { var panel = (StackPanel)select; panel.Width = width; return panel; }

    private async Task VerseSheet(int s, int a)
    {
        var starred = Lib.IsSaved(s, a);
        var translation = Content.Translation(L, s, a);
        // Declared before the buttons so their handlers can hide it. It is assigned before the
        // dialog is shown, so before any button can be clicked.
        ContentDialog? dialog = null;
        var action = Kit.Row(8, Kit.W(Kit.DarkButton(T("ui.listen"), () => { dialog?.Hide(); App.PlayVerse(s, a); }, Ic.Play), 1), Kit.W(Kit.OutlineButton(T("ui.memorize"), () => { dialog?.Hide(); Nav.Open($"surah/{s}/{a}"); }, Ic.MenuBook), 1));
        // The share text joins the Arabic, translation, reference and link with newlines, skipping
        // any null or empty piece such as a missing translation.
        var second = Kit.Row(8, Kit.W(Kit.OutlineButton(starred ? T("ui.saved") : T("ui.save"), () => { dialog?.Hide(); App.ToggleSaved(s, a); }, starred ? Ic.Bookmark : Ic.BookmarkBorder), 1), Kit.W(Kit.OutlineButton(T("ui.share"), () => { dialog?.Hide(); Shell.Share(string.Join("\n", new[] { Content.Surah(s).Ayahs[a - 1].Ar, translation, $"— {Content.SurahName(L, s)} {s}:{a}", Content.SurahUrl(L, s, a) }.Where(x => !string.IsNullOrEmpty(x)))); }, Ic.Share), 1));
        ScrollViewer content = new() { MaxHeight = 480, Width = 480, Content = Kit.Col(10, Kit.QuranText(Content.Surah(s).Ayahs[a - 1].Ar, 24, align: TextAlignment.Center), translation == null ? null : Kit.Text(translation, Ty.BodyM, Theme.P.Muted), action, second) };
        dialog = Shell.Dialog($"{Content.SurahName(L, s)} · {s}:{a}", content);
        await Shell.ShowDialog(dialog);
    }

    /// <summary>
    /// One rendered page. It owns a card inside a vertical ScrollViewer, fetches its data and font,
    /// and rebuilds the card content on every Render. Its marks let hover and player highlights
    /// colour all pieces of a verse on this page together.
    /// </summary>
    private sealed class Sheet
    {
        private readonly MushafScreen s;
        private readonly int number;
        public Grid Root { get; } = new();
        private readonly Border card;
        private double width, height;
        private MushafPage? data;
        private QcfFont? font;
        private bool ready;
        private FontFamily? family;
        private bool failed;
        /// <summary>
        /// The outer Border of every word and verse end on this page, grouped by (surah, verse). It
        /// is rebuilt on each Render.
        /// </summary>
        private readonly Dictionary<(int, int), List<Border>> marks = [];

        public Sheet(MushafScreen screen, int page, HorizontalAlignment align)
        {
            s = screen;
            number = page;
            card = new Border
            {
                Margin = new Thickness(3, 4, 3, 4),
                CornerRadius = new CornerRadius(18),
                BorderBrush = Theme.B(Theme.P.Gold200),
                BorderThickness = new Thickness(1),
                Background = Theme.B(Theme.P.Dark ? Theme.P.Card : Windows.UI.Color.FromArgb(255, 255, 253, 246)),
                Padding = new Thickness(14, 14, 14, 8),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = align,
            };
            AutomationProperties.SetName(card, s.S.Get("a11y.mushafPage", ("page", page)));
            var content = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 8) };
            content.Children.Add(card);
            Root.Children.Add(new ScrollViewer { Content = content, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Root.SizeChanged += (_, e) =>
            {
                // Subtracts the space around the card. Across, the 3+3 card margin plus the 8+8
                // content padding is 22; down, the 4+4 margin plus the 8 bottom padding is 16.
                var w = e.NewSize.Width - 22;
                var h = e.NewSize.Height - 16;
                // Ignores changes under 8 pixels in both directions, so small layout shifts do not
                // re-render the page.
                if (Math.Abs(w - width) < 8 && Math.Abs(h - height) < 8) return;
                width = w; height = h;
                Render();
            };
            // Starts loading without waiting. Results arrive later through Render.
            Load();
        }

        private async Task Load()
        {
            // A cached page still waits for its font. A Render during that wait shows the spinner,
            // because data is set but ready is not.
            if (Cache.TryGetValue(number, out var loaded)) { data = loaded; await LoadFont(); ready = true; Render(); return; }
            // Shows the spinner while fetching, since data is still null and failed is false.
            Render();
            // On success the page is stored in the shared cache. On one of the listed errors,
            // failed is set and data stays null, so Render shows the offline view.
            try { data = Cache[number] = await QuranCom.Page(number); failed = false; }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or TaskCanceledException or System.Text.Json.JsonException or IOException) { failed = true; }
            await LoadFont();
            ready = true;
            Render();
        }

        private async Task LoadFont()
        {
            // No font is loaded without page data or when QCF fonts are unavailable. family then
            // stays null, and parts fall back to plain text.
            if (data == null || !QcfFonts.Available) return;
            // The palette depends on tajweed and the dark theme, which is one reason tajweed is
            // part of Look.
            try { font = await QcfFonts.Font(number, QcfFonts.Palette(s.Lib.Tajweed, Theme.P.Dark)); family = Theme.Qcf(font); }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or TaskCanceledException or IOException or UnauthorizedAccessException or ArgumentException) { font = null; family = null; }
        }

        /// <summary>
        /// The width of one printed line in multiples of the font size; it is narrower with the QCF
        /// font.
        /// </summary>
        private double LineEm => family != null ? QcfFonts.LineEm : 22.6;
        /// <summary>
        /// The largest size at which a line fits the width and 15 lines of 2.05 em fit the height,
        /// never below 8. Example with width 600, height 800 and the QCF font: 568/17.2 ≈ 33 and
        /// 736/30.75 ≈ 23.9, so the size is 23.9.
        /// </summary>
        private double FitSize => Math.Max(Math.Min((width - 32) / LineEm, (height - 64) / (15 * 2.05)), 8);
        /// <summary>
        /// Zoom is a percentage, so 120 turns 23.9 into about 28.7.
        /// </summary>
        private double FontSize => FitSize * s.Lib.MushafZoom / 100;

        private void Render()
        {
            // There is nothing to lay out before the first SizeChanged sets the size.
            if (width <= 0 || height <= 0) return;
            // marks are refilled as the new parts are built, and the Highlight call at the end
            // reapplies the player's verse.
            marks.Clear();
            var size = FontSize;
            card.Width = Math.Min(size * LineEm + 32, width);
            // The minimum height uses the unzoomed size. Zooming in lets the card grow and scroll,
            // while zooming out keeps the page height.
            card.MinHeight = Math.Min(FitSize * 2.05 * 15 + 64, height);
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            if (data != null && !ready)
            {
                stack.Children.Add(new ProgressRing { IsActive = true, Width = 40, Height = 40, Foreground = Theme.B(Theme.P.Ink500), Margin = new Thickness(0, 190, 0, 190), HorizontalAlignment = HorizontalAlignment.Center });
            }
            else if (data != null && number <= 2)
            {
                var panel = new StackPanel();
                // Pages 1 and 2 drop empty text lines, use a size 10% larger, and sit centred
                // inside a double gold frame.
                foreach (var line in data.Lines.Where(l => l is not MushafLine.TextLine { Parts: { Count: 0 } })) panel.Children.Add(Line(line, size * 1.1, true));
                var border = new Border { BorderBrush = Theme.B(Theme.P.Gold400), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(26), Padding = new Thickness(4), Margin = new Thickness(0, 16, 0, 16), Child = new Border { BorderBrush = Theme.B(Theme.P.Gold200), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(22), Padding = new Thickness(4, 22, 4, 22), Child = panel } };
                stack.Children.Add(border);
                stack.VerticalAlignment = VerticalAlignment.Center;
            }
            else if (data != null)
                foreach (var line in data.Lines) stack.Children.Add(Line(line, size, false));
            else if (failed) stack.Children.Add(Offline(size));
            else stack.Children.Add(new ProgressRing { IsActive = true, Width = 40, Height = 40, Foreground = Theme.B(Theme.P.Ink500), Margin = new Thickness(0, 190, 0, 190), HorizontalAlignment = HorizontalAlignment.Center });
            var caption = Kit.Text($"{number}", Ty.LabelM, Theme.P.Gold600, 1, TextAlignment.Center);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(caption);
            card.Child = stack;
            Highlight(s.active);
        }

        private UIElement Line(MushafLine line, double size, bool centered)
        {
            // Every line is 2.05 times the font size tall, matching the 15-line height used in
            // FitSize.
            var height = size * 2.05;
            switch (line)
            {
                case MushafLine.Title title:
                    // The prefix is removed and then prepended, so a name that already carries it
                    // is not doubled.
                    return new Border { MinHeight = height, Margin = new Thickness(0, 3, 0, 3), CornerRadius = new CornerRadius(10), Background = Theme.B(Theme.P.Gold100), BorderBrush = Theme.B(Theme.P.Gold400), BorderThickness = new Thickness(1), Child = new TextBlock { Text = "سُورَةُ " + Content.Surah(title.Surah).Name.Replace("سُورَةُ ", "").Trim(), FontFamily = Theme.Amiri, FontSize = size * (family != null ? 0.7 : 0.9), Foreground = Theme.B(Kit.Strong), FlowDirection = FlowDirection.RightToLeft, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) } };
                case MushafLine.BismillahLine:
                    return new Border { Height = height, Child = new TextBlock { Text = Content.Bismillah, FontFamily = Theme.Quran, FontSize = size * (family != null ? 0.78 : 1), Foreground = Theme.B(Theme.P.Text), FlowDirection = FlowDirection.RightToLeft, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                // An empty text line still takes a full line height, which keeps the page's line
                // grid.
                case MushafLine.TextLine { Parts.Count: 0 }:
                    return new Border { Height = height };
                case MushafLine.TextLine text:
                {
                    var result = new JustifiedLine
                    {
                        Wrap = s.Lib.MushafZoom > 100,
                        Centered = centered || number <= 2,
                        FlowDirection = FlowDirection.RightToLeft,
                        MinHeight = height,
                    };
                    foreach (var part in text.Parts) result.Children.Add(Part(part, size));
                    return result;
                }
                default:
                    return new Border();
            }
        }

        private UIElement Part(MushafLine.Part part, double size)
        {
            var block = new TextBlock { FontFamily = Theme.Quran, FontSize = size, Foreground = Theme.B(Theme.P.Text), TextWrapping = TextWrapping.NoWrap, FlowDirection = FlowDirection.RightToLeft, VerticalAlignment = VerticalAlignment.Center, IsTextScaleFactorEnabled = false };
            var code = part switch { MushafLine.Word w => w.Value.Code, MushafLine.End e => e.Code, _ => "" };
            // With the page's QCF font, each word or verse end is drawn as the glyph for its code,
            // with colour glyphs enabled. Otherwise, words go through QuranRuns with the tajweed
            // setting, and verse ends show their number in gold.
            if (family != null && code.Length > 0) { block.FontFamily = family; block.Text = code; block.IsColorFontEnabled = true; }
            else if (part is MushafLine.Word w) QuranRuns.Fill(block.Inlines, [w.Value], "", s.Lib.Tajweed);
            else if (part is MushafLine.End e) { block.Text = e.Number; block.Foreground = Theme.B(Theme.P.Gold600); }
            var outer = new Border { Child = block, CornerRadius = new CornerRadius(6), Background = Theme.Transparent };
            var key = (part.S, part.A);
            // All parts of one verse share one list, so hovering any part tints the whole verse on
            // this page.
            if (!marks.TryGetValue(key, out var list)) marks[key] = list = [];
            list.Add(outer);
            // Hover leaves the active verse's colour alone. On exit, each part gets the active
            // colour back or turns transparent.
            outer.PointerEntered += (_, _) => { if (s.active != key) foreach (var mark in marks[key]) mark.Background = Theme.B(Theme.P.Ink50); };
            outer.PointerExited += (_, _) => { foreach (var mark in marks[key]) mark.Background = s.active == key ? Theme.B(Theme.P.ActiveVerse) : Theme.Transparent; };
            outer.Tapped += (_, _) => s.VerseSheet(part.S, part.A);
            return outer;
        }

        public void Highlight((int, int)? verse)
        {
            // A null verse, or one with no parts on this page, changes nothing.
            if (verse is not { } v || !marks.TryGetValue(v, out var list)) return;
            foreach (var mark in list) mark.Background = s.active == v ? Theme.B(Theme.P.ActiveVerse) : Theme.Transparent;
        }

        private UIElement Offline(double size)
        {
            var panel = new StackPanel { Spacing = 8 };
            // Retry resets both flags and reloads, and Load's first Render shows the spinner
            // again.
            var retry = Kit.Chip(s.T("app.retry"), false, () => { failed = false; ready = false; Load(); }, Ic.Refresh);
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(Kit.Card(Kit.Col(6, Kit.Text(s.T("errors.mushafLoad"), Ty.BodyS), retry), null, Theme.P.Gold100, Theme.P.Gold200, new Thickness(12), null, 20));
            // last holds the surah of the previous verse listed.
            int last = 0;
            foreach (var surah in Content.Quran)
                foreach (var ayah in surah.Ayahs.Where(x => x.P == number))
                {
                    // A surah title is added only where a surah's first verse lies on this page.
                    if (surah.Number != last && ayah.I == 1)
                        panel.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = Theme.B(Theme.P.Gold100), Padding = new Thickness(6), Child = Kit.Arabic("سُورَةُ " + surah.Name.Replace("سُورَةُ ", "").Trim(), size, Theme.P.Text, false, 1) });
                    last = surah.Number;
                    // Each verse from Content.Quran is listed with its number in ornate brackets.
                    // Tapping it opens the same dialog as tapping a word.
                    panel.Children.Add(Kit.Tap(Kit.QuranText($"{ayah.Ar} ﴿{ayah.I}﴾", size, align: TextAlignment.Justify), () => s.VerseSheet(surah.Number, ayah.I), $"{surah.Number}:{ayah.I}", padding: new Thickness(4)));
                }
            return panel;
        }
    }
}
