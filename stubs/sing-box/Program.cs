// Stand-in for sing-box: `run -c <config>` serves the config's Clash API on its
// external_controller (groups, selection, delay tests by a TCP connect, connections), and takes
// HTTP proxy requests on its mixed and http inbounds, routed by route.rules. It forwards nothing.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var config = JsonNode.Parse(File.ReadAllText(args[Array.IndexOf(args, "-c") + 1]))!.AsObject();
var api = config["experimental"]!["clash_api"]!;
string secret = api["secret"]?.GetValue<string>() ?? "";
var outbounds = config["outbounds"]!.AsArray().Select(o => o!.AsObject()).ToDictionary(o => Str(o, "tag"));
var chosen = new Dictionary<string, string>();
var history = outbounds.Keys.ToDictionary(t => t, _ => new JsonArray());
var gate = new object();
var connections = new Dictionary<string, JsonObject>();
long uploadTotal = 0;
foreach (var inbound in config["inbounds"]?.AsArray() ?? [])
    if (Str(inbound!, "type") is "mixed" or "http")
    {
        var listener = new TcpListener(IPAddress.Parse(Str(inbound!, "listen")), inbound!["listen_port"]!.GetValue<int>());
        listener.Start();
        _ = AcceptAsync(listener);
    }

var app = WebApplication.Create();
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Authorization == "Bearer " + secret) await next();
    else ctx.Response.StatusCode = 401;
});
app.MapGet("/proxies", () =>
{
    var proxies = new JsonObject();
    lock (gate)
        foreach (var (tag, o) in outbounds)
        {
            var p = new JsonObject
            {
                ["type"] = ClashType(Str(o, "type")),
                ["history"] = history[tag].DeepClone(),
            };
            if (IsGroup(o))
            {
                p["all"] = new JsonArray(Members(o).Select(m => (JsonNode?)m).ToArray());
                p["now"] = Now(tag);
            }
            proxies[tag] = p;
        }
    return Results.Text(new JsonObject { ["proxies"] = proxies }.ToJsonString(), "application/json");
});
app.MapPut("/proxies/{group}", async (string group, HttpRequest request) =>
{
    string? name = (await JsonNode.ParseAsync(request.Body))?["name"]?.GetValue<string>();
    lock (gate)
    {
        if (!outbounds.TryGetValue(group, out var o)) return Results.NotFound();
        if (Str(o, "type") != "selector" || name == null || !Members(o).Contains(name)) return Results.BadRequest();
        chosen[group] = name;
        return Results.NoContent();
    }
});
app.MapGet("/proxies/{tag}/delay", async (string tag, int timeout) =>
{
    JsonObject node;
    lock (gate)
    {
        if (!outbounds.ContainsKey(tag)) return Results.NotFound();
        node = outbounds[Chain(tag)[0]];
    }
    var watch = Stopwatch.StartNew();
    try
    {
        using var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(timeout);
        await tcp.ConnectAsync(Str(node, "server"), node["server_port"]!.GetValue<int>(), cts.Token);
    }
    catch { return Results.StatusCode(504); }
    // 0 reads as untested, so a delay is at least 1 ms.
    int delay = Math.Max(1, (int)watch.ElapsedMilliseconds);
    lock (gate) history[tag].Add(new JsonObject { ["time"] = DateTime.UtcNow.ToString("O"), ["delay"] = delay });
    return Results.Json(new { delay });
});
app.MapGet("/connections", () =>
{
    lock (gate)
        return Results.Text(new JsonObject
        {
            ["uploadTotal"] = uploadTotal,
            ["downloadTotal"] = 0,
            ["connections"] = new JsonArray(connections.Values.Select(c => c.DeepClone()).ToArray()),
        }.ToJsonString(), "application/json");
});
app.Run("http://" + Str(api, "external_controller"));

static string Str(JsonNode node, string key) => node[key]?.GetValue<string>() ?? "";

