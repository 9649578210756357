/*
 * Describes the running server that the rest of the program reaches through
 * RendaLiaInstance.Server; StatusLights, for one, reads ConfigurationLoading every half second and
 * keeps the red LED lit while it is true or no server is set.
 */
using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;

namespace BOSCommon.Interfaces;

/// <summary>
/// The running server as the rest of the program sees it.
/// </summary>
public interface IServer
{
    NodeHost Configuration { get; }
    bool ConfigurationLoading { get; }
    HardwareInfo HardwareInfo { get; }
    License2 License { get; }
    ICloud Cloud { get; }
    /// <summary>
    /// Typed as the IOS interface, not the static OS helper class in BOSCommon.Helpers.Hardware,
    /// whose name it shares.
    /// </summary>
    IOS OS { get; }
    Task StartedTask { get; }
    bool IsAutoSpeedTestEnabled { get; }
    event Action<bool> OnAutoSpeedTestChanged;

    void Console(string text);
    void Debug(string text);
    string GetAppDataDir();
    string GetServerDir();
    License2 GetLicense();
    void LogDeviceMessage(MessageType type, string source, string device, string message, Exception ex = null);
    void LogDebugMessage(DebugLog log);
    void LogConfigMessage(AdminLogSourceType type, string user, string message);

    Task StopAsync();
    Task StopConfigurationAsync();
    Task StartConfigurationAsync();
    Task ClearConfigurationDirectoryAsync(CancellationToken ct);
    Task UploadConfigurationAsync(NodeHost configuration, CancellationToken ct);
    Task CleanUpServerDirectoryForRestoreAsync(CancellationToken ct);
    Task RevertToVersionAsync(string version, CancellationToken ct);
    Task SpeedTestAsync();
}
