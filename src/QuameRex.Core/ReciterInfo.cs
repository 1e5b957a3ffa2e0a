/*
 * Models a reciter as per-locale display names plus a list of recitation styles. Every derived
 * property reads that Moshafs list, and the JsonIgnore properties are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace QuameRex.Core;

/// <summary>A complete reciter profile.</summary>
public sealed record ReciterInfo(
    int Id,
    Dictionary<string, string> Names,          // locale -> display name
    List<Moshaf> Moshafs)
{
    /// <summary>Name in the requested locale, falling back to English then empty.</summary>
    public string Name(string locale)
    {
        // A blank English entry is returned as stored, because ?? only replaces null.
        if (!Names.TryGetValue(locale, out var n) || string.IsNullOrWhiteSpace(n))
            return Names.GetValueOrDefault("en") ?? "";
        return n;
    }

    [JsonIgnore] public string Arabic => Names.GetValueOrDefault("ar") ?? "";
    /// <summary>
    /// True when a single style lists 114 surahs. Entries are counted, not checked for distinct
    /// values.
    /// </summary>
    [JsonIgnore] public bool Complete => Moshafs.Any(m => m.Surahs.Count == 114);
    /// <summary>
    /// The guard is needed because Max throws on an empty sequence, so no styles gives 0.
    /// </summary>
    [JsonIgnore] public int MaxSurahs => Moshafs.Count == 0 ? 0 : Moshafs.Max(m => m.Surahs.Count);
    /// <summary>
    /// Matches "hafs" anywhere in a style name, ignoring case.
    /// </summary>
    [JsonIgnore] public bool Hafs => Moshafs.Any(m => m.Name.Contains("hafs", StringComparison.OrdinalIgnoreCase));
    [JsonIgnore] public bool Warsh => Moshafs.Any(m => m.Name.Contains("warsh", StringComparison.OrdinalIgnoreCase));

    /// <summary>Largest moshaf first; tie → Hafs; tie → Murattal.</summary>
    [JsonIgnore]
    public Moshaf? DefaultMoshaf => Moshafs
        .OrderByDescending(m => m.Surahs.Count)
        .ThenByDescending(m => m.Name.Contains("hafs", StringComparison.OrdinalIgnoreCase))
        .ThenByDescending(m => m.Name.Contains("murattal", StringComparison.OrdinalIgnoreCase))
        .FirstOrDefault();
}
