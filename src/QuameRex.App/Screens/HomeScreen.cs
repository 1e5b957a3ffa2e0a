/*
 * Builds the home page as one vertical stack: a daily progress strip, a hero with a player card
 * for the first verse of surah 1, a resume card when a last playback exists, shortcut cards, fixed
 * picks of surahs and reciters, the first three articles and a footer. Build reads store, player
 * and content state once per call. The only in-place updates are the Fatiha text, filled in after
 * its download, and the hero title size, which tracks layout width. The downloaded word data sits
 * in a static field, so every instance reuses it once one load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using QuameRex.App;
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.App.Ui.Kit;

namespace QuameRex.App.Screens;

public sealed class HomeScreen : Screen
{
    public HomeScreen(Shell shell) : base(shell) { }

    public override Changes Watches => Changes.Downloads | Changes.Language | Changes.Theme | Changes.Tajweed | Changes.Data;
    public override bool WatchesPlayer => true;
    public override double MaxWidth => 1600;

    /// <summary>
    /// Word lists per ayah of surah 1, null until Load succeeds. A failed load leaves it null, so
    /// the next AudioCard build tries again.
    /// </summary>
    static IReadOnlyList<IReadOnlyList<QuranWord>>? fatiha;

    public static string Version
    {
        get
        {
            var v = typeof(HomeScreen).Assembly.GetName().Version;
            return v is null ? "3.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public override UIElement Build()
    {
        var lib = Store.Library;
        var surahs = Content.Surahs(L);
        var page = new StackPanel();
        page.Children.Add(TodayStrip(Shell));
        page.Children.Add(Hero());

        // The resume card appears only when a last playback exists. The reciter name prefers the
        // localized catalog entry and falls back to the name stored with the track when the id is
        // not in the catalog.
        var last = Store.LastPlayback;
        if (last is not null)
        {
            page.Children.Add(SectionTop(T("ui.continue"), Content.SurahName(L, last.Track.SurahNumber)));
            var reciter = Content.Reciter(last.Track.ReciterId)?.Name(L) ?? last.Track.ReciterName;
            var playMark = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
                Background = Theme.B(Theme.P.Ink700),
                Child = Icon(Ic.Play, 24, White),
            };
            var row = Row(0, playMark,
                Kit.W(Margin(Col(0, Text(Content.SurahName(L, last.Track.SurahNumber), Ty.TitleS),
                    Muted(reciter + " · " + Time(last.PositionMs), Ty.BodyS, 1)), 12, 0, 12, 0), 1),
                Arabic(Content.Surah(last.Track.SurahNumber).Name, 20));
            page.Children.Add(Card(row, App.Resume, null, null, new Thickness(14)));
        }

        page.Children.Add(SectionTop(T("ui.start"), T("ui.explore")));
        page.Children.Add(Margin(Text(T("ui.heroText"), Ty.BodyM, Theme.P.Muted), 0, 0, 0, 10));
        // Each tuple holds an icon glyph, a colour tone, a title, a subtitle and the action run on
        // tap.
        var shortcuts = new (string, Tone, string, string, System.Action)[]
        {
            (Ic.Headphones, Tone.Sky, T("ui.listenQuran"), T("ui.allSurahs"), () => Nav.SwitchTab("surahs")),
            (Ic.AutoStories, Tone.Amber, T("ui.readPages"), T("ui.pages604"), () => Nav.SwitchTab("mushaf")),
            (Ic.Spa, Tone.Emerald, T("ui.memorize"), T("ui.follow"), () => Nav.Go("hifdh")),
            (Ic.Radio, Tone.Rose, T("ui.live"), Count("counts.stations", Content.Radios.Count), () => Nav.Go("radio")),
        };
        page.Children.Add(Cards(shortcuts.Select(f =>
        {
            var head = Row(0, Top(IconTile(f.Item1, f.Item2)), Grow(),
                Top(Icon(Ic.ArrowForward, 18, Theme.P.Ink400)));
            var txt = Col(0, head, new Border { Height = 14 },
                Text(f.Item3, Ty.TitleM, Theme.P.Text, 2), Text(f.Item4, Ty.BodyS, Theme.P.Muted, 2));
            // The tone tint is stronger on dark themes (alpha 0.1 against 0.06), while the border
            // alpha stays at 0.25 on both.
            var tint = Theme.P.Dark ? 0.1 : 0.06;
            return Card(txt, f.Item5, Alpha(Tones.Fg(f.Item2), tint), Alpha(Tones.Fg(f.Item2), 0.25), null, f.Item3);
        }), 240, 4, 10));

        page.Children.Add(SectionTop(T("ui.surahs"), T("ui.allSurahs"),
            TextAction(T("ui.open"), () => Nav.SwitchTab("surahs"))));
        // Surah numbers are 1-based, hence the n - 1 index. The progress value is learned ayahs
        // over total ayahs, so 3 learned of surah 1's 7 gives about 0.43.
        page.Children.Add(Cards(new[] { 1, 2, 18, 36, 55, 67, 112, 114 }.Select(n =>
        {
            var m = surahs[n - 1];
            return SurahCard(m, S, () => Nav.Open("surah/" + n), lib.FavoriteSurahs.Contains(n),
                (double)lib.LearnedIn(n).Count / m.Ayahs, () => App.PlaySurahWithDefault(n));
        }), 360, 4, 8));

        page.Children.Add(SectionTop(T("ui.listen"), T("ui.voices"),
            TextAction(T("ui.discoverVoices"), () => Nav.SwitchTab("reciters"))));
        var picks = new List<UIElement>();
        // Ids that Content.Reciter does not resolve come back null and are dropped by OfType, so
        // fewer than four cards can appear.
        foreach (var r in new[] { 54, 51, 112, 123 }.Select(Content.Reciter).OfType<ReciterInfo>())
        {
            // The subtitle pairs the edition count with either the full-mushaf label or the number
            // of surahs the reciter covers.
            var sub = Count("counts.editions", r.Moshafs.Count) + " · " +
                      (r.Complete ? T("ui.fullMushaf") : Count("counts.surahs", r.MaxSurahs));
            var name = Text(r.Name(L), Ty.TitleS, Theme.P.Text, 2);
            // A fixed minimum height keeps one-line and two-line names at the same height, so the
            // cards below the name line up.
            name.MinHeight = 40;
            var card = Col(0, Initials(r.Name(L), 52, 16), new Border { Height = 10 },
                name, Text(sub, Ty.BodyS, Theme.P.Muted, 2));
            picks.Add(Card(card, () => Nav.Open("reciter/" + r.Id), null, null, null, r.Name(L)));
        }
        page.Children.Add(Cards(picks, 200, 4, 10));

        page.Children.Add(SectionTop(T("ui.learn"), T("ui.guides"),
            TextAction(T("ui.readGuides"), () => Nav.Go("learn"))));
        // The position in this list is passed as the index, and ArticleCard uses it to pick the
        // cover colour in rotation.
        var articles = Content.Articles(L).Take(3).ToList();
        page.Children.Add(Cards(articles.Select((x, i) => ArticleCard(i, x.Value, L, () => Nav.Go("article/" + x.Key))), 320, 3, 10));

        page.Children.Add(Footer());
        return Page(page);
    }

    UIElement Footer()
    {
        // Each pair is a string key used both as the visible label and as the tap target's name,
        // plus the route opened on tap.
        var links = Chips(new[] { ("ui.about", "page/about"), ("ui.sources", "page/sources"),
            ("ui.contact", "page/contact"), ("ui.privacy", "page/privacy"), ("ui.report", "report") }
            .Select(x =>
            {
                var t = Text(T(x.Item1), Ty.LabelM, Theme.P.Ink500, 1);
                return Tap(t, () => Nav.Go(x.Item2), T(x.Item1), null, 8, new Thickness(4));
            }), 14, true);
        return Margin(Col(8, links, Text(T("meta.description"), Ty.BodyS, Theme.P.Muted, 0, TextAlignment.Center),
            Text("QuameRex " + Version, Ty.BodyS, Theme.P.Ink300, 0, TextAlignment.Center)), 0, 28, 0, 0);
    }

    UIElement Hero()
    {
        var eyebrow = new Border
        {
            Background = Theme.B(Theme.P.Card), BorderBrush = Theme.B(Theme.P.Line), BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left,
            Child = Text(T("hero.eyebrow"), Ty.LabelM, Theme.P.Ink500, 1),
        };
        var badge = Kit.Capsule(eyebrow);
        var actions = Chips(new UIElement[]
        {
            DarkButton(T("ui.listen"), () => Nav.Open("surah/1"), Ic.ArrowForward, true, false),
            OutlineButton(T("ui.memorize"), () => Nav.Go("hifdh"), null, true, false),
        }, 10, false);
        var player = Player.State;
        // The hero counts as playing only when the player sits on verse 1:1 and is running.
        // Playing any other verse leaves the hero showing its play state.
        var playing = player.Ayah is { Surah: 1, Verse: 1 } && player.Running;
        var title = Text(T("hero.title"), Ty.Display, Strong);
        var copy = Col(14, badge, title, Text(T("hero.text"), Ty.BodyL, Theme.P.Ink500), actions,
            Text($"{T("ui.allSurahs")} · {Count("counts.reciters", Content.Reciters.Count)} · 11 {T("nav.languages")}", Ty.LabelM, Theme.P.Muted));
        copy.VerticalAlignment = VerticalAlignment.Center;
        var split = Split(copy, AudioCard(playing), 900, 0.5, 28, false);
        // The title size is recomputed on every resize: 44 at widths of 900 or more, otherwise 34.
        split.SizeChanged += (_, e) => title.FontSize = e.NewSize.Width >= 900 ? 44 : 34;
        // A centred radial fill runs from Ink100 at the centre through Paper2 at 60% to Paper at
        // the edge.
        var inner = new RadialGradientBrush { Center = new Windows.Foundation.Point(0.5, 0.5), RadiusX = 0.9, RadiusY = 0.9, GradientOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        inner.GradientStops.Add(new GradientStop { Color = Theme.P.Ink100, Offset = 0 });
        inner.GradientStops.Add(new GradientStop { Color = Theme.P.Paper2, Offset = 0.6 });
        inner.GradientStops.Add(new GradientStop { Color = Theme.P.Paper, Offset = 1 });
        return new Border
        {
            Child = split,
            CornerRadius = new CornerRadius(28), Background = inner,
            BorderBrush = Theme.B(Theme.P.Line), BorderThickness = new Thickness(1), Padding = new Thickness(28),
        };
    }

    UIElement AudioCard(bool playing)
    {
        var lib = Store.Library;
        // Looks up the chosen verse reciter by id and falls back to a fixed name when the id
        // matches none of the verse reciters.
        var reciter = Content.VerseReciters.FirstOrDefault(r => r.Id == lib.AyahReciter)?.Name ?? "Mishary Alafasy";
        var head = Row(0, new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = Theme.B(Theme.P.Ink100),
                Child = Icon(Ic.VolumeUp, 24, Theme.P.Ink500),
            },
            Kit.W(Margin(Col(0, Text(Content.SurahName(L, 1) + " · " + reciter, Ty.TitleS, Theme.P.Text, 1),
                Muted(T("ui.verse") + " 1 / 7 · " + T("ui.listen"), Ty.BodyS, 1)), 10, 0, 10, 0), 1),
            FavoriteButton(lib.FavoriteSurahs.Contains(1), T("ui.save"), () => App.ToggleFavoriteSurah(1)));
        var verse = new RichTextBlock
        {
            FontFamily = Theme.Quran, FontSize = 27, LineHeight = 50,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = Theme.B(Strong),
            TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch, IsTextSelectionEnabled = false,
        };
        // Clears before refilling so it can run twice: once now, and again after Load stores the
        // words. Before the download, the first word list is null and the plain Arabic text of
        // ayah 1 is passed alongside it.
        void FillVerse()
        {
            verse.Blocks.Clear();
            var para = new Paragraph();
            QuranRuns.Fill(para.Inlines, fatiha?.FirstOrDefault(),
                Content.Surah(1).Ayahs[0].Ar, lib.Tajweed, null, null);
            verse.Blocks.Add(para);
        }
        FillVerse();
        // The task is discarded on purpose, since Load handles its own expected failures and calls
        // FillVerse only on success.
        if (fatiha is null) _ = Load(FillVerse);
        // A null translation becomes a null child in the column, so no translation line is shown.
        var translation = Content.Translation(L, 1, 1);
        var play = PlayButton(playing, false, 46, () => App.PlayVerse(1, 1), T(playing ? "ui.pause" : "ui.play"));
        var controls = Row(12, play,
            Kit.W(Motion.EqBars(playing, Theme.P.Ink500, Theme.P.Ink300, 32, 44), 1));
        var meta = Row(0, Kit.W(Muted(T("ui.repeat") + " · " + T("ui.memorize"), Ty.BodyS, 0), 1),
            TextAction(T("ui.open"), () => Nav.Open("surah/1")));
        var body = new Border
        {
            CornerRadius = new CornerRadius(24), Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Line), BorderThickness = new Thickness(1), Padding = new Thickness(16),
            Child = Col(12, head, new Border
            {
                Child = verse, CornerRadius = new CornerRadius(18), Background = Theme.B(Theme.P.Paper2),
                Padding = new Thickness(12, 22, 12, 22),
            }, translation is null ? null : Text(translation, Ty.BodyS, Theme.P.Muted, 0, TextAlignment.Center),
            controls, meta),
        };
        return Motion.Rise(body, 1);
    }

    static async Task Load(System.Action done)
    {
        // The field is assigned before done runs, so FillVerse sees the new words. Only network,
        // cancellation, IO and parse failures are swallowed; any other exception stays in the
        // discarded task.
        try { fatiha = await QuranCom.Surah(1); done(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or System.Text.Json.JsonException or InvalidDataException) { }
    }

    public static FrameworkElement ArticleCard(int index, Article a, string locale, System.Action onClick)
    {
        var t = Theme.P;
        Color[] covers = { t.Ink100, t.Gold100, t.Paper2 };
        // Every yyyy-mm-dd date in the meta line is replaced with a long localized date, and the
        // result is then split on the " · " separator. Split always yields at least one part, so
        // parts[0] exists even for an empty meta string.
        var parts = System.Text.RegularExpressions.Regex.Replace(a.Meta, @"\d{4}-\d{2}-\d{2}",
            m => Kit.LongDate(m.Value, locale)).Split(" · ");

        var tones = new[] { Tone.Emerald, Tone.Amber, Tone.Sky, Tone.Violet, Tone.Rose };
        // A base-31 string hash that wraps on overflow. The double modulo maps negative remainders
        // into 0..4; for "en", 101 * 31 + 110 = 3241 gives 1, which is Amber. The same language
        // text always gets the same tone.
        static int Hash(string s) { var h = 0; foreach (var c in s) h = 31 * h + c; return ((h % 5) + 5) % 5; }
        var lang = Kit.Pill(parts[0], tones[Hash(parts[0])]);
        // Everything after the first part is joined back into a single muted line, and with only
        // one part no meta line is shown.
        var meta = parts.Length > 1 ? Text(string.Join(" · ", parts.Skip(1)), Ty.BodyS, t.Muted, 1) : null;
        var head = Row(8, lang, meta);
        head.HorizontalAlignment = HorizontalAlignment.Left;
        var card = Col(0, head, new Border { Height = 6 }, Text(a.Title, Ty.TitleM), Text(a.Intro, Ty.BodyS, t.Muted, 3),
            new Border { Height = 8 }, Text(Strings.Of(locale)["ui.read"] + " " + (Kit.Rtl ? "←" : "→"), Ty.LabelL, t.Ink500, 1));
        // The cover colour cycles through three shades by index, so cards 0, 1 and 2 each differ
        // and card 3 reuses the first.
        return Card(card, onClick, covers[index % covers.Length], null, null, a.Title);
    }

    public static FrameworkElement TodayStrip(Shell shell)
    {
        var store = shell.Model.Store;
        var s = shell.Model.Strings;
        var p = store.Progress;
        // Today's listened count is read from the day entry under the current key and is 0 when no
        // entry exists yet.
        var today = p.Days.GetValueOrDefault(ProgressRules.Key())?.Listened ?? 0;
        var streak = ProgressRules.Streak(p);
        var level = ProgressRules.LevelOf(p.Xp).Level;
        // Opens the most recent surah, or surah 1 when the recent list is empty. Any value below 1
        // is also forced to 1.
        var last = store.Library.Recent.FirstOrDefault(1);
        if (last < 1) last = 1;
        var resume = s["ui.resume"] + " · " + Content.SurahName(shell.Model.Locale, last);
        // The ring gets the raw ratio of listened to goal, which can exceed 1. The text beside it
        // caps the done count at the goal, so 9 of 5 reads "5/5".
        var ring = new Ring(today / (double)p.Goal, 40, 4, Icon(Ic.TrackChanges, 18, Tones.Fg(Tone.Rose), true),
            s.Get("play.goalProgress", ("done", today), ("goal", p.Goal)), null, null);
        var levelBadge = Motion.LevelBadge(level, 40, 12, Ty.TitleM);
        AutomationProperties.SetName(levelBadge, s.Get("play.level", ("level", level)));
        var playBtn = PlayButton(false, false, 44, () => shell.Nav.Open("surah/" + last), resume);
        // The flame is amber and animated only while the streak is above zero; a zero streak shows
        // a neutral tile.
        var row = Row(0,
            Motion.Flame(IconTile(Ic.Flame, streak > 0 ? Tone.Amber : Tone.Neutral, 40), streak > 0),
            Margin(Col(0, Text(streak.ToString(), Ty.TitleM), Text(s["play.streakLabel"], Ty.BodyS, Theme.P.Muted, 1)), 8, 0, 10, 0),
            ring,
            Margin(Col(0, Text(Math.Min(today, p.Goal) + "/" + p.Goal, Ty.TitleM), Text(s["play.goalPick"], Ty.BodyS, Theme.P.Muted, 1)), 8, 0, 10, 0),
            levelBadge,
            Grow(), playBtn);
        // Tapping the strip opens the journey page, while its play button opens the resume surah
        // instead.
        var card = Card(row, () => shell.Nav.Open("library/journey"), null, null, new Thickness(12));
        card.Margin = new Thickness(0, 0, 0, 12);
        return Motion.Rise(card, 0);
    }
}
