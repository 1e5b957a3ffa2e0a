/*
 * Holds the learner profile record and the celebration events it can raise. Clean returns a tidied
 * copy: counts are floored at zero, unusable day entries are dropped, badges and the goal are
 * checked against ProgressRules, and reciters are deduplicated and capped.
 */
namespace QuameRex.Core;

/// <summary>The local profile. Everything is clamped/pruned by <see cref="Clean"/> after load or merge so a
/// hand-edited or old file can never produce a negative value or a blown-up payload.</summary>
public sealed record Progress
{
    public int Xp { get; init; }
    /// <summary>
    /// Keyed by day in yyyy-MM-dd form; Clean drops other keys and null values.
    /// </summary>
    public Dictionary<string, DayActivity> Days { get; init; } = [];
    public int BestStreak { get; init; }
    public List<string> Badges { get; init; } = [];
    public int Goal { get; init; } = 10;
    /// <summary>
    /// Clean keeps the first occurrence of each number and at most 500.
    /// </summary>
    public List<int> Reciters { get; init; } = [];

    /// <summary>
    /// A 'with' copy, so this instance is unchanged; e.g. Goal 7, if absent from Goals, becomes 10.
    /// </summary>
    public Progress Clean() => this with
    {
        Xp = Math.Max(Xp, 0),
        Days = (Days ?? []).Where(kv => kv.Value is not null && DateOnly.TryParseExact(kv.Key, "yyyy-MM-dd", out _))
            .ToDictionary(kv => kv.Key, kv => new DayActivity(Math.Max(kv.Value.Listened, 0), Math.Max(kv.Value.Learned, 0), Math.Max(kv.Value.Pages, 0))),
        BestStreak = Math.Max(BestStreak, 0),
        Badges = (Badges ?? []).Where(id => ProgressRules.BadgeIds.Contains(id)).Distinct().ToList(),
        Goal = ProgressRules.Goals.Contains(Goal) ? Goal : 10,
        Reciters = (Reciters ?? []).Distinct().Take(500).ToList()
    };
}

/// <summary>A celebration moment emitted by <see cref="ProgressRules.ApplyAudio"/> / <see cref="ProgressRules.ApplyLearning"/>.</summary>
public abstract record Celebration
{
    public sealed record XpGain(int Xp) : Celebration;
    public sealed record BadgeUnlocked(string Badge) : Celebration;
    public sealed record LevelUp(int Level) : Celebration;
    /// <summary>
    /// The only case carrying no value.
    /// </summary>
    public sealed record GoalReached : Celebration;
    public sealed record SurahMemorized(int Surah) : Celebration;
}
