/*
 * Checks IPv4 and IPv6 adapter settings and converts them to and from the text of a
 * systemd-networkd network file. NetworkValidation wraps the shared address checks from BOSCommon,
 * rejects bad static settings by throwing a plain Exception that names the offending value, and
 * converts between prefix lengths and dotted IPv4 masks. SystemdNetworkFile.Parse reads file lines
 * into a NetworkAdapterSettings, using GetAddressFamily to send each address to its IPv4 or IPv6
 * field and CidrToSubnet to turn an IPv4 prefix into a mask. Build writes the reverse, turning the
 * mask back with SubnetToCidr. Standardize chains Parse and Build, and accepts text only when the
 * rebuilt file carries the same name, address, gateway and DNS values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using BOSCommon;
using BOSCloud;
using BOSCommon.Services.Network;
using System.Net.NetworkInformation;
using BOSCommon.Helpers.Logging;
using BOSCommon.Helpers.Network;
using RendaLia.Controllers;
using RendaLia.Helpers.Discovery;
using Newtonsoft.Json;

namespace RendaLia.Network
{
    public static class NetworkValidation
    {
        // Thin delegation to BOSCommon.Helpers.Network.NetworkAddressValidation.

        public static bool IsValidIPv4(string address) => BOSCommon.Helpers.Network.NetworkAddressValidation.IsValidIPv4(address);

        public static bool IsValidIPv6(string address) => BOSCommon.Helpers.Network.NetworkAddressValidation.IsValidIPv6(address);

        public static bool IsValidSubnetMask(string subnet) => BOSCommon.Helpers.Network.NetworkAddressValidation.IsValidSubnetMask(subnet);

        public static bool IsValidIPv6PrefixLength(int prefixLength) => BOSCommon.Helpers.Network.NetworkAddressValidation.IsValidIPv6PrefixLength(prefixLength);

        public static AddressFamily? GetAddressFamily(string address) => BOSCommon.Helpers.Network.NetworkAddressValidation.GetAddressFamily(address);

        /// <summary>
        /// With DHCP on, no static IPv4 field is checked. Otherwise each field is checked only when
        /// it is non-blank, so an empty gateway or DNS passes, and the first invalid field stops
        /// the check with an exception.
        /// </summary>
        public static void ValidateIPv4Static(NetworkAdapterSettings ns)
        {
            //Ignore Ipv6 No DHCP here it's not necessary
            if (ns.DHCPEnabled)
                return;

            if (!string.IsNullOrWhiteSpace(ns.ServerIP) && !IsValidIPv4(ns.ServerIP))
                throw new Exception(ns.ServerIP + " is not a valid IPv4 address.");

            if (!string.IsNullOrWhiteSpace(ns.Subnet) && !IsValidSubnetMask(ns.Subnet))
                throw new Exception(ns.Subnet + " is not a valid IPv4 subnet mask.");

            if (!string.IsNullOrWhiteSpace(ns.Gateway) && !IsValidIPv4(ns.Gateway))
                throw new Exception(ns.Gateway + " is not a valid IPv4 gateway.");

            if (!string.IsNullOrWhiteSpace(ns.PrimaryDNS) && !IsValidIPv4(ns.PrimaryDNS))
                throw new Exception(ns.PrimaryDNS + " is not a valid IPv4 DNS.");

            if (!string.IsNullOrWhiteSpace(ns.SecondaryDNS) && !IsValidIPv4(ns.SecondaryDNS))
                throw new Exception(ns.SecondaryDNS + " is not a valid IPv4 DNS.");
        }

        /// <summary>
        /// Runs only for a static IPv6 setup, and checks fields in order so the first bad value is
        /// the one reported.
        /// </summary>
        public static void ValidateIPv6Static(NetworkAdapterSettings ns)
        {
            if (!ns.IPv6Static)
                return;

            if (!string.IsNullOrWhiteSpace(ns.IPv6ServerIP) && !IsValidIPv6(ns.IPv6ServerIP))
                throw new Exception(ns.IPv6ServerIP + " is not a valid IPv6 address.");

            // The prefix length is checked even when IPv6ServerIP is blank, because an int has no
            // blank state to skip on.
            if (!IsValidIPv6PrefixLength(ns.IPv6PrefixLength))
                throw new Exception(ns.IPv6PrefixLength + " is not a valid IPv6 prefix length.");

            if (!string.IsNullOrWhiteSpace(ns.IPv6Gateway) && !IsValidIPv6(ns.IPv6Gateway))
                throw new Exception(ns.IPv6Gateway + " is not a valid IPv6 gateway.");

            if (!string.IsNullOrWhiteSpace(ns.IPv6PrimaryDNS) && !IsValidIPv6(ns.IPv6PrimaryDNS))
                throw new Exception(ns.IPv6PrimaryDNS + " is not a valid IPv6 DNS.");

            if (!string.IsNullOrWhiteSpace(ns.IPv6SecondaryDNS) && !IsValidIPv6(ns.IPv6SecondaryDNS))
                throw new Exception(ns.IPv6SecondaryDNS + " is not a valid IPv6 DNS.");

            // The comparison ignores case because IPv6 hex digits may be written in either case.
            if (!string.IsNullOrWhiteSpace(ns.IPv6PrimaryDNS) &&
                !string.IsNullOrWhiteSpace(ns.IPv6SecondaryDNS) &&
                string.Equals(ns.IPv6PrimaryDNS, ns.IPv6SecondaryDNS, StringComparison.OrdinalIgnoreCase))
                throw new Exception("IPv6 primary and secondary DNS must not be the same address.");
        }

        public static string CidrToSubnet(int cidr)
        {
            //First create a binary subnet mask from the cidr by shifting
            //ie: /19 would be 11111111.11111111.11100000.00000000
            uint subnet = (uint)(cidr == 0 ? 0 : -1 << (32 - cidr));

            //Then convert it to decimal using bitshift and &
            return $"{(subnet >> 24)}.{((subnet >> 16) & 0xFF)}.{((subnet >> 8) & 0xFF)}.{(subnet & 0xFF)}";
        }

        public static int SubnetToCidr(string decim)
        {
            int cidr = 0;
            string[] octets = decim.Split('.');
            // Becomes true at the first octet below 255. After that, a 255 throws, and so does
            // anything other than "0".
            bool nonMaxOctetFound = false;
            if (octets.Length != 4)
                throw new Exception("Input must be in the form z.x.y.w");
            foreach (string octet in octets)
            {
                if (!int.TryParse(octet, out int octInt) || octInt > 255 || octInt < 0)
                    throw new Exception(octet + " is not a valid octet.");
                else if (octInt == 255)
                {
                    if (nonMaxOctetFound)
                        throw new Exception("This is not a valid netmask.");
                    cidr += 8;
                    continue;
                }
                else if (nonMaxOctetFound && octet != "0")
                {
                    // Past the first partial octet, every remaining octet must be the string "0".
                    throw new Exception("This is not a valid netmask.");
                }
                else
                    nonMaxOctetFound = true;
                int sum = 0;
                int iter = 7;
                // Adds bits from the top (128, 64, 32 and so on) and counts one per bit until the
                // sum equals the octet. An octet with scattered bits, such as 200, never matches
                // any partial sum (128, 192, 224 up to 255), so iter drops below zero and the loop
                // throws. For 0 the loop does not run.
                while (sum != octInt)
                {
                    if (iter < 0)
                        throw new Exception("This is not a valid netmask.");
                    sum += (int)Math.Pow(2, iter);
                    iter--;
                    cidr++;
                }
            }
            return cidr;
        }
    }

    // Pure parse/build of the systemd-networkd file — no lsblk,
    // systemctl, or I/O, so it can be tested off-device.
    public static class SystemdNetworkFile
    {
        // Marker address BOS writes so the link-local start address
        // is deterministic rather than left to a random default.
        public const string FallbackAddress = "169.254.100.100";

        // Fills `settings` from the systemd file lines. Fields not present
        // in the file are left untouched, so callers normally pass a
        // default NetworkAdapterSettings.
        public static void Parse(IEnumerable<string> lines, NetworkAdapterSettings settings)
        {
            // Each key is tested on its own rather than with else-if. A continue below skips the
            // remaining key tests only for the current line, after it matched a key with no usable
            // value.
            foreach (var line in lines)
            {
                if (line.Contains("Name="))
                {
                    settings.Name = ConsoleHelpers.StringExtract(line, "Name=");
                }
                //We need TrimStart because IPv6 addresses include ':' which was interfering with this
                if (line.TrimStart().StartsWith("Address="))
                {
                    // Matching with StartsWith after TrimStart also keeps the IPv4LLStartAddress=
                    // line, which contains "Address=", from being read as an address.
                    var getAddress = ConsoleHelpers.StringExtract(line, "Address=", "/");
                    var cidr = ConsoleHelpers.StringExtract(line, "/");

                    var family = NetworkValidation.GetAddressFamily(getAddress);

                    if (family == AddressFamily.InterNetwork)
                    {
                        settings.ServerIP = getAddress;
                        // If the prefix after '/' is missing or not a number, TryParse leaves num
                        // at 0 and the mask becomes 0.0.0.0.
                        int.TryParse(cidr, out int num);
                        settings.Subnet = NetworkValidation.CidrToSubnet(num);
                    }
                    else if (family == AddressFamily.InterNetworkV6)
                    {
                        // Any IPv6 Address= line marks the adapter as static IPv6. The prefix
                        // length is stored only when it parses; otherwise the earlier value stays.
                        settings.IPv6Static = true;
                        settings.IPv6ServerIP = getAddress;

                        if (int.TryParse(cidr, out int iv6prefix))
                            settings.IPv6PrefixLength = iv6prefix;
                    }
                }
                if (line.Contains("Gateway="))
                {
                    var gateway = ConsoleHelpers.StringExtract(line, "Gateway=")?.Trim();

                    // _dhcp4 and _ipv6ra are systemd's placeholders for a gateway learned at
                    // runtime, not addresses, so they leave the settings unchanged.
                    if (gateway == null || gateway == "_dhcp4" || gateway == "_ipv6ra")
                        continue;

                    var family = NetworkValidation.GetAddressFamily(gateway);

                    if (family == AddressFamily.InterNetwork)
                    {
                        settings.Gateway = gateway;
                    }
                    else if (family == AddressFamily.InterNetworkV6)
                    {
                        settings.IPv6Gateway = gateway;
                    }
                }
                if (line.Contains("DHCP="))
                {
                    var dhcp = ConsoleHelpers.StringExtract(line, "DHCP=")?.Trim().ToLower();

                    if (dhcp == null)
                        continue;

                    // One DHCP= value sets both flags. ipv4 gives IPv4 only, ipv6 gives IPv6 only,
                    // yes gives both, and any other value, such as no, clears both.
                    settings.DHCPEnabled = dhcp == "ipv4" || dhcp == "yes";
                    settings.IPv6DHCP = dhcp == "ipv6" || dhcp == "yes";
                }
                // Unlike Address= and LinkLocalAddressing=, this key is matched only at the very
                // start of the line, so an indented line is not read.
                if (line.StartsWith("IPv6AcceptRA="))
                {
                    var ra = ConsoleHelpers.StringExtract(line, "IPv6AcceptRA=")?.Trim().ToLower();

                    if (ra == null)
                        continue;

                    settings.IPv6AcceptRA = ra == "yes" || ra == "true";
                }
                if (line.TrimStart().StartsWith("LinkLocalAddressing="))
                {
                    var ll = ConsoleHelpers.StringExtract(line, "LinkLocalAddressing=")?.Trim().ToLower();

                    if (ll == null)
                        continue;

                    // yes and ipv4 both include IPv4 link-local; ipv6 and no do not.
                    settings.IPv4LinkLocal = ll == "ipv4" || ll == "yes";
                }
                if (line.Contains("DNS="))
                {
                    var getdns = ConsoleHelpers.StringExtract(line, "DNS=")?.Trim();

                    if (getdns == null)
                        continue;

                    var family = NetworkValidation.GetAddressFamily(getdns);

                    if (family == AddressFamily.InterNetwork)
                    {
                        // Only the first two IPv4 DNS lines are kept, in file order, and a third
                        // is dropped. A value already present in the passed-in settings is never
                        // replaced.
                        if (string.IsNullOrEmpty(settings.PrimaryDNS))
                        {
                            settings.PrimaryDNS = getdns;
                        }
                        else if (string.IsNullOrEmpty(settings.SecondaryDNS))
                        {
                            settings.SecondaryDNS = getdns;
                        }
                    }
                    else if (family == AddressFamily.InterNetworkV6)
                    {
                        if (string.IsNullOrEmpty(settings.IPv6PrimaryDNS))
                        {
                            settings.IPv6PrimaryDNS = getdns;
                        }
                        else if (string.IsNullOrEmpty(settings.IPv6SecondaryDNS))
                        {
                            settings.IPv6SecondaryDNS = getdns;
                        }
                    }
                }
            }
        }

        // Builds the systemd-networkd text from fully merged settings.
        // Callers must supply a complete settings object (no field-specific
        // validation or merging happens here).
        public static string Build(NetworkAdapterSettings merged)
        {
            var file = new StringBuilder();

            // Every line is terminated with a newline.
            void Line(string text) => file.Append(text).Append('\n');

            Line("[Match]");
            Line("Name=" + merged.Name);
            Line("[Network]");

            // IPv6 counts as enabled when any of RA, DHCPv6 or a static address is on, and this
            // decides the link-local value. IPv4LinkLocal with IPv6 gives yes, IPv4LinkLocal alone
            // gives ipv4, IPv6 alone gives ipv6, and neither gives no.
            bool ipv6Enabled = merged.IPv6AcceptRA || merged.IPv6DHCP || merged.IPv6Static;
            string linkLocalValue = merged.IPv4LinkLocal
                ? (ipv6Enabled ? "yes" : "ipv4")
                : (ipv6Enabled ? "ipv6" : "no");
            Line("LinkLocalAddressing=" + linkLocalValue);
            // Marker address for our self-assigned link-local address. Always emitted.
            Line("IPv4LLStartAddress=" + FallbackAddress);
            // Only DHCP=ipv4 is ever written, so IPv6DHCP is not carried into the file, and
            // reading the file back through Parse can recover only DHCPEnabled.
            if (merged.DHCPEnabled)
                Line("DHCP=ipv4");

            Line(merged.IPv6AcceptRA ? "IPv6AcceptRA=yes" : "IPv6AcceptRA=no");

            // Manual network values.
            // Incoming settings already retreived V4 and V6 from file and formated/cleaned subnet types.
            if (!merged.DHCPEnabled)
            {
                // Static IPv4 lines are written only with DHCP off, so a ServerIP kept while DHCP
                // is on is left out of the file.
                if (!string.IsNullOrWhiteSpace(merged.ServerIP))
                {
                    var cidr = NetworkValidation.SubnetToCidr(merged.Subnet);
                    Line($"Address={merged.ServerIP}/{cidr}");
                }

                if (!string.IsNullOrWhiteSpace(merged.Gateway))
                    Line("Gateway=" + merged.Gateway);

                if (!string.IsNullOrWhiteSpace(merged.PrimaryDNS))
                    Line("DNS=" + merged.PrimaryDNS);

                if (!string.IsNullOrWhiteSpace(merged.SecondaryDNS))
                    Line("DNS=" + merged.SecondaryDNS);
            }

            // IPv6 static lines are written whether or not IPv4 DHCP is on. They use the same
            // Address=, Gateway= and DNS= keys as IPv4, which is why Parse tells them apart by
            // address family.
            if (merged.IPv6Static)
            {
                if (!string.IsNullOrWhiteSpace(merged.IPv6ServerIP))
                {
                    Line($"Address={merged.IPv6ServerIP}/{merged.IPv6PrefixLength}");
                }

                if (!string.IsNullOrWhiteSpace(merged.IPv6Gateway))
                    Line("Gateway=" + merged.IPv6Gateway);

                if (!string.IsNullOrWhiteSpace(merged.IPv6PrimaryDNS))
                    Line("DNS=" + merged.IPv6PrimaryDNS);

                if (!string.IsNullOrWhiteSpace(merged.IPv6SecondaryDNS))
                    Line("DNS=" + merged.IPv6SecondaryDNS);
            }

            return file.ToString();
        }

        // Normalize BOS-written text. Returns null when the file is not
        // recognizably BOS content.
        public static string Standardize(string text)
        {
            // Build writes bare '\n' line ends, so text with any carriage return, such as CRLF
            // endings, is refused outright.
            if (text.Contains('\r'))
                return null;

            // Blank lines are dropped so that spacing does not affect the header and key checks.
            var content = text.Split('\n', StringSplitOptions.None).Where(line => line.Length > 0).ToList();

            // The first three non-blank lines must be exactly the [Match] header, a Name= line and
            // the [Network] header, in the order Build writes them.
            if (content.Count < 3 || content[0] != "[Match]" || !content[1].StartsWith("Name=") || content[2] != "[Network]")
                return null;

            var lines = content.Skip(3).ToList();

            // Any line other than the fixed values WrittenByBos lists, or an Address=, Gateway= or
            // DNS= line, makes the text unrecognized.
            if (!lines.All(WrittenByBos))
                return null;
            // Build writes each of these keys at most once, so a repeated key means the text is
            // rejected.
            foreach (var key in new[] { "LinkLocalAddressing=", "IPv4LLStartAddress=", "DHCP=", "IPv6AcceptRA=" })
            {
                if (lines.Count(line => line.StartsWith(key)) > 1)
                    return null;
            }

            // DHCPEnabled starts false, so a file with no DHCP= line reads as static.
            var settings = new NetworkAdapterSettings() { DHCPEnabled = false };

            Parse(content, settings);
            //Just assume Ipv4 should be link local as well, since we got here the Ipv4 might be the only one that outputs to systemd
            settings.IPv4LinkLocal = true;
            // Rejects the two mixed states: DHCP on together with a static IPv4 address, or DHCP
            // off with no IPv4 address at all.
            if (settings.DHCPEnabled == !string.IsNullOrEmpty(settings.ServerIP))
                return null;

            // The returned text is rebuilt from the parsed settings, so the LinkLocalAddressing,
            // IPv6AcceptRA and marker lines are regenerated rather than copied from the input.
            var standardized = Build(settings);

            return Values(content).SequenceEqual(Values(standardized.Split('\n', StringSplitOptions.None))) ? standardized : null;
        }

        /// <summary>
        /// LinkLocalAddressing=ipv6 and =no are not accepted. This matches Standardize forcing
        /// IPv4LinkLocal to true, after which Build can emit only yes or ipv4.
        /// </summary>
        static bool WrittenByBos(string line)
        {
            switch (line)
            {
                case "LinkLocalAddressing=yes":
                case "LinkLocalAddressing=ipv4":
                case "DHCP=ipv4":
                case "DHCP=no":
                case "IPv6AcceptRA=yes":
                case "IPv6AcceptRA=no":
                case "IPv4LLStartAddress=" + FallbackAddress: // fallback marker
                    return true;
            }
            return line.StartsWith("Address=") || line.StartsWith("Gateway=") || line.StartsWith("DNS=");
        }

        /// <summary>
        /// Empty values such as a bare DNS= are ignored on both sides. Ordinal sorting makes the
        /// comparison independent of line order and culture.
        /// </summary>
        static IEnumerable<string> Values(IEnumerable<string> lines) => lines
            .Where(line => line.StartsWith("Name=") || line.StartsWith("Address=") || line.StartsWith("Gateway=") || line.StartsWith("DNS="))
            .Where(line => !line.EndsWith('='))
            .Order(StringComparer.Ordinal);

        // Parses `systemctl --version` output and answers whether the
        // systemd version is 248 or later.
        public static bool LinkLocalWaitsForDhcp(string systemctlVersion)
        {
            // The text is split only on spaces, and only the first two tokens matter. The first
            // must be exactly systemd and the second a whole number, so empty input or any other
            // shape returns false.
            var parts = systemctlVersion.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2
                && parts[0] == "systemd"
                && int.TryParse(parts[1], out int major)
                && major >= 248;
        }
    }
}
