namespace QuameRex.Core;

/// <summary>Metadata for a single surah.</summary>
public sealed record SurahMeta(
    int N,
    string Name,
    string En,
    string Ar,
    int Ayahs,
    bool Meccan,
    int Page);
