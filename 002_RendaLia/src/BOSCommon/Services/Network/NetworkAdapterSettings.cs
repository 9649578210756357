/*
 * Holds one adapter's IPv4 and IPv6 settings as plain properties that nothing here checks. GetText
 * turns them into a console summary whose IPv4 line is chosen by DHCPEnabled and whose IPv6 line
 * is chosen by IPv6KernelDisabled.
 */
using System.Text;

namespace BOSCommon.Services.Network;

/// <summary>
/// One network adapter's IPv4 and IPv6 settings, as read from or written to the system.
/// </summary>
public class NetworkAdapterSettings
{
    public string Name { get; set; }
    public string MAC { get; set; }

    public bool DHCPEnabled { get; set; }
    public string ServerIP { get; set; }
    public string Subnet { get; set; }
    public string Gateway { get; set; }
    public string PrimaryDNS { get; set; }
    public string SecondaryDNS { get; set; }
    public bool IPv4LinkLocal { get; set; }

    public bool IPv6Static { get; set; }
    public bool IPv6DHCP { get; set; }
    public bool IPv6AcceptRA { get; set; }
    public bool IPv6KernelDisabled { get; set; }
    public string IPv6ServerIP { get; set; }
    /// <summary>
    /// GetText prints this after the address, so "fd00::5" with 64 shows as fd00::5/64.
    /// </summary>
    public int IPv6PrefixLength { get; set; }
    public string IPv6Gateway { get; set; }
    public string IPv6PrimaryDNS { get; set; }
    public string IPv6SecondaryDNS { get; set; }

    /// <summary>
    /// The settings as readable lines for the console.
    /// </summary>
    public string GetText()
    {
        var text = new StringBuilder();
        text.AppendLine($"Adapter {Name} ({MAC})");
        // With DHCP on, the static IPv4 fields are left out of the text even when they hold
        // values.
        text.AppendLine(DHCPEnabled
            ? "  IPv4: DHCP"
            : $"  IPv4: {ServerIP} mask {Subnet} gateway {Gateway} DNS {PrimaryDNS} {SecondaryDNS}");
        text.AppendLine($"  IPv4 link-local: {IPv4LinkLocal}");
        // A disabled kernel IPv6 hides every other IPv6 value. Append rather than AppendLine
        // leaves the text without a trailing newline.
        text.Append(IPv6KernelDisabled
            ? "  IPv6: disabled"
            : $"  IPv6: static {IPv6Static}, DHCP {IPv6DHCP}, RA {IPv6AcceptRA}, {IPv6ServerIP}/{IPv6PrefixLength} gateway {IPv6Gateway} DNS {IPv6PrimaryDNS} {IPv6SecondaryDNS}");
        return text.ToString();
    }
}
