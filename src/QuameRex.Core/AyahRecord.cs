using System.Text.Json.Serialization;

namespace QuameRex.Core;

/// <summary>Single ayah text record.</summary>
public sealed record Ayah(
    [property: JsonPropertyName("n")]  int N,
    [property: JsonPropertyName("i")]  int I,
    [property: JsonPropertyName("p")]  int P,
    [property: JsonPropertyName("j")]  int J,
    [property: JsonPropertyName("ar")] string Ar,
    [property: JsonPropertyName("fr")] string Fr,
    [property: JsonPropertyName("en")] string En);

/// <summary>Full surah metadata and its ayah list.</summary>
public sealed record SurahData(
    int Number,
    string Name,
    string EnglishName,
    string Meaning,
    string Revelation,
    List<Ayah> Ayahs);
