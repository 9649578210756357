using BOSCommon.Data;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using RendaLia.Web.Services.Server.Interfaces;

namespace RendaLia.Tests;

/// <summary>
/// A server holding a configuration and a data folder of the test's own, unlicensed like
/// RendaLiaMain; it records reverts, debug and configuration logs instead of running them.
/// </summary>
public sealed class TestServer(string appDataDir) : IServer, IServerContext
{
    public NodeHost Configuration { get; set; }
    public bool ConfigurationLoading { get; set; }
    public HardwareInfo HardwareInfo { get; set; } = new();
    public License2 License => RendaLiaMain.ServerLicense.License;
    public ICloud Cloud { get; set; }
    public List<string> Reverts { get; } = new();
    public List<DebugLog> DebugLogs { get; } = new();
    public List<(AdminLogSourceType Type, string Message)> ConfigLog { get; } = new();
    public string ServerName => "Test";
    public int LicenseId => License.ID;
    public string ControllerSerial => License.MachineID;
    public string ControllerType => "";
    public bool ToggleMessaging() => !(GlobalFlags.PreventMessaging = !GlobalFlags.PreventMessaging);
    public License2 GetLicense() => License;
    public Task RevertToVersionAsync(string version, CancellationToken ct) { Reverts.Add(version); return Task.CompletedTask; }
    public void LogDebugMessage(DebugLog log) => DebugLogs.Add(log);
    public void LogConfigMessage(AdminLogSourceType type, string user, string message) => ConfigLog.Add((type, message));
    public string GetAppDataDir() => appDataDir;
    public string GetServerDir() => appDataDir;
    public void Console(string text) { }
    public void Debug(string text) { }
    public IOS OS => throw new NotSupportedException();
    public Task StartedTask => Task.CompletedTask;
    public bool IsAutoSpeedTestEnabled => false;
    public event Action<bool> OnAutoSpeedTestChanged { add { } remove { } }
    public void LogDeviceMessage(MessageType type, string source, string device, string message, Exception ex = null) { }
    public Task StopAsync() => throw new NotSupportedException();
    public Task StopConfigurationAsync() => throw new NotSupportedException();
    public Task StartConfigurationAsync() => throw new NotSupportedException();
    public Task ClearConfigurationDirectoryAsync(CancellationToken ct) => throw new NotSupportedException();
    public Task UploadConfigurationAsync(NodeHost configuration, CancellationToken ct) => throw new NotSupportedException();
    public Task CleanUpServerDirectoryForRestoreAsync(CancellationToken ct) => throw new NotSupportedException();
    public Task SpeedTestAsync() => throw new NotSupportedException();
}
