/*
 * Plays a queue of media id strings through an IAudioOutput and keeps a PlayerState snapshot for
 * the UI. Commands and output events change private fields, and then Publish rebuilds State and
 * raises Changed. Every track change goes through Load, which resolves the id, updates the store
 * through Transition and opens the source. OrderPosition and At convert between queue indices and
 * the shuffled play order. Hifdh plans build a queue of repeated verse ids. When a track ends,
 * OnEnded sends control through Gap, Advance and PlanEnded, and the pauses between verses run on
 * scheduler timers.
 */
namespace QuameRex.Core;

/// <summary>
/// The queue, navigation, repeat/shuffle modes and hifdh plans, built
/// over an <see cref="IAudioOutput"/>. Pure and headless: tests drive it
/// with the fakes, the UI drives it with the platform's output.
/// </summary>
public sealed class PlayerEngine
{
    private readonly IAudioOutput output;
    private readonly IScheduler scheduler;
    private readonly AppStore store;
    /// <summary>
    /// Load tries this local path first and uses the catalog URL only when this returns null.
    /// </summary>
    private readonly Func<Media, string> localFile;
    /// <summary>
    /// Read again at every catalog lookup, so a locale change applies from the next resolve.
    /// </summary>
    private readonly Func<string> locale;

    /// <summary>What the UI shows, recomputed on every change.</summary>
    public PlayerState State { get; private set; } = new();

    /// <summary>Fires once per <see cref="State"/> change.</summary>
    public event Action<PlayerState>? Changed;

    /// <summary>
    /// Holds media id strings; index always points into this list, never into order.
    /// </summary>
    private List<string> queue = [];
    private int index;
    /// <summary>
    /// The listener's intent, which is separate from output.IsPlaying; Publish uses it to tell
    /// buffering apart from paused.
    /// </summary>
    private bool playWhenReady;
    /// <summary>
    /// Set only when the queue ran out without a wrap; Toggle then restarts from the first track in
    /// play order.
    /// </summary>
    private bool ended;
    private RepeatMode repeat = RepeatMode.Off;
    private bool shuffle;
    /// <summary>
    /// Shuffle permutation of queue indices; it is used only while its count equals the queue
    /// count.
    /// </summary>
    private List<int> order = [];
    private float speed = 1f;
    private HifdhPlan? plan;
    /// <summary>
    /// One-based count of passes through a practice range.
    /// </summary>
    private int cycle = 1;
    /// <summary>
    /// Holds "", "gap" or "complete"; Publish maps it to a Phase.
    /// </summary>
    private string phase = "";
    /// <summary>
    /// True when the listener paused during a gap; the next Toggle calls Advance instead of
    /// resuming audio.
    /// </summary>
    private bool holding;
    private IDisposable? gapTimer;
    private IDisposable? sleepTimer;
    private int sleepMinutes;
    private DateTime? sleepEndsAt;
    private bool error;
    private string? currentId;
    private readonly Random random = new();
    private bool radioFallbackUsed;

    public PlayerEngine(
        IAudioOutput output, IScheduler scheduler, AppStore store,
        Func<Media, string> localFile, Func<string> locale)
    {
        this.output = output;
        this.scheduler = scheduler;
        this.store = store;
        this.localFile = localFile;
        this.locale = locale;
        output.Ended += OnEnded;
        output.Failed += OnFailed;
        output.StateChanged += Publish;
    }

    /// <summary>
    /// An empty queue, or a negative position from the output, reports 0.
    /// </summary>
    public long PositionMs => queue.Count == 0 ? 0 : Math.Max(output.PositionMs, 0);
    public long DurationMs => queue.Count == 0 ? 0 : Math.Max(output.DurationMs, 0);
    /// <summary>
    /// Example: a position of 30000 in a duration of 120000 gives 0.25; an unknown duration gives
    /// 0.
    /// </summary>
    public double Fraction => DurationMs <= 0 ? 0 : Math.Clamp((double)PositionMs / DurationMs, 0, 1);

