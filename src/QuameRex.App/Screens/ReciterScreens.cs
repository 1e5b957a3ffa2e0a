/*
 * Two screens that show reciters and, for one reciter, their editions and surahs. The directory
 * keeps its search text, filter and sort in fields. Build makes the page frame once, and Refresh
 * rebuilds only the results border whenever the text or a chip changes. Each reciter card goes to
 * "reciter/{id}". The detail screen there picks an edition, collects that edition's tracks and
 * finished downloads, and lays out a header, an action card and a grid of surahs. The chosen
 * edition lives in moshafId, so it stays the same across calls to Build.
 */
using System.Globalization;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.Core.Media;

using static QuameRex.App.Ui.Theme;

namespace QuameRex.App.Screens;

/// <summary>دليل القرّاء مع البحث والترشيح والترتيب.</summary>
public sealed class RecitersScreen(Shell shell) : Screen(shell)
{
    /// <summary>
    /// The query is kept raw and normalized on each Refresh. The filter holds one of the chip ids,
    /// and any other value lets every reciter through.
    /// </summary>
    private string query = "";
    private string filter = "all";
    private string sort = "name";

    /// <inheritdoc />
    public override double MaxWidth => 1680;

    /// <inheritdoc />
    public override Changes Watches => Changes.Library;

    /// <inheritdoc />
    public override UIElement Build()
    {
        // Build gives each page a new results border before Refresh fills it. The field
        // initializer only makes sure the field is never null.
        results = new Border();
        FrameworkElement hero = Kit.PageHero(T("ui.listen"), T("ui.discoverVoices"),
            Count("counts.reciters", Content.Reciters.Count) + " · " + T("ui.recordings"));
        // Typing updates the query and redraws just the results area. Item1 takes the element out
        // of the tuple that SearchField returns.
        FrameworkElement search = Kit.SearchField(query, v =>
        {
            query = v;
            Refresh();
        }, T("ui.chooseReciter")).Item1;
        ScrollViewer page = Kit.Page(Kit.Col(0, hero, search, results));
        Refresh();
        // The grid stacks the back-to-top control over the scrolling page.
        return new Grid { Children = { page, Kit.BackToTop(page, T("ui.backToTop")) } };
    }

    private Border results = new();

    private void Refresh()
    {
        Library lib = Store.Library;
        // Both the strict and the loose form of the query go to TextMatch.Matches. An empty
        // normalized query skips matching. The text searched joins the local name, the English
        // name, the Arabic name and the id, so typing an id also finds a reciter.
        string q = TextMatch.Normalize(query);
        string lq = TextMatch.Loose(query);
        IEnumerable<ReciterInfo> list = Content.Reciters
            .Where(r => q.Length == 0 || TextMatch.Matches(
                $"{r.Name(L)} {r.Names.GetValueOrDefault("en")} {r.Arabic} {r.Id}", q, lq))
            .Where(r => filter switch
            {
                "favorites" => lib.FavoriteReciters.Contains(r.Id),
                "complete" => r.Complete,
                "hafs" => r.Hafs,
                "warsh" => r.Warsh,
                _ => true
            });
        CultureInfo culture = Culture();
        // "count" sorts by MaxSurahs, largest first. Any other value sorts by local name with a
        // culture-aware comparer that ignores case.
        List<ReciterInfo> sorted = sort == "count"
            ? list.OrderByDescending(r => r.MaxSurahs).ToList()
            : list.OrderBy(r => r.Name(L), StringComparer.Create(culture, true)).ToList();
        List<UIElement> chips = [];
        // The chip ids match the cases of the filter switch. A chip shows as selected when its id
        // equals filter. The Hafs and Warsh labels are not translated.
        foreach ((string id, string labelText) in new[]
        {
            ("all", T("ui.all")), ("favorites", T("ui.favorites")), ("complete", T("ui.complete")),
            ("hafs", "Hafs"), ("warsh", "Warsh")
        })
        {
            chips.Add(Kit.Chip(labelText, filter == id, () =>
            {
                filter = id;
                Refresh();
            }));
        }
        // The sort chip switches between name and count and never shows as selected. Its label
        // names the sort in use.
        chips.Add(Kit.Chip(T("ui.sort") + ": " + (sort == "name" ? T("ui.name") : T("ui.count")), false, () =>
        {
            sort = sort == "name" ? "count" : "name";
            Refresh();
        }));
        Grid radio = Kit.Row(8, Kit.IconTile(Ic.Radio, Tone.Rose, 30), Kit.Text(T("ui.radio"), Ty.LabelL, P.Ink500, 1));
        Button jump = Kit.Tap(radio, () => Nav.Go("radio"), T("ui.radio"), padding: new Thickness(4));
        jump.HorizontalAlignment = HorizontalAlignment.Right;
        // An empty result list shows an empty-state message in place of the card grid.
        results.Child = Kit.Col(0,
            Kit.Margin(Kit.Chips(chips), 0, 10, 0, 0),
            Kit.Margin(Kit.Row(8, Kit.W(Kit.Text(Count("counts.reciters", sorted.Count), Ty.LabelM, P.Muted), 1), jump), 0, 10, 0, 4),
            sorted.Count == 0
                ? Kit.EmptyState(T("ui.noResults"), Ic.SearchOff)
                : Kit.CardGrid(sorted, ReciterCard, 380, 8, 10));
    }

