/*
 * Holds the shared icon glyph table and a small layout helper for the UI. Ic gives named string
 * constants, each one character long. Its Badge method maps an achievement id to a glyph and a
 * Tone, and any id it does not list falls back to a star on Amber, so an unknown id still shows a
 * badge. Weight is a Grid that takes one child through an object initializer, together with a
 * numeric weight that defaults to 1.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace QuameRex.App.Ui;

/// <summary>Icon glyphs used across the UI.</summary>
public static class Ic
{
    /// <summary>
    /// Each constant is a single character in the Unicode private-use range. It shows the intended
    /// icon only when drawn with a font that maps those code points; in an ordinary text font it
    /// renders as a missing-glyph box.
    /// </summary>
    public const string Home = "\uE88A", MenuBook = "\uEA19", AutoStories = "\uE666",
        RecordVoiceOver = "\uE91F", Bookmarks = "\uE98B";
    public const string ArrowBack = "\uE5C4", ArrowForward = "\uE5C8", Search = "\uE8B6",
        MoreVert = "\uE5D4";
    public const string Spa = "\uEB4C", Radio = "\uE03E", School = "\uE80C";
    public const string Language = "\uE894", Settings = "\uE8B8", Info = "\uE88E", Source = "\uF1C4",
        Mail = "\uE158", Policy = "\uEA17", ReportProblem = "\uE8B2";
    public const string Flame = "\uEF55", TrackChanges = "\uE8E1";
    public const string Play = "\uE037", Pause = "\uE034", Headphones = "\uF01F", VolumeUp = "\uE050";
    public const string Favorite = "\uE87D", FavoriteBorder = "\uE87E", History = "\uE889",
        SearchOff = "\uEA76", Mic = "\uE029", Tag = "\uE9EF", Place = "\uE55F", ListNumbered = "\uE242",
        ArrowDown = "\uE313", PlaylistAdd = "\uE03B", Download = "\uF090", DownloadDone = "\uF091",
        Psychology = "\uEA4A";
    public const string Visibility = "\uE8F4", ShortText = "\uE261", VisibilityOff = "\uE8F5",
        Lightbulb = "\uE0F0";
    public const string MyLocation = "\uE55C", Before = "\uE408", Next = "\uE409", Stop = "\uE047";
    public const string RestartAlt = "\uF053";
    public const string AutoAwesome = "\uE65F", EventRepeat = "\uEB7B", Tune = "\uE429",
        ErrorOutline = "\uE001", Celebration = "\uEA65", Hourglass = "\uE88B", Bookmark = "\uE866",
        BookmarkBorder = "\uE867", Check = "\uE5CA", Share = "\uE80D", ZoomIn = "\uE8FF",
        ZoomOut = "\uE900", Refresh = "\uE5D5", OpenInNew = "\uE89E", Translate = "\uE8E2",
        Palette = "\uE40A", CloudDownload = "\uE2C0", Notifications = "\uE7F7", Sync = "\uE627",
        Link = "\uE157", CloudUpload = "\uE2C3", BackupRestore = "\uE8BA", FileDownload = "\uE2C4",
        FileUpload = "\uE2C6", Description = "\uE873", Flag = "\uE153", Shield = "\uE9E0",
        ChevronEnd = "\uE315", ChevronStart = "\uE314";
    public const string Equalizer = "\uE01D", Waves = "\uE176", Grass = "\uF205", Park = "\uEA63",
        MilitaryTech = "\uEA3F", Bolt = "\uEA0B", Premium = "\uE7AF", Explore = "\uE87A", Star = "\uE838",
        Trophy = "\uEA23";
    /// <summary>
    /// These player-control glyphs follow the same single-character rule, so they must sit in an
    /// element whose font is the icon font.
    /// </summary>
    public const string SkipPrevious = "\uE045", SkipNext = "\uE044", Close = "\uE5CD", Shuffle = "\uE043",
        Replay10 = "\uE059", Forward10 = "\uE056", Repeat = "\uE040", RepeatOne = "\uE041", Bedtime = "\uEF44";
    public const string Add = "\uE145", PlaylistPlay = "\uE05F", QueueMusic = "\uE03D", Delete = "\uE872",
        TaskAlt = "\uE2E6";
    public const string LocalLibrary = "\uE54B", ArrowUp = "\uE316", DropDown = "\uE5C5",
        FolderOpen = "\uE2C8", Keyboard = "\uE312", Desktop = "\uE30C", Copy = "\uE14D", Send = "\uE163",
        Upward = "\uE5D8", Downward = "\uE5DB";

    /// <summary>One glyph and tone per achievement, with a star as the
    /// fallback.</summary>
    public static (string Glyph, Tone Tone) Badge(string id) => id switch
    {
        "first-listen" => (Headphones, Tone.Emerald),
        "listen-100" => (Equalizer, Tone.Sky),
        "listen-1000" => (Waves, Tone.Sky),
        "first-learned" => (Spa, Tone.Emerald),
        "learned-50" => (Grass, Tone.Emerald),
        "learned-300" => (Park, Tone.Emerald),
        "fatiha" => (MenuBook, Tone.Amber),
        "surah-complete" => (MilitaryTech, Tone.Amber),
        "streak-3" => (Flame, Tone.Orange),
        "streak-7" => (Bolt, Tone.Orange),
        "streak-30" => (Premium, Tone.Amber),
        "goal" => (TrackChanges, Tone.Rose),
        "explorer" => (Explore, Tone.Violet),
        "reader" => (AutoStories, Tone.Sky),
        _ => (Star, Tone.Amber),
    };
}

/// <summary>
/// A Grid that holds at most one child given at construction, paired with a layout weight. It is
/// built with an object initializer, for example new Weight { Child = panel, Value = 2 }.
/// </summary>
public sealed class Weight : Grid
{
    /// <summary>
    /// The getter returns the first child, or null when there is none. The init accessor adds the
    /// value only when it is non-null, so a null child leaves the grid empty. A second child added
    /// through Children later would not replace the first one returned here.
    /// </summary>
    public UIElement Child { get => Children.Cast<UIElement>().FirstOrDefault()!; init { if (value != null) Children.Add(value); } }
    /// <summary>
    /// Defaults to 1 when the initializer does not set it.
    /// </summary>
    public double Value { get; init; } = 1;
}
