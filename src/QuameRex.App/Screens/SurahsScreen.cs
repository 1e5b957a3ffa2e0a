/*
 * The list of all 114 surahs, as the "surahs" tab and, with hifdh set, as the memorisation entry
 * ("hifdh"). Each card opens its surah and can play it; it shows how much of it is learned.
 */
using Microsoft.UI.Xaml;
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.App.Ui.Kit;

namespace QuameRex.App.Screens;

public sealed class SurahsScreen(Shell shell, bool hifdh) : Screen(shell)
{
    public override Changes Watches => Changes.Library | Changes.Learned | Changes.Language;

    public override UIElement Build()
    {
        var lib = Store.Library;
        var page = Col(16,
            hifdh ? PageHero(T("ui.memorize"), T("ui.follow")) : PageHero(T("ui.surahs"), T("ui.allSurahs")),
            Cards(Content.Surahs(L).Select(m => SurahCard(m, S, () => Nav.Open("surah/" + m.N),
                lib.FavoriteSurahs.Contains(m.N), (double)lib.LearnedIn(m.N).Count / m.Ayahs,
                () => App.PlaySurahWithDefault(m.N))), 360, 4, 8));
        return Page(page);
    }
}
