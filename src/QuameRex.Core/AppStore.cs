/*
 * The app's one persisted state: library, study settings, theme, playlists, progress, hifdh
 * sessions, surah speed and the last playback, kept in one JSON file. Every change replaces a
 * record through an Update method, is written to the file and announced through Changed with the
 * flags it touched. Progress changes go through ProgressRules.Commit, whose celebrations are
 * raised through Celebrated. A missing or unreadable file starts empty; loaded values are cleaned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRex.Core;

public sealed class AppStore
{
    /// <summary>The shared serializer options for the store, snapshots and the sync state.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class State
    {
        public Library Library { get; set; } = new();
        public StudySettings Study { get; set; } = new();
        public string Theme { get; set; } = "system";
        public List<Playlist> Playlists { get; set; } = [];
        public Progress Progress { get; set; } = new();
        public float SurahSpeed { get; set; } = 1f;
        public LastPlayback? LastPlayback { get; set; }
        public Dictionary<string, HifdhSession> Hifdh { get; set; } = [];
    }

    private readonly string file;
    private readonly object gate = new();
    private State state = new();

    public event Action<Changes>? Changed;
    public event Action<Celebration>? Celebrated;

    public AppStore(string file)
    {
        this.file = file;
        try
        {
            if (File.Exists(file)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(file), Json) ?? new State();
            state.Library = (state.Library ?? new()).Clean();
            state.Study = (state.Study ?? new()).Clean();
            state.Progress = (state.Progress ?? new()).Clean();
            state.Playlists ??= [];
            state.Hifdh ??= [];
            state.Theme ??= "system";
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { state = new State(); }
    }

    public Library Library => state.Library;
    public StudySettings Study => state.Study;
    public string Theme => state.Theme;
    public List<Playlist> Playlists => state.Playlists;
    public Progress Progress => state.Progress;
    public float SurahSpeed => state.SurahSpeed;
    public LastPlayback? LastPlayback => state.LastPlayback;

    /// <summary>The stored hifdh session of a surah, or a whole-surah one starting at the remembered verse.</summary>
    public HifdhSession Session(int s)
    {
        var count = Content.Count(s);
        if (state.Hifdh.TryGetValue(s.ToString(), out var saved)) return saved.Clean(count);
        return HifdhSession.Default(count, Library.AyahReciter, Library.Surah == s ? Library.Ayah : 1);
    }

    private void Change(Changes changes, Action<State> apply)
    {
        lock (gate) { apply(state); Save(); }
        Changed?.Invoke(changes);
    }

    public void UpdateLibrary(Func<Library, Library> update)
    {
        var before = Library;
        var after = update(before);
        Change(Changes.Library | (after.Tajweed != before.Tajweed ? Changes.Tajweed : Changes.None),
            s => s.Library = after);
    }

    public void UpdateStudy(Func<StudySettings, StudySettings> update)
    {
        var before = Study;
        var after = update(before).Clean();
        Change(Changes.Study | Changes.Settings | (after.Language != before.Language ? Changes.Language : Changes.None),
            s => s.Study = after);
    }

    public void UpdatePlaylists(Func<List<Playlist>, List<Playlist>> update) =>
        Change(Changes.Playlists, s => s.Playlists = update(s.Playlists));

    public void UpdateHifdh(int s, Func<HifdhSession, HifdhSession> update)
    {
        var after = update(Session(s)).Clean(Content.Count(s));
        Change(Changes.Session, st => st.Hifdh[s.ToString()] = after);
    }

    public void SetSurahSpeed(float speed) => Change(Changes.Settings, s => s.SurahSpeed = speed);

    public void SetTheme(string theme) => Change(Changes.Theme, s => s.Theme = theme);

    public void SetGoal(int goal) => CommitProgress(p => (p with { Goal = goal }).Clean());

    /// <summary>Runs a progress change through ProgressRules.Commit and raises its celebrations.</summary>
    private void CommitProgress(Func<Progress, Progress> update, Changes extra = Changes.None, Library? library = null,
        IEnumerable<Celebration>? more = null)
    {
        List<Celebration> celebrations;
        lock (gate)
        {
            if (library is not null) state.Library = library;
            (state.Progress, celebrations) = ProgressRules.Commit(state.Progress, state.Library, update);
            Save();
        }
        Changed?.Invoke(Changes.Progress | extra);
        foreach (var c in celebrations.Concat(more ?? [])) Celebrated?.Invoke(c);
    }

    public void RecordPage() => CommitProgress(p => ProgressRules.Bump(p, "pages", 1, 5));

    public void RecordListen() => CommitProgress(p => ProgressRules.Bump(p, "listened", 1, 5));

    public void RecordSurah(int reciterId) => CommitProgress(p =>
        ProgressRules.Bump(p, "listened", 1, 10) with { Reciters = [.. p.Reciters.Where(r => r != reciterId), reciterId] });

    /// <summary>Marks an ayah memorised or not; completing a surah celebrates it.</summary>
    public void ToggleLearned(int s, int a)
    {
        var learned = Library.LearnedIn(s);
        var on = !learned.Contains(a);
        var list = on ? [.. learned, a] : learned.Where(x => x != a).ToList();
        var library = Library with { Learned = new(Library.Learned) { [s.ToString()] = list } };
        var memorized = on && list.Count >= Content.Count(s) ? [new Celebration.SurahMemorized(s)] : new List<Celebration>();
        CommitProgress(p => ProgressRules.Bump(p, "learned", on ? 1 : -1, on ? 10 : -10),
            Changes.Library | Changes.Learned, library, memorized);
    }

    /// <summary>The track that just started becomes the resume point, from its beginning.</summary>
    public void AddRecentTrack(AudioTrack track)
    {
        if (LastPlayback?.Track == track) return;
        Change(Changes.Library, s => s.LastPlayback = new LastPlayback(track, 0));
    }

    public void SaveLastPlayback(LastPlayback last)
    {
        lock (gate) { state.LastPlayback = last; Save(); }
    }

    /// <summary>Records the reading position and puts the surah first among the recent ones.</summary>
    public void Remember(int surah, int? ayah = null) => UpdateLibrary(l => (l with
    {
        Surah = surah,
        Ayah = ayah ?? 1,
        Recent = [surah, .. l.Recent.Where(n => n != surah)],
    }).Clean());

    public JsonObject ExportSnapshot()
    {
        lock (gate)
            return new JsonObject
            {
                ["format"] = 1,
                ["playlists"] = JsonSerializer.Serialize(state.Playlists, Json),
                ["study"] = JsonSerializer.Serialize(state.Study, Json),
                ["favorites"] = JsonSerializer.Serialize(state.Library.FavoriteSurahs, Json),
                ["reciters"] = JsonSerializer.Serialize(state.Library.FavoriteReciters, Json),
                ["progress"] = JsonSerializer.Serialize(state.LastPlayback, Json),
            };
    }

    /// <summary>Applies a validated snapshot whole; an invalid one throws and changes nothing.</summary>
    public void Restore(JsonObject snapshot)
    {
        SnapshotValidation.Validated valid;
        try { valid = SnapshotValidation.Validate(snapshot); }
        catch (Exception e) when (e is not InvalidDataException) { throw new InvalidDataException("Invalid backup", e); }
        Change(Changes.Data | Changes.Playlists | Changes.Study | Changes.Library | Changes.Language | Changes.Settings, s =>
        {
            s.Playlists = valid.Playlists;
            s.Study = valid.Study;
            s.Library = s.Library with { FavoriteSurahs = valid.FavoriteSurahs, FavoriteReciters = valid.FavoriteReciters };
            s.LastPlayback = valid.Progress;
        });
    }

    public void ClearAll() => Change((Changes)~0 & ~Changes.Downloads, s =>
    {
        var fresh = new State();
        (s.Library, s.Study, s.Theme, s.Playlists, s.Progress, s.SurahSpeed, s.LastPlayback, s.Hifdh) =
            (fresh.Library, fresh.Study, fresh.Theme, fresh.Playlists, fresh.Progress, fresh.SurahSpeed, fresh.LastPlayback, fresh.Hifdh);
    });

    public void Flush()
    {
        lock (gate) Save();
    }

    /// <summary>Writes through a temporary file so a crash mid-write keeps the previous copy.</summary>
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, file, true);
    }
}
