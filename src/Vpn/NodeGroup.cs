namespace XboardVpn.Vpn;

/// <summary>A Selector or URLTest group; only a selector's member can be picked by the user.</summary>
public sealed record NodeGroup(string Tag, string Type, string Now, bool Selectable, IReadOnlyList<NodeItem> Items);
