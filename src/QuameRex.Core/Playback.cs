/*
 * Clamps a memorisation plan into valid ranges and holds the player's state as an immutable
 * record. Clean bounds the verse numbers by the verse count of the plan's surah. It also limits
 * the repeats, cycles, pause and speed, and swaps an unknown reciter for the first known reciter.
 */
namespace QuameRex.Core;

public sealed record HifdhPlan(int Surah, int From, int Start, int End, int Repeat, int Cycles, int Pause, float Speed, string Reciter, bool Practice)
{
    public HifdhPlan Clean()
    {
        var count = Content.Count(Surah);
        var start = Math.Clamp(Start, 1, count);
        // End is clamped starting from the already clamped start, so End is never below Start. For
        // example, with 7 verses, Start 9 and End 3 both become 7.
        var end = Math.Clamp(End, start, count);
        return this with
        {
            From = Math.Clamp(From, 1, count),
            Start = start,
            End = end,
            Repeat = Math.Clamp(Repeat, 0, 10),
            Cycles = Math.Clamp(Cycles, 0, 10),
            Pause = Math.Clamp(Pause, 0, 30),
            Speed = Math.Clamp(Speed, .5f, 2),
            Reciter = Content.VerseReciters.Any(r => r.Id == Reciter) ? Reciter : Content.VerseReciters[0].Id,
        };
    }
}

/// <summary>
/// Each change produces a new state through a with expression.
/// </summary>
public sealed record PlayerState
{
    public Media? Media { get; init; }
    public bool Playing { get; init; }
    public Phase Phase { get; init; }
    public IReadOnlyList<string> Queue { get; init; } = Array.Empty<string>();
    public int Index { get; init; }
    public float Speed { get; init; } = 1;
    public RepeatMode Repeat { get; init; }
    public bool Shuffle { get; init; }
    public HifdhPlan? Plan { get; init; }
    public int Cycle { get; init; } = 1;
    public bool Holding { get; init; }
    public int SleepMinutes { get; init; }
    public DateTime? SleepEndsAt { get; init; }
    public bool Error { get; init; }

    /// <summary>
    /// These typed views return null when Media is null or is a different kind of media.
    /// </summary>
    public Media.Ayah? Ayah => Media as Media.Ayah;
    public Media.Recitation? Surah => Media as Media.Recitation;
    public Media.Station? Station => Media as Media.Station;
    /// <summary>
    /// The state counts as running during the Gap phase even when nothing is playing.
    /// </summary>
    public bool Running => Playing || Phase == Phase.Gap;
}
