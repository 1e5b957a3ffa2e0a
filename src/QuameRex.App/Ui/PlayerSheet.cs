/*
 * Builds the now-playing sheet from the player's state and keeps it in step through two refresh
 * paths. Build lays out a scrim and a bottom panel around one body container, and Update refills
 * that container from Body only when a key of the displayed state changes. Tick, driven by the
 * clock, writes just the seek value and the two time labels into controls that Body left in
 * fields. The updating flag stops Tick's own slider writes from seeking. The scrubbing flag, set
 * while the pointer holds the seek bar, pauses both paths until the release commits a single seek.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuameRex.Core;

namespace QuameRex.App.Ui;

/// <summary>The Now Playing sheet — artwork, title, seek, the transport, speed and sleep, Hifdh's range
/// and cycle count, the actions and the queue.</summary>
public sealed class PlayerSheet
{
    /// <summary>
    /// The shell supplies the model, navigation and sharing; onClose is called on a scrim tap, when
    /// the player has no media, and just before the surah page opens.
    /// </summary>
    private Shell shell; private Action onClose;
    /// <summary>
    /// The body is created once, so Build and every later Update swap only its Child and never the
    /// frame around it.
    /// </summary>
    public PlayerSheet(Shell shell, Action onClose) { this.shell = shell; this.onClose = onClose;  body = new Border(); }

    private AppModel App => shell.Model;

    private PlayerEngine Player => shell.Model.Player;

    /// <summary>
    /// The one container whose Child is replaced by each rebuild; the ScrollViewer made in Build
    /// hosts it.
    /// </summary>
    private readonly Border body;
    /// <summary>
    /// The seek bar from the last Body, kept for Tick; it is null for a station, so Tick then does
    /// nothing.
    /// </summary>
    private Slider? seek;
    private TextBlock? position, duration;
    /// <summary>
    /// updating is true only while Tick writes the slider; scrubbing runs from pointer press until
    /// release or capture loss.
    /// </summary>
    private bool updating, scrubbing;
    /// <summary>
    /// The state key of the body now on screen; null makes the next Update rebuild whatever the
    /// state.
    /// </summary>
    private string? builtKey;
    /// <summary>A full-size scrim behind a rounded panel that rises from the bottom.</summary>
    public UIElement Build()
    {
        var scrim = new Border { Background = Theme.B(Kit.Alpha(Colors.Black, 0.4)) };
        scrim.Tapped += (_, _) => onClose();
        var panel = new Border
        {
            Background = Theme.B(Theme.P.Paper),
            CornerRadius = new CornerRadius(28, 28, 0, 0),
            MaxWidth = 640, VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 40, 0, 0),
            BorderBrush = Theme.B(Theme.P.Line), BorderThickness = new Thickness(1, 1, 1, 0),
        };
        var details = new Grid();
        details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        details.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The grab handle stays put while the details scroll below it, so the sheet reads as one
        // panel rather than a header sliding over a scroller.
        details.Children.Add(new Border
        {
            Width = 32, Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.B(Theme.P.Ink300),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 10),
        });
        var scroll = new ScrollViewer
        {
            Content = body, HorizontalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(20, 0, 20, 0),
        };
        Grid.SetRow(scroll, 1);
        details.Children.Add(scroll);
        panel.Child = details;
        var root = new Grid { Children = { scrim, Motion.Rise(panel) } };
        // Bound the panel to the window's height less its top margin (and never below 200), and let
        // the details scroll beneath the pinned handle when the content outgrows that.
        root.SizeChanged += (_, e) => panel.MaxHeight = Math.Max(e.NewSize.Height - 40, 200);
        // The body is filled before the sheet is returned; with no media this calls onClose at
        // once.
        Update(Player.State);
        return root;
    }

    /// <summary>A change other than a clock tick rebuilds the body, so navigating the queue or changing the
    /// speed reads back immediately rather than on the next tick.</summary>
    public void OnStore(Changes changes)
    {
        // Forgetting the key defeats the equality check in Update, so a store change always
        // rebuilds even when the player state reads the same.
        builtKey = null;
        Update(Player.State);
    }

    public void Update(PlayerState state)
    {
        if (state.Media is null) { onClose(); return; }          // sheet closes itself when the player goes idle
        // Position is not part of the key, so progress alone never rebuilds; a speed change from 1
        // to 1.25 alters the key and does.
        var key = $"{state.Media.Id}|{state.Running}|{state.Phase}|{state.Index}|{state.Queue.Count}|{state.Shuffle}|{state.Repeat}|{state.Speed}|{state.SleepMinutes}|{state.Cycle}|{App.Store.Playlists.Count}";
        // During a drag the key is left unchanged, so a change that arrives mid-drag is rebuilt by
        // the first Update after release.
        if (key == builtKey || scrubbing) return;
        builtKey = key;
        body.Child = Body(state, state.Media);
    }

    /// <summary>The clock updates the seek bar and the two times without rebuilding the body — a rebuild
    /// would close the speed and sleep pickers mid-tap every second.</summary>
    public void Tick()
    {
        if (seek is null || scrubbing) return;
        updating = true;
        // Fraction is scaled to the slider's 0–1000 range, so 0.25 becomes 250; with no known
        // duration the bar is disabled.
        seek.Value = Player.Fraction * 1000;
        seek.IsEnabled = Player.DurationMs > 0;
        updating = false;
        if (position is not null) position.Text = Kit.Time(Player.PositionMs);
        if (duration is not null) duration.Text = Kit.Time(Player.DurationMs);
    }

    private UIElement Body(PlayerState state, Media media)
    {
        var s = App.Strings; var locale = App.Locale;
        // One title and one meta line for the item, shared with the queue rows below.
        var (title, meta) = NowPlaying.Of(media, App);
        var column = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The station's mark, or the surah's name in Arabic for a recitation or an ayah.
        UIElement art = media switch
        {
            Media.Station => Kit.Icon(Ic.Radio, 54, Theme.P.Gold400),
            Media.Recitation recitation => Kit.Arabic(Content.Surah(recitation.Number).Name, 34, Kit.White),
            Media.Ayah ayah => Kit.Arabic(Content.Surah(ayah.Surah).Name, 34, Kit.White),
            _ => new Border(),
        };
        // Ayah playback carries the Hifdh eyebrow; every other kind shows the plain one.
        var artwork = Kit.Col(8, Kit.Centered((FrameworkElement)art),
            Kit.Centered(Kit.Eyebrow(media is Media.Ayah ? "QuameRex · Hifdh" : "QuameRex", Theme.P.Gold400)));
        artwork.VerticalAlignment = VerticalAlignment.Center;
        column.Children.Add(new Border
        {
            MinHeight = 170, CornerRadius = new CornerRadius(28),
            Padding = new Thickness(20), Child = artwork,
            Background = Theme.Gradient(Theme.P.Ink700,
                   Theme.P.Dark ? Windows.UI.Color.FromArgb(255, 6, 18, 14) : Theme.P.Ink900, 45),
        });
        column.Children.Add(Kit.Margin(Kit.Text(title, Ty.HeadingS, align: TextAlignment.Center), 0, 16, 0, 0));
        column.Children.Add(Kit.Text(meta, Ty.BodyM, Theme.P.Muted, align: TextAlignment.Center));
        // The range line needs both an ayah range and a plan; a plan alone shows nothing.
        if (state.Ayah is { } range && state.Plan is not null)
        {
            // Only a practice plan adds the cycle count, and Cycles of 0 is shown as unbounded:
            // cycle 2 of 5 reads " · A–B 2/5", and cycle 2 of 0 reads "2/∞".
            var count = (state.Plan.Practice ? $" · A–B {state.Cycle}/{(state.Plan.Cycles != 0 ? state.Plan.Cycles.ToString() : "∞")}" : "");
            column.Children.Add(Kit.Text($"{s["hifdh.range"]} {state.Plan.Start}–{state.Plan.End}{count}",
                Ty.LabelM, Theme.P.Ink500, align: TextAlignment.Center));
        }
        if (state.Phase == Phase.Gap) column.Children.Add(Kit.Text(s["hifdh.pauseRepeat"], Ty.LabelM, Theme.P.Gold600, align: TextAlignment.Center));
        if (state.Phase == Phase.Error) column.Children.Add(Kit.Text(s["ui.audioError"], Ty.LabelM, Kit.ErrorColor, align: TextAlignment.Center));

        // A station has no seek bar and no times; an 18-high spacer keeps the gap above the
        // transport.
        if (media is not Media.Station)
        {
            // While scrubbing, only the position label follows the thumb: 500 on a 240000 ms track
            // shows 120000 ms. Any other change, such as from the keyboard, seeks at once.
            seek = Kit.Slider(Player.Fraction * 1000, 0, 1000, v =>
            {
                if (updating) return;
                if (scrubbing) { if (position is not null) position.Text = Kit.Time((long)(v / 1000 * Player.DurationMs)); }
                else Player.SeekFraction(v / 1000);
            }, 1, s["a11y.seek"]);
            seek.IsThumbToolTipEnabled = false;
            seek.IsEnabled = Player.DurationMs > 0;
            // The handlers are registered for handled events too, so they still fire after the
            // slider has handled the pointer itself.
            seek.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => scrubbing = true), true);
            // Release ends the drag and commits one seek at the thumb's value; the guard stops a
            // second commit when capture loss follows.
            seek.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => { if (!scrubbing) return; scrubbing = false; Player.SeekFraction(seek.Value / 1000); }), true);
            // Capture loss ends a drag that never got its release, so scrubbing can't stay stuck
            // and block every later Tick and Update.
            seek.AddHandler(UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => { if (!scrubbing) return; scrubbing = false; Player.SeekFraction(seek.Value / 1000); }), true);
            seek.Margin = new Thickness(0, 12, 0, 0);
            column.Children.Add(seek);
            position = Kit.Text(Kit.Time(Player.PositionMs), Ty.LabelS, Theme.P.Muted, 1);
            duration = Kit.Text(Kit.Time(Player.DurationMs), Ty.LabelS, Theme.P.Muted, 1);
            column.Children.Add(Kit.Row(0, position, Kit.Grow(), duration));
        }
        else { seek = null; column.Children.Add(new Border { Height = 18 }); }

        // The transport: shuffle, previous, -10 s, a big play/pause, +10 s, next, repeat — each only
        // where it applies.
        var controls = new List<UIElement?>
        {
            media is Media.Recitation
                ? Kit.IconButton(Ic.Shuffle, s["app.shuffle"], Player.ToggleShuffle, state.Shuffle ? Theme.P.Ink500 : Theme.P.Ink300, 24, box: 44)
                : null,
            Kit.IconButton(Ic.SkipPrevious, s["ui.previous"], Player.Previous, Theme.P.Text, 30, box: 52),
            media is not Media.Station
                ? Kit.IconButton(Ic.Replay10, "-10 s", () => Player.SeekBy(-10000), Theme.P.Text, 24, box: 44)
                : null,
            Kit.PlayButton(state.Running, state.Phase == Phase.Buffering, 68, Player.Toggle,
                           s[state.Running ? "ui.pause" : "ui.play"]),
            media is not Media.Station
                ? Kit.IconButton(Ic.Forward10, "+10 s", () => Player.SeekBy(10000), Theme.P.Text, 24, box: 44)
                : null,
            Kit.IconButton(Ic.SkipNext, s["ui.next"], Player.Next, Theme.P.Text, 30, box: 52),
            media is Media.Recitation ? Kit.IconButton(state.Repeat == RepeatMode.One ? Ic.RepeatOne : Ic.Repeat, s["ui.repeat"], Player.CycleRepeat, state.Repeat == RepeatMode.Off ? Theme.P.Ink300 : Theme.P.Ink500, 24, box: 44) : null,
        };
        var transport = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        // Null entries drop out, so a station shows 3 controls, an ayah 5 and a recitation 7.
        var present = controls.OfType<UIElement>().ToList();
        for (var i = 0; i < present.Count; i++)
        {
            // Each present control gets an equal star column, so the row spreads evenly whatever
            // the count.
            transport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (present[i] is FrameworkElement item)
            {
                item.HorizontalAlignment = HorizontalAlignment.Center;
                item.VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetColumn((FrameworkElement)present[i], i);
            transport.Children.Add(present[i]);
        }
        column.Children.Add(transport);

        // The speed chips appear for recitations only and set speed through the app model rather
        // than the player.
        if (media is Media.Recitation)
        {
            column.Children.Add(Kit.Margin(Kit.Eyebrow(s["ui.speed"]), 0, 8, 0, 6));
            // A chip counts as chosen within 0.01 of the speed, which absorbs float error. The
            // invariant culture keeps the label as "1.15×" in every locale.
            column.Children.Add(Kit.Chips(new[] { 0.75f, 0.9f, 1.0f, 1.15f, 1.25f, 1.5f }.Select(v =>
                Kit.Chip(v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "×",
                    Math.Abs(state.Speed - v) < 0.01, () => App.SetSurahSpeed(v), null)), 8, false));
        }

        column.Children.Add(Kit.Margin(Kit.Eyebrow(s["app.sleepTimer"]), 0, 14, 0, 6));
        // Here 0 means off; the chosen chip must equal SleepMinutes exactly, and only a running
        // timer's chip gets the extra icon.
        column.Children.Add(Kit.Chips(new[] { 0, 10, 15, 30, 45, 60 }.Select(m =>
            Kit.Chip(m == 0 ? s["app.off"] : s.Get("app.minutes", ("count", m)),
                state.SleepMinutes == m, () => Player.Sleep(m), m > 0 && state.SleepMinutes == m ? Ic.Bedtime : null)),
            8, false));

        // Adding to a playlist needs a track, and downloading is offered for a recitation only.
        // Share is always there.
        var track = MediaCatalog.Track(media, locale);
        var actions = new List<UIElement>();
        // With no catalog track, only the share button remains.
        if (track is not null)
        {
            actions.Add(Kit.W(Kit.OutlineButton(s["app.addToPlaylist"], () => Overlays.PlaylistPicker(shell, [track]), Ic.PlaylistAdd, true, true), 1));
            if (media is Media.Recitation) actions.Add(Kit.W(Kit.OutlineButton(s["nav.download"], () => App.Download([track]), Ic.Download, true, true), 1));
        }
        // The shared text is the title, a dash and a link; a station links to the radio page.
        actions.Add(Kit.IconButton(Ic.Share, s["ui.share"],
            () => shell.Share(title + " — " + (media switch
                {
                    Media.Recitation r => Content.SurahUrl(locale, r.Number),
                    // The ayah's address names the verse, so a visitor who follows the link lands
                    // on it rather than at the top of the surah.
                    Media.Ayah a => Content.SurahUrl(locale, a.Surah, a.Verse),
                    _ => Content.Url(locale, "/radio"),
                }), title), Theme.P.Text, 24, box: 44));
        column.Children.Add(Kit.Margin(Kit.Row(8, actions), 0, 16, 0, 8));
        if (media is Media.Recitation or Media.Ayah)
        {
            // The surah's page; the sheet closes as the page opens.
            var route = media switch
            {
                Media.Recitation r => $"surah/{r.Number}",
                // The ayah's route keeps the verse.
                Media.Ayah a => $"surah/{a.Surah}/{a.Verse}",
                _ => "home",
            };
            // The sheet closes before navigation, so the page isn't opened under it.
            column.Children.Add(Kit.TextButton(s["app.openSurah"], () => { onClose(); shell.Nav.Open(route); }, null, true));
        }

        // The queue needs more than one entry and is never shown for ayah playback.
        if (state.Queue.Count > 1 && media is not Media.Ayah)
        {
            column.Children.Add(Kit.Margin(Kit.Eyebrow(s["app.queue"]), 0, 12, 0, 6));
            // A repeater holds the queue rows that are on screen and no more, so a long queue doesn't
            // measure every row on each rebuild.
            var list = Kit.LazyList(Enumerable.Range(0, state.Queue.Count).ToList(), i => QueueRow(state, i), 0);
            // The list's scroller is capped at 320, so a long queue scrolls inside the sheet
            // rather than stretching it.
            column.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, HorizontalScrollMode = ScrollMode.Disabled });
        }
        // A bottom spacer keeps the last row clear of the panel's edge.
        column.Children.Add(new Border { Height = 24 });
        return column;
    }

    /// <summary>
    /// Each queue entry is parsed back into media to get its title and subtitle. Rows are numbered
    /// from 1, so index 0 shows "1". A tap skips straight to that index.
    /// </summary>
    private UIElement QueueRow(PlayerState state, int i)
    {
        var (title, sub) = NowPlaying.Of(Media.Parse(state.Queue[i]), App);
        // The current row gets a tinted background and an icon that follows whether playback is
        // running.
        var current = i == state.Index;
        return Kit.Tap(Kit.Row(0, new Border
            {
                Width = 28, Child = Kit.Text($"{i + 1}", Ty.LabelM, Theme.P.Muted, 1),
            },
            Kit.W(Kit.Col(0, Kit.Text(title, Ty.TitleS, Theme.P.Text, 1), Kit.Muted(sub, Ty.BodyS, 1)), 1),
            current ? Kit.Icon(state.Running ? Ic.Pause : Ic.Play, 24, Theme.P.Ink500) : null),
            () => Player.SkipTo(i), title, current ? Theme.P.Ink100 : null, radius: 12, padding: new Thickness(12, 10, 12, 10));
    }
}
