/*
 * Defines the app's two colour schemes and the shared theme helpers. Palette holds one complete
 * scheme, including a table that maps tajweed rule names to colours. Tones holds a few fixed
 * colour families and picks a shade for the active scheme. Theme holds that active scheme in P,
 * plus the bundled font families, a colour-keyed brush cache, gradient helpers and accent resource
 * overrides. Anything that reads P, such as Tones.Fg, Tones.Bg and Theme.Hero, gives a result for
 * whichever palette is set at call time, so callers must read again after P changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuameRex.App.Ui;

/// <summary>One complete color scheme, mirroring the three .qa-* classes. Token names match
/// the CSS so the mapping from the prototype stays one-to-one.</summary>
public sealed class Palette
{
    /// <summary>
    /// These are required fields, not properties, so any object initializer that leaves one out
    /// does not compile; the two static palettes below set every one.
    /// </summary>
    public required Color Paper, Paper2, Card, Line, Muted;
    public required Color Ink50, Ink100, Ink200, Ink300, Ink400, Ink500, Ink600, Ink700, Ink800, Ink900;
    public required Color Gold100, Gold200, Gold400, Gold600;
    public required Color Text;
    public required Color ActiveVerse, ActiveBorder, Learned;
    public required Color HeroTop, HeroBottom;
    /// <summary>
    /// The table built by Rules, keyed by rule name; looking up a name that is not listed there
    /// finds no entry.
    /// </summary>
    public required IReadOnlyDictionary<string, Color> Tajweed;
    /// <summary>
    /// Dark is what Tones checks to choose between its light and dark shades.
    /// </summary>
    public required bool Dark { get; init; }

    /// <summary>
    /// Splits a packed 0xAARRGGBB value into bytes by shifting and truncating: 0xFFF8F6EF gives
    /// A=0xFF, R=0xF8, G=0xF6, B=0xEF.
    /// </summary>
    private static Color C(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Maps 21 rule keys onto eight colours, so several keys share one: six take muted, six take
    /// ghunnah, and madd, permissible and obligatory take two each.
    /// </summary>
    private static Dictionary<string, Color> Rules(
        uint muted, uint madd, uint permissible, uint obligatory, uint necessary,
        uint ghunnah, uint qalqalah, uint tafkhim)
        => new()
        {
            ["ham_wasl"] = C(muted), ["laam_shamsiyah"] = C(muted), ["slnt"] = C(muted),
            ["idgham_wo_ghunnah"] = C(muted), ["idgham_mutajanisayn"] = C(muted),
            ["idgham_mutaqaribayn"] = C(muted),
            ["madda_normal"] = C(madd), ["custom-alef-maksora"] = C(madd),
            ["madda_permissible"] = C(permissible), ["madda_obligatory_monfasel"] = C(permissible),
            ["madda_obligatory"] = C(obligatory), ["madda_obligatory_mottasel"] = C(obligatory),
            ["madda_necessary"] = C(necessary),
            ["ghunnah"] = C(ghunnah), ["ikhafa"] = C(ghunnah), ["ikhafa_shafawi"] = C(ghunnah),
            ["idgham_ghunnah"] = C(ghunnah), ["idgham_shafawi"] = C(ghunnah), ["iqlab"] = C(ghunnah),
            ["qalaqah"] = C(qalqalah), ["tafkhim"] = C(tafkhim),
        };

    /// <summary>
    /// Text and Ink800 are the same value here, and also in DarkPalette.
    /// </summary>
    public static readonly Palette Light = new()
    {
        Dark = false,
        Paper = C(0xFFF8F6EF), Paper2 = C(0xFFF1F1E8), Card = C(0xFFFFFEFA), Line = C(0xFFE5E7DD),
        Muted = C(0xFF6C8778),
        Ink50 = C(0xFFF1F7EE), Ink100 = C(0xFFE9F1E8), Ink200 = C(0xFFD6E7D6), Ink300 = C(0xFFB7CBBD),
        Ink400 = C(0xFF64A078), Ink500 = C(0xFF2F7456), Ink600 = C(0xFF17715C), Ink700 = C(0xFF0D4A3B),
        Ink800 = C(0xFF0D3D32), Ink900 = C(0xFF0B2F27),
        Gold100 = C(0xFFF3EAD6), Gold200 = C(0xFFE7D8B6), Gold400 = C(0xFFC7A66D), Gold600 = C(0xFFA38250),
        Text = C(0xFF0D3D32), ActiveVerse = C(0xFFEDF5E9), ActiveBorder = C(0xFF226B4D), Learned = C(0xFF3D9469),
        HeroTop = C(0xFF0D4A3B), HeroBottom = C(0xFF145C49),
        Tajweed = Rules(
            madd: 0xFFA74761, muted: 0xFF78857F, permissible: 0xFFA15C0D, obligatory: 0xFFBD2758,
            necessary: 0xFFAC2430, ghunnah: 0xFF167B67, qalqalah: 0xFF08799A, tafkhim: 0xFF305FBB),
    };

    /// <summary>
    /// In this palette Ink800 and Ink900 are the light shades, so tokens that use them, like Text,
    /// stay readable on the dark Paper.
    /// </summary>
    public static readonly Palette DarkPalette = new()
    {
        Dark = true,
        Paper = C(0xFF0B1714), Paper2 = C(0xFF0F1E1A), Card = C(0xFF13241F), Line = C(0xFF223830),
        Muted = C(0xFF93AE9F),
        Ink50 = C(0xFF15281F), Ink100 = C(0xFF1A3027), Ink200 = C(0xFF24402F), Ink300 = C(0xFF4F6F5C),
        Ink400 = C(0xFF6FB38A), Ink500 = C(0xFF8CCBA3), Ink600 = C(0xFF9BD6B0), Ink700 = C(0xFF2E8A66),
        Ink800 = C(0xFFE6F0E6), Ink900 = C(0xFFF2F8F1),
        Gold100 = C(0xFF2E2716), Gold200 = C(0xFF4A3D20), Gold400 = C(0xFFD6B67C), Gold600 = C(0xFFE0C28A),
        Text = C(0xFFE6F0E6), ActiveVerse = C(0xFF1A3328), ActiveBorder = C(0xFF6FB38A), Learned = C(0xFF3D9469),
        HeroTop = C(0xFF173F33), HeroBottom = C(0xFF0F2A22),
        Tajweed = Rules(
            madd: 0xFFE07A93, muted: 0xFF8E9C95, permissible: 0xFFE0954A, obligatory: 0xFFF0628F,
            necessary: 0xFFF06A72, ghunnah: 0xFF4CC2A6, qalqalah: 0xFF4FB8DB, tafkhim: 0xFF7E9EF0),
    };
}

/// <summary>The support-language tones (lesson cards, mutashābihāt grading) — tailwind-style
/// shade triples (light background, light foreground, dark-theme shade). Both themes pick from
/// the same families, so they live apart from Palette.</summary>
public static class Tones
{
    /// <summary>
    /// alpha, when given, replaces the top byte of argb; alpha 36 is about 14% opacity (36/255).
    /// </summary>
    private static Color C(uint argb, byte? alpha = null)
        => Color.FromArgb(alpha ?? (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Each tone has a light background, a light-theme foreground and one shade used for the dark
    /// theme. Indexing a tone that has no entry throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<Tone, (uint Bg, uint Fg, uint Dark)> Values = new()
    {
        [Tone.Emerald] = (0xFFECFDF5u, 0xFF059669u, 0xFF34D399u),
        [Tone.Amber]   = (0xFFFFFBEBu, 0xFFD97706u, 0xFFFBBF24u),
        [Tone.Orange]  = (0xFFFFF7EDu, 0xFFEA580Cu, 0xFFFB923Cu),
        [Tone.Rose]    = (0xFFFFF1F2u, 0xFFE11D48u, 0xFFFB7185u),
        [Tone.Sky]     = (0xFFF0F9FFu, 0xFF0284C7u, 0xFF38BDF8u),
        [Tone.Violet]  = (0xFFF5F3FFu, 0xFF7C3AEDu, 0xFFA78BFAu),
        [Tone.Slate]   = (0xFFF1F5F9u, 0xFF64748Bu, 0xFF94A3B8u),
        [Tone.Neutral] = (0xFFF5F5F5u, 0xFF737373u, 0xFFA3A3A3u),
    };

    /// The tone's dark-theme shade, fully opaque.
    public static Color DarkStrong(Tone tone) => C(Values[tone].Dark);

    /// <summary>
    /// An extension method that checks Theme.P.Dark on every call: the dark shade for a dark
    /// palette, otherwise the light foreground.
    /// </summary>
    public static Color Fg(this Tone tone) => C(Theme.P.Dark ? Values[tone].Dark : Values[tone].Fg);
    /// <summary>
    /// In the dark theme the background is the dark shade at alpha 36, a faint tint over the dark
    /// paper; in the light theme it is the opaque pale Bg.
    /// </summary>
    public static Color Bg(this Tone tone) => Theme.P.Dark ? C(Values[tone].Dark, alpha: 36) : C(Values[tone].Bg);
}

/// <summary>
/// The app's appearance: the active palette, the bundled fonts and brush helpers.
/// </summary>
public static class Theme
{
    /// <summary>The active color scheme; code whose colors must follow the theme reads this.</summary>
    public static Palette P { get; set; } = Palette.Light;

    /// <summary>A bundled font addressed in the "file#family" form.</summary>
    private static string Font(string file, string family)
        => "ms-appx:///Assets/Fonts/" + file + "#" + family;

    /// <summary>
    /// The comma-separated list is a fallback chain: if the bundled face cannot be used, text falls
    /// back to Segoe UI Variable Text, then Segoe UI.
    /// </summary>
    public static readonly FontFamily UiFont = new(
        Font("Manrope-Regular.ttf", "Manrope") + ", Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// The same file is listed under two family names, so it matches whichever name the font
    /// reports.
    /// </summary>
    public static readonly FontFamily UiSemiBold = new(
        Font("Manrope-SemiBold.ttf", "Manrope SemiBold") + ", "
        + Font("Manrope-SemiBold.ttf", "Manrope") + ", Segoe UI Variable Text Semibold, Segoe UI");

    public static readonly FontFamily UiBold = new(
        Font("Manrope-Bold.ttf", "Manrope") + ", Segoe UI Variable Text, Segoe UI");

    public static readonly FontFamily UiExtraBold = new(
        Font("Manrope-ExtraBold.ttf", "Manrope ExtraBold") + ", "
        + Font("Manrope-ExtraBold.ttf", "Manrope") + ", Segoe UI Variable Display, Segoe UI");

    /// <summary>The KFGQPC HAFS Uthmanic Script face.</summary>
    public static readonly FontFamily Quran = new(Font("kfgqpc_hafs.ttf", "KFGQPC HAFS Uthmanic Script"));
    public static readonly FontFamily Amiri = new(Font("amiri_regular.ttf", "Amiri"));
    /// <summary>
    /// Same family name as Amiri; only the file differs, and that is what gives the bold weight.
    /// </summary>
    public static readonly FontFamily AmiriBold = new(Font("amiri_bold.ttf", "Amiri"));

    /// <summary>The QCF glyph font of one printed mushaf page, bundled under `Assets/qcf/`.</summary>
    public static FontFamily Qcf(QuameRex.Core.QcfFont font)
        => new("ms-appx:///Assets/qcf/" + Path.GetFileName(font.Path) + "#" + font.Family);

    /// <summary>Material Icons, filled and outlined sets.</summary>
    public static readonly FontFamily IconsFilled = new(
        Font("MaterialIcons-Regular.ttf", "Material Icons"));
    public static readonly FontFamily IconsOutlined = new(
        Font("MaterialIconsOutlined-Regular.otf", "Material Icons Outlined"));

    /// <summary>Brushes are cached by color, so every caller asking for the same color
    /// shares one brush.</summary>
    private static readonly Dictionary<Color, SolidColorBrush> Brushes = new();

    /// <summary>
    /// Entries are never removed, so the cache grows with each distinct colour. Because a brush is
    /// shared, changing its Color changes it for every caller; the opacity overload always makes a
    /// new, uncached brush.
    /// </summary>
    public static SolidColorBrush B(Color c)
    {
        // On a miss the chained assignment stores the new brush and returns it at once.
        if (!Brushes.TryGetValue(c, out var b)) Brushes[c] = b = new SolidColorBrush(c);
        return b;
    }

    /// <summary>A color at a given CSS-style opacity 0-1 (e.g. B(P.Ink200, 0.6) for /60).</summary>
    public static SolidColorBrush B(Color c, double opacity)
        => new(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));

    /// <summary>A 135deg (CSS convention) two-stop gradient between two tones.</summary>
    public static LinearGradientBrush Gradient(Color from, Color to, double angle = 135)
    {
        // Start and end lie on a circle of radius 0.5 around the brush centre (0.5, 0.5). For 135:
        // cos is about -0.707 and sin about 0.707, so StartPoint is about (0.854, 0.146) and
        // EndPoint about (0.146, 0.854).
        var radians = angle * Math.PI / 180;
        return new LinearGradientBrush
        {
            StartPoint = new(0.5 - (Math.Cos(radians) / 2), 0.5 - (Math.Sin(radians) / 2)),
            EndPoint = new(0.5 + (Math.Cos(radians) / 2), 0.5 + (Math.Sin(radians) / 2)),
            GradientStops = { new() { Color = from, Offset = 0 }, new() { Color = to, Offset = 1 } },
        };
    }
    /// <summary>
    /// For 60 degrees: StartPoint is about (0.25, 0.067) and EndPoint about (0.75, 0.933). A new
    /// brush is built from the current P on every call.
    /// </summary>
    public static LinearGradientBrush Hero() => Gradient(P.HeroTop, P.HeroBottom, 60);

    /// <summary>System accent color overrides taken from the Ink shades of the light or dark
    /// palette, for injection as app-level resources.</summary>
    public static ResourceDictionary AccentDictionary(bool dark)
    {
        // Uses the fixed palette picked by dark, not P, so the result depends only on the
        // argument.
        var p = dark ? Palette.DarkPalette : Palette.Light;
        var dict = new ResourceDictionary();
        // The light scheme centres on Ink700 and reaches lighter through Ink600 to Ink400. The
        // dark scheme centres on Ink500 and uses its upper Ink shades, which are the light ones
        // there, for the Light keys.
        dict["SystemAccentColor"] = dark ? p.Ink500 : p.Ink700;
        dict["SystemAccentColorLight1"] = dark ? p.Ink600 : p.Ink600;
        dict["SystemAccentColorLight2"] = dark ? p.Ink600 : p.Ink500;
        dict["SystemAccentColorLight3"] = dark ? p.Ink800 : p.Ink400;
        dict["SystemAccentColorDark1"] = dark ? p.Ink500 : p.Ink700;
        dict["SystemAccentColorDark2"] = dark ? p.Ink400 : p.Ink800;
        dict["SystemAccentColorDark3"] = dark ? p.Ink300 : p.Ink900;
        return dict;
    }

    /// <summary>
    /// These two fixed brushes are kept apart from the colour-keyed cache.
    /// </summary>
    public static readonly SolidColorBrush WhiteBrush = new(Microsoft.UI.Colors.White);
    public static readonly SolidColorBrush Transparent = new(Microsoft.UI.Colors.Transparent);
}
