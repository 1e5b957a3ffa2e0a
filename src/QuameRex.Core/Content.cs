/*
 * Lazily loads JSON content snapshots from the assets folder given to Init, and derives lookup
 * tables and localized links from them. Each snapshot is parsed on first use through Load, and the
 * derived tables in turn read the parsed text, so Init must run before any member touches data.
 * Locale lookups fall back to English when a locale lacks an entry. Per-locale results for surah
 * lists and translations are cached in concurrent dictionaries. Warm forces these loads ahead of
 * time.
 */
using System.Text.Json;

namespace QuameRex.Core;

/// <summary>
/// Loads the prebuilt JSON snapshots of the Quranic text and per-locale content.
/// Provide the assets folder once before any access.
/// </summary>
public static class Content
{
    public const string Site = "https://audio-site.example";
    public const string Bismillah = "بِسْمِ ٱللَّهِ ٱلرَّحْمَٰنِ ٱلرَّحِيمِ";

    /// <summary>Verse-by-verse reciters offered for playback.</summary>
    public static readonly IReadOnlyList<VerseReciter> VerseReciters =
    [
        new VerseReciter("ar.alafasy", "Mishary Alafasy", 64),
        new VerseReciter("ar.abdurrahmaansudais", "Abdul Rahman Al-Sudais", 64),
        new VerseReciter("ar.abdulbasitmurattal", "Abdul Basit", 64),
        new VerseReciter("ar.husary", "Mahmoud Al-Husary", 64),
        new VerseReciter("ar.minshawi", "Muhammad Al-Minshawi", 128),
        new VerseReciter("ar.mahermuaiqly", "Maher Al-Muaiqly", 64),
    ];

    private static string? root;

    /// <summary>
    /// The assets folder holding the content snapshots, set by <see cref="Init"/>.
    /// </summary>
    public static string Root => root ?? throw new InvalidOperationException("Content.Init was not called");

    public static void Init(string assetsFolder)
    {
        // Lazy values built before the folder changes keep what they loaded from the earlier
        // folder.
        if (root == assetsFolder) return;
        root = assetsFolder;
        // Parse on demand rather than eagerly (see Warm).
    }

    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Paths resolve under Root/content, so a call before Init throws; a Lazy wrapping this caches
    /// that exception and rethrows it on every later access.
    /// </summary>
    static T Load<T>(string file)
    {
        using var stream = File.OpenRead(Path.Combine(Root, "content", file));
        // A file whose JSON is the literal null deserializes to null and is reported with its file
        // name.
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException(file);
    }

    static readonly Lazy<List<SurahData>> quran = new(() => Load<List<SurahData>>("quran.json"));
    static readonly Lazy<int[]> counts = new(() => Quran.Select(s => s.Ayahs.Count).ToArray());
    /// <summary>
    /// Entry k is the number of ayahs before surah k+1: offsets[0] = 0, and if surah 1 has 7 ayahs,
    /// offsets[1] = 7.
    /// </summary>
    static readonly Lazy<int[]> offsets = new(() =>
    {
        var before = new int[114];
        for (var i = 1; i < 114; i++) before[i] = before[i - 1] + Counts[i - 1];
        return before;
    });
    static readonly Lazy<(int, int)[]> pageStarts = new(() =>
    {
        // Indexed by page number 1 to 604, so slot 0 is unused; the first ayah met in text order
        // claims each page.
        var arr = new (int, int)?[605];
        foreach (var s in Quran)
            foreach (var a in s.Ayahs)
                if (a.P is >= 1 and <= 604 && arr[a.P] == null) arr[a.P] = (s.Number, a.I);
        // A page that no ayah references defaults to surah 1, ayah 1.
        return arr.Select(x => x ?? (1, 1)).ToArray();
    });
    static readonly Lazy<int[]> juzPages = new(() =>
    {
        // Slots 1 to 30 hold the page of the first ayah of each juz; a juz with no ayahs keeps 0.
        var map = new int[31];
        foreach (var s in Quran)
            foreach (var a in s.Ayahs)
                if (a.J is >= 1 and <= 30 && map[a.J] == 0) map[a.J] = a.P;
        return map;
    });

