/*
 * Builds the page for one saved playlist, found by id in the store on each Build call. The page
 * has a header, a row of action chips and one tappable row per track. Every change goes through
 * App methods that take the playlist id and track positions. The player state decides which row is
 * highlighted.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuameRex.App.Ui;
using QuameRex.Core;
using static QuameRex.App.Ui.Theme;

namespace QuameRex.App.Screens;

public sealed class PlaylistScreen(Shell shell, string id) : Screen(shell)
{
    public override Changes Watches => Changes.Playlists;
    public override bool WatchesPlayer => true;

    public override UIElement Build()
    {
        var list = Store.Playlists.FirstOrDefault(p => p.Id == id);
        // If no playlist has this id, for example after it was deleted, only an empty state is
        // shown.
        if (list is null) return Kit.Page(Kit.EmptyState(T("errors.notFoundText"), Ic.QueueMusic, null));
        var state = Player.State;
        var c = new StackPanel { Spacing = 6 };
        c.Children.Add(Kit.PageHero(T("app.playlists"), list.Name, T("app.tracks", ("count", list.Tracks.Count))));
        // Shuffle sorts by random keys into a new list. Download sends only tracks whose ReciterId
        // is above zero. Delete navigates back only after the user confirms.
        c.Children.Add(Kit.Chips([
            Kit.Chip(T("app.playAll"), false, () => App.PlayTracks(list.Tracks, 0), Ic.Play),
            Kit.Chip(T("app.shuffle"), false, () => App.PlayTracks(list.Tracks.OrderBy(_ => Random.Shared.Next()).ToList()), Ic.Shuffle),
            Kit.Chip(T("nav.download"), false, () => App.Download(list.Tracks.Where(t => t.ReciterId > 0).ToList()), null),
            Kit.Chip(T("app.rename"), false, async () => { if (await Overlays.Prompt(Shell, T("app.rename"), list.Name, T("ui.save")) is { } n) App.RenamePlaylist(id, n); }, null),
            Kit.Chip(T("app.duplicate"), false, () => App.DuplicatePlaylist(id, T("app.copySuffix")), null),
            Kit.Chip(T("app.delete"), false, async () => { if (await Overlays.Confirm(Shell, T("app.deletePlaylist"), list.Name, T("app.delete"))) { App.DeletePlaylist(id); Nav.Back(); } }, Ic.Delete)]));
        c.Children.Add(Kit.Margin(Kit.Muted(T("app.addHint"), Ty.BodyS), 0, 6, 0, 0));
        if (list.Tracks.Count == 0) c.Children.Add(Kit.EmptyState(T("app.playlistEmpty"),Ic.QueueMusic, null));
        // This is the queue entry at the player's index. It is null when the index is out of
        // range, for example -1 or an empty queue.
        var cur = state.Index >= 0 && state.Index < state.Queue.Count ? state.Queue[state.Index] : null;
        for (var i = 0; i < list.Tracks.Count; i++)
        {
            var t = list.Tracks[i];
            // This copy gives each lambda its own position, because the for loop's i is shared
            // across iterations.
            var index = i;
            var isCur = cur is not null && MediaCatalog.MediaOf(t)?.Id == cur;
            var last = i == list.Tracks.Count - 1;
            // Up is disabled on the first row and down on the last row. For example, up on row 2
            // calls MoveInPlaylist(id, 2, 1).
            var row = Kit.Row(0, [
                new Microsoft.UI.Xaml.Controls.Border { Width = 26, Child = Kit.Text($"{i + 1}", Ty.LabelM, P.Muted) },
                Kit.W(Kit.Col(0, [Kit.Text(t.ReciterId > 0 ? Content.SurahName(L, t.SurahNumber) : t.SurahName, Ty.TitleS, P.Text, 1),
                                 Kit.Muted(Content.Reciter(t.ReciterId)?.Name(L) ?? t.ReciterName, Ty.BodyS, 1)]), 1),
                Kit.IconButton(Ic.Upward, "↑", () => App.MoveInPlaylist(id, index, index - 1), i > 0 ? P.Ink500 : P.Ink300, 20, i > 0),
                Kit.IconButton(Ic.Downward, "↓", () => App.MoveInPlaylist(id, index, index + 1), !last ? P.Ink500 : P.Ink300, 20, !last),
                Kit.IconButton(Ic.Delete, T("app.remove"), () => App.RemoveFromPlaylist(id, index), P.Ink300, 24, true, false, 44)]);
            // A tap plays the whole playlist starting at this row. The current track gets the
            // ActiveVerse background.
            c.Children.Add(Kit.Tap(row, () => App.PlayTracks(list.Tracks, index), t.SurahName, isCur ? P.ActiveVerse : P.Card, 14, new Thickness(12, 6, 0, 6)));
        }
        return Kit.Page(c, new Thickness(16, 4, 16, 40));
    }
}
