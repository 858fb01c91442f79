namespace XboardVpn.Vpn;

/// <summary>
/// One traffic poll: byte rates since the previous poll, running byte totals and the number of
/// open connections.
/// </summary>
public sealed record TrafficStats(long Rx, long Tx, long UploadTotal, long DownloadTotal, int Connections);
