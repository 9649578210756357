using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BOSCommon.Services.Network;

/// <summary>
/// Finds this machine's own addresses from its network interfaces, without sending anything.
/// </summary>
public static class NetworkAddressHelper
{
    /// <summary>
    /// The IPv4 address of the running, non-loopback interface that has a default gateway; failing
    /// that, of the first running non-loopback interface; null when there is none.
    /// </summary>
    public static IPAddress GetPrimaryLocalIP()
    {
        var candidates = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetIPProperties())
            .Select(properties => (
                HasGateway: properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                                 && !g.Address.Equals(IPAddress.Any)),
                Address: properties.UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))))
            .Where(candidate => candidate.Address != null)
            .ToList();

        return candidates.Where(c => c.HasGateway).Select(c => c.Address).FirstOrDefault()
               ?? candidates.Select(c => c.Address).FirstOrDefault();
    }
}