    /// <summary>
    /// If L is not a known culture name, the invariant culture is used, so the name sort still
    /// works.
    /// </summary>
    private CultureInfo Culture()
    {
        try { return CultureInfo.GetCultureInfo(L); } catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    private UIElement ReciterCard(ReciterInfo r)
    {
        Library lib = Store.Library;
        string name = r.Name(L);
        // A flag the reciter lacks is passed as null. MinHeight keeps the row 20 high even when
        // all three pills are null.
        Grid flags = Kit.Row(5,
            r.Hafs ? Kit.Pill("Hafs", Tone.Emerald) : null,
            r.Warsh ? Kit.Pill("Warsh", Tone.Sky) : null,
            r.Complete ? Kit.Pill(T("ui.complete"), Tone.Amber) : null);
        flags.HorizontalAlignment = HorizontalAlignment.Left;
        flags.MinHeight = 20;
        StackPanel text = Kit.Col(0,
            Kit.Text(name, Ty.TitleS, P.Text, 1),
            Kit.Muted(Count("counts.editions", r.Moshafs.Count) + " · "
                + (r.Complete ? T("ui.fullMushaf") : Count("counts.surahs", r.MaxSurahs)), Ty.BodyS, 1),
            Kit.Margin(flags, 0, 6, 0, 0));
        return Kit.Card(
            Kit.Row(0, Kit.Initials(name, 48, 16), Kit.W(Kit.Margin(text, 12, 0, 12, 0), 1),
                Kit.FavoriteButton(lib.FavoriteReciters.Contains(r.Id), T("ui.favorites"),
                    () => App.ToggleFavoriteReciter(r.Id))),
            () => Nav.Go($"reciter/{r.Id}"),
            padding: new Thickness(14, 12, 4, 12),
            name: name);
    }
}

/// <summary>صفحة القارئ مع الطبعة وقائمة السور.</summary>
public sealed class ReciterScreen(Shell shell, int id) : Screen(shell)
{
    /// <summary>
    /// -1 means no edition has been chosen yet. The first Build replaces it with the default
    /// edition, or the first one if there is no default.
    /// </summary>
    private int moshafId = -1;

    /// <inheritdoc />
    public override double MaxWidth => 1680;

    /// <inheritdoc />
    public override Changes Watches => Changes.Library | Changes.Downloads;

    /// <inheritdoc />
    public override bool WatchesPlayer => true;

    /// <inheritdoc />
    public override bool WatchesDownloads => true;

