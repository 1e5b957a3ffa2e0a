/*
 * Turns a backup or sync snapshot, a JSON object whose playlists, study, favorites, reciters and
 * progress sections are each held as a JSON string, into typed data. It throws
 * InvalidDataException on the first rule that fails. Each section is deserialized with the shared
 * AppStore.Json options and checked through ValidateTrack, ValidateStudy and Ints, so either the
 * whole snapshot is returned or nothing is.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRex.Core;

/// <summary>Strict schema validation of a backup/sync snapshot before it is applied.</summary>
public static class SnapshotValidation {
    /// <summary>
    /// All checks go through here, so every failure carries the same message and callers cannot
    /// tell which rule failed.
    /// </summary>
    private static void Require(bool condition) { if (!condition) throw new InvalidDataException("Invalid backup"); }

    public sealed record Validated(List<Playlist> Playlists, StudySettings Study,
        List<int> FavoriteSurahs, List<int> FavoriteReciters, LastPlayback? Progress);

    public static Validated Validate(JsonObject snapshot) {
        // A missing format field gives null, which is not equal to 1, so the check fails here
        // instead of throwing a null reference.
        Require(snapshot["format"]?.GetValue<int>() == 1);
        var playlists = JsonSerializer.Deserialize<List<Playlist>>(snapshot["playlists"]!.GetValue<string>(), AppStore.Json)!;
        // Ids must be unique: ids a, b, a give 2 distinct values against a count of 3, so the
        // check fails.
        Require(playlists is not null && playlists.Count <= 200 && playlists.Select(p => p.Id).Distinct().Count() == playlists.Count);
        foreach (var p in playlists) {
            Require(!string.IsNullOrWhiteSpace(p.Id) && !string.IsNullOrWhiteSpace(p.Name) && p.Name.Length <= 80
                && (p.Tracks?.Count ?? 0) <= 1000);
            foreach (var track in p.Tracks ?? new List<AudioTrack>()) ValidateTrack(track);
        }
        // The whole study document must be structurally valid: reusing the existing settings as
        // fallback would merge a half-valid payload (e.g. an invalid start date) and save a partially
        // applied state, breaking atomic cross-device restore.
        Require(JsonNode.Parse(snapshot["study"]!.GetValue<string>()) is JsonObject);
        var study = JsonSerializer.Deserialize<StudySettings>(snapshot["study"]!.GetValue<string>(), AppStore.Json)!;
        ValidateStudy(study);
        var favoriteSurahs = Ints(snapshot["favorites"]!.GetValue<string>());
        var favoriteReciters = Ints(snapshot["reciters"]!.GetValue<string>());
        Require(favoriteSurahs.All(n => n is >= 1 and <= 114));
        var progress = JsonSerializer.Deserialize<LastPlayback>(snapshot["progress"]!.GetValue<string>(), AppStore.Json);
        if (progress is not null) {
            Require(progress.PositionMs >= 0);
            ValidateTrack(progress.Track);
        }
        return new Validated(playlists, study.Clean(), favoriteSurahs, favoriteReciters, progress);
    }

    /// <summary>
    /// Parses a JSON array of at most 1000 numbers into ints; 3.0 becomes 3, while 3.5, a string or
    /// a value outside int range fails.
    /// </summary>
    private static List<int> Ints(string raw) {
        var a = JsonNode.Parse(raw) as JsonArray;
        Require(a is not null && a.Count <= 1000);
        return a!.Select(v => {
            Require(v is JsonValue jv && jv.TryGetValue<double>(out var d) && d == Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue);
            return (int)v!.GetValue<double>();
        }).ToList();
    }

    public static void ValidateStudy(StudySettings study) {
        Require(study.Language is not null);
        // A ReminderHour of -1 is accepted alongside the hours 0 to 23.
        Require(study.DailyPages is >= 1 and <= 30 && study.ReminderHour is >= -1 and <= 23);
        // The start date must be a real calendar date.
        Require(DateOnly.TryParseExact(study.StartDate, "yyyy-MM-dd", out _));
        Require(study.CompletedPages is null || study.CompletedPages.All(p => p is >= 1 and <= 604));
        var revisions = study.Revisions ?? new List<Revision>();
        Require(revisions.Count <= 1000 && revisions.Select(r => r.Id).Distinct().Count() == revisions.Count);
        foreach (var r in revisions) {
            // A revision's verse range must lie inside its surah: From is at least 1, To is not
            // below From, and To does not exceed Content.Count for that surah.
            Require(!string.IsNullOrWhiteSpace(r.Id) && r.Surah is >= 1 and <= 114 && r.From >= 1 && r.To >= r.From
                && r.To <= Content.Count(r.Surah) && r.Interval is >= 1 and <= 365);
            Require(DateOnly.TryParseExact(r.Due, "yyyy-MM-dd", out _));
        }
    }

    private static void ValidateTrack(AudioTrack? track) {
        Require(track is not null && track.SurahNumber is >= 1 and <= 114
            && !string.IsNullOrWhiteSpace(track.SurahName) && !string.IsNullOrWhiteSpace(track.ReciterName)
            && track.AudioUrl?.StartsWith("https://", StringComparison.Ordinal) == true);
    }
}
