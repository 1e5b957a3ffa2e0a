/*
 * Builds comparison keys for search: Normalize gives a strict key, Loose folds it further for
 * Latin spelling variants, and Matches checks a text against both keys of a query.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QuameRex.Core;

/// Normalization and two-tier (exact/loose) transliteration match shared by search and picker.
public static partial class TextMatch
{
    [GeneratedRegex(@"[̀-ͯؐ-ًؚ-ٰٟۖ-ۭـ]")]
    private static partial Regex Marks();
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonLetters();
    [GeneratedRegex("[ٱأإآ]")]
    private static partial Regex Alefs();
    [GeneratedRegex("[ye]")]
    private static partial Regex Ye();
    [GeneratedRegex("[ow]")]
    private static partial Regex Ow();
    [GeneratedRegex(@"(.)\1+")]
    private static partial Regex Doubles();

    public static string Normalize(string value)
    {
        // FormD decomposition splits accented letters so Marks can remove the marks; lowercasing
        // runs before NonLetters, so "Al-Fatiha" becomes "alfatiha".
        var s = Alefs().Replace(Marks().Replace(value.Normalize(NormalizationForm.FormD), ""), "ا")
                      .Replace("ى", "ي").Replace("ة", "ه").ToLowerInvariant();
        return NonLetters().Replace(s, "");
    }

    // Folds common Latin transliteration confusions.
    public static string Loose(string value)
    {
        var s = Ye().Replace(Normalize(value), "i");
        s = Ow().Replace(s, "u").Replace("q", "k");
        // Folding runs before Doubles so doubled results collapse: "Yaseen" becomes "iasiin", then
        // "iasin", the same key as "Yasin".
        return Doubles().Replace(s, "$1");
    }

    // Loose only at >=3 characters so one-letter queries can't widen every
    // alphabet list.
    public static bool Matches(string text, string q, string lq) =>
        Normalize(text).Contains(q) || (lq.Length >= 3 && Loose(text).Contains(lq));
}
