/*
 * Checks the bundled content and playback over the Rig fakes. It covers surah and verse counts,
 * translations and UI strings with English used for locales that lack them, search, surah and
 * hifdh playback, radio, downloads, the quran.com page loader and progress celebrations. Playback
 * time is driven by hand: FakeOutput.End finishes a track and FakeScheduler.RunAll ends the gap
 * after it.
 */
using QuameRex.Core;

namespace QuameRex.Core.Tests;

public class ReadingTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Content is loaded even for tests that never
    /// create a Rig.
    /// </summary>
    public ReadingTests() => Fixture.NewFolder();

    [Fact]
    public void SurahListTextAndFallbacks()
    {
        Assert.Equal(114, Content.Surahs("en").Count);
        // 114 surahs holding 6236 verses in all, with 7 in the first.
        Assert.Equal(6236, Content.Counts.Sum());
        Assert.Equal(7, Content.Surah(1).Ayahs.Count);
        Assert.NotEmpty(Content.Translation("fr", 112, 1)!);
        Assert.NotEmpty(Content.Transliteration(1, 1));
        Assert.Equal("Pause", Strings.Of("fr")["ui.pause"]);
        // Turkish returns the English string and translation here, which shows the fallback.
        Assert.Equal(Strings.Of("en")["ui.bookmarks"], Strings.Of("tr")["ui.bookmarks"]);
        Assert.Equal(Content.Translation("en", 112, 1), Content.Translation("tr", 112, 1));
        string[] rules = ["ham_wasl", "laam_shamsiyah", "slnt", "madda_normal", "madda_permissible",
            "madda_obligatory", "madda_obligatory_monfasel", "madda_necessary", "ghunnah", "ikhafa", "ikhafa_shafawi",
            "idgham_ghunnah", "idgham_wo_ghunnah", "idgham_shafawi", "iqlab", "qalaqah", "tafkhim",
            "idgham_mutajanisayn", "idgham_mutaqaribayn"];
        // Every tajweed rule name and the close label must come back as text different from its
        // own key, in both English and French.
        foreach (var key in rules.Select(r => "tajweed.rules." + r).Append("a11y.close"))
            foreach (var locale in new[] { "en", "fr" })
                Assert.NotEqual(key, Strings.Of(locale)[key]);
    }

    [Fact]
    public void LearnArticleAndStaticPagesReadInFrenchAndFallBackToEnglish()
    {
        Assert.Equal("Bien écouter", Content.Article("fr", "listening-well")!.Title);
        // Assert.Same requires the Turkish lookup to return the very English object, not just
        // equal text.
        Assert.Same(Content.Article("en", "listening-well"), Content.Article("tr", "listening-well"));
        foreach (var kind in new[] { "about", "sources", "contact", "privacy", "app-privacy" })
        {
            var en = Content.StaticPage("en", kind)!;
            // French text must differ from English for each page, proving the French file is the
            // one loaded.
            Assert.NotEqual(string.Concat(en.Blocks.Select(b => b.Text)),
                string.Concat(Content.StaticPage("fr", kind)!.Blocks.Select(b => b.Text)));
            Assert.Same(en, Content.StaticPage("tr", kind));
        }
    }

    [Fact]
    public void SearchByNameNumberAndVerse()
    {
        // A surah can be found by name or number, a verse by its "surah:verse" key, and an empty
        // query finds nothing.
        Assert.Contains(SearchIndex.Find("Ikhlas", "en"), h => h.Route == "surah/112");
        Assert.Contains(SearchIndex.Find("36", "en"), h => h.Route == "surah/36");
        Assert.NotEmpty(SearchIndex.Find("2:255", "en"));
        Assert.Empty(SearchIndex.Find("", "en"));
    }

    [Fact]
    public void PlaySurahNextAndRememberLastPlayback()
    {
        var rig = new Rig();
        rig.Model.PlaySurah(54, 102, 1);
        // The file name is the last argument padded to three digits, so going from 001 to 002
        // shows that Next advanced by one.
        Assert.EndsWith("/001.mp3", rig.Output.Source);
        rig.Model.Player.Next();
        Assert.EndsWith("/002.mp3", rig.Output.Source);
        rig.Model.Player.SavePosition();
        // SavePosition wrote to disk: a fresh store over the same folder sees the second track as
        // the last playback.
        Assert.Equal(2, Fixture.Store(rig.Dir).LastPlayback!.Track.SurahNumber);
    }

    [Fact]
    public void HifdhPlanStartsAtSavedVerseAndRepeatsAsSet()
    {
        var rig = new Rig();
        // Trace: play starts at the saved verse 3, and each End enters a Gap that RunAll closes.
        // With Repeat 2 that gives 3, 3, 4, 4. Ending the last repeat of End verse 4 completes the
        // plan.
        rig.Model.UpdateSession(1, h => h with { Start = 2, End = 4, Ayah = 3, Repeat = 2, Pause = 1 });
        rig.Model.Begin(1);
        var verses = new List<int> { rig.Model.Player.State.Ayah!.Verse };
        for (int i = 0; i < 3; i++)
        {
            rig.Output.End();
            Assert.Equal(Phase.Gap, rig.Model.Player.State.Phase);
            rig.Scheduler.RunAll();
            verses.Add(rig.Model.Player.State.Ayah!.Verse);
        }
        Assert.Equal([3, 3, 4, 4], verses);
        Assert.Equal(Content.VerseAudioUrl(rig.Model.Session(1).Reciter, 1, 4), rig.Output.Source);
        rig.Output.End();
        Assert.Equal(Phase.Complete, rig.Model.Player.State.Phase);
        // Stepping back after the plan completed plays that verse, and a pause then resumes it.
        rig.Model.Player.Previous();
        Assert.Equal(Phase.Playing, rig.Model.Player.State.Phase);
        rig.Model.Player.Toggle();
        rig.Model.Player.Toggle();
        Assert.Equal((4, Phase.Playing), (rig.Model.Player.State.Ayah!.Verse, rig.Model.Player.State.Phase));
    }

    [Fact]
    public void RadioPlaysFromItsUrl()
    {
        var rig = new Rig();
        rig.Model.PlayRadio(2);
        // The station requested as 2 must open the URL at index 1 of Content.Radios.
        Assert.Equal(Content.Radios[1].Url, rig.Output.Source);
    }

    [Fact]
    public async Task DownloadEndsDoneAndPlaysLocallyOrFails()
    {
        // Only paths ending in /001.mp3 get three bytes back; everything else gets 500, so the
        // second track must fail.
        var rig = new Rig(r => r.RequestUri!.AbsolutePath.EndsWith("/001.mp3")
            ? Handler.Bytes([1, 2, 3]) : new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError));
        var good = MediaCatalog.Track(new Media.Recitation(54, 102, 1), "en")!;
        var bad = MediaCatalog.Track(new Media.Recitation(54, 102, 2), "en")!;
        rig.Model.Download([good, bad]);
        // Downloads run in the background, so the test polls up to 100 times at 50 ms, about five
        // seconds, until nothing is Waiting or Running.
        for (int i = 0; i < 100 && rig.Model.Downloads.Entries().Any(e => e.Status is DownloadStatus.Waiting or DownloadStatus.Running); i++)
            await Task.Delay(50);
        Assert.Equal(DownloadStatus.Done, rig.Model.Downloads.Entry(good)!.Status);
        Assert.Equal(DownloadStatus.Failed, rig.Model.Downloads.Entry(bad)!.Status);
        rig.Model.PlaySurah(54, 102, 1);
        // Once downloaded, the same track is opened from its local file instead of its remote URL.
        Assert.Equal(rig.Model.Downloads.LocalFile(good), rig.Output.Source);
    }

    [Fact]
    public async Task MushafPageLoadsThroughQuranCom()
    {
        var dir = Fixture.NewFolder();
        string? asked = null;
        var verses = Enumerable.Range(1, 7).Select(a => $$"""
            {"verse_key":"1:{{a}}","words":[
              {"char_type_name":"word","text_qpc_hafs":"ٱلْحَمْدُ","text_uthmani_tajweed":"ٱلْحَمْدُ","code_v2":"w{{a}}","page_number":1,"line_number":{{a + 1}}},
              {"char_type_name":"end","text_qpc_hafs":"{{a}}","text_uthmani_tajweed":"{{a}}","code_v2":"e{{a}}","page_number":1,"line_number":{{a + 1}} }]}
            """);
        var body = $$"""{"verses":[{{string.Join(",", verses)}}],"pagination":{"total_pages":1} }""";
        // The first answer is well-formed but lacks the glyph codes; it must not be kept for the next call.
        var answers = new Queue<string>([body.Replace("code_v2", "code"), body]);
        QuranCom.Init(Path.Combine(dir, "cache", "quran-com"), new HttpClient(new Handler(r =>
        {
            asked = r.RequestUri!.ToString();
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(answers.Dequeue()) };
        })));
        // The answer without code_v2 must throw InvalidDataException, and the second call must
        // fetch again and get the complete body instead of reusing the first.
        await Assert.ThrowsAsync<InvalidDataException>(() => QuranCom.Page(1));
        var page = await QuranCom.Page(1);
        Assert.Contains("/verses/by_page/1?", asked);
        Assert.Equal([1], page.Chapters);
        Assert.Equal(new MushafLine.Title(1), page.Lines[0]);
        var text = page.Lines.OfType<MushafLine.TextLine>().Where(l => l.Parts.Count > 0).ToList();
        Assert.Equal(7, text.Count);
        // The seventh text line holds verse 7, and its second part is that verse's end marker.
        Assert.IsType<MushafLine.End>(text[6].Parts[1]);
    }

    [Fact]
    public void ListeningRecordsProgressAndCelebrates()
    {
        var rig = new Rig();
        var seen = new List<Celebration>();
        rig.Store.Celebrated += seen.Add;
        // A single listen must add XP and unlock the first-listen badge through Celebrated.
        rig.Store.RecordListen();
        Assert.True(rig.Store.Progress.Xp > 0);
        Assert.Contains(seen, c => c is Celebration.BadgeUnlocked { Badge: "first-listen" });
    }
}
