/*
 * Declares immutable positional records that carry data only, with no behavior of their own.
 * Record equality compares the List and Dictionary members by reference, so two records holding
 * equal contents in separate collections compare unequal.
 */
using System.Collections.Generic;

namespace QuameRex.Core;

public sealed record Radio(int Id, string Name, string Url, string FallbackUrl);

public sealed record Link(string Text, string Url);

public sealed record ArticleSection(string Heading, List<string> Paragraphs, List<Link> Links);

public sealed record Article(string Title, string Intro, string Meta, List<Link> Evidence, List<ArticleSection> Sections);

public sealed record PageBlock(string Kind, string Text);

public sealed record StaticPage(string Title, List<PageBlock> Blocks, List<Link> Links);

public sealed record SitePaths(Dictionary<string, string> Surah, Dictionary<string, string> Reciter, Dictionary<string, string> Article);

/// <summary>
/// Bitrate is a plain int, and the record enforces no unit or range on it.
/// </summary>
public sealed record VerseReciter(string Id, string Name, int Bitrate);
