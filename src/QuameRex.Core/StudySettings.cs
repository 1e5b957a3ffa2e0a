/*
 * Holds study preferences and scheduled verse revisions as immutable records whose defaults form a
 * usable starting value. Clean rebuilds any instance, including one with null lists or strings,
 * into a value within fixed ranges.
 */
namespace QuameRex.Core;

/// <summary>
/// One scheduled revision: a verse range of a surah that comes back on
/// <see cref="Due"/> (<c>yyyy-MM-dd</c>) after <see cref="Interval"/> days.
/// </summary>
public sealed record Revision
{
    /// <summary>
    /// A new revision gets a fresh GUID; Clean fills an empty Id and keeps only the first revision
    /// for a repeated Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public int Surah { get; init; }
    public int From { get; init; }
    public int To { get; init; }
    /// <summary>
    /// Defaults to today's key, so a new revision is due at once.
    /// </summary>
    public string Due { get; init; } = ProgressRules.Key();
    public int Interval { get; init; } = 1;
}

/// <summary>
/// Study preferences: mushaf reading size, daily pace, the pages already
/// read and the scheduled revisions. Pure value.
/// </summary>
public sealed record StudySettings
{
    public string Language { get; init; } = Languages.Device();
    /// <summary>
    /// Clean resets a size outside 18…44 to 28 rather than clamping it; it clamps DailyPages to
    /// 1…30 and ReminderHour to −1…23, so −5 becomes off.
    /// </summary>
    public float FontSize { get; init; } = 28;
    /// <summary>Mushaf pages a day.</summary>
    public int DailyPages { get; init; } = 2;
    /// <summary>The day the plan starts (yyyy-MM-dd).</summary>
    public string StartDate { get; init; } = ProgressRules.Key();
    /// <summary>
    /// Clean keeps pages 1…604 in first-seen order without duplicates, and an unparsable StartDate
    /// becomes today.
    /// </summary>
    public List<int> CompletedPages { get; init; } = [];
    /// <summary>
    /// Clean drops a revision with a surah outside 1…114, an empty range, a range past the surah's
    /// verse count or an unparsable Due, and clamps Interval to 1…365.
    /// </summary>
    public List<Revision> Revisions { get; init; } = [];
    /// <summary>Download only over Wi-Fi when on.</summary>
    public bool WifiOnly { get; init; } = true;
    /// <summary>Hour (0…23) of the daily reminder; negative = off.</summary>
    public int ReminderHour { get; init; } = -1;
    /// <summary>Keep the screen awake during playback.</summary>
    public bool KeepScreenOn { get; init; } = true;
    /// <summary>The first-run welcome was completed or skipped.</summary>
    public bool Onboarded { get; init; }

    /// <summary>Normalize partial or foreign input into a valid, coherent value.</summary>
    public StudySettings Clean() => this with
    {
        Language = Languages.Normalize(Language),
        FontSize = FontSize is >= 18 and <= 44 ? FontSize : 28,
        DailyPages = Math.Clamp(DailyPages, 1, 30),
        StartDate = DateOnly.TryParseExact($"{StartDate ?? ""}", "yyyy-MM-dd", out _)
            ? StartDate! : ProgressRules.Key(),
        CompletedPages = (CompletedPages ?? [])
            .Where(p => p is >= 1 and <= 604).Distinct().ToList(),
        Revisions = (Revisions ?? [])
            .Where(r => r is not null && r.Surah is >= 1 and <= 114 && r.From >= 1
                && r.To >= r.From && r.To <= Content.Count(r.Surah)
                && DateOnly.TryParseExact($"{r.Due ?? ""}", "yyyy-MM-dd", out _))
            .Select(r => r with
            {
                Id = string.IsNullOrEmpty(r.Id) ? Guid.NewGuid().ToString() : r.Id,
                Interval = Math.Clamp(r.Interval, 1, 365),
            })
            // A tampered blob can carry enormous lists; keep at most 1000 revisions.
            .DistinctBy(r => r.Id).Take(1000).ToList(),
        ReminderHour = Math.Clamp(ReminderHour, -1, 23),
    };
}
