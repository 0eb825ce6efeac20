// A stand-in for the sing-box engine, which no registry here serves. It is not sing-box: it
// answers the two commands the service uses, written from the service's own callers.
//   sing-box check -c FILE        checks the config's shape; exit 1 and one line on stderr if bad
//   sing-box run -c FILE -D DIR   the same check, then serves the Clash API at
//                                 experimental.clash_api.external_controller until it is ended.
// It proxies no traffic and raises no TUN device; a delay probe opens a TCP connection to the
// outbound's server:server_port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Unlike sing-box, which accepts its flags in any order and uses -D as its working directory, this
// stub needs -c as the second word and never reads past the file name, so -D DIR is ignored.
if (args.Length < 3 || args[0] is not ("check" or "run") || args[1] != "-c")
{
    Console.Error.WriteLine("usage: sing-box check -c FILE | sing-box run -c FILE -D DIR");
    return 2;
}

JsonObject config;
try
{
    config = JsonNode.Parse(File.ReadAllBytes(args[2])) as JsonObject ?? throw new FormatException("the config is not a JSON object");
    Check(config);
}
catch (Exception ex) when (ex is FormatException or JsonException or IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"FATAL decode config at {args[2]}: {ex.Message}");
    return 1;
}
if (args[0] == "check") return 0;

var outbounds = List(config, "outbounds").Where(o => Tag(o) is not null).ToList();
var history = outbounds.ToDictionary(o => Tag(o)!, _ => new List<(long Time, int Delay)>());
var clash = config["experimental"]?["clash_api"];
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
Console.WriteLine($"INFO sing-box stand-in started, pid {Environment.ProcessId}");

// Members are measured once, at start. A sing-box urltest measures again on every interval, which
// this stub never does.
foreach (var group in outbounds.Where(o => Type(o) == "urltest"))
    await Task.WhenAll(Members(group).Select(m => MeasureAsync(m, 3000)));

if (clash?["external_controller"]?.GetValue<string>() is { } controller)
{
    var secret = clash["secret"]?.GetValue<string>() ?? "";
    var listener = new HttpListener();
    listener.Prefixes.Add($"http://{controller}/");
    listener.Start();
    Console.WriteLine($"INFO clash api listening at http://{controller}");
    _ = Task.Run(async () =>
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(context, secret));
        }
    });
}
await done.Task;
return 0;

async Task ServeAsync(HttpListenerContext context, string secret)
{
    var request = context.Request;
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    int status;
    object? body = null;
    if (secret.Length > 0 && request.Headers["Authorization"] != "Bearer " + secret)
        (status, body) = (401, new { message = "Unauthorized" });
    else if (path == "/proxies")
        (status, body) = (200, new { proxies = outbounds.ToDictionary(o => Tag(o)!, Describe) });
    else if (path.StartsWith("/proxies/") && path.EndsWith("/delay") &&
             Uri.UnescapeDataString(path["/proxies/".Length..^"/delay".Length]) is var tag && history.ContainsKey(tag))
    {
        // Only timeout is read. sing-box's delay endpoint also takes a url parameter and times an
        // HTTP request through the outbound, where this stub times a bare TCP connect.
        var timeout = int.TryParse(request.QueryString["timeout"], out var t) && t > 0 ? t : 5000;
        var delay = await MeasureAsync(tag, timeout);
        (status, body) = delay > 0 ? (200, (object)new { delay }) : (504, new { message = "Timeout" });
    }
    else
        (status, body) = (404, new { message = "Resource not found" });
    Console.WriteLine($"INFO {request.HttpMethod} {request.Url.PathAndQuery} {status}");
    var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

object Describe(JsonObject o)
{
    var tag = Tag(o)!;
    List<(long Time, int Delay)> h;
    lock (history) h = history[tag].ToList();
    var entries = h.Select(e => new { time = DateTimeOffset.FromUnixTimeMilliseconds(e.Time).ToString("O"), delay = e.Delay });
    if (Type(o) != "urltest") return new { type = Type(o), history = entries };
    var all = Members(o);
    return new { type = Type(o), history = entries, all, now = Fastest(all) };
}

// The member with the lowest last delay that answered, else the first.
string? Fastest(IReadOnlyList<string> members)
{
    // Always takes the strictly lowest delay. sing-box's urltest keeps its current pick unless
    // another beats it by the group's tolerance, which this stub ignores.
    lock (history)
        return members.Select(m => (m, d: history.TryGetValue(m, out var h) && h.Count > 0 ? h[^1].Delay : 0))
            .Where(x => x.d > 0).OrderBy(x => x.d).Select(x => x.m).FirstOrDefault() ?? members.FirstOrDefault();
}

// Opens a TCP connection to the outbound's server:server_port; 0 when nothing answered in time.
async Task<int> MeasureAsync(string tag, int timeoutMs)
{
    var o = outbounds.FirstOrDefault(x => Tag(x) == tag);
    var delay = 0;
    if (o?["server"]?.GetValue<string>() is { } host && o["server_port"]?.GetValue<int>() is { } port)
    {
        var watch = Stopwatch.StartNew();
        using var cts = new CancellationTokenSource(timeoutMs);
        using var socket = new TcpClient();
        try
        {
            await socket.ConnectAsync(host, port, cts.Token);
            delay = Math.Max(1, (int)watch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { }
    }
    lock (history) history[tag].Add((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), delay));
    return delay;
}

static void Check(JsonObject config)
{
    var outboundTags = new HashSet<string>();
    foreach (var list in new[] { "inbounds", "outbounds" })
    {
        var tags = new HashSet<string>();
        foreach (var item in List(config, list))
        {
            if (Type(item) is null) throw new FormatException($"{list}: an entry has no type");
            if (Tag(item) is { } tag && !tags.Add(tag)) throw new FormatException($"{list}: duplicate tag {tag}");
        }
        if (list == "outbounds") outboundTags = tags;
    }
    foreach (var group in List(config, "outbounds").Where(o => Type(o) == "urltest"))
        foreach (var member in Members(group))
            if (!outboundTags.Contains(member)) throw new FormatException($"outbound {Tag(group)}: dependency[{member}] not found");
    if (config["route"]?["rules"] is JsonArray rules)
        foreach (var rule in rules.OfType<JsonObject>())
            if (rule["outbound"]?.GetValue<string>() is { } target && !outboundTags.Contains(target))
                throw new FormatException($"route rule: outbound not found: {target}");
    if (config["experimental"]?["clash_api"]?["external_controller"] is { } controller &&
        !(controller.GetValueKind() == JsonValueKind.String && IPEndPoint.TryParse(controller.GetValue<string>(), out var ep) && ep.Port > 0))
        throw new FormatException($"clash_api: external_controller is not host:port: {controller.ToJsonString()}");
}

static List<JsonObject> List(JsonObject config, string name) =>
    config[name] is JsonArray a ? a.Select(x => x as JsonObject ?? throw new FormatException($"{name}: an entry is not an object")).ToList() : [];

static string? Type(JsonObject o) => o["type"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

static string? Tag(JsonObject o) => o["tag"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static IReadOnlyList<string> Members(JsonObject group) =>
    group["outbounds"] is JsonArray a ? a.Select(x => x?.GetValue<string>() ?? "").ToList() : [];
