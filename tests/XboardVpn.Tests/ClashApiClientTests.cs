/*
 * Checks how ClashApiClient reads connection and group shapes the sing-box program never sends. An
 * HttpListener on the address that BuildConfig gives the Clash API answers /connections with one
 * fixed body and every other path with the proxies body, whatever the method or header. Each test
 * starts the client, collects its events and waits for them.
 */
using System.Net;
using System.Text;
using XboardVpn.Vpn;

namespace XboardVpn.Tests;

/// ClashApiClient's reading of shapes the stand-in never sends, from a fake Clash API.
public sealed class ClashApiClientTests : IDisposable
{
    /// <summary>
    /// The ports come as a string, as a number and missing; one chain is empty, and the rule is
    /// missing from the third entry.
    /// </summary>
    private const string Connections = """
        {"uploadTotal":10,"downloadTotal":20,"connections":[
          {"id":"1","metadata":{"network":"tcp","host":"a.example","destinationIP":"192.0.2.1","destinationPort":"443"},
           "chains":["LocalOut"],"rule":"domain","rulePayload":"a.example","upload":1,"download":2},
          {"id":"2","metadata":{"network":"udp","host":"","destinationIP":"192.0.2.2","destinationPort":53},"chains":[],"rule":"final"},
          {"id":"3","metadata":{"destinationIP":"192.0.2.3"},"chains":["Tokyo","Proxy"],"rulePayload":"b.example"}]}
        """;
    /// <summary>
    /// LocalOut is a Direct outbound. Tokyo has two tests, of which the last is 42, and Osaka has
    /// none.
    /// </summary>
    private const string Proxies = """
        {"proxies":{"Proxy":{"type":"Selector","all":["Tokyo","Osaka"],"now":"Osaka"},
          "Auto":{"type":"URLTest","all":["Tokyo"],"now":"Tokyo"},"LocalOut":{"type":"Direct"},
          "Tokyo":{"type":"Shadowsocks","history":[{"delay":80},{"delay":42}]},"Osaka":{"type":"Trojan","history":[]}}}
        """;

    /// <summary>
    /// The same address BuildConfig writes into the config, so the client finds this listener.
    /// </summary>
    private readonly HttpListener _api = new() { Prefixes = { "http://127.0.0.1:39090/" } };
    private readonly ClashApiClient _clash = new();

    public ClashApiClientTests()
    {
        _api.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        // The client stops polling before its listener goes away.
        _clash.Dispose();
        _api.Close();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            var context = await _api.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/connections" ? Connections : Proxies));
            context.Response.Close();
        }
    }

    [Fact]
    public async Task Connections_TargetOutboundRuleAndDirectness()
    {
        var polls = new List<IReadOnlyList<ConnectionInfo>>();
        _clash.ConnectionsUpdated += polls.Add;
        _clash.Start();
        // IsDirect for a named chain depends on the Direct outbounds that an earlier groups poll
        // reported, so the second poll is the one checked.
        await JobTests.WaitFor(() => polls.Count >= 2);
        var second = polls[1];
        // The host wins over the IP; the port joins as a string or a number.
        Assert.Equal(["a.example:443", "192.0.2.2:53", "192.0.2.3"], second.Select(c => c.Target));
        // An empty chain counts as direct.
        Assert.Equal(["LocalOut", "direct", "Tokyo"], second.Select(c => c.Outbound));
        // A rule with a payload reads as "rule payload", a bare rule as itself, and a lone payload
        // as itself.
        Assert.Equal(["domain a.example", "final", "b.example"], second.Select(c => c.Rule));
        // The Direct outbounds come from the groups poll before.
        Assert.Equal([false, true, false], polls[0].Select(c => c.IsDirect));
        Assert.Equal([true, true, false], second.Select(c => c.IsDirect));
    }

    [Fact]
    public async Task Groups_OnlySelectorsAndUrlTestsWithTheirLastDelay()
    {
        IReadOnlyList<NodeGroup>? groups = null;
        // ??= keeps only the first poll's groups.
        _clash.GroupsUpdated += g => groups ??= g;
        _clash.Start();
        await JobTests.WaitFor(() => groups != null);
        Assert.Equal(["Proxy", "Auto"], groups!.Select(g => g.Tag));
        var proxy = groups[0];
        Assert.True(proxy.Selectable);
        Assert.False(groups[1].Selectable);
        Assert.Equal("Osaka", proxy.Now);
        // Tokyo shows its last delay, 42 rather than 80, and Osaka's empty history reads as 0.
        Assert.Equal([42, 0], proxy.Items.Select(n => n.Delay));
        Assert.Equal(["Shadowsocks", "Trojan"], proxy.Items.Select(n => n.Type));
    }
}
