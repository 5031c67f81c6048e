// STAND-IN: the CaldeRen platform's agent API, which cannot be had here, small and real, state kept
// in memory. Pairing by device code (POST /stub/approve stands in for scanning the QR code in the
// device card), signature, timestamp and nonce checks against the stored public key, heartbeat,
// report with changed fields, config, revoking an agent (POST /stub/revoke, as removing the device
// on the platform does), and the folder given as --updates served under /updates as the update host.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var pairings = new ConcurrentDictionary<string, Device>();
var agents = new ConcurrentDictionary<string, Device>();
var nonces = new ConcurrentDictionary<string, bool>();
int reportIntervalHours = app.Configuration.GetValue("ReportIntervalHours", 12);
var maxSkew = TimeSpan.FromMinutes(5);

if (app.Configuration["updates"] is { } updates)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(updates)),
        RequestPath = "/updates",
        ServeUnknownFileTypes = true,
    });

IResult Error(int status, string code, string message)
    => Results.Json(new { error = code, message }, statusCode: status);

// Checks the request's signature with the given key, then its timestamp and nonce; null when good.
IResult? Verify(HttpRequest request, byte[] body, ECDsa key)
{
    string timestamp = request.Headers["X-Timestamp"].ToString(), nonce = request.Headers["X-Nonce"].ToString();
    string canonical = string.Join('\n', request.Method, request.Path.Value, timestamp, nonce,
        Convert.ToHexStringLower(SHA256.HashData(body)));
    bool good;
    try
    {
        good = key.VerifyData(Encoding.UTF8.GetBytes(canonical),
            Base64Url.DecodeFromChars(request.Headers["X-Signature"].ToString()), HashAlgorithmName.SHA256);
    }
    catch (FormatException) { good = false; }
    if (!good) return Error(401, "bad_signature", "Підпис запиту не зійшовся");
    if (!long.TryParse(timestamp, out long seconds)
        || (DateTimeOffset.FromUnixTimeSeconds(seconds) - DateTimeOffset.UtcNow).Duration() > maxSkew)
        return Error(401, "clock_skew", "Час запиту далекий від часу сервера");
    if (!nonces.TryAdd(nonce, true)) return Error(401, "nonce_replayed", "Цей nonce уже використано");
    return null;
}

// Reads the body, finds the agent by X-Agent-Uid and checks the request; hands on the body as JSON.
async Task<IResult> AsAgent(HttpRequest request, Func<Device, JsonNode?, IResult> handle)
{
    byte[] body = await ReadBody(request);
    if (!agents.TryGetValue(request.Headers["X-Agent-Uid"].ToString(), out var agent))
        return Error(401, "agent_unknown", "Агента не знайдено");
    return Verify(request, body, agent.Key) ?? handle(agent, body.Length > 0 ? JsonNode.Parse(body) : null);
}

static async Task<byte[]> ReadBody(HttpRequest request)
{
    using var ms = new MemoryStream();
    await request.Body.CopyToAsync(ms);
    return ms.ToArray();
}

app.MapPost("/api/agent/pair/start", async (HttpRequest request) =>
{
    byte[] body = await ReadBody(request);
    var json = JsonNode.Parse(body)!;
    var key = ECDsa.Create();
    try { key.ImportSubjectPublicKeyInfo(Base64Url.DecodeFromChars((string)json["public_key"]!), out _); }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        return Error(400, "bad_request", "Некоректний публічний ключ");
    }
    if (Verify(request, body, key) is { } refused) return refused;

    var pairing = new Device
    {
        DeviceCode = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        UserCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
        Key = key,
        KeyStorage = (string?)json["key_storage"],
        Machine = json["machine"]?.DeepClone(),
        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
    };
    pairings[pairing.DeviceCode] = pairing;
    return Results.Json(new { device_code = pairing.DeviceCode, user_code = pairing.UserCode,
        expires_in = 600, interval = 5 });
});

app.MapPost("/api/agent/pair/poll", async (HttpRequest request) =>
{
    byte[] body = await ReadBody(request);
    string? deviceCode = (string?)JsonNode.Parse(body)?["device_code"];
    if (deviceCode is null || !pairings.TryGetValue(deviceCode, out var pairing))
        return Error(404, "unknown_device_code", "Код пристрою не знайдено");
    if (Verify(request, body, pairing.Key) is { } refused) return refused;
    if (pairing.AgentUid is not null)
        return Results.Json(new { status = "approved", subdomain = pairing.Subdomain, agent_uid = pairing.AgentUid });
    return Results.Json(new { status = DateTimeOffset.UtcNow > pairing.ExpiresAt ? "expired" : "pending" });
});

// Stands in for the device card: the user code scanned from the QR code and the organisation.
app.MapPost("/stub/approve", (JsonObject json) =>
{
    var pairing = pairings.Values.FirstOrDefault(p => p.UserCode == (string?)json["user_code"]);
    if (pairing is null || DateTimeOffset.UtcNow > pairing.ExpiresAt)
        return Error(404, "unknown_user_code", "Код не знайдено або він прострочений");
    pairing.Subdomain = (string?)json["subdomain"];
    pairing.AgentUid = Guid.NewGuid().ToString();
    agents[pairing.AgentUid] = pairing;
    return Results.Json(new { agent_uid = pairing.AgentUid });
});

app.MapPost("/stub/revoke", (JsonObject json) =>
    agents.TryRemove((string?)json["agent_uid"] ?? "", out _)
        ? Results.Ok() : Error(404, "agent_unknown", "Агента не знайдено"));

app.MapPost("/api/agent/heartbeat", (HttpRequest request) => AsAgent(request, (agent, json) =>
    Results.Json(new { status = agent.LastHash == (string?)json?["specs_hash"] ? "ok" : "report_requested" })));

app.MapPost("/api/agent/report", (HttpRequest request) => AsAgent(request, (agent, json) =>
{
    var specs = json?["specs"]?.AsObject() ?? new JsonObject();
    var changed = specs.Select(p => p.Key)
        .Union(agent.Specs?.Select(p => p.Key) ?? [])
        .Where(name => !JsonNode.DeepEquals(specs[name], agent.Specs?[name]))
        .ToArray();
    agent.Specs = specs.DeepClone().AsObject();
    agent.LastHash = (string?)json?["specs_hash"];
    return Results.Json(new { changed_fields = changed });
}));

app.MapGet("/api/agent/config", (HttpRequest request) => AsAgent(request, (_, _) =>
    Results.Json(new { report_interval_hours = reportIntervalHours })));

app.Run();

/// <summary>A pairing request, and once approved the agent it became.</summary>
sealed class Device
{
    public required string DeviceCode { get; init; }
    public required string UserCode { get; init; }
    public required ECDsa Key { get; init; }
    public string? KeyStorage { get; init; }
    public JsonNode? Machine { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string? Subdomain { get; set; }
    public string? AgentUid { get; set; }
    public JsonObject? Specs { get; set; }
    public string? LastHash { get; set; }
}
