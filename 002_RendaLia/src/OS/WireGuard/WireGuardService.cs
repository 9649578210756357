/*
 * Runs a WireGuard remote-access tunnel in the background for as long as the server license
 * enables it. ExecuteAsync picks the Linux or Windows implementation, waits for the license flag,
 * installs the software and keys if needed, trusts a fallback peer address, and then hands control
 * to RunAsync's one-minute loop. Each tick may pull peer settings from the cloud, then refreshes
 * the handshake-based connection status, and changes the listen port when a configured tunnel
 * stays disconnected. The server public key, the connected flag and the trusted peer networks are
 * kept in fields, and all of them are cleared when the license is withdrawn or the service stops.
 */
using BOSCloud.Data;
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;
using RendaLia.Helpers;
using RendaLia.Web.Services.TrustedNetworks;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;

namespace RendaLia.OS.WireGuard;

/// <summary>
/// Backs IWireGuardConnectionStatus; IsConnected stays false whenever no server public key has been
/// received.
/// </summary>
internal sealed class WireGuardService : BackgroundService, IWireGuardConnectionStatus
{
    /// <summary>
    /// Also the lower bound for the interval the cloud returns; see ResolveApiCallInterval.
    /// </summary>
    private static readonly TimeSpan _defaultApiCallInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan _maintenanceInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A peer whose last handshake is older than this is reported as disconnected.
    /// </summary>
    private static readonly TimeSpan _maximumHandshakeAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A tunnel that has a server key but stays disconnected this long gets a new listen port.
    /// </summary>
    private static readonly TimeSpan _listenPortChangeInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Used only while no server key is known yet and the failure was at network level; jittered to
    /// between four and six minutes.
    /// </summary>
    private static readonly TimeSpan _firstSyncRetryInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A single-host network, trusted before the first successful sync and kept while AllowedIps
    /// cannot be parsed.
    /// </summary>
    private static readonly IPNetwork _fallbackPeerNetwork = new(IPAddress.Parse("100.80.0.1"), 32);
    /// <summary>
    /// Starts at zero; each license change releases it once, and the waiting loop re-checks the
    /// license after every release.
    /// </summary>
    private readonly SemaphoreSlim _licenseChangedSignal;
    /// <summary>
    /// Collects the networks trusted by every sync so that DistrustRemotePeer can undo all of them.
    /// </summary>
    private readonly List<IPNetwork> _trustedPeerNetworks = new();
    private HardwareInfo _hardwareInfo;
    private ITrustedNetworkService _trustedNetworkService;
    private string _serverPublicKey;
    private bool _isConnected;
    /// <summary>
    /// Last error messages; a failure that repeats with the same message is logged only once, until
    /// a success or a re-enable resets it.
    /// </summary>
    private string _lastSyncError;
    private string _lastListenPortChangeError;

    public WireGuardService(HardwareInfo hardwareInfo, ITrustedNetworkService trustedNetworkService)
    {
        _hardwareInfo = hardwareInfo;
        _trustedNetworkService = trustedNetworkService;
        _licenseChangedSignal = new SemaphoreSlim(0);
    }

    public bool IsConnected => Volatile.Read(in _isConnected);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            IWireGuard wireGuard;

            if (OperatingSystem.IsLinux()) {
                wireGuard = new WireGuardLinux(_hardwareInfo);
            }
            else if (OperatingSystem.IsWindows()) {
                // Returns without throwing, so the finally block still clears the key, status and
                // trust.
                if (!HasAdministratorPrivileges()) {
                    LogMessage(MessageType.Error, "Remote access is unavailable because RendaLia is not running with administrator privileges.");
                    return;
                }

                wireGuard = new WireGuardWindows();
            }
            else {
                throw new PlatformNotSupportedException("Remote access is supported only on Windows and Linux.");
            }

            // An existing installation is disabled before waiting, so a tunnel is not left up
            // while the license disallows it.
            if (!ShouldRunWireGuard()) {
                if (wireGuard.IsInstalled()) {
                    await TryDisableWireGuardAsync(wireGuard, stoppingToken);
                }

                await WaitUntilWireGuardShouldRunAsync(stoppingToken);
            }

