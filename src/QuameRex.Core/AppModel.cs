/*
 * Sits between the screens and four services: the persisted store, the player, the offline
 * downloader and the cloud client. Most actions read state from the store, write a changed copy
 * back through its Update methods using record `with`, and often hand the player either a queue of
 * media ids or a verse plan built from the surah's stored session. Verse (hifdh) actions first
 * work out a starting verse, save it as the resume point, and then start a plan. Pairing and sync
 * progress live in Sync, and every change to it goes out through SyncChanged. Cloud sync and
 * backup files both carry the store's exported snapshot.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using static QuameRex.Core.Media;

namespace QuameRex.Core;

/// <summary>The glue that turns static content into prayer: what surah a play button means, where a
/// hifdh segment lands, and how library state follows either.</summary>
public sealed class AppModel
{
    public AppStore Store { get; }
    public PlayerEngine Player { get; }
    public OfflineDownloads Downloads { get; }
    public MobileSync Cloud { get; }

    /// The cloud-sync state the pairing screen renders from.
    public SyncState Sync { get; private set; }

    /// <summary>
    /// Raised by SetSync on every change, with the new state.
    /// </summary>
    public event Action<SyncState>? SyncChanged;

    /// <summary>
    /// The token source of the latest Connect call, which CancelPairing cancels; each new Connect
    /// cancels the previous one and replaces it.
    /// </summary>
    private CancellationTokenSource? pairing;

    public AppModel(AppStore store, PlayerEngine player, OfflineDownloads downloads, MobileSync cloud)
    {
        Store = store;
        Player = player;
        Downloads = downloads;
        Cloud = cloud;
        // Shows the account email only when the cloud client is already connected; the other
        // fields start empty and not busy.
        Sync = new SyncState(cloud.Connected ? cloud.Email : "", false, "", "");
    }

    public string Locale => Store.Study.Language;
    public Strings Strings => Strings.Of(Locale);
    /// <summary>
    /// Carries a string key such as "app.dataCleared" rather than display text.
    /// </summary>
    public event Action<string>? Notice;

    private void Say(string key) => Notice?.Invoke(key);

    public void SetLanguage(string code) => Store.UpdateStudy(s => s with { Language = Languages.Normalize(code) });

    /// <summary>
    /// Removes every copy of the number if it is present, and otherwise appends it, so the list
    /// keeps the order in which items were favourited.
    /// </summary>
    public void ToggleFavoriteSurah(int n) => Store.UpdateLibrary(l => l with
    {
        FavoriteSurahs = l.FavoriteSurahs.Contains(n)
            ? l.FavoriteSurahs.Where(x => x != n).ToList() : [.. l.FavoriteSurahs, n]
    });

    public void ToggleFavoriteReciter(int id) => Store.UpdateLibrary(l => l with
    {
        FavoriteReciters = l.FavoriteReciters.Contains(id)
            ? l.FavoriteReciters.Where(x => x != id).ToList() : [.. l.FavoriteReciters, id]
    });

    /// <summary>
    /// An entry is kept unless both its surah and its ayah match, so only that exact verse is
    /// removed.
    /// </summary>
    public void ToggleSaved(int s, int a) => Store.UpdateLibrary(l => l with
    {
        SavedAyahs = l.IsSaved(s, a)
            ? l.SavedAyahs.Where(x => x.S != s || x.A != a).ToList() : [.. l.SavedAyahs, new SavedAyah(s, a)]
    });

    public void ClearAll()
    {
        Player.Stop();
        Store.ClearAll();
        Say("app.dataCleared");
    }

    // ── Hifdh plans ────────────────────────────────────────────────────────────

    public HifdhSession Session(int s) => Store.Session(s);

    /// <summary>
    /// The plan copies the segment bounds and playback settings from the session; from is the first
    /// verse to play.
    /// </summary>
    private void Start(int s, int from, bool practice, HifdhSession curr) =>
        Player.Hifdh(new HifdhPlan(s, from, curr.Start, curr.End, curr.Repeat, curr.Cycles,
            curr.Pause, curr.Speed, curr.Reciter, practice));

    /// The start button: back in at the resume point, or over from the first verse.
    public void Begin(int s, bool restart = false)
    {
        var curr = Session(s);
        // Without restart, the resume point is clamped into the segment: with Start 5 and End 10,
        // a saved Ayah of 12 resumes at 10 and a saved 2 resumes at 5.
        int from = restart ? curr.Start : Math.Clamp(curr.Ayah, curr.Start, curr.End);
        Start(s, from, true, curr);
    }

    /// Jumping to an ayah from the list or the ayah control (sticky practice). Tapping the
    /// ayah that's already playing pauses instead of re-queuing - muscle memory, phones included.
    public void PlayVerse(int s, int a)
    {
        // The ?. yields null for a missing ayah, so Verse is only read once Surah has matched.
        if (Player.State.Ayah?.Surah == s && Player.State.Ayah.Verse == a) { Player.Toggle(); return; }
        var curr = Session(s);
        // Practice carries over only from a practice plan in this surah, and only for a target
        // inside the segment; with segment 5–10, tapping 12 plays outside practice.
        bool practice = Player.State.Plan is { Practice: true } p && p.Surah == s
                        && a >= curr.Start && a <= curr.End;
        // The resume point is stored before starting, so a later Begin picks up from here.
        Store.UpdateHifdh(s, h => h with { Ayah = a });
        Start(s, a, practice, curr);
    }

    /// Prev/next ayah arrows, clamped to the segment inside a plan.
    public void Step(int s, int direction)
    {
        var st = Player.State;
        var curr = Session(s);
        // Starts from the playing verse when it is in this surah, otherwise from the saved resume
        // point.
        int pos = st.Ayah is { } a && a.Surah == s ? a.Verse : curr.Ayah;
        bool practice = st.Plan is { Practice: true } p && p.Surah == s;
        // In practice, or when nothing is playing, the arrows stay inside the segment; otherwise
        // they range over the whole surah, from 1 to its verse count.
        int min = practice || st.Ayah is null ? curr.Start : 1;
        int max = practice || st.Ayah is null ? curr.End : Content.Count(s);
        int to = Math.Clamp(pos + direction, min, max);
        // At an edge while already playing this surah, the tap does nothing; with segment 5–10 and
        // no practice, playing verse 1 with direction −1 gives to = 1 and returns.
        if (to == pos && st.Ayah?.Surah == s) return;
        Store.UpdateHifdh(s, h => h with { Ayah = to });
        // When nothing was playing, the step starts a practice plan.
        Start(s, to, practice || st.Ayah is null, curr);
    }

    /// A settings change. Mid-playback a plan edit restarts the plan from where the listener is so
    /// far, unless the edit moved the listener out of it; a speed change just retunes.
    public void UpdateSession(int s, Func<HifdhSession, HifdhSession> change)
    {
        var curr = Session(s);
        // The edited session goes through Clean with the surah's verse count before it is stored.
        var after = change(curr).Clean(Content.Count(s));
        Store.UpdateHifdh(s, _ => after);
        // A reciter picked here also becomes the library's ayah reciter.
        if (after.Reciter != curr.Reciter)
            Store.UpdateLibrary(l => l with { AyahReciter = after.Reciter });
        var st = Player.State;
        // The player is touched only when it is on a verse of this surah.
        if (st.Ayah is not { } a || a.Surah != s) return;
        // Any change to the segment bounds ends the plan and pauses, rather than restarting.
        if (after.Start != curr.Start || after.End != curr.End) { Player.EndPlan(); Player.Pause(); return; }
        // While running, the plan restarts at the current verse with the new settings and keeps
        // its practice flag. While paused, only a speed change is applied now; other settings take
        // effect at the next start, which reads the stored session.
        if (st.Running) Start(s, a.Verse, st.Plan?.Practice ?? false, after);
        else if (after.Speed != curr.Speed) Player.SetSpeed(after.Speed);
    }

    public void StopPractice()
    {
        Player.EndPlan();
        Player.Pause();
    }

    // ── Continuous surah playback ──────────────────────────────────────────────

    /// The surah play buttons. Tapping the surah that's playing toggles instead of restarting.
    public void PlaySurah(int reciterId, int moshafId, int surah)
    {
        var reciter = Content.Reciter(reciterId);
        // Returns silently when the reciter is unknown or MoshafFor finds no moshaf for the surah.
        if (reciter is null || MediaCatalog.MoshafFor(reciter, moshafId, surah) is not { } moshaf) return;
        if (Player.State.Surah is { } cur && cur.ReciterId == reciterId
            && cur.MoshafId == moshaf.Id && cur.Number == surah) { Player.Toggle(); return; }
        // The queue holds every surah of the moshaf, starting at the requested one; an IndexOf of
        // −1 falls back to the first entry through Math.Max.
        var ids = moshaf.Surahs.Select(n => new Media.Recitation(reciter.Id, moshaf.Id, n).Id).ToList();
        Player.Play(ids, Math.Max(moshaf.Surahs.IndexOf(surah), 0), withSpeed: Store.SurahSpeed);
        // The chosen reciter becomes the library default that PlaySurahWithDefault prefers.
        Store.UpdateLibrary(l => l with { Reciter = reciterId });
    }

    public void PlaySurahWithDefault(int surah)
    {
        // Prefers the stored reciter when its default moshaf has the surah, and otherwise takes
        // the first reciter in Content.Reciters whose default moshaf has it; if none does, nothing
        // plays.
        var reciter = Content.Reciter(Store.Library.Reciter)?.DefaultMoshaf?.Surahs.Contains(surah) == true
                      ? Content.Reciter(Store.Library.Reciter)
                      : Content.Reciters.FirstOrDefault(x => x.DefaultMoshaf?.Surahs.Contains(surah) == true);
        if (reciter?.DefaultMoshaf is { } m) PlaySurah(reciter.Id, m.Id, surah);
    }

    public void PlayTracks(IReadOnlyList<AudioTrack> tracks, int index = 0, long positionMs = 0)
    {
        // OfType drops tracks that MediaOf cannot map to a Media.
        var media = tracks.Select(MediaCatalog.MediaOf).ToList();
        var ids = media.OfType<Media>().Select(m => m.Id).ToList();
        if (ids.Count == 0) return;
        // The index points into the unfiltered list, so the wanted item is then looked up among
        // the filtered ids. With tracks [A, X, B], where X is unmapped, index 2 gives ids [A, B]
        // and i = 1. An out-of-range or unmapped index starts at 0.
        var wanted = index >= 0 && index < media.Count ? media[index] : null;
        int i = wanted is null ? 0 : Math.Max(ids.IndexOf(wanted.Id), 0);
        Player.Play(ids, i, positionMs, Store.SurahSpeed);
    }

    public void Resume()
    {
        // Replays the last saved track at its stored position; does nothing when there is none.
        var last = Store.LastPlayback;
        if (last is not null) PlayTracks([last.Track], 0, last.PositionMs);
    }

    public void PlayRadio(int id)
    {
        // Tapping the station that is playing toggles it.
        if (Player.State.Station?.RadioId == id) { Player.Toggle(); return; }
        var ids = Content.Radios.Select(r => new Media.Station(r.Id).Id).ToList();
        // Queues every radio at speed 1, ignoring the surah speed; an unknown id starts at the
        // first station.
        Player.Play(ids, Math.Max(Content.Radios.ToList().FindIndex(r => r.Id == id), 0), withSpeed: 1f);
    }

    public void SetSurahSpeed(float speed)
    {
        Store.SetSurahSpeed(speed);
        // Applied live only outside verse playback, since hifdh plans carry their own speed in the
        // session.
        if (Player.State.Ayah is null) Player.SetSpeed(speed);
    }

    // ── Playlists ───────────────────────────────────────────────────────────────

    public string? CreatePlaylist(string name, AudioTrack? first = null)
    {
        // A blank name is rejected with null; otherwise the trimmed name is cut to 80 characters
        // and the new GUID id is returned.
        if (string.IsNullOrWhiteSpace(name)) return null;
        string id = Guid.NewGuid().ToString();
        string clean = name.Trim();
        Store.UpdatePlaylists(l => [.. l, new Playlist(id, clean.Length > 80 ? clean[..80] : clean,
            first is null ? [] : [first])]);
        return id;
    }

    public void DeletePlaylist(string id) => Store.UpdatePlaylists(l => l.Where(p => p.Id != id).ToList());

    public void RenamePlaylist(string id, string name)
    {
        // Blank names are ignored, and the same trim and 80-character cap apply.
        if (string.IsNullOrWhiteSpace(name)) return;
        string clean = name.Trim();
        Store.UpdatePlaylists(l => l.Select(p =>
            p.Id == id ? p with { Name = clean.Length > 80 ? clean[..80] : clean } : p).ToList());
    }

    public void DuplicatePlaylist(string id, string suffix)
    {
        // An unknown id leaves the list unchanged. The copy gets a new id, the suffix in
        // parentheses (capped at 80 characters) and its own copy of the track list.
        Store.UpdatePlaylists(l =>
        {
            var src = l.FirstOrDefault(p => p.Id == id);
            if (src is null) return l;
            string name = src.Name + " (" + suffix + ")";
            return [.. l, src with
            {
                Id = Guid.NewGuid().ToString(),
                Name = name.Length > 80 ? name[..80] : name,
                Tracks = [.. src.Tracks]
            }];
        });
    }

    public void AddToPlaylist(string id, IReadOnlyList<AudioTrack> tracks)
    {
        // A track is skipped when its AudioUrl is already among the playlist's existing tracks.
        // The result is cut to 1,000 tracks, so anything past that is dropped.
        Store.UpdatePlaylists(l => l.Select(p => p.Id != id ? p : p with
        {
            Tracks = p.Tracks.Concat(tracks.Where(t => p.Tracks.All(x => x.AudioUrl != t.AudioUrl)))
                .Take(1_000).ToList()
        }).ToList());
        Say("app.addedToPlaylist");
    }

    /// <summary>
    /// Removes by position; an index outside the list leaves it unchanged.
    /// </summary>
    public void RemoveFromPlaylist(string id, int index) => Store.UpdatePlaylists(l => l.Select(p =>
        p.Id != id ? p : p with { Tracks = p.Tracks.Where((_, i) => i != index).ToList() }).ToList());

    public void MoveInPlaylist(string id, int from, int to) => Store.UpdatePlaylists(l => l.Select(p =>
        p.Id != id ? p : p with { Tracks = StudyRules.Move(p.Tracks, from, to) }).ToList());

    /// The current recitation library entry, so Save can label it.
    public AudioTrack? CurrentTrack()
        => Player.State.Media is { } m ? MediaCatalog.Track(m, Locale) : null;

    // ── Offline downloads ──────────────────────────────────────────────────────

    public void Download(IReadOnlyList<AudioTrack> tracks)
    {
        // Tracks queued before an ArgumentException stay queued, and the failure notice replaces
        // the started notice.
        try
        {
            foreach (var t in tracks) Downloads.Enqueue(t);
            Say("app.downloadStarted");
        }
        catch (ArgumentException) { Say("app.downloadFailed"); }
    }

    /// The local file for this recitation, if it was saved for offline use.
    public string? LocalFile(Media media) =>
        media is Recitation r && MediaCatalog.Track(r, Locale) is { } t ? Downloads.LocalFile(t) : null;

    // ── Study ──────────────────────────────────────────────────────────────────

    public void MarkPage(int page, bool read = true) => Store.UpdateStudy(
        s => s with { CompletedPages = read ? [.. s.CompletedPages.Where(p => p != page), page] : s.CompletedPages.Where(p => p != page).ToList() });

    public void AddRevision(int s, int from, int to)
    {
        // Both ends must lie within 1 to the surah's verse count, with from ≤ to; for a 7-verse
        // surah, 3 to 9 is ignored without a notice.
        if (from < 1 || from > Content.Count(s) || to < from || to > Content.Count(s)) return;
        // A revision with the same surah and range is not added twice.
        Store.UpdateStudy(st => st.Revisions.Any(r => r.Surah == s && r.From == from && r.To == to) ? st :
            st with { Revisions = [.. st.Revisions, new Revision { Surah = s, From = from, To = to }] });
        Say("app.revisionAdded");
    }

    /// <summary>
    /// Reviewed produces the updated revision from the grade; other revisions are untouched.
    /// </summary>
    public void Grade(string id, int grade) => Store.UpdateStudy(st => st with
    {
        Revisions = st.Revisions.Select(r => r.Id != id ? r : StudyRules.Reviewed(r, grade)).ToList()
    });

    public void RemoveRevision(string id) =>
        Store.UpdateStudy(st => st with { Revisions = st.Revisions.Where(r => r.Id != id).ToList() });

    /// Practice opens the plan set to the revision segment.
    public void PracticeRevision(Revision r) => Store.UpdateHifdh(r.Surah,
        h => h with { Start = r.From, End = r.To, Ayah = r.From });

    // ── Cloud sync ─────────────────────────────────────────────────────────────

    private void SetSync(SyncState value)
    {
        Sync = value;
        SyncChanged?.Invoke(value);
    }

    private void SyncMessage(string key) => SetSync(Sync with { Message = key });

    /// <summary>
    /// Clears Busy and the pairing code and refreshes the email, but keeps the current Message.
    /// </summary>
    private SyncState Settled() => Sync with { Busy = false, Code = "", Email = Cloud.Connected ? Cloud.Email : "" };

    /// Device pairing: the code is shown here, the page opened so the account can be approved,
    /// then polled until it is linked or the attempts run out.
    public async Task Connect(Action<string> openBrowser)
    {
        // Refuses while busy; the cancel and new token below replace any earlier pairing.
        if (Sync.Busy) return;
        pairing?.Cancel();
        var cts = pairing = new CancellationTokenSource();
        SetSync(Sync with { Busy = true, Message = "" });
        try
        {
            var (userCode, url) = await Cloud.Start(cts.Token);
            SetSync(Sync with { Code = userCode });
            openBrowser(url);
            SyncMessage("app.syncConfirm");
            // 110 polls, five seconds apart, give roughly nine minutes before the code is treated
            // as expired.
            for (int i = 0; i < 110; i++)
            {
                await Task.Delay(5_000, cts.Token);
                // On success the linked message is set and the method returns; the finally block
                // still runs Settled, which keeps that message.
                if (await Cloud.Poll(cts.Token)) { SetSync(Settled() with { Message = "app.syncLinked" }); return; }
            }
            SyncMessage("app.syncExpired");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception e) { SyncMessage(MobileSync.MessageKey(e)); }
        finally { SetSync(Settled()); }
    }

    public void CancelPairing() => pairing?.Cancel();

    /// Exchanges with the cloud. The payload is the same snapshot a backup carries, and the
    /// version check keeps a device from overwriting a newer copy.
    public async Task SyncNow(bool download = false, bool quiet = false)
    {
        if (Sync.Busy || !Cloud.Connected) return;
        // A quiet sync leaves Busy false, so the screen shows no progress and a pairing can still
        // start.
        SetSync(Sync with { Busy = !quiet });
        try
        {
            var pulled = await Cloud.Read();
            // A missing version throws and is reported through the catch below.
            int remote = pulled["version"]!.GetValue<int>();
            var local = Store.ExportSnapshot();
            if (download)
            {
                // The cloud copy replaces local data, only because the user pressed download.
                if (pulled["data"] is not JsonObject data) { SyncMessage("app.syncNoBackup"); return; }
                Store.Restore(data);
                Cloud.Version = remote;
                // Baseline is the hash of the local snapshot just after it matched the cloud;
                // later syncs compare against it to detect local edits.
                Cloud.Baseline = MobileSync.Hash(Store.ExportSnapshot().ToJsonString());
            }
            else if (remote != Cloud.Version)
            {
                // Moved without this device: take it only when this device made no change of its own.
                if (pulled["data"] is JsonObject theirs && (JsonNode.DeepEquals(theirs, local)
                        || (Cloud.Baseline.Length > 0 && MobileSync.Hash(local.ToJsonString()) == Cloud.Baseline)))
                { Store.Restore(theirs); Cloud.Version = remote;
                  Cloud.Baseline = MobileSync.Hash(Store.ExportSnapshot().ToJsonString()); }
                else { SyncMessage("app.syncOtherVersion"); return; }
            }
            else await Cloud.Write(local);
            if (!quiet) SyncMessage("app.synced");
        }
        catch (Exception e) when (e is not OperationCanceledException) { if (!quiet) SyncMessage(MobileSync.MessageKey(e)); }
        // A quiet sync never set Busy, so it leaves a pairing or sync started meanwhile shown busy.
        finally { SetSync(Sync with { Busy = quiet && Sync.Busy, Email = Cloud.Connected ? Cloud.Email : "" }); }
    }

    public async Task Disconnect()
    {
        // The email is refreshed whether or not logout succeeded.
        try { await Cloud.Logout(); SyncMessage("app.syncDisconnected"); }
        catch (Exception e) { SyncMessage(MobileSync.MessageKey(e)); }
        finally { SetSync(Sync with { Email = Cloud.Connected ? Cloud.Email : "" }); }
    }

    // ── Backup (the desktop file format, so the two are interchangeable) ──────

    public string ExportBackup() { Store.Flush(); return Store.ExportSnapshot().ToJsonString(); }

    public bool ImportBackup(string raw)
    {
        try
        {
            // 1 << 19 is 524,288 bytes of UTF-8, checked before parsing. Any parse, shape or
            // restore failure, including a non-object or a "null" document, ends in the
            // invalid-backup notice.
            if (Encoding.UTF8.GetByteCount(raw) > 1 << 19) throw new InvalidDataException("size");
            Store.Restore(JsonNode.Parse(raw)!.AsObject());
            Say("app.backupImported");
            return true;
        }
        catch (OutOfMemoryException) { throw; }                   // an allocation failure is not a bad file
        catch (Exception) { Say("app.backupInvalid"); return false; }
    }
}