    private void Publish()
    {
        Media? media = Media.Parse(currentId);
        // Buffering counts as playing only when the listener asked to play.
        bool waiting = output.IsBuffering && playWhenReady;
        bool playing = output.IsPlaying || waiting;
        // The order of precedence matters: an error hides everything, and a gap shows even though
        // the output is paused.
        Phase shown = error ? Phase.Error
            : phase == "gap" ? Phase.Gap
            : phase == "complete" ? Phase.Complete
            : waiting ? Phase.Buffering
            : output.IsPlaying ? Phase.Playing
            : queue.Count == 0 ? Phase.Idle : Phase.Paused;
        State = new PlayerState
        {
            Media = media,
            Playing = playing && !error,
            Phase = shown,
            Queue = queue, Index = index,
            Speed = speed, Repeat = repeat, Shuffle = shuffle,
            Plan = media is Media.Ayah ? plan : null,
            Cycle = cycle, Holding = holding,
            SleepMinutes = sleepMinutes, SleepEndsAt = sleepEndsAt, Error = error,
        };
        Changed?.Invoke(State);
    }

    private void SetPhase(string value)
    {
        phase = value;
        Publish();
    }

    // ─────────────────────────────── Playback core

    private void Load(int newIndex, long startMs, bool play)
    {
        // Out-of-range indices are ignored without publishing.
        if (newIndex < 0 || newIndex >= queue.Count) return;
        // Captured before currentId changes so Transition can tell a real track change from a
        // reload.
        string? previous = currentId;
        index = newIndex;
        currentId = queue[index];
        ended = false;
        error = false;
        // A loaded verse means a completed plan is being listened to again.
        if (phase == "complete") phase = "";
        // Each newly loaded track gets its own single fallback retry.
        radioFallbackUsed = false;
        playWhenReady = play;

        Media? media = Media.Parse(currentId);
        MediaInfo? info = media is null ? null : MediaCatalog.Resolve(media, locale());
        // An unparsable or unknown id enters the error state without opening the output.
        if (info is null)
        {
            error = true; // someone hand-edited a queue id
            Publish();
            return;
        }
        Transition(previous, media);

        // localFile is passed the resolved info.Media, not the parsed id.
        string src = localFile(info.Media) ?? info.Url;
        // Negative start positions are clamped to 0.
        output.Open(src, Math.Max(startMs, 0));
        // Speed is applied again after every Open.
        output.Speed = speed;
        if (play) output.Play();
        Publish();
    }

    /// <summary>What any track change owes the library: resume point and
    /// recent tracks. A hifdh plan ends when anything but a verse loads.</summary>
    private void Transition(string? previous, Media? media)
    {
        // The plan is cleared before the same-id check, so even reloading a non-verse drops the
        // plan.
        if (media is not Media.Ayah && plan is not null) { plan = null; CancelGap(); holding = false; phase = ""; }
        // Reloads of the same id, such as an error retry, skip the resume and recent-track
        // updates.
        if (previous == currentId) return;
        switch (media)
        {
            case Media.Recitation r:
                if (MediaCatalog.Track(r, locale()) is { } track) store.AddRecentTrack(track);
                store.Remember(r.Number);
                break;
            case Media.Ayah a:
                store.Remember(a.Surah, a.Verse);
                break;
        }
    }

    /// <summary>
    /// Called from OnEnded with the id that just ended: a verse counts a listen, and a recitation
    /// counts a surah for its reciter. Stations record nothing.
    /// </summary>
    private void Finished(string id)
    {
        switch (Media.Parse(id))
        {
            case Media.Ayah: store.RecordListen(); break;
            case Media.Recitation r: store.RecordSurah(r.ReciterId); break;
        }
    }

    // ─────────────────────────────── Resume

    /// <summary>Write the current position down so a restart continues here.</summary>
    public void SavePosition()
    {
        // Only recitations keep a resume point.
        if (Media.Parse(currentId) is not Media.Recitation r) return;
        if (MediaCatalog.Track(r, locale()) is not { } track) return;
        store.SaveLastPlayback(new LastPlayback(track, PositionMs));
    }

    // ─────────────────────────────── Navigation

    private int OrderPosition => shuffle && order.Count == queue.Count ? order.IndexOf(index) : index;
    private int At(int position) => shuffle && order.Count == queue.Count ? order[position] : position;

    /// <summary>
    /// A repeat-all wrap is allowed only outside a plan.
    /// </summary>
    private bool HasNext =>
        OrderPosition + 1 < queue.Count
        || (repeat == RepeatMode.All && queue.Count > 0 && plan == null);

