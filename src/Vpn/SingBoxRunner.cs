using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace XboardVpn.Vpn;

/// Builds the runtime config from the panel's profile and runs sing-box with it.
public sealed class SingBoxRunner
{
    private Process? _process;

    public static JsonObject BuildConfig(JsonObject profile, ProxyMode mode, IEnumerable<string> proxyRules, IEnumerable<string> directRules)
    {
        var config = profile.DeepClone().AsObject();
        // The Clash API that ClashApiClient polls.
        if (config["experimental"] is not JsonObject experimental) config["experimental"] = experimental = new();
        experimental["clash_api"] = new JsonObject { ["external_controller"] = "127.0.0.1:39090", ["secret"] = "xboard-vpn" };

        if (config["route"] is not JsonObject route) config["route"] = route = new();
        string proxy = config["outbounds"]!.AsArray()
            .First(o => o?["type"]?.GetValue<string>() == "selector")!["tag"]!.GetValue<string>();
        if (mode == ProxyMode.Global)
        {
            route["rules"] = new JsonArray();
            route["final"] = proxy;
            return config;
        }
        // The user's rules stand ahead of the profile's own, so they win.
        var rules = new JsonArray();
        if (proxyRules.Any()) rules.Add(SuffixRule(proxyRules, proxy));
        if (directRules.Any()) rules.Add(SuffixRule(directRules, "direct"));
        foreach (var rule in route["rules"] as JsonArray ?? []) rules.Add(rule?.DeepClone());
        route["rules"] = rules;
        return config;
    }

    private static JsonObject SuffixRule(IEnumerable<string> domains, string outbound)
        => new() { ["domain_suffix"] = new JsonArray(domains.Select(d => (JsonNode?)d).ToArray()), ["outbound"] = outbound };

    /// Writes config.json beside the program and (re)starts sing-box on it.
    public void Start(JsonObject config)
    {
        Stop();
        string dir = AppContext.BaseDirectory;
        File.WriteAllText(Path.Combine(dir, "config.json"), config.ToJsonString());
        // Windows completes "sing-box" to sing-box.exe.
        _process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "sing-box"), "run -c config.json")
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// Waits for the exit, so a restart finds the ports free.
    public void Stop()
    {
        if (_process == null) return;
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        _process = null;
    }
}
