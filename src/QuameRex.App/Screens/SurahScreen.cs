/*
 * Builds and keeps current a scrolling page for one surah: a hero card (or a small head in reading
 * mode), a mask-test picker, a console pinned by a transform, an optional settings card, a
 * virtualised verse list and links to the neighbouring surahs. Build assembles the tree around
 * fixed slot borders, and the Refresh methods only replace those slots' children, so store and
 * player changes patch the page in place. A change to the drawing settings, the mask or reading
 * mode calls Invalidate instead. OnPlayer and OnTick feed playback into the console, the verse
 * views and the scroll position while following is on. A manual scroll pauses following for
 * QuietSeconds, and then OnTick resumes it.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuameRex.App.Ui;
using QuameRex.Core;
using Ayah = QuameRex.Core.Media.Ayah;
using Recitation = QuameRex.Core.Media.Recitation;
using static QuameRex.App.Ui.Kit;
using static QuameRex.App.Ui.Theme;

namespace QuameRex.App.Screens;

/// <summary>
///     Surah — the practice hub and the reader in one. The hero offers practice and the reciter; a floating console
///     carries play, repeat, the speed and the range; a test mode masks the verses. The console lingers while you scroll
///     so you can listen while you read; the verse the player is on keeps itself in view until you scroll yourself.
/// </summary>
public sealed class SurahScreen(Shell shell, int n, int? initialAyah) : Screen(shell)
{
    /// <summary>How long a manual scroll holds the console before it catches up to the verse the player is on.</summary>
    const double QuietSeconds = 6;

    /// <summary>
    /// The surah number from the constructor's n. Surah, Meta, Config, Learned and every App call
    /// on this screen are keyed by it, and Meta uses it minus one as a zero-based index.
    /// </summary>
    int surahNumber = n;
    /// <summary>
    /// The deep-linked verse, or null. Opened scrolls to it once if it is in range, and
    /// Store.Remember records verse 1 when it is null.
    /// </summary>
    int? linkedAyah = initialAyah;
    /// <summary>
    /// The test mode picked in RefreshTest. VerseView ignores it in reading mode and treats every
    /// verse as Mask.All there.
    /// </summary>
    Mask mask;
    /// <summary>
    /// Verse numbers the reader has uncovered during a test. A tap toggles a verse in or out, and
    /// picking a mask empties the set so every verse starts hidden again.
    /// </summary>
    readonly HashSet<int> revealed = [];
    bool reading;
    /// <summary>
    /// Toggled by the console's settings button. RefreshSettings adds the HifdhSettings card only
    /// while this is true.
    /// </summary>
    bool settingsOpen;
    /// <summary>
    /// Whether the list scrolls to the playing verse as the player moves. Quiet clears it. OnTick
    /// restores it once quietUntil has passed, and it is also restored by the follow button, Begin,
    /// StepVerse and PlayVerse.
    /// </summary>
    bool follow = true;
    /// <summary>
    /// MinValue means no catch-up is pending. Otherwise it holds the UTC instant after which OnTick
    /// turns following back on.
    /// </summary>
    DateTime quietUntil = DateTime.MinValue;
    /// <summary>
    /// Word lists indexed by verse minus one. The field stays null until LoadWords succeeds, and
    /// until then VerseView passes null words to QuranRuns.Fill.
    /// </summary>
    IReadOnlyList<IReadOnlyList<QuranWord>>? words;
    /// <summary>
    /// Stops a rebuild from starting a second LoadWords while one is still awaiting its result.
    /// </summary>
    bool loading;
    /// <summary>
    /// Lets Opened do its work once per screen instance, even though each tree Build returns raises
    /// Loaded again.
    /// </summary>
    bool remembered;
    /// <summary>
    /// Build replaces all four slots, so RefreshHero sees an empty heroSlot after every rebuild and
    /// plays its rise animation again.
    /// </summary>
    Border heroSlot = new(), testSlot = new(), consoleSlot = new(), settingsSlot = new();
    Border console = null!;
    /// <summary>The console lifts once it reaches the top of the view. Set in place; nothing re-lays out as you scroll.</summary>
    readonly TranslateTransform stick = new();
    StackPanel content = null!;
    ScrollViewer scroll = null!;
    ItemsRepeater verses = null!;
    Factory factory = null!;
    /// <summary>One per verse that has been realised. Everything per-verse is patched through these.</summary>
    readonly Dictionary<int, VerseView> views = [];
    Button followButton = null!;
    /// <summary>
    /// Recreated by each RefreshConsole. OnTick writes the player's fraction into whichever ring is
    /// the newest.
    /// </summary>
    Ring playRing = null!;
    /// <summary>
    /// The verse that was Current at the previous OnPlayer, so its view can be redrawn as inactive
    /// once the player moves on.
    /// </summary>
    int lastActive;
    /// <summary>
    /// The Look() snapshot taken at Build. OnStore compares it with a fresh one to choose between a
    /// full Invalidate and a patch.
    /// </summary>
    string look = "";
    /// <summary>
    /// The number shown in the console jewel at the last RefreshConsole. It is 0 before the first
    /// one, so the pop plays only when the number later changes.
    /// </summary>
    int bumped;

    int Number => surahNumber;
    SurahData Surah => Content.Surah(surahNumber);
    SurahMeta Meta => Content.Surahs(L)[surahNumber - 1];
    int Total => Surah.Ayahs.Count;
    HifdhSession Config => App.Session(surahNumber);

    Ayah? Local
    {
        // This yields the player's verse only when it belongs to this surah, and null otherwise.
        // Playback of another surah therefore leaves Running, Practice, the progress bar and
        // following idle on this screen.
        get { var a = Player.State.Ayah; return a is { Surah: var s } && s == surahNumber ? a : null; }
    }

    /// <summary>
    /// For example, while surah 2 plays and this screen shows surah 18, Local is null and this
    /// falls back to the session's saved verse for 18.
    /// </summary>
    int Current => Local?.Verse ?? Config.Ayah;
    bool Running => Local != null && Player.State.Running;
    /// <summary>
    /// Only a plan marked as practice narrows the console's previous/next limits to the session
    /// range. Plain playback of this surah uses 1 to Total.
    /// </summary>
    bool Practice => Local != null && Player.State.Plan?.Practice == true;
    List<int> Learned => Store.Library.LearnedIn(surahNumber);

    /// <summary>
    /// Joins every setting that changes how a verse is drawn. OnStore rebuilds the page when the
    /// joined string differs from the one taken at Build.
    /// </summary>
    string Look()
        => $"{Store.Library.Tajweed}{Store.Library.Translit}{Store.Library.Translation}{Store.Study.FontSize}{reading}{mask}{L}";

    public override UIElement Build()
    {
        // The snapshot is taken first, so settings that change during the build are compared
        // against what was actually drawn.
        look = Look();
        // The old tree's repeater is discarded with it. The new repeater's realisations refill the
        // map through Verse.
        views.Clear();
        heroSlot = new(); testSlot = new(); consoleSlot = new(); settingsSlot = new();
        // The load is fire-and-forget. It starts only when no words are held and no load is
        // running, so a failed load is retried on the next Build.
        if (words == null && !loading) _ = LoadWords();

        content = new()
        {
            // The console reserves the space at the bottom of the scroll, or a long surah would hide its last verse behind it.
            Padding = new(0, 0, 0, 120),
        };
        // The new-surah view is the same page as the reader: head and console, with the mask test beside them.
        if (reading) content.Children.Add(heroSlot);
        else content.Children.Add(Split(heroSlot, testSlot));
        // The console sits in the content stack above the verse list. Its laid-out position is the
        // point Stick measures from, and that spot is why the list starts below it.
        console = new()
        {
            Background = B(P.Paper), Padding = new(16, 6, 16, 6),
            RenderTransform = stick, Child = consoleSlot,
        };
        // Raising the Z index keeps the console drawn over the verses that scroll beneath it once
        // the transform lifts it.
        Canvas.SetZIndex(console, 10);
        content.Children.Add(console);
        content.Children.Add(settingsSlot);

        var indices = Enumerable.Range(1, Total).ToList();
        // The repeater hands the factory a zero-based item index, and indices maps it to the verse
        // number. Item 0 becomes verse 1.
        factory = new(i => Verse(indices[i]));
        verses = new()
        {
            Layout = new StackLayout { Spacing = 0 },
            ItemsSource = Enumerable.Range(0, Total).ToList(),
            ItemTemplate = factory,
        };
        content.Children.Add(verses);
        content.Children.Add(Footer());

        scroll = new() { Content = content, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Tag = "page" };
        // ViewChanging supplies the upcoming offset, so the console moves in the same frame as the
        // scroll. ViewChanged then settles it on the final offset.
        scroll.ViewChanging += (_, e) => Stick(e.NextView.VerticalOffset);
        scroll.ViewChanged += (_, _) => Stick(scroll.VerticalOffset);
        // A manual scroll stops following the verse for a while; then it catches up.
        scroll.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, _) => Quiet()), true);
        // Touch and pen panning count as manual scrolling too.
        scroll.DirectManipulationStarted += (_, _) => Quiet();

        // The slots are filled only after the tree exists, because the console and settings
        // content are placed into slots already in the stack.
        RefreshHero();
        RefreshTest();
        RefreshConsole();
        RefreshSettings();
        // Seeded so the first OnPlayer compares against the verse that was active at build time.
        lastActive = Current;

        // Back to the verse the player is reading, shown while the reader has scrolled away from it.
        // Centred low, over the list rather than the console.
        followButton = Tap(Kit.Row(6,
            Kit.Icon(Ic.ArrowDown, 24, White, false),
            Kit.Text($"{T("hifdh.followVerse")} · {Current}", Ty.LabelL, White)), () =>
        {
            // Clearing the deadline stops OnTick from running a second catch-up after this
            // explicit one.
            quietUntil = DateTime.MinValue;
            follow = true;
            FollowNow(true);
        }, T("hifdh.followVerse"), P.Ink700, 22, new(16, 10, 16, 10));
        followButton.HorizontalAlignment = HorizontalAlignment.Center;
        followButton.VerticalAlignment = VerticalAlignment.Bottom;
        followButton.Margin = new(0, 0, 0, 20);
        // Starts hidden. UpdateFollowButton shows it only while following is off and this surah is
        // running.
        followButton.Visibility = Visibility.Collapsed;

        // The Grid stacks its children in one cell, so the back-to-top and follow buttons float
        // over the scroll area.
        var root = new Grid { Children = { scroll, BackToTop(scroll, T("ui.backToTop")), followButton } };
        root.Loaded += (_, _) => Opened();
        return root;
    }

    /// <summary>The first time it is built, remember the surah, and honour a deep link to a particular verse.</summary>
    void Opened()
    {
        if (remembered) return;
        remembered = true;
        // Queued on the dispatcher rather than run inside the Loaded handler. Without a deep link,
        // verse 1 is recorded.
        Shell.Queue.TryEnqueue(() => Store.Remember(surahNumber, linkedAyah ?? 1));
        // An out-of-range deep link is ignored for scrolling, but the surah is still remembered.
        if (linkedAyah is { } k && k >= 1 && k <= Total)
        {
            // After the list has laid out, so the verse is where it says.
            Shell.Queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // A gap of 24 leaves more room under the console than the default 8 used while
                // following.
                ScrollTo(k, animate: false, gap: 24);
                // Saving the linked verse as the session's verse makes Current, the console and
                // the hero's resume label point at it while nothing is playing.
                App.UpdateSession(surahNumber, s => s with { Ayah = k });
            });
        }
    }

    async Task LoadWords()
    {
        loading = true;
        try
        {
            words = await QuranCom.Surah(surahNumber);
            // Views realised before the words arrived are redrawn. Views realised later read the
            // words in their constructor's Refresh.
            foreach (var v in views.Values) v.Refresh();
            RefreshHeroVerse();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidDataException)
        {
            // The words are an extra — never block the surah over them.
        }
        finally { loading = false; }
    }

    // ----- parts that depend on what is playing ------------------------------------------------

    void RefreshHeroVerse()
    {
    }

    // ----- staying put -------------------------------------------------------------------------
    // Once the console's place has scrolled past the top of the view, a transform keeps it in sight.
    // A transform only moves what is drawn, so nothing re-lays out.
    void Stick(double offset)
    {
        // TransformToVisual includes the render transform, so the old lift is removed before
        // measuring. For example, with the console laid out at 400 and an offset of 550, Y becomes
        // 150 and the console is drawn at the view's top. Below an offset of 400, Y stays 0.
        stick.Y = 0;
        var top = console.TransformToVisual(content).TransformPoint(new(0, 0)).Y;
        stick.Y = Math.Max(0, offset - top);
    }

    /// <summary>Stops following until the reader has stopped scrolling for a few seconds.</summary>
    void Quiet()
    {
        // Scrolling pauses following only while this surah is playing. Otherwise follow and
        // quietUntil are left as they are.
        if (Local == null || !Running) return;
        follow = false;
        // Each wheel notch or manipulation pushes the deadline back, so the catch-up waits for six
        // seconds without scrolling.
        quietUntil = DateTime.UtcNow.AddSeconds(QuietSeconds);
        UpdateFollowButton();
    }

    void UpdateFollowButton()
    {
        // The button is visible only while following is off and this surah is running.
        followButton.Visibility = !follow && Local != null && Running ? Visibility.Visible : Visibility.Collapsed;
        // The verse the player is on changes as it goes; show the right number.
        if (followButton.Content is Grid g && g.Children.OfType<TextBlock>().FirstOrDefault() is { } t)
            t.Text = $"{T("hifdh.followVerse")} · {Current}";
    }

    void FollowNow(bool animate)
    {
        // Nothing happens unless this surah is playing.
        if (Local == null) return;
        ScrollTo(Current, animate);
        UpdateFollowButton();
    }

    void ScrollTo(int ayah, bool animate, double gap = 8)
    {
        // This is ignored before Build has created the list, and for verse numbers outside 1 to
        // Total.
        if (verses == null || ayah < 1 || ayah > Total) return;
        try
        {
            // Works whether or not the verse is realised yet — the panel measures it.
            var element = verses.GetOrCreateElement(ayah - 1);
            // Forcing layout on the element and the content gives the element a measured position
            // to read.
            element.UpdateLayout();
            content.UpdateLayout();

            // The verse's top in content, minus the console's height and the gap, so the verse
            // lands just below the pinned console. For example, an element at 2000 with a 150-tall
            // console and a gap of 8 gives 1842. Math.Max keeps early verses at 0.
            double Top() => element.TransformToVisual(content).TransformPoint(new(0, 0)).Y - console.ActualHeight - gap;

            // The last argument disables animation, so animate false jumps straight there.
            scroll.ChangeView(null, Math.Max(0, Top()), null, !animate);
            // After layout has settled at low priority, the position is measured again. Sizes
            // estimated for unrealised verses above may have changed, so the view jumps to the new
            // spot if it is more than 24 pixels off.
            Shell.Queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                var target = Math.Max(0, Top());
                if (Math.Abs(target - scroll.VerticalOffset) > 24) scroll.ChangeView(null, target, null, disableAnimation: true);
            });
        }
        catch (Exception ex) { QuameRex.App.App.Log(ex); }
    }

    // ----- live parts --------------------------------------------------------------------------

    public override void OnStore(Changes changes)
    {
        // A library or settings change that alters how verses are drawn rebuilds the page. Nothing
        // else is patched, because the rebuild redraws everything.
        if ((changes & (Changes.Library | Changes.Settings)) != Changes.None && Look() != look)
        {
            Invalidate();
            return;
        }
        // Changes outside these flags leave the page as it is.
        if ((changes & (Changes.Library | Changes.Session | Changes.Learned)) == Changes.None) return;
        // The patch runs later on the dispatcher queue, not inside the store's notification.
        Shell.Queue.TryEnqueue(() =>
        {
            RefreshHero();
            RefreshConsole();
            // The settings card shows session values and library toggles, so only those two kinds
            // of change rebuild it.
            if (changes.HasFlag(Changes.Session) || changes.HasFlag(Changes.Library)) RefreshSettings();
            foreach (var v in views.Values) v.Refresh();
        });
    }

    public override void OnPlayer(PlayerState state)
    {
        RefreshConsole();
        RefreshHero();
        var current = Current;
        // The previously active verse is redrawn so it loses its highlight and progress bar. A
        // view that is not realised is skipped.
        if (current != lastActive)
        {
            if (views.TryGetValue(lastActive, out var was)) was.Refresh();
            lastActive = current;
        }
        if (views.TryGetValue(current, out var now)) now.Refresh();
        // The list scrolls with the player only while it runs. A pause or finish leaves the view
        // where it is.
        if (follow && Running) FollowNow(animate: true);
        UpdateFollowButton();
    }

    public override void OnTick()
    {
        if (Local == null) return;
        // The ring is null until the first RefreshConsole.
        playRing?.Set(Player.Fraction);
        // Only the playing verse's view gets the fraction. SetProgress itself decides whether a
        // bar must first be added.
        if (views.TryGetValue(Local.Verse, out var v)) v.SetProgress(Player.Fraction);
        // Let the console follow again once the reader has stopped scrolling.
        if (!follow && quietUntil != DateTime.MinValue && DateTime.UtcNow > quietUntil)
        {
            follow = true;
            quietUntil = DateTime.MinValue;
            FollowNow(animate: true);
        }
    }

    // ----- controls ----------------------------------------------------------------------------

    public override bool Step(int direction)
    {
        // Returning true marks the step as handled by this screen.
        StepVerse(direction);
        return true;
    }

    void Begin(bool restart = false)
    {
        // Any deliberate play action turns following back on.
        follow = true;
        App.Begin(surahNumber, restart);
    }

    void Toggle()
    {
        // Toggle pauses or resumes when this surah is loaded in the player, and otherwise starts
        // practice here.
        if (Local != null) Player.Toggle();
        else Begin();
    }

    /// <summary>One verse along from what is playing — the surah may not even be the one that is.</summary>
    void StepVerse(int direction)
    {
        follow = true;
        // When another surah is playing, stepping starts this surah's practice instead of moving
        // the other one along.
        if (Player.State.Ayah is { } current && current.Surah != surahNumber) { Begin(); return; }
        App.Step(surahNumber, direction);
    }

    void PlayVerse(int a)
    {
        follow = true;
        App.PlayVerse(surahNumber, a);
    }

    void ShareVerse(int a)
    {
        // Empty parts, such as a missing translation or link, are dropped before joining, so no
        // blank lines appear in the shared text.
        var text = string.Join("\n", new[]
        {
            Surah.Ayahs[a - 1].Ar,
            Content.Translation(L, surahNumber, a),
            $"— {Meta.Name} {surahNumber}:{a}",
            Content.SurahUrl(L, surahNumber, a),
        }.Where(x => !string.IsNullOrEmpty(x)));
        Shell.Share(text, $"{Meta.Name} {surahNumber}:{a}");
    }

    // ----- the hero ----------------------------------------------------------------------------

    void RefreshHero()
    {
        // Reading mode swaps the card for a one-line head and skips every playback and reciter
        // control.
        if (reading)
        {
            // The head that stood over a new surah — tiny here.
            heroSlot.Child = Margin(Row(8, W(Col(0, Eyebrow($"{surahNumber} / 114 · {Count("counts.verses", Total)}"),
                Text(Meta.Name, Ty.HeadlineS, P.Text)), 1), Arabic(Surah.Name, 28, null, false, 1)),
                16, 8, 16, 8);
            return;
        }
        var library = Store.Library;
        // The library's reciter is kept only if one of their moshafs includes this surah.
        // Otherwise the first reciter in the catalogue that has it is used.
        var reciter = Content.Reciter(library.Reciter) is { } chosen && chosen.Moshafs.Any(m => m.Surahs.Contains(surahNumber))
            ? chosen
            : Content.Reciters.First(r => r.Moshafs.Any(m => m.Surahs.Contains(surahNumber)));
        var moshaf = MediaCatalog.MoshafFor(reciter, reciter.DefaultMoshaf?.Id ?? 0, surahNumber);
        var track = moshaf == null ? null : MediaCatalog.Track(new Recitation(reciter.Id, moshaf.Id, surahNumber), L);
        // This is true only for whole-surah playback by this reciter of this surah, and separate
        // from verse practice.
        var playing = Player.State.Surah is { } r && r.ReciterId == reciter.Id && r.Number == surahNumber && Player.State.Running;
        // The download tick replaces the download button once the track's entry is done.
        var offline = track != null && App.Downloads.Entry(track) is { IsDone: true };
        var learned = Learned.Count;
        // Fully learned when the learned count reaches the verse count. The ring then shows an
        // icon in place of the numbers.
        var memorised = learned >= Total;
        var soft = Alpha(White, 0.14);
        var stats = Chips(new[]
            {
                (Ic.Tag, $"{surahNumber} / 114"),
                (Ic.Place, Meta.Meccan ? T("ui.meccan") : T("ui.medinan")),
                (Ic.ListNumbered, Count("counts.verses", Total)),
                (Ic.MenuBook, $"{T("ui.page")} {Surah.Ayahs[0].P}"),
            }.Select(c => new Border { Background = B(soft), Padding = new(8, 4, 10, 4),
                Child = Kit.Row(5, Icon(c.Item1, 14, P.Gold200), Text(c.Item2, Ty.LabelM, White)) }.Capsule()), 6, false);
        var heroBackground = Gradient(P.HeroTop, P.HeroBottom);
        // The circle is verses learned, not elapsed time — the continuous scrubber below carries time.
        var memorized = new Ring((double)learned / Total, 78, 7,
            Col(0,
                memorised
                    ? (UIElement)Centered(Icon(Ic.Trophy, 24, P.Gold400))
                    : Centered(Text($"{learned}/{Total}", Ty.TitleM, White)),
                Centered(Text(memorised ? T("play.memorized") : T("ui.learned"), Ty.LabelS, Alpha(White, 0.75)))),
            null,
            Alpha(White, 0.16), P.Gold400);
        var head = Row(12, W(Col(0, Text(Meta.Name, Ty.HeadlineM, White, 2), Arabic(Surah.Name, 30, P.Gold400)), 1), memorized);

        // Continue where it was left, or start at the first verse of a surah untouched by this.
        var resume = Config.Ayah > Config.Start ? $"{T("hifdh.resumeAt")} {Config.Ayah}" : T("ui.startPractice");

        var inside = Col(14, stats, head,
            Text(T("hifdh.intro"), Ty.BodyS, Alpha(White, 0.78), 0),
            GoldButton(resume, () => Begin(), Ic.Play));

        // Who recites it, and play it straight away.
        if (moshaf != null)
        {
            var mini = Col(0, Row(4, Text(reciter.Name(L), Ty.TitleS, White), Icon(Ic.ArrowDown, 22, Alpha(White, 0.7), false)),
                Text(moshaf.Name + (offline ? $" · {T("app.offlineReady")}" : ""), Ty.BodyS, Alpha(White, 0.65)));
            // The dialog is started without awaiting, so the tap handler returns at once.
            var chooser = Tap(mini, () => _ = ReciterDialog(), T("ui.chooseReciter"), null, 10, new Thickness(8, 4, 8, 4));
            if (chooser.Content is StackPanel outer && outer.Children.FirstOrDefault() is Grid wrapRow)
                wrapRow.HorizontalAlignment = HorizontalAlignment.Left; // keep the chip intrinsic
            // Plays the whole surah with the chosen reciter and moshaf, not the verse practice.
            var open = Tap(new Border { Width = 44, Height = 44, CornerRadius = new(22), Background = B(White),
                    Child = Icon(playing ? Ic.Pause : Ic.Headphones, 22, P.HeroTop, false) }, () =>
                App.PlaySurah(reciter.Id, moshaf.Id, surahNumber), $"{T("ui.listen")} · {reciter.Name(L)}", null, 22);
            inside.Children.Add(new Border { CornerRadius = new(22), Background = B(Alpha(Colors.Black, 0.16)),
                Padding = new(12, 6, 0, 6),
                Child = Kit.Row(0, new Border { Width = 32, Height = 32, CornerRadius = new(10), Background = B(soft),
                        Child = Icon(Ic.Mic, 17, P.Gold200) },
                    W(chooser, 1), // the chip fills what is left
                    track != null ? IconButton(Ic.PlaylistAdd, T("app.addToPlaylist"), () => Overlays.PlaylistPicker(Shell, [track]), White) : null,
                    track == null ? null : offline
                        ? Margin(Icon(Ic.DownloadDone, 24, P.Gold400, false), 12, 0, 12, 0)
                        : IconButton(Ic.Download, T("nav.download"), () => App.Download([track]), White),
                    Margin(open, 2, 0, 4, 0)) });
        }

        // The surah's name, large and very faint, behind the card's content; the grid keeps it out of the card's sizing.
        var backdrop = Arabic(Surah.Name, 92, Alpha(White, 0.06), false, 1);
        backdrop.HorizontalAlignment = HorizontalAlignment.Right;
        backdrop.VerticalAlignment = VerticalAlignment.Bottom;
        backdrop.Margin = new(0, 0, 6, -18);
        backdrop.IsHitTestVisible = false;
        var hero = new Grid();
        hero.Children.Add(backdrop);
        hero.Children.Add(new Border { Padding = new(18), Child = inside });
        var card = new Border
        {
            Background = heroBackground, CornerRadius = new(28), Child = hero,
            Margin = new(16, 6, 16, 6),
        };
        // The hero rises in the first time it is shown.
        var itIsFirst = heroSlot.Child == null;
        heroSlot.Child = itIsFirst ? Motion.Rise(card) : card;
    }

    // ----- mask test ---------------------------------------------------------------------------

    void RefreshTest()
    {
        // Reading mode has no test picker, so the slot is emptied.
        if (reading) { testSlot.Child = null; return; }
        var grid = new Grid { ColumnSpacing = 10 };
        (Mask m, string icon, string label)[] opts =
        [
            (Mask.All, Ic.Visibility, T("test.all")),
            (Mask.First, Ic.ShortText, T("test.first")),
            (Mask.Hidden, Ic.VisibilityOff, T("test.hidden")),
        ];
        for (var i = 0; i < opts.Length; i++)
        {
            var (m, icon, label) = opts[i];
            // The picked option is drawn inverted and announced as selected.
            var picked = mask == m;
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var chip = new Border
            {
                Width = 38, Height = 38, CornerRadius = new(12), Background = B(picked ? Alpha(White, 0.16) : Tones.Bg(Tone.Emerald)),
                Child = Kit.Icon(icon, 20, picked ? White : Tones.Fg(Tone.Emerald)), HorizontalAlignment = HorizontalAlignment.Center,
            };
            var text = Text(label, Ty.LabelM, picked ? White : P.Text, 2, TextAlignment.Center);
            text.MinHeight = 32;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            var card = Kit.Card(Col(4, chip, text), () =>
            {
                // A new mask empties the revealed set and rebuilds, since every verse's masking
                // changes.
                mask = m;
                revealed.Clear();
                Invalidate();
            }, picked ? P.Ink700 : P.Card, picked ? P.Ink700 : P.Line, new Thickness(6, 12, 6, 12), label, 20);
            AutomationProperties.SetItemStatus(card, picked ? "selected" : "");
            if (picked) Motion.Pop(chip, 1.28);
            Grid.SetColumn(card, i);
            grid.Children.Add(card);
        }
        var section = Col(0, Margin(Kit.Row(10, Kit.IconTile(Ic.Psychology, Tone.Violet, 32), Text(T("test.mode"), Ty.TitleM, null, 0)), 4, 0, 0, 8),
            grid);
        // Left-aligns the heading row inside the column instead of stretching it.
        section.Children[0].SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // The tap-to-reveal hint appears only while a mask is active.
        if (mask != Mask.All)
        {
            section.Children.Add(new Border
            {
                Margin = new(0, 10, 0, 0), CornerRadius = new(14),
                Background = B(Tones.Bg(Tone.Amber)), Padding = new(10),
                Child = Kit.Row(8, Icon(Ic.Lightbulb, 18, Tones.Fg(Tone.Amber)), Kit.W(Text(T("test.hint"), Ty.BodyS, null, 0), 1)),
            });
        }
        testSlot.Child = Margin(section, 16, 6, 16, 6);
    }

    // ----- console -----------------------------------------------------------------------------

    static Button ToggleIcon(string icon, string description, bool on, Action onClick)
    {
        // In the on state the icon is tinted and the button gets a filled background and border,
        // and accessibility reports it as selected.
        var b = Kit.RoundIcon(icon, description, onClick, 40, tint: on ? P.Ink500 : P.Muted);
        Kit.Paint(b, on ? P.Ink100 : Microsoft.UI.Colors.Transparent, on ? P.Ink300 : P.Line, hover: P.Ink50, pressed: P.Ink100, hoverBorder: P.Ink300);
        AutomationProperties.SetItemStatus(b, on ? "selected" : "");
        return b;
    }

    void RefreshConsole()
    {
        var state = Player.State;
        var config = Config;
        var current = Local;
        var ayah = Current;
        var learned = Learned;
        // Outside practice, previous and next are limited only by the surah's ends.
        var rangeStart = Practice ? config.Start : 1;
        var rangeEnd = Practice ? config.End : Total;

        var number = Kit.Text($"{ayah}", Ty.TitleM, GoldInk, 1, TextAlignment.Center);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        var jewel = new Border { Width = 42, Height = 42, CornerRadius = new(14),
            Background = Gradient(P.Gold200, P.Gold400), Child = number };
        // The jewel pops only when the verse number differs from the last one shown, and not on
        // the first build.
        if (bumped != 0 && bumped != ayah) Motion.Pop(jewel, 1.18);
        bumped = ayah;

        // With no local verse, the subtitle shows the session range. While playing, it shows the
        // repeat count. For example, Repetition 0 with Repeat 3 reads 1/3, and a Repeat of 0 reads
        // ∞.
        var subtitle = current == null
            ? $"{T("hifdh.range")} {config.Start}–{config.End}"
            : $"{T("ui.repeat")} {current.Repetition + 1}/{(config.Repeat != 0 ? config.Repeat.ToString() : "∞")}";
        // The A–B cycle count appears only in practice. A Cycles value of 0 shows ∞.
        var cycle = Practice ? $" · A–B {state.Cycle}/{(config.Cycles != 0 ? config.Cycles.ToString() : "∞")}" : "";
        // The denominator is the range length. For example, Start 5 and End 10 give 6, and only
        // learned verses from 5 to 10 count.
        var learnedInRange = learned.Count(a => a >= config.Start && a <= config.End);
        // The speed is formatted with the invariant culture, so it always shows a dot, such as
        // 0.75×.
        var column = Col(0,
            Kit.Text($"{T("ui.verse")} {ayah} / {Total}", Ty.TitleS, P.Text),
            Kit.Muted($"{subtitle} · {config.Speed.ToString(CultureInfo.InvariantCulture)}×{cycle} · {learnedInRange}/{config.End - config.Start + 1} {T("ui.learned").ToLowerInvariant()}", Ty.BodyS, 1));

        var topRow = Kit.Row(0, jewel, Kit.W(Margin(column, 12, 0, 12, 0), 1), // the column takes what the buttons leave
            ToggleIcon(Ic.AutoStories, T("ui.readingMode"), reading, () =>
            {
                // Reading mode changes the page's structure and the verse drawing, so it rebuilds
                // instead of patching.
                reading = !reading;
                Invalidate();
            }),
            new Border { Width = 6 },
            ToggleIcon(Ic.Tune, T("hifdh.settings"), settingsOpen, () =>
            {
                // Opening or closing settings only re-renders the console and the settings slot,
                // on the next dispatcher turn.
                settingsOpen = !settingsOpen;
                Shell.Queue.TryEnqueue(() =>
                {
                    RefreshConsole();
                    RefreshSettings();
                });
            }));

        // What the player is doing, when it is worth saying.
        var panel = new StackPanel();
        panel.Children.Add(topRow);
        // No phase is shown unless this surah is in the player. Phases not listed show nothing.
        var phase = current == null ? "" : state.Phase switch
        {
            Phase.Paused => T("hifdh.pauseRepeat"),
            Phase.Buffering => T("hifdh.loadingAudio"),
            Phase.Error => T("ui.audioError"),
            Phase.Complete => T("hifdh.complete"),
            _ => "",
        };
        if (phase.Length > 0)
        {
            var (tone, icon) = state.Phase switch
            {
                Phase.Error => (Tone.Rose, Ic.ErrorOutline),
                Phase.Complete => (Tone.Amber, Ic.Celebration),
                Phase.Paused => (Tone.Violet, Ic.RecordVoiceOver),
                _ => (Tone.Sky, Ic.Hourglass),
            };
            var pill = new Border
            {
                Background = B(Tones.Bg(tone)), Padding = new(8, 5, 12, 5),
                Margin = new(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Child = Kit.Row(6, Kit.Icon(icon, 16, Tones.Fg(tone)), Kit.Text(phase, Ty.LabelM, P.Text)),
            };
            panel.Children.Add(pill.Capsule());
        }

        var playing = Running;
        // The ring shows the playing verse's fraction, or 0 when this surah is not loaded.
        playRing = new Ring(current != null ? Player.Fraction : 0, 62, 4, null, S["hifdh.verseProgress"]);
        var playButton = Kit.RoundIcon(playing ? Ic.Pause : Ic.Play, T(playing ? "ui.pause" : "ui.play"), Toggle, 52);
        playButton.HorizontalAlignment = HorizontalAlignment.Center;
        playButton.VerticalAlignment = VerticalAlignment.Center;
        var playArea = new Grid();
        playArea.Children.Add(playRing);
        playArea.Children.Add(playButton);

        var controls = new UIElement[]
        {
            ToggleIcon(Ic.MyLocation, T(follow ? "hifdh.following" : "hifdh.followVerse"), follow, () =>
            {
                quietUntil = DateTime.MinValue;
                follow = !follow;
                if (follow) FollowNow(animate: true);
                RefreshConsole();
            }),
            Kit.RoundIcon(Ic.Before, T("ui.previous"), () => StepVerse(-1), 42, enabled: ayah > rangeStart),
            playArea,
            Kit.RoundIcon(Ic.Next, T("ui.next"), () => StepVerse(1), 42, enabled: ayah < rangeEnd),
            current != null
                ? Kit.RoundIcon(Ic.Stop, T("hifdh.stop"), App.StopPractice, 40)
                : Kit.RoundIcon(Ic.RestartAlt, T("hifdh.restartBeginning"), () => Begin(restart: true), 40),
        };
        var controlRow = new Grid { Margin = new(0, 6, 0, 0) };
        // Each control gets its own equal column and is centred in it, so the row spreads evenly
        // whatever the control sizes are.
        for (var i = 0; i < controls.Length; i++)
        {
            controlRow.ColumnDefinitions.Add(new ColumnDefinition());
            if (controls[i] is FrameworkElement b)
            {
                b.HorizontalAlignment = HorizontalAlignment.Center;
                b.VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetColumn((FrameworkElement)controls[i], i);
            controlRow.Children.Add(controls[i]);
        }
        panel.Children.Add(controlRow);
        // The verse track is left out in reading mode.
        if (!reading) panel.Children.Add(Margin(VerseTrack(config.Start, config.End, ayah, learned), 0, 6, 0, 0));

        consoleSlot.Child = new Border
        {
            CornerRadius = new(24), Background = B(P.Card), BorderBrush = B(P.Line), BorderThickness = new(1),
            Padding = new(14, 12, 14, 12), Child = panel,
        };
    }

    /// <summary>A row of small circles — the range, each filled when learned, the current one enlarged.</summary>
    FrameworkElement VerseTrack(int start, int end, int current, List<int> learned)
    {
        // For example, a range of 1–7 gives seven dots. A range of 1–40 exceeds 30, so a single
        // bar shows the learned fraction instead.
        var count = end - start + 1;
        if (count > 30) return new Bar((double)Enumerable.Range(start, count).Count(learned.Contains) / count, 6, true);
        var row = new Grid { Height = 22, ColumnSpacing = 4 };
        for (var v = start; v <= end; v++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var isCurrent = v == current;
            var dot = new Border
            {
                Height = isCurrent ? 12 : 10, Width = isCurrent ? 22 : 10, CornerRadius = new(6),
                Background = B(isCurrent ? P.Gold400 : learned.Contains(v) ? P.Learned : P.Ink100),
            };
            // A for loop shares one variable across iterations, so the copy gives each dot's
            // handler its own verse.
            var verse = v;
            var button = Tap(dot, () => PlayVerse(verse), $"{v}", null, 6);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            // Columns count from the range start, so verse start sits in column 0.
            Grid.SetColumn(button, v - start);
            row.Children.Add(button);
        }
        return row;
    }

    void RefreshSettings()
    {
        var panel = new StackPanel();
        if (settingsOpen) panel.Children.Add(HifdhSettings());
        // The opening formula is shown above the verses for every surah but 1 and 9.
        if (surahNumber != 1 && surahNumber != 9)
            panel.Children.Add(Margin(QuranText(Content.Bismillah, 26, P.Ink500, TextAlignment.Center), 16, 10, 16, 6));
        settingsSlot.Child = panel;
    }

    // ----- settings ----------------------------------------------------------------------------

    FrameworkElement HifdhSettings()
    {
        // Read fresh from the App's session, so the card always shows the saved values.
        var c = App.Session(surahNumber);
        var lib = Store.Library;
        var saved = lib.FavoriteSurahs.Contains(surahNumber);

        string Speed(float v) => v.ToString(CultureInfo.InvariantCulture) + "×";

        // Changing the start pulls the end and the saved verse along. For example, start 12 with
        // end 10 and verse 4 gives end 12 and verse 12. Changing the end pulls the start down and
        // clamps the verse. For example, end 3 with start 5 and verse 8 gives start 3 and verse 3.
        var selects = new UIElement[]
        {
            Select(T("ui.chooseReciter"), c.Reciter, Content.VerseReciters.Select(r => r.Id).ToList(), id => Content.VerseReciters.First(r => r.Id == id).Name, v => Tweak(s => s with { Reciter = v })),
            Select(T("ui.speed"), c.Speed, HifdhSession.Speeds, Speed, v => Tweak(s => s with { Speed = v })),
            Select(T("hifdh.repeatEach"), c.Repeat, HifdhSession.Repeats, v => v == 0 ? $"∞ {T("hifdh.continuous")}" : $"{v}×", v => Tweak(s => s with { Repeat = v })),
            Select(T("hifdh.pauseBetween"), c.Pause, HifdhSession.Pauses, p => $"{p} s", v => Tweak(s => s with { Pause = v })),
            Select(T("ui.startVerse"), c.Start, Enumerable.Range(1, Total).ToList(), x => x.ToString(), v => Tweak(s => s with
                { Start = v, End = Math.Max(v, s.End), Ayah = Math.Min(Math.Max(v, s.Ayah), Math.Max(v, s.End)) })),
            Select(T("ui.endVerse"), c.End, Enumerable.Range(1, Total).ToList(), x => x.ToString(), v => Tweak(s => s with
                { End = v, Start = Math.Min(v, s.Start), Ayah = Math.Clamp(s.Ayah, Math.Min(v, s.Start), v) })),
            Select(T("hifdh.repeatRange"), c.Cycles, HifdhSession.Repeats, v => v == 0 ? $"∞ {T("hifdh.continuous")}" : $"{v}×", v => Tweak(s => s with { Cycles = v })),
        };
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < selects.Length; i++)
        {
            // Two selects per row: even indices open a new auto-height row and go to column 0, odd
            // ones to column 1.
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow((FrameworkElement)selects[i], i / 2);
            Grid.SetColumn((FrameworkElement)selects[i], i % 2);
            grid.Children.Add(selects[i]);
        }

        // The translation chip is left out when the interface language is Arabic.
        var chips = Kit.Chips(
            Kit.Chip(T("hifdh.restartRange"), false, () => Begin(restart: true), Ic.RestartAlt),
            Kit.Chip(T("ui.translit"), lib.Translit, () => Store.UpdateLibrary(l => l with { Translit = !l.Translit })),
            L != "ar" ? Kit.Chip(T("ui.translation"), lib.Translation, () => Store.UpdateLibrary(l => l with { Translation = !l.Translation })) : null,
            Kit.Chip(T("tajweed.toggle"), lib.Tajweed, () => Store.UpdateLibrary(l => l with { Tajweed = !l.Tajweed }), Ic.AutoAwesome),
            Kit.Chip(saved ? T("ui.saved") : T("ui.save"), saved, () => App.ToggleFavoriteSurah(surahNumber), saved ? Ic.Favorite : Ic.FavoriteBorder),
            Kit.Chip(T("app.addRevision"), false, () => App.AddRevision(surahNumber, c.Start, c.End), Ic.EventRepeat),
            Kit.Chip(T("app.addRangeToPlaylist"), false, () =>
                Overlays.PlaylistPicker(Shell, Enumerable.Range(c.Start, c.End - c.Start + 1)
                    .Select(a => MediaCatalog.Track(new Ayah(c.Reciter, surahNumber, a), L)).OfType<AudioTrack>().ToList()), Ic.PlaylistAdd));

        return Margin(Kit.Card(Col(0,
            Margin(Kit.Row(8, Kit.W(Text(T("hifdh.settings"), Ty.TitleS, null, 0), 1),
                Muted($"{T("ui.verse")} {c.Start}–{c.End} · {Speed(c.Speed)}", Ty.BodyS)), 0, 0, 0, 8),
            grid,
            Margin(chips, 0, 12, 0, 0),
            lib.Tajweed ? Margin(TajweedLegend(), 0, 12, 0, 0) : null)), 16, 6, 16, 6);

        // Session updates are queued on the dispatcher, not applied inside the select's change
        // handler.
        void Tweak(Func<HifdhSession, HifdhSession> change) =>
            Shell.Queue.TryEnqueue(() => App.UpdateSession(surahNumber, change));
    }

    /// <summary>Every rule Quran.com pins to a span, with its colour — explained, since a colour alone is not knowledge.</summary>
    FrameworkElement TajweedLegend()
    {
        // Each rule key gets its colour from P.Tajweed, or the muted colour when none is defined,
        // and a localised name.
        var chips = Chips(new[] { "ham_wasl", "laam_shamsiyah", "slnt", "madda_normal", "madda_permissible",
            "madda_obligatory", "madda_obligatory_monfasel", "madda_necessary", "ghunnah", "ikhafa", "ikhafa_shafawi",
            "idgham_ghunnah", "idgham_wo_ghunnah", "idgham_shafawi", "iqlab", "qalaqah", "tafkhim",
            "idgham_mutajanisayn", "idgham_mutaqaribayn" }.Select(r =>
            {
                var card = new Border { Background = B(P.Paper2), Padding = new(9, 4, 9, 4) };
                card.Child = Kit.Row(5,
                    new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 9, Height = 9, Fill = B(P.Tajweed.TryGetValue(r, out var c) ? c : P.Muted) },
                    Kit.Text(T("tajweed.rules." + r), Ty.LabelM, P.Text));
                return card.Capsule();
            }), 6, false);
        return Col(6, Text(T("tajweed.legendTitle"), Ty.LabelL, null, 0), chips, Muted(T("tajweed.teacherNote"), Ty.BodyS));
    }

    async Task ReciterDialog()
    {
        var lib = Store.Library;
        // The surah is recited by most of the catalogue, so almost any of these fits; the chosen ones still lead,
        // as everywhere else a reciter is offered.
        var ordered = Content.Reciters.Where(r => r.Moshafs.Any(m => m.Surahs.Contains(surahNumber))).OrderBy(r => r.Name(L)).ToList();
        // Favourites come first, and each group keeps the alphabetical order.
        ordered = [.. ordered.Where(r => lib.FavoriteReciters.Contains(r.Id)), .. ordered.Where(r => !lib.FavoriteReciters.Contains(r.Id))];
        // A long list to scroll through — the box filters it.
        var list = new StackPanel();
        ContentDialog? dialog = null;

        // Fill rebuilds the whole list on each query. It matches the normalised query against the
        // normalised localised and Arabic names, and an empty query lists everyone.
        void Fill(string query)
        {
            list.Children.Clear();
            var q = TextMatch.Normalize(query);
            foreach (var r in ordered.Where(r => q.Length == 0
                || TextMatch.Normalize(r.Name(L) + " " + r.Arabic).Contains(q)))
            {
                var id = r.Id;
                var fav = lib.FavoriteReciters.Contains(r.Id);
                var row = Kit.Row(10, Kit.Icon(fav ? Ic.Favorite : Ic.RecordVoiceOver, 18, fav ? Heart : P.Ink300, false),
                    Kit.W(Text(r.Name(L), Ty.LabelM, P.Text, 1, null, r.Id == lib.Reciter ? 3 : 0), 1),
                    r.Id == lib.Reciter ? Kit.Icon(Ic.Check, 22, P.Ink500, false) : null);
                list.Children.Add(Tap(row, () =>
                {
                    // Hides the dialog, then stores the reciter. That library change reaches
                    // OnStore and refreshes the hero. The reciter is not part of Look, so no
                    // rebuild follows.
                    dialog?.Hide();
                    Store.UpdateLibrary(l => l with { Reciter = id });
                }, r.Name(L), null, 12, new Thickness(10)));
            }
        }

        var (field, _) = SearchField("", Fill, T("ui.chooseReciter"));
        // Fills the list once before the dialog opens, with no filter.
        Fill("");
        var body = new Grid { Width = 420, RowSpacing = 8 };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A fixed 380-high row gives the inner ScrollViewer a bound, so the long list scrolls
        // inside the dialog.
        body.RowDefinitions.Add(new RowDefinition { Height = new(380) });
        body.Children.Add(field);
        var listScroll = new ScrollViewer { Content = list };
        Grid.SetRow(listScroll, 1);
        body.Children.Add(listScroll);
        dialog = Shell.Dialog(T("ui.chooseReciter"), body);
        await Shell.ShowDialog(dialog);
    }

    // ----- the verse ---------------------------------------------------------------------------

    UIElement Verse(int a) { var v = new VerseView(this, a); views[a] = v; return v.Root; }

    /// <summary>One verse. Realised and put aside as the list scrolls; found again by its number.</summary>
    sealed class VerseView
    {
        readonly SurahScreen s; readonly int a;
        public Border Root { get; } = new() { Margin = new(16, 5, 16, 5) };
        Bar? progress;
        /// <summary>
        /// The constructor draws the verse at once, so a freshly realised element is already
        /// current.
        /// </summary>
        public VerseView(SurahScreen screen, int ayah) { s = screen; a = ayah; Refresh(); }
        /// <summary>The playing verse's fraction — the bar is added or removed by the verse, not the tick.</summary>
        public void SetProgress(double f)
        {
            // With no bar, a positive fraction triggers a full Refresh, which adds the bar only if
            // this verse is the active playing one.
            if (progress == null) { if (f > 0) Refresh(); return; }
            progress.Set(f);
        }
        public void Refresh()
        {
            var n = s.Number;
            var library = s.Store.Library;
            var current = s.Local;
            var state = s.Player.State;
            var data = s.Surah.Ayahs[a - 1];
            // A verse is active when it is Current, and either this surah is playing or nothing is
            // playing at all. While another surah plays, no verse here is highlighted.
            var active = a == s.Current && (current != null || state.Ayah == null);
            var playingVerse = s.Running && current?.Verse == a;
            var saved = library.IsSaved(n, a);
            var learned = s.Learned.Contains(a);
            // Reading mode acts as Mask.All, so nothing is hidden and selection is on.
            var mask = s.reading ? Mask.All : s.mask;
            // Uncovered verses draw in full even while a test mask is on.
            var masked = mask != Mask.All && !s.revealed.Contains(a);
            // Reading mode enlarges the script by 6 over the study font size.
            var size = s.reading ? s.Store.Study.FontSize + 6 : s.Store.Study.FontSize;
            string Str(string key) => s.S[key];

            // --- header: verse number + play, and the verse's actions at the end ---
            var header = Kit.Row(4,
                Kit.Icon(playingVerse ? Ic.Pause : Ic.Play, 15, P.Ink500, false),
                Kit.Text($"{n}:{a}", Ty.BodyM, P.Ink500));
            var play = Kit.Tap(header, () => s.PlayVerse(a), s.S.Get("a11y.playVerse", ("ref", $"{n}:{a}")),
                P.Ink50, 10, new Thickness(9, 5, 9, 5));
            play.BorderThickness = new(1);
            play.BorderBrush = B(P.Ink200);
            play.Resources["ButtonBorderBrush"] = B(P.Ink200);
            play.Resources["ButtonBorderBrushPointerOver"] = B(P.Ink300);
            play.HorizontalAlignment = HorizontalAlignment.Left;
            var check = Kit.Icon(Ic.Check, 18, learned ? White : P.Ink300, false);
            var markLearned = Kit.Tap(check, () =>
            {
                if (!learned) Motion.Pop(check, 1.28);
                s.Store.ToggleLearned(n, a);
            }, Str("ui.markLearned"), learned ? P.Learned : null, 18, new Thickness(9, 7, 9, 7));
            AutomationProperties.SetItemStatus(markLearned, learned ? "selected" : "");
            var save = Kit.IconButton(saved ? Ic.Bookmark : Ic.BookmarkBorder, Str("ui.save"), () => s.App.ToggleSaved(n, a),
                saved ? P.Ink500 : P.Ink300, 20, true, false, 38);
            AutomationProperties.SetItemStatus(save, saved ? "selected" : "");
            var share = Kit.IconButton(Ic.Share, Str("ui.share"), () => s.ShareVerse(a), P.Ink300, 18, true, false, 38);
            var header2 = Kit.Row(0,
                play,
                Kit.W(Kit.Margin(Kit.Text($"{Str("ui.juz")} {data.J} · {Str("ui.page")} {data.P}", Ty.LabelS, P.Muted), 10, 0, 0, 0), 1),
                save,
                markLearned,
                share);
            // --- recitation: Quran script ---
            var recitation = new RichTextBlock
            {
                FontFamily = Theme.Quran, FontSize = size, LineHeight = size * 1.95,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = B(P.Text), FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Left, Margin = new(0, 8, 0, 0),
                IsTextSelectionEnabled = mask == Mask.All,
            };
            var para = new Paragraph();
            QuranRuns.Fill(para.Inlines, s.words?.ElementAtOrDefault(a - 1), data.Ar, library.Tajweed,
                masked ? i => mask == Mask.Hidden || i > 0 : null);
            para.Inlines.Add(new Run { Text = " " });
            // The verse marker is scaled to the font, and its negative bottom margin sits it on
            // the text's line.
            para.Inlines.Add(new InlineUIContainer { Child = Margin(Kit.VerseMarker(a, size * 1.45), 0, 0, 0, -size * 0.35) });
            recitation.Blocks.Add(para);
            // In a test, a tap on the verse shows it, or hides it again.
            UIElement textBlock = recitation;
            if (mask != Mask.All)
            {
                var reveal = Kit.Tap(recitation, () =>
                {
                    // Add returns false when the verse was already revealed, so the same tap
                    // removes it and hides the verse again.
                    if (!s.revealed.Add(a)) s.revealed.Remove(a);
                    Refresh();
                }, s.S["test.hint"], null, 12, null);
                reveal.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                textBlock = reveal;
            }

            // --- translation + transliteration ---
            var col = Col(0, header2, textBlock);
            // Transliteration and translation are left out in reading mode and while the verse is
            // masked, so they cannot give the hidden text away.
            if (!masked && !s.reading && library.Translit)
            {
                var tr = Content.Transliteration(n, a);
                if (tr is { Length: > 0 })
                {
                    var italic = Kit.Text(tr, Ty.LabelM, P.Ink500, 0);
                    italic.FontStyle = Windows.UI.Text.FontStyle.Italic;
                    col.Children.Add(Margin(italic, 0, 6, 0, 0));
                }
            }
            if (!masked && !s.reading && library.Translation)
            {
                var tt = Content.Translation(s.L, n, a);
                if (tt is { Length: > 0 })
                    col.Children.Add(Margin(Kit.Text(tt, Ty.LabelM, P.Muted, 0), 0, 4, 0, 0));
            }
            var body = new Grid();
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.Children.Add(Margin(col, 14, 10, 8, 12));

            // The verse being heard — the player's position, across its repeats.
            progress = null;
            // The bar exists only on the active verse while this surah is loaded at that verse.
            if (active && current?.Verse == a)
            {
                progress = new Bar(s.Player.Fraction, 3, false, Colors.Transparent, B(P.Ink400))
                    { Margin = new(16, 0, 16, 0) };
                Grid.SetRow(progress, 1);
                body.Children.Add(progress);
            }

            var accent = new Border
            {
                Width = active ? 4 : 0,
                Background = B(P.ActiveBorder),
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new(17, 0, 0, 17),
            };
            Grid.SetRowSpan(accent, 2);
            body.Children.Add(accent);

            Root.Child = body;
            Root.CornerRadius = new(18);
            Root.Background = B(active ? P.ActiveVerse : P.Card);
            Root.BorderBrush = B(active ? P.Ink300 : P.Line);
            Root.BorderThickness = new(1);
        }
    }

    // ----- footer ------------------------------------------------------------------------------

    UIElement Footer()
    {
        // Surah 1 has no previous link and 114 no next. Replace swaps the route instead of
        // stacking a new screen.
        var row = Kit.Row(10,
            surahNumber > 1 ? Kit.W(Kit.OutlineButton($"{T("ui.previous")}: {Content.SurahName(L, surahNumber - 1)}",
                () => Nav.Replace($"surah/{surahNumber - 1}"), null, true, true), 1) : null,
            surahNumber < 114 ? Kit.W(Kit.OutlineButton($"{T("ui.next")}: {Content.SurahName(L, surahNumber + 1)}",
                () => Nav.Replace($"surah/{surahNumber + 1}"), null, true, true), 1) : null);
        row.Margin = new(16);
        return row;
    }
}

/// <summary>The memorisation test: All shows every word (the same as no mask), First only each
/// verse's first word, Hidden none.</summary>
public enum Mask { All, First, Hidden }