    /// <summary>
    /// Wraps to the first track in play order at the end; callers check HasNext first.
    /// </summary>
    private int NextIndex => OrderPosition + 1 < queue.Count ? At(OrderPosition + 1) : At(0);

    private void Reshuffle()
    {
        // Example: queue of 4, index 2, shuffled [3,0,2,1], then remove 2 to get [3,0,1], then
        // insert it first to get [2,3,0,1].
        order = Enumerable.Range(0, queue.Count).OrderBy(_ => random.Next()).ToList();
        order.Remove(index);
        order.Insert(0, index); // start where the listener is, then shuffle the rest
    }

    /// <summary>Replace the queue and start playing. <paramref name="withSpeed"/>
    /// overrides the player speed.</summary>
    public void Play(IReadOnlyList<string> ids, int startIndex = 0, long positionMs = 0, float? withSpeed = null)
    {
        // An empty list leaves the current queue untouched.
        if (ids.Count == 0) return;
        // Runs first so a running plan and its gap timer don't outlive the old queue.
        EndPlan();
        queue = ids.ToList();
        // Each new queue resets repeat but keeps shuffle.
        repeat = RepeatMode.Off;
        speed = withSpeed ?? speed;
        // index is set before Reshuffle so the start track is placed first in the order.
        if (shuffle) { index = Math.Clamp(startIndex, 0, queue.Count - 1); Reshuffle(); }
        // With previous null, Transition records the first track even when it has the same id that
        // was already playing.
        currentId = null; // a fresh start is never a track change
        Load(Math.Clamp(startIndex, 0, queue.Count - 1), positionMs, true);
    }

    // ─────────────────────────────── Hifdh

    private static List<string> PlanQueue(HifdhPlan p, int from, int last)
    {
        // Example: verses 5 to 7 with Repeat 2 give 5r0, 5r1, 6r0, 6r1, 7r0, 7r1. Repeat 0 gives
        // one copy of each verse, looped by RepeatMode.One.
        int n = p.Repeat == 0 ? 1 : p.Repeat;
        var ids = new List<string>();
        for (int verse = from; verse <= last; verse++)
            for (int r = 0; r < n; r++)
                ids.Add(new Media.Ayah(p.Reciter, p.Surah, verse, r).Id);
        return ids;
    }

    /// <summary>Run a study plan: the range over and over with gaps, or the
    /// surah once with a gap between every verse.</summary>
    public void Hifdh(HifdhPlan p)
    {
        p = p.Clean();
        CancelGap();
        holding = false;
        cycle = 1;
        // Both kinds start at p.From; practice stops at End, otherwise at the surah's last verse.
        int last = p.Practice ? p.End : Content.Count(p.Surah);
        queue = PlanQueue(p, p.From, last);
        shuffle = false;
        // With Repeat 0, OnEnded sends each verse through a gap and Advance replays it, until the
        // listener moves on.
        repeat = p.Repeat == 0 ? RepeatMode.One : RepeatMode.Off;
        speed = p.Speed;
        phase = "";
        currentId = null;
        plan = null; // so the load below does not keep an older plan banner
        Load(0, 0, true);
        // Attached after Load, so the Publish below shows the banner that Load's own Publish
        // didn't.
        plan = p;
        Publish();
    }

    // ─────────────────────────────── Commands

    public void Toggle()
    {
        // The checks run in order: a gap holds, playback pauses, a hold advances, a completed plan
        // restarts from Start with cycle reset, an error reloads at the same position, an ended
        // queue restarts, and anything else resumes.
        if (queue.Count == 0) return;
        if (phase == "gap") { Hold(); return; }
        if (playWhenReady && !ended && !error) { Pause(); return; }
        if (plan != null && holding) { Advance(); return; }
        if (plan != null && phase == "complete") { Hifdh(plan with { From = plan.Start }); return; }
        if (error) { Load(index, PositionMs, true); return; }
        if (ended && plan == null) { Load(At(0), 0, true); return; }
        playWhenReady = true;
        output.Play();
        Publish();
    }

