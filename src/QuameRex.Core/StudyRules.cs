/*
 * Schedules the next review of a revision from a grade, lists the plan pages that are due but not
 * yet done, and reorders lists. Each method returns a new value instead of changing its input, and
 * any omitted date falls back to ProgressRules.Today().
 */
namespace QuameRex.Core;

public static class StudyRules
{
    public static Revision Reviewed(Revision revision, int grade, DateOnly? today = null)
    {
        // Grade 0 resets the interval to 1 day, grade 1 multiplies it by 1.8 with a floor of 2,
        // and any other grade multiplies it by 2.5 with a floor of 3. For example, an interval of
        // 10 with grade 2 becomes 25.
        var days = grade switch { 0 => 1, 1 => Math.Max((int)(revision.Interval * 1.8), 2), _ => Math.Max((int)(revision.Interval * 2.5), 3) };
        // The interval is capped at one year.
        var interval = Math.Min(days, 365);
        return revision with { Interval = interval, Due = ProgressRules.Key((today ?? ProgressRules.Today()).AddDays(interval)) };
    }

    public static List<int> PendingPages(StudySettings settings, DateOnly? today = null)
    {
        var date = today ?? ProgressRules.Today();
        var start = DateOnly.ParseExact(settings.StartDate, "yyyy-MM-dd");
        if (date < start) return new();
        // The elapsed days, counting the start day, are multiplied by the daily pages, which are
        // clamped to 1–30, and the result is capped at 604. For example, a start date of yesterday
        // with 5 daily pages gives 10 pages.
        var count = Math.Min(Math.Max(date.DayNumber - start.DayNumber + 1, 1) * Math.Clamp(settings.DailyPages, 1, 30), 604);
        var done = settings.CompletedPages.ToHashSet();
        return Enumerable.Range(1, count).Where(p => !done.Contains(p)).ToList();
    }

    public static List<T> Move<T>(List<T> items, int from, int to)
    {
        // If either index is out of range, the same list instance comes back unchanged. Otherwise
        // the list is copied, so the caller's list is never modified.
        if (from < 0 || from >= items.Count || to < 0 || to >= items.Count) return items;
        var next = new List<T>(items);
        var item = next[from];
        next.RemoveAt(from);
        next.Insert(to, item);
        return next;
    }
}
