/*
 * Abstract base for the app's pages: a subclass builds its element tree in Build and declares
 * which store changes, player state or downloads it shows. The shell forwards store and player
 * events to OnStore and OnPlayer, whose defaults call Invalidate, asking the shell to rebuild this
 * screen. The helper properties all reach through the shell passed to the constructor.
 */
using Microsoft.UI.Xaml;
using QuameRex.Core;

namespace QuameRex.App.Ui;

/// <summary>
/// One screen of the app. A screen builds its element tree, and the shell passes on the change events.
/// A screen rebuilds only for the changes it watches.
/// </summary>
public abstract class Screen
{
    /// <summary>Build this screen's element tree.</summary>
    public abstract UIElement Build();

    protected Screen(Shell shell) => Shell = shell;

    protected Shell Shell { get; }
    /// <summary>
    /// These read Shell.Model anew on each access rather than caching it.
    /// </summary>
    protected AppModel App => Shell.Model;
    protected AppStore Store => Shell.Model.Store;
    protected PlayerEngine Player => Shell.Model.Player;
    protected Strings S => Shell.Model.Strings;
    protected string L => Shell.Model.Locale;
    protected Navigator Nav => Shell.Nav;

    // ---------------------------------------------------------------------------------------------
    // Strings: short helpers so Build bodies are not littered with S["..."].
    // ---------------------------------------------------------------------------------------------

    protected string T(string key) => S[key];

    /// <summary>
    /// The named pairs go to S.Get, e.g. T(key, ("count", 3)) fills the argument named "count" with
    /// 3.
    /// </summary>
    protected string T(string key, params (string Name, object Value)[] args) => S.Get(key, args);

    /// <summary>
    /// Count(key, 5) is the same as T(key, ("count", 5)).
    /// </summary>
    protected string Count(string key, int count)
        => S.Get(key, ("count", count));

    // ---------------------------------------------------------------------------------------------
    // Change awareness.
    // ---------------------------------------------------------------------------------------------

    // Default width cap; a screen may override it.
    public virtual double MaxWidth => 1200;

    /// <summary>
    /// The store changes this screen watches. A change outside this set does not rebuild the screen.
    /// </summary>
    public virtual Changes Watches => Changes.None;

    /// <summary>Whether this screen renders player state.</summary>
    public virtual bool WatchesPlayer => false;

    /// <summary>Whether this screen renders the download queue.</summary>
    public virtual bool WatchesDownloads => false;

    /// <summary>Schedule a rebuild of this screen through the shell.</summary>
    protected void Invalidate() => Shell.Invalidate(this);

    /// <summary>
    /// React to a Store change. The default rebuilds the screen when the watched set intersects the
    /// change, and otherwise does nothing.
    /// </summary>
    public virtual void OnStore(Changes changes)
    {
        // Changes are combined as bit flags, so any shared bit triggers a rebuild; with Watches
        // left at None this never rebuilds.
        if ((changes & Watches) != Changes.None) Invalidate();
    }

    // The last media, running flag and phase seen; a watching screen rebuilds only when one of them changed.
    private (string? media, bool running, Phase phase) last;

    /// <summary>React to a player state change; rebuilds a watching screen only when something it shows changed.</summary>
    public virtual void OnPlayer(PlayerState state)
    {
        // Only the media Id, running flag and phase are compared, so other state changes do not
        // rebuild, and a null Media gives a null Id.
        var now = (state.Media?.Id, state.Running, state.Phase);
        // On the first call, last holds default values, so a state matching them does not rebuild.
        if (WatchesPlayer && now != last) Invalidate();
        // This is updated even when the screen does not watch the player.
        last = now;
    }

    /// <summary>Called by the shell's timer; a screen with a countdown paints it here.</summary>
    public virtual void OnTick() { }

    /// <summary>Called just before navigating away, so a screen can release what it holds.</summary>
    public virtual void Leave() { }

    /// <summary>
    /// A global keyboard step (left/right arrow), for the screen that is showing. Returns whether the
    /// key did anything; the default does nothing.
    /// </summary>
    public virtual bool Step(int direction) => false;
}