    public void Pause()
    {
        // Pausing during a gap turns into a hold, so the plan waits for the listener.
        if (phase == "gap") { Hold(); return; }
        playWhenReady = false;
        output.Pause();
        SavePosition();
        Publish();
    }

    private void Hold()
    {
        // Disposing the timer means the gap's continuation never runs.
        CancelGap();
        holding = true;
        playWhenReady = false;
        SetPhase("");
    }

    public void Next()
    {
        if (queue.Count == 0) return;
        CancelGap();
        holding = false;
        // At the end of the queue without repeat-all, only the gap is cancelled.
        if (OrderPosition + 1 < queue.Count) Load(At(OrderPosition + 1), 0, true);
        else if (repeat == RepeatMode.All && plan == null) Load(At(0), 0, true);
    }

    public void Previous()
    {
        if (queue.Count == 0) return;
        CancelGap();
        holding = false;
        // More than 4 seconds into a track, with State.Ayah null, restarts the track; otherwise
        // steps back, or restarts the first track.
        if (PositionMs > 4_000 && State.Ayah == null) { output.Seek(0); Publish(); }
        else if (OrderPosition > 0) Load(At(OrderPosition - 1), 0, true);
        else { output.Seek(0); Publish(); }
    }

    public void SeekTo(long positionMs)
    {
        long d = DurationMs;
        // With an unknown duration, the only bound is zero.
        output.Seek(Math.Clamp(positionMs, 0, d > 0 ? d : long.MaxValue));
        Publish();
    }

    public void SeekFraction(double fraction)
    {
        // Example: 0.5 of 200000 seeks to 100000; ignored while the duration is unknown.
        if (DurationMs > 0) SeekTo((long)(DurationMs * Math.Clamp(fraction, 0, 1)));
    }

    public void SeekBy(long deltaMs) => SeekTo(PositionMs + deltaMs);

    public void SetSpeed(float value)
    {
        // Example: 3 becomes 2 and 0.25 becomes 0.5.
        speed = Math.Clamp(value, 0.5f, 2f);
        output.Speed = speed;
        Publish();
    }

    public void CycleRepeat()
    {
        if (plan != null) return; // a plan owns the player
        // Off → All → One → Off.
        repeat = repeat switch
        {
            RepeatMode.Off => RepeatMode.All,
            RepeatMode.All => RepeatMode.One,
            _ => RepeatMode.Off,
        };
        Publish();
    }

    public void ToggleShuffle()
    {
        if (plan != null) return; // a plan plays in order
        shuffle = !shuffle;
        // Turning shuffle off drops order, so navigation uses queue indices again.
        if (shuffle) Reshuffle(); else order = [];
        Publish();
    }

    public void SkipTo(int i)
    {
        if (i < 0 || i >= queue.Count) return;
        CancelGap();
        holding = false;
        Load(i, 0, true);
    }

    // ─────────────────────────────── Sleep timer

    /// <summary>Pause in this many minutes. Zero cancels.
    /// The listener keeps their place.</summary>
    public void Sleep(int minutes)
    {
        sleepTimer?.Dispose();
        sleepTimer = null;
        // Example: 240 becomes 180, and negative values cancel.
        sleepMinutes = Math.Clamp(minutes, 0, 180);
        // Local wall-clock time, kept only for display.
        sleepEndsAt = sleepMinutes > 0 ? DateTime.Now.AddMinutes(sleepMinutes) : null;
        if (sleepMinutes > 0)
            sleepTimer = scheduler.After(TimeSpan.FromMinutes(sleepMinutes), () =>
            {
                // The timer clears its own state before Pause, so the state Pause publishes shows
                // no timer; Pause also saves the resume point.
                sleepTimer = null; sleepMinutes = 0; sleepEndsAt = null;
                CancelGap(); Pause();
            });
        Publish();
    }

    // ─────────────────────────────── Stop

    /// <summary>Leave a hifdh plan and come back to an ordinary track.</summary>
    public void EndPlan()
    {
        CancelGap();
        holding = false;
        plan = null;
        // A repeat-one left from a plan's Repeat 0 is undone only while a verse is current.
        if (repeat == RepeatMode.One && Media.Parse(currentId) is Media.Ayah) repeat = RepeatMode.Off;
        SetPhase("");
    }