            if (!wireGuard.IsInstalled()) {
                LogMessage(MessageType.Information, "Installing the remote access software.");

                await wireGuard.InstallAsync();

                // Re-checked because InstallAsync reports no result of its own.
                if (wireGuard.IsInstalled()) {
                    LogMessage(MessageType.Information, "The remote access software was installed successfully.");
                }
                else {
                    LogMessage(MessageType.Error, "Failed to install the remote access software.");
                    return;
                }
            }

            // Keys must exist before syncing, because SyncConfigurationAsync sends the public key.
            if (!await wireGuard.EnsureKeysAsync()) {
                LogMessage(MessageType.Error, "Failed to prepare the remote access credentials.");
                return;
            }

            _trustedNetworkService.Trust(_fallbackPeerNetwork);

            await RunAsync(wireGuard, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // ignore
        }
        catch (Exception ex) {
            // Any other failure ends the service without a retry.
            LogMessage(MessageType.Error, "An error occurred while initializing remote access.", ex);
        }
        finally {
            // Runs on every exit path, including the early returns above.
            Volatile.Write(ref _serverPublicKey, null);
            SetConnected(false);
            DistrustRemotePeer();
        }
    }

    private async Task RunAsync(IWireGuard wireGuard, CancellationToken stoppingToken) {
        // MinValue makes the first iteration sync at once.
        DateTimeOffset nextApiCallAt = DateTimeOffset.MinValue;
        // No port change is attempted within the first fifteen minutes.
        DateTimeOffset nextListenPortChangeAt = DateTimeOffset.UtcNow.Add(_listenPortChangeInterval);

        using var maintenanceTimer = new PeriodicTimer(_maintenanceInterval);
        while (true) {
            // The license is re-checked on every tick, so losing it tears the tunnel down within
            // about a minute.
            if (!ShouldRunWireGuard()) {
                // Clear the key, connection state and peer trust before disabling, so IsConnected
                // reads false while the tunnel is being torn down.
                Volatile.Write(ref _serverPublicKey, null);
                SetConnected(false);
                DistrustRemotePeer();

                await TryDisableWireGuardAsync(wireGuard, stoppingToken);
                await WaitUntilWireGuardShouldRunAsync(stoppingToken);

                // After re-enabling, trust the fallback address, sync immediately and restart the
                // port-change countdown and error de-duplication as if freshly started.
                _trustedNetworkService.Trust(_fallbackPeerNetwork);
                nextApiCallAt = DateTimeOffset.MinValue;
                nextListenPortChangeAt = DateTimeOffset.UtcNow.Add(_listenPortChangeInterval);
                _lastSyncError = null;
                _lastListenPortChangeError = null;
            }

            DateTimeOffset currentTime = DateTimeOffset.UtcNow;
            if (currentTime >= nextApiCallAt) {
                TimeSpan interval = await SyncConfigurationAsync(wireGuard, stoppingToken);
                nextApiCallAt = DateTimeOffset.UtcNow.Add(interval);
            }

            // Re-read because the sync may have taken a while.
            currentTime = DateTimeOffset.UtcNow;
            await RefreshConnectionStatusAsync(wireGuard, currentTime);

            // Being connected, or having no server key, restarts the countdown. For example, if
            // the last connected tick is at 10:00, the countdown is set to 10:15 and the first
            // port change happens on the tick at or after 10:15.
            if (IsConnected || string.IsNullOrWhiteSpace(Volatile.Read(in _serverPublicKey))) {
                nextListenPortChangeAt = currentTime.Add(_listenPortChangeInterval);
                _lastListenPortChangeError = null;
            }
            else if (currentTime >= nextListenPortChangeAt) {
                // The next deadline is set before the call, so a failing change is retried only
                // after another full interval.
                nextListenPortChangeAt = currentTime.Add(_listenPortChangeInterval);
                await ChangeListenPortAsync(wireGuard);
            }

            // Cancelling the token raises OperationCanceledException, which ExecuteAsync handles.
            if (!await maintenanceTimer.WaitForNextTickAsync(stoppingToken)) {
                break;
            }
        }
    }

    /// <summary>
    /// Returns the delay until the next sync: the cloud's interval (at least one hour) on success,
    /// and one hour on failure, except for early network failures.
    /// </summary>
    internal async Task<TimeSpan> SyncConfigurationAsync(IWireGuard wireGuard, CancellationToken stoppingToken) {
        TimeSpan nextInterval = _defaultApiCallInterval;

        try {
            // Thrown so that a missing key goes through the same logging and retry handling as any
            // other failure.
            if (string.IsNullOrEmpty(wireGuard.PublicKey)) {
                throw new InvalidOperationException("The remote access public key is not available.");
            }

            WireGuardPeerSettingsResponse response = await Instance.RendaLiaInstance.Server.Cloud.GetWireGuardPeerSettingsAsync(wireGuard.PublicKey);

            await wireGuard.ApplyConfigAsync(response);
            // The key is stored only after the configuration has been applied; if applying throws,
            // the previous key stays in place.
            Volatile.Write(ref _serverPublicKey, response.ServerPublicKey);
            nextInterval = ResolveApiCallInterval(response.ApiCallIntervalSeconds);
            TrustRemotePeer(response.AllowedIps);

            // A failure to bring the interface up is logged on every sync and does not count as a
            // sync error.
            if (!await wireGuard.EnsureInterfaceUpAsync()) {
                LogMessage(MessageType.Error, "Failed to start the remote access connection.");
            }

            _lastSyncError = null;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // TaskCanceledException derives from OperationCanceledException, so only cancellations
            // that do not come from stopping reach the handler below.
            throw;
        }
        catch (Exception ex) {
            if (ex.Message != _lastSyncError) {
                LogMessage(MessageType.Error, "Failed to synchronize the remote access configuration.", ex);
            }

            _lastSyncError = ex.Message;

            // A HttpRequestException with no status code means no HTTP response was received. For
            // example, if NextDouble returns 0.5, the multiplier is 0.8 + 0.2 = 1.0 and the retry
            // comes after five minutes; the range is four to just under six minutes.
            if (ex is (HttpRequestException { StatusCode: null }
                or TaskCanceledException)
                && string.IsNullOrWhiteSpace(Volatile.Read(in _serverPublicKey))) {
                nextInterval = _firstSyncRetryInterval * (0.8 + 0.4 * Random.Shared.NextDouble());
            }
        }

        return nextInterval;
    }

    private void TrustRemotePeer(string allowedIps) {
        var networks = new List<IPNetwork>();
        ReadOnlySpan<string> parts = allowedIps.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (string part in parts) {
            if (IPNetwork.TryParse(part, out IPNetwork network)) {
                networks.Add(network);
            }
        }

        if (networks.Count == 0) {
            LogMessage(MessageType.Error, $"The remote access peer addresses could not be determined from '{allowedIps}'. The fallback address stays trusted.");
            return;
        }

        // The fallback address is distrusted only once at least one parsed network exists, so the
        // peer never loses trust because of an unparsable AllowedIps value. Networks trusted by
        // earlier syncs are not distrusted here, only when the tunnel is disabled.
        _trustedNetworkService.Distrust(_fallbackPeerNetwork);
        foreach (IPNetwork network in networks) {
            _trustedNetworkService.Trust(network);
            // Trust is called on every sync, but IsSameNetwork keeps the list free of duplicates.
            if (!_trustedPeerNetworks.Exists(trusted => TrustedNetworkService.IsSameNetwork(trusted, network))) {
                _trustedPeerNetworks.Add(network);
            }
        }
    }

    private void DistrustRemotePeer() {
        _trustedNetworkService.Distrust(_fallbackPeerNetwork);
        // The list is cleared so that the next enable starts with no peer networks.
        foreach (IPNetwork network in _trustedPeerNetworks) {
            _trustedNetworkService.Distrust(network);
        }

        _trustedPeerNetworks.Clear();
    }

    private async Task RefreshConnectionStatusAsync(IWireGuard wireGuard, DateTimeOffset currentTime) {
        string serverPublicKey = Volatile.Read(ref _serverPublicKey);

        // Without a server key there is no peer to check, so the status is disconnected.
        if (string.IsNullOrWhiteSpace(serverPublicKey)) {
            SetConnected(false);
            return;
        }

        bool isConnected;
        try {
            isConnected = await wireGuard.IsConnectedAsync(serverPublicKey, currentTime, _maximumHandshakeAge);
        }
        catch (Exception) {
            // A failing status check counts as disconnected and is not logged.
            isConnected = false;
        }

        // Logs only transitions, not every tick.
        if (isConnected != IsConnected) {
            LogMessage(MessageType.Information, isConnected
                ? "The remote access connection was established."
                : "The remote access connection was lost.");
        }

        SetConnected(isConnected);
    }

    private async Task ChangeListenPortAsync(IWireGuard wireGuard) {
        try {
            await wireGuard.ChangeListenPortAsync();
            _lastListenPortChangeError = null;
        }
        catch (Exception ex) {
            if (ex.Message != _lastListenPortChangeError) {
                LogMessage(MessageType.Error, "Failed to change the local port of the remote access connection.", ex);
            }

            _lastListenPortChangeError = ex.Message;
        }
    }

    private void SetConnected(bool isConnected)
        => Volatile.Write(ref _isConnected, isConnected);

    private static Task<bool> TryDisableWireGuardAsync(IWireGuard wireGuard, CancellationToken stoppingToken)
        => TryDisableWireGuardAsync(wireGuard, _maintenanceInterval, stoppingToken);

    /// <summary>
    /// Makes two attempts with retryDelay between them; cancellation during the delay propagates as
    /// an exception.
    /// </summary>
    internal static async Task<bool> TryDisableWireGuardAsync(IWireGuard wireGuard, TimeSpan retryDelay, CancellationToken stoppingToken) {
        try {
            await wireGuard.DisableAsync();
            return true;
        }
        catch (Exception ex) {
            LogMessage(MessageType.Error, "Failed to disable remote access. Retrying once in one minute.", ex);
        }

        await Task.Delay(retryDelay, stoppingToken);

        try {
            await wireGuard.DisableAsync();
            return true;
        }
        catch (Exception ex) {
            LogMessage(MessageType.Error, "Remote access could not be disabled after two attempts. The connection may still be active and requires manual intervention.", ex);
            return false;
        }
    }

    private async Task WaitUntilWireGuardShouldRunAsync(CancellationToken stoppingToken) {
        ServerLicense serverLicense = RendaLiaMain.ServerLicense;
        // Subscribing before the first check, together with the semaphore's count, means a change
        // raised before WaitAsync is not lost. Leftover releases only cause one extra re-check.
        serverLicense.OnLicenseChanged += OnLicenseChanged;

        try {
            while (!ShouldRunWireGuard()) {
                await _licenseChangedSignal.WaitAsync(stoppingToken);
            }
        }
        finally {
            serverLicense.OnLicenseChanged -= OnLicenseChanged;
        }
    }

    private void OnLicenseChanged()
        => _licenseChangedSignal.Release();

    /// <summary>
    /// A missing license counts as disabled.
    /// </summary>
    private static bool ShouldRunWireGuard()
        => Instance.RendaLiaInstance.Server.GetLicense()?.RaHubWireGuardEnabled == true;

    /// <summary>
    /// For example, 600 seconds becomes one hour, while 7200 seconds stays two hours; zero or
    /// negative values also become one hour.
    /// </summary>
    private static TimeSpan ResolveApiCallInterval(int intervalSeconds) {
        TimeSpan interval = TimeSpan.FromSeconds(intervalSeconds);

        if (interval < _defaultApiCallInterval) {
            return _defaultApiCallInterval;
        }

        return interval;
    }

    private static bool HasAdministratorPrivileges() {
        if (OperatingSystem.IsWindows()) {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Called only on Windows; any other platform reports no privileges.
        return false;
    }

    /// <summary>
    /// Every message is logged under the fixed source "RendaLia" and the category "Remote Access".
    /// </summary>
    private static void LogMessage(MessageType messageType, string message, Exception ex = null)
        => Instance.RendaLiaInstance.Server.LogDeviceMessage(messageType, "RendaLia", "Remote Access", message, ex);
}
