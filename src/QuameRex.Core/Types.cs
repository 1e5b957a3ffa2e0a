/*
 * Records model a page as its chapter numbers and ordered lines, where a text line holds word and
 * verse-end parts.
 */
namespace QuameRex.Core;

public sealed record QuranWord(IReadOnlyList<TajweedRun> Runs, string Code = "")
{
    /// <summary>
    /// Joins the runs' texts in list order with no separator, so a word with no runs gives an empty
    /// string.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}

public abstract record MushafLine
{
    public sealed record Title(int Surah) : MushafLine;
    public sealed record BismillahLine : MushafLine;
    public sealed record TextLine(int Line, IReadOnlyList<Part> Parts) : MushafLine;

    public abstract record Part(int S, int A);

    public sealed record Word(int S, int A, QuranWord Value) : Part(S, A);

    public sealed record End(int S, int A, string Number, string Code = "") : Part(S, A);
}

public sealed record MushafPage(int Page, IReadOnlyList<int> Chapters, IReadOnlyList<MushafLine> Lines);
