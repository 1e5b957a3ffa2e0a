/*
 * Runs SyncService.dll in a child dotnet process and drives MobileSync through a Rig against it.
 * SyncServer picks a free loopback port, starts the service, waits until it answers, and lets a
 * test act as the phone by posting confirm. IClassFixture shares one server across the tests of
 * this class. The tests cover pairing by code, uploading from one rig and downloading into another
 * on the same account, a stale version, and a token the service no longer knows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using QuameRex.Core;

namespace QuameRex.Core.Tests;

/// <summary>The sync stand-in from stubs/, started once on a free loopback port.</summary>
public sealed class SyncServer : IDisposable
{
    private readonly Process process;
    public readonly string Url;

    public SyncServer()
    {
        // Listening on port 0 lets the OS choose a free port, which is released right away so the
        // service can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/api/mobile/";
        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SyncService.dll"), port.ToString()])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            // Any HTTP answer, even 401 for a read without a token, shows the service is up. A
            // refused connection surfaces from .Result as an AggregateException, so the loop
            // retries for about ten seconds.
            try { http.PostAsJsonAsync(Url + "read", new { }).Result.Dispose(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("sync stand-in did not start");
    }

    /// <summary>What the phone sends once the user approves the code.</summary>
    public async Task Confirm(string code, string email)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "confirm", new { code, email })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Killing the process discards every pairing, session and account the service held in memory.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

public class SyncTests(SyncServer server) : IClassFixture<SyncServer>
{
    private async Task<Rig> Paired(string email)
    {
        var rig = new Rig(syncUrl: server.Url);
        var (code, url) = await rig.Model.Cloud.Start();
        Assert.StartsWith(server.Url[..server.Url.IndexOf("/api/")], url);
        // Poll stays false until the code is confirmed, then returns true.
        Assert.False(await rig.Model.Cloud.Poll());
        await server.Confirm(code, email);
        Assert.True(await rig.Model.Cloud.Poll());
        return rig;
    }

    [Fact]
    public async Task PairingThroughTheModelConnectsWithTheEmail()
    {
        var rig = new Rig(syncUrl: server.Url);
        string? opened = null;
        // Connect runs the pairing in the background; the test waits for the code to appear in the
        // sync state before confirming it.
        var connect = rig.Model.Connect(url => opened = url);
        while (rig.Model.Sync.Code.Length == 0) await Task.Delay(20);
        await server.Confirm(rig.Model.Sync.Code, "reader@example.org");
        await connect;
        Assert.NotNull(opened);
        Assert.Equal("reader@example.org", rig.Model.Sync.Email);
        Assert.Equal("app.syncLinked", rig.Model.Sync.Message);
        Assert.True(rig.Model.Cloud.Connected);
    }

    [Fact]
    public async Task SyncUploadsAndASecondStoreRestoresIt()
    {
        // Both rigs pair with the same email, so the second downloads what the first uploaded.
        var first = await Paired("two@example.org");
        first.Store.ToggleLearned(112, 1);
        first.Store.SetGoal(7);
        await first.Model.SyncNow();
        Assert.Equal("app.synced", first.Model.Sync.Message);

        var second = await Paired("two@example.org");
        await second.Model.SyncNow(download: true);
        Assert.True(JsonNode.DeepEquals(first.Store.ExportSnapshot(), second.Store.ExportSnapshot()));
    }

    [Fact]
    public async Task AStaleVersionIsReportedAsAConflict()
    {
        var rig = await Paired("three@example.org");
        await rig.Model.SyncNow();
        // After the first sync the service holds a later version, so writing with version 0 is
        // refused and reported as app.syncConflict.
        rig.Model.Cloud.Version = 0;
        var e = await Assert.ThrowsAsync<SyncException>(() => rig.Model.Cloud.Write(rig.Store.ExportSnapshot()));
        Assert.Equal("app.syncConflict", e.Key);
    }

    [Fact]
    public async Task AnUnauthorizedAnswerDisconnects()
    {
        var rig = await Paired("four@example.org");
        // The same session logged out elsewhere, so the service no longer knows its token.
        var copy = Path.Combine(Fixture.NewFolder(), "account.json");
        File.Copy(Path.Combine(rig.Dir, "account.json"), copy);
        await new MobileSync(copy, new PlainProtector(), new HttpClient(), server.Url).Logout();

        // The next sync is refused as unauthorized, so the rig is disconnected and its email is
        // cleared.
        await rig.Model.SyncNow();
        Assert.Equal("app.syncSessionExpired", rig.Model.Sync.Message);
        Assert.False(rig.Model.Cloud.Connected);
        Assert.Equal("", rig.Model.Sync.Email);
    }
}
