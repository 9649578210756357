using System.Net;
using System.Net.Sockets;

namespace BOSCommon.Helpers.Network;

/// <summary>
/// Checks the address texts a user types into the network settings.
/// </summary>
public static class NetworkAddressValidation
{
    /// <summary>
    /// Four dotted decimal octets of 0 to 255, nothing else ("10.1" or "1.2.3.04x" are refused).
    /// </summary>
    public static bool IsValidIPv4(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        string[] octets = address.Split('.');
        return octets.Length == 4 && octets.All(octet =>
            octet.Length is > 0 and <= 3 && octet.All(char.IsAsciiDigit) && int.Parse(octet) <= 255);
    }

    /// <summary>
    /// Any text .NET reads as an IPv6 address (compressed forms and a zone index included).
    /// </summary>
    public static bool IsValidIPv6(string address)
    {
        return !string.IsNullOrWhiteSpace(address) && address.Contains(':')
            && IPAddress.TryParse(address, out IPAddress parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// An IPv4 mask whose one-bits are contiguous from the left, from 128.0.0.0 to 255.255.255.255.
    /// </summary>
    public static bool IsValidSubnetMask(string subnet)
    {
        if (!IsValidIPv4(subnet))
        {
            return false;
        }

        uint mask = subnet.Split('.').Aggregate(0u, (value, octet) => (value << 8) | uint.Parse(octet));
        // Inverted, a contiguous mask is 0…01…1, so adding one leaves a single bit set.
        uint hostBits = ~mask;
        return mask != 0 && (hostBits & (hostBits + 1)) == 0;
    }

    /// <summary>
    /// An interface's IPv6 prefix length: 1 to 128.
    /// </summary>
    public static bool IsValidIPv6PrefixLength(int prefixLength) => prefixLength is >= 1 and <= 128;

    /// <summary>
    /// InterNetwork or InterNetworkV6 for a valid address, otherwise null.
    /// </summary>
    public static AddressFamily? GetAddressFamily(string address)
    {
        if (IsValidIPv4(address))
        {
            return AddressFamily.InterNetwork;
        }

        return IsValidIPv6(address) ? AddressFamily.InterNetworkV6 : null;
    }
}
