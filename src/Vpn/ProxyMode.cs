namespace XboardVpn.Vpn;

/// <summary>Smart routes by the rules; Global sends everything through the proxy group.</summary>
public enum ProxyMode
{
    Smart,
    Global,
}
