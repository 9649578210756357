/*
 * Gives tests a server object and a configuration database to work on the node tree without the
 * real host. TestServer answers from its own folder, records reverts and debug and configuration
 * log calls in lists, and throws NotSupportedException for the start, stop and upload calls.
 * ConfigurationTreeTestBase builds a SQLite database in its own temporary folder. Its
 * InitializeAsync migrates the database, creates the default structure and starts the value
 * writer, and DisposeAsync stops the writer before deleting the folder.
 */
using BOSCommon.Data;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using Microsoft.EntityFrameworkCore;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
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
    /// <summary>
    /// The license comes from static RendaLiaMain state, shared with everything else in the
    /// process.
    /// </summary>
    public License2 License => RendaLiaMain.ServerLicense.License;
    public ICloud Cloud { get; set; }
    /// <summary>
    /// RevertToVersionAsync adds the version here, and LogConfigMessage adds the type and message
    /// but drops the user.
    /// </summary>
    public List<string> Reverts { get; } = new();
    public List<DebugLog> DebugLogs { get; } = new();
    public List<(AdminLogSourceType Type, string Message)> ConfigLog { get; } = new();
    public string ServerName => "Test";
    public int LicenseId => License.ID;
    public string ControllerSerial => License.MachineID;
    public string ControllerType => "";
    /// <summary>
    /// The assignment yields the new PreventMessaging value, and its negation says whether
    /// messaging is on: false becomes true, and false is returned.
    /// </summary>
    public bool ToggleMessaging() => !(GlobalFlags.PreventMessaging = !GlobalFlags.PreventMessaging);
    public License2 GetLicense() => License;
    public Task RevertToVersionAsync(string version, CancellationToken ct) { Reverts.Add(version); return Task.CompletedTask; }
    public void LogDebugMessage(DebugLog log) => DebugLogs.Add(log);
    public void LogConfigMessage(AdminLogSourceType type, string user, string message) => ConfigLog.Add((type, message));
    /// <summary>
    /// The app data and server directories are the same folder.
    /// </summary>
    public string GetAppDataDir() => appDataDir;
    public string GetServerDir() => appDataDir;
    public void Console(string text) { }
    public void Debug(string text) { }
    public IOS OS => throw new NotSupportedException();
    public Task StartedTask => Task.CompletedTask;
    public bool IsAutoSpeedTestEnabled => false;
    /// <summary>
    /// The accessors are empty, so handlers are dropped and the event is never raised.
    /// </summary>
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

/// <summary>
/// The default configuration tree in a database in the test's own folder, with its value writer
/// running, and a <see cref="TestServer"/> on that folder.
/// </summary>
public abstract class ConfigurationTreeTestBase : IAsyncLifetime
{
    /// <summary>
    /// With Pooling=False no connection stays open after a context is disposed, so the folder can
    /// be deleted.
    /// </summary>
    private sealed class Factory(string path) : IDbContextFactory<ConfigurationContext>
    {
        public ConfigurationContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<ConfigurationContext>().UseSqlite($"Data Source={path};Pooling=False").Options);
    }

    protected readonly string _dir = Directory.CreateTempSubdirectory("rendalia-tree-").FullName;
    protected readonly IDbContextFactory<ConfigurationContext> _factory;
    protected readonly ValueService _values;
    protected readonly NodeService _nodes;
    protected readonly TestServer _server;

    protected ConfigurationTreeTestBase()
    {
        // The value service is built before the node service, which takes it.
        _factory = new Factory(Path.Combine(_dir, ConfigurationContext.FileName));
        _values = new ValueService(_factory);
        _nodes = new NodeService(_factory, _values);
        _server = new TestServer(_dir);
    }

    public virtual async Task InitializeAsync()
    {
        // The first-start path of LoadNodesAsync without its folder clean-up under the real data folder.
        await using (var db = _factory.CreateDbContext()) await db.Database.MigrateAsync();
        await _nodes.CreateNewConfigurationStructureAsync(CancellationToken.None);
        // The writer starts after the structure exists; DisposeAsync stops it before deleting the
        // folder, so no write lands in a removed file.
        _values.StartWriter();
    }

    public async Task DisposeAsync()
    {
        await _values.StopWriterAsync();
        Directory.Delete(_dir, true);
    }
}
