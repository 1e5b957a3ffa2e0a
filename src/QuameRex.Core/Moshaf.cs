using System.Text.Json.Serialization;

namespace QuameRex.Core;

/// <summary>A recitation style (madah/rewaya) within one reciter.</summary>
public sealed record Moshaf(
    int Id,
    string Name,
    string Server,
    List<int> Surahs);
