/*
 * Starts the desktop app and keeps it to one running copy. Main registers the first process under
 * a fixed key and sends any later launch's activation to it. In the first process, App.OnLaunched
 * builds every service once, in dependency order: theme resources, content and font stores on a
 * shared HTTP client, local data, audio, offline downloads, account sync, the player engine and
 * the model. It then opens the window, resumes downloads and starts a background content warm-up.
 * Redirected launches arrive through OnRedirected and are marshalled onto the window's UI thread
 * as a route to reveal. Errors go to an append-only log in the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Windows.Storage.Pickers;
using QuameRex.Core;
using QuameRex.App.Services;
using QuameRex.App.Ui;

namespace QuameRex.App;

/// <summary>
/// XAML type lookups are not resolved here; all three IXamlMetadataProvider methods forward to the
/// stock controls metadata provider.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// Kept only to choose the first screen in OnLaunched.
    /// </summary>
    readonly string[] args;
    /// <summary>
    /// Stays null until OnLaunched builds the window, so OnRedirected's null-conditional call drops
    /// any link that arrives before then.
    /// </summary>
    Ui.Shell? shell;

    /// <summary>Where user data lives: %LOCALAPPDATA%\QuameRex, kept as an
    /// ordinary folder the user can see, back up and move — never a registry
    /// key, never the package folder (which an update replaces).</summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameRex");

    /// <summary>
    /// Set in the constructor and read by Program's Activated handler, which uses a
    /// null-conditional call in case no App exists yet.
    /// </summary>
    public static App Instance { get; private set; } = null!;
    public AppModel Model { get; private set; } = null!;
    public Services.WindowsAudioOutput Audio { get; private set; } = null!;

    readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider metadata = new();

    public App(string[] args)
    {
        Instance = this;
        this.args = args;
        // Unhandled UI-thread exceptions are logged and marked handled, so the app keeps running
        // instead of closing.
        UnhandledException += (_, e) => { Log(e.Exception); e.Handled = true; };
    }

    public IXamlType GetXamlType(Type type) => metadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => metadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => metadata.GetXmlnsDefinitions();

    /// <summary>
    /// Creates the folder on every call, then appends the local time in round-trip "O" format, the
    /// full exception text and a blank line. An IOException, such as a locked or full disk, is
    /// swallowed so a failed write never throws out of the error handler.
    /// </summary>
    public static void Log(Exception e)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.AppendAllText(Path.Combine(DataFolder, "errors.log"),
                $"{DateTime.Now:O} {e}\n\n");
        }
        catch (IOException) { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        // Resources can be null when no markup dictionary exists. The controls dictionary is
        // merged first so the per-theme accent dictionaries set after it override its values.
        Resources ??= new ResourceDictionary();
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources.ThemeDictionaries["Light"] = Theme.AccentDictionary(false);
        Resources.ThemeDictionaries["Dark"] = Theme.AccentDictionary(true);

        var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        Content.Init(assets);
        Strings.Overlay = Path.Combine(assets, "i18n", "windows");
        // One client shared by content, fonts and downloads. Pooled connections are replaced every
        // 5 minutes so a changed DNS answer is picked up, and each request gives up after 30
        // seconds.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRex-Windows/3.1");
        QuranCom.Init(Path.Combine(DataFolder, "cache", "quran-com"), http);
        QcfFonts.Init(Path.Combine(assets, "qcf"), http);

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        var store = new AppStore(Path.Combine(DataFolder, "data.json"));
        Audio = new Services.WindowsAudioOutput(dispatcher, Path.Combine(assets, "Logo256.png"));
        // The predicate reads the setting on each check, so changing WifiOnly takes effect without
        // restarting: downloads proceed when WifiOnly is off, or when it is on and the network is
        // unmetered.
        var downloads = new OfflineDownloads(Path.Combine(DataFolder, "audio"), http,
            () => !store.Study.WifiOnly || Services.Network.Unmetered());
        // The account client is separate so it can refuse redirects and use a shorter 20-second
        // timeout without affecting content requests.
        var accountHttp = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(20) };
        var mobile = new MobileSync(Path.Combine(DataFolder, "account.json"),
            new DpapiProtector(), accountHttp,
            Environment.GetEnvironmentVariable("QUAMEREX_SYNC_URL") ?? "https://sync-service.example/api/mobile/");
        // Declared before the engine because the engine's file lookup callback closes over it;
        // that callback returns null until the model is assigned below.
        AppModel? model = null;
        var engine = new PlayerEngine(Audio, new Services.DispatcherScheduler(dispatcher), store,
            f => model?.LocalFile(f),
            () => store.Study.Language);
        Model = model = new AppModel(store, engine, downloads, mobile);
        // The start route comes from the command-line arguments; null when none maps to a route.
        shell = new Ui.Shell(Model, Audio, StartRoute(args));
        shell.Activate();
        // Resumed only after the window is active, so downloads never start before the UI exists.
        downloads.Resume();
        // The one launch fetch, after the window is up and off the UI thread
        Task.Run(() => Content.Warm(store.Study.Language));
    }

    static string? StartRoute(IEnumerable<string> args) => args
        .Select(Navigator.FromUrl).FirstOrDefault(r => r != null);

    public void OnRedirected(AppActivationArguments activation)
    {
        // A protocol link gives its full URI, a plain launch its argument string, and any other
        // kind of activation gives null.
        string? link = activation.Data switch
        {
            Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs p => p.Uri.ToString(),
            Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs l => l.Arguments,
            _ => null,
        };
        // Activated can fire off the UI thread, so the work is queued onto the window's
        // dispatcher. The argument string is split on spaces and the first token that maps to a
        // route is passed on; Reveal receives null when none does.
        shell?.DispatcherQueue.TryEnqueue(() => shell.Reveal(link?.Split(' ',
            StringSplitOptions.RemoveEmptyEntries).Select(Navigator.FromUrl).FirstOrDefault(r => r != null)));
    }
}

public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Needed before any WinRT object is created, including the instance lookup below.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // The first process to register this key owns it; later processes find it held by another
        // instance.
        var key = AppInstance.FindOrRegisterForKey("QuameRex.main");
        if (!key.IsCurrent)
        {
            // A second launch — a jump-list entry, a deep link, or a second
            // double-click — hands off to the running window and exits.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Waits until the running copy has received the activation; returning earlier would
            // end this process before the handoff completes. The redirect runs on a pool thread,
            // since a wait on this STA thread for a call made from it can deadlock.
            Task.Run(() => key.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        // Raised in the owning process each time a later launch redirects to it.
        key.Activated += (_, e) => App.Instance?.OnRedirected(e);
        Application.Start(p =>
        {
            // Installed before the App exists so awaits in app code resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            // The instance is not kept here; Application.Start holds it as the current
            // application.
            new App(args);
        });
        return 0;
    }
}
