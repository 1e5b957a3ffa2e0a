/*
 * Holds the user's saved state as immutable records and brings stored values back into range.
 * Library keeps position, favourites, saved and memorised ayahs, recent surahs and mushaf
 * settings; HifdhSession keeps a drill range with its player choices; DayActivity scores one day.
 * Each Clean returns a corrected copy through `with`, checking surahs against 1–114, ayahs against
 * `Content.Counts` indexed by surah minus one, and reciter ids against `Content.VerseReciters`.
 * `HifdhSession.Default` builds a whole-surah session and passes it through Clean.
 */
namespace QuameRex.Core;

/// <summary>
/// A remembered ayah. `S` and `A` are 1-based.
/// </summary>
public sealed record SavedAyah(int S, int A);

/// <summary>
/// The personal Library: favourites, the saved-ayah inbox, what has been learned and
/// the recently opened surahs.
/// </summary>
public sealed record Library
{
    public int Surah { get; init; } = 1;
    public int Ayah { get; init; } = 1;
    public int Reciter { get; init; } = 54;

    public string AyahReciter { get; init; } = "ar.alafasy";

    /// <summary>Surah numbers the user has marked as favourite.</summary>
    public List<int> FavoriteSurahs { get; init; } = new();

    /// <summary>Ids of the reciters the user has starred.</summary>
    public List<int> FavoriteReciters { get; init; } = new();

    /// <summary>The saved-ayah inbox.</summary>
    public List<SavedAyah> SavedAyahs { get; init; } = new();

    /// <summary>Memorised ayahs per surah, keyed by surah number as a decimal string.</summary>
    public Dictionary<string, List<int>> Learned { get; init; } = new();

    /// <summary>The recently opened surahs.</summary>
    public List<int> Recent { get; init; } = new();

    /// <summary>
    /// The mushaf page (1-based) the mushaf screen opens on.
    /// </summary>
    public int MushafPage { get; init; } = 1;

    /// <summary>
    /// Text scale as a percentage.
    /// </summary>
    public int MushafZoom { get; init; } = 100;

    /// <summary>
    /// "single" (one page per view) or "spread" (two facing pages side by side).
    /// </summary>
    public string MushafMode { get; init; } = "single";

    public bool Tajweed { get; init; } = true;

    public bool Translit { get; init; } = true;

    public bool Translation { get; init; } = true;

    /// <summary>The memorised ayahs of one surah.</summary>
    public List<int> LearnedIn(int s) => Learned.GetValueOrDefault(s.ToString()) ?? new();

    /// <summary>How many ayahs are memorised across the whole Quran.</summary>
    public int LearnedTotal => Learned.Values.Sum(v => v.Count);

    /// <summary>Whether an ayah is already saved.</summary>
    public bool IsSaved(int s, int a) => SavedAyahs.Any(x => x.S == s && x.A == a);

    /// <summary>
    /// Checks every field against the Quran's shape and the list caps, so a malformed
    /// entry — a surah of 999, an ayah past the end of its surah, an unknown mushaf mode —
    /// is dropped or reset rather than handed to the reading screen.
    /// </summary>
    public Library Clean()
    {
        var counts = Content.Counts;
        var surah = Math.Clamp(Surah, 1, 114);
        return this with
        {
            Surah = surah,
            Ayah = Math.Clamp(Ayah, 1, counts[surah - 1]),
            AyahReciter = Content.VerseReciters.Any(r => r.Id == AyahReciter)
                ? AyahReciter
                : Content.VerseReciters[0].Id,
            FavoriteSurahs = (FavoriteSurahs ?? new())
                .Where(n => n is >= 1 and <= 114).Distinct().ToList(),
            FavoriteReciters = (FavoriteReciters ?? new()).Distinct().Take(1000).ToList(),
            SavedAyahs = (SavedAyahs ?? new())
                .Where(x => x is { S: >= 1 and <= 114, A: >= 1 } && x.A <= counts[x.S - 1])
                .Distinct().Take(5000).ToList(),
            Learned = (Learned ?? new())
                .Where(kv => int.TryParse(kv.Key, out var n) && n is >= 1 and <= 114)
                .ToDictionary(
                    kv => kv.Key,
                    kv => (kv.Value ?? new()).Where(a => a >= 1 && a <= counts[int.Parse(kv.Key) - 1]).Distinct().ToList()),
            Recent = (Recent ?? new()).Where(n => n is >= 1 and <= 114).Distinct().Take(8).ToList(),
            MushafPage = Math.Clamp(MushafPage, 1, 604),
            MushafZoom = Math.Clamp(MushafZoom, 80, 160),
            MushafMode = MushafMode == "spread" ? "spread" : "single",
        };
    }
}

/// <summary>
/// The Hifdh learning position: the selected range, the verse being practised, the
/// reciter and the player settings.
/// </summary>
public sealed record HifdhSession
{
    public static readonly IReadOnlyList<int> Repeats = [1, 2, 3, 5, 10, 0];
    public static readonly IReadOnlyList<float> Speeds = [0.5f, 0.75f, 0.9f, 1f, 1.15f, 1.25f, 1.5f, 2f];
    public static readonly IReadOnlyList<int> Pauses = [0, 1, 2, 3, 5, 10];

    public int Start { get; init; } = 1;
    public int End { get; init; } = 1;
    public int Ayah { get; init; } = 1;
    public string Reciter { get; init; } = "ar.alafasy";
    public float Speed { get; init; } = 1f;

    public int Repeat { get; init; } = 1;

    public int Cycles { get; init; } = 1;
    public int Pause { get; init; } = 3;

    public HifdhSession Clean(int count)
    {
        // Raising count to 1 keeps every Clamp maximum at or above its minimum, since Math.Clamp
        // throws when min exceeds max.
        count = Math.Max(count, 1);
        var start = Math.Clamp(Start, 1, count);
        // End is clamped from Start upward, so the range is never reversed: with count 7, Start 9
        // and End 3 give Start 7 and End 7.
        var end = Math.Clamp(End, start, count);
        return this with
        {
            Start = start,
            End = end,
            Ayah = Math.Clamp(Ayah, 1, count),
            Reciter = Content.VerseReciters.Any(r => r.Id == Reciter)
                ? Reciter
                : Content.VerseReciters[0].Id,
            // A value that is not one of the labelled choices falls back to the default.
            Speed = Speeds.Contains(Speed) ? Speed : 1f,
            Repeat = Repeats.Contains(Repeat) ? Repeat : 1,
            Cycles = Repeats.Contains(Cycles) ? Cycles : 1,
            Pause = Pauses.Contains(Pause) ? Pause : 3,
        };
    }

    public static HifdhSession Default(int count, string reciter, int ayah = 1) =>
        new HifdhSession { Start = 1, End = count, Ayah = Math.Clamp(ayah, 1, Math.Max(count, 1)), Reciter = reciter }.Clean(count);
}

/// <summary>One day's score.</summary>
public sealed record DayActivity(int Listened = 0, int Learned = 0, int Pages = 0)
{
    /// <summary>
    /// Active is true when the three scores sum above zero.
    /// </summary>
    public bool Active => Listened + Learned + Pages > 0;
}
