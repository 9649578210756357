namespace BOSCommon.Services.Network;

/// <summary>
/// A network link the system lists, by name and kind.
/// </summary>
public class NetworkInterface
{
    public string Name { get; set; }
    public NetworkInterfaceType Type { get; set; }
}

/// <summary>
/// The kind of a network link.
/// </summary>
public enum NetworkInterfaceType
{
    Wired,
    Wifi,
}
