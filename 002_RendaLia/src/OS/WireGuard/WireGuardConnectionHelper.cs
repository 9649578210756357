namespace RendaLia.OS.WireGuard;

using OS = BOSCommon.Helpers.Hardware.OS;

/// <summary>
/// Reads whether the tunnel is connected from the handshake times `wg show` reports; shared by the Windows and
/// Linux tunnels.
/// </summary>
internal static class WireGuardConnectionHelper
{
    /// <summary>
    /// True when the peer with the expected key completed a handshake no longer than maximumHandshakeAge ago.
    /// </summary>
    public static async Task<bool> IsConnectedAsync(string wgExePath, string interfaceName, string expectedServerPublicKey, DateTimeOffset currentTime, TimeSpan maximumHandshakeAge)
    {
        string output = await OS.StartProcessAndReadOutputAsync(wgExePath, $"show {interfaceName} latest-handshakes");
        return IsConnected(output, expectedServerPublicKey, currentTime, maximumHandshakeAge);
    }

    /// <summary>
    /// Parses `wg show &lt;interface&gt; latest-handshakes`: one line per peer, its public key and the Unix time of
    /// its latest handshake, 0 when there was none.
    /// </summary>
    internal static bool IsConnected(string latestHandshakes, string expectedServerPublicKey, DateTimeOffset currentTime, TimeSpan maximumHandshakeAge)
    {
        foreach (string line in (latestHandshakes ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !string.Equals(parts[0], expectedServerPublicKey?.Trim(), StringComparison.Ordinal))
            {
                continue;
            }

            return long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)
                   && seconds > 0
                   && currentTime - DateTimeOffset.FromUnixTimeSeconds(seconds) <= maximumHandshakeAge;
        }

        return false;
    }
}
