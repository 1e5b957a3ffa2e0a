/*
 * Pairs the app with an online account, then reads and writes its synced data through POST
 * requests to a JSON endpoint. Start sends the hash of a fresh random verifier and keeps the
 * verifier and pair id. Poll is then called until the service returns a session token, which is
 * sealed with the protector before it is stored. The state (token, email, version, baseline hash,
 * pending pair) is saved to a JSON file after each change, and an unauthorized response wipes it.
 * Write sends the last known version, then stores the new version and a hash of what was written.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRex.Core;

/// <summary>A sync failure carrying the translation key the UI shows; see
/// <see cref="MobileSync.MessageKey"/>.</summary>
public sealed class SyncException(string key) : Exception(key) {
    public string Key { get; } = key;
}

/// <summary>Account sync client. The session token is sealed with the ISecretProtector the caller provides.</summary>
public sealed class MobileSync {
    /// <summary>The translation key a sync exception should display as.</summary>
    public static string MessageKey(Exception e) => e switch {
        SyncException sync => sync.Key,
        HttpRequestException or TaskCanceledException or IOException => "app.offline",
        _ => "app.error"
    };

    /// <summary>
    /// Persisted as JSON. Token holds the protector's sealed bytes in Base64, not the plain token.
    /// </summary>
    private sealed class State {
        public string? Token { get; set; }
        public string Email { get; set; } = "";
        public int Version { get; set; }
        public string Baseline { get; set; } = "";
        public string? Verifier { get; set; }
        public string? Pair { get; set; }
    }

    private readonly string file;
    private readonly ISecretProtector protector;
    private readonly HttpClient http;
    private readonly string baseUrl;
    private State state = new();

    public MobileSync(string file, ISecretProtector protector, HttpClient http,
        string baseUrl = "https://sync-service.example/api/mobile/") {
        this.file = file;
        this.protector = protector;
        this.http = http;
        this.baseUrl = baseUrl;
        // A missing, unreadable or malformed state file starts an empty state instead of failing
        // construction.
        try {
            if (File.Exists(file)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(file), AppStore.Json) ?? new State();
        } catch (Exception e) when (e is JsonException or IOException) { state = new State(); }
    }

    private void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(state, AppStore.Json));
    }
    /// <summary>
    /// Returns the plain token, or null when none is stored or it cannot be decoded or unsealed, so
    /// such a state reads as not connected.
    /// </summary>
    private string? Token() {
        if (state.Token is null) return null;
        try { return Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(state.Token))); }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }
    public bool Connected => Token() is not null;
    public string Email => state.Email;
    /// <summary>
    /// Setting either property writes the state file immediately.
    /// </summary>
    public int Version { get => state.Version; set { state.Version = value; Save(); } }
    public string Baseline { get => state.Baseline; set { state.Baseline = value; Save(); } }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, used for the verifier hash and the baseline.
    /// </summary>
    public static string Hash(string data) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();

    private async Task<JsonObject> Request(string action, JsonObject body, CancellationToken token) {
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + action) { Content = JsonContent.Create(body) };
        if (Token() is { } bearer) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await http.SendAsync(request, token);
        // A 401 drops the whole local session, including any pending pair, before reporting
        // expiry.
        if (response.StatusCode == HttpStatusCode.Unauthorized) {
            state = new State(); Save();
            throw new SyncException("app.syncSessionExpired");
        }
        if (response.StatusCode == HttpStatusCode.Conflict) throw new SyncException("app.syncConflict");
        // A redirect is treated as a failure, not as a response to parse.
        if (!response.IsSuccessStatusCode || (int)response.StatusCode is >= 300 and < 400)
            throw new SyncException("app.syncUnavailable");
        var text = await response.Content.ReadAsStringAsync(token);
        // An empty body counts as an empty object, but JSON that is not an object fails.
        return JsonNode.Parse(text.Length == 0 ? "{}" : text) as JsonObject
            ?? throw new SyncException("app.syncUnavailable");
    }

    /// <summary>Begins pairing; returns the confirmation code and the site URL to open.</summary>
    public async Task<(string Code, string Url)> Start(CancellationToken token = default) {
        // 32 random bytes become 64 hex characters; only their hash is sent here, and the verifier
        // itself is sent later in Poll.
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var response = await Request("start", new JsonObject { ["verifierHash"] = Hash(verifier) }, token);
        // State is saved before the URL check, so a rejected URL still leaves the pair pending.
        state.Verifier = verifier;
        state.Pair = response["id"]!.GetValue<string>();
        Save();
        var url = response["url"]!.GetValue<string>();
        if (!url.StartsWith(new Uri(baseUrl).GetLeftPart(UriPartial.Authority) + "/", StringComparison.Ordinal))
            throw new SyncException("app.syncUnavailable");
        return (response["code"]!.GetValue<string>(), url);
    }

    /// <summary>One poll step; true when the pair completed and the token was sealed.</summary>
    public async Task<bool> Poll(CancellationToken token = default) {
        if (state.Pair is null) return false;
        var response = await Request("poll", new JsonObject { ["id"] = state.Pair, ["verifier"] = state.Verifier ?? "" }, token);
        // No token yet means the pairing is still waiting for confirmation, so the caller polls
        // again.
        if (response["token"] is not JsonValue tokenValue) return false;
        state.Token = Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(tokenValue.GetValue<string>())));
        state.Email = response["email"]?.GetValue<string>() ?? "";
        state.Pair = null;
        state.Verifier = null;
        // A new session starts with an empty baseline and version 0, so nothing from an earlier
        // session carries over.
        state.Baseline = "";
        state.Version = 0;
        Save();
        return true;
    }

    public Task<JsonObject> Read(CancellationToken token = default) => Request("read", new JsonObject(), token);

    public async Task Write(JsonObject data, CancellationToken token = default) {
        // The data is cloned because a JsonNode can belong to only one parent, and this also
        // leaves the caller's object untouched.
        var response = await Request("write", new JsonObject { ["version"] = Version, ["data"] = data.DeepClone() }, token);
        state.Version = response["version"]!.GetValue<int>();
        // The baseline is the hash of exactly what was sent, so callers can compare later data
        // against it.
        state.Baseline = Hash(data.ToJsonString());
        Save();
    }

    public async Task Logout(CancellationToken token = default) {
        await Request("logout", new JsonObject(), token);
        // Local state is cleared only after the logout request succeeds; a failed request leaves
        // the session in place.
        state = new State(); Save();
    }
}
