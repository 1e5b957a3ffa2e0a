/*
 * Pairs an audio track with its download status and byte progress, and exposes one convenience
 * flag per status.
 */
namespace QuameRex.Core;

/// <summary>One track's offline download state.</summary>
public sealed record OfflineEntry(AudioTrack Track, DownloadStatus Status, long Bytes, long Total)
{
    public bool IsDone => Status == DownloadStatus.Done;
    public bool IsFailed => Status == DownloadStatus.Failed;
    public bool IsRunning => Status == DownloadStatus.Running;
    public bool IsWaiting => Status == DownloadStatus.Waiting;
}