    static readonly Lazy<Dictionary<string, Dictionary<string, string>>> surahNames = new(() =>
        Load<Dictionary<string, Dictionary<string, string>>>("surah-names.json"));

    static readonly Lazy<List<ReciterInfo>> reciters = new(() =>
        [.. Load<List<ReciterInfo>>("reciters.json").Where(r => r.Moshafs.Count > 0)]);

    static readonly Lazy<Dictionary<int, ReciterInfo>> reciterById = new(() =>
        Reciters.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First()));

    static readonly Lazy<List<Radio>> radios = new(() => Load<List<Radio>>("radios.json"));

    /// <summary>
    /// Holds one table per locale, including null for a locale whose file failed to load, so that
    /// file is not read again.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<List<string>>> translations = new();

    static readonly Lazy<Dictionary<string, Dictionary<string, Article>>> articles =
        new(() => Load<Dictionary<string, Dictionary<string, Article>>>("articles.json"));
    static readonly Lazy<Dictionary<string, Dictionary<string, StaticPage>>> staticPages =
        new(() => Load<Dictionary<string, Dictionary<string, StaticPage>>>("static-pages.json"));
    static readonly Lazy<SitePaths> paths = new(() => Load<SitePaths>("paths.json"));

    /// <summary>All surahs, in order.</summary>
    public static IReadOnlyList<SurahData> Quran => quran.Value;
    public static int[] Counts => counts.Value;
    public static int[] Offsets => offsets.Value;
    public static (int, int)[] PageStarts => pageStarts.Value;
    public static int[] JuzPages => juzPages.Value;
    public static IReadOnlyList<ReciterInfo> Reciters => reciters.Value;
    public static ReciterInfo? Reciter(int id) => reciterById.Value.GetValueOrDefault(id);
    public static IReadOnlyList<Radio> Radios => radios.Value;
    /// <summary>
    /// Out-of-range numbers are clamped, so Surah(0) returns surah 1 and Surah(200) returns surah
    /// 114.
    /// </summary>
    public static SurahData Surah(int n) => Quran[Math.Clamp(n, 1, 114) - 1];
    public static int Count(int n) => n is >= 1 and <= 114 ? Counts[n - 1] : 0;
    /// <summary>
    /// Gives a 1-based number across the whole text: GlobalAyah(2, 1) = 7 + 1 = 8 when surah 1 has
    /// 7 ayahs. s must be 1 to 114, or the index throws.
    /// </summary>
    public static int GlobalAyah(int s, int a) => Offsets[s - 1] + a;

    static readonly Lazy<List<List<string>>> translit = new(() => Load<List<List<string>>>("translations/translit.json"));

    /// <summary>
    /// Localized surah name for <paramref name="locale"/>, falling back to English.
    /// </summary>
    public static string SurahName(string locale, int n)
    {
        var key = n.ToString();
        if (surahNames.Value.TryGetValue(locale, out var byNumber)
            && byNumber.TryGetValue(key, out var local) && !string.IsNullOrWhiteSpace(local))
            return local;
        // The English entry is returned even when blank, and only a missing entry falls through to
        // quran.json.
        if (surahNames.Value.TryGetValue("en", out var en) && en.TryGetValue(key, out var fallback))
            return fallback;
        return n is >= 1 and <= 114 ? Quran[n - 1].EnglishName : $"Surah {n}";
    }

    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<SurahMeta>> metaCache = new();

    /// <summary>Surah list with the localized name already resolved (computed once per locale).</summary>
    public static IReadOnlyList<SurahMeta> Surahs(string locale)
        => metaCache.GetOrAdd(locale, l => Quran.Select(s => new SurahMeta(
            s.Number,
            SurahName(l, s.Number),
            surahNames.Value.GetValueOrDefault("en")?.GetValueOrDefault(s.Number.ToString()) ?? s.EnglishName,
            s.Name,
            s.Ayahs.Count,
            s.Revelation == "Meccan",
            s.Ayahs[0].P)).ToList());

    /// <summary>
    /// Localized translation of one ayah. Non-Arabic locales read from the per-locale snapshot,
    /// falling back to the English baked into quran.json. Returns null for the Arabic locale
    /// (which has no translation) and for an ayah outside the text.
    /// </summary>
    public static string? Translation(string locale, int s, int i)
    {
        // Arabic, surahs outside 1 to 114, and ayah numbers past the surah's count all return null
        // before any file is touched.
        if (locale == "ar" || s is < 1 or > 114 || i < 1 || i > Count(s)) return null;
        var ayah = Quran[s - 1].Ayahs[i - 1];
        if (locale == "en") return ayah.En;
        if (locale == "fr") return ayah.Fr;

        var table = translations.GetOrAdd(locale, l =>
        {
            try { return Load<List<List<string>>>($"translations/{l}.json"); }
            catch (Exception e) when (e is IOException or JsonException) { return null; }
        });
        var text = table?.ElementAtOrDefault(s - 1)?.ElementAtOrDefault(i - 1);
        // A blank or missing entry in the locale table falls back to the English text.
        return string.IsNullOrWhiteSpace(text) ? ayah.En : text;
    }

    /// <summary>
    /// Latin transliteration for one ayah. Empty string when the data has no entry for the ayah.
    /// </summary>
    public static string Transliteration(int s, int i)
        => translit.Value.ElementAtOrDefault(s - 1)?.ElementAtOrDefault(i - 1) ?? "";

    /// <summary>
    /// Falls back to the English article map only when the locale has no map at all.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, Article>> Articles(string locale)
        => (articles.Value.GetValueOrDefault(locale) ?? articles.Value.GetValueOrDefault("en"))?.ToList()
        ?? [];

    /// <summary>
    /// A slug absent from an existing locale map returns null, with no per-slug English fallback.
    /// </summary>
    public static Article? Article(string locale, string slug)
        => (articles.Value.GetValueOrDefault(locale) ?? articles.Value.GetValueOrDefault("en"))
        ?.GetValueOrDefault(slug);

    /// <summary>
    /// Unlike Article, the English fallback applies per kind, when the locale map lacks that kind.
    /// </summary>
    public static StaticPage? StaticPage(string locale, string kind)
        => staticPages.Value.GetValueOrDefault(locale)?.GetValueOrDefault(kind)
        ?? staticPages.Value.GetValueOrDefault("en")?.GetValueOrDefault(kind);

    public static string Url(string locale, string path)
    {
        var p = path.StartsWith('/') ? path : "/" + path;
        // English links carry no prefix. For "fr", "/" becomes Site + "/fr" and "about" becomes
        // Site + "/fr/about".
        return Site + (locale == "en" ? p : p == "/" ? "/" + locale : "/" + locale + p);
    }

    public static string SurahUrl(string locale, int n, int? ayah = null)
    {
        // A surah with no mapped path links to the surah list, and any ayah is appended as a
        // fragment.
        var view = paths.Value.Surah.GetValueOrDefault(n.ToString()) ?? "/surahs";
        return Url(locale, view) + (ayah is { } a ? $"#verse-{a}" : "");
    }

    public static string ReciterUrl(string locale, int id)
        => Url(locale, paths.Value.Reciter.GetValueOrDefault(id.ToString()) ?? "/reciters");

    public static string ArticleUrl(string locale, string slug)
        => Url(locale, paths.Value.Article.GetValueOrDefault(slug) ?? "/learn");

    public static string VerseAudioUrl(string reciterId, int s, int a)
    {
        // An unknown reciter id falls back to the first verse reciter, and that reciter's bitrate
        // is part of the path.
        var r = VerseReciters.FirstOrDefault(r => r.Id == reciterId) ?? VerseReciters[0];
        return $"https://cdn.islamic.network/quran/audio/{r.Bitrate}/{r.Id}/{GlobalAyah(s, a)}.mp3";
    }

    /// <summary>Server base + 3-digit surah number + ".mp3".</summary>
    public static string SurahAudioUrl(string server, int n)
        => (server.EndsWith('/') ? server : server + "/") + n.ToString("000") + ".mp3";

    /// <summary>Eagerly parse the content snapshots once the assets folder is known.</summary>
    public static void Warm(string locale)
    {
        // Touching each property forces its Lazy to load, and Surahs also fills the locale's cache
        // entry.
        _ = Counts; _ = Reciters; _ = Radios; _ = PageStarts; _ = JuzPages; Surahs(locale);
        // These calls load this locale's translation table and the transliteration file.
        Translation(locale, 1, 1); Transliteration(1, 1);
    }
}
