namespace BOSCloud.Data;

/// <summary>
/// The cloud's side of this server's remote-access tunnel. AllowedIps is comma-separated.
/// </summary>
public class WireGuardPeerSettingsResponse
{
    public string ServerPublicKey { get; set; }
    public string Endpoint { get; set; }
    public string InterfaceAddress { get; set; }
    public string AllowedIps { get; set; }
    public int PersistentKeepalive { get; set; }
    public int ApiCallIntervalSeconds { get; set; }
}
