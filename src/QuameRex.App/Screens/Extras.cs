/*
 * Builds four screens on shared Screen plumbing: a helper that turns a word list into coloured
 * text runs, a radio list with a featured station, a searchable guide list, and a single guide
 * view. Both list screens keep their query in a field and create a fresh results Border on each
 * Build. Refresh then swaps only that Border's Child, so typing refilters without rebuilding the
 * page. Guide links go to an in-app verse or route when they can, and open outside the app
 * otherwise.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using QuameRex.App.Ui;
using QuameRex.Core;
using Windows.UI;

namespace QuameRex.App.Screens;

/// <summary>
/// Splits words into coloured runs. Fill can also hide any word behind a placeholder.
/// </summary>
public static class QuranRuns
{
    /// <summary>Tajweed runs for a word: parsed runs when supplied, the plain word otherwise.</summary>
    public static IReadOnlyList<QuranWord> Words(IReadOnlyList<QuranWord>? words, string plain)
        => words ?? plain.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => new QuranWord(new List<TajweedRun> { new(w, null) }, "")).ToList();

    /// <summary>
    /// Adds a single-space run between words but none before the first. A masked word becomes
    /// tatweel characters, two per letter, clamped to 4..16. So one letter gives 4, three letters
    /// give 6, and ten give 16. A run takes its tajweed colour only when tajweed is on, the rule is
    /// set, and the palette holds that rule. Any other run falls back to color, or keeps the
    /// default foreground when color is null.
    /// </summary>
    public static void Fill(InlineCollection inlines, IReadOnlyList<QuranWord> words, string plain, bool tajweed,
        Func<int, bool>? masked = null, Color? color = null)
    {
        var list = Words(words, plain);
        for (var i = 0; i < list.Count; i++)
        {
            if (i > 0) inlines.Add(new Run { Text = " " });
            var word = list[i];
            if (masked != null && masked(i))
            {
                var letters = word.Text.Count(char.IsLetter);
                inlines.Add(new Run { Text = new string('ـ', Math.Clamp(letters * 2, 4, 16)), Foreground = Theme.B(Kit.Alpha(Theme.P.Ink300, 0.9)) });
                continue;
            }
            foreach (var r in word.Runs)
            {
                var run = new Run { Text = r.Text };
                if (tajweed && r.Rule != null && Theme.P.Tajweed.TryGetValue(r.Rule, out var c))
                    run.Foreground = Theme.B(c);
                else if (color != null)
                    run.Foreground = Theme.B(color.Value);
                inlines.Add(run);
            }
        }
    }
}

/// <summary>
/// Takes Player.State once per Build or Refresh, so a tile's playing marks reflect the state at
/// that moment.
/// </summary>
public sealed class RadioScreen : Screen
{
    string query = "";
    Border results = new();

    public RadioScreen(Shell shell) : base(shell) { }
    public override double MaxWidth => 1680;
    public override bool WatchesPlayer => true;

    public override UIElement Build()
    {
        // This is set before Refresh runs, so a rebuild draws into the Border the new tree
        // actually contains. The query field survives and is reapplied.
        results = new Border();
        var root = Kit.Page(Kit.Col(0,
            Kit.PageHero(T("ui.live"), T("ui.radio"), Count("counts.stations", Content.Radios.Count)),
            Featured(),
            Kit.Margin(Kit.SearchField(query, v => { query = v; Refresh(); }, T("ui.selectStation")).Item1, 0, 0, 0, 6),
            results));
        Refresh();
        return new Grid { Children = { root, Kit.BackToTop(root, T("ui.backToTop")) } };
    }

    /// <summary>
    /// Picks the station that is currently selected. Failing that, it takes the first whose name
    /// contains the Latin or Arabic spelling checked below. Failing that, it takes the first
    /// station in the list. It shows as live only when that station is selected and the player is
    /// running.
    /// </summary>
    UIElement Featured()
    {
        var state = Player.State;
        var featured = Content.Radios.FirstOrDefault(r => r.Id == state.Station?.RadioId)
            ?? Content.Radios.FirstOrDefault(r => r.Name.Contains("Alafasy", StringComparison.OrdinalIgnoreCase) || r.Name.Contains("العفاسي"))
            ?? Content.Radios[0];
        var live = state.Station?.RadioId == featured.Id && state.Running;
        var text = Kit.Col(0,
            Kit.Row(6, Motion.LiveDot(), Kit.Text(T("ui.live").ToUpperInvariant(), Ty.EyebrowS, Kit.Alpha(Kit.White, 0.85), 1)),
            Kit.Margin(Kit.Text(featured.Name, Ty.Title4, Kit.White, 2), 0, 6, 0, 0),
            live ? Kit.Text(T("ui.nowPlaying"), Ty.LabelM, Theme.P.Gold200) : null);
        // Left-aligns the first line of the text column.
        if (text.Children[0] is FrameworkElement tf) tf.HorizontalAlignment = HorizontalAlignment.Left;
        var mark = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = Theme.B(Kit.White),
            Child = live ? Motion.MiniEq(true, Theme.P.Ink700) : Kit.Icon(Ic.Play, 26, Theme.P.Ink700, false)
        };
        var button = Kit.Tap(Kit.Row(12, Kit.W(text, 1), mark), () => App.PlayRadio(featured.Id),
            featured.Name, padding: new Thickness(16));
        button.Background = Theme.Gradient(Theme.P.HeroTop, Theme.P.HeroBottom, 45);
        // Points the normal, hover and pressed background resources at the same gradient, so the
        // button keeps its look when hovered or pressed.
        button.Resources["ButtonBackground"] = button.Background;
        button.Resources["ButtonBackgroundPointerOver"] = button.Background;
        button.Resources["ButtonBackgroundPressed"] = button.Background;
        button.Margin = new Thickness(0, 0, 0, 12);
        return button;
    }

    void Refresh()
    {
        var state = Player.State;
        var q = TextMatch.Normalize(query);
        // An empty normalized query keeps every station. Otherwise both the query and each name
        // are normalized before the substring test.
        var list = Content.Radios.Where(r => q.Length == 0 || TextMatch.Normalize(r.Name).Contains(q)).ToList();
        results.Child = list.Count == 0
            ? Kit.EmptyState(T("ui.noResults"), Ic.Radio)
            : Kit.CardGrid(list, r =>
            {
                // A station counts as active when it is selected, even while stopped. Only the
                // equalizer animation and the play button's state also require Running.
                var active = state.Station?.RadioId == r.Id;
                var mark = new Border
                {
                    Width = 42, Height = 42, CornerRadius = new CornerRadius(13),
                    Background = Theme.B(Tones.Bg(Tone.Rose)),
                    Child = active ? Motion.MiniEq(state.Running, Tones.Fg(Tone.Rose)) : Kit.Icon(Ic.Radio, 21, Tones.Fg(Tone.Rose), true)
                };
                var body = Kit.Col(0,
                    Kit.Text(r.Name, Ty.BodyM, Theme.P.Text, 2),
                    active ? Kit.Text(T("ui.nowPlaying"), Ty.Caption, Theme.P.Ink500) : null);
                body.MinHeight = 56;
                body.VerticalAlignment = VerticalAlignment.Center;
                // A tap on the card and a tap on its play button both call PlayRadio with the same
                // id.
                var tile = Kit.Card(Kit.Row(0, mark, Kit.W(Kit.Margin(body, 12, 0, 12, 0), 1), Kit.PlayButton(active && state.Running, false, 40, () => App.PlayRadio(r.Id))),
                    () => App.PlayRadio(r.Id),
                    active ? Theme.P.ActiveVerse : Theme.P.Card, active ? Theme.P.Ink300 : Theme.P.Line, new Thickness(12), r.Name);
                return tile;
            }, minWidth: 380, columnSpacing: 8, rowSpacing: 10);
    }
}

public sealed class LearnScreen : Screen
{
    string query = "";
    Border results = new();

    public LearnScreen(Shell shell) : base(shell) { }
    public override double MaxWidth => 1500;

    public override UIElement Build()
    {
        results = new Border();
        var articles = Content.Articles(L);
        var search = Kit.SearchField(query, v => { query = v; Refresh(); }, T("ui.search")).Item1;
        Refresh();
        return Kit.Page(Kit.Col(10,
            Kit.Col(0, Kit.PageHero(T("ui.learn"), T("ui.guides"), Count("counts.articles", articles.Count)), search),
            results));
    }

    void Refresh()
    {
        var q = TextMatch.Normalize(query);
        // The search matches on the title and the intro, joined with a space so that no match runs
        // across the join. Each result's Key becomes the route, and its position in the filtered
        // list is passed to the card.
        var list = Content.Articles(L).Where(a => q.Length == 0 || TextMatch.Normalize(a.Value.Title + " " + a.Value.Intro).Contains(q)).ToList();
        results.Child = list.Count == 0
            ? Kit.EmptyState(T("ui.noResults"), Ic.LocalLibrary)
            : Kit.Cards(list.Select((x, i) => HomeScreen.ArticleCard(i, x.Value, L, () => Nav.Go("article/" + x.Key))), minWidth: 340, maxColumns: 3, spacing: 10);
    }
}

public sealed class ArticleScreen : Screen
{
    readonly string slug;
    public ArticleScreen(Shell shell, string slug) : base(shell) => this.slug = slug;

    public override UIElement Build()
    {
        var a = Content.Article(L, slug);
        // An unknown slug shows the not-found empty state instead of throwing.
        if (a == null) return Kit.Page(Kit.EmptyState(T("errors.notFoundText"), Ic.LocalLibrary));
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(Kit.Col(0,
            Kit.Eyebrow(a.Meta),
            Kit.Margin(Kit.Text(a.Title, Ty.HeadlineM), 0, 4, 0, 0),
            Kit.Margin(Kit.Text(a.Intro, Ty.BodyL, Theme.P.Ink500), 0, 8, 0, 0)));
        foreach (var section in a.Sections)
        {
            var s = Kit.Col(8, Kit.Margin(Kit.Text(section.Heading, Ty.TitleL), 0, 10, 0, 0));
            foreach (var p in section.Paragraphs) s.Children.Add(Kit.Text(p, Ty.BodyL));
            // A section with null Links is treated as having none.
            foreach (var link in section.Links ?? new List<Link>())
                s.Children.Add(Kit.LinkRow(link.Text, () => Follow(link.Url)));
            content.Children.Add(s);
        }
        // The sources card is added only when there is at least one evidence link.
        if (a.Evidence != null && a.Evidence.Count > 0)
        {
            var evidence = Kit.Col(0, Kit.Eyebrow(T("ui.sources")));
            foreach (var link in a.Evidence) evidence.Children.Add(Kit.LinkRow(link.Text, () => Follow(link.Url)));
            content.Children.Add(Kit.Card(evidence, color: Theme.P.Paper2));
        }
        var url = Content.ArticleUrl(L, slug);
        content.Children.Add(Kit.Row(8,
            Kit.W(Kit.OutlineButton(T("ui.share"), () => Shell.Share(a.Title + " — " + url, a.Title), Ic.Share), 1),
            Kit.W(Kit.OutlineButton(T("ui.guides"), () => Nav.Go("learn")), 1)));
        return Kit.Page(content, new Thickness(18, 4, 18, 40));
    }

    /// <summary>
    /// Follows a link in a fixed order: in-app verse first, then a known app route, then the system
    /// browser. For example, "quran.com/2/255" goes to surah/2/255 when 255 is no more than
    /// Content.Count(2).
    /// </summary>
    void Follow(string url)
    {
        var match = System.Text.RegularExpressions.Regex.Match(url, @"quran\.com/(\d{1,3})/(\d{1,3})");
        // The chapter must be in 1..114, and the verse must be at least 1 and no more than
        // Content.Count of that chapter. A link that fails any check, such as "quran.com/115/1",
        // falls through to the generic route lookup.
        if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && int.TryParse(match.Groups[2].Value, out var a) && n >= 1 && n <= 114 && a >= 1 && a <= Content.Count(n))
        { Nav.Go($"surah/{n}/{a}"); return; }
        var route = Navigator.FromUrl(url);
        if (route != null) Nav.Go(route);
        else Shell.OpenUrl(url);
    }
}
