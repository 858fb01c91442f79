/*
 * One live connection row parsed from the Clash API connections list.
 */
namespace XboardVpn.Vpn;

public sealed record ConnectionInfo(
    string Id,
    string Target,
    string Network,
    string Outbound,
    bool IsDirect,
    string Rule,
    long Upload,
    long Download);
