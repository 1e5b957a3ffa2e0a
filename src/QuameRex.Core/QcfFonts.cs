/*
 * Provides per-page fonts for a printed Quran page layout, with the colour palette chosen in the
 * font's data rather than in the renderer. Init picks a writable cache folder and, optionally, an
 * HttpClient. Font(page, palette) returns from a session dictionary when it can; otherwise it
 * takes the page's bytes from Original, writes a copy whose default CPAL palette points at the
 * chosen palette, and reads the family name. The TrueType helpers read big-endian table directory,
 * CPAL and name fields directly from the byte array.
 */
using System.IO;
using System.Net.Http;

namespace QuameRex.Core;

/// <summary>
/// Quran.com's "QCF Color Font" (v4): each mushaf page is an ordinary
/// font whose glyphs are that page's word shapes. The per-page files come
/// from the verses.quran.foundation mirror, with quran.com as a fallback;
/// each file carries several CPAL palettes — standard and Tajweed, day and
/// night — so choosing one costs the page nothing. They are downloaded on
/// first use and kept in the font folder.
/// </summary>
public sealed record QcfFont(int Page, int Palette, string Path, string Family);

public static partial class QcfFonts
{
    /// <summary>Mirror of Quran.com's per-page v4 fonts; the original host
    /// stays as a fallback.</summary>
    private static readonly string[] Hosts =
    [
        "https://verses.quran.foundation",
        "https://quran.com",
    ];

    /// <summary>
    /// Path prefix on the font hosts for the per-page files.
    /// </summary>
    private const string FontPath = "/fonts/quran/hafs/v4/colrv1/ttf/p";

    public const double LineEm = 17.2;

    /// <summary>
    /// Null until Init succeeds; Available reports this.
    /// </summary>
    private static string? dir;

    public static bool Available => dir != null;

    /// <summary>
    /// Replaced by Init when a client is passed.
    /// </summary>
    private static HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly SemaphoreSlim DownloadGate = new(1, 1);

    /// <summary>
    /// Cache keyed "page.palette", guarded by locking on itself.
    /// </summary>
    private static readonly Dictionary<string, QcfFont> Ready = new();

