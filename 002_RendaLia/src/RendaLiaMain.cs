using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RendaLia.Cloud;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Database.Logs;
using RendaLia.Helpers;
using RendaLia.Helpers.Updates;
using RendaLia.Http;
using RendaLia.OS;
using RendaLia.Web.Services.Blocklist;
using RendaLia.Web.Services.Server.Interfaces;

namespace RendaLia;

/// <summary>
/// The server core: loads the building's configuration and the logs, starts the cloud, OS and
/// update parts, and answers the rest of the program as <see cref="IServer"/>.
/// </summary>
public class RendaLiaMain : IServer, IServerContext, IHostedService
{
    /// <summary>
    /// The licence of this server; unlicensed until the cloud registers it.
    /// </summary>
    public static ServerLicense ServerLicense { get; } = new();

    private readonly IDbContextFactory<ConfigurationContext> _dbContextFactory;
    private readonly NodeService _nodeService;
    private readonly IValueService _valueService;
    private readonly INodeObjectWriteService _nodeObjectWriteService;
    private readonly IBlocklistService _blocklistService;
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SpeedTestState _speedTestState = new();
    private Log _log;
    private OSLinux _os;
    private UpdatesHandler _updatesHandler;
    private StartupInfo _startupInfo;
    private bool _running;

    /// <summary>
    /// For the Windows service wrapper, which starts the whole host through <see cref="Load"/>.
    /// </summary>
    public RendaLiaMain()
    {
    }

    public RendaLiaMain(HardwareInfo hardwareInfo, IDbContextFactory<ConfigurationContext> dbContextFactory, NodeService nodeService,
        IValueService valueService, INodeObjectWriteService nodeObjectWriteService, IBlocklistService blocklistService)
    {
        HardwareInfo = hardwareInfo;
        _dbContextFactory = dbContextFactory;
        _nodeService = nodeService;
        _valueService = valueService;
        _nodeObjectWriteService = nodeObjectWriteService;
        _blocklistService = blocklistService;
    }

    public WebService WebService { get; } = new();
    public NodeHost Configuration { get; private set; }
    public bool ConfigurationLoading { get; private set; } = true;
    public HardwareInfo HardwareInfo { get; set; }
    public License2 License => ServerLicense.License;
    public ICloud Cloud { get; private set; }
    public IOS OS => _os;
    public Task StartedTask => _started.Task;
    public bool IsAutoSpeedTestEnabled => _speedTestState.IsAutoEnabled;

    public event Action<bool> OnAutoSpeedTestChanged
    {
        add => _speedTestState.OnAutoEnabledChanged += value;
        remove => _speedTestState.OnAutoEnabledChanged -= value;
    }

    public string ServerName => Environment.MachineName;
    public int LicenseId => License.ID;
    public string ControllerSerial => License.MachineID;
    public string ControllerType => HardwareInfo?.HardwareType.ToString();

    #region Start and stop

    /// <summary>
    /// Starts the host the way <see cref="Program.Main"/> does, for the Windows service wrapper.
    /// </summary>
    public void Load()
    {
        Program.SetSystemCulture();
        Program.BuildWebAppAsync([]).GetAwaiter().GetResult();
        Program.WebApp.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Stops the host that <see cref="Load"/> started.
    /// </summary>
    public void Close()
    {
        Program.WebApp?.StopAsync().GetAwaiter().GetResult();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        RendaLiaInstance.Server = this;
        ConfigurationLoading = true;
        _running = true;

        _log = new Log();
        await _log.EnsureCreatedAsync(cancellationToken);
        await LoadConfigurationAsync(cancellationToken);
        await _blocklistService.ReloadAsync(cancellationToken);
        ConfigurationLoading = false;

        var cloud = new CloudClient();
        Cloud = cloud;
        _ = ServerLicense.RegisterAsync(cloud);

        if (OperatingSystem.IsLinux())
        {
            _os = new OSLinux();
            _os.Start();
        }

        _updatesHandler = new UpdatesHandler();
        _ = _updatesHandler.StartAsync();

        _startupInfo = new StartupInfo(GetAppDataDir());
        if (_startupInfo.CheckIncorrectShutdown())
        {
            LogDeviceMessage(MessageType.Warning, "RendaLia", "Server", "The server was not shut down correctly.");
        }
        _startupInfo.WriteStarted();
        LogDeviceMessage(MessageType.Information, "RendaLia", "Server", "Server started.");
        _started.TrySetResult();
    }

    public Task StopAsync() => StopAsync(CancellationToken.None);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_running)
        {
            return;
        }
        _running = false;

