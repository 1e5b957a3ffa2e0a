/*
 * Maps stored media identifiers to the playable addresses built from the content tables, and maps
 * track addresses back to media. Resolve checks a Recitation, Ayah or Station against the tables,
 * substitutes a fallback reciter or style when the saved one is gone, and returns the address with
 * its titles. MediaOf reads a track's address back into a media value, and Track and SurahTracks
 * turn resolved media into playlist tracks. Recitation and station addresses must pass Safe, the
 * scheme, port and host check that the downloader also uses.
 */
using System.Text.RegularExpressions;

namespace QuameRex.Core;

public sealed record MediaInfo(Media Media, string Url, string? FallbackUrl,
    string Title, string Artist, string Album);

/// <summary>
/// Turns a media identifier back into a playable address.
/// Addresses are rebuilt from stable numbers, so saved state keeps working when
/// a provider changes its server.
/// </summary>
public static partial class MediaCatalog
{
    private static readonly string[] AllowedHosts = ["mp3quran.net", "islamic.network", "qurango.net", "everyayah.com"];

    /// <summary>
    /// Accepts only absolute https addresses with no user info on port 443 whose host is an allowed
    /// domain or a subdomain of one. For example, cdn.everyayah.com passes, while xeveryayah.com
    /// fails because the suffix must follow a dot.
    /// </summary>
    public static bool Safe(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == "https" && string.IsNullOrEmpty(uri.UserInfo) && uri.IsDefaultPort &&
               AllowedHosts.Any(h => uri.Host == h || uri.Host.EndsWith("." + h, StringComparison.Ordinal));
    }

    /// <summary>The saved style when this reciter still has it, then his default, then any.</summary>
    public static Moshaf? MoshafFor(ReciterInfo reciter, int moshafId, int surah) =>
        reciter.Moshafs.FirstOrDefault(m => m.Id == moshafId && m.Surahs.Contains(surah))
        ?? (reciter.DefaultMoshaf?.Surahs.Contains(surah) == true ? reciter.DefaultMoshaf : null)
        ?? reciter.Moshafs.FirstOrDefault(m => m.Surahs.Contains(surah));

    public static MediaInfo? Resolve(Media media, string locale)
    {
        switch (media)
        {
            case Media.Recitation r:
                var reciter = Content.Reciter(r.ReciterId);
                var moshaf = reciter is null ? null : MoshafFor(reciter, r.MoshafId, r.Number);
                // Surah numbers outside 1 to 114 are refused. The rebuilt media carries the ids
                // actually chosen, so a fallback style replaces the saved MoshafId.
                if (reciter is null || moshaf is null || r.Number is < 1 or > 114) return null;
                string url = Content.SurahAudioUrl(moshaf.Server, r.Number);
                if (!Safe(url)) return null;
                return new(new Media.Recitation(reciter.Id, moshaf.Id, r.Number),
                    url, null,
                    $"{r.Number}. {Content.SurahName(locale, r.Number)}",
                    reciter.Name(locale), moshaf.Name);
            case Media.Ayah a:
                // The verse must lie between 1 and the surah's verse count. An unknown verse
                // reciter falls back to the first in the list, and the returned media names that
                // substitute.
                if (a.Surah is < 1 or > 114 || a.Verse < 1 || a.Verse > Content.Count(a.Surah)) return null;
                var verseReciter = Content.VerseReciters.FirstOrDefault(n => n.Id == a.Reciter)
                    ?? Content.VerseReciters[0];
                return new(a with { Reciter = verseReciter.Id },
                    Content.VerseAudioUrl(verseReciter.Id, a.Surah, a.Verse), null,
                    $"{Content.SurahName(locale, a.Surah)} · {a.Surah}:{a.Verse}",
                    verseReciter.Name, "QuameRex · Hifdh");
            case Media.Station s:
                var radio = Content.Radios.FirstOrDefault(n => n.Id == s.RadioId);
                if (radio is null || !Safe(radio.Url)) return null;
                // The fallback address is kept only when it passes Safe on its own; otherwise the
                // station has no fallback.
                return new(s, radio.Url, Safe(radio.FallbackUrl) ? radio.FallbackUrl : null,
                    radio.Name, "MP3Quran", "QuameRex · Radio");
        }
        return null;
    }

    public static MediaInfo? Resolve(string id, string locale) =>
        Media.Parse(id) is { } media ? Resolve(media, locale) : null;

    /// <summary>
    /// Older verse addresses keep the surah number and the verse number as two
    /// three-digit numbers in the file name.
    /// </summary>
    [GeneratedRegex(@"/Husary_128kbps/(\d{3})(\d{3})\.mp3$")]
    private static partial Regex LegacyHusary();

    /// <summary>
    /// Verse addresses that carry the edition and the verse's number counted
    /// across the whole Quran.
    /// </summary>
    [GeneratedRegex(@"/quran/audio/\d+/(ar\.[a-z]+)/(\d+)\.mp3$")]
    private static partial Regex VerseUrl();

    /// <summary>
    /// Turns a raw playlist address back into the media it refers to, so a saved
    /// entry is played by the same code that already knows how to rebuild it.
    /// </summary>
    public static Media? MediaOf(AudioTrack track)
    {
        if (track?.AudioUrl is null) return null;
        string url = track.AudioUrl;
        // A verse whose position can be read from its own address.
        var legacy = LegacyHusary().Match(url);
        // For example, .../Husary_128kbps/002255.mp3 gives surah 2, verse 255. The numbers are
        // range-checked only when the media is resolved.
        if (legacy.Success)
            return new Media.Ayah("ar.husary", int.Parse(legacy.Groups[1].Value), int.Parse(legacy.Groups[2].Value), 0);
        var global = VerseUrl().Match(url);
        if (global.Success)
        {
            int number = int.Parse(global.Groups[2].Value);
            // Picks the last surah whose offset lies below the global number, then subtracts that
            // offset. With Offsets[1] = 7 and Offsets[2] = 293, number 262 gives surah 2, verse
            // 262 − 7 = 255. A number at or below Offsets[0] matches no surah, leaves 0, and
            // returns null.
            int surah = Enumerable.Range(1, 114).LastOrDefault(n => Content.Offsets[n - 1] < number);
            if (surah == 0) return null;
            return new Media.Ayah(global.Groups[1].Value, surah, number - Content.Offsets[surah - 1], 0);
        }
        // Other addresses fall back to the track's own reciter, style and surah fields, which
        // Resolve checks again later.
        if (track.SurahNumber is < 1 or > 114) return null;
        return new Media.Recitation(track.ReciterId, track.MoshafId, track.SurahNumber);
    }

    public static AudioTrack? Track(Media media, string locale)
    {
        var info = Resolve(media, locale);
        // Stations and unresolved media give null. Recitation tracks are titled by surah name
        // alone, while verse tracks keep the resolved title and use zero reciter and style ids.
        return info?.Media switch
        {
            Media.Recitation r => new(r.Number, Content.SurahName(locale, r.Number), r.ReciterId,
                                      info!.Artist, r.MoshafId, info.Album, info.Url),
            Media.Ayah a => new(a.Surah, info!.Title, 0, info.Artist, 0, "Hifdh", info.Url),
            _ => null,
        };
    }

    /// <summary>
    /// Surahs that fail to resolve are left out, so the list can be shorter than moshaf.Surahs.
    /// </summary>
    public static List<AudioTrack> SurahTracks(ReciterInfo reciter, Moshaf moshaf, string locale) =>
        moshaf.Surahs.Select(n => Track(new Media.Recitation(reciter.Id, moshaf.Id, n), locale))
               .OfType<AudioTrack>().ToList();
}
