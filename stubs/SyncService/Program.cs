/*
 * A STAND-IN for the mobile sync service, not the real one: a small in-memory server on
 * loopback that answers the POST calls MobileSync makes, so pairing and sync can run locally.
 * Usage: dotnet run --project stubs/SyncService -- <port>
 * The service base is then http://127.0.0.1:<port>/api/mobile/. Nothing is kept after it stops.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

var gate = new object();
var pairs = new Dictionary<string, Pair>();      // by pair id
var sessions = new Dictionary<string, string>(); // token → email
var accounts = new Dictionary<string, (int Version, JsonNode? Data)>(); // by email

static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
static IResult Json(JsonObject body) => Results.Content(body.ToJsonString(), "application/json");

string? Account(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    return sessions.GetValueOrDefault(header["Bearer ".Length..]);
}

app.MapPost("/api/mobile/{action}", async (string action, HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
    lock (gate)
    {
        switch (action)
        {
            case "start":
            {
                var id = Hex(RandomNumberGenerator.GetBytes(16));
                var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                pairs[id] = new Pair(body["verifierHash"]?.GetValue<string>() ?? "", code);
                var url = $"{request.Scheme}://{request.Host}/pair?code={code}";
                return Json(new JsonObject { ["id"] = id, ["code"] = code, ["url"] = url });
            }
            case "confirm":
            {
                // What the phone does once the user approves the code on their account.
                var code = body["code"]?.GetValue<string>();
                var pair = pairs.Values.FirstOrDefault(p => p.Code == code);
                if (pair is null) return Results.NotFound();
                pair.Email = body["email"]?.GetValue<string>() ?? "";
                return Json([]);
            }
            case "poll":
            {
                var id = body["id"]?.GetValue<string>() ?? "";
                if (!pairs.TryGetValue(id, out var pair)) return Results.NotFound();
                if (pair.Email is null) return Json([]);
                var verifier = body["verifier"]?.GetValue<string>() ?? "";
                if (Hex(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))) != pair.VerifierHash) return Results.BadRequest();
                pairs.Remove(id);
                var token = Hex(RandomNumberGenerator.GetBytes(32));
                sessions[token] = pair.Email;
                return Json(new JsonObject { ["token"] = token, ["email"] = pair.Email });
            }
        }
        if (Account(request) is not { } email) return Results.Unauthorized();
        var saved = accounts.GetValueOrDefault(email);
        switch (action)
        {
            case "read":
                return Json(new JsonObject { ["version"] = saved.Version, ["data"] = saved.Data?.DeepClone() });
            case "write":
                if (body["version"]?.GetValue<int>() != saved.Version) return Results.Conflict();
                accounts[email] = (saved.Version + 1, body["data"]?.DeepClone());
                return Json(new JsonObject { ["version"] = saved.Version + 1 });
            case "logout":
                sessions.Remove(request.Headers.Authorization.ToString()["Bearer ".Length..]);
                return Json([]);
            default:
                return Results.NotFound();
        }
    }
});

app.Run();

sealed class Pair(string verifierHash, string code)
{
    public string VerifierHash { get; } = verifierHash;
    public string Code { get; } = code;
    public string? Email { get; set; }
}
