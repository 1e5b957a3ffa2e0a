/*
 * Builds the settings page as a column of cards, with a hero first and a version footer last, and
 * then regroups them so the cards in between sit in a masonry grid. Every control writes back
 * through Store.UpdateStudy, Store.UpdateLibrary, Store.SetTheme or an App call. The constructor
 * subscribes to App.SyncChanged and Leave removes that handler; in between, each sync change
 * queues a repaint through Shell.Queue. Export and Import show Windows file pickers bound to the
 * shell's window handle, and they report results through Shell.Notify.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuameRex.App.Ui;
using QuameRex.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace QuameRex.App.Screens;

/// <summary>
/// Settings (app/settings). Appearance: language, theme and Arabic size with the live
/// Bismillah specimen under the slider; reading toggles (translation is hidden in Arabic
/// mode); downloads; reminder; account sync; backup export/import and clearing all data;
/// shortcuts; legal pages.
/// </summary>
public sealed class SettingsScreen : Screen
{
    /// <summary>
    /// Repaints the screen when the sync state changes.
    /// </summary>
    private readonly Action<QuameRex.Core.SyncState> onSync;

    /// <summary>
    /// The delegate is kept in a field so that Leave can remove this exact instance; a fresh lambda
    /// there would not match and would leave the handler attached.
    /// </summary>
    public SettingsScreen(Shell shell) : base(shell)
    {
        // TryEnqueue runs Invalidate on the shell's dispatcher queue, whatever thread raises
        // SyncChanged.
        onSync = _ => Shell.Queue.TryEnqueue(Invalidate);
        App.SyncChanged += onSync;
    }

    /// <summary>
    /// If this is not called, the App event keeps a reference to this screen and goes on
    /// invalidating it after the user has left.
    /// </summary>
    public override void Leave() => App.SyncChanged -= onSync;

    /// <summary>
    /// Combines the Study and Library flags, which matches the two stores that Build reads.
    /// </summary>
    public override Changes Watches => Changes.Study | Changes.Library;

    public override double MaxWidth => 1320;

    /// <summary>
    /// The label, with the optional muted detail under it, takes the remaining width (weight 1) and
    /// the switch sits to its right; when detail is null, null is passed to Kit.Col in its place.
    /// </summary>
    private static UIElement Toggle(string label, string? detail, bool on, Action<bool> changed) => Kit.Margin(Kit.Row(12,
        Kit.W(Kit.Col(0, Kit.Text(label, Ty.TitleS), detail == null ? null : Kit.Muted(detail, Ty.BodyS)), 1),
        Kit.Switch(on, changed, label)), 0, 4, 0, 4);

    public override UIElement Build()
    {
        // These are read once per Build, so every control below shows these snapshots until the
        // screen is built again.
        var study = Store.Study;
        var library = Store.Library;
        var sync = App.Sync;

        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Kit.PageHero("QuameRex", T("app.settings")));

        page.Children.Add(Kit.Card(Kit.Col(0,
            Kit.SectionHead(Ic.Translate, Tone.Sky, T("ui.language")),
            Kit.Chips(Languages.Codes.Select(c => Kit.Chip(Languages.Names[c], study.Language == c, () => App.SetLanguage(c))))
        ), padding: new(20)));

        // The range is 18 to 44 in steps of 1, and each change is stored rounded with Math.Round's
        // default to-even rule, so 23.6 becomes 24, 23.5 becomes 24 and 22.5 becomes 22.
        var slider = Kit.Slider(study.FontSize, 18, 44, v => Store.UpdateStudy(s => s with { FontSize = (float)Math.Round(v) }), 1, T("app.arabicSize", ("size", (int)study.FontSize)));
        // The specimen is drawn at the stored size, so it matches the slider's label.
        var specimen = Kit.QuranText(Content.Bismillah, study.FontSize);
        // SetTheme runs only when the tapped theme differs from Store.Theme, so tapping the active
        // chip does nothing; when the language is "ar", null stands in for the translation toggle.
        page.Children.Add(Kit.Card(Kit.Col(0,
            Kit.SectionHead(Ic.Palette, Tone.Violet, T("app.appearance")),
            Kit.Chips(new[] { ("system", "app.themeSystem"), ("light", "app.themeLight"), ("dark", "app.themeDark") }
                .Select(x => Kit.Chip(T(x.Item2), Store.Theme == x.Item1, () => { if (Store.Theme != x.Item1) Store.SetTheme(x.Item1); }))),
            Kit.Margin(Kit.Text(T("app.arabicSize", ("size", (int)study.FontSize)), Ty.TitleS), 0, 12, 0, 0),
            slider, specimen,
            Toggle(T("tajweed.toggle"), null, library.Tajweed, v => Store.UpdateLibrary(l => l with { Tajweed = v })),
            Toggle(T("ui.translit"), null, library.Translit, v => Store.UpdateLibrary(l => l with { Translit = v })),
            study.Language != "ar"
                ? Toggle(T("ui.translation"), null, library.Translation, v => Store.UpdateLibrary(l => l with { Translation = v }))
                : null,
            Toggle(T("app.keepScreenOn"), T("app.keepScreenOnDetail"), study.KeepScreenOn, v => Store.UpdateStudy(s => s with { KeepScreenOn = v }))
        ), padding: new(20)));

        page.Children.Add(Kit.Card(Kit.Col(0,
            Kit.SectionHead(Ic.CloudDownload, Tone.Emerald, T("app.downloads")),
            Toggle(T("app.wifiOnly"), T("app.wifiOnlyDetail"), study.WifiOnly, v => Store.UpdateStudy(s => s with { WifiOnly = v })),
            Kit.Margin(Kit.OutlineButton(T("app.manageDownloads"), () => Nav.Open("library/downloads")), 0, 6, 0, 0)
        ), padding: new(20)));

        // The Off chip is selected for any negative ReminderHour and stores -1.
        var reminders = new List<UIElement> { Kit.Chip(T("app.off"), study.ReminderHour < 0, () => SetReminder(-1)) };
        // The six fixed hours are formatted with two digits, so 5 shows as "05:00"; each lambda
        // captures its own h because a foreach variable is per iteration.
        foreach (var h in new[] { 5, 7, 12, 18, 20, 22 })
            reminders.Add(Kit.Chip($"{h:00}:00", study.ReminderHour == h, () => SetReminder(h)));
        page.Children.Add(Kit.Card(Kit.Col(0,
            Kit.SectionHead(Ic.Notifications, Tone.Amber, T("app.reminder")),
            Kit.Muted(T("app.reminderDetail"), Ty.BodyS),
            new Border { Height = 8 },
            Kit.Chips(reminders)
        ), padding: new(20)));

        var syncSection = Kit.Col(0, Kit.SectionHead(Ic.Sync, Tone.Sky, T("app.sync")),
            Kit.Muted(T("app.syncDetail"), Ty.BodyS),
            new Border { Height = 8 });
        // An empty email counts as not connected, so only the connect button shows; every sync
        // button gets sync.Busy == false as its last argument, which is false while a sync is
        // running.
        if (sync.Email.Length == 0)
        {
            // Shell.OpenUrl is handed over so that App.Connect can open pages through the shell.
            syncSection.Children.Add(Kit.DarkButton(T("app.syncConnect"), () => App.Connect(Shell.OpenUrl), Ic.Link, sync.Busy == false));
        }
        else
        {
            syncSection.Children.Add(Kit.Text(sync.Email, Ty.TitleS));
            // Upload calls SyncNow(false, false) straight away, but Restore first asks for
            // confirmation and calls SyncNow(true, false) only when the user confirms.
            syncSection.Children.Add(Kit.Margin(Kit.Row(8,
                Kit.W(Kit.DarkButton(T("app.syncUpload"), () => App.SyncNow(false, false), Ic.CloudUpload, sync.Busy == false), 1),
                Kit.W(Kit.OutlineButton(T("app.syncRestore"), async () => { if (await Overlays.Confirm(Shell, T("app.replaceTitle"), T("app.restoreText"), T("app.syncRestore"))) await App.SyncNow(true, false); }, Ic.CloudDownload, sync.Busy == false), 1)), 0, 8, 0, 0));
            syncSection.Children.Add(Kit.TextButton(T("app.syncDisconnect"), () => App.Disconnect(), Theme.P.Muted, sync.Busy == false));
        }
        // The code is checked on its own, apart from the email branch above, so it shows in both
        // states whenever it is non-empty.
        if (sync.Code.Length > 0)
            syncSection.Children.Add(Kit.Margin(Kit.Text(T("app.syncCode", ("code", sync.Code)), Ty.HeadlineS, Theme.P.Ink500), 0, 8, 0, 0));
        if (sync.Busy)
        {
            var bar = new ProgressBar { IsIndeterminate = true };
            bar.Foreground = Theme.B(Theme.P.Ink500);
            syncSection.Children.Add(Kit.Margin(bar, 0, 8, 0, 0));
        }
        // Message is used as a key into S, not shown as raw text.
        if (sync.Message.Length > 0) syncSection.Children.Add(Kit.Margin(Kit.Text(S[sync.Message], Ty.BodyS, Theme.P.Ink500), 0, 8, 0, 0));
        // The account URL is built for the current language.
        syncSection.Children.Add(Kit.TextButton(T("app.manageAccount"), () => Shell.OpenUrl(Content.Url(study.Language, "/account"))));
        page.Children.Add(Kit.Card(syncSection, padding: new(20)));

        // Clearing data also waits for confirmation, and App.ClearAll runs only on true.
        var data = Kit.Col(0,
            Kit.SectionHead(Ic.BackupRestore, Tone.Slate, T("app.backup")),
            Kit.Muted(T("app.backupDetail"), Ty.BodyS),
            Kit.Margin(Kit.Row(8,
                Kit.W(Kit.OutlineButton(T("app.exportBackup"), () => Export(), Ic.FileDownload), 1),
                Kit.W(Kit.OutlineButton(T("app.importBackup"), () => Import(), Ic.FileUpload), 1)), 0, 8, 0, 0),
            Kit.TextButton(T("ui.clearData"), async () => { if (await Overlays.Confirm(Shell, T("ui.clearData"), T("app.clearText"), T("ui.reset"))) App.ClearAll(); }, Kit.ErrorColor));
        page.Children.Add(Kit.Card(data, padding: new(20)));

        page.Children.Add(Kit.Card(Kit.Col(0,
            Kit.SectionHead(Ic.Keyboard, Tone.Rose, T("win.shortcuts")),
            Kit.Muted(T("win.mediaKeys"), Ty.BodyS),
            Kit.Margin(Kit.Muted(T("win.shortcutsText"), Ty.BodyS), 0, 6, 0, 0)
        ), padding: new(20)));

        // Each tuple becomes a tappable row with an icon tile, a label that fills the width and a
        // trailing chevron, and tapping it calls Nav.Go with the row's route.
        var legal = new StackPanel();
        foreach (var (icon, label, route) in new[]
        {
            (Ic.Info, T("ui.about"), "page/about"), (Ic.MenuBook, T("ui.sources"), "page/sources"),
            (Ic.Shield, T("ui.privacy"), "page/app-privacy"), (Ic.Description, T("app.licenses"), "page/licenses"),
            (Ic.Flag, T("ui.report"), "report")
        })
        {
            legal.Children.Add(Kit.Tap(Kit.Row(12, Kit.IconTile(icon, Tone.Slate, size: 34), Kit.W(Kit.Text(label, Ty.BodyL), 1), Kit.Icon(Ic.ChevronEnd, 24, Theme.P.Ink300)),
                () => Nav.Go(route), label, padding: new Thickness(16, 10, 16, 10)));
        }
        page.Children.Add(Kit.Card(legal, padding: new Thickness(0, 6, 0, 6)));

        page.Children.Add(Kit.Margin(Kit.Text($"QuameRex {HomeScreen.Version} · Windows", Ty.BodyS, Theme.P.Muted, align: TextAlignment.Center), 0, 10, 0, 0));
        // Hero on top, every card in a masonry grid, the footer full width below.
        var kids = page.Children.ToList();
        // Children must be cleared before they are re-added, because a XAML element can have only
        // one parent. With ten children, kids[0] is the hero, Skip(1).Take(8) are the cards and
        // kids[^1] is the footer. Anything added before the hero or after the footer would break
        // this split.
        page.Children.Clear();
        page.Children.Add(Kit.Col(10, kids[0],
            Kit.Masonry(kids.Skip(1).Take(kids.Count - 2)), kids[^1]));

        return Kit.Page(page);
    }

    /// <summary>
    /// The hour is saved before any check, and a negative hour skips the check.
    /// </summary>
    private void SetReminder(int hour)
    {
        Store.UpdateStudy(s => s with { ReminderHour = hour });
        // A failure while reading the notification setting is ignored, and the hour stays saved.
        if (hour >= 0)
        {
            // Windows manages notification permission in system settings; when
            // notifications are not enabled, tell the user.
            try { if (Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Setting != Microsoft.Windows.AppNotifications.AppNotificationSetting.Enabled) Shell.Notify(T("app.notificationsDenied")); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The suggested name is "quamerex-" followed by ProgressRules.Key(). A cancelled picker
    /// returns null and ends the method silently. Any exception is logged and shown as the generic
    /// error.
    /// </summary>
    private async Task Export()
    {
        try
        {
            var picker = new FileSavePicker { SuggestedFileName = "quamerex-" + Core.ProgressRules.Key(), SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
            // In a desktop WinUI app, a picker must be tied to a window handle before it is shown.
            InitializeWithWindow.Initialize(picker, Shell.Handle);
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;
            await FileIO.WriteTextAsync(file, App.ExportBackup());
            Shell.Notify(T("app.backupExported"));
        }
        catch (Exception ex) { QuameRex.App.App.Log(ex); Shell.Notify(T("app.error")); }
    }

    /// <summary>
    /// Accepts .json and .txt. A confirmed import hands the whole text to App.ImportBackup, and any
    /// exception, including one from the import itself, is reported as an invalid backup.
    /// </summary>
    private async Task Import()
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            picker.FileTypeFilter.Add(".json");
            picker.FileTypeFilter.Add(".txt");
            InitializeWithWindow.Initialize(picker, Shell.Handle);
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;
            // 512 * 1024 is 524,288 bytes; a larger file is rejected before it is read.
            if ((await file.GetBasicPropertiesAsync()).Size > 512 * 1024) { Shell.Notify(T("app.backupInvalid")); return; }
            var text = await FileIO.ReadTextAsync(file);
            // The file is read before the confirmation is shown, so declining leaves the stored
            // data unchanged.
            if (await Overlays.Confirm(Shell, T("app.replaceTitle"), T("app.importText"), T("app.importBackup")))
                App.ImportBackup(text);
        }
        catch (Exception ex) { QuameRex.App.App.Log(ex); Shell.Notify(T("app.backupInvalid")); }
    }
}
