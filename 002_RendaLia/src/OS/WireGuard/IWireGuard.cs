/*
 * Contract for running a WireGuard tunnel: install, ensure keys, apply peer settings, bring the
 * interface up, check handshake freshness, change port, disable.
 */
namespace RendaLia.OS.WireGuard;

internal interface IWireGuard
{
    string PublicKey { get; }
    bool IsInstalled();
    Task InstallAsync();
    Task<bool> EnsureKeysAsync();
    Task ApplyConfigAsync(BOSCloud.Data.WireGuardPeerSettingsResponse requiredPeerSettings);
    Task<bool> EnsureInterfaceUpAsync();
    Task<bool> IsConnectedAsync(string expectedServerPublicKey, DateTimeOffset currentTime, TimeSpan maximumHandshakeAge);
    Task ChangeListenPortAsync();
    Task DisableAsync();
}
