namespace XboardVpn.Vpn;

/// <summary>
/// One traffic poll: byte rates since the previous poll, running byte totals and the number of
/// open connections.
/// </summary>
public sealed record TrafficStats(long UploadRate, long DownloadRate, long UploadTotal, long DownloadTotal, int Connections);
