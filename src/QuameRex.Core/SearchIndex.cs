/*
 * Turns a palette query into hits appended in group order: an optional verse, up to eight surahs,
 * then, for non-numeric queries of two or more characters, up to six reciters and four articles.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace QuameRex.Core;

/// One row of the search palette. <see cref="Route"/> is the in-app path and
/// <see cref="Group"/> the section label.
public sealed record SearchHit(string Key, string Route, string Label, string? Detail, string? Arabic, string Group);

public static partial class SearchIndex
{
    [GeneratedRegex(@"^(\d{1,3})\s*[:.\s]\s*(\d{1,3})$")]
    private static partial Regex VerseRef();

    [GeneratedRegex(@"^\d{1,3}$")]
    private static partial Regex Number();

    /// Palette index: navigation targets only, not an exhaustive offline corpus of content.
    public static List<SearchHit> Find(string query, string locale)
    {
        var q = TextMatch.Normalize(query.Trim());
        var hits = new List<SearchHit>();
        if (q.Length == 0) return hits;
        var surahs = Content.Surahs(locale);

        // Uses the trimmed raw query because Normalize drops the separator; "2:255", "2.255" and
        // "2 255" all mean chapter 2, verse 255.
        if (VerseRef().Match(query.Trim()) is { Success: true } g)
        {
            var (s, a) = (int.Parse(g.Groups[1].Value), int.Parse(g.Groups[2].Value));
            // Out-of-range references such as "115:1" add no verse hit; indexing by s - 1 expects
            // surahs in chapter order.
            if (s >= 1 && s <= 114 && a >= 1 && a <= surahs[s - 1].Ayahs) { var m = surahs[s - 1]; hits.Add(new($"v{s}:{a}", $"surah/{s}/{a}", $"{s}:{a} · {m.Name}", null, m.Ar, "verse")); }
        }

        var number = Number().IsMatch(query.Trim()) ? int.Parse(query.Trim()) : 0;
        var lq = TextMatch.Loose(query.Trim());
        // The number match leads and is excluded from the name matches, which rank prefix hits on
        // Name or En first, then by number; Take(8) caps both parts together.
        var surahsOrdered = surahs.Where(s => s.N == number)
            .Concat(surahs.Where(s => s.N != number && TextMatch.Matches($"{s.Name} {s.En} {s.Ar}", q, lq)).OrderBy(s => TextMatch.Normalize(s.Name).StartsWith(q) || TextMatch.Normalize(s.En).StartsWith(q) ? 0 : 1).ThenBy(s => s.N))
            .Take(8);
        foreach (var meta in surahsOrdered) hits.Add(new($"s{meta.N}", $"surah/{meta.N}", $"{meta.N}. {meta.Name}", meta.En != meta.Name ? meta.En : null, meta.Ar, "surahs"));

        // A numeric query like "2" stops here with surah results only.
        if (number == 0 && q.Length >= 2)
        {
            foreach (var reciter in Content.Reciters.Where(r => TextMatch.Matches($"{r.Name(locale)} {r.Names.GetValueOrDefault("en")} {r.Arabic}", q, lq)).Take(6))
            {
                var en = reciter.Names.GetValueOrDefault("en");
                // Detail and Arabic are shown only when they add something beyond the localized
                // name.
                hits.Add(new($"r{reciter.Id}", $"reciter/{reciter.Id}", reciter.Name(locale), en != reciter.Name(locale) ? en : null, !string.IsNullOrWhiteSpace(reciter.Arabic) && reciter.Arabic != reciter.Name(locale) ? reciter.Arabic : null, "reciters"));
            }
            foreach (var (id, a) in Content.Articles(locale).Where(x => TextMatch.Matches(x.Value.Title, q, lq)).Take(4))
                hits.Add(new($"a{id}", $"article/{id}", a.Title, a.Meta, null, "learn"));
        }
        return hits;
    }
}
