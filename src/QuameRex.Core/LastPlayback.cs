/*
 * Pairs a track with a resume offset, stored in milliseconds as a long.
 */
namespace QuameRex.Core;

public sealed record LastPlayback(AudioTrack Track, long PositionMs);
