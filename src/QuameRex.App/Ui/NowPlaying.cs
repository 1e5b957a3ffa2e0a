/*
 * Turns the current media and player state into display text. Title and subtitle are both empty
 * when there is no media or the catalog can't resolve it. The status line replaces the caller's
 * fallback only for the pause, loading, error and ended phases.
 */
using QuameRex.Core;

namespace QuameRex.App.Ui;

public static class NowPlaying
{
    public static (string Title, string Subtitle) Of(Media? media, AppModel app)
    {
        if (media is null || MediaCatalog.Resolve(media, app.Locale) is not { } info) return ("", "");
        var s = app.Strings;
        return media switch
        {
            Media.Ayah ayah => ($"{Content.SurahName(app.Locale, ayah.Surah)} · {s["ui.verse"]} {ayah.Verse}", info.Artist),
            Media.Recitation recitation => (Content.SurahName(app.Locale, recitation.Number), info.Artist),
            _ => (info.Title, s["ui.live"])
        };
    }

    public static string Status(PlayerState state, Strings s, string fallback) => state.Phase switch
    {
        Phase.Gap => s["hifdh.pauseRepeat"],
        Phase.Buffering => s["hifdh.loadingAudio"],
        Phase.Error => s["ui.audioError"],
        Phase.Complete => s["hifdh.complete"],
        _ => fallback
    };
}
