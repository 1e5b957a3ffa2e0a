/*
 * Checks AppStore persistence and change reporting. Values set through one store are read back by
 * a new AppStore over the same data.json, and a broken file yields defaults. Each playlist edit is
 * announced with the Playlists flag, and a language change is flagged only when the language
 * differs. An exported backup imports into another rig unchanged, while a malformed snapshot is
 * refused and leaves the state as it was.
 */
using System.Text.Json.Nodes;
using QuameRex.Core;

namespace QuameRex.Core.Tests;

public class StoreTests
{
    [Fact]
    public void StateSurvivesReopeningTheFile()
    {
        var rig = new Rig();
        rig.Model.ToggleFavoriteSurah(36);
        rig.Store.SetTheme("dark");
        rig.Store.Remember(18, 10);
        // A separate store reopens the file, so these values come from disk, not memory.
        var again = Fixture.Store(rig.Dir);
        Assert.Equal([36], again.Library.FavoriteSurahs);
        Assert.Equal("dark", again.Theme);
        Assert.Equal((18, 10), (again.Library.Surah, again.Library.Ayah));
        Assert.Equal(18, again.Library.Recent[0]);
    }

    [Fact]
    public void MissingOrBrokenFileStartsEmpty()
    {
        var dir = Fixture.NewFolder();
        // Invalid JSON makes the constructor start from a new State: no playlists and the system
        // theme.
        File.WriteAllText(Path.Combine(dir, "data.json"), "{not json");
        var store = Fixture.Store(dir);
        Assert.Empty(store.Playlists);
        Assert.Equal("system", store.Theme);
    }

    [Fact]
    public void PlaylistsCreateRenameAddAndRemove()
    {
        var rig = new Rig();
        var changes = new List<Changes>();
        rig.Store.Changed += changes.Add;
        var track = MediaCatalog.Track(new Media.Recitation(54, 102, 1), "en")!;
        var id = rig.Model.CreatePlaylist("  Morning  ")!;
        rig.Model.RenamePlaylist(id, "Evening");
        rig.Model.AddToPlaylist(id, [track]);
        // Adding the same track twice leaves one entry, as the count of 1 below asserts.
        rig.Model.AddToPlaylist(id, [track]);
        // A name of only spaces is refused with null.
        Assert.Null(rig.Model.CreatePlaylist(" "));
        var list = Fixture.Store(rig.Dir).Playlists.Single();
        Assert.Equal(("Evening", 1), (list.Name, list.Tracks.Count));
        rig.Model.RemoveFromPlaylist(id, 0);
        Assert.Empty(rig.Store.Playlists.Single().Tracks);
        // Every Changed event raised during these edits must carry the Playlists flag.
        Assert.All(changes, c => Assert.True(c.HasFlag(Changes.Playlists)));
    }

    [Fact]
    public void StudySettingsPersistAndLanguageChangeIsFlagged()
    {
        var rig = new Rig();
        Changes seen = Changes.None;
        rig.Store.Changed += c => seen = c;
        rig.Model.SetLanguage("fr");
        // seen keeps only the last event; this update leaves the language at fr, so it carries
        // Study without Language.
        rig.Store.UpdateStudy(s => s with { DailyPages = 5, WifiOnly = false });
        Assert.True(seen.HasFlag(Changes.Study) && !seen.HasFlag(Changes.Language));
        var again = Fixture.Store(rig.Dir).Study;
        Assert.Equal(("fr", 5, false), (again.Language, again.DailyPages, again.WifiOnly));
    }

    [Fact]
    public void ExportThenRestoreGivesBackTheSameState()
    {
        var rig = new Rig();
        rig.Model.CreatePlaylist("Mine", MediaCatalog.Track(new Media.Recitation(123, 116, 112), "en"));
        rig.Model.ToggleFavoriteSurah(112);
        rig.Model.ToggleFavoriteReciter(123);
        rig.Store.UpdateStudy(s => s with { DailyPages = 7 });
        var backup = rig.Model.ExportBackup();

        var other = new Rig();
        Assert.True(other.Model.ImportBackup(backup));
        // The restored store must export text identical to the backup, so every exported field
        // round-trips.
        Assert.Equal(JsonNode.Parse(backup)!.ToJsonString(), other.Store.ExportSnapshot().ToJsonString());
        Assert.Equal([123], other.Store.Library.FavoriteReciters);
    }

    [Fact]
    public void MalformedSnapshotIsRefusedAndChangesNothing()
    {
        var rig = new Rig();
        rig.Model.CreatePlaylist("Keep");
        var before = rig.Store.ExportSnapshot().ToJsonString();
        var bad = JsonNode.Parse(before)!.AsObject();
        // A favourite surah 999, beyond the 114, must make Restore throw.
        bad["favorites"] = "[999]";
        Assert.Throws<InvalidDataException>(() => rig.Store.Restore(bad));
        // An unknown format and a JSON null are refused with false rather than an exception.
        Assert.False(rig.Model.ImportBackup("{\"format\":2}"));
        Assert.False(rig.Model.ImportBackup("null"));
        // After the refusals, the export is unchanged from before.
        Assert.Equal(before, rig.Store.ExportSnapshot().ToJsonString());
    }
}