    /// <inheritdoc />
    public override UIElement Build()
    {
        ReciterInfo? reciter = Content.Reciter(id);
        // An unknown id, or a reciter with no editions, gives a not-found page. The code below
        // reads Moshafs[0], so it needs at least one edition.
        if (reciter == null || reciter.Moshafs.Count == 0)
        {
            return Kit.Page(Kit.EmptyState(T("errors.notFoundText"), Ic.SearchOff));
        }
        if (moshafId < 0)
        {
            moshafId = reciter.DefaultMoshaf?.Id ?? reciter.Moshafs[0].Id;
        }
        // If the stored id matches no edition, the first edition is shown. moshafId itself is left
        // as it is.
        Moshaf moshaf = reciter.Moshafs.FirstOrDefault(m => m.Id == moshafId) ?? reciter.Moshafs[0];
        Library lib = Store.Library;
        string name = reciter.Name(L);
        IReadOnlyList<SurahMeta> surahs = Content.Surahs(L);
        List<AudioTrack> tracks = MediaCatalog.SurahTracks(reciter, moshaf, L);
        // These are the audio URLs of finished downloads. Each surah cell looks up its track's URL
        // here to show whether it is available offline.
        HashSet<string> offline = App.Downloads.Entries()
            .Where(e => e.IsDone)
            .Select(e => e.Track.AudioUrl)
            .ToHashSet();

        UIElement hero = new Border
        {
            CornerRadius = new CornerRadius(24),
            Background = Theme.B(P.Ink100),
            Padding = new Thickness(18),
            Child = Kit.Row(0,
                Kit.Initials(name, 70, 22),
                Kit.W(Kit.Margin(Kit.Col(0,
                    Kit.Eyebrow(T("ui.reciters")),
                    Kit.Text(name, Ty.HeadlineS),
                    reciter.Arabic.Length > 0 && L != "ar"
                        ? Kit.Text(reciter.Arabic, Ty.BodyM, P.Ink500) : null,
                    Kit.Muted(Count("counts.editions", reciter.Moshafs.Count) + " · "
                        + Count("counts.surahs", moshaf.Surahs.Count), Ty.BodyS)), 14, 0, 14, 0), 1),
                Kit.Col(0, Kit.FavoriteButton(lib.FavoriteReciters.Contains(id), T("ui.save"),
                            () => App.ToggleFavoriteReciter(id)),
                        Kit.IconButton(Ic.Share, T("ui.share"), () => Shell.Share(name + " — "
                            + Content.ReciterUrl(L, id), name), P.Ink500)))
        };

        // The picker appears only when there is more than one edition. Each item reads "name ·
        // surah count". Choosing one stores its id and calls Invalidate.
        UIElement editionPick = reciter.Moshafs.Count > 1
            ? Kit.Select(T("ui.audioEdition"), moshaf.Id, reciter.Moshafs.Select(m => m.Id).ToList(),
                mid => { Moshaf x = reciter.Moshafs.First(x => x.Id == mid); return $"{x.Name} · {x.Surahs.Count}"; },
                v => { moshafId = v; Invalidate(); })
            : Kit.Col(0, Kit.Eyebrow(T("ui.audioEdition")), Kit.Text(moshaf.Name, Ty.TitleS));
        FrameworkElement actions = Kit.Card(Kit.Col(8,
            editionPick,
            new Border { Height = 2 },
            Kit.DarkButton(T("ui.listen"), () => App.PlaySurah(id, moshaf.Id, moshaf.Surahs[0]), Ic.Play),
            Kit.OutlineButton(T("app.addToPlaylist"),
                () => Overlays.PlaylistPicker(Shell, tracks), Ic.PlaylistAdd),
            Kit.OutlineButton(T("app.downloadAll"), async () =>
            {
                // Downloading starts only if the confirm dialog returns true. The dialog title
                // includes the edition's surah count.
                if (await Overlays.Confirm(Shell, T("app.downloadAllTitle",
                        ("count", moshaf.Surahs.Count)), T("app.downloadAllText"), T("nav.download")))
                {
                    App.Download(tracks);
                }
            }, Ic.Download)));

        FrameworkElement heading = Kit.Row(8,
            Kit.W(Kit.Col(0, Kit.Eyebrow(T("ui.recordings")), Kit.Text(T("ui.surahs"), Ty.HeadlineS)), 1),
            Kit.Bottom(Kit.Text($"{moshaf.Surahs.Count} / 114", Ty.LabelM, P.Muted)));
        heading = Kit.Margin(heading, 0, 8, 0, 0);

        // The player state is read once for each Build and shared by every cell.
        PlayerState playerState = Player.State;
        FrameworkElement list = Kit.CardGrid(moshaf.Surahs, n =>
        {
            // A cell shows the pause icon only when the current surah has the same reciter,
            // edition and number, and the player is running.
            bool running = playerState.Surah is { } s && s.ReciterId == id
                && s.MoshafId == moshaf.Id && s.Number == n && playerState.Running;
            // An edition surah may have no matching track. Then offlineCell is null, and no
            // download button or offline mark appears.
            AudioTrack? track = tracks.FirstOrDefault(t => t.SurahNumber == n);
            // Surah numbers start at 1, so n is shifted down by one. For example, n = 1 reads
            // surahs[0].
            SurahMeta meta = surahs[n - 1];
            bool cached = track != null && offline.Contains(track.AudioUrl);
            UIElement? offlineCell = track == null ? null
                : cached ? Kit.Margin(Kit.Icon(Ic.DownloadDone, 24, P.Ink500, false), 12, 0, 12, 0)
                : Kit.IconButton(Ic.Download, T("nav.download"),
                    () => App.Download([track]), P.Ink300);
            UIElement cell = Kit.Row(0,
                Kit.NumberBadge(n),
                Kit.W(Kit.Margin(Kit.Col(0,
                    Kit.Text(meta.Name, Ty.TitleS, P.Text, 1),
                    Kit.Muted(Count("counts.verses", meta.Ayahs) + (cached ? " · " + T("app.offlineReady") : ""),
                        Ty.BodyS)), 12, 0, 12, 0), 1),
                offlineCell!,
                Kit.IconButton(running ? Ic.Pause : Ic.Play, T("ui.play"),
                    () => App.PlaySurah(id, moshaf.Id, n),
                    P.Dark ? P.Ink500 : P.Ink700),
                new Border { Width = 4 });
            // Tapping the row opens the surah page. Playing goes through the separate play button.
            return Kit.Tap(cell, () => Nav.Open($"surah/{n}"),
                meta.Name, P.Card, 16, new Thickness(12, 8, 0, 8));
        }, 380, 6, 10);
        return Kit.Page(Kit.Col(10, hero, actions, heading, list));
    }
}
