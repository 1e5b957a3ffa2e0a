/*
 * Playlist record holding a mutable track list; record equality compares that list by reference.
 */
using System.Collections.Generic;

namespace QuameRex.Core;

public sealed record Playlist(string Id, string Name, List<AudioTrack> Tracks);
