/*
 * Signs in to an Xboard panel, runs sing-box on a config built from the fetched profile, and
 * mirrors what ClashApiClient reports into the bound collections. LoginAsync stores the
 * subscription URL and profile. ConnectAsync needs that profile, starts sing-box first and only
 * then the poll loop. A later change of profile, mode or rules goes through ApplyAsync, which
 * restarts sing-box only while connected; otherwise it is just kept for the next connect. Each
 * groups poll is merged into Regions, keeping section objects, while each connections poll
 * replaces Connections wholesale.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using XboardVpn.Vpn;

namespace XboardVpn.ViewModels;

/// What MainWindow shows and calls: the panel sign-in, the sing-box runtime and its node groups.
public sealed class MainViewModel
{
    private readonly ClashApiClient _clash = new();
    private readonly XboardClient _xboard = new();
    private readonly SingBoxRunner _runner = new();
    /// <summary>
    /// Both stay null until a sign-in gets through all three panel calls, and Logout nulls them
    /// again; a null _profile is what keeps ConnectAsync from starting anything.
    /// </summary>
    private string? _subscribeUrl;
    private JsonObject? _profile;
    /// <summary>
    /// Set only once sing-box has started; ApplyAsync reads it to decide whether a change needs a
    /// restart.
    /// </summary>
    private bool _connected;
    private ProxyMode _mode = ProxyMode.Smart;
    /// <summary>
    /// The selectable groups of the latest poll, which UrlTestAsync walks.
    /// </summary>
    private IReadOnlyList<NodeGroup> _groups = [];

    public string PanelUrl { get; set; } = "";
    public string Email { get; set; } = "";
    public ObservableCollection<RegionSection> Regions { get; } = new();
    public ObservableCollection<ConnectionInfo> Connections { get; } = new();
    public ObservableCollection<string> ProxyRules { get; } = new();
    public ObservableCollection<string> DirectRules { get; } = new();

    public MainViewModel()
    {
        _clash.GroupsUpdated += OnGroupsUpdated;
        _clash.ConnectionsUpdated += connections =>
        {
            Connections.Clear();
            foreach (var c in connections) Connections.Add(c);
        };
    }

    // The window's handlers are async void, where an exception would end the program, so a failed
    // call here leaves the state as it was and throws nothing.
    public async Task LoginAsync(string panelUrl, string email, string password)
    {
        try
        {
            // The three calls depend on one another in this order; if any throws, the fields below
            // keep their earlier values.
            string authData = await _xboard.LoginAsync(panelUrl, email, password);
            string subscribeUrl = await _xboard.GetSubscribeUrlAsync(panelUrl, authData);
            _profile = await _xboard.GetProfileAsync(subscribeUrl);
            _subscribeUrl = subscribeUrl;
        }
        catch { }
    }

    public Task ConnectAsync()
    {
        // With no profile, or when sing-box cannot start, the poll loop is not started and
        // _connected stays false.
        if (_profile != null && StartRuntime())
        {
            _clash.Start();
            _connected = true;
        }
        return Task.CompletedTask;
    }

    public void Disconnect()
    {
        _clash.Stop();
        _runner.Stop();
        _connected = false;
    }

    public async Task RefreshSubscriptionAsync()
    {
        if (_subscribeUrl == null) return;
        // A failed download keeps the old profile and skips the restart.
        try { _profile = await _xboard.GetProfileAsync(_subscribeUrl); }
        catch { return; }
        await ApplyAsync();
    }

    public void Logout()
    {
        Disconnect();
        _subscribeUrl = null;
        _profile = null;
    }

    public Task SetProxyModeAsync(ProxyMode mode)
    {
        _mode = mode;
        return ApplyAsync();
    }

    public Task AddProxyRuleAsync(string rule) => AddRuleAsync(ProxyRules, rule);
    /// <summary>
    /// Remove returns false for a rule not in the list, so an unknown rule causes no restart.
    /// </summary>
    public Task RemoveProxyRuleAsync(string rule) => ProxyRules.Remove(rule) ? ApplyAsync() : Task.CompletedTask;
    public Task AddDirectRuleAsync(string rule) => AddRuleAsync(DirectRules, rule);
    public Task RemoveDirectRuleAsync(string rule) => DirectRules.Remove(rule) ? ApplyAsync() : Task.CompletedTask;

    /// <summary>
    /// The choice lives only in the running sing-box. A restart through ApplyAsync returns the
    /// group to the profile's own choice, as RefreshWhileConnected_RestartsTheRuntime checks.
    /// </summary>
    public Task SelectNodeAsync(string groupTag, string tag) => _clash.SelectNodeAsync(groupTag, tag);

    public async Task UrlTestAsync()
    {
        foreach (var group in _groups) await _clash.UrlTestAsync(group);
    }

    private Task AddRuleAsync(ObservableCollection<string> rules, string rule)
    {
        // " example.net " is stored as "example.net". A blank rule or an exact duplicate leaves
        // the list and sing-box as they are.
        rule = rule.Trim();
        if (rule.Length == 0 || rules.Contains(rule)) return Task.CompletedTask;
        rules.Add(rule);
        return ApplyAsync();
    }

    // A changed profile, mode or rule takes effect when sing-box restarts on the new config; the
    // poll loop keeps running across the restart.
    private Task ApplyAsync()
    {
        if (_connected) StartRuntime();
        return Task.CompletedTask;
    }

    private bool StartRuntime()
    {
        try
        {
            // _profile is non-null here: ConnectAsync checks it, and ApplyAsync only gets here
            // while connected, which Logout ends before it nulls the profile.
            _runner.Start(SingBoxRunner.BuildConfig(_profile!, _mode, ProxyRules, DirectRules));
            return true;
        }
        catch
        {
            // sing-box is missing or its folder is not writable.
            return false;
        }
    }

    private void OnGroupsUpdated(IReadOnlyList<NodeGroup> groups)
    {
        // With the panel's profile, the Proxy selector is kept and the Auto URLTest group is
        // dropped, so only one region shows.
        _groups = groups.Where(g => g.Selectable).ToList();
        // Sections still present keep their object, so IsExpanded survives the poll.
        foreach (var gone in Regions.Where(r => !_groups.Any(g => g.Tag == r.Name)).ToList()) Regions.Remove(gone);
        foreach (var group in _groups)
        {
            var section = Regions.FirstOrDefault(r => r.Name == group.Tag);
            if (section == null) Regions.Add(section = new(group.Tag));
            var rows = group.Items.Select(n => new NodeRow(group.Tag, n.Tag)).ToList();
            // NodeRow is a record, so this compares group and tag values. An unchanged list is not
            // refilled.
            if (section.Nodes.SequenceEqual(rows)) continue;
            section.Nodes.Clear();
            foreach (var row in rows) section.Nodes.Add(row);
        }
    }
}
