/*
 * Builds the shared test setup. Fixture loads Content from the Assets folder beside the test
 * binaries and hands out a fresh temporary data folder per call. Rig joins an AppStore,
 * OfflineDownloads, MobileSync, PlayerEngine and AppModel over the device fakes. FakeOutput only
 * records what it is asked to open, and it raises Ended or Failed when a test calls End or Fail.
 * FakeScheduler holds every timer until RunAll. Handler answers the downloader's HTTP requests
 * from a test-supplied function, while MobileSync gets its own plain HttpClient aimed at syncUrl.
 */
using System.Net;
using QuameRex.Core;

namespace QuameRex.Core.Tests;

/// <summary>The content from the App's Assets folder, a temporary data folder and the device fakes.</summary>
public static class Fixture
{
    public static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");

    /// <summary>
    /// A static constructor runs before the first use of any Fixture member, so Content is loaded
    /// before a test reads Assets or asks for a store.
    /// </summary>
    static Fixture() => Content.Init(Assets);

    public static string NewFolder()
    {
        // Each call loads Content again, and the dash-free Guid gives every call its own folder
        // under the system temp path, so tests never share a data.json.
        Content.Init(Assets);
        var dir = Path.Combine(Path.GetTempPath(), "qr-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A second AppStore over the same folder re-reads data.json, which lets tests check what
    /// actually reached the disk.
    /// </summary>
    public static AppStore Store(string dir) => new(Path.Combine(dir, "data.json"));
}

public sealed class FakeOutput : IAudioOutput
{
    public event Action? Ended, Failed, StateChanged;
    public string? Source;
    public long PositionMs { get; set; }
    /// <summary>
    /// Duration is fixed at 60 seconds and buffering is always false, whatever source was opened.
    /// </summary>
    public long DurationMs => 60_000;
    public bool IsPlaying { get; private set; }
    public bool IsBuffering => false;
    public float Speed { get; set; } = 1;
    /// <summary>
    /// Opening only records the source and start position; nothing plays and no event fires until
    /// Play is called.
    /// </summary>
    public void Open(string source, long startMs) { Source = source; PositionMs = startMs; }
    public void Play() { IsPlaying = true; StateChanged?.Invoke(); }
    public void Pause() { IsPlaying = false; StateChanged?.Invoke(); }
    /// <summary>
    /// Stop clears Source but, unlike Play and Pause, raises no StateChanged.
    /// </summary>
    public void Stop() { IsPlaying = false; Source = null; }
    public void Seek(long positionMs) => PositionMs = positionMs;
    /// <summary>
    /// End and Fail let a test decide when the device finishes or fails a track.
    /// </summary>
    public void End() { IsPlaying = false; Ended?.Invoke(); }
    public void Fail() => Failed?.Invoke();
}

/// <summary>Runs timers only when the test calls RunAll.</summary>
public sealed class FakeScheduler : IScheduler
{
    /// <summary>
    /// Each entry's cancel flag is a one-element array shared with its Handle, so disposing the
    /// handle marks that entry without searching the list.
    /// </summary>
    private readonly List<(Action Action, bool[] Cancelled)> due = [];
    public IDisposable After(TimeSpan delay, Action action)
    {
        var flag = new bool[1];
        due.Add((action, flag));
        return new Handle(flag);
    }
    public void RunAll()
    {
        // The due list is copied and cleared before any action runs, so timers scheduled by those
        // actions wait for the next RunAll; the delay itself is never consulted.
        var now = due.ToList(); due.Clear();
        foreach (var (a, c) in now) if (!c[0]) a();
    }
    private sealed class Handle(bool[] flag) : IDisposable { public void Dispose() => flag[0] = true; }
}

public sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Every request is answered at once by the test function, and the cancellation token is
    /// ignored.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        Task.FromResult(answer(request));

    public static HttpResponseMessage Bytes(byte[] data) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
}

public sealed class PlainProtector : ISecretProtector
{
    /// <summary>
    /// Reversal undoes itself, so Unprotect(Protect(x)) gives x back; unlike the interface's
    /// contract, Unprotect never throws.
    /// </summary>
    public byte[] Protect(byte[] data) => data.Reverse().ToArray();
    public byte[] Unprotect(byte[] data) => data.Reverse().ToArray();
}

/// <summary>The parts joined as App.OnLaunched joins them, over the fakes.</summary>
public sealed class Rig
{
    public readonly string Dir = Fixture.NewFolder();
    public readonly FakeOutput Output = new();
    public readonly FakeScheduler Scheduler = new();
    public readonly AppStore Store;
    public readonly AppModel Model;

    public Rig(Func<HttpRequestMessage, HttpResponseMessage>? server = null, string syncUrl = "https://sync-service.example/api/mobile/")
    {
        // Without a server function, every download request gets 404 Not Found.
        var http = new HttpClient(new Handler(server ?? (_ => new HttpResponseMessage(HttpStatusCode.NotFound))));
        Store = Fixture.Store(Dir);
        var downloads = new OfflineDownloads(Path.Combine(Dir, "audio"), http, () => true);
        // MobileSync uses a separate HttpClient, so its calls go to syncUrl over the network
        // rather than through Handler.
        var mobile = new MobileSync(Path.Combine(Dir, "account.json"), new PlainProtector(), new HttpClient(), syncUrl);
        AppModel? model = null;
        // The engine's local-file lambda reads model when it is called, not when it is created, so
        // it can use the AppModel built on the next line; a call made before that assignment
        // yields null.
        var engine = new PlayerEngine(Output, Scheduler, Store, f => model?.LocalFile(f)!, () => Store.Study.Language);
        Model = model = new AppModel(Store, engine, downloads, mobile);
    }
}
