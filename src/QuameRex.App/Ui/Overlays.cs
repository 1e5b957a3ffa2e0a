/*
 * Builds the app's modal dialogs through the shell: a language list, a playlist picker that adds
 * tracks to an existing or new playlist, a yes/no confirmation and a single-line text prompt. Each
 * method builds its content, wraps it with shell.Dialog and awaits shell.ShowDialog, so a caller's
 * await ends only when the dialog closes. Row taps act and close the dialog themselves, while the
 * primary-button result decides the rest.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using QuameRex.Core;

namespace QuameRex.App.Ui;

public static class Overlays
{
    public static async Task LanguageDialog(Shell shell)
    {
        var app = shell.Model;
        var list = new StackPanel { Spacing = 2 };
        // Declared before the rows so their tap handlers can close it; it is assigned only after
        // the loop, which works because the handlers run later.
        ContentDialog? dialog = null;
        foreach (var code in Languages.Codes)
        {
            var row = Kit.Row(8, Kit.W(Kit.Text(Languages.Names[code], Ty.TitleS), 1),
                app.Locale == code ? Kit.Icon(Ic.Check, 22, Theme.P.Ink500, false) : null);
            list.Children.Add(Kit.Tap(row, () => { dialog?.Hide(); app.SetLanguage(code); },
                Languages.Names[code], null, 12, new Thickness(12)));
        }
        var scroller = new ScrollViewer { Content = list, MaxHeight = 420 };
        dialog = shell.Dialog(app.Strings["ui.language"], scroller);
        await shell.ShowDialog(dialog);
    }

    public static async Task PlaylistPicker(Shell shell, IReadOnlyList<AudioTrack> tracks)
    {
        if (tracks.Count == 0) return;
        var app = shell.Model;
        var s = app.Strings;
        ContentDialog? dialog = null;
        var panel = new StackPanel { Spacing = 6 };
        foreach (var pl in app.Store.Playlists)
        {
            var id = pl.Id;
            var row = Kit.Row(8, Kit.W(Kit.Text(pl.Name, Ty.TitleS, Theme.P.Text, 1), 1),
                Kit.Muted(s.Get("app.tracks", ("count", pl.Tracks.Count)), Ty.BodyS, 0));
            // Tapping an existing playlist closes the dialog and adds the tracks at once; the
            // create branch below runs only when the primary button is chosen.
            panel.Children.Add(Kit.Tap(row, () =>
            {
                dialog?.Hide();
                app.AddToPlaylist(id, tracks);
            }, pl.Name, null, 12, new Thickness(12)));
        }
        var name = "";
        // The field keeps the typed name and enables Create only for non-blank text, and the
        // dialog starts with Create off, so an empty name can't be submitted.
        var field = Kit.Field("", s["app.newPlaylist"], v =>
        {
            name = v;
            if (dialog != null) dialog.IsPrimaryButtonEnabled = v.Trim().Length > 0;
        });
        panel.Children.Add(field);
        var scroller = new ScrollViewer { Content = panel, MaxHeight = 460 };
        dialog = shell.Dialog(s["app.addToPlaylist"], scroller, s["app.create"], s["app.cancel"]);
        dialog.IsPrimaryButtonEnabled = false;
        if (await shell.ShowDialog(dialog) != ContentDialogResult.Primary) return;
        var created = app.CreatePlaylist(name);
        // The name is passed untrimmed, and nothing is added when CreatePlaylist returns null.
        if (created != null) app.AddToPlaylist(created, tracks);
    }

    public static async Task<bool> Confirm(Shell shell, string title, string text, string action)
    {
        var dialog = shell.Dialog(title, Kit.Text(text, Ty.BodyM), action, shell.Model.Strings["app.cancel"]);
        return await shell.ShowDialog(dialog) == ContentDialogResult.Primary;
    }

    public static async Task<string?> Prompt(Shell shell, string title, string value, string action)
    {
        var text = value;
        var box = Kit.Field(value, "", v => text = v);
        box.Header = null;
        var dialog = shell.Dialog(title, box, action, shell.Model.Strings["app.cancel"]);
        /* focus + select the existing name. */
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        var ok = await shell.ShowDialog(dialog) == ContentDialogResult.Primary;
        // Cancel and a blank or whitespace-only entry both yield null; otherwise the trimmed text
        // is returned, e.g. "  Morning " becomes "Morning".
        return ok && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
    }
}
