namespace QuameRex.Core;

/// <summary>One run of a verse's text, its Tajweed rule if it carries one.</summary>
public sealed record TajweedRun(string Text, string? Rule);
