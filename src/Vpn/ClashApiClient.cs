/*
 * Polls a local sing-box Clash API over HTTP about once per second after Start. It turns the
 * connections and proxies responses into traffic rates, connection rows and selectable node
 * groups, published through three events. Start launches a single background loop guarded by the
 * cancellation source, and Stop cancels it, resets counters and publishes empty results so
 * listeners clear. Group polling records which outbound tags are direct, and connection parsing
 * uses that set, so the direct flag reflects the previous groups poll. Node selection and delay
 * tests are sent with errors swallowed, and their effects surface through later polls.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace XboardVpn.Vpn;

/// Polls and mutates the sing-box runtime over its Clash API on 127.0.0.1:39090.
public sealed class ClashApiClient : IDisposable
{
    private static readonly string Base = "http://127.0.0.1:39090";

    /// <summary>
    /// The five-second timeout bounds every poll and mutation request, so a stalled runtime cannot
    /// hold the loop for long.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Non-null while a loop is running; Start checks it so a second loop is never started.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Previous cumulative totals, where zero means there is no baseline yet, so the first poll
    /// reports a rate of 0.
    /// </summary>
    private long _lastUp;
    private long _lastDown;
    /// <summary>
    /// Replaced wholesale by PollGroupsAsync rather than mutated, and compared case-insensitively.
    /// </summary>
    private HashSet<string> _directTags = new(StringComparer.OrdinalIgnoreCase) { "direct" };

    public event Action<TrafficStats>? TrafficUpdated;
    public event Action<IReadOnlyList<NodeGroup>>? GroupsUpdated;
    public event Action<IReadOnlyList<ConnectionInfo>>? ConnectionsUpdated;

    public ClashApiClient()
    {
        // Every request from this client carries a bearer Authorization header.
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "xboard-vpn");
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        // Fire-and-forget: the loop handles its own exceptions and ends through the token.
        _ = PollLoop(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        // Resetting the baselines prevents a restarted loop from reporting one huge delta against
        // totals left over from the old session.
        _lastUp = _lastDown = 0;
        // Zeroed stats and empty lists let subscribers clear their displays after stopping.
        TrafficUpdated?.Invoke(new TrafficStats(0, 0, 0, 0, 0));
        GroupsUpdated?.Invoke([]);
        ConnectionsUpdated?.Invoke([]);
    }

    private async Task PollLoop(CancellationToken ct)
    {
        // Give sing-box a moment to bring the API up.
        await Task.Delay(800, ct).ContinueWith(_ => { }, ct);
        // The ContinueWith above swallows cancellation of the start-up delay, so this check is
        // what ends a loop stopped during that wait.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Traffic runs before groups, so connections are classified with direct tags from
                // the previous iteration; the first pass uses only "direct".
                await PollTrafficAsync(ct);
                await PollGroupsAsync(ct);
            }
            catch
            {
                // Runtime may have stopped between polls; just keep retrying.
            }
            // Cancellation during the wait breaks out of the loop, while poll errors above are
            // only swallowed.
            try { await Task.Delay(1000, ct); } catch { break; }
        }
    }

    // --- polling -----------------------------------------------------------
    private async Task PollTrafficAsync(CancellationToken ct)
    {
        var root = await GetJsonAsync(Base + "/connections", ct);
        if (root == null) return;

        long up = root["uploadTotal"]?.GetValue<long>() ?? 0;
        long down = root["downloadTotal"]?.GetValue<long>() ?? 0;
        var conns = root["connections"] as JsonArray;
        int count = conns?.Count ?? 0;

        // Rates are deltas against the previous poll.
        long upRate = _lastUp == 0 ? 0 : Math.Max(0, up - _lastUp);
        // For example, a previous total of 10,000 and a current one of 15,000 give 5,000 for this
        // poll. If the totals drop, as after a runtime restart, Max clamps the rate to 0.
        long downRate = _lastDown == 0 ? 0 : Math.Max(0, down - _lastDown);
        _lastUp = up;
        _lastDown = down;
        TrafficUpdated?.Invoke(new TrafficStats(upRate, downRate, up, down, count));
        // When the array is missing, no connections event fires, so listeners keep their previous
        // list.
        if (conns != null) ConnectionsUpdated?.Invoke(ParseConnections(conns));
    }

    private List<ConnectionInfo> ParseConnections(JsonArray conns)
    {
        var list = new List<ConnectionInfo>(conns.Count);
        foreach (var node in conns)
        {
            if (node is not JsonObject c) continue;
            var meta = c["metadata"] as JsonObject;
            string host = meta?["host"]?.GetValue<string>() ?? "";
            string dst = meta?["destinationIP"]?.GetValue<string>() ?? "";
            string port = ReadPort(meta?["destinationPort"]);
            string network = meta?["network"]?.GetValue<string>()?.ToUpperInvariant() ?? "";
            // The host is preferred over the destination IP. Host h with port 443 gives "h:443",
            // and with no port there is no colon.
            string target = (host.Length > 0 ? host : dst) + (port.Length > 0 ? ":" + port : "");

            var chains = new List<string>();
            if (c["chains"] is JsonArray chainArr)
                foreach (var ch in chainArr)
                {
                    var s = ch?.GetValue<string>();
                    if (!string.IsNullOrEmpty(s)) chains.Add(s);
                }
            // The first chain entry is used as the outbound, defaulting to "direct" when there are
            // no chains.
            string outbound = chains.Count > 0 ? chains[0] : "direct";
            bool isDirect = _directTags.Contains(outbound);

            string rule = c["rule"]?.GetValue<string>() ?? "";
            string payload = c["rulePayload"]?.GetValue<string>() ?? "";
            // Rule R with payload P becomes "R P", and a payload alone becomes "P".
            if (payload.Length > 0) rule = rule.Length > 0 ? $"{rule} {payload}" : payload;

            list.Add(new ConnectionInfo(
                c["id"]?.GetValue<string>() ?? "",
                target,
                network,
                outbound,
                isDirect,
                rule,
                c["upload"]?.GetValue<long>() ?? 0,
                c["download"]?.GetValue<long>() ?? 0));
        }
        return list;
    }

    private static string ReadPort(JsonNode? node)
    {
        if (node is not JsonValue v) return "";
        // The port may arrive as a string or a number; the string form is tried first, and
        // anything else yields "".
        if (v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s)) return s;
        if (v.TryGetValue<int>(out var i)) return i.ToString();
        return "";
    }

    private async Task PollGroupsAsync(CancellationToken ct)
    {
        var root = await GetJsonAsync(Base + "/proxies", ct);
        // A failed request or a missing proxies object raises no event, so listeners keep the
        // previous groups.
        if (root?["proxies"] is not JsonObject proxies) return;

        var groups = new List<NodeGroup>();
        // A fresh set is built on each poll so tags that are no longer Direct drop out; it is
        // swapped in at the end.
        var direct = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "direct" };

        foreach (var (tag, node) in proxies)
        {
            if (node is not JsonObject p) continue;
            string type = p["type"]?.GetValue<string>() ?? "";
            if (type == "Direct")
            {
                direct.Add(tag);
                continue;
            }
            // Only Selector and URLTest entries become groups; other types appear only as members
            // looked up below.
            if (type != "Selector" && type != "URLTest") continue;

            if (p["all"] is not JsonArray members) continue;
            var items = new List<NodeItem>();
            foreach (var name in members.Select(m => m?.GetValue<string>()).Where(s => s != null))
            {
                var info = proxies[name!] as JsonObject;
                int delay = 0;
                // Delay comes from the last history entry, or 0 if there is no history or the
                // member is unknown.
                if (info?["history"] is JsonArray history && history.Count > 0 && history[history.Count - 1] is JsonObject last)
                    delay = last["delay"]?.GetValue<int>() ?? 0;
                items.Add(new NodeItem(name!, info?["type"]?.GetValue<string>() ?? "", delay));
            }
            // The fourth argument is true only for Selector groups.
            groups.Add(new NodeGroup(tag, type, p["now"]?.GetValue<string>() ?? "", type == "Selector", items));
        }

        _directTags = direct;
        GroupsUpdated?.Invoke(groups);
    }

    // --- mutations ---------------------------------------------------------
    public async Task SelectNodeAsync(string groupTag, string outboundTag)
    {
        try
        {
            var body = new { name = outboundTag };
            using var content = JsonContent.Create(body);
            // The response status is ignored and failures are swallowed; the new choice shows up
            // as the group's "now" on a later poll.
            await _http.PutAsync($"{Base}/proxies/{Uri.EscapeDataString(groupTag)}", content);
        }
        catch { }
    }

    public async Task UrlTestAsync(NodeGroup group)
    {
        string url = Uri.EscapeDataString("http://www.gstatic.com/generate_204");
        // One delay request is sent per member, and all run concurrently. Responses are discarded,
        // so results reach the UI only through the history that PollGroupsAsync reads.
        var tasks = group.Items.Select(async n =>
        {
            try { await _http.GetAsync($"{Base}/proxies/{Uri.EscapeDataString(n.Tag)}/delay?timeout=5000&url={url}"); }
            catch { }
        });
        // Each request swallows its own errors, so this await does not throw because of a failed
        // test.
        await Task.WhenAll(tasks);
    }

    private async Task<JsonNode?> GetJsonAsync(string url, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, ct);
        // A non-success status yields null, while network and parse exceptions propagate to the
        // loop's catch.
        if (!resp.IsSuccessStatusCode) return null;
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    public void Dispose()
    {
        // Stop also raises the empty events before the HTTP client is released.
        Stop();
        _http.Dispose();
    }
}