        _updatesHandler?.Stop();
        if (_os != null)
        {
            await _os.StopAsync();
        }
        await StopConfigurationAsync();
        LogDeviceMessage(MessageType.Information, "RendaLia", "Server", "Server stopped.");
        _startupInfo?.WriteStopped();
        await _log.FlushAsync(CancellationToken.None);
        _log.DisconnectDatabase();
    }

    #endregion Start and stop

    #region Configuration

    /// <summary>
    /// Brings the database's schema up to date, then loads the tree (a new one on an empty database).
    /// </summary>
    private async Task LoadConfigurationAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Program.BuildingDir);
        await using (var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            await db.Database.MigrateAsync(cancellationToken);
        }
        // The value writer runs before the load, as a first start's import of an old
        // configuration file writes its values.
        _valueService.StartWriter();
        Configuration = await _nodeService.LoadNodesAsync(this, cancellationToken);
        await _nodeService.InitConfigurationAsync(this, Configuration);
        _nodeObjectWriteService.StartWriter();
        // A node value that reports a change from now on is queued for the value writer.
        foreach (var host in Configuration.GetNodeWithDescendants().Where(x => x.NodeObject != null))
        {
            host.NodeObject.NodeValueChanged += (_, name, _) => _valueService.WriteValue(host, name);
        }
    }

    /// <summary>
    /// Unloads the building: pending writes are saved, the writers and nodes stopped.
    /// </summary>
    public async Task StopConfigurationAsync()
    {
        if (Configuration == null)
        {
            return;
        }
        ConfigurationLoading = true;
        await _valueService.StopWriterAsync();
        await _nodeObjectWriteService.StopWriterAsync();
        await Configuration.NodeStopAsync();
        Configuration = null;
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Loads the building again, creating a new one when the directory is empty.
    /// </summary>
    public async Task StartConfigurationAsync()
    {
        ConfigurationLoading = true;
        await LoadConfigurationAsync(CancellationToken.None);
        ConfigurationLoading = false;
    }

    public Task ClearConfigurationDirectoryAsync(CancellationToken ct)
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Program.BuildingDir))
        {
            Directory.Delete(Program.BuildingDir, true);
        }
        Directory.CreateDirectory(Program.BuildingDir);
        return Task.CompletedTask;
    }

    public Task UploadConfigurationAsync(NodeHost configuration, CancellationToken ct)
        => _nodeService.UploadConfigurationAsync(configuration, ct);

    /// <summary>
    /// Empties what a backup restores (the building and the Docker data) before it is extracted.
    /// </summary>
    public async Task CleanUpServerDirectoryForRestoreAsync(CancellationToken ct)
    {
        await ClearConfigurationDirectoryAsync(ct);
        if (Directory.Exists(Program.DockerDir))
        {
            Directory.Delete(Program.DockerDir, true);
        }
    }

    #endregion Configuration

    #region Logging

    public void Console(string text) => OutputHelper.Console(text);

    public void Debug(string text) => OutputHelper.Debug(text);

    public void LogDeviceMessage(MessageType type, string source, string device, string message, Exception ex = null)
    {
        string text = ex == null ? message : $"{message}: {ex.Message}";
        OutputHelper.Console($"{source} {device}: {text}", type.ToString().ToUpperInvariant());
        _log?.AddItem(new DevicesLog { Device = device, Message = $"{type}: {text}" });
    }

    public void LogDebugMessage(DebugLog log) => _log?.AddItem(log);

    public void LogConfigMessage(AdminLogSourceType type, string user, string message)
        => _log?.AddItem(new AdminLog { SourceType = type, User = user, Message = message });

    #endregion Logging

    public string GetAppDataDir() => Program.AppDataDir;

    public string GetServerDir() => Program.ServerDir;

    public License2 GetLicense() => License;

    public Task RevertToVersionAsync(string version, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            Revert.To411Windows(version);
            return Task.CompletedTask;
        }
        return Revert.To411Async(version, ct);
    }

    /// <summary>
    /// Runs the bundled speed test and records its figures in the devices log; three failures in a
    /// row turn the automatic test off.
    /// </summary>
    public async Task SpeedTestAsync()
    {
        var result = await SpeedTestHelper.TestSpeedInfoAsync(CancellationToken.None);
        if (string.IsNullOrEmpty(result.ErrorMessage))
        {
            _speedTestState.RecordSuccess();
            LogDeviceMessage(MessageType.Information, "RendaLia", "Speed test",
                $"Ping {result.PingMs:0.#} ms, download {result.DownloadSpeedMbps:0.#} Mbit/s, upload {result.UploadSpeedMbps:0.#} Mbit/s");
        }
        else
        {
            _speedTestState.RecordFailure();
            LogDeviceMessage(MessageType.Warning, "RendaLia", "Speed test", result.ErrorMessage);
        }
    }

    /// <summary>
    /// Flips <see cref="GlobalFlags.PreventMessaging"/> and returns whether messaging is now on.
    /// </summary>
    public bool ToggleMessaging()
    {
        GlobalFlags.PreventMessaging = !GlobalFlags.PreventMessaging;
        return !GlobalFlags.PreventMessaging;
    }
}
