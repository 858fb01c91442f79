// Stand-in for the Xboard panel: sign-in, getSubscribe and the sing-box subscription, served
// from the accounts, profile template and servers in panel.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel.json")))!;
var tokens = new ConcurrentDictionary<string, bool>();

// A later --urls overrides this default.
var app = WebApplication.Create(["--urls", "http://127.0.0.1:8080", .. args]);
app.MapPost("/api/v1/passport/auth/login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!data["accounts"]!.AsArray().Any(a => a!["email"]!.GetValue<string>() == form["email"] && a["password"]!.GetValue<string>() == form["password"]))
        return Results.Json(new { message = "Incorrect email or password" }, statusCode: 400);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = true;
    return Results.Json(new { data = new { token, auth_data = "Bearer " + token } });
});
app.MapGet("/api/v1/user/getSubscribe", (HttpRequest request) =>
{
    string auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth[7..])) return Results.StatusCode(403);
    return Results.Json(new { data = new { subscribe_url = $"{request.Scheme}://{request.Host}/api/v1/client/subscribe?token={auth[7..]}" } });
});
app.MapGet("/api/v1/client/subscribe", (string? token) =>
{
    if (token == null || !tokens.ContainsKey(token)) return Results.StatusCode(403);
    // As Xboard does: every server's tag joins each group, and the servers join the outbounds.
    var profile = data["template"]!.DeepClone();
    var outbounds = profile["outbounds"]!.AsArray();
    var servers = data["servers"]!.AsArray();
    foreach (var group in outbounds.Where(o => o!["type"]!.GetValue<string>() is "selector" or "urltest").ToList())
        foreach (var server in servers) group!["outbounds"]!.AsArray().Add(server!["tag"]!.GetValue<string>());
    foreach (var server in servers) outbounds.Add(server!.DeepClone());
    return Results.Text(profile.ToJsonString(), "application/json");
});
app.Run();
