/*
 * The platform seams the core runs over: the audio device, a UI-thread timer and a secret store.
 * The App implements each with Windows services; tests hand in fakes.
 */
namespace QuameRex.Core;

/// <summary>One audio source at a time; events may arrive on any thread.</summary>
public interface IAudioOutput
{
    event Action? Ended, Failed, StateChanged;
    long PositionMs { get; }
    long DurationMs { get; }
    bool IsPlaying { get; }
    bool IsBuffering { get; }
    float Speed { get; set; }
    void Open(string source, long startMs);
    void Play();
    void Pause();
    void Stop();
    void Seek(long positionMs);
}

/// <summary>Runs an action once after a delay; disposing the handle cancels it.</summary>
public interface IScheduler
{
    IDisposable After(TimeSpan delay, Action action);
}

/// <summary>Encrypts secrets at rest; Unprotect throws on data it did not make.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>What the sync panel shows: the linked email, a running exchange, the pairing code and a message key.</summary>
public sealed record SyncState(string Email, bool Busy, string Code, string Message);
