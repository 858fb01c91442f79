/*
 * Runs the window's jobs end to end: each test builds a MainViewModel and signs in against the
 * xboard-panel process that PanelFixture keeps up for the class. Connecting starts a real sing-box
 * process from the build folder. Proxies() reads its Clash API directly, so the tests check the
 * runtime's own state rather than the view model's. RequestAsync sends traffic into the mixed
 * inbound and waits for it to appear in Connections. Dispose disconnects after every test, because
 * the tests share fixed ports and run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using XboardVpn.ViewModels;
using XboardVpn.Vpn;

namespace XboardVpn.Tests;

/// The window's jobs, called on MainViewModel as MainWindow calls them, against both stand-ins.
public sealed class JobTests : IClassFixture<PanelFixture>, IDisposable
{
    /// <summary>
    /// The bearer secret matches the one BuildConfig writes. Without it the API answers 401, which
    /// Proxies() would report as no runtime.
    /// </summary>
    private static readonly HttpClient Http = new() { DefaultRequestHeaders = { Authorization = new("Bearer", "xboard-vpn") } };
    /// <summary>
    /// The padding checks that the trimming in LoginAsync below is what reaches the panel.
    /// </summary>
    private readonly MainViewModel _vm = new() { PanelUrl = PanelFixture.Url + " ", Email = " demo@example.com" };

    // No stand-in outlives its test.
    public void Dispose() => _vm.Disconnect();

    private Task LoginAsync(string password) => _vm.LoginAsync(_vm.PanelUrl.Trim(), _vm.Email.Trim(), password);

    private async Task ConnectAsync()
    {
        await LoginAsync("demo-password");
        await _vm.ConnectAsync();
        // Four rows, Auto plus three servers, means the first groups poll has reached Regions.
        await WaitFor(() => _vm.Regions.Any(r => r.Nodes.Count == 4));
    }

    /// Sends a CONNECT through the profile's mixed inbound, as a browser would, and waits for it in
    /// the Connections list. Each call takes a new host, so no earlier entry can answer for it.
    private async Task<ConnectionInfo> RequestAsync(string host)
    {
        // After a restart the inbound is up once the Clash API answers.
        await WaitFor(() => Proxies() != null);
        using var client = new TcpClient("127.0.0.1", 7890);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {host}:443 HTTP/1.1\r\n\r\n"));
        // sing-box registers the connection before it writes its 200 reply, so once this read
        // returns the runtime already lists it.
        await client.GetStream().ReadAsync(new byte[64]);
        ConnectionInfo? found = null;
        await WaitFor(() => (found = _vm.Connections.FirstOrDefault(c => c.Target == host + ":443")) != null);
        return found!;
    }

    /// The runtime's own view of its groups, or null when no runtime answers.
    internal static JsonNode? Proxies()
    {
        // .Result wraps a refused connection or an error status in AggregateException, and either
        // reads as null.
        try { return JsonNode.Parse(Http.GetStringAsync("http://127.0.0.1:39090/proxies").Result)!["proxies"]; }
        catch (AggregateException) { return null; }
    }

    internal static async Task WaitFor(Func<bool> condition)
    {
        // 100 tries 100 ms apart give a condition about ten seconds.
        for (int i = 0; i < 100; i++)
        {
            // The poll loop may be refilling a list while it is read.
            try { if (condition()) return; }
            catch (InvalidOperationException) { }
            await Task.Delay(100);
        }
        Assert.Fail("timed out");
    }

    [Fact]
    public async Task SignInAndConnect_ListsTheSelectorsMembers()
    {
        await ConnectAsync();
        var region = Assert.Single(_vm.Regions);
        Assert.Equal("Proxy", region.Name);
        // Auto comes first, and the servers follow in the order the panel appends them.
        Assert.Equal(["Auto", "Tokyo", "Frankfurt", "Singapore"], region.Nodes.Select(n => n.Tag));
        Assert.All(region.Nodes, n => Assert.Equal("Proxy", n.GroupTag));
    }

    [Fact]
    public async Task WrongPassword_ConnectStartsNothing()
    {
        await LoginAsync("wrong");
        await _vm.ConnectAsync();
        // This gives a wrongly started runtime time to answer before its absence is asserted.
        await Task.Delay(1500);
        Assert.Null(Proxies());
        Assert.Empty(_vm.Regions);
    }

    [Fact]
    public async Task FoldedRegion_StaysFoldedAcrossPolls()
    {
        await ConnectAsync();
        var region = _vm.Regions[0];
        region.IsExpanded = false;
        // This waits across polls; the same object must come back, still folded.
        await Task.Delay(2500);
        Assert.Same(region, Assert.Single(_vm.Regions));
        Assert.False(region.IsExpanded);
    }

    [Fact]
    public async Task SelectNode_ChangesTheRuntimesChoice()
    {
        await ConnectAsync();
        var row = _vm.Regions[0].Nodes.Single(n => n.Tag == "Tokyo");
        await _vm.SelectNodeAsync(row.GroupTag, row.Tag);
        Assert.Equal("Tokyo", Proxies()!["Proxy"]!["now"]!.GetValue<string>());
    }

    [Fact]
    public async Task UrlTest_RecordsTheDelayOfAReachableNode()
    {
        await ConnectAsync();
        // The delay test is a TCP connect to the node's server. This listener lets it succeed for
        // Tokyo, while Frankfurt's fails and records nothing.
        var server = new TcpListener(IPAddress.Loopback, 17001);
        server.Start();
        // The listener is stopped even when the test call throws.
        try { await _vm.UrlTestAsync(); }
        finally { server.Stop(); }
        var proxies = Proxies()!;
        Assert.True(proxies["Tokyo"]!["history"]!.AsArray().Single()!["delay"]!.GetValue<int>() > 0);
        Assert.Empty(proxies["Frankfurt"]!["history"]!.AsArray());
    }

    [Fact]
    public async Task RefreshWhileConnected_RestartsTheRuntime()
    {
        await ConnectAsync();
        await _vm.SelectNodeAsync("Proxy", "Tokyo");
        await _vm.RefreshSubscriptionAsync();
        // The new runtime starts from the profile's own choice.
        await WaitFor(() => Proxies()?["Proxy"]?["now"]?.GetValue<string>() == "Auto");
    }

    [Fact]
    public async Task Logout_StopsTheRuntimeAndForgetsTheProfile()
    {
        await ConnectAsync();
        _vm.Logout();
        Assert.Empty(_vm.Regions);
        Assert.Null(Proxies());
        // _profile is null after Logout, so connecting starts nothing.
        await _vm.ConnectAsync();
        await Task.Delay(1500);
        Assert.Null(Proxies());
    }

    [Fact]
    public async Task Disconnect_StopsTheRuntime()
    {
        await ConnectAsync();
        _vm.Disconnect();
        Assert.Empty(_vm.Regions);
        Assert.Null(Proxies());
    }

    [Fact]
    public async Task Connections_ListTheTargetAndTheChosenNode()
    {
        await ConnectAsync();
        await _vm.SelectNodeAsync("Proxy", "Frankfurt");
        var connection = await RequestAsync("shop.example.com");
        // Outbound is the node at the head of the chain, here the selected Frankfurt.
        Assert.Equal("Frankfurt", connection.Outbound);
        Assert.False(connection.IsDirect);
    }

    [Fact]
    public async Task DirectRule_SendsItsDomainDirectUntilRemoved()
    {
        await ConnectAsync();
        // The padded rule is trimmed before it is stored.
        await _vm.AddDirectRuleAsync(" example.net ");
        Assert.Equal(["example.net"], _vm.DirectRules);
        Assert.Equal("direct", (await RequestAsync("a.example.net")).Outbound);
        await _vm.RemoveDirectRuleAsync("example.net");
        // With the rule gone, the host falls through to Proxy. Its choice, Auto, has no tested
        // member and so takes its first, Tokyo.
        Assert.Equal("Tokyo", (await RequestAsync("b.example.net")).Outbound);
    }

    [Fact]
    public async Task ProxyRule_StandsBeforeTheProfilesDirectRuleUntilRemoved()
    {
        await ConnectAsync();
        await _vm.AddProxyRuleAsync("home.example");
        // The profile sends home.example direct, but the user's proxy rule comes first and wins.
        Assert.Equal("Tokyo", (await RequestAsync("a.home.example")).Outbound);
        await _vm.RemoveProxyRuleAsync("home.example");
        Assert.Equal("direct", (await RequestAsync("b.home.example")).Outbound);
    }

    [Fact]
    public async Task GlobalMode_ProxiesWhatTheRulesSendDirect_SmartBringsThemBack()
    {
        await ConnectAsync();
        await _vm.SetProxyModeAsync(ProxyMode.Global);
        // Global mode clears the rules and sends everything to the selector.
        Assert.Equal("Tokyo", (await RequestAsync("a.home.example")).Outbound);
        await _vm.SetProxyModeAsync(ProxyMode.Smart);
        Assert.Equal("direct", (await RequestAsync("b.home.example")).Outbound);
    }

    [Fact]
    public async Task BlankRule_IsIgnored()
    {
        // No sign-in is needed: blank rules are dropped before anything would restart.
        await _vm.AddProxyRuleAsync("  ");
        await _vm.AddDirectRuleAsync("");
        Assert.Empty(_vm.ProxyRules);
        Assert.Empty(_vm.DirectRules);
    }
}
