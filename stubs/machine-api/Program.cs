// A stand-in for the product's machine API server, which cannot be had here. It holds its
// credentials in memory and speaks the protocol of the service's MachineApi client:
//   POST /v1/machine/enrol, POST /v1/machine/renew, GET /v1/machine/profile,
//   GET /v1/machine/credential, and the update feed and its installer.
// Settings: --urls, --lifetime-days N (30), --endpoint host:port (repeatable; default: this
// server's own address), --installer FILE with --installer-version V (without: no update).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GatedTunnel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var lifetime = TimeSpan.FromDays(double.TryParse(app.Configuration["lifetime-days"], out var days) ? days : 30);
var endpoints = args.Select((a, i) => (a, i)).Where(x => x.a == "--endpoint" && x.i + 1 < args.Length)
    .Select(x => args[x.i + 1]).ToList();
var installer = app.Configuration["installer"];
var installerVersion = app.Configuration["installer-version"];

var credentials = new ConcurrentDictionary<string, (string Uuid, DateTimeOffset ExpiresAt)>();
var enrolWindows = new ConcurrentDictionary<string, (DateTimeOffset Start, int Count)>();

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h["Bearer ".Length..] : null;

object Info(DateTimeOffset expiresAt) =>
    new { status = expiresAt > DateTimeOffset.UtcNow ? "active" : "expired", expires_at = expiresAt };

app.MapPost("/v1/machine/enrol", (HttpContext context) =>
{
    var now = DateTimeOffset.UtcNow;
    var source = context.Connection.RemoteIpAddress?.ToString() ?? "?";
    var window = enrolWindows.AddOrUpdate(source, _ => (now, 1),
        (_, w) => now - w.Start >= TimeSpan.FromMinutes(1) ? (now, 1) : (w.Start, w.Count + 1));
    if (window.Count > 5)
    {
        var left = (int)Math.Ceiling((window.Start + TimeSpan.FromMinutes(1) - now).TotalSeconds);
        context.Response.Headers.RetryAfter = Math.Max(1, left).ToString();
        return Error(429, "too many enrolments from this address");
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    var credential = (Uuid: Guid.NewGuid().ToString(), ExpiresAt: now + lifetime);
    credentials[token] = credential;
    Console.WriteLine($"enrolled {token[..8]}…, expires {credential.ExpiresAt:u}");
    return Results.Json(new { access_token = token, vless_uuid = credential.Uuid, expires_at = credential.ExpiresAt });
});

app.MapPost("/v1/machine/renew", (HttpRequest request) =>
{
    if (Bearer(request) is not { } token || !credentials.TryGetValue(token, out var c)) return Error(404, "unknown credential");
    credentials[token] = c with { ExpiresAt = DateTimeOffset.UtcNow + lifetime };
    Console.WriteLine($"renewed {token[..8]}…");
    return Results.Json(Info(credentials[token].ExpiresAt));
});

app.MapGet("/v1/machine/credential", (HttpRequest request) =>
    Bearer(request) is { } token && credentials.TryGetValue(token, out var c) ? Results.Json(Info(c.ExpiresAt)) : Error(404, "unknown credential"));

app.MapGet("/v1/machine/profile", (HttpContext context) =>
{
    if (Bearer(context.Request) is not { } token || !credentials.TryGetValue(token, out var c)) return Error(404, "unknown credential");
    if (c.ExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "the credential has expired");
    var self = new Uri(app.Urls.First());
    var body = Profile(c.Uuid, endpoints.Count > 0 ? endpoints : [$"{self.Host}:{self.Port}"], $"http://{self.Authority}/generate_204");
    var etag = "\"" + Convert.ToHexString(SHA256.HashData(body))[..32].ToLowerInvariant() + "\"";
    if (context.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
    context.Response.Headers.ETag = etag;
    return Results.Bytes(body, "application/json");
});

app.MapGet("/generate_204", () => Results.NoContent());

app.MapGet(Brand.UpdateFeedPath, () =>
{
    if (installer is null || installerVersion is null) return Results.NoContent();
    using var file = File.OpenRead(installer);
    return Results.Json(new { version = installerVersion, sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(), size = file.Length });
});

app.MapGet(Brand.UpdateInstallerPath, () =>
    installer is null ? Error(404, "no installer is published") : Results.File(Path.GetFullPath(installer), "application/octet-stream"));

app.Run();

// A sing-box profile for one credential: a local mixed inbound, one VLESS outbound per endpoint,
// a urltest group "proxy" over them, and route rules sending the managed domains to it.
static byte[] Profile(string uuid, IReadOnlyList<string> endpoints, string probeUrl)
{
    var outbounds = new JsonArray();
    var members = new JsonArray();
    for (var i = 0; i < endpoints.Count; i++)
    {
        var colon = endpoints[i].LastIndexOf(':');
        var tag = $"endpoint-{i + 1}";
        outbounds.Add(new JsonObject
        {
            ["type"] = "vless", ["tag"] = tag, ["server"] = endpoints[i][..colon].Trim('[', ']'),
            ["server_port"] = int.Parse(endpoints[i][(colon + 1)..]), ["uuid"] = uuid,
        });
        members.Add(tag);
    }
    outbounds.Add(new JsonObject { ["type"] = "urltest", ["tag"] = "proxy", ["outbounds"] = members, ["url"] = probeUrl });
    outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });
    var profile = new JsonObject
    {
        ["log"] = new JsonObject { ["level"] = "info" },
        ["inbounds"] = new JsonArray(new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = 2080 }),
        ["outbounds"] = outbounds,
        ["route"] = new JsonObject
        {
            ["rules"] = new JsonArray(new JsonObject { ["domain_suffix"] = new JsonArray("dallefen.example", "intranet.example"), ["outbound"] = "proxy" }),
            ["final"] = "direct",
        },
    };
    return Encoding.UTF8.GetBytes(profile.ToJsonString(new() { WriteIndented = true }));
}
