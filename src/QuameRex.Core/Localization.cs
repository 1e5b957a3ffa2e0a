/*
 * Chooses an interface language and resolves translated text. Languages lists the supported codes,
 * their native names and which are right-to-left, and maps any other code to English. Strings.Of
 * builds a flat key table once per locale from the bundled site and app catalogues plus an
 * optional overlay, then caches it, with English as the fallback table. Get looks up a key and
 * expands {name} placeholders and {name, plural, ...} blocks, choosing the plural form through
 * Plural.Select. Overlay must be set before a locale is first requested, because cached tables are
 * never reread.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace QuameRex.Core;

public static class Languages {
    public static readonly IReadOnlyList<string> Codes = new[] {
        "en", "fr", "ar", "ur", "id", "tr", "bn", "hi", "fa", "ms", "ru"
    };

    /// <summary>Endonyms, identical on every device.</summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string> {
        ["en"] = "English", ["fr"] = "Français", ["ar"] = "العربية", ["ur"] = "اردو", ["id"] = "Bahasa Indonesia", ["tr"] = "Türkçe",
        ["bn"] = "বাংলা", ["hi"] = "हिन्दी", ["fa"] = "فارسی", ["ms"] = "Bahasa Melayu", ["ru"] = "Русский"
    };

    private static readonly HashSet<string> Rtl = new() { "ar", "ur", "fa" };

    public static bool IsRtl(string code) => Rtl.Contains(code);

    /// <summary>A supported code, or "en".</summary>
    public static string Normalize(string? code) => code is not null && Codes.Contains(code) ? code : "en";

    /// <summary>The device's language when it has a translation, else English.</summary>
    public static string Device() {
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The legacy ISO code "in" for Indonesian is mapped to "id" before normalizing.
        return Normalize(language == "in" ? "id" : language);
    }
}

/// <summary>Runtime translation lookup: the selected locale with English fallback (bundle tables under
/// i18n/site and i18n/app), {name} interpolation and {name, plural, ...} forms.</summary>
public sealed class Strings {
    /// <summary>
    /// One instance per locale. Building any other locale first builds English through Of("en"), so
    /// all of them share the English table as their fallback, while English itself gets an empty
    /// one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Strings> Cache = new();
    private readonly Dictionary<string, string> values;
    private readonly Dictionary<string, string> fallback;

    public string Locale { get; }

    private Strings(string locale, Dictionary<string, string> values, Dictionary<string, string> fallback) {
        Locale = locale;
        this.values = values;
        this.fallback = fallback;
    }

    /// <summary>Optional directory of extra catalogues, read after the bundled ones.</summary>
    public static string? Overlay { get; set; }

    /// <summary>Per locale: its own table then English fallback.</summary>
    public static Strings Of(string locale) => Cache.GetOrAdd(locale, l => new Strings(l, Read(l),
        l == "en" ? new() : Of("en").values));

    public bool Has(string key) => values.ContainsKey(key) || fallback.ContainsKey(key);

    public string this[string key] => Get(key);

    /// <summary>Each call builds its own argument dictionary.</summary>
    public string Get(string key, params (string Name, object Value)[] args) {
        // A key found in neither table is returned unchanged, so a missing translation shows the
        // key itself.
        if (!values.TryGetValue(key, out var pattern) && !fallback.TryGetValue(key, out pattern))
            return key;
        // Plain text with no braces skips formatting entirely.
        if (args.Length == 0 && !pattern.Contains('{'))
            return pattern;
        // ToDictionary throws if two arguments share a name.
        return Format(pattern, args.ToDictionary(a => a.Name, a => a.Value));
    }

    /// <summary>
    /// Copies the pattern and replaces each balanced {...} group with what Argument returns; "Hello
    /// {name}!" with name = "Ali" gives "Hello Ali!".
    /// </summary>
    private string Format(string pattern, Dictionary<string, object> args) {
        var output = new StringBuilder();
        for (var i = 0; i < pattern.Length;) {
            if (pattern[i] != '{') { output.Append(pattern[i]); i++; continue; }
            var close = Matching(pattern, i);
            if (close < 0) { output.Append(pattern, i, pattern.Length - i); break; }   // unbalanced: raw rest
            output.Append(Argument(pattern[(i + 1)..close], args));
            i = close + 1;
        }
        return output.ToString();
    }

    /// <summary>
    /// Counts nesting to find the brace that closes the one at open; for "{a {b} c}" from 0 it
    /// returns 8, and it returns -1 when the brace never closes.
    /// </summary>
    private static int Matching(string text, int open) {
        var depth = 0;
        for (var i = open; i < text.Length; i++) {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>{pattern, plural, =N {..} key {..} other {..}} or {name}.</summary>
    private string Argument(string body, Dictionary<string, object> args) {
        // The split is capped at three parts so commas inside the plural forms stay in the third
        // part.
        var parts = body.Split(',', 3).Select(p => p.Trim()).ToArray();
        args.TryGetValue(parts[0], out var raw);
        // A simple placeholder whose argument is absent or null is left in the output as written,
        // braces included.
        if (parts.Length < 3 || parts[1] != "plural")
            return raw?.ToString() ?? "{" + body + "}";

        // Numeric arguments are widened to double; anything else is parsed as an invariant-culture
        // number, and unparsable or missing values count as 0.
        var number = raw switch {
            int i => (double)i, long l => l, double d => d, float f => f, decimal m => (double)m,
            _ => double.TryParse(raw?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0
        };
        var forms = new Dictionary<string, string>();
        // Skips past the second comma to reach the form list: "n, plural, one {# verse} other {#
        // verses}" leaves " one {# verse} other {# verses}".
        var rest = body[(body.IndexOf(',', body.IndexOf(',') + 1) + 1)..];
        // Each form is a selector word followed by a balanced brace group; parsing stops at the
        // first selector without a closed group.
        for (var i = 0; i < rest.Length;) {
            while (i < rest.Length && char.IsWhiteSpace(rest[i])) i++;
            var start = i;
            while (i < rest.Length && rest[i] != '{' && !char.IsWhiteSpace(rest[i])) i++;
            var name = rest[start..i];
            while (i < rest.Length && rest[i] != '{') i++;
            var close = i < rest.Length ? Matching(rest, i) : -1;
            if (name.Length == 0 || close < 0) break;
            forms[name] = rest[(i + 1)..close];
            i = close + 1;
        }
        // An exact =N match wins, then the locale's category, then other, then empty text; =N uses
        // the truncated value, so 2.5 checks =2.
        var template = forms.GetValueOrDefault($"={(long)number}")
            ?? forms.GetValueOrDefault(Plural.Select(Locale, number))
            ?? forms.GetValueOrDefault("other")
            ?? "";
        // # becomes the number without decimals when it is whole, so 5.0 shows "5" and 2.5 shows
        // "2.5". The chosen form is formatted again, so it may hold further placeholders.
        var value = number % 1 == 0 ? ((long)number).ToString(CultureInfo.InvariantCulture)
            : number.ToString(CultureInfo.InvariantCulture);
        return Format(template.Replace("#", value), args);
    }

    /// <summary>The site and app catalogues plus, when set, the overlay directory's file.
    /// Later files win on collision.</summary>
    private static Dictionary<string, string> Read(string locale) {
        var into = new Dictionary<string, string>();
        var files = new List<string> {
            Path.Combine(Content.Root, "i18n", "site", $"{locale}.json"),
            Path.Combine(Content.Root, "i18n", "app", $"{locale}.json")
        };
        if (Overlay is not null) files.Add(Path.Combine(Overlay, $"{locale}.json"));
        foreach (var file in files) {
            // Missing files are skipped, and a file that is not valid JSON adds nothing while keys
            // from earlier files are kept.
            if (!File.Exists(file)) continue;
            try {
                using var document = JsonDocument.Parse(File.ReadAllBytes(file));
                Flatten("", document.RootElement, into);
            } catch (JsonException) { }
        }
        return into;
    }

    /// <summary>
    /// Nested objects become dotted keys, so {"app": {"title": "X"}} yields "app.title" = "X".
    /// Numbers and booleans keep their JSON text, and arrays and nulls are dropped.
    /// </summary>
    private static void Flatten(string prefix, JsonElement element, Dictionary<string, string> into) {
        switch (element.ValueKind) {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Flatten(prefix.Length == 0 ? property.Name : $"{prefix}.{property.Name}", property.Value, into);
                break;
            case JsonValueKind.String:
                into[prefix] = element.GetString()!;
                break;
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                into[prefix] = element.ToString();
                break;
        }
    }
}

/// <summary>CLDR cardinal plural categories for the supported languages.</summary>
public static class Plural {
    public static string Select(string locale, double n) {
        var integral = n % 1 == 0;
        // The integer part is taken as an absolute value, so -1 falls in the same category as 1 in
        // most branches.
        var i = (long)Math.Abs(Math.Truncate(n));
        switch (locale) {
            case "ar": {
                if (!integral) return "other";
                // For Arabic, 105 has remainder 5 and is few, 111 has remainder 11 and is many,
                // and 100 is other.
                var mod = i % 100;
                return i switch {
                    0 => "zero", 1 => "one", 2 => "two",
                    _ when mod is >= 3 and <= 10 => "few",
                    _ when mod is >= 11 and <= 99 => "many",
                    _ => "other"
                };
            }
            case "ru": {
                if (!integral) return "other";
                var mod = i % 10;
                var hundred = i % 100;
                // For Russian, 21 is one, 11 is many, 23 is few and 13 is many.
                if (mod == 1 && hundred != 11) return "one";
                if (mod is >= 2 and <= 4 && hundred is < 12 or > 14) return "few";
                return "many";
            }
            // French looks only at the integer part, so 0 and 1.5 are both one.
            case "fr": return i <= 1 ? "one" : "other";
            case "fa" or "hi" or "bn":
                // Zero and exactly 1 are one, and because i is truncated, 0.5 is one as well.
                return i == 0 || n == 1 ? "one" : "other";
            case "en" or "ur":
                // Only a whole 1 is one here, so 1.5 is other.
                return integral && i == 1 ? "one" : "other";
            case "tr":
                return n == 1 ? "one" : "other";
            default:
                return "other";
        }
    }
}
