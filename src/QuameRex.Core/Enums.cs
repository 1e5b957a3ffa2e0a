/*
 * The small value sets shared by the player, the downloader and the store's change events.
 */
namespace QuameRex.Core;

/// <summary>What the player is doing, as PlayerEngine.Publish reports it.</summary>
public enum Phase { Idle, Playing, Paused, Buffering, Gap, Complete, Error }

public enum RepeatMode { Off, All, One }

/// <summary>The life of one offline download.</summary>
public enum DownloadStatus { Waiting, Running, Done, Failed }

/// <summary>What an <see cref="AppStore.Changed"/> event touched; screens rebuild on the flags they watch.</summary>
[Flags]
public enum Changes
{
    None = 0,
    Library = 1,
    Study = 2,
    Session = 4,
    Theme = 8,
    Playlists = 16,
    Progress = 32,
    Learned = 64,
    Downloads = 128,
    Tajweed = 256,
    Settings = 512,
    Data = 1024,
    Language = 2048,
}
