namespace BOSCommon.Services.Network;

/// <summary>
/// The operating system's network configuration part (NetworkHelperLinux on Linux). Nothing is
/// called through the interface itself; it marks the implementation.
/// </summary>
public interface INetworkHelper
{
}