    /// <summary>Use this folder for the font cache and, when given, this
    /// client for downloads. False when the folder cannot be written.</summary>
    public static bool Init(string folder, HttpClient? client = null)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A probe file is written and deleted to prove the folder is writable; other exception
            // types propagate out of Init.
            string probe = System.IO.Path.Combine(folder, ".write");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            dir = folder;
            if (client is not null) http = client;
            return true;
        }
        catch (IOException) { dir = null; return false; }
        catch (UnauthorizedAccessException) { dir = null; return false; }
    }

    /// <summary>
    /// Example: plain light gives 3, Tajweed dark gives 1.
    /// </summary>
    public static int Palette(bool tajweed, bool dark) => tajweed ? (dark ? 1 : 0) : (dark ? 4 : 3);

    /// <summary>Atomic, like the audio cache: a killed download leaves nothing.</summary>
    private static async Task Save(string file, byte[] bytes, CancellationToken token)
    {
        string tmp = file + ".part";
        await File.WriteAllBytesAsync(tmp, bytes, token);
        // The move overwrites any earlier variant, so readers see either the old file or the whole
        // new one.
        File.Move(tmp, file, true);
    }

    /// <summary>One palette's font, downloading it on first use; cached for
    /// the session, and the single-palette variant on disk.</summary>
    public static async Task<QcfFont> Font(int page, int palette, CancellationToken token = default)
    {
        string key = $"{page}.{palette}";
        // Example key: page 12, palette 4 gives "12.4".
        lock (Ready) if (Ready.TryGetValue(key, out var hit)) return hit;

        byte[] bytes = await Original(page, token);
        // One file per page and palette, e.g. p12.4.ttf.
        string variant = System.IO.Path.Combine(dir, $"p{page}.{palette}.ttf");
        // Same size as a previous derivation means nothing changed upstream. The gate keeps two
        // first requests for the same variant from writing one part file at once.
        await DownloadGate.WaitAsync(token);
        try
        {
            if (!File.Exists(variant) || new FileInfo(variant).Length != bytes.Length)
                await Save(variant, WithPalette(bytes, palette), token);
        }
        finally { DownloadGate.Release(); }

        // Example fallback name for page 7: QCF4007_COLOR.
        QcfFont made = new(page, palette, variant, FamilyName(bytes) ?? $"QCF4{page:000}_COLOR");
        lock (Ready)
        {
            Ready[key] = made;
            // Above 64 entries, removes whichever key the dictionary enumerates first.
            if (Ready.Count > 64) Ready.Remove(Ready.Keys.First());
        }
        return made;
    }

    /// <summary>The page's font as published, from the font folder or downloaded once from the
    /// first host that answers.</summary>
    private static async Task<byte[]> Original(int page, CancellationToken token)
    {
        string folder = dir ?? throw new InvalidOperationException("QcfFonts.Init was not called");
        string file = System.IO.Path.Combine(folder, $"p{page}.ttf");
        await DownloadGate.WaitAsync(token);
        try
        {
            if (File.Exists(file)) return await File.ReadAllBytesAsync(file, token);
            Exception? last = null;
            foreach (var host in Hosts)
            {
                try
                {
                    byte[] bytes = await http.GetByteArrayAsync($"{host}{FontPath}{page}.ttf", token);
                    Palettes(bytes);
                    await Save(file, bytes, token);
                    return bytes;
                }
                catch (Exception e) when (e is HttpRequestException or InvalidDataException
                                          || e is TaskCanceledException && !token.IsCancellationRequested) { last = e; }
            }
            throw last!;
        }
        finally { DownloadGate.Release(); }
    }

    // ─────────────────────────────── TrueType, just enough

    private static int U16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
    private static int U32(byte[] b, int o) => (U16(b, o) << 16) | U16(b, o + 2);

    private static int? Table(byte[] font, string tag)
    {
        // The table count is at offset 4, and the 16-byte records start at 12: tag, checksum,
        // offset, length.
        int count = U16(font, 4);
        for (int i = 0; i < count; i++)
        {
            int at = 12 + 16 * i;
            if (at + 16 > font.Length) break;
            if (System.Text.Encoding.ASCII.GetString(font, at, 4) == tag) return U32(font, at + 8);
        }
        return null;
    }

    /// <summary>Offset and count of a CPAL table.</summary>
    public static (int at, int count) Palettes(byte[] font)
    {
        if (font.Length < 12) throw new InvalidDataException("not a font");
        int at = Table(font, "CPAL") ?? throw new InvalidDataException("no CPAL table");
        // U16 at offset 4 of CPAL is the number of palettes.
        return (at, U16(font, at + 4));
    }

    /// <summary>The font with its <b>default</b> palette replaced: renderers
    /// draw the default only, so to change colours you point the default at
    /// the one you want. A copy of the same length, so every table offset
    /// stays valid.</summary>
    public static byte[] WithPalette(byte[] font, int palette)
    {
        (int at, int count) = Palettes(font);
        if (palette < 0 || palette >= count) throw new ArgumentOutOfRangeException(nameof(palette));
        byte[] copy = (byte[])font.Clone();
        int first = at + 12; // after the 12-byte header: each palette's first colour index
        // Example: palette 3 copies the two bytes at first+6 and first+7 into palette 0's index
        // slot.
        copy[first] = font[first + 2 * palette];
        copy[first + 1] = font[first + 2 * palette + 1];
        return copy;
    }

    /// <summary>The font's family name (name-table id 1, Windows platform),
    /// which is what the layout layer must declare in its @font-face.</summary>
    public static string? FamilyName(byte[] font)
    {
        if (Table(font, "name") is not { } t) return null;
        // Name header: count at offset 2 and string-storage offset at 4; 12-byte records follow
        // from offset 6.
        int count = U16(font, t + 2), strings = t + U16(font, t + 4);
        for (int i = 0; i < count; i++)
        {
            int r = t + 6 + 12 * i;
            // The first record with platform 3 and name id 1 wins, whatever its language.
            if (U16(font, r) == 3 && U16(font, r + 6) == 1) // Windows, Unicode BMP
            {
                int length = U16(font, r + 8), offset = U16(font, r + 10);
                return System.Text.Encoding.BigEndianUnicode.GetString(font, strings + offset, length);
            }
        }
        return null;
    }
}
