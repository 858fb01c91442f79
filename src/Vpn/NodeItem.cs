namespace XboardVpn.Vpn;

/// <summary>One member of a group; Delay is its latest test in ms, 0 when untested.</summary>
public sealed record NodeItem(string Tag, string Type, int Delay);
