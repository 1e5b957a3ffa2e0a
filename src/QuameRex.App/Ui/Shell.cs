/*
 * Hosts the whole app window. It sizes and centres itself on the display, then builds the chrome:
 * a navigation rail or a bottom bar chosen by width, an app bar drawn into the title bar, a
 * content host, a mini-player slot, and layers for sheets and notices. Each navigation route is
 * turned into a Screen. Events from the model, navigation and media keys are queued onto the
 * dispatcher before they touch the UI. Full chrome rebuilds and screen rebuilds are coalesced
 * through pending flags into one low-priority pass, and the scroll offset is restored afterwards.
 * A 250 ms clock drives player progress, and a one-minute timer resumes downloads and posts the
 * daily reminder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media;
using Windows.UI.ViewManagement;
using Windows.UI.Core;
using QuameRex.App.Services;
using QuameRex.App.Screens;
using QuameRex.Core;
using WinRT.Interop;
using VirtualKey = Windows.System.VirtualKey;

namespace QuameRex.App.Ui;

public sealed class Shell : Window
{
    /// <summary>
    /// Returns the window's DPI, which Scale divides by 96 to get the display scale factor.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// The five main tabs as route, icon glyph and string key. Both Rail and BottomBar iterate this
    /// array, so its order is the on-screen tab order.
    /// </summary>
    private static readonly (string Route, string Icon, string Key)[] Items =
    [
        ("home", Ic.Home, "ui.home"),
        ("surahs", Ic.MenuBook, "ui.surahs"),
        ("mushaf", Ic.AutoStories, "ui.mushaf"),
        ("reciters", Ic.RecordVoiceOver, "ui.reciters"),
        ("library", Ic.Bookmarks, "ui.account"),
    ];

    public AppModel Model { get; }
    public WindowsAudioOutput Audio { get; }
    public Navigator Nav { get; } = new();
    /// <summary>
    /// Dispatcher queue captured at construction. Every event handler below goes through it to
    /// reach the UI thread.
    /// </summary>
    public Microsoft.UI.Dispatching.DispatcherQueue Queue { get; }

    /// <summary>
    /// Replaced on every BuildChrome, which hooks the new grid again through Hook.
    /// </summary>
    private Grid root = new();
    /// <summary>
    /// Holds the current screen's content column, which Show swaps out.
    /// </summary>
    private Grid host = new();
    private Grid overlay = new();
    /// <summary>
    /// Holds at most one of the search view or the player sheet, and is collapsed when both are
    /// closed.
    /// </summary>
    private Grid sheetLayer = new();
    /// <summary>
    /// Holds snackbars and celebrations. It is not hit-testable, so taps pass through to the
    /// content below.
    /// </summary>
    private Grid noticeLayer = new() { IsHitTestVisible = false };
    private FrameworkElement? rail, bottomBar;
    private Grid? appBar;
    private Border? miniSlot;
    private MiniPlayer? mini;
    private PlayerSheet? sheet;
    private SearchView? searchView;
    private Celebrations? celebrations;
    /// <summary>
    /// The screen for Nav.Current. It is null only while BuildChrome is tearing down and
    /// rebuilding.
    /// </summary>
    private Screen? screen;
    /// <summary>
    /// True when the root is at least 600 wide. It selects the rail over the bottom bar and hides
    /// the app-bar logo.
    /// </summary>
    private bool wide = true;
    /// <summary>
    /// Set while a screen rebuild is queued, so repeated Invalidate calls produce one rebuild.
    /// </summary>
    private bool screenPending;
    /// <summary>
    /// Set while a chrome rebuild is queued, so repeated InvalidateChrome calls produce one
    /// rebuild.
    /// </summary>
    private bool chromePending;
    /// <summary>
    /// True while ShowDialog has a dialog open. It also stops Escape from closing overlays
    /// underneath the dialog.
    /// </summary>
    private bool dialogOpen;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer clock;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer housekeeping;
    /// <summary>
    /// UTC time of the last immediate rebuild triggered by downloads, used by OnDownloads to
    /// throttle to about one per second.
    /// </summary>
    private DateTime lastDownloadsRebuild;
    /// <summary>
    /// Counts clock ticks, but only while media is loaded. Tick uses it to run work every 16th and
    /// 40th tick.
    /// </summary>
    private int ticks;
    /// <summary>
    /// The dark-or-light result the current chrome was built with. The system colour listener
    /// compares against it.
    /// </summary>
    private bool? builtDark;
    private readonly UISettings uiSettings = new();

    /// <summary>
    /// Wires all events, timers and notifications, then builds the first chrome. Every model event
    /// is re-queued onto the dispatcher, so handlers always run on the UI thread.
    /// </summary>
    public Shell(AppModel model, WindowsAudioOutput audio, string? startRoute)
    {
        Model = model;
        Audio = audio;
        Queue = DispatcherQueue;
        Title = "QuameRex";
        // Content is drawn into the title-bar area. BuildAppBar later marks a drag region and
        // reserves room for the caption buttons.
        ExtendsContentIntoTitleBar = true;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "QuameRex.ico"));
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // Place runs before any content exists, so the window opens centred at its final size.
        Place();
        Content = root;
        Hook(root);

        try
        {
            // Rebuilds only when the theme follows the system and the computed darkness has
            // actually flipped. Other colour changes leave the chrome alone.
            uiSettings.ColorValuesChanged += (_, _) => Queue.TryEnqueue(() =>
            {
                if (Store.Theme == "system" && Dark() != builtDark)
                {
                    InvalidateChrome();
                }
            });
        }
        catch (Exception e)
        {
            App.Log(e);
        }

        // Navigation changes re-render the current screen on the dispatcher at normal priority.
        Nav.Changed += () => Queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, Render);
        Model.Store.Changed += OnStore;
        Model.Store.Celebrated += c => Queue.TryEnqueue(() => celebrations.Show(c));
        Model.Player.Changed += s => Queue.TryEnqueue(() => OnPlayer(s));
        Model.Notice += key => Queue.TryEnqueue(() => Notify(Model.Strings[key]));
        Model.Downloads.Changed += () => Queue.TryEnqueue(OnDownloads);
        Audio.ButtonPressed += b => Queue.TryEnqueue(() => OnMediaButton(b));
        Closed += (_, _) =>
        {
            // Shutdown flushes last, so quit never loses what the others flushed.
            Model.Player.SavePosition();
            Model.Store.Flush();
            // Clears the keep-awake state that OnPlayer may have set during playback.
            Awake.Set(false);
            Audio.Dispose();
        };

        // Every 250 ms this drives mini-player, sheet and screen progress through Tick.
        clock = Queue.CreateTimer();
        clock.Interval = TimeSpan.FromMilliseconds(250);
        clock.Tick += (_, _) => Tick();
        clock.Start();

        // Independent low-frequency daily bookkeeping.
        housekeeping = Queue.CreateTimer();
        housekeeping.Interval = TimeSpan.FromMinutes(1);
        housekeeping.Tick += (_, _) => Housekeeping();
        housekeeping.Start();

        try
        {
            // A registration failure is only logged, so the app still runs without the reminder
            // notification.
            AppNotificationManager.Default.Register();
        }
        catch (Exception e)
        {
            App.Log(e);
        }

        // Starts in wide layout. The Loaded handler then corrects it from the real width.
        wide = true;
        // The route is opened before BuildChrome, so the Render inside the chrome build already
        // sees this route as Nav.Current.
        if (startRoute != null)
        {
            Nav.Open(startRoute);
        }

        BuildChrome();
        root.Loaded += (_, _) =>
        {
            // Widths under 200 are ignored, so a zero-sized first layout does not flip the layout.
            // At 599 the bottom bar shows; at 600 the rail shows.
            if (root.ActualWidth >= 200)
            {
                SetWide(root.ActualWidth >= 600);
            }
            // Runs only after Loaded, because ShowDialog returns without showing anything while
            // the root has no XamlRoot.
            if (!Store.Study.Onboarded)
            {
                _ = Welcome();
            }
        };
    }

    /// <summary>
    /// Attaches the size, keyboard and mouse handlers to a root grid. It is called again for every
    /// root that BuildChrome creates.
    /// </summary>
    private void Hook(Grid r)
    {
        r.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width >= 200)
            {
                SetWide(e.NewSize.Width >= 600);
            }
        };
        // PreviewKeyDown tunnels from the root down, so shortcuts are seen before the focused
        // control handles the key.
        r.PreviewKeyDown += OnKey;
        r.PointerPressed += OnPointer;
    }

    private QuameRex.Core.AppStore Store => Model.Store;
    private Strings S => Model.Strings;

    /// <summary>
    /// Takes 86% of the work-area width and 92% of its height, capped at 1280 by 900 scaled pixels.
    /// For example, on a 1920 by 1040 work area at 150%: width is min(1651.2, 1920), so 1651;
    /// height is min(956.8, 1350), so 956. The window is then placed at x = 134 and y = 42 from the
    /// work-area origin.
    /// </summary>
    private void Place()
    {
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var s = Scale();
        var width = (int)Math.Min(display.Width * 0.86, 1280 * s);
        var height = (int)Math.Min(display.Height * 0.92, 900 * s);
        AppWindow.MoveAndResize(new(display.X + (display.Width - width) / 2,
            display.Y + (display.Height - height) / 2, width, height));
    }

    /// <summary>
    /// Returns the DPI divided by 96: 96 DPI gives 1.0 and 144 DPI gives 1.5. If the call fails, it
    /// falls back to 1.
    /// </summary>
    private double Scale()
    {
        try
        {
            return GetDpiForWindow(Handle) / 96.0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    public nint Handle => WindowNative.GetWindowHandle(this);

    /// <summary>Brings the already-running window forward (single-instance notification reveal).</summary>
    public void Reveal(string? route)
    {
        // A minimised window is restored before Activate, so it comes back at its previous size.
        if (AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized)
        {
            p.Restore();
        }
        Activate();
        if (route != null)
        {
            Nav.Open(route);
        }
    }

    /// <summary>
    /// An explicit "dark" or "light" setting wins. Any other value follows the system colours.
    /// </summary>
    private bool Dark() => Store.Theme switch
    {
        "dark" => true,
        "light" => false,
        _ => SystemDark(),
    };

    private bool SystemDark()
    {
        try
        {
            var background = uiSettings.GetColorValue(UIColorType.Background);
            // The background counts as dark when its average channel is below 128. White sums to
            // 765 and reads light; black sums to 0 and reads dark. If the colour cannot be read,
            // the app's requested theme decides.
            return background.R + background.G + background.B < 384;
        }
        catch (Exception)
        {
            return Application.Current.RequestedTheme == Microsoft.UI.Xaml.ApplicationTheme.Dark;
        }
    }

    /// <summary>Rebuilds the window chrome after a root that affects every descendant.</summary>
    public void InvalidateChrome()
    {
        // Requests made before the queued rebuild runs collapse into a single BuildChrome.
        if (chromePending)
        {
            return;
        }
        chromePending = true;
        // Run after every descendant that asked for this rebuild has completed its event.
        Queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            // The flag is cleared before building, so a request raised during the build queues a
            // fresh rebuild. A build failure is only logged.
            chromePending = false;
            try
            {
                BuildChrome();
            }
            catch (Exception e)
            {
                App.Log(e);
            }
        });
    }

    /// <summary>Rebuilds <paramref name="who"/> once, after pending work, if it is still the current screen.</summary>
    public void Invalidate(Screen who)
    {
        // Requests from a screen that is no longer current are dropped. So are repeats while a
        // rebuild is already queued.
        if (!ReferenceEquals(who, screen) || screenPending)
        {
            return;
        }
        screenPending = true;
        Queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            screenPending = false;
            // Checked again because a Render may have replaced the screen before this callback
            // runs.
            if (ReferenceEquals(who, screen))
            {
                Rebuild();
            }
        });
    }

    /// <summary>
    /// Switches which navigation bar is visible without rebuilding either one. The app bar is
    /// rebuilt because the logo in its title depends on width.
    /// </summary>
    private void SetWide(bool value)
    {
        if (value == wide)
        {
            return;
        }
        wide = value;
        if (rail != null)
        {
            rail.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        }
        if (bottomBar != null)
        {
            bottomBar.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        }
        if (screen != null)
        {
            BuildAppBar();
        }
    }

    /// <summary>
    /// Tears down and rebuilds the whole window tree with the current theme, palette, direction and
    /// language. The route and scroll offset are kept when the route survives.
    /// </summary>
    private void BuildChrome()
    {
        // Captured before teardown. An empty route when there is no screen means the restore check
        // below only matches a real previous route.
        var retainedRoute = screen == null ? "" : Nav.Current;
        var retainedScroller = screen == null ? null : FindPage(host.Children.FirstOrDefault());
        double? retainedOffset = retainedScroller?.VerticalOffset;
        // The old screen gets Leave before it is discarded, as Render also does.
        screen?.Leave();
        screen = null;
        root.Children.Clear();
        root = new Grid();
        Hook(root);
        root.RequestedTheme = Store.Theme switch
        {
            "dark" => ElementTheme.Dark,
            "light" => ElementTheme.Light,
            _ => ElementTheme.Default,
        };
        // Theme.P and Kit.Rtl are set before any element is built, because Rail, BottomBar, the
        // app bar and the screens all read them while constructing.
        builtDark = Dark();
        Theme.P = builtDark == true ? Palette.DarkPalette : Palette.Light;
        Kit.Rtl = Languages.IsRtl(Model.Locale);
        var titleBar = AppWindow.TitleBar;
        // The caption buttons are not part of the element tree, so they are coloured from the
        // palette by hand.
        titleBar.ButtonForegroundColor = Theme.P.Text;
        titleBar.ButtonHoverForegroundColor = Theme.P.Text;
        titleBar.ButtonHoverBackgroundColor = Theme.P.Ink100;
        titleBar.ButtonPressedBackgroundColor = Theme.P.Ink200;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveForegroundColor = Theme.P.Muted;
        root.FlowDirection = Kit.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        root.Language = Model.Locale;
        root.Background = Theme.B(Theme.P.Paper);
        root.ColumnDefinitions.Clear();
        // Column 0 sizes to the rail. Column 1 takes everything else.
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Rail and BottomBar both register items here, so the list is cleared and refilled with
        // only the new elements.
        navItems.Clear();

        rail = Rail();
        root.Children.Add(rail);
        var middle = new Grid();
        // Rows from top to bottom: app bar, screen host taking the rest, mini player, then bottom
        // bar.
        middle.RowDefinitions.Add(new() { Height = GridLength.Auto });
        middle.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        middle.RowDefinitions.Add(new() { Height = GridLength.Auto });
        middle.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetColumn(middle, 1);
        root.Children.Add(middle);

        appBar = new Grid();
        middle.Children.Add(appBar);

        host = new Grid();
        Grid.SetRow(host, 1);
        middle.Children.Add(host);

        miniSlot = new Border();
        Grid.SetRow(miniSlot, 2);
        middle.Children.Add(miniSlot);

        bottomBar = BottomBar();
        Grid.SetRow(bottomBar, 3);
        middle.Children.Add(bottomBar);
        rail.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        bottomBar.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;

        overlay = new Grid();
        sheetLayer = new Grid();
        noticeLayer = new Grid { IsHitTestVisible = false };
        // The layers span both columns and are added last, so they stack above the content in the
        // order overlay, sheet, notices.
        foreach (var layer in new[] { overlay, sheetLayer, noticeLayer })
        {
            Grid.SetColumnSpan(layer, 2);
            root.Children.Add(layer);
        }
        overlay.IsHitTestVisible = false;
        celebrations = new(this, noticeLayer);
        // An open search or player sheet is dropped by a chrome rebuild. Its layer starts
        // collapsed.
        searchView = null;
        sheet = null;
        sheetLayer.Visibility = Visibility.Collapsed;
        Content = root;
        // Clearing the key forces RefreshMini to build a fresh mini player into the new slot.
        miniKey = null;
        RefreshMini();
        // Render creates a new screen for Nav.Current inside the new host.
        Render();
        if (retainedRoute == Nav.Current && retainedOffset is { } y && y > 0)
        {
            var page = FindPage(host.Children.FirstOrDefault());
            if (page != null)
            {
                // ChangeView settles after the new layout pass.
                void restore(object? s, object e)
                {
                    // The handler removes itself first, so the offset is applied on the first
                    // layout pass only.
                    page.LayoutUpdated -= restore;
                    page.ChangeView(null, y, null, true);
                }
                page.LayoutUpdated += restore;
            }
        }
    }

    /// <summary>
    /// An 80-wide column holding the home logo at the top and the tab items centred below, with
    /// 56-wide indicators. It is exposed to automation as the navigation landmark.
    /// </summary>
    private FrameworkElement Rail()
    {
        var home = Kit.Tap(new Border
        {
            Width = 40, Height = 40, CornerRadius = new(12), Background = Theme.B(Theme.P.Ink700),
            Child = Kit.LogoMark(26, Kit.White),
        }, () => Nav.SwitchTab("home"), S["ui.home"], radius: 12);
        home.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        home.Margin = new(0, 12, 0, 8);
        var column = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (route, icon, key) in Items)
        {
            column.Children.Add(NavItem(route, icon, S[key], 56));
        }
        var outer = new Grid
        {
            Width = 80,
            Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Line),
        };
        // The root grid mirrors under right-to-left, so the right edge stays the content side.
        outer.BorderThickness = new(0, 0, 0.5, 0);
        outer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        outer.Children.Add(home);
        Grid.SetRow(column, 1);
        outer.Children.Add(column);
        AutomationProperties.SetName(outer, S["a11y.mainNav"]);
        AutomationProperties.SetLandmarkType(outer, AutomationLandmarkType.Navigation);
        return outer;
    }

    /// <summary>
    /// One equal-width star column per tab, with 64-wide indicators. It is shown instead of the
    /// rail in narrow layout.
    /// </summary>
    private FrameworkElement BottomBar()
    {
        var grid = new Grid
        {
            Background = Theme.B(Theme.P.Card),
            BorderBrush = Theme.B(Theme.P.Line),
            BorderThickness = new(0, 0.5, 0, 0),
            Padding = new(0, 12, 0, 16),
        };
        for (var i = 0; i < Items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var (route, icon, key) = Items[i];
            var box = NavItem(route, icon, S[key], 64);
            Grid.SetColumn(box, i);
            grid.Children.Add(box);
        }
        AutomationProperties.SetName(grid, S["a11y.mainNav"]);
        return grid;
    }

    /// <summary>
    /// Each NavItem call adds one entry here. Since the rail and the bottom bar are both built,
    /// every route appears twice, and SyncNavigation updates both copies.
    /// </summary>
    private readonly List<(string Route, Border Indicator, FontIcon Icon, TextBlock Label)> navItems = [];

    /// <summary>One tap target with a capsule indicator behind its icon and a hover tint on
    /// unselected tabs.</summary>
    private FrameworkElement NavItem(string route, string icon, string label, double indicatorWidth)
    {
        var glyph = Kit.Icon(icon, 24, Theme.P.Muted);
        var indicator = new Border
        {
            Width = indicatorWidth, Height = 32, CornerRadius = new(16), Child = glyph,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        };
        var labelView = Kit.Text(label, Ty.LabelM, Theme.P.Muted, 1, TextAlignment.Center, 2, 11);
        labelView.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        // Registered here so SyncNavigation can recolour the item when the tab changes.
        navItems.Add((route, indicator, glyph, labelView));
        var box = Kit.Tap(Kit.Col(4,
            indicator,
            labelView), () => Nav.SwitchTab(route), label, padding: new(0, 4, 0, 4));
        // The button's own hover and press fills are made transparent, so only the capsule
        // indicator shows state.
        box.Resources["ButtonBackgroundPointerOver"] = Theme.Transparent;
        box.Resources["ButtonBackgroundPressed"] = Theme.Transparent;
        box.PointerEntered += (_, _) =>
        {
            // The hover tint applies only to unselected tabs. The selected tab keeps the solid
            // Ink700 fill from SyncNavigation.
            if (Nav.Tab != route)
            {
                indicator.Background = Theme.B(Kit.Alpha(Theme.P.Ink500, 0.10));
            }
        };
        box.PointerExited += (_, _) =>
        {
            if (Nav.Tab != route)
            {
                indicator.Background = Theme.Transparent;
            }
        };
        return box;
    }

    /// <summary>Colours each navigation item by whether its tab is selected.</summary>
    private void SyncNavigation()
    {
        foreach (var (route, indicator, glyph, label) in navItems)
        {
            // Both the rail copy and the bottom-bar copy of a route take the same state.
            var selected = Nav.Tab == route;
            indicator.Background = selected ? Theme.B(Theme.P.Ink700) : Theme.Transparent;
            glyph.Foreground = Theme.B(selected ? Kit.White : Theme.P.Muted);
            label.Foreground = Theme.B(selected ? Theme.P.Text : Theme.P.Muted);
        }
    }

    /// <summary>
    /// Lays out the app bar as a list of cells in visual order, then gives each one its own grid
    /// column.
    /// </summary>
    private void BuildAppBar()
    {
        appBar!.Children.Clear();
        appBar.ColumnDefinitions.Clear();
        appBar.Height = 64;
        appBar.Background = Theme.B(Theme.P.Paper);

        var cells = new List<(UIElement Element, GridLength Width)>();
        // Reserves room for the caption buttons. RightInset is converted to view pixels and kept
        // at 138 or more; for example, an inset of 207 at scale 1.5 gives 138.
        var inset = new Border { Width = Math.Max(AppWindow.TitleBar.RightInset / Scale(), 138) };
        if (Kit.Rtl)
        {
            // Under Rtl the inset is the first cell; otherwise it is the last cell.
            cells.Add((inset, GridLength.Auto));
        }
        // The back button appears only off the root of a tab.
        if (!Nav.IsRoot)
        {
            cells.Add((Kit.Margin(Kit.IconButton(Ic.ArrowBack, S["app.back"], () => Nav.Back(),
                Theme.P.Text, 24), 4, 0, 0, 0), GridLength.Auto));
        }
        // The small logo appears only at a root in narrow layout, when the rail and its logo are
        // hidden.
        var title = Kit.Row(8,
            Nav.IsRoot && !wide
                ? new Border
                {
                    Width = 32, Height = 32, CornerRadius = new(10), Background = Theme.B(Theme.P.Ink700),
                    Child = Kit.LogoMark(21, Kit.White),
                }
                : null,
            Kit.Text("QuameRex", Ty.TitleL, Theme.P.Text, maxLines: 1));
        var brand = Kit.Tap(title, () => Nav.SwitchTab("home"), S["ui.home"],
            radius: 12, padding: new(8, 6, 10, 6));
        // The back chip is hidden at root; let the logo lead with a small inset.
        brand.Margin = new(Nav.IsRoot ? 8 : 0, 0, 0, 0);
        brand.HorizontalAlignment = HorizontalAlignment.Left;
        cells.Add((brand, GridLength.Auto));

        // The star-width transparent cell is the only area given to SetTitleBar, so it alone drags
        // the window.
        var dragRegion = new Border { Background = Theme.Transparent };
        cells.Add((dragRegion, new(1, GridUnitType.Star)));
        // Trailing cells are the streak chip (which may be absent), search and the more menu.
        var trailing = Kit.Row(0,
            StreakChip(),
            Kit.IconButton(Ic.Search, S["ui.search"], OpenSearch, Theme.P.Text, 24),
            MoreMenu());
        cells.Add((trailing, GridLength.Auto));
        if (!Kit.Rtl)
        {
            cells.Add((inset, GridLength.Auto));
        }
        for (var i = 0; i < cells.Count; i++)
        {
            appBar.ColumnDefinitions.Add(new() { Width = cells[i].Width });
            Grid.SetColumn((FrameworkElement)cells[i].Element, i);
            if (cells[i].Element is FrameworkElement f)
            {
                f.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            }
            appBar.Children.Add(cells[i].Element);
        }
        dragRegion.VerticalAlignment = VerticalAlignment.Stretch;
        inset.VerticalAlignment = VerticalAlignment.Stretch;
        try
        {
            SetTitleBar(dragRegion);
        }
        catch (Exception error)
        {
            App.Log(error);
        }
    }

    /// <summary>The streak chip: tapping it opens the journey.</summary>
    private UIElement? StreakChip()
    {
        var progress = Store.Progress;
        var streak = ProgressRules.Streak(progress);
        // Hidden for a fresh profile: a zero streak together with zero XP.
        if (streak == 0 && progress.Xp == 0)
        {
            return null;
        }
        var today = ProgressRules.Key();
        // Active means today's day record exists and is marked active. Activity switches the flame
        // to orange and the chip to gold.
        var active = progress.Days.TryGetValue(today, out var day) && day.Active;
        var chip = Kit.Tap(Kit.Row(3,
            Motion.Flame(Kit.Icon(Ic.Flame, 16, active ? Tones.Fg(Tone.Orange) : Tones.Fg(Tone.Slate), true), active),
            Kit.Text(streak.ToString(), Ty.LabelM, active ? Theme.P.Gold600 : Theme.P.Muted, maxLines: 1)),
            () => Nav.Open("library/journey"),
            S["play.streakLabel"] + " · " + S.Get("play.streak", ("count", streak)),
            active ? Theme.P.Gold100 : Theme.P.Card,
            padding: new(10, 5, 10, 5));
        chip.BorderThickness = new(1);
        chip.BorderBrush = Theme.B(active ? Theme.P.Gold400 : Theme.P.Line);
        chip.Resources["ButtonBorderBrush"] = chip.BorderBrush;
        chip.Resources["ButtonBorderBrushPointerOver"] = Theme.B(active ? Theme.P.Gold600 : Theme.P.Ink300);
        chip.Margin = new(0, 0, 2, 0);
        Kit.Capsule(chip);
        return chip;
    }

    /// <summary>
    /// Builds the overflow menu of secondary routes, the language dialog and static pages.
    /// </summary>
    private UIElement MoreMenu()
    {
        MenuFlyoutItem Item(string key, string icon, Action action)
        {
            var item = new MenuFlyoutItem { Text = S[key] };
            item.Icon = new FontIcon { Glyph = icon, FontFamily = Theme.IconsFilled, Foreground = Theme.B(Theme.P.Ink500) };
            item.FontFamily = Theme.UiFont;
            item.Click += (_, _) => action();
            return item;
        }
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        flyout.Items.Add(Item("nav.hifdh", Ic.Spa, () => Nav.Go("hifdh")));
        flyout.Items.Add(Item("ui.radio", Ic.Radio, () => Nav.Go("radio")));
        flyout.Items.Add(Item("ui.learn", Ic.School, () => Nav.Go("learn")));
        flyout.Items.Add(Item("ui.language", Ic.Language, () => Overlays.LanguageDialog(this)));
        flyout.Items.Add(Item("app.settings", Ic.Settings, () => Nav.Go("settings")));
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(Item("ui.about", Ic.Info, () => Nav.Go("page/about")));
        flyout.Items.Add(Item("ui.sources", Ic.Source, () => Nav.Go("page/sources")));
        flyout.Items.Add(Item("ui.contact", Ic.Mail, () => Nav.Go("page/contact")));
        flyout.Items.Add(Item("ui.privacy", Ic.Policy, () => Nav.Go("page/privacy")));
        flyout.Items.Add(Item("ui.report", Ic.ReportProblem, () => Nav.Go("report")));
        // The click action is empty because the attached Flyout opens on click by itself.
        var button = Kit.IconButton(Ic.MoreVert, S["a11y.menu"], () => { }, Theme.P.Text, 24);
        button.Flyout = flyout;
        button.Margin = new(0, 0, 4, 0);
        return button;
    }

    /// <summary>
    /// Splits the route on '/' and picks the screen from the first segment; unknown segments give
    /// the home screen. For example, "surah/2/255" gives surah 2 at ayah 255; "surah/200" is
    /// clamped to 114; "surah/x" gives 1; "reciter" with no id gives 0; "article/a/b" passes "a/b".
    /// </summary>
    private Screen Create(string route)
    {
        var parts = route.Split('/');
        return parts[0] switch
        {
            "home" => new HomeScreen(this),
            "surahs" => new SurahsScreen(this, hifdh: false),
            "hifdh" => new SurahsScreen(this, hifdh: true),
            "surah" => new SurahScreen(this,
                Math.Clamp(parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 1, 1, 114),
                parts.Length > 2 && int.TryParse(parts[2], out var a) ? a : null),
            "mushaf" => new MushafScreen(this, parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : null),
            "reciters" => new RecitersScreen(this),
            "reciter" => new ReciterScreen(this, parts.Length > 1 && int.TryParse(parts[1], out var r) ? r : 0),
            "radio" => new RadioScreen(this),
            "learn" => new LearnScreen(this),
            "article" => new ArticleScreen(this, string.Join('/', parts.Skip(1))),
            "library" => new LibraryScreen(this, parts.Length > 1 ? parts[1] : "journey"),
            "playlist" => new PlaylistScreen(this, parts.Length > 1 ? parts[1] : ""),
            "settings" => new SettingsScreen(this),
            "page" => new StaticScreen(this, parts.Length > 1 ? parts[1] : "about"),
            "report" => new ReportScreen(this),
            _ => new HomeScreen(this),
        };
    }

    /// <summary>
    /// Replaces the current screen with a new one for Nav.Current. Any queued rebuild is cancelled,
    /// since the new screen supersedes it.
    /// </summary>
    private void Render()
    {
        screen?.Leave();
        screenPending = false;
        screen = Create(Nav.Current);
        // The app bar is rebuilt per route because the back button and logo depend on Nav.IsRoot.
        BuildAppBar();
        SyncNavigation();
        Kit.Animate = true;
        UIElement content;
        try
        {
            // A failing Build is logged, and an error empty state is shown in place of the screen.
            content = screen.Build();
        }
        catch (Exception error)
        {
            App.Log(error);
            content = Kit.EmptyState(S["app.error"], Ic.ErrorOutline);
        }
        Show(content, fade: true);
    }

    /// <summary>
    /// Wraps content in a column capped at the screen's MaxWidth, or 760 when it gives none. Full
    /// renders fade in over 220 ms unless reduced motion is on.
    /// </summary>
    private void Show(UIElement content, bool fade)
    {
        host.Children.Clear();
        var column = new Grid
        {
            MaxWidth = screen?.MaxWidth ?? 760,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        column.Children.Add(content);
        host.Children.Add(column);
        if (fade && !Motion.Reduced)
        {
            column.Opacity = 0;
            var storyboard = new Storyboard();
            var animation = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(220) };
            Storyboard.SetTarget(animation, column);
            Storyboard.SetTargetProperty(animation, "Opacity");
            storyboard.Children.Add(animation);
            // Pins the opacity at 1 once the animation finishes.
            storyboard.Completed += (_, _) => column.Opacity = 1;
            storyboard.Begin();
        }
    }

    /// <summary>Finds a screen's page scroller (tagged "page") through at most six levels of
    /// wrapping panels and borders.</summary>
    private static ScrollViewer? FindPage(DependencyObject? e, int depth = 0)
    {
        if (e == null || depth > 6)
        {
            return null;
        }
        if (e is ScrollViewer sv && sv.Tag is string t && t == "page")
        {
            return sv;
        }
        if (e is Panel p)
        {
            foreach (var c in p.Children)
            {
                if (FindPage(c, depth + 1) is { } r)
                {
                    return r;
                }
            }
        }
        // Only panels and borders are descended into. Any other element ends the search on that
        // branch.
        return e is Border b ? FindPage(b.Child, depth + 1) : null;
    }

    /// <summary>Rebuilds the current screen in place, without the fade, keeping its scroll offset.</summary>
    private void Rebuild()
    {
        if (screen == null)
        {
            return;
        }
        var retainedScroller = FindPage(host.Children.FirstOrDefault());
        var retainedOffset = retainedScroller?.VerticalOffset;
        // In-place rebuilds turn off Kit animations. The finally block turns them back on even
        // when Build fails.
        Kit.Animate = false;
        UIElement content;
        try
        {
            content = screen.Build();
        }
        catch (Exception error)
        {
            // On failure the old content stays on screen.
            App.Log(error);
            return;
        }
        finally
        {
            Kit.Animate = true;
        }
        Show(content, fade: false);
        if (retainedOffset is { } y && y > 0)
        {
            if (FindPage(content) is { } page)
            {
                void restore(object? s, object e)
                {
                    page.LayoutUpdated -= restore;
                    page.ChangeView(null, y, null, true);
                }
                page.LayoutUpdated += restore;
            }
        }
    }

    /// <summary>
    /// Re-queues itself when raised off the UI thread.
    /// </summary>
    private void OnStore(Changes changes)
    {
        if (!Queue.HasThreadAccess)
        {
            Queue.TryEnqueue(() => OnStore(changes));
            return;
        }
        // Because && binds tighter than ||, this reads as Theme, or else Language together with a
        // direction flip or a root language mismatch. For example, en to fr keeps the direction
        // but changes the language, so the chrome is rebuilt.
        if (changes.HasFlag(Changes.Theme) ||
            changes.HasFlag(Changes.Language) && (Languages.IsRtl(Model.Locale) != Kit.Rtl ||
                root.Language != Model.Locale))
        {
            InvalidateChrome();
            // Returns here because the chrome rebuild already rebuilds the screen and sheet.
            return;
        }
        if (changes.HasFlag(Changes.Language) && screen != null)
        {
            // The content language shows in the app bar, so rebuild it.
            BuildAppBar();
        }
        // Other changes are passed to the screen and the open sheet to handle themselves.
        screen?.OnStore(changes);
        sheet?.OnStore(changes);
    }

    /// <summary>
    /// Fans player state out to the mini player, sheet, screen and OS media controls. The screen is
    /// kept awake only while recitation is running on an ayah with the KeepScreenOn setting on.
    /// </summary>
    private void OnPlayer(PlayerState state)
    {
        RefreshMini();
        sheet?.Update(state);
        screen?.OnPlayer(state);
        Audio.Describe(state.Media == null ? null : MediaCatalog.Resolve(state.Media, Model.Locale), state);
        Awake.Set(state.Running && state.Ayah != null && Store.Study.KeepScreenOn);
    }

    /// <summary>
    /// Encodes media id, running flag, phase and queue length, so only those changes rebuild the
    /// mini player.
    /// </summary>
    private string? miniKey;

    private void RefreshMini()
    {
        // Only structural changes rebuild the mini player; ticks use Tick().
        var state = Model.Player.State;
        // Pausing flips Running and changes the key, so the mini player is rebuilt. A position
        // change leaves the key equal and is handled by Tick instead.
        var key = state.Media == null ? null : $"{state.Media.Id}|{state.Running}|{state.Phase}|{state.Queue.Count}";
        // Also rebuilds when the slot's occupancy disagrees with whether media exists, even if the
        // key is unchanged.
        if (key == miniKey && (miniSlot!.Child != null) == (state.Media != null))
        {
            return;
        }
        miniKey = key;
        if (state.Media == null)
        {
            miniSlot!.Child = null;
            mini = null;
            // Losing the media also closes the full player sheet.
            if (sheet != null)
            {
                ClosePlayer();
            }
            return;
        }
        // The rise animation plays only when the mini player first appears, not on every rebuild.
        var entering = miniSlot.Child == null;
        mini = new(this);
        miniSlot.Child = mini.Build(state);
        if (entering)
        {
            Motion.Rise((FrameworkElement)miniSlot.Child, 0);
        }
    }

    /// <remarks>Fires on the UI thread every 250 ms.</remarks>
    private void Tick()
    {
        var state = Model.Player.State;
        if (state.Media == null)
        {
            return;
        }
        mini?.Tick();
        sheet?.Tick();
        screen?.OnTick();
        ticks++;
        if (ticks % 16 == 0)
        {
            Audio.Describe(MediaCatalog.Resolve(state.Media, Model.Locale), state);
        }
        if (ticks % 40 == 0 && state.Playing)
        {
            Model.Player.SavePosition();
        }
    }

    private void OnDownloads()
    {
        // The sheet is told with no change flags. Screens only react when they declare
        // WatchesDownloads.
        sheet?.OnStore(Changes.None);
        var s = screen;
        if (s == null || !s.WatchesDownloads)
        {
            return;
        }
        // Per-file Done/Failed arrives bunched; coalesce to about one rebuild a second,
        // always eventually: the final snapshot must never be the one that is lost.
        var now = DateTime.UtcNow;
        if (now - lastDownloadsRebuild < TimeSpan.FromSeconds(1))
        {
            // The delayed invalidation re-checks that the screen is still current. Invalidate's
            // pending flag then merges it with any other queued rebuild.
            Queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
            {
                await Task.Delay(1000);
                if (ReferenceEquals(screen, s))
                {
                    Invalidate(s);
                }
            });
            return;
        }
        lastDownloadsRebuild = now;
        Invalidate(s);
    }

    /// <remarks>Media keys and the OS transport controls arrive here on the UI thread.</remarks>
    private void OnMediaButton(SystemMediaTransportControlsButton button)
    {
        var player = Model.Player;
        switch (button)
        {
            case SystemMediaTransportControlsButton.Play when !player.State.Running:
                player.Toggle();
                break;
            case SystemMediaTransportControlsButton.Pause when player.State.Running:
                player.Toggle();
                break;
            case SystemMediaTransportControlsButton.Next: player.Next(); break;
            case SystemMediaTransportControlsButton.Previous: player.Previous(); break;
            case SystemMediaTransportControlsButton.Stop: player.Pause(); break;
            case SystemMediaTransportControlsButton.FastForward: player.SeekBy(10_000); break;
            case SystemMediaTransportControlsButton.Rewind: player.SeekBy(-10_000); break;
        }
    }

    /// <summary>
    /// Runs every minute: resumes downloads, then posts the reminder during the configured local
    /// hour. A negative ReminderHour turns the reminder off.
    /// </summary>
    private void Housekeeping()
    {
        Model.Downloads.Resume();
        var hour = Store.Study.ReminderHour;
        if (hour < 0 || DateTime.Now.Hour != hour)
        {
            return;
        }
        // The marker file holds the day key of the last reminder. Within the matching hour the
        // timer fires about 60 times, but the reminder is shown once per day.
        var marker = Path.Combine(App.DataFolder, "reminder.txt");
        var today = ProgressRules.Key();
        try
        {
            if (File.Exists(marker) && File.ReadAllText(marker) == today)
            {
                return;
            }
            // The marker is written before showing, so a failed Show is not retried that day.
            File.WriteAllText(marker, today);
            var note = new AppNotificationBuilder()
                .AddText(S["app.reminderTitle"])
                .AddText(S["app.reminderText"])
                .BuildNotification();
            AppNotificationManager.Default.Show(note);
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    /// <summary>
    /// Closes any sheet first, since the sheet layer holds one overlay at a time. Picking a result
    /// closes search, then navigates.
    /// </summary>
    public void OpenSearch()
    {
        CloseOverlays();
        searchView = new(this, route =>
        {
            CloseSearch();
            Nav.Open(route);
        }, CloseSearch);
        sheetLayer.Children.Add(searchView.Build());
        sheetLayer.Visibility = Visibility.Visible;
    }

    private void CloseSearch()
    {
        searchView = null;
        sheetLayer.Children.Clear();
        sheetLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing without loaded media.
    /// </summary>
    public void OpenPlayer()
    {
        if (Model.Player.State.Media == null)
        {
            return;
        }
        CloseOverlays();
        sheet = new(this, ClosePlayer);
        sheetLayer.Children.Add(sheet.Build());
        sheetLayer.Visibility = Visibility.Visible;
    }

    public void ClosePlayer()
    {
        sheet = null;
        sheetLayer.Children.Clear();
        sheetLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns whether anything was open. Escape and the back gestures use this to consume input
    /// only when they closed something.
    /// </summary>
    private bool CloseOverlays()
    {
        if (sheetLayer.Visibility != Visibility.Visible)
        {
            return false;
        }
        sheet = null;
        searchView = null;
        sheetLayer.Children.Clear();
        sheetLayer.Visibility = Visibility.Collapsed;
        return true;
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        var control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        var alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
        var focused = root.XamlRoot == null ? null : FocusManager.GetFocusedElement(root.XamlRoot);
        // When a text-entry control has focus, Ctrl+arrows and Space are left to that control.
        var typing = focused is TextBox or AutoSuggestBox or ComboBox or PasswordBox or RichEditBox;
        switch (e.Key)
        {
            // Escape is ignored while a dialog is open and is left to the dialog.
            case VirtualKey.Escape when !dialogOpen:
                e.Handled = CloseOverlays();
                break;
            case VirtualKey.F when control:
                OpenSearch();
                e.Handled = true;
                break;
            case VirtualKey.F11:
                AppWindow.SetPresenter(AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
                    ? AppWindowPresenterKind.Overlapped
                    : AppWindowPresenterKind.FullScreen);
                e.Handled = true;
                break;
            // Back first closes an overlay, otherwise navigates back. The key stays unhandled when
            // neither applies.
            case VirtualKey.Left when alt:
            case VirtualKey.GoBack:
                e.Handled = CloseOverlays() || Nav.Back();
                break;
            case VirtualKey.Left when control && !typing:
            case VirtualKey.Right when control && !typing:
                {
                    // Under Rtl the arrow meaning is mirrored: Right XOR Rtl, so Left steps
                    // forward in a right-to-left layout.
                    var forward = e.Key == VirtualKey.Right ^ Kit.Rtl;
                    // The screen gets the first chance to step. If it declines, the player moves
                    // to the next or previous item.
                    if (!(screen?.Step(forward ? 1 : -1) ?? false))
                    {
                        if (forward)
                        {
                            Model.Player.Next();
                        }
                        else
                        {
                            Model.Player.Previous();
                        }
                    }
                    e.Handled = true;
                    break;
                }
            // Space toggles playback only with media loaded, and not when focus is on a control
            // that Space already activates.
            case VirtualKey.Space when !typing
                && focused is not ButtonBase
                and not ToggleSwitch
                and not Slider
                && Model.Player.State.Media != null:
                Model.Player.Toggle();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The mouse back button (XButton1) behaves like the back key.
    /// </summary>
    private void OnPointer(object sender, PointerRoutedEventArgs e)
    {
        if (e.GetCurrentPoint(root).Properties.IsXButton1Pressed)
        {
            e.Handled = CloseOverlays() || Nav.Back();
        }
    }

    /// <summary>
    /// Shows one snackbar at a time: earlier ones tagged "snackbar" are removed first. Each bar
    /// removes itself after 3.5 s. If the bar was already replaced, that removal finds nothing.
    /// </summary>
    public void Notify(string text)
    {
        foreach (var old in noticeLayer.Children.OfType<Border>().Where(b => (string)b.Tag == "snackbar").ToList())
        {
            noticeLayer.Children.Remove(old);
        }
        var bar = new Border
        {
            Tag = "snackbar", Background = Theme.B(Theme.P.Dark ? Theme.P.Ink800 : Windows.UI.Color.FromArgb(255, 43, 51, 48)),
            CornerRadius = new(6), Padding = new(16, 14, 16, 14),
            MaxWidth = 560, MinWidth = 280, Margin = new(16, 0, 16, 96),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = Kit.Text(text, Ty.BodyM,
                Theme.P.Dark ? Theme.P.Paper : Kit.White),
        };
        // Polite live setting lets screen readers announce the message without interrupting.
        AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Polite);
        noticeLayer.Children.Add(Motion.Rise(bar, 0));
        var timer = Queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(3.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => noticeLayer.Children.Remove(bar);
        timer.Start();
    }

    /// <summary>
    /// Builds a dialog themed like the card surface, with the root's theme and direction. Primary
    /// becomes the default button only when primary text is given; the empty text otherwise hides
    /// that button.
    /// </summary>
    public ContentDialog Dialog(string title, object content, string? primary = null, string? close = null)
    {
        var d = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = Kit.Text(title, Ty.HeadlineS),
            Content = content,
            PrimaryButtonText = primary ?? "",
            CloseButtonText = close ?? S["a11y.close"],
            DefaultButton = primary != null ? ContentDialogButton.Primary : ContentDialogButton.Close,
            RequestedTheme = root.ActualTheme,
            FlowDirection = root.FlowDirection,
            Background = Theme.B(Theme.P.Card),
            CornerRadius = new(28),
            FontFamily = Theme.UiFont,
        };
        // The dialog's top overlay and background both follow the card surface.
        d.Resources["ContentDialogTopOverlay"] = Theme.B(Theme.P.Card);
        d.Resources["ContentDialogBackground"] = Theme.B(Theme.P.Card);
        return d;
    }

    /// <summary>Shows one dialog at a time; a failure is logged and reads as no choice, and the
    /// open flag is always cleared afterwards.</summary>
    public async Task<ContentDialogResult> ShowDialog(ContentDialog dialog)
    {
        // A second dialog while one is open returns None immediately, as does a request before the
        // window has a XamlRoot.
        if (dialogOpen || root.XamlRoot == null)
        {
            return ContentDialogResult.None;
        }
        dialogOpen = true;
        try
        {
            // XamlRoot is set again in case the dialog was built before the root changed.
            dialog.XamlRoot = root.XamlRoot;
            return await dialog.ShowAsync();
        }
        catch (Exception e)
        {
            App.Log(e);
            return ContentDialogResult.None;
        }
        finally
        {
            dialogOpen = false;
        }
    }

    /// <remarks>First-run language choice; the person counts as onboarded whether or not they
    /// pick one.</remarks>
    private async Task Welcome()
    {
        var chosen = Model.Locale;
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 380 };
        foreach (var code in Languages.Codes)
        {
            list.Items.Add(Languages.Names[code]);
        }
        // Preselects the current locale. An unknown locale gives index -1, which means no
        // selection.
        list.SelectedIndex = Languages.Codes.ToList().IndexOf(chosen);
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
            {
                chosen = Languages.Codes[list.SelectedIndex];
            }
        };
        var content = Kit.Col(14, Kit.Text(S["hero.text"], Ty.BodyM, Theme.P.Muted), list);
        await ShowDialog(Dialog(S["hero.title"], content, S["ui.start"], S["app.skip"]));
        // The chosen language is saved and onboarding completed whatever button closed the dialog.
        // If no row was picked, the current locale is kept.
        Store.UpdateStudy(s => s with { Language = chosen, Onboarded = true });
    }

    /// <summary>
    /// A malformed URL throws UriFormatException and is ignored. The launch itself is not awaited.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            _ = Windows.System.Launcher.LaunchUriAsync(new(url));
        }
        catch (UriFormatException)
        {
        }
    }

    public void Share(string text, string? title = null)
    {
        try
        {
            var manager = DataTransferManagerInterop.GetForWindow(Handle);
            // The manager is shared per window, so handlers wired on earlier clicks must not
            // survive or replay the last share.
            void request(DataTransferManager s, DataRequestedEventArgs e)
            {
                s.DataRequested -= request;
                e.Request.Data.Properties.Title = title ?? "QuameRex";
                e.Request.Data.SetText(text);
            }
            manager.DataRequested += request;
            DataTransferManagerInterop.ShowShareUIForWindow(Handle);
        }
        catch (Exception)
        {
            // If sharing fails, the text is copied to the clipboard instead.
            Copy(text);
        }
    }

    /// <summary>
    /// Puts the text on the clipboard and confirms with a snackbar.
    /// </summary>
    public void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        Notify(S["ui.copied"]);
    }

    /// <summary>
    /// The root's current laid-out size, for screens that size content to the window.
    /// </summary>
    public double ContentWidth => root.ActualWidth;
    public double ContentHeight => root.ActualHeight;
}
