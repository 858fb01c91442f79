// Stand-in for sing-box: `run -c <config>` serves the config's Clash API on its
// external_controller (groups, selection, delay tests by a TCP connect, connections).
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;

var config = JsonNode.Parse(File.ReadAllText(args[Array.IndexOf(args, "-c") + 1]))!.AsObject();
var api = config["experimental"]!["clash_api"]!;
string secret = api["secret"]?.GetValue<string>() ?? "";
var outbounds = config["outbounds"]!.AsArray().Select(o => o!.AsObject()).ToDictionary(o => Str(o, "tag"));
var chosen = new Dictionary<string, string>();
var history = outbounds.Keys.ToDictionary(t => t, _ => new JsonArray());
var gate = new object();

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
    Results.Text(new JsonObject { ["uploadTotal"] = 0, ["downloadTotal"] = 0, ["connections"] = new JsonArray() }.ToJsonString(), "application/json"));
app.Run("http://" + Str(api, "external_controller"));

static string Str(JsonNode node, string key) => node[key]?.GetValue<string>() ?? "";

static bool IsGroup(JsonObject o) => Str(o, "type") is "selector" or "urltest";

static string[] Members(JsonObject o) => o["outbounds"]?.AsArray().Select(m => m!.GetValue<string>()).ToArray() ?? [];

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
