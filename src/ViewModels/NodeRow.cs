namespace XboardVpn.ViewModels;

/// <summary>A node as listed under a region; it keeps its group so a click selects within it.</summary>
public sealed record NodeRow(string GroupTag, string Tag);
