/*
 * Plays one audio source at a time through a MediaPlayer and mirrors it to the system media
 * transport controls. Player and session events arrive off the UI thread, so each handler re-posts
 * to the dispatcher queue, and Ended, Failed, StateChanged and ButtonPressed all fire on the UI
 * thread. Open stores a start position that MediaOpened applies, and Seek writes to that same slot
 * until the media has opened. Open and Stop both bump a generation counter, which drops Ended or
 * Failed events raised by a source that has since been replaced or stopped. Describe pushes
 * metadata, status, button availability and the timeline to the controls.
 */
using Microsoft.UI.Dispatching;
using QuameRex.Core;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace QuameRex.App.Services;

/// <summary>MediaPlayer backend in the media audio category, with SMTC controls for system
/// transport buttons + flyout/lock-screen metadata.</summary>
public sealed class WindowsAudioOutput : IAudioOutput, IDisposable
{
    public event Action? Ended, Failed, StateChanged;
    /// <summary>SMTC transport button (system flyout / media keys) on the UI thread.</summary>
    public event Action<SystemMediaTransportControlsButton>? ButtonPressed;

    private readonly MediaPlayer player = new()
    {
        AudioCategory = MediaPlayerAudioCategory.Media,
        AutoPlay = false,
    };

    private readonly DispatcherQueue ui;
    private readonly SystemMediaTransportControls controls;
    /// <summary>
    /// Start or seek position in ms held until the media opens; 0 means none. PositionMs reports it
    /// before opening.
    /// </summary>
    private long pendingStart;
    private bool opened;
    /// <summary>
    /// Compared against a value captured when Ended or Failed fires; any Open or Stop in between
    /// makes the two differ.
    /// </summary>
    private int generation;

    public WindowsAudioOutput(DispatcherQueue ui, string artwork)
    {
        this.ui = ui;
        // With the command manager off, the controls are driven by hand here: their status,
        // buttons and metadata are set explicitly.
        player.CommandManager.IsEnabled = false;
        controls = player.SystemMediaTransportControls;
        controls.IsEnabled = true;
        controls.IsPlayEnabled = controls.IsPauseEnabled = controls.IsNextEnabled =
        controls.IsPreviousEnabled = controls.IsStopEnabled = true;
        // The button event is raised off the UI thread, so it is re-posted through the dispatcher
        // queue.
        controls.ButtonPressed += (_, e) => ui.TryEnqueue(() => ButtonPressed?.Invoke(e.Button));
        controls.DisplayUpdater.Type = MediaPlaybackType.Music;
        // If the artwork file is missing, no thumbnail is set.
        if (File.Exists(artwork)) controls.DisplayUpdater.Thumbnail =
            RandomAccessStreamReference.CreateFromUri(new Uri(artwork));

        player.MediaOpened += (_, _) => ui.TryEnqueue(() =>
        {
            opened = true;
            // Only positive values are applied, so a pending 0 or a negative value stored by Seek
            // starts from the beginning.
            if (pendingStart > 0) player.PlaybackSession.Position = TimeSpan.FromMilliseconds(pendingStart);
            pendingStart = 0;
            StateChanged?.Invoke();
        });
        // Example: Ended fires while generation is 4, then Open makes it 5 before the queued
        // action runs, so Ended is not raised. MediaOpened has no such check.
        player.MediaEnded += (_, _) => { var g = generation; ui.TryEnqueue(() => { if (g == generation) Ended?.Invoke(); }); };
        player.MediaFailed += (_, _) => { var g = generation; ui.TryEnqueue(() => { if (g == generation) Failed?.Invoke(); }); };
        player.PlaybackSession.PlaybackStateChanged += (_, _) => ui.TryEnqueue(() => StateChanged?.Invoke());
        player.PlaybackSession.BufferingStarted += (_, _) => ui.TryEnqueue(() => StateChanged?.Invoke());
        player.PlaybackSession.BufferingEnded += (_, _) => ui.TryEnqueue(() => StateChanged?.Invoke());
    }