static bool IsGroup(JsonObject o) => Str(o, "type") is "selector" or "urltest";

static string[] Members(JsonNode o, string key = "outbounds") => o[key]?.AsArray().Select(m => m!.GetValue<string>()).ToArray() ?? [];

static string ClashType(string type) => type switch
{
    "selector" => "Selector",
    "urltest" => "URLTest",
    "vmess" => "VMess",
    "vless" => "VLESS",
    _ => type.Length > 0 ? char.ToUpperInvariant(type[0]) + type[1..] : "",
};

// A selector's now is its chosen member, else its default, else its first; a urltest group's is
// its fastest tested member, else its first.
string Now(string tag)
{
    var o = outbounds[tag];
    var members = Members(o);
    if (Str(o, "type") == "selector")
        return chosen.GetValueOrDefault(tag) ?? (o["default"] != null ? Str(o, "default") : members.FirstOrDefault() ?? "");
    return members.Where(m => history.GetValueOrDefault(m)?.Count > 0).OrderBy(m => (int)history[m][^1]!["delay"]!).FirstOrDefault()
        ?? members.FirstOrDefault() ?? "";
}

// Follows each group's now down to a node: the node first, the given tag last.
List<string> Chain(string tag)
{
    var chain = new List<string> { tag };
    while (outbounds.TryGetValue(chain[0], out var o) && IsGroup(o)) chain.Insert(0, Now(chain[0]));
    return chain;
}

// The first domain or domain_suffix rule that matches names the outbound; rules of other kinds
// are passed over. With none matching, route.final is taken, else the first outbound.
(string Outbound, string Rule, string Payload) Route(string host)
{
    var route = config["route"];
    foreach (var rule in route?["rules"]?.AsArray() ?? [])
    {
        string? domain = Members(rule!, "domain").FirstOrDefault(d => d == host);
        if (domain != null) return (Str(rule!, "outbound"), "domain", domain);
        string? suffix = Members(rule!, "domain_suffix").FirstOrDefault(d => host == d || host.EndsWith("." + d));
        if (suffix != null) return (Str(rule!, "outbound"), "domain_suffix", suffix);
    }
    string final = route?["final"] != null ? Str(route, "final") : outbounds.Keys.First();
    return (final, "final", final);
}

async Task AcceptAsync(TcpListener listener)
{
    while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync());
}

// Answers 200 and holds the connection, counting what the client sends as upload, until it closes.
async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var buffer = new byte[8192];
    string head = "";
    int read;
    while (!head.Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0) head += Encoding.Latin1.GetString(buffer, 0, read);
    string[] parts = head.Split(' ');
    if (parts.Length < 3) return;
    // CONNECT names host:port; an absolute http:// request line is taken the same way, on port 80.
    var target = new Uri(parts[0] == "CONNECT" ? "tcp://" + parts[1] : parts[1]);
    string id = Guid.NewGuid().ToString();
    long upload = head.Length - head.IndexOf("\r\n\r\n") - 4;
    JsonObject connection;
    lock (gate)
    {
        var (outbound, rule, payload) = Route(target.Host);
        connections[id] = connection = new JsonObject
        {
            ["id"] = id,
            ["metadata"] = new JsonObject { ["network"] = "tcp", ["host"] = target.Host, ["destinationPort"] = target.Port },
            ["chains"] = new JsonArray(Chain(outbound).Select(t => (JsonNode?)t).ToArray()),
            ["rule"] = rule,
            ["rulePayload"] = payload,
            ["upload"] = upload,
            ["download"] = 0,
        };
        uploadTotal += upload;
    }
    try
    {
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        while ((read = await stream.ReadAsync(buffer)) > 0)
            lock (gate)
            {
                connection["upload"] = upload += read;
                uploadTotal += read;
            }
    }
    catch (IOException) { }
    finally
    {
        lock (gate) connections.Remove(id);
    }
}
