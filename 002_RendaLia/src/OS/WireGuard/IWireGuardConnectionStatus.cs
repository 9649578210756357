namespace RendaLia.OS.WireGuard;

/// <summary>
/// Exposes whether the WireGuard tunnel is currently connected.
/// </summary>
public interface IWireGuardConnectionStatus
{
    /// <summary>
    /// Indicates whether the tunnel should currently be treated as connected.
    /// </summary>
    /// <value>
    /// <c>true</c> if the tunnel is considered connected; otherwise <c>false</c>.
    /// </value>
    bool IsConnected { get; }
}