    public void Open(string source, long startMs)
    {
        // The generation is bumped before Source changes, so late events from the old source are
        // already stale.
        generation++;
        opened = false;
        pendingStart = startMs;
        // Remote https URLs stream directly; anything else is taken as a local file path.
        var uri = source.StartsWith("https://", StringComparison.Ordinal)
            ? new Uri(source)
            : new Uri(Path.GetFullPath(source));
        player.Source = MediaSource.CreateFromUri(uri);
    }

    public void Play() => player.Play();
    public void Pause() => player.Pause();
    public void Stop()
    {
        // Bumping the generation drops any Ended or Failed already queued for the source being
        // cleared.
        generation++;
        player.Pause();
        player.Source = null;
        opened = false;
        // Stopped must clear the system media overlay, not just pause the transport.
        controls.PlaybackStatus = MediaPlaybackStatus.Stopped;
        controls.DisplayUpdater.ClearAll();
        controls.DisplayUpdater.Update();
    }

    public void Seek(long positionMs)
    {
        // Once opened, negative values clamp to 0; before that the raw value is stored and
        // MediaOpened ignores it unless it is positive.
        if (opened) player.PlaybackSession.Position = TimeSpan.FromMilliseconds(Math.Max(positionMs, 0));
        else pendingStart = positionMs;
    }

    public float Speed { get => (float)player.PlaybackSession.PlaybackRate; set => player.PlaybackSession.PlaybackRate = value; }
    /// <summary>
    /// Before opening, PositionMs reports the pending start and DurationMs reports 0.
    /// </summary>
    public long PositionMs => opened ? (long)player.PlaybackSession.Position.TotalMilliseconds : pendingStart;
    public long DurationMs => opened ? (long)player.PlaybackSession.NaturalDuration.TotalMilliseconds : 0;
    public bool IsPlaying => player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
    /// <summary>
    /// The Opening state counts as buffering too.
    /// </summary>
    public bool IsBuffering => player.PlaybackSession.PlaybackState is MediaPlaybackState.Buffering or MediaPlaybackState.Opening;
    /// <summary>Output volume 0-1 — the player's own, not the system mixer.</summary>
    public double Volume { get => player.Volume; set => player.Volume = Math.Clamp(value, 0, 1); }

    public void Describe(MediaInfo? info, PlayerState state)
    {
        // Null info only marks the controls Closed; the metadata from an earlier call stays in
        // place.
        if (info is null) { controls.PlaybackStatus = MediaPlaybackStatus.Closed; return; }
        var updater = controls.DisplayUpdater;
        updater.Type = MediaPlaybackType.Music;
        updater.MusicProperties.Title = info.Title;
        updater.MusicProperties.Artist = info.Artist;
        updater.MusicProperties.AlbumTitle = info.Album;
        updater.Update();
        controls.PlaybackStatus = state.Running ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
        // Example: Index 2 in a queue of 3 gives 3 < 3, false, so Next is enabled only when Repeat
        // is All. Previous is enabled whenever the queue is non-empty.
        controls.IsNextEnabled = state.Index + 1 < state.Queue.Count || state.Repeat == RepeatMode.All;
        controls.IsPreviousEnabled = state.Queue.Count > 0;
        // Built from PositionMs and DurationMs, so before the media opens the seek range is 0 to
        // 0.
        var timeline = new SystemMediaTransportControlsTimelineProperties
        {
            StartTime = TimeSpan.Zero,
            MinSeekTime = TimeSpan.Zero,
            Position = TimeSpan.FromMilliseconds(PositionMs),
            MaxSeekTime = TimeSpan.FromMilliseconds(DurationMs),
            EndTime = TimeSpan.FromMilliseconds(DurationMs),
        };
        controls.UpdateTimelineProperties(timeline);
    }

    public void Dispose() => player.Dispose();
}
