/*
 * Loads verse and page data from the Quran.com API, keeps the raw JSON on disk and parsed results
 * in memory, and validates every response before use. Get fetches one URL through the disk cache
 * with retries, All follows pagination over Get, and Surah and Page validate the verses and store
 * them in caches guarded by Gate. Build lays a page's words onto 15 numbered lines with title and
 * bismillah lines, and Runs splits each word's text into tajweed-coloured runs. Init must run
 * before the first fetch for disk caching to happen.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace QuameRex.Core;

public static partial class QuranCom {
	const string Api = "https://api.quran.com/api/v4";
	const string Qdc = "https://api.quran.com/api/qdc";
	public const int Mushaf = 19;
	/// <summary>
	/// Parsed surahs by surah number, with no eviction.
	/// </summary>
	static readonly Dictionary<int, IReadOnlyList<IReadOnlyList<QuranWord>>> SurahCache = [];
	/// <summary>
	/// Page layouts by page number, capped at 24 entries; PageOrder lists the keys oldest first.
	/// </summary>
	static readonly Dictionary<int, MushafPage> PageCache = [];
	static readonly LinkedList<int> PageOrder = new();
	/// <summary>
	/// Guards both in-memory caches; it is held only around dictionary access, never during network
	/// calls.
	/// </summary>
	static readonly SemaphoreSlim Gate = new(1, 1);
	static readonly HashSet<char> Alefs = ['ٱ', 'أ', 'إ', 'ٲ', 'ٳ', 'آ'];
	/// <summary>
	/// Null until Init runs; while null, CacheFile returns null and nothing is read from or written
	/// to disk.
	/// </summary>
	static string? cacheDir;
	public static void Init(string cacheFolder, HttpClient? client = null) {
		cacheDir = cacheFolder;
		Directory.CreateDirectory(cacheFolder);
		// Without a client the default one below, with its 30-second timeout, stays in use.
		if (client is not null) http = client;
	}
	static HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
	/// <summary>
	/// Each distinct URL, including its page query, gets its own file named by the lowercase hex
	/// SHA-256 of the URL.
	/// </summary>
	static string? CacheFile(string url) => cacheDir is null ? null
		: Path.Combine(cacheDir, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant() + ".json");
	static async Task<Paged> Get(string url, CancellationToken token) {
		var cached = CacheFile(url);
		// A file written within the last 30 days is used without a request; if it fails to parse,
		// the code falls through to the network.
		if (cached is not null && File.Exists(cached) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cached) < TimeSpan.FromDays(30))
			try { return Parse(await File.ReadAllTextAsync(cached, token)); } catch (JsonException) { }
		Exception? last = null;
		for (var attempt = 0; attempt < 3; attempt++)
			try {
				var text = await http.GetStringAsync(url, token);
				var result = Parse(text);
				if (cached is not null) {
					try { await File.WriteAllTextAsync(cached, text, token); } catch (IOException) { }
				}
				return result;
			} catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or JsonException) && !token.IsCancellationRequested) {
				last = e;
				// After a failed attempt, a cached file of any age is used before the next retry.
				if (cached is not null && File.Exists(cached))
					try { return Parse(await File.ReadAllTextAsync(cached, token)); } catch (JsonException) { }
				// Waits 400 ms after the first failure and 800 ms after the second; after the
				// third the last error is thrown.
				if (attempt < 2) await Task.Delay(400 * (attempt + 1), token);
			}
		throw last ?? new HttpRequestException("Quran.com unavailable");
	}
	/// <summary>
	/// Deletes the disk copies of every page url can name (All accepts at most three), so an answer
	/// that failed validation is fetched again on the next call.
	/// </summary>
	static void Forget(Func<int, string> url) {
		for (var page = 1; page <= 3; page++)
			if (CacheFile(url(page)) is { } file) try { File.Delete(file); } catch (IOException) { }
	}
	static Paged Parse(string text) => JsonSerializer.Deserialize<Paged>(text) ?? throw new JsonException("empty");
	/// <summary>
	/// url maps a 1-based page number to a request URL; requests continue while the current page is
	/// at most total_pages, which each response may update.
	/// </summary>
	static async Task<List<Verse>> All(Func<int, string> url, CancellationToken token) {
		var verses = new List<Verse>();
		var page = 1; var pages = 1;
		while (page <= pages) {
			var result = await Get(url(page), token);
			verses.AddRange(result.Verses ?? throw new InvalidDataException("verses"));
			pages = result.Pagination?.TotalPages ?? throw new InvalidDataException("pagination");
			// A response reporting zero or more than three pages is rejected as malformed.
			if (pages < 1 || pages > 3) throw new InvalidDataException("pages");
			page++;
		}
		return verses;
	}
	/// <summary>
	/// Missing page_number or line_number deserialize to 0 and so fail the range checks below.
	/// </summary>
	static void Check(IEnumerable<Word> words) {
		foreach (var w in words) {
			if (w.Type is not ("word" or "end")) throw new InvalidDataException("type");
			if (w.Page is < 1 or > 604 || w.Line is < 1 or > 15 || w.Qpc is null)
				throw new InvalidDataException("word");
		}
	}
	static QuranWord ToWord(Word w) => new(Runs(w.Qpc ?? "", w.Tajweed ?? ""), w.Code ?? "");
	public static async Task<IReadOnlyList<IReadOnlyList<QuranWord>>> Surah(int n, CancellationToken token = default) {
		// The gate is released before fetching, so two concurrent calls for the same surah may
		// both fetch, and the later write wins.
		await Gate.WaitAsync(token); try { if (SurahCache.TryGetValue(n, out var cached)) return cached; } finally { Gate.Release(); }
		var count = Content.Count(n);
		string Url(int page) => $"{Api}/verses/by_chapter/{n}?words=true&word_fields=text_qpc_hafs,text_uthmani_tajweed,page_number,line_number&page={page}&per_page=200";
		List<IReadOnlyList<QuranWord>> result;
		try {
			var verses = await All(Url, token);
			// The verse count must equal the count Content.Count gives for this surah.
			if (verses.Count != count) throw new InvalidDataException("count");
			result = verses.Select((v, index) => {
				// Keys must run n:1, n:2 and so on in order, and every verse needs words.
				if (v.Key != $"{n}:{index + 1}" || v.Words is not { Count: > 0 }) throw new InvalidDataException("verse");
				Check(v.Words);
				// Verse-end markers are dropped, leaving only "word" entries per verse.
				return (IReadOnlyList<QuranWord>)v.Words.Where(w => w.Type == "word").Select(ToWord).ToList();
			}).ToList();
		} catch (InvalidDataException) { Forget(Url); throw; }
		await Gate.WaitAsync(token); try { SurahCache[n] = result; } finally { Gate.Release(); }
		return result;
	}
	[GeneratedRegex(@"^(\d{1,3}):(\d{1,3})$")] private static partial Regex VerseKey();
	public static async Task<MushafPage> Page(int n, CancellationToken token = default) {
		await Gate.WaitAsync(token); try { if (PageCache.TryGetValue(n, out var cached)) return cached; } finally { Gate.Release(); }
		string Url(int page) => $"{Qdc}/verses/by_page/{n}?mushaf={Mushaf}&words=true&word_fields=text_qpc_hafs,text_uthmani_tajweed,code_v2,line_number,page_number&page={page}&per_page=50";
		List<Verse> verses;
		try {
			verses = await All(Url, token);
			if (verses.Count == 0) throw new InvalidDataException("empty");
			var last = 0;
			foreach (var v in verses) {
				var match = VerseKey().Match(v.Key ?? "");
				if (!match.Success) throw new InvalidDataException("key");
				var surah = int.Parse(match.Groups[1].Value); var ayah = int.Parse(match.Groups[2].Value);
				// surah * 1000 + ayah orders keys because ayah has at most three digits: 2:286 gives
				// 2286 and 3:1 gives 3001, so keys may repeat or rise but never fall.
				if (surah is < 1 or > 114 || ayah < 1 || ayah > Content.Count(surah) || surah * 1000 + ayah < last) throw new InvalidDataException("order");
				last = surah * 1000 + ayah;
				Check(v.Words ?? throw new InvalidDataException("words"));
				if (v.Words.Any(w => string.IsNullOrEmpty(w.Code))) throw new InvalidDataException("code");
			}
		} catch (InvalidDataException) { Forget(Url); throw; }
		var layout = Build(n, verses);
		await Gate.WaitAsync(token);
		try {
			// A cache hit does not move a page in PageOrder, so eviction follows the order of
			// insertion.
			PageCache[n] = layout; PageOrder.Remove(n); PageOrder.AddLast(n);
			while (PageOrder.Count > 24) { PageCache.Remove(PageOrder.First!.Value); PageOrder.RemoveFirst(); }
		} finally { Gate.Release(); }
		return layout;
	}
	/// <summary>
	/// headings is keyed by 1-based line number; rows is indexed by line number minus one.
	/// </summary>
	static MushafPage Build(int page, List<Verse> verses) {
		var rows = Enumerable.Range(0, 15).Select(_ => new List<(int S, int A, Word W)>()).ToArray();
		var headings = new Dictionary<int, MushafLine>();
		var surahs = new List<int>();
		foreach (var v in verses) {
			var p = v.Key!.Split(':'); int surah = int.Parse(p[0]), ayah = int.Parse(p[1]);
			// The surah is recorded even when none of its words fall on this page.
			if (!surahs.Contains(surah)) surahs.Add(surah);
			// A verse can cross pages, so only its words on this page are placed.
			var words = v.Words!.Where(w => w.Page == page).ToList();
			if (words.Count == 0) continue;
			var start = words.FirstOrDefault(w => w.Type == "word");
			// Headings go only where the surah begins, not above the tail of its first verse.
			if (ayah == 1 && start is not null && v.Words![0].Page == page) {
				var bismillah = surah is not (1 or 9);
				headings[start.Line - (bismillah ? 2 : 1)] = new MushafLine.Title(surah);
				if (bismillah) headings[start.Line - 1] = new MushafLine.BismillahLine();
			}
			foreach (var w in words) rows[w.Line - 1].Add((surah, ayah, w));
		}
		var order = Enumerable.Range(0, 15).ToList();
		if (page <= 2) for (var moved = 0; moved < 15; moved++) { var first = order[0]; if (rows[first].Count > 0 || headings.ContainsKey(first + 1)) break; order.RemoveAt(0); order.Add(first); }
		// A heading replaces whatever words share its line number.
		var body = order.Select(index => headings.TryGetValue(index + 1, out var heading) ? heading
			: new MushafLine.TextLine(index + 1, rows[index].Select(x => x.W.Type == "end"
				? (MushafLine.Part)new MushafLine.End(x.S, x.A, x.W.Qpc ?? "", x.W.Code ?? "")
				: new MushafLine.Word(x.S, x.A, ToWord(x.W))).ToList())).ToList();
		var head = headings.TryGetValue(0, out var above) && above is MushafLine.Title t ? new List<MushafLine> { t } : new List<MushafLine>();
		return new MushafPage(page, surahs, [.. head, .. body]);
	}
	/// <summary>
	/// Arabic tanwin and harakat through U+0658, superscript alef U+0670, and Quranic marks U+06D6
	/// to U+06ED.
	/// </summary>
	static bool IsDiacritic(char c) => c is >= '\u064B' and <= '\u0658' or '\u0670' or >= '\u06D6' and <= '\u06ED';
	static bool IsHarakah(char c) => c is >= '\u064B' and <= '\u0652';
	/// <summary>
	/// Folds letters for comparison: diacritics and tatweel vanish, and every alef form becomes a
	/// plain alef, so 'ٱ' and 'ا' match.
	/// </summary>
	static string Base(char c) => IsDiacritic(c) ? "" : Alefs.Contains(c) ? "ا" : c == '\u0640' ? "" : c.ToString();
	static bool Ignorable(char c) => c is '\u06DE' or '\u200C' || char.IsWhiteSpace(c);
	/// <summary>
	/// Matches opening or closing rule and tajweed tags; group 1 holds "/" on a closing tag and
	/// group 2 the class value.
	/// </summary>
	[GeneratedRegex(@"<(/?)(?:rule|tajweed)(?:\s+class=([^\s>]+))?\s*>")] private static partial Regex Tag();
	public static IReadOnlyList<TajweedRun> Runs(string qpc, string tajweed) {
		if (tajweed.Length == 0) return [new(qpc, null)];
		var chars = new List<(char Ch, string? Rule)>();
		var open = new List<string?>();
		// Each text character takes the innermost open rule; stray angle brackets are dropped.
		void Text(string text) { foreach (var c in text) if (c is '<' or '>') continue; else chars.Add((c, open.Count is > 0 ? open[^1] : null)); }
		var index = 0;
		foreach (Match match in Tag().Matches(tajweed)) {
			Text(tajweed[index..match.Index]);
			index = match.Index + match.Length;
			if (match.Groups[1].Value == "/") { if (open.Count > 0) open.RemoveAt(open.Count - 1); }
			else { var rule = match.Groups[2].Value.Trim('"', '\''); open.Add(rule.Length == 0 ? null : rule); }
		}
		Text(tajweed[index..]);
		var rules = new string?[qpc.Length];
		int t = 0, q = 0;
		// q walks qpc and t walks the parsed tajweed characters; a qpc character gets a rule
		// only when a matching character is found, and any unmatched one stays null.
		while (q < qpc.Length && t < chars.Count) {
			var c = qpc[q];
			if (Ignorable(c)) { q++; continue; }
			while (t < chars.Count && Ignorable(chars[t].Ch)) t++;
			if (t >= chars.Count) break;
			var w = chars[t].Ch;
			var qb = Base(c); var tb = Base(w);
			// Unequal diacritics advance only qpc, so the tajweed side can still match a later
			// mark.
			if (IsDiacritic(c) && IsDiacritic(w)) { if (c == w) { rules[q] = chars[t].Rule; t++; } q++; }
			else if (qb.Length == 0 && tb.Length > 0) q++;
			else if (tb.Length == 0 && qb.Length > 0) t++;
			else if (qb == tb) { rules[q] = chars[t].Rule; t++; q++; }
			else t++;
		}
		// Rules on diacritics move to the nearest preceding base letter when that letter has none,
		// so colour sits on letters; harakat under madda or alef-maksora rules just lose theirs.
		for (var qi = 1; qi < qpc.Length; qi++) {
			var rule = rules[qi];
			if (rule is null || !IsDiacritic(qpc[qi])) continue;
			if ((rule.StartsWith("madda_", StringComparison.Ordinal) || rule == "custom-alef-maksora") && IsHarakah(qpc[qi])) { rules[qi] = null; continue; }
			var stem = qi - 1;
			while (stem >= 0 && IsDiacritic(qpc[stem])) stem--;
			if (stem >= 0 && rules[stem] is null) rules[stem] = rule;
			rules[qi] = null;
		}
		var output = new List<TajweedRun>();
		var i = 0;
		while (i < qpc.Length) {
			var rule = rules[i];
			var text = new System.Text.StringBuilder().Append(qpc[i++]);
			while (i < qpc.Length && ((rules[i] == rule && rule is not null) || (IsDiacritic(qpc[i]) && rules[i] is null))) text.Append(qpc[i++]);
			// Adjacent runs with the same rule, including two null runs, are merged into one.
			if (output.Count > 0 && output[^1].Rule == rule) output[^1] = new TajweedRun(output[^1].Text + text, rule);
			else output.Add(new TajweedRun(text.ToString(), rule));
		}
		return output.Select((r, i) => {
			var next = i + 1 < output.Count ? output[i + 1] : null;
			// A mottasel madda run holding waw and maddah that is followed by a silent run
			// starting with alef is relabelled monfasel.
			return r.Rule == "madda_obligatory_mottasel" && r.Text.Contains('و') && r.Text.Contains('ٓ') && next?.Rule == "slnt" && next.Text.StartsWith('ا')
				? r with { Rule = "madda_obligatory_monfasel" } : r;
		}).ToList();
	}
	sealed record Word([property: JsonPropertyName("char_type_name")] string? Type,
		[property: JsonPropertyName("text_qpc_hafs")] string? Qpc,
		[property: JsonPropertyName("text_uthmani_tajweed")] string? Tajweed,
		[property: JsonPropertyName("code_v2")] string? Code,
		[property: JsonPropertyName("page_number")] int Page,
		[property: JsonPropertyName("line_number")] int Line);
	sealed record Verse([property: JsonPropertyName("verse_key")] string? Key, [property: JsonPropertyName("words")] List<Word>? Words);
	/// <summary>
	/// A missing total_pages leaves this null, which All rejects.
	/// </summary>
	sealed record Pagination([property: JsonPropertyName("total_pages")] int? TotalPages);
	sealed record Paged([property: JsonPropertyName("verses")] List<Verse>? Verses, [property: JsonPropertyName("pagination")] Pagination? Pagination);
}
