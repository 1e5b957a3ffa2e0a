/*
 * Value-equal record pairing a chapter and reciter edition with its audio URL.
 */
namespace QuameRex.Core;

public sealed record AudioTrack(int SurahNumber, string SurahName, int ReciterId, string ReciterName, int MoshafId, string MoshafName, string AudioUrl);
