/*
 * Reads and changes Linux network adapter state by running networkctl, ip, resolvectl, iw,
 * wpa_passphrase, wpa_supplicant and systemctl, and by reading and writing files under /etc and
 * /proc. GetSettings builds a NetworkAdapterSettings in a fixed order: the systemd .network file
 * first, then live kernel addresses, routes and DNS, each of which fills only fields still empty.
 * SetSettingsAsync merges the incoming stack with those current values, validates both stacks,
 * rewrites the .network file and reloads networkd. The Wi-Fi methods manage a per-interface
 * wpa_supplicant config file and its systemd unit. Interface names are checked by
 * CheckInterfaceName before they are put into paths or command arguments.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using BOSCommon.Contracts;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Services.Network;
using BOSCommon.Interfaces;

namespace RendaLia.Network;

using OS = BOSCommon.Helpers.Hardware.OS;
using NetworkInterface = BOSCommon.Services.Network.NetworkInterface;
using NetworkInterfaceType = BOSCommon.Services.Network.NetworkInterfaceType;

public class NetworkHelperLinux : INetworkHelper
{
    public NetworkAdapterSettings? GetDefaultAdapter()
    {
        // The address is only compared as a string against each adapter's ServerIP, so a null
        // result means no adapter can match and null is returned.
        IPAddress? localIp = NetworkAddressHelper.GetPrimaryLocalIP();
        Console.WriteLine($"Local IP: {localIp}");

        // Builds full settings for every interface GetInterfaces finds, so each one costs several
        // process runs.
        List<NetworkAdapterSettings> names = GetInterfaces()
            .Select(inter => GetSettings(inter.Name))
            .ToList();

        foreach (NetworkAdapterSettings name in names)
        {
            Console.WriteLine(name.GetText());
        }
        
        // Picks the first adapter whose first IPv4 address equals the primary local IP; with no
        // match the result is null.
        return names.FirstOrDefault(sett => localIp != null && sett.ServerIP == localIp.ToString());
    }
    
    public List<NetworkInterface> GetInterfaces()
    {
        // Keeps the raw output lines, because they are scanned again below to tell each
        // interface's type.
        List<string> oldInterface = BOSCommon.Helpers.Hardware.OS.StartProcessLines("networkctl","list");
        StringBuilder sb = new StringBuilder();
        
        foreach (string line in oldInterface)
        {
            sb.AppendLine(line);
        }
        
        // Matches an index digit, a space, a name and a space, as in a networkctl row "  2 eth0
        // ether ..." which yields "2 eth0 ".
        Regex r = new Regex(@"[0-9] \w+ ");

        MatchCollection match = r.Matches(sb.ToString());

        List<string> interfaceString = new List<string>();

        foreach (Match m in match)
        {
            // StringExtract is given the two space delimiters so that "2 eth0 " gives "eth0"; a
            // null result is skipped.
            string v = ConsoleHelpers.StringExtract(m.Value, " ", " ");
            
            if (v!=null)
            {
                interfaceString.Add(v);
            }
        }

        List<NetworkInterface> interfaces = new List<NetworkInterface>();
        
        // Every output line is tested against every found name; a line that contains several names
        // adds one entry per name, and a line with neither "wlan" nor "ether" adds nothing.
        foreach (string fileLine in oldInterface)
        {
            foreach (string inter in interfaceString)
            {
                if (fileLine.Contains(inter))
                {
                    if (fileLine.Contains("wlan"))
                    {
                        interfaces.Add(new NetworkInterface() {Name = inter, Type = NetworkInterfaceType.Wifi});
                    }
                    else if (fileLine.Contains("ether"))
                    {
                        interfaces.Add(new NetworkInterface() {Name = inter, Type = NetworkInterfaceType.Wired});
                    }
                }
            }
        }
        
        return interfaces;
    }
    
    public bool IsEnabled(string interfaceName)
    {
        CheckInterfaceName(interfaceName);
        var link = OS.StartProcessLines("ip", $"link show {interfaceName}");
        // Any line containing "UP" counts, which includes the flags list such as
        // "<BROADCAST,MULTICAST,UP,LOWER_UP>" and "state UP".
        return link.Any(line => line.Contains("UP"));
    }

    public void EnableInterface(string interfaceName)
    {
        CheckInterfaceName(interfaceName);
        OS.StartProcessLines("ip", $"link set {interfaceName} up");
    }

    public void DisableInterface(string interfaceName)
    {
        CheckInterfaceName(interfaceName);
        OS.StartProcessLines("ip", $"link set {interfaceName} down");
    }

    public NetworkAdapterSettings GetSettings(string interfaceName)
    {
        CheckInterfaceName(interfaceName);

        // These defaults stand unless a later step replaces them; the defaults of fields not named
        // here come from NetworkAdapterSettings.
        NetworkAdapterSettings settings = new NetworkAdapterSettings
        {
            Name = interfaceName,
            DHCPEnabled = false,
            IPv4LinkLocal = true,
            IPv6AcceptRA = true,
            IPv6DHCP = false,
            IPv6Static = false
        };

        // The file is parsed first because the live-state steps below fill MAC, ServerIP, gateways
        // and DNS only while those are still empty, and skip IPv6 inference when IPv6Static is
        // set, so file values take precedence.
        GetStaticSettings(interfaceName, settings);

        DetectIPv6Disabled(interfaceName, settings);

        GetIpAddressData(interfaceName, settings);

        GetGatewayData(interfaceName, settings, AddressFamily.InterNetwork);
        GetGatewayData(interfaceName, settings, AddressFamily.InterNetworkV6);

        GetDnsData(interfaceName, settings);

        return settings;
    }

    // -------------------------------------------------------------------------
    // systemd network file support

    /// <summary>
    /// If /etc/systemd/network/&lt;name&gt;.network exists, parses it into settings.
    /// When no file exists the settings are left unchanged.
    /// </summary>
    private static void GetStaticSettings(string interfaceName, NetworkAdapterSettings settings)
    {
        // The interface name has already passed CheckInterfaceName, so it stays a single path
        // segment here.
        string filePath = $"/etc/systemd/network/{interfaceName}.network";

        if (!File.Exists(filePath))
        {
            return;
        }

        // If Parse throws, the exception is only logged and settings keep whatever Parse set
        // before it failed.
        settings.DHCPEnabled = false;

        try
        {
            SystemdNetworkFile.Parse(File.ReadLines(filePath), settings);
        }
        catch (Exception ex)
        {
            Console.WriteLine("GetInterfaceSettings systemd" + ex);
        }
    }

    // -------------------------------------------------------------------------
    // Live kernel state detection

    /// <summary>
    /// Reads the kernel flag /proc/sys/net/ipv6/conf/&lt;name&gt;/disable_ipv6.
    /// </summary>
    private static void DetectIPv6Disabled(string interfaceName, NetworkAdapterSettings settings)
    {
        try
        {
            // The kernel file holds "0" or "1"; only an exact "1" after trimming sets
            // IPv6KernelDisabled, and a missing file leaves the field unchanged.
            string procPath = $"/proc/sys/net/ipv6/conf/{interfaceName}/disable_ipv6";

            if (!File.Exists(procPath))
            {
                return;
            }

            string val = File.ReadAllText(procPath).Trim();
            settings.IPv6KernelDisabled = val == "1";
        }
        catch (Exception ex)
        {
            Console.WriteLine("DetectIPv6Disabled " + ex);
        }
    }

    /// <summary>
    /// Derives address state from the live kernel.
    /// Parses ip addr show for IPv4 and IPv6 addresses.
    /// Prefers static over temporary, falls back to temporary.
    /// </summary>
    private static void GetIpAddressData(string interfaceName, NetworkAdapterSettings settings)
    {
        try
        {
            // The first global non-temporary and the first global temporary IPv6 address are
            // tracked apart so that a privacy address is used only when no other global address
            // exists.
            string? globalAddr = null;
            int globalPrefix = 0;
            string? tempAddr = null;
            int tempPrefix = 0;
            bool hasDynamic = false;

            List<string> addrLines = OS.StartProcessLines("ip", $"addr show dev {interfaceName}");

            foreach (string line in addrLines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string trimmed = line.Trim();

                // For "link/ether aa:bb:cc:dd:ee:ff brd ..." the MAC becomes "AABBCCDDEEFF"; only
                // the first such line is used and a MAC already set is kept.
                if (trimmed.StartsWith("link/ether ") && string.IsNullOrEmpty(settings.MAC))
                {
                    string mac = trimmed["link/ether ".Length..].Split(' ')[0];
                    settings.MAC = mac.Replace(":", "").ToUpper();
                }

                // Only the first "inet" line is taken, and only when ServerIP is still empty, so
                // an address from the .network file wins.
                if (trimmed.StartsWith("inet ") && string.IsNullOrEmpty(settings.ServerIP))
                {
                    string[] parts = trimmed["inet ".Length..].Split(' ');
                    string cidr = parts[0];
                    int slashIdx = cidr.IndexOf('/');

                    if (slashIdx >= 0)
                    {
                        string addr = cidr[..slashIdx];
                        _ = int.TryParse(cidr.AsSpan(slashIdx + 1), out int prefix);
                        settings.ServerIP = addr;
                        settings.Subnet = NetworkValidation.CidrToSubnet(prefix);
                    }
                }

                if (trimmed.StartsWith("inet6 "))
                {
                    string[] parts = trimmed["inet6 ".Length..].Split(' ');
                    string cidr = parts[0];
                    int slashIdx = cidr.IndexOf('/');

                    if (slashIdx >= 0)
                    {
                        string addr = cidr[..slashIdx];
                        _ = int.TryParse(cidr.AsSpan(slashIdx + 1), out int prefix);

                        // Lines with "scope link" or "scope host" are not global and are ignored,
                        // so link-local fe80:: addresses never become IPv6ServerIP.
                        bool isGlobal = trimmed.Contains("scope global");
                        // A dynamic global address sets hasDynamic even when it is also temporary.
                        bool isDynamic = trimmed.Contains(" dynamic");
                        bool isTemporary = trimmed.Contains(" temporary");

                        if (isGlobal)
                        {
                            if (isDynamic)
                            {
                                hasDynamic = true;
                            }

                            // For "inet6 2001:db8::5/64 scope global dynamic mngtmpaddr" the
                            // address is global, dynamic and not temporary, so it becomes
                            // globalAddr with prefix 64.
                            if (!isTemporary)
                            {
                                // static or dynamic non-temporary
                                globalAddr ??= addr;
                                if (globalAddr == addr)
                                {
                                    globalPrefix = prefix;
                                }
                            }
                            else
                            {
                                // temporary (privacy extension)
                                tempAddr ??= addr;
                                if (tempAddr == addr)
                                {
                                    tempPrefix = prefix;
                                }
                            }
                        }
                    }
                }
            }

            // If a static file was parsed, it already has IPv6Static set — keep it.
            // Otherwise infer from live state.
            if (settings.IPv6Static)
            {
                // Returning here keeps the IPv6 address and prefix taken from the file and ignores
                // the live addresses.
                settings.IPv6AcceptRA = false;
                settings.IPv6DHCP = false;
                return;
            }

            // Prefer static over temporary
            string? chosen = globalAddr ?? tempAddr;
            // With no global IPv6 address the address fields are cleared, while IPv6AcceptRA keeps
            // its earlier value.
            if (chosen == null)
            {
                settings.IPv6ServerIP = null;
                settings.IPv6PrefixLength = 0;
                settings.IPv6DHCP = false;
                return;
            }

            settings.IPv6ServerIP = chosen;
            // Uses globalPrefix only when the chosen address is the non-temporary one.
            settings.IPv6PrefixLength = chosen == globalAddr ? globalPrefix : tempPrefix;

            // A dynamic address means it was assigned through router advertisements.
            if (hasDynamic)
            {
                settings.IPv6Static = false;
                settings.IPv6AcceptRA = true;
                settings.IPv6DHCP = false;
            }
            else
            {
                settings.IPv6Static = true;
                settings.IPv6AcceptRA = false;
                settings.IPv6DHCP = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("GetIpAddressData " + ex);
        }
    }

    /// <summary>
    /// Queries default routes for the requested address family via ip route.
    /// </summary>
    private static void GetGatewayData(string interfaceName, NetworkAdapterSettings settings, AddressFamily addressFamily)
    {
        try
        {
            // Routes are listed for this device only, so a default route on another interface does
            // not count.
            bool isIPv6 = addressFamily == AddressFamily.InterNetworkV6;
            string routeArguments = isIPv6
                ? $"-6 route show dev {interfaceName}"
                : $"route show dev {interfaceName}";

            List<string> routeLines = OS.StartProcessLines("ip", routeArguments);

            foreach (string line in routeLines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string trimmed = line.Trim();
                if (!trimmed.StartsWith("default"))
                {
                    continue;
                }

                string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int viaIndex = Array.IndexOf(parts, "via");
                if (viaIndex < 0 || viaIndex + 1 >= parts.Length)
                {
                    continue;
                }

                string gateway = parts[viaIndex + 1];
                if (!isIPv6)
                {
                    // The first usable default route ends the loop, and a gateway already set
                    // earlier is kept in place of it.
                    if (!string.IsNullOrEmpty(settings.Gateway))
                    {
                        break;
                    }
                    settings.Gateway = gateway;
                    break;
                }

                if (!string.IsNullOrEmpty(settings.IPv6Gateway))
                {
                    break;
                }
                settings.IPv6Gateway = gateway;
                break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"GetInterfaceSettings ip route {addressFamily} {ex}");
        }
    }

    /// <summary>
    /// Queries DNS servers for the specific interface via resolvectl.
    /// </summary>
    private static void GetDnsData(string interfaceName, NetworkAdapterSettings settings)
    {
        try
        {
            // resolvectl status prints a global block and then one block per link headed like
            // "Link 2 (eth0)"; only lines inside this interface's block are used.
            List<string> dnsOutput = OS.StartProcessLines("resolvectl", "status");
            bool interfaceMatched = false;

            List<string> dnsServers = new();

            foreach (string line in dnsOutput)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string trimmed = line.Trim();

                if (trimmed.StartsWith("Link"))
                {
                    // Matching on the name in parentheses keeps "eth0" from matching a header for
                    // "eth01".
                    if (trimmed.Contains($"({interfaceName})"))
                    {
                        interfaceMatched = true;
                        continue;
                    }

                    // If we previously matched and hit another Link header, we're done.
                    if (interfaceMatched)
                    {
                        break;
                    }

                    continue;
                }

                // When several matching lines appear in the block, the last one replaces the list.
                if (interfaceMatched && trimmed.StartsWith("DNS Servers:"))
                {
                    string dnsString = trimmed["DNS Servers:".Length..].Trim();
                    dnsServers = dnsString.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }

            // Addresses are split by family; the first becomes primary, the next distinct one
            // secondary, and any further ones are dropped, as are entries GetAddressFamily gives
            // neither family for.
            foreach (string dns in dnsServers)
            {
                AddressFamily? family = NetworkValidation.GetAddressFamily(dns);

                if (family == AddressFamily.InterNetwork)
                {
                    // A DNS value already set, for example by the file parse, is kept and the
                    // resolver's value is not used.
                    if (string.IsNullOrEmpty(settings.PrimaryDNS))
                    {
                        settings.PrimaryDNS = dns;
                    }
                    else if (string.IsNullOrEmpty(settings.SecondaryDNS) && dns != settings.PrimaryDNS)
                    {
                        settings.SecondaryDNS = dns;
                    }
                    continue;
                }

                if (family == AddressFamily.InterNetworkV6)
                {
                    if (string.IsNullOrEmpty(settings.IPv6PrimaryDNS))
                    {
                        settings.IPv6PrimaryDNS = dns;
                    }
                    else if (string.IsNullOrEmpty(settings.IPv6SecondaryDNS) && dns != settings.IPv6PrimaryDNS)
                    {
                        settings.IPv6SecondaryDNS = dns;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("GetInterfaceSettings DNS " + ex);
        }
    }

    // -------------------------------------------------------------------------
    // Write

    public async Task SetSettingsAsync(NetworkAdapterSettings ns, int ipVersion)
    {
        // ipVersion selects which stack comes from ns: 6 means IPv6 and any other value means
        // IPv4.
        CheckInterfaceName(ns.Name);

        NetworkAdapterSettings merged = MergeWithCurrent(ns, ipVersion);

        // Both stacks are validated on the merged object, before the file is written.
        NetworkValidation.ValidateIPv4Static(merged);
        NetworkValidation.ValidateIPv6Static(merged);

        string filePath = $"/etc/systemd/network/{ns.Name}.network";
        // The whole .network file is overwritten with the merged settings.
        await File.WriteAllTextAsync(filePath, SystemdNetworkFile.Build(merged));

        // networkd reads the rewritten file after this reload.
        OS.StartProcess("networkctl", "reload");
    }

    /// <summary>
    /// For a single-stack save, copies the other stack's current values from the
    /// existing .network file (or live kernel) into the incoming object so
    /// SystemdNetworkFile.Build always receives a fully-populated settings object.
    /// </summary>
    private NetworkAdapterSettings MergeWithCurrent(NetworkAdapterSettings incoming, int ipVersion)
    {
        string filePath = $"/etc/systemd/network/{incoming.Name}.network";

        // No existing file — nothing to merge, the other stack has no config yet.
        if (!File.Exists(filePath))
        {
            return incoming;
        }

        // Current values come from GetSettings, so they are file values topped up with live
        // kernel, route and DNS data.
        NetworkAdapterSettings current = GetSettings(incoming.Name);

        NetworkAdapterSettings merged = new NetworkAdapterSettings
        {
            Name = incoming.Name,
        };

        // IPv4 — use incoming if saving v4, otherwise restore from live.
        bool isV4 = ipVersion != 6;
        merged.DHCPEnabled   = isV4 ? incoming.DHCPEnabled   : current.DHCPEnabled;
        merged.IPv4LinkLocal = isV4 ? incoming.IPv4LinkLocal : current.IPv4LinkLocal;
        merged.ServerIP      = isV4 ? incoming.ServerIP      : current.ServerIP;
        merged.Subnet        = isV4 ? incoming.Subnet        : current.Subnet;
        merged.Gateway       = isV4 ? incoming.Gateway       : current.Gateway;
        merged.PrimaryDNS    = isV4 ? incoming.PrimaryDNS    : current.PrimaryDNS;
        merged.SecondaryDNS  = isV4 ? incoming.SecondaryDNS  : current.SecondaryDNS;

        // IPv6 — use incoming if saving v6, otherwise restore from live.
        bool isV6 = ipVersion == 6;
        merged.IPv6AcceptRA      = isV6 ? incoming.IPv6AcceptRA      : current.IPv6AcceptRA;
        merged.IPv6DHCP          = isV6 ? incoming.IPv6DHCP          : current.IPv6DHCP;
        merged.IPv6Static        = isV6 ? incoming.IPv6Static        : current.IPv6Static;
        merged.IPv6ServerIP      = isV6 ? incoming.IPv6ServerIP      : current.IPv6ServerIP;
        merged.IPv6PrefixLength  = isV6 ? incoming.IPv6PrefixLength  : current.IPv6PrefixLength;
        merged.IPv6Gateway       = isV6 ? incoming.IPv6Gateway       : current.IPv6Gateway;
        merged.IPv6PrimaryDNS    = isV6 ? incoming.IPv6PrimaryDNS    : current.IPv6PrimaryDNS;
        merged.IPv6SecondaryDNS  = isV6 ? incoming.IPv6SecondaryDNS  : current.IPv6SecondaryDNS;

        // Fields not copied above, such as MAC and IPv6KernelDisabled, are not carried into the
        // merged object.
        return merged;
    }

    public List<NetworkInterface> GetWifiInterfaces()
    {
        return GetInterfaces().Where(x => x.Type == NetworkInterfaceType.Wifi).ToList();
    }
    
    public string GetWifiNetwork(string interfaceName)
    {
        CheckInterfaceName(interfaceName);

        // The network is reported only when station dump shows a line with both "authorized:" and
        // "yes"; otherwise the result is an empty string.
        bool authorized = OS.StartProcessLines("iw",$"dev {interfaceName} station dump").Any(line => line.Contains("authorized:") && line.Contains("yes"));
        
        if (!authorized)
        {
            return "";
        }

        // Returns null when "iw link" prints no line containing "SSID: ".
        return
            OS.StartProcessLines("iw", $"dev {interfaceName} link").Where(line => line.Contains("SSID: "))
                .Select(line => ConsoleHelpers.StringExtract(line, "SSID: ")).FirstOrDefault();
    }

    public List<string> Scan(string interfaceName)
    {
        CheckInterfaceName(interfaceName);
        // iw prints one SSID line per access point found, and the list is not de-duplicated, so
        // one network name can appear more than once.
        return OS.StartProcessLines("iw",$"dev {interfaceName} scan").Where(s => s.Contains("SSID:")).Select(s => ConsoleHelpers.StringExtract(s, "SSID: ")).ToList();
    }

    public void Connect(string interfaceName, string ssid, string password)
    {
        CheckInterfaceName(interfaceName);
        // Disconnecting first stops running wpa_supplicant processes and removes the old
        // per-interface config before a new one is written.
        Disconnect(interfaceName);
        
        // Quoting keeps an SSID or password that contains spaces as one argument; wpa_passphrase
        // prints a network block with the derived key.
        List<string> cred =  OS.StartProcessLines("wpa_passphrase", $"{QuoteArgument(ssid)} {QuoteArgument(password)}");

        // The using block closes and flushes the file before wpa_supplicant is started and reads
        // it.
        using (StreamWriter file = new StreamWriter($"/etc/wpa_supplicant/wpa_supplicant-{interfaceName}.conf"))
        {
            foreach (string line in cred)
            {
                file.WriteLine(line);
            }
        }
        
        // -B runs wpa_supplicant in the background for this interface with the file just written.
        OS.StartProcessLines("wpa_supplicant", $"-B -i {interfaceName} -c /etc/wpa_supplicant/wpa_supplicant-{interfaceName}.conf");

        // Enabling the templated unit makes the same config start again at boot.
        OS.StartProcessLines("systemctl", $"enable wpa_supplicant@{interfaceName}");
    }

    public void Disconnect(string interfaceName)
    {
        CheckInterfaceName(interfaceName);
        // pkill matches by process name, not by interface.
        OS.StartProcessLines("pkill", $"wpa_supplicant");
        OS.StartProcessLines("rm", $"/etc/wpa_supplicant/wpa_supplicant-{interfaceName}.conf");
        OS.StartProcessLines("systemctl", $"disable wpa_supplicant@{interfaceName}");
    }

    /// <summary>
    /// Applies the Linux kernel rules for interface names: 1-15 characters,
    /// not "." or "..", and no '/', ':' or whitespace.
    /// </summary>
    private static void CheckInterfaceName(string interfaceName)
    {
        // The name is put into file paths and command arguments, so keeping it to one path segment
        // and one whitespace-free token holds those paths and commands to what is intended; "eth0"
        // passes, "my lan" or a 16-character name throws.
        if (string.IsNullOrEmpty(interfaceName) || interfaceName.Length > 15 ||
            interfaceName == "." || interfaceName == ".." ||
            interfaceName.Any(c => c == '/' || c == ':' || char.IsWhiteSpace(c)))
        {
            throw new ArgumentException("Invalid network interface name.", nameof(interfaceName));
        }
    }

    /// <summary>
    /// Wraps a value in double quotes so it is passed as a single process argument.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // Follows the Windows-style argument rule: backslashes count as escapes only when a double
        // quote follows them.
        StringBuilder sb = new StringBuilder("\"");
        int backslashes = 0;

        // A null value is treated as empty, which yields the two-character argument "".
        foreach (char c in value ?? "")
        {
            // Backslashes are counted, not written, until the next character shows whether they
            // come before a quote.
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Before a quote every pending backslash is doubled and one more escapes the
                // quote, so a\"b is written as a\\\"b.
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                // Before any other character backslashes are literal and are written once, so a\b
                // stays a\b.
                sb.Append('\\', backslashes);
                sb.Append(c);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote is not escaped; ab\ becomes
        // "ab\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
