/*
 * Keeps audio tracks as files for offline play, along with a JSON registry of their states.
 * Enqueue records a Waiting entry, persists it and starts Run without awaiting it. Run takes one
 * of two semaphore slots, streams the response into a .part file, renames that file to the
 * SHA-256-keyed .mp3 and marks the entry Done. On network, file or timeout errors it marks the
 * entry Failed instead. The entries dictionary and the running map of cancellation sources are
 * shared with Remove, Resume and the readers; every change to them happens under gate, and Changed
 * is raised outside that lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Text.Json;
using System.Threading;

namespace QuameRex.Core;

/// <summary>
/// Saved audio that works without the internet: downloads become files on the
/// device (into a download folder), keyed by a hash of the audio address so
/// the same track can be managed. The list is kept as plain JSON beside the files.
/// </summary>
public sealed class OfflineDownloads
{
    public event Action? Changed;

    private readonly string folder;
    private readonly string registry;
    private readonly HttpClient http;
    private readonly Func<bool> allowed;
    private readonly object gate = new();
    /// <summary>
    /// Persisted form of one download: Bytes and Total count progress, and Total stays 0 when the
    /// server sent no length.
    /// </summary>
    private sealed record Saved(AudioTrack Track, DownloadStatus Status, long Bytes, long Total);
    /// <summary>
    /// Registry keyed by Key(track); it is read or changed only while holding gate, and Save writes
    /// it to disk.
    /// </summary>
    private readonly Dictionary<string, Saved> entries = [];
    private readonly SemaphoreSlim slots = new(2, 2);   // two at a time
    /// <summary>
    /// Cancellation source of each download that passed Run's checks, by key. Remove cancels
    /// through it, and Run and Resume use it to avoid starting the same key twice.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> running = [];

    public OfflineDownloads(string folder, HttpClient http, Func<bool> allowed)
    {
        this.folder = folder; this.http = http; this.allowed = allowed;
        registry = Path.Combine(folder, "downloads.json");
        Directory.CreateDirectory(folder);
        try
        {
            // A missing registry starts empty. Unreadable JSON or a failed read is swallowed, so a
            // corrupt file also starts empty instead of failing construction. Entries whose
            // address no longer passes MediaCatalog.Safe are dropped.
            if (File.Exists(registry))
                foreach (var saved in JsonSerializer.Deserialize<List<Saved>>(File.ReadAllText(registry), AppStore.Json) ?? [])
                    if (saved?.Track != null && MediaCatalog.Safe(saved.Track.AudioUrl))
                        entries[Key(saved.Track)] = saved;
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 address, 64 characters long. Two tracks with the same
    /// AudioUrl share one entry and one file, whatever their other fields.
    /// </summary>
    public static string Key(AudioTrack track)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(track.AudioUrl));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private string FileOf(AudioTrack track) => Path.Combine(folder, Key(track) + ".mp3");

    public IReadOnlyList<OfflineEntry> Entries()
    {
        // A Done entry whose file is missing or empty is reported as Failed without changing the
        // stored entry, so callers see a lost file the same way Enqueue treats it.
        lock (gate)
            return entries.Values.Select(saved =>
                new OfflineEntry(saved.Track,
                    saved.Status == DownloadStatus.Done && !Present(saved.Track)
                        ? DownloadStatus.Failed : saved.Status,
                    saved.Bytes, saved.Total)).ToList();
    }

    private bool Present(AudioTrack track) =>
        File.Exists(FileOf(track)) && new FileInfo(FileOf(track)).Length > 0;

    public OfflineEntry? Entry(AudioTrack track) => Entries().FirstOrDefault(e => e.Track.AudioUrl == track.AudioUrl);

    /// <summary>The file on disk to play this track offline, or none.</summary>
    public string? LocalFile(AudioTrack track)
    {
        lock (gate)
            return entries.TryGetValue(Key(track), out var saved)
                && saved.Status == DownloadStatus.Done && Present(track)
                    ? FileOf(track) : null;
    }

    public void Enqueue(AudioTrack track)
    {
        if (!MediaCatalog.Safe(track.AudioUrl)) throw new ArgumentException("Unsafe address");
        var key = Key(track);
        lock (gate)
        {
            // Does nothing when the track is already waiting, running, or done with its file
            // present. A Failed entry, or a Done entry whose file went missing, is replaced with a
            // fresh Waiting one.
            if (entries.TryGetValue(key, out var saved) && saved.Status != DownloadStatus.Failed &&
                (saved.Status != DownloadStatus.Done || Present(track)))
                return;
            entries[key] = new Saved(track, DownloadStatus.Waiting, 0, 0);
            Save();
        }
        Changed?.Invoke();
        // Not awaited: Run reports through Set and Changed, and its catch turns the expected
        // errors into a Failed entry.
        _ = Run(track);
    }

    /// <summary>Starts anything that stopped in the middle.</summary>
    public void Resume()
    {
        List<AudioTrack> waiting;
        // Tracks are collected under the lock and started after it, since Run takes the lock
        // itself. Running is included because an entry saved while another download finished can
        // come back from disk as Running after a restart.
        lock (gate)
            waiting = entries.Values
                .Where(s => s.Status is DownloadStatus.Waiting or DownloadStatus.Running
                            && !running.ContainsKey(Key(s.Track))).Select(s => s.Track).ToList();
        foreach (var track in waiting) _ = Run(track);
    }

    public void Retry(AudioTrack track)
    {
        // Dropping the entry first makes Enqueue treat the track as new, even when it is Waiting
        // or Running.
        lock (gate) entries.Remove(Key(track));
        Enqueue(track);
    }

    public void Remove(AudioTrack track)
    {
        var key = Key(track);
        lock (gate)
        {
            // Cancelling makes the live download throw OperationCanceledException; its catch then
            // finds no entry and records nothing.
            if (running.Remove(key, out var live)) live.Cancel();
            entries.Remove(key);
            Save();
        }
        // Both the finished file and a partial one are deleted; File.Delete does nothing when the
        // file does not exist.
        try
        {
            File.Delete(FileOf(track));
            File.Delete(FileOf(track) + ".part");
        }
        catch (IOException) {}
        Changed?.Invoke();
    }

    private async Task Run(AudioTrack track)
    {
        var key = Key(track);
        string target = FileOf(track), temp = target + ".part";
        // At most two downloads transfer at once; later ones wait here while still in the Waiting
        // state.
        await slots.WaitAsync();
        // The 20-second limit covers the wait for response headers and is renewed after each block
        // read, so it fires only when the transfer stalls.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            lock (gate)
            {
                // Re-checked after the slot wait, because the entry may have been removed or
                // failed meanwhile, or another Run for the same key may already hold it.
                if (!entries.TryGetValue(key, out var exists) || exists.Status is not (DownloadStatus.Waiting or DownloadStatus.Running)
                    || running.ContainsKey(key)) return;
                running[key] = cts;               // visible to Remove
            }
            Set(track, DownloadStatus.Running, 0, 0);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of being buffered in memory.
            using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, track.AudioUrl) { Version = HttpVersion.Version11, VersionPolicy = HttpVersionPolicy.RequestVersionOrLower },
                HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            // A page returned instead of audio, recognized by an HTML content type, counts as a
            // failed download.
            if (response.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true)
                throw new IOException("Link moved");
            // A declared length of zero or above 300 MiB (314,572,800 bytes) is refused. An absent
            // length passes and leaves total at 0.
            if (response.Content.Headers.ContentLength is 0 or > 300L * 1024 * 1024)
                throw new IOException("Audio error");
            long total = response.Content.Headers.ContentLength ?? 0;
            long bytes = 0;
            using (var net = await response.Content.ReadAsStreamAsync(cts.Token))
            await using (var disk = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                if (total > 0) disk.SetLength(total);              // space is known up front
                var buffer = new byte[64 * 1024];
                var reported = DateTime.UtcNow;
                while (true)
                {
                    int read = await net.ReadAsync(buffer, cts.Token);
                    if (read == 0) break;
                    cts.CancelAfter(TimeSpan.FromSeconds(20));     // each block keeps it alive
                    await disk.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    bytes += read;
                    // Progress goes out at most about every half second, and these Running updates
                    // are not saved to disk.
                    if ((DateTime.UtcNow - reported).TotalSeconds > 0.5)
                    { reported = DateTime.UtcNow; Set(track, DownloadStatus.Running, bytes, total); }
                }
                await disk.FlushAsync(cts.Token);
            }
            // A truncated transfer is a failure even when no HTTP error code is involved.
            if (total > 0 && bytes != total) throw new IOException();
            File.Move(temp, target, true);                    // only whole files count
            Set(track, DownloadStatus.Done, bytes, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            lock (gate)
            {
                // A download removed meanwhile has no entry left, so nothing is recorded and
                // Changed is not raised.
                if (!entries.TryGetValue(key, out var saved)) return;
                entries[key] = saved with { Status = DownloadStatus.Failed };
                Save();
            }
            Changed?.Invoke();
        }
        finally
        {
            lock (gate)
                if (running.TryGetValue(key, out var mine) && mine == cts) running.Remove(key);
            cts.Dispose();
            slots.Release();             // nothing may strand the next waiting download
        }
    }

    private void Set(AudioTrack track, DownloadStatus status, long bytes, long total)
    {
        lock (gate)
        {
            var key = Key(track);
            if (!entries.ContainsKey(key)) return;
            entries[key] = new Saved(track, status, bytes, total);
            // Running updates only change memory; every other status is persisted at once.
            if (status != DownloadStatus.Running) Save();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The full JSON goes to a temporary file first, and the registry is replaced only by the move.
    /// Every caller holds gate, which keeps entries stable while they are serialized.
    /// </summary>
    private void Save()
    {
        var file = registry + ".tmp";
        File.WriteAllText(file, JsonSerializer.Serialize(entries.Values.ToList(), AppStore.Json));
        File.Move(file, registry, true);
    }
}
