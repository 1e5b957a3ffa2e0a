/*
 * Builds the library screen: a profile header with level, XP bar, streak, learned count and badge
 * tally, then one body chosen by the current chip tab. The tab name comes in through the
 * constructor, is checked against a fixed list, and picks among five builders: journey, saved
 * items, playlists, downloads and the reading plan. Every builder reads its data from Store or App
 * when Build runs. Taps hand their work to Store, App or Nav and change no state on the screen.
 * The only mutable field is the playlist name being typed, which the text field's callback writes
 * and the create button reads.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.App.Ui.Kit;
using static QuameRex.App.Ui.Theme;

namespace QuameRex.App.Screens;

/// <summary>
/// The library tab: progress, the daily goal, favourites, playlists, offline downloads and the
/// study plan, each on its own chip tab.
/// </summary>
public sealed class LibraryScreen : Screen
{
    /// <summary>
    /// Accepted tab names; a route segment not in this list is replaced by "journey" in the
    /// constructor.
    /// </summary>
    private static readonly string[] Tabs = { "journey", "saved", "playlists", "downloads", "plan" };

    /// <summary>
    /// Fixed for the life of the instance; choosing another chip calls Nav.Replace with a new
    /// "library/&lt;tab&gt;" route instead of changing this value.
    /// </summary>
    private readonly string current;
    /// <summary>
    /// Text typed into the new-playlist field, written by the field's callback and read when the
    /// create button is pressed.
    /// </summary>
    private string newName;

    public LibraryScreen(Shell shell, string tab) : base(shell)
    {
        // An unknown or null tab gives an index of -1, so the screen falls back to the journey
        // tab.
        current = Array.IndexOf(Tabs, tab) >= 0 ? tab : "journey";
        newName = "";
    }

    /// <summary>
    /// Declares which Store change kinds this screen reports interest in: library, progress and
    /// study-plan data.
    /// </summary>
    public override Changes Watches => Changes.Library | Changes.Progress | Changes.Study;
    /// <summary>
    /// Download updates are of interest only while the downloads tab is shown.
    /// </summary>
    public override bool WatchesDownloads => current == "downloads";
    public override double MaxWidth => 1400;

    public override UIElement Build()
    {
        var column = new StackPanel { Spacing = 8 };
        column.Children.Add(ProfileHeader());
        column.Children.Add(Margin(ChipTabs(new[]
            {
                ("journey", T("play.journey")),
                ("saved", T("ui.favorites")),
                ("playlists", T("app.playlists")),
                ("downloads", T("app.downloads")),
                ("plan", T("app.plan"))
            },
            current, tab => Nav.Replace("library/" + tab)), 0, 0, 0, 6));
        // Any value that is not one of the four named tabs falls to Journey, matching the
        // constructor's fallback.
        column.Children.Add(current switch
        {
            "saved" => Saved(),
            "playlists" => Playlists(),
            "downloads" => Downloads(),
            "plan" => Plan(),
            _ => Journey()
        });
        return Page(column);
    }

    // A header with the level badge, the XP bar and the streak: one glance answers "how am I doing".

    private UIElement ProfileHeader()
    {
        // Reads the progress snapshot once, so the level, bar and tiles below all come from the
        // same values.
        var progress = Store.Progress;
        // The middle value of the level tuple is discarded; the third is used below as an XP
        // threshold.
        var (level, _, ceiling) = ProgressRules.LevelOf(progress.Xp);
        var streak = ProgressRules.Streak(progress);

        var top = Row(14,
            Motion.LevelBadge(level, 64, 20, Ty.HeadlineM),
            W(Col(0, Text(T("ui.account"), Ty.HeadlineS, White),
                Text(T("play.level", ("level", level)) + " · " + T("play.xpTotal", ("xp", progress.Xp)), Ty.BodyS, Alpha(White, 0.75))), 1));

        // The bar fill comes from ProgressRules.Ratio of the total XP, drawn in a gold gradient
        // over a faint white track.
        var meter = new Bar(ProgressRules.Ratio(progress.Xp), 8, false, Alpha(White, 0.16),
            Theme.Gradient(P.Gold200, P.Gold400));

        var metrics = new Grid { ColumnSpacing = 8 };
        // Three summary tiles: streak, learned count and earned badges out of the full badge list,
        // e.g. "4/12" when 4 of 12 ids are earned.
        var tiles = new (string icon, string label, Tone tone)[]
        {
            (Ic.Flame, T("play.streak", ("count", streak)), Tone.Orange),
            (Ic.Spa, $"{Store.Library.LearnedTotal} {T("ui.learned").ToLower(System.Globalization.CultureInfo.CurrentCulture)}", Tone.Emerald),
            (Ic.Trophy, $"{progress.Badges.Count}/{ProgressRules.BadgeIds.Count}", Tone.Amber)
        };
        // Each tile gets its own equal-width column, so the three share the header width evenly.
        for (var i = 0; i < tiles.Length; i++)
        {
            metrics.ColumnDefinitions.Add(new ColumnDefinition());
            var accent = Tones.DarkStrong(tiles[i].tone);
            var tile = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = B(Alpha(White, 0.12)),
                Padding = new Thickness(10, 8, 10, 8),
                Child = Row(6, Icon(tiles[i].icon, 18, accent, true),
                    W(Text(tiles[i].label, Ty.LabelM, White, 1), 1))
            };
            Grid.SetColumn(tile, i);
            metrics.Children.Add(tile);
        }

        // The "to next level" figure is the threshold minus current XP; with a threshold of 500
        // and 420 XP it reads 80 XP to level + 1.
        var body = Col(14,
            top,
            Col(6, meter, Text(T("play.toNext", ("xp", ceiling - progress.Xp), ("level", level + 1)),
                Ty.BodyS, Alpha(White, 0.75))),
            metrics,
            // Every number above lives on this device, and the note says so plainly.
            Text(T("ui.localNote"), Ty.BodyS, Alpha(White, 0.6)));
        return Motion.Rise(new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(28),
            Background = Theme.Gradient(P.HeroTop, P.HeroBottom, 45),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 14)
        });
    }

    // --- Journey ---------------------------------------------------------------------------------

    private UIElement Journey()
    {
        var progress = Store.Progress;
        var library = Store.Library;
        var streak = ProgressRules.Streak(progress);
        // Today's activity record may be missing, in which case the listened count falls back to
        // 0.
        var today = progress.Days.GetValueOrDefault(ProgressRules.Key());
        var todayDone = today?.Listened ?? 0;
        var last = ProgressRules.LastWeek(progress);
        // The tallest day sets the chart scale; the floor of 1 keeps the bar-height division from
        // dividing by zero.
        var maxBar = Math.Max(1, last.Max(d => d.Item2.Listened + d.Item2.Learned));
        var totals = ProgressRules.Totals(progress);

        var streakCard = Card(Col(0,
            // The flame only burns when there is a streak to keep.
            Motion.Flame(IconTile(Ic.Flame, streak > 0 ? Tone.Orange : Tone.Neutral, 48), streak > 0),
            new Border { Height = 8 },
            Text(T("play.streak", ("count", streak)), Ty.TitleL),
            Muted(T("play.bestStreak") + " · " + T("play.streak", ("count", progress.BestStreak)), Ty.BodyS),
            Muted(streak > 0 ? T("play.keepGoing") : T("play.startStreak"), Ty.BodyS)));
        // Stretching lets the streak card match the goal card's height in the shared grid row.
        streakCard.VerticalAlignment = VerticalAlignment.Stretch;

        var picker = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(3)
        };
        var segment = new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderBrush = B(P.Line),
            BorderThickness = new Thickness(1),
            Child = picker,
            Margin = new Thickness(0, 8, 0, 0)
        };
        picker.Margin = new Thickness(0);
        // Builds one equal column per goal option; the selected value is drawn on dark ink and the
        // others on plain text colour.
        for (var i = 0; i < ProgressRules.Goals.Count; i++)
        {
            // Declared inside the loop so each cell's tap lambda captures its own goal value
            // rather than the shared loop index.
            var value = ProgressRules.Goals[i];
            var on = progress.Goal == value;
            picker.ColumnDefinitions.Add(new ColumnDefinition());
            var pill = Text($"{value}", Ty.LabelS, on ? White : P.Text, 1, TextAlignment.Center);
            pill.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = Tap(pill, () => Store.SetGoal(value), $"{value}", on ? P.Ink700 : null, 16);
            cell.Height = 32;
            cell.VerticalContentAlignment = VerticalAlignment.Center;
            // Marks the chosen cell as "selected" for assistive tools, since the colour alone does
            // not convey it.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetItemStatus(cell, on ? "selected" : "");
            Grid.SetColumn(cell, i);
            picker.Children.Add(cell);
        }

        // The label caps the shown count at the goal (7 listened with a goal of 5 shows "5/5"),
        // while the ring ratio and the spoken description use the real count.
        var goalCard = Card(Col(0,
            new Ring((double)todayDone / progress.Goal, 64, 6,
                Text($"{Math.Min(todayDone, progress.Goal)}/{progress.Goal}", Ty.LabelS),
                T("play.goalProgress", ("done", todayDone), ("goal", progress.Goal))) { HorizontalAlignment = HorizontalAlignment.Left },
            Text(T("play.dailyGoal"), Ty.LabelL),
            Muted(T("play.goalPick"), Ty.BodyS),
            segment));

        // Two equal columns: the streak card in column 0 by default and the goal card placed in
        // column 1.
        var tiles = new Grid { ColumnSpacing = 10 };
        tiles.ColumnDefinitions.Add(new ColumnDefinition());
        tiles.ColumnDefinitions.Add(new ColumnDefinition());
        tiles.Children.Add(streakCard);
        Grid.SetColumn(goalCard, 1);
        goalCard.VerticalAlignment = VerticalAlignment.Stretch;
        tiles.Children.Add(goalCard);

        var week = Col(0, Text(T("play.week"), Ty.LabelL));
        // A quiet week says so out loud instead of showing an empty block where the
        // habit chart belongs.
        if (last.All(d => d.Item2.Listened + d.Item2.Learned == 0))
        {
            week.Children.Add(new Border
            {
                Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(16),
                Background = B(Tones.Bg(Tone.Sky)), Padding = new Thickness(12),
                Child = Row(10, IconTile(Ic.Headphones, Tone.Sky, 36), W(Text(T("play.startStreak"), Ty.LabelM), 1))
            });
        }
        else
        {
            // Fixed 130-unit height leaves room for the count label, a bar of at most 88 units and
            // the day name.
            var chart = new Grid
            {
                Height = 130,
                ColumnSpacing = 8,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The app language L may not be a culture .NET knows; the lookup then throws and the
            // invariant culture supplies the day names.
            System.Globalization.CultureInfo culture;
            try
            {
                culture = System.Globalization.CultureInfo.GetCultureInfo(L);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                culture = System.Globalization.CultureInfo.InvariantCulture;
            }
            for (var index = 0; index < last.Count; index++)
            {
                var (day, activity) = last[index];
                // A day's bar height counts listened and learned items together, the same sum used
                // for maxBar.
                var amount = activity.Listened + activity.Learned;
                // Today's bar is drawn in gold and its day name in full text colour, so the
                // current day stands out.
                var isToday = day == ProgressRules.Today();
                chart.ColumnDefinitions.Add(new ColumnDefinition());
                var column = new Grid { VerticalAlignment = VerticalAlignment.Bottom, RowSpacing = 4 };
                column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Zero-activity days leave the number blank rather than printing 0.
                var number = Text(amount > 0 ? $"{amount}" : "", Ty.LabelS, P.Muted, 1, TextAlignment.Center);
                number.HorizontalAlignment = HorizontalAlignment.Center;
                // One proportional bar per day; an empty day keeps a sliver so the row
                // still reads as seven days.
                var bar = new Border
                {
                    Height = 4 + 84.0 * amount / maxBar, CornerRadius = new CornerRadius(8, 8, 0, 0),
                    Background = B(isToday ? P.Gold400 : P.Ink400), Margin = new Thickness(6, 0, 6, 0)
                };
                // Shortest day names in the chosen culture keep seven labels narrow, e.g. "Mo" in
                // English.
                var label = Text(culture.DateTimeFormat.GetShortestDayName(day.DayOfWeek), Ty.MetaS,
                    isToday ? P.Text : P.Muted, 1, TextAlignment.Center);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                column.Children.Add(number);
                Grid.SetRow(bar, 1);
                column.Children.Add(bar);
                Grid.SetRow(label, 2);
                column.Children.Add(label);
                Grid.SetColumn(column, index);
                chart.Children.Add(column);
            }
            week.Children.Add(chart);
        }

        // Lifetime totals: listened and pages come from ProgressRules.Totals, while the learned
        // figure comes from the library, as in the header.
        var totalChips = Row(14, new (string icon, Tone tone, int count)[]
        {
            (Ic.Headphones, Tone.Sky, totals.Listened),
            (Ic.Spa, Tone.Emerald, library.LearnedTotal),
            (Ic.AutoStories, Tone.Amber, totals.Pages)
        }.Select(x => Row(6, IconTile(x.icon, x.tone, 28), Text($"{x.count}", Ty.LabelL))).ToArray());
        totalChips.HorizontalAlignment = HorizontalAlignment.Left;
        week.Children.Add(Margin(totalChips, 0, 12, 0, 0));

        // Each badge in ProgressRules.BadgeIds gets a cell; the panel fits as many columns of at
        // least 130 units as the width allows, up to 7.
        var badges = new UniformPanel { MinItemWidth = 130, MaxColumns = 7, Spacing = 8 };
        foreach (var id in ProgressRules.BadgeIds)
        {
            var earned = progress.Badges.Contains(id);
            var (icon, tone) = Ic.Badge(id);
            var caption = Text(T("badges." + id + ".desc"), Ty.LabelM, P.Muted, 3, TextAlignment.Center, null, 9);
            var content = Col(0,
                Centered(IconTile(icon, earned ? tone : Tone.Neutral, 40)),
                new Border { Height = 4 },
                Text(T("badges." + id + ".name"), Ty.LabelS, P.Text, 2, TextAlignment.Center),
                caption);
            // Only unearned badges show how far along they are, as a bar and a "have/need" count.
            if (!earned)
            {
                var (have, need) = ProgressRules.BadgeProgress(id, progress, library);
                // The floor of 1 on need avoids a zero divisor; a badge needing 10 with 3 done
                // fills 0.3 of the bar.
                content.Children.Add(Margin(new Bar((double)have / Math.Max(need, 1), 4), 4, 5, 4, 0));
                content.Children.Add(Text($"{have}/{need}", Ty.LabelM, P.Muted, 1, TextAlignment.Center, null, 9));
            }
            // Earned badges sit on a gold tint at full opacity; unearned ones are transparent and
            // dimmed to 0.75.
            badges.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = earned ? B(P.Gold100) : Theme.Transparent,
                Opacity = earned ? 1 : 0.75,
                Padding = new Thickness(6),
                Child = content
            });
        }

        var trophies = Col(10, Row(8, W(Text(T("play.badges"), Ty.LabelL), 1),
            Muted(T("play.badgesCount", ("done", progress.Badges.Count), ("total", ProgressRules.BadgeIds.Count)), Ty.BodyS)),
            badges);
        var weekCard = Card(week);
        weekCard.VerticalAlignment = VerticalAlignment.Stretch;
        return Col(10,
            Split(tiles, weekCard, 1000, 0.5, 10, true),
            Card(trophies));
    }

    // --- Saved -----------------------------------------------------------------------------------

    private UIElement Saved()
    {
        var library = Store.Library;
        // The surah list is indexed from 0 while surah numbers start at 1, hence the n - 1 lookups
        // below.
        var surahs = Content.Surahs(L);
        var column = new StackPanel { Spacing = 8 };

        column.Children.Add(SectionTop(T("ui.favorites"), T("ui.surahs")));
        // Each saved section shows an empty state when it has nothing but still adds its (empty)
        // card list.
        if (library.FavoriteSurahs.Count == 0)
            column.Children.Add(EmptyState(T("ui.empty"), Ic.FavoriteBorder));
        // Favourite surahs are listed in numeric order; each card opens the surah and also offers
        // playback with the default reciter.
        column.Children.Add(Cards(library.FavoriteSurahs.OrderBy(id => id).Select(n => SurahCard(
            surahs[n - 1], S, () => Nav.Open($"surah/{n}"), true, 0, () => App.PlaySurahWithDefault(n))),
            360, 4));

        column.Children.Add(SectionTop(T("ui.favorites"), T("ui.reciters")));
        if (library.FavoriteReciters.Count == 0)
            column.Children.Add(EmptyState(T("ui.empty"), Ic.Mic));
        // Reciter ids that Content.Reciter cannot resolve yield null, and OfType drops them, so
        // stale ids are skipped without error.
        column.Children.Add(Cards(library.FavoriteReciters.Select(Content.Reciter).OfType<ReciterInfo>().Select(r =>
            Card(Row(0, Initials(r.Name(L)), W(Margin(Text(r.Name(L), Ty.TitleS), 12, 0, 12, 0), 1)),
                () => Nav.Open($"reciter/{r.Id}"), null, null, new Thickness(12))),
            300, 4));

        column.Children.Add(SectionTop(T("ui.bookmarks"), T("ui.verses")));
        if (library.SavedAyahs.Count == 0)
            column.Children.Add(EmptyState(T("ui.empty"), Ic.BookmarkBorder));
        // Bookmarked verses are sorted by surah number, then by verse number within it.
        foreach (var saved in library.SavedAyahs.OrderBy(x => x.S).ThenBy(x => x.A))
        {
            var header = Row(0,
                Icon(Ic.Bookmark, 18, P.Ink500, false),
                W(Margin(Text($"{Content.SurahName(L, saved.S)} · {saved.S}:{saved.A}", Ty.TitleS), 8, 0, 8, 0), 1),
                IconButton(Ic.Play, T("ui.listen"), () => App.PlayVerse(saved.S, saved.A), P.Ink500),
                IconButton(Ic.Delete, T("app.delete"), () => App.ToggleSaved(saved.S, saved.A), P.Ink300));
            // Verse numbers start at 1, so verse A is read from index A - 1 of the surah's verse
            // list.
            column.Children.Add(Card(Col(0, header,
                QuranText(Content.Surah(saved.S).Ayahs[saved.A - 1].Ar, 21, null, TextAlignment.Left)),
                () => Nav.Open($"surah/{saved.S}/{saved.A}")));
        }

        // Unlike the sections above, recent surahs are left out entirely when there are none.
        if (library.Recent.Count > 0)
        {
            column.Children.Add(SectionTop(T("ui.recent"), T("ui.surahs")));
            // Recent surahs keep the library's stored order and mark whether each is also a
            // favourite.
            column.Children.Add(Cards(library.Recent.Select(n => SurahCard(surahs[n - 1], S,
                () => Nav.Open($"surah/{n}"), library.FavoriteSurahs.Contains(n))), 360, 4));
        }
        return column;
    }

    // --- Playlists -------------------------------------------------------------------------------

    private UIElement Playlists()
    {
        var lists = Store.Playlists;
        var column = new StackPanel { Spacing = 8 };
        // Declared before the field so the field's change callback can reach the button, which is
        // created afterwards.
        Microsoft.UI.Xaml.Controls.Button? create = null;
        var name = Field(newName, "", v =>
        {
            newName = v;
            // Enables the create button only when the trimmed name is non-empty; until the button
            // exists the check is skipped.
            if (create != null) create.IsEnabled = v.Trim().Length > 0;
        }, 80);
        name.Header = null;
        name.PlaceholderText = T("app.playlistName");
        // The button's starting enabled state is worked out from newName at build time, matching
        // the callback's rule.
        create = DarkButton(T("app.create"), () =>
        {
            App.CreatePlaylist(newName);
            // Clears the stored name after the playlist is requested.
            newName = "";
        }, Ic.Add, newName.Trim().Length > 0);
        column.Children.Add(Card(Col(10, Text(T("app.newPlaylist"), Ty.TitleS),
            Row(8, W(name, 1), create))));

        if (lists.Count == 0)
            column.Children.Add(EmptyState(T("app.playlistsEmpty"), Ic.QueueMusic));
        foreach (var list in lists)
        {
            var row = Row(0,
                new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(14), Background = B(P.Ink100),
                    Child = Icon(Ic.PlaylistPlay, 24, P.Ink500, false)
                },
                W(Margin(Col(0, Text(list.Name, Ty.TitleS, P.Text, 1),
                    Muted(T("app.tracks", ("count", list.Tracks.Count)), Ty.BodyS)), 12, 0, 12, 0), 1),
                IconButton(Ic.Play, T("ui.play"), () => App.PlayTracks(list.Tracks), P.Ink500, 24, list.Tracks.Count > 0));
            column.Children.Add(Card(row, () => Nav.Go("playlist/" + list.Id), null, null, new Thickness(14), list.Name));
        }
        return column;
    }

    // --- Downloads -------------------------------------------------------------------------------

    private UIElement Downloads()
    {
        var entries = App.Downloads.Entries();
        var settings = Store.Study;
        var column = new StackPanel { Spacing = 8 };

        column.Children.Add(Card(Col(0,
            Text(T("app.storageUsed", ("mb", entries.Sum(e => Math.Max(e.Bytes, 0L)) / 1_048_576L)), Ty.TitleS),
            Muted(settings.WifiOnly ? T("app.wifiOnlyOn") : T("app.wifiOnlyOff"), Ty.BodyS),
            Muted(T("app.textOffline"), Ty.BodyS),
            // The audio lives in a real folder on this machine, so it can be moved or
            // cleared without the app in the way.
            Margin(TextButton(T("win.openFolder"),
                () => Shell.OpenUrl(new Uri(
                    Path.Combine(QuameRex.App.App.DataFolder, "audio") + Path.DirectorySeparatorChar)
                    .AbsoluteUri), null, true), -12, 4, 0, -8)), null, P.Paper2));
        if (entries.Count == 0)
            column.Children.Add(EmptyState(T("app.downloadsEmpty"), Ic.CloudDownload));
        foreach (var entry in entries.OrderBy(x => x.Track.SurahNumber))
        {
            // Status checks run in a fixed order: done, then failed, then waiting for network,
            // otherwise still downloading.
            var status = entry.IsDone ? T("app.offlineReady")
                : entry.IsFailed ? T("app.downloadFailedRetry")
                : entry.IsWaiting ? T("app.waitingNetwork")
                : T("app.downloading");
            var line = Col(0, Text(Content.SurahName(L, entry.Track.SurahNumber), Ty.TitleS),
                Muted(Content.Reciter(entry.Track.ReciterId)?.Name(L) ?? entry.Track.ReciterName, Ty.BodyS),
                Text(status, Ty.LabelM, entry.IsFailed ? ErrorColor : P.Ink500));
            var track = entry.Track;
            // Play appears only for finished downloads and retry only for failed ones; delete is
            // always offered.
            var actions = Row(0, W(line, 1), entry.IsDone
                ? IconButton(Ic.Play, T("ui.play"), () => App.PlayTracks(new[] { track }), P.Ink500)
                : null, entry.IsFailed ? IconButton(Ic.Refresh, T("app.retry"), () => App.Download(new[] { track }), P.Ink500) : null,
                IconButton(Ic.Delete, T("app.delete"), () => App.Downloads.Remove(track), P.Ink300));
            // A progress bar is added only while unfinished and when the total size is known; 5 MB
            // of 20 MB fills 0.25.
            var progressBar = !entry.IsDone && entry.Total > 0
                ? Margin(new Bar((double)entry.Bytes / entry.Total, 4, false, null, B(P.Ink500)), 0, 6, 0, 0)
                : null;
            column.Children.Add(Card(Col(0, actions, progressBar), null, null, null, new Thickness(12)));
        }
        return column;
    }

    // --- Plan ------------------------------------------------------------------------------------

    private UIElement Plan()
    {
        var settings = Store.Study;
        // PendingPages supplies the ordered pages still to read for these settings.
        var pending = StudyRules.PendingPages(settings);
        var today = ProgressRules.Key();
        var column = new StackPanel { Spacing = 8 };

        var dailyLabel = Text(T("app.dailyPages", ("count", settings.DailyPages)), Ty.LabelL);
        // Slider runs from 1 to 30 pages; each move rounds the value and stores a copy of the
        // settings with only DailyPages changed.
        var dailySlider = Slider(settings.DailyPages, 1, 30,
            v => Store.UpdateStudy(s => s with { DailyPages = (int)Math.Round(v) }), 1,
            T("app.dailyPages", ("count", settings.DailyPages)));
        column.Children.Add(Card(Col(0, Text(T("app.readingPlan"), Ty.TitleM),
            Muted(T("app.pagesRead", ("done", settings.CompletedPages.Count)), Ty.BodyS),
            Margin(new Bar(settings.CompletedPages.Count / 604d, 8, true), 0, 8, 0, 8),
            dailyLabel, dailySlider,
            Muted(T("app.planStarted", ("date", LongDate(settings.StartDate, L))), Ty.BodyS))));

        column.Children.Add(SectionTop(T("app.plan"), T("app.toRead", ("count", pending.Count))));
        if (pending.Count == 0) column.Children.Add(EmptyState(T("app.planDone"), Ic.TaskAlt));
        // Only the first 20 pending pages get cards; a note follows when more remain.
        foreach (var page in pending.Take(20))
        {
            // PageStarts gives the surah and verse each page opens with, shown under the page
            // number.
            var (surah, ayah) = Content.PageStarts[page];
            var row = Row(0, W(Col(0, Text(T("ui.page") + " " + page, Ty.TitleS),
                Muted(Content.SurahName(L, surah) + " · " + surah + ":" + ayah, Ty.BodyS)), 1),
                TextButton(T("ui.read"), () => Nav.Open($"mushaf/{page}"), null, true),
                IconButton(Ic.Check, T("app.markRead"), () => App.MarkPage(page, true), P.Ink500));
            column.Children.Add(Card(row, null, null, null, new Thickness(12)));
        }
        if (pending.Count > 20) column.Children.Add(Muted(T("app.morePages"), Ty.BodyS));

        // Due dates are compared as strings in ordinal order, so a revision counts as due when its
        // date sorts at or before today's key; this matches calendar order only for fixed-width,
        // year-first dates.
        var due = settings.Revisions.Count(r => string.CompareOrdinal(r.Due, today) <= 0);
        column.Children.Add(SectionTop(T("app.revisions"), T("app.revisionsDue", ("count", due))));
        if (settings.Revisions.Count == 0) column.Children.Add(EmptyState(T("app.revisionsEmpty"), Ic.EventRepeat));
        // Revisions are listed earliest due first, using the same ordinal string order as the due
        // count.
        foreach (var revision in settings.Revisions.OrderBy(x => x.Due, StringComparer.Ordinal))
        {
            var isDue = string.CompareOrdinal(revision.Due, today) <= 0;
            var header = Row(0,
                W(Col(0, Text($"{Content.SurahName(L, revision.Surah)} · {revision.Surah}:{revision.From}–{revision.To}", Ty.TitleS),
                    Muted(T("app.nextReview", ("date", revision.Due)), Ty.BodyS)), 1),
                IconButton(Ic.Delete, T("app.delete"), () => App.RemoveRevision(revision.Id), P.Ink300));
            // Practising records the revision with App first, then opens the surah at the
            // revision's first verse.
            var practice = OutlineButton(T("app.reciteFromMemory"),
                () => { App.PracticeRevision(revision); Nav.Open($"surah/{revision.Surah}/{revision.From}"); }, null, true, true);
            // The grade index passed to App.Grade comes from the label's position: 0 for hard, 1
            // for good, 2 for easy.
            var grades = Chips(new[] { T("app.hard"), T("app.good"), T("app.easy") }.Select((label, i) =>
                Chip(label, false, () => App.Grade(revision.Id, i), null)), 8, false);
            // Due revisions get a gold background and border so they stand out from ones not yet
            // due.
            column.Children.Add(Card(Col(0, header, Margin(practice, 0, 6, 0, 0),
                Margin(Text(T("app.rateRecitation"), Ty.LabelM, P.Muted), 0, 8, 0, 4), grades),
                null, isDue ? P.Gold100 : P.Card, isDue ? P.Gold200 : P.Line));
        }
        return column;
    }
}
