/*
 * Computes study progress from immutable snapshots: levels, streaks, weekly summaries and badges
 * are read from a Progress and a Library without changing either. Bump returns a copy with one of
 * today's counters and the XP adjusted. Commit runs any such update and compares the snapshots
 * before and after to collect celebrations. It then folds new badges and the best streak into the
 * snapshot it returns, which the caller stores.
 */
using System.Globalization;

namespace QuameRex.Core;

/// <summary>
/// The progress rules as pure functions: dates, streak, levels, badges.
/// They read a <see cref="Progress"/>/<see cref="Library"/> and return new
/// snapshots — never a storage reference, never a read-modify-write on a
/// live object. <see cref="Commit"/> is the single path for any change: it
/// applies the update and derives goal/level/badge celebrations from the
/// honest before→after difference.
/// </summary>
public static class ProgressRules
{
    public static readonly IReadOnlyList<int> Goals = [5, 10, 20, 50];

    /// <summary>
    /// Uses the device's local clock, so the day rolls over at local midnight; every optional date
    /// parameter falls back to this.
    /// </summary>
    public static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Invariant culture keeps the key in ISO form whatever the device locale; these strings index
    /// Progress.Days.
    /// </summary>
    public static string Key(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Key() => Key(Today());

    // MARK: Levels
    //
    // Level n spans XP: 50(n−1)n … 50n(n+1) — thresholds 0, 100,
    // 300, 600, 1000, 1500, 2100, 2800 …

    public static (int Level, int Floor, int Ceiling) LevelOf(int xp)
    {
        // Climbs one level while xp reaches the next threshold: for xp 250, 250 ≥ 100 lifts to
        // level 2 and 250 < 300 stops, giving (2, 100, 300); negative xp stays at level 1.
        var level = 1;
        while (xp >= 50 * (level + 1) * level) level += 1;
        return (level, 50 * level * (level - 1), 50 * (level + 1) * level);
    }

    public static double Ratio(int xp)
    {
        var (_, floor, ceiling) = LevelOf(xp);
        // Fraction of the current level filled: xp 250 gives (250 − 100) / (300 − 100) = 0.75, and
        // negative xp is clamped to 0.
        return Math.Clamp((double)(xp - floor) / (ceiling - floor), 0, 1);
    }

    // MARK: Streak

    static bool ActiveOn(Progress p, DateOnly day)
        => p.Days.TryGetValue(Key(day), out var a) && a.Active;

    public static int Streak(Progress p, DateOnly? today = null)
    {
        var t = today ?? Today();
        // Before today's goal is reached the streak still counts back from
        // yesterday — the day isn't over yet.
        var day = ActiveOn(p, t) ? t : t.AddDays(-1);
        // Counts back until the first day without an active entry; active yesterday and the day
        // before, but not yet today, gives 2.
        var n = 0;
        while (ActiveOn(p, day)) { n++; day = day.AddDays(-1); }
        return n;
    }

    // MARK: Summaries

    /// <summary>The last seven days up to today, oldest first.</summary>
    public static List<(DateOnly Date, DayActivity Activity)> LastWeek(Progress p, DateOnly? today = null)
    {
        var t = today ?? Today();
        // Offsets run 6 down to 0, so the list goes from six days ago to today, and missing days
        // appear as zeros.
        return Enumerable.Range(0, 7).Reverse()
            .Select(back => t.AddDays(-back))
            .Select(d => (d, p.Days.GetValueOrDefault(Key(d)) ?? new DayActivity(0, 0, 0)))
            .ToList();
    }

    /// <summary>
    /// Sums every stored day, not only the last week; an empty history gives zeros.
    /// </summary>
    public static DayActivity Totals(Progress p) => p.Days.Values.Aggregate(
        new DayActivity(0, 0, 0),
        (t, d) => new DayActivity(t.Listened + d.Listened, t.Learned + d.Learned, t.Pages + d.Pages));

    public static int ListenedOn(Progress p, DateOnly day)
        => p.Days.GetValueOrDefault(Key(day))?.Listened ?? 0;

    // MARK: Badges

    public static readonly IReadOnlyList<string> BadgeIds =
    [
        "first-listen", "listen-100", "listen-1000",
        "first-learned", "learned-50", "learned-300",
        "fatiha", "surah-complete",
        "streak-3", "streak-7", "streak-30",
        "goal", "explorer", "reader",
    ];

    /// <summary>Badges earned by the snapshot, in display order.</summary>
    public static List<string> Earned(Progress p, Library library, DateOnly? today = null)
    {
        var t = today ?? Today();
        var totals = Totals(p);
        var learned = library.LearnedTotal;
        var streak = Streak(p, t);
        // A surah "complete" by number.
        bool Complete(int s) => library.LearnedIn(s).Count >= Content.Count(s);
        // Filtering keeps this order, which matches BadgeIds; the goal badge looks only at today,
        // so it can leave this list the next day while Commit keeps it stored.
        return new List<(string Id, bool On)>
        {
            ("first-listen", totals.Listened >= 1),
            ("listen-100", totals.Listened >= 100),
            ("listen-1000", totals.Listened >= 1000),
            ("first-learned", learned >= 1),
            ("learned-50", learned >= 50),
            ("learned-300", learned >= 300),
            ("fatiha", Complete(1)),
            ("surah-complete", library.Learned.Keys.Any(k => int.TryParse(k, out var s) && s is >= 1 and <= 114 && Complete(s))),
            ("streak-3", streak >= 3),
            ("streak-7", streak >= 7),
            ("streak-30", streak >= 30),
            ("goal", ListenedOn(p, t) >= p.Goal),
            ("explorer", p.Reciters.Count >= 5),
            ("reader", totals.Pages >= 20),
        }.Where(x => x.On).Select(x => x.Id).ToList();
    }

    /// <summary>Progress toward a badge's nearest threshold: (value, goal).</summary>
    public static (int Value, int Goal) BadgeProgress(string id, Progress p, Library library, DateOnly? today = null)
    {
        var t = today ?? Today();
        var totals = Totals(p);
        var streak = Streak(p, t);
        // The most advanced surah by learned fraction.
        var mostAdvanced = Enumerable.Range(1, 114)
            .MaxBy(s => (double)library.LearnedIn(s).Count / Content.Count(s));
        // The surah badge measures the surah with the highest learned fraction, and MaxBy takes
        // the lowest-numbered one on a tie; unknown ids give (0, 1).
        var (value, target) = id switch
        {
            "first-listen" => (totals.Listened, 1),
            "listen-100" => (totals.Listened, 100),
            "listen-1000" => (totals.Listened, 1000),
            "first-learned" => (library.LearnedTotal, 1),
            "learned-50" => (library.LearnedTotal, 50),
            "learned-300" => (library.LearnedTotal, 300),
            "fatiha" => (library.LearnedIn(1).Count, Content.Count(1)),
            "surah-complete" => (library.LearnedIn(mostAdvanced).Count, Content.Count(mostAdvanced)),
            "streak-3" => (streak, 3),
            "streak-7" => (streak, 7),
            "streak-30" => (streak, 30),
            "goal" => (ListenedOn(p, t), p.Goal),
            "explorer" => (p.Reciters.Count, 5),
            "reader" => (totals.Pages, 20),
            _ => (0, 1),
        };
        // Caps the value so a bar never overfills: 150 listens toward listen-100 reports (100,
        // 100).
        return (Math.Min(value, target), target);
    }

    // MARK: Updates

    /// <summary>A snapshot with one day's counter changed (the same optimistic
    /// change the UI shows before the sync confirms).</summary>
    public static Progress Bump(Progress p, string field, int by, int xp, DateOnly? today = null)
    {
        var key = Key(today ?? Today());
        var day = p.Days.GetValueOrDefault(key) ?? new DayActivity(0, 0, 0);
        // Any field other than listened or learned changes Pages; each counter is floored at 0, so
        // a negative amount can undo but never go below zero.
        var updated = field switch
        {
            "listened" => day with { Listened = Math.Max(day.Listened + by, 0) },
            "learned" => day with { Learned = Math.Max(day.Learned + by, 0) },
            _ => day with { Pages = Math.Max(day.Pages + by, 0) },
        };
        // Builds a new Days collection from the old entries plus today's, leaving the input
        // snapshot unchanged; XP is floored at 0 too.
        return p with { Xp = Math.Max(p.Xp + xp, 0), Days = new(p.Days) { [key] = updated } };
    }

    /// <summary>
    /// The single path for a progress change: applies <paramref name="update"/>
    /// to the current snapshot and derives celebrations honestly from the
    /// before→after difference. The caller stores the snapshot.
    /// </summary>
    public static (Progress Progress, List<Celebration> Celebrations) Commit(
        Progress before, Library library, Func<Progress, Progress> update, DateOnly? today = null)
    {
        var t = today ?? Today();
        var next = update(before);
        var celebrations = new List<Celebration>();
        // Celebrations come in a fixed order: XP gain, goal, level up, then each new badge.
        if (next.Xp > before.Xp) celebrations.Add(new Celebration.XpGain(next.Xp - before.Xp));
        // A goal that was already reached earlier today celebrates only once.
        if (ListenedOn(before, t) < before.Goal && ListenedOn(next, t) >= next.Goal)
            celebrations.Add(new Celebration.GoalReached());
        // A gain from 280 to 320 xp crosses the 300 threshold and reports level 3.
        if (LevelOf(next.Xp).Level > LevelOf(before.Xp).Level)
            celebrations.Add(new Celebration.LevelUp(LevelOf(next.Xp).Level));
        // Only badges earned now and not yet stored are appended and celebrated, so each is
        // celebrated once and stored badges stay even if their condition later fails.
        var newBadges = Earned(next, library, t).Where(b => !next.Badges.Contains(b)).ToList();
        // BestStreak only rises, taking the updated streak when it is longer.
        next = next with
        {
            Badges = [.. next.Badges, .. newBadges],
            BestStreak = Math.Max(next.BestStreak, Streak(next, t)),
        };
        celebrations.AddRange(newBadges.Select(b => new Celebration.BadgeUnlocked(b)));
        return (next, celebrations);
    }
}