    public void Stop()
    {
        // Saved first, while currentId and the position still describe the track.
        SavePosition();
        CancelGap();
        holding = false;
        plan = null;
        playWhenReady = false;
        output.Stop();
        queue = [];
        order = [];
        index = 0;
        currentId = null;
        error = false;
        SetPhase("");
    }

    // ─────────────────────────────── Gaps

    private void CancelGap()
    {
        gapTimer?.Dispose();
        gapTimer = null;
        // Doesn't publish; callers do.
        if (phase == "gap") phase = "";
    }

    private void Gap(int seconds, Action then)
    {
        CancelGap();
        holding = false;
        // A zero or negative gap runs the continuation at once, without a gap phase.
        if (seconds <= 0) { then(); return; }
        playWhenReady = false;
        output.Pause();
        SetPhase("gap");
        gapTimer = scheduler.After(TimeSpan.FromSeconds(seconds), () =>
        {
            gapTimer = null;
            // Cleared directly rather than through SetPhase, because the continuation publishes.
            phase = "";
            then();
        });
    }

    /// <summary>
    /// Moves on after a gap or a hold: replays under repeat-one, otherwise loads the next verse.
    /// </summary>
    private void Advance()
    {
        holding = false;
        if (repeat == RepeatMode.One)
        {
            ended = false;
            playWhenReady = true;
            output.Seek(0);
            output.Play();
        }
        else if (OrderPosition + 1 < queue.Count)
            Load(At(OrderPosition + 1), 0, true);
        else { PlanEnded(waited: true); return; } // last verse: the plan decides
        // Keeps a "complete" phase from being cleared.
        if (phase != "complete") SetPhase("");
    }

    private void PlanEnded(bool waited = false)
    {
        HifdhPlan? p = plan;
        if (p == null) return;
        // Cycles 0 repeats endlessly. Example: with Cycles 3, passes 1 and 2 restart and pass 3
        // completes.
        if (p.Practice && (p.Cycles == 0 || cycle < p.Cycles))
        {
            Gap(waited ? 0 : p.Pause, () =>
            {
                cycle++;
                // Later passes start at Start, while the first pass began at From.
                queue = PlanQueue(p, p.Start, p.End);
                // Set to null so Transition records the verse that restarts the pass.
                currentId = null;
                Load(0, 0, true);
                plan = p;
                SetPhase("");
            });
        }
        else
        {
            // Reached for a surah plan or for the last practice cycle; the queue stays, and Toggle
            // restarts the plan.
            playWhenReady = false;
            output.Pause();
            SetPhase("complete");
        }
    }

    // ─────────────────────────────── Output events

    private void OnEnded()
    {
        // Captured before any handler below replaces currentId.
        string? id = currentId;
        Finished(id);
        if (plan != null) // gap even after the last verse: the pause is the listener's
        {
            // On the last verse without repeat-one, PlanEnded applies the plan's pause; otherwise
            // the gap precedes Advance.
            if (OrderPosition + 1 >= queue.Count && repeat != RepeatMode.One) PlanEnded();
            else Gap(plan.Pause, Advance);
        }
        else if (repeat == RepeatMode.One)
        {
            // Seek first so gapless platforms re-buffer rather than keep going.
            output.Seek(0);
            output.Play();
            Publish();
        }
        else if (HasNext)
        {
            // Also covers the repeat-all wrap through NextIndex.
            Load(NextIndex, 0, true);
        }
        else
        {
            // The queue is kept; Toggle restarts it from the first track in play order.
            ended = true;
            playWhenReady = false;
            Publish();
        }
    }

    private void OnFailed()
    {
        // One courtesy retry for a radio station (its fallback URL); anything
        // else, or the retry failing, is the error state.
        if (Media.Parse(currentId) is Media.Station s && !radioFallbackUsed
            && MediaCatalog.Resolve(s, locale())?.FallbackUrl is { } fallback)
        {
            // Load resets this flag, so each track gets one fallback attempt.
            radioFallbackUsed = true;
            output.Open(fallback, 0);
            // Resumes only if the listener wanted playback.
            if (playWhenReady) output.Play();
            Publish();
            return;
        }
        // Toggle retries by reloading at the current position.
        error = true;
        playWhenReady = false;
        Publish();
    }
}
