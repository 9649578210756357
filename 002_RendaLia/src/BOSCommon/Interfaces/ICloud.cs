using BOSCloud.Data;

namespace BOSCommon.Interfaces;

/// <summary>
/// The maker's cloud, as the server calls it.
/// </summary>
public interface ICloud
{
    Task<string?> GetWireGuardWindowsInstallUrlAsync(string architecture);
    Task<WireGuardPeerSettingsResponse> GetWireGuardPeerSettingsAsync(string wireguardPublicKey);
    Task<UpdateData> GetUpdatesSemanticVersion(string type);
}
