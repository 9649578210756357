/*
 * Manages a WireGuard tunnel named wgbos0 on Windows. It finds wireguard.exe and wg.exe in Program
 * Files or through where.exe, and installs WireGuard from an MSI whose URL comes from the cloud.
 * It keeps a keypair and a tunnel config in a ProgramData folder limited to SYSTEM and
 * administrators, and runs that config as a Windows tunnel service. Service state is read by
 * scanning sc.exe query output, and after each change the code polls up to 20 times at 500 ms
 * intervals. EnsureKeysAsync must load both keys before ApplyConfigAsync, which throws otherwise.
 */
using System.Runtime.Versioning;
using BOSCloud.Data;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RendaLia.OS.WireGuard;

using OS = BOSCommon.Helpers.Hardware.OS;

// Owns the Windows remote access state that norsaVan is allowed to manage.
[SupportedOSPlatform("windows")]
internal sealed class WireGuardWindows : IWireGuard
{
    private const string _interfaceName = "wgbos0";
    private const string _wireGuardExecutableName = "wireguard.exe";
    private const string _wgExecutableName = "wg.exe";
    private const string _managerServiceName = "WireGuardManager";
    /// <summary>
    /// Resolves to WireGuardTunnel$wgbos0, the name every sc.exe query, start and stop here uses.
    /// </summary>
    private const string _tunnelServiceName = $"WireGuardTunnel${_interfaceName}";
    /// <summary>
    /// Under the machine-wide application data folder; it holds the config and both key files, and
    /// RemoveConfigurationAsync deletes it as a whole.
    /// </summary>
    private static readonly string _wireGuardDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORSAVAN", "RendaLia", "WireGuard");
    private static readonly string _configPath = Path.Combine(_wireGuardDir, $"{_interfaceName}.conf");
    private static readonly string _privateKeyPath = Path.Combine(_wireGuardDir, "privatekey");
    private static readonly string _publicKeyPath = Path.Combine(_wireGuardDir, "publickey");
    /// <summary>
    /// Set only by ReadKeysAsync from the key file; GenerateConfig writes it into the config text.
    /// </summary>
    private string _privateKey;

    public string PublicKey { get; private set; }

    public bool IsInstalled()
    {
        // WireGuard counts as installed only when both executables are found and wg.exe's version
        // output mentions "wireguard", compared case-insensitively.
        if (string.IsNullOrEmpty(GetExecutablePath(_wireGuardExecutableName)))
        {
            return false;
        }

        string wgExePath = GetExecutablePath(_wgExecutableName);
        if (string.IsNullOrEmpty(wgExePath))
        {
            return false;
        }

        return OS.StartProcessLines(wgExePath, "--version").Any(line => line.Contains("wireguard", StringComparison.OrdinalIgnoreCase));
    }

    public async Task InstallAsync()
    {
        // norsaVan Cloud determines the installer for the current architecture so
        // norsaVan Server does not hardcode download URLs.
        string installUrl = await GetInstallUrlAsync();
        // The temp directory is created first because File.Create does not create missing folders.
        Directory.CreateDirectory(Program.SystemTempDir);
        string installerPath = Path.Combine(Program.SystemTempDir, GetInstallerFileName(installUrl));

        using HttpClient client = new();
        using HttpResponseMessage response = await client.GetAsync(installUrl);
        // A non-success status throws here, before the installer file is created.
        response.EnsureSuccessStatusCode();
        await using (FileStream fileStream = File.Create(installerPath))
        {
            await response.Content.CopyToAsync(fileStream);
        }

        // /qn runs msiexec with no UI. The manager service that the install may register is
        // removed afterwards.
        await OS.StartProcessAndReadOutputAsync("msiexec.exe", $"/i \"{installerPath}\" /qn DO_NOT_LAUNCH=1");
        await EnsureManagerServiceNotInstalledAsync();
    }

    private static Task<string> GetInstallUrlAsync()
    {
        // Use norsaVan Cloud's latest release metadata instead of maintaining URLs in
        // norsaVan Server and risking that they diverge from the supported releases.
        string architecture = RuntimeInformation.ProcessArchitecture.ToString();
        // The value is the Architecture enum name, such as X64 or Arm64, and is passed to the
        // cloud call as is.
        return Instance.RendaLiaInstance.Server.Cloud.GetWireGuardWindowsInstallUrlAsync(architecture);
    }

    private static string GetInstallerFileName(string downloadUrl)
    {
        // Preserve the name published by the official endpoint instead of
        // hardcoding one architecture's MSI file name.
        string installerFileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
        // A URL whose path ends in "/" gives an empty file name, so the fixed fallback name is
        // used.
        return string.IsNullOrEmpty(installerFileName) ? "wireguard-installer.msi" : installerFileName;
    }

    private static async Task EnsureManagerServiceNotInstalledAsync()
    {
        if (!IsManagerServiceInstalled())
        {
            return;
        }

        LogMessage(MessageType.Information, "The interactive remote access management service was detected.");
        // Throws FileNotFoundException if wireguard.exe cannot be located.
        await OS.StartProcessAndReadOutputAsync(GetWireGuardExePathOrThrow(), "/uninstallmanagerservice");
        LogMessage(MessageType.Information, "The interactive remote access management service was removed.");
    }

    private static bool IsManagerServiceInstalled()
    {
        // Presence is detected by a "SERVICE_NAME: WireGuardManager" line; a query for a missing
        // service prints no such line.
        return OS.StartProcessLines("sc.exe", $"query \"{_managerServiceName}\"").Any(line => line.Contains($"SERVICE_NAME: {_managerServiceName}", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<bool> EnsureKeysAsync()
    {
        // The directory must exist before its access rules can be set.
        Directory.CreateDirectory(_wireGuardDir);
        // The keys and the configuration are kept from local users: only SYSTEM and administrators
        // get access, instead of the rights the shared application data folder hands down.
        DirectorySecurity security = new();
        // Inheritance is turned off and inherited rules are not copied, so only the two rules
        // added below remain.
        security.SetAccessRuleProtection(true, false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            // The container and object inherit flags pass full control down to the key and config
            // files created inside.
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        // The access rules are reapplied on every call, even when the keys are already in memory.
        new DirectoryInfo(_wireGuardDir).SetAccessControl(security);
        // Keys already in memory are reused without touching the disk.
        if (HasLoadedKeys())
        {
            return true;
        }

        // Read or create a consistent keypair before it is used by the service
        // configuration.
        await ReadKeysAsync();
        // False when a key file was read as empty or is missing after the read.
        return HasLoadedKeys();
    }

    private bool HasLoadedKeys()
    {
        // A partial keypair can neither identify norsaVan Server nor authenticate
        // its WireGuard interface, so both values must be present.
        return !string.IsNullOrEmpty(PublicKey) && !string.IsNullOrEmpty(_privateKey);
    }

    private async Task ReadKeysAsync()
    {
        // If either file is missing, both are regenerated so the two files stay a matching pair.
        if (!File.Exists(_publicKeyPath) || !File.Exists(_privateKeyPath))
        {
            await GenerateKeysAsync();
        }
        // The keys are read back from disk even right after generation, so memory holds exactly
        // what is stored.
        PublicKey = await ReadFileAsync(_publicKeyPath);
        _privateKey = await ReadFileAsync(_privateKeyPath);
    }

    private static async Task GenerateKeysAsync()
    {
        LogMessage(MessageType.Information, "Generating remote access credentials.");

        string wgExePath = GetWgExePathOrThrow();
        string privateKey = await OS.StartProcessAndReadOutputAsync(wgExePath, "genkey");
        // The private key is passed to pubkey as input, which derives the matching public key from
        // it.
        string publicKey = await OS.StartProcessAndReadOutputAsync(wgExePath, "pubkey", privateKey);

        await File.WriteAllTextAsync(_privateKeyPath, privateKey);
        await File.WriteAllTextAsync(_publicKeyPath, publicKey);
    }

    private static async Task<string> ReadFileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            // Callers test the result with IsNullOrEmpty, so a missing file and an empty file are
            // treated alike.
            return null;
        }
        using StreamReader reader = new(filePath);
        return await reader.ReadToEndAsync();
    }

    public async Task ApplyConfigAsync(WireGuardPeerSettingsResponse requiredPeerSettings)
    {
        if (string.IsNullOrEmpty(PublicKey) || string.IsNullOrEmpty(_privateKey))
        {
            throw new InvalidOperationException("Keys must be generated and read before applying config.");
        }

        string requiredConfig = GenerateConfig(requiredPeerSettings);
        string existingConfig = File.Exists(_configPath) ? await ReadFileAsync(_configPath) : null;
        // An ordinal comparison of the full text: any difference, including whitespace, or a
        // missing or empty file, leads to a full reinstall of the tunnel service.
        if (string.IsNullOrEmpty(existingConfig) || !string.Equals(existingConfig, requiredConfig, StringComparison.Ordinal))
        {
            // Replacing the file and restarting the service avoids applying
            // changes to an old connection state.
            LogMessage(MessageType.Information, "The remote access configuration needs to be updated.");

            // An existing tunnel service is stopped and removed first, so the service is
            // reinstalled from the new file.
            if (IsTunnelServiceInstalled())
            {
                await StopInterfaceAsync();
                await UninstallTunnelServiceAsync();
            }

            LogMessage(MessageType.Information, "Writing the remote access configuration.");
            await File.WriteAllTextAsync(_configPath, requiredConfig);
            // This waits up to about 10 s for the service to run, but the result is not checked
            // here.
            await InstallTunnelServiceAsync();
        }
        else if (IsInterfaceUp())
        {
            // norsaVan Cloud is the source of truth for the endpoint. Correct this
            // without recreating the interface when nothing else changed.
            await OS.StartProcessAndReadOutputAsync(GetWgExePathOrThrow(), $"set {_interfaceName} peer {requiredPeerSettings.ServerPublicKey} endpoint {requiredPeerSettings.Endpoint}");
        }
    }

    private string GenerateConfig(WireGuardPeerSettingsResponse peerSettings)
    {
        // The raw literal drops the closing quotes' indentation from each line; the blank line
        // before the closing quotes makes the text end with a newline, which the comparison in
        // ApplyConfigAsync depends on.
        return $"""
            [Interface]
            Address = {peerSettings.InterfaceAddress}
            PrivateKey = {_privateKey}

            [Peer]
            PublicKey = {peerSettings.ServerPublicKey}
            Endpoint = {peerSettings.Endpoint}
            AllowedIPs = {peerSettings.AllowedIps}
            PersistentKeepalive = {peerSettings.PersistentKeepalive}

            """;
    }

    private static async Task StopInterfaceAsync(bool logMessage = true)
    {
        // A service that is not running is left alone, so no stop is sent to it.
        if (!IsInterfaceUp())
        {
            return;
        }
        if (logMessage)
        {
            LogMessage(MessageType.Information, "Stopping the remote access connection.");
        }
        await OS.StartProcessAndReadOutputAsync("sc.exe", $"stop \"{_tunnelServiceName}\"");
        // sc.exe returns before the service has stopped; the wait's result is ignored, so a
        // timeout does not stop the caller.
        await WaitForInterfaceStateAsync(false);
    }

    private static async Task UninstallTunnelServiceAsync(bool logMessage = true)
    {
        string wireGuardExePath = GetWireGuardExePathOrThrow();
        if (logMessage)
        {
            LogMessage(MessageType.Information, "Removing the remote access tunnel service.");
        }
        await OS.StartProcessAndReadOutputAsync(wireGuardExePath, $"/uninstalltunnelservice {_interfaceName}");
        // This gives up silently after about 10 s, which is why RemoveConfigurationAsync checks
        // again.
        await WaitForTunnelServiceRemovedAsync();
    }

    private static async Task InstallTunnelServiceAsync()
    {
        string wireGuardExePath = GetWireGuardExePathOrThrow();
        LogMessage(MessageType.Information, "Installing the remote access tunnel service.");
        await OS.StartProcessAndReadOutputAsync(wireGuardExePath, $"/installtunnelservice \"{_configPath}\"");
        await WaitForInterfaceStateAsync(true);
    }

    public async Task<bool> EnsureInterfaceUpAsync()
    {
        if (IsInterfaceUp())
        {
            return true;
        }
        // Without a config file there is nothing to start, so the interface is reported as down.
        if (!File.Exists(_configPath))
        {
            return false;
        }
        if (!IsTunnelServiceInstalled())
        {
            await InstallTunnelServiceAsync();
            // The install already waited for the running state; this reports the state as it is
            // now.
            return IsInterfaceUp();
        }

        await OS.StartProcessAndReadOutputAsync("sc.exe", $"start \"{_tunnelServiceName}\"");
        // An installed but stopped service is started and given up to about 10 s to report
        // running.
        return await WaitForInterfaceStateAsync(true);
    }

    public Task<bool> IsConnectedAsync(string expectedServerPublicKey, DateTimeOffset currentTime, TimeSpan maximumHandshakeAge)
    {
        // Passes the wg.exe path and the interface name to the shared helper; throws if wg.exe is
        // not found.
        return WireGuardConnectionHelper.IsConnectedAsync(GetWgExePathOrThrow(), _interfaceName, expectedServerPublicKey, currentTime, maximumHandshakeAge);
    }

    public Task ChangeListenPortAsync()
    {
        // A listen port of 0 makes WireGuard pick a random port.
        return OS.StartProcessAndReadOutputAsync(GetWgExePathOrThrow(), "set wgbos0 listen-port 0");
    }

    public async Task DisableAsync()
    {
        // Without a service there is nothing to disable; the config and keys stay on disk.
        if (!IsTunnelServiceInstalled())
        {
            return;
        }

        await StopInterfaceAsync();
        await UninstallTunnelServiceAsync();
    }

    internal static async Task RemoveConfigurationAsync()
    {
        // A runtime guard that throws before any Windows-only call is made.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The remote access configuration can only be removed this way on Windows.");
        }

        // Errors are collected so that a failed service removal does not block the directory
        // deletion; both are reported together at the end.
        List<Exception> exceptions = new();

        try
        {
            // Do not rely on the service being present: a configuration file may
            // exist even if the service was already removed manually.
            if (IsTunnelServiceInstalled())
            {
                await StopInterfaceAsync(logMessage: false);
                await UninstallTunnelServiceAsync(logMessage: false);

                // Checked again because the removal wait gives up without an error on timeout.
                if (IsTunnelServiceInstalled())
                {
                    throw new InvalidOperationException($"The remote access tunnel service '{_tunnelServiceName}' could not be removed.");
                }
            }
        }
        catch (Exception ex)
        {
            exceptions.Add(ex);
        }

        try
        {
            if (Directory.Exists(_wireGuardDir))
            {
                // The recursive delete removes the keys and the config together.
                Directory.Delete(_wireGuardDir, recursive: true);
            }
        }
        catch (Exception ex)
        {
            exceptions.Add(ex);
        }

        if (exceptions.Count > 0)
        {
            throw new AggregateException("The remote access configuration could not be removed completely.", exceptions);
        }
    }

    private static bool IsInterfaceUp()
    {
        // Do not treat the file's existence as a connected network interface;
        // the installed tunnel service must be in the Running state.
        return OS.StartProcessLines("sc.exe", $"query \"{_tunnelServiceName}\"").Any(line => line.Contains("RUNNING", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTunnelServiceInstalled()
    {
        // Matches the SERVICE_NAME line that sc.exe prints only for an existing service.
        return OS.StartProcessLines("sc.exe", $"query \"{_tunnelServiceName}\"").Any(line => line.Contains($"SERVICE_NAME: {_tunnelServiceName}", StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<bool> WaitForInterfaceStateAsync(bool isRunning)
    {
        // Installing or stopping the service returns before Windows has
        // necessarily finished transitioning its state.
        for (int i = 0; i < 20; i++)
        {
            if (IsInterfaceUp() == isRunning)
            {
                return true;
            }

            await Task.Delay(500);
        }

        return false;
    }

    private static async Task WaitForTunnelServiceRemovedAsync()
    {
        // Same bound as the state wait, but it returns nothing, so a timeout passes unnoticed
        // here.
        for (int i = 0; i < 20; i++)
        {
            if (!IsTunnelServiceInstalled())
            {
                return;
            }

            await Task.Delay(500);
        }
    }

    private static string GetWireGuardExePathOrThrow()
    {
        return GetExecutablePath(_wireGuardExecutableName) ?? throw new FileNotFoundException("The remote access executable was not found.", _wireGuardExecutableName);
    }

    private static string GetWgExePathOrThrow()
    {
        return GetExecutablePath(_wgExecutableName) ?? throw new FileNotFoundException("The remote access command-line executable was not found.", _wgExecutableName);
    }

    private static string? GetExecutablePath(string executableName)
    {
        // Prefer the official locations over an arbitrary copy found in PATH.
        foreach (string knownPath in GetKnownExecutablePaths(executableName))
        {
            if (File.Exists(knownPath))
            {
                return knownPath;
            }
        }

        // where.exe searches PATH and may print several lines; each is trimmed, and the first path
        // that exists wins.
        foreach (string pathEntry in OS.StartProcessLines("where.exe", executableName))
        {
            string executablePath = pathEntry.Trim();
            if (File.Exists(executablePath))
            {
                return executablePath;
            }
        }

        return null;
    }

    private static IEnumerable<string> GetKnownExecutablePaths(string executableName)
    {
        // Both folders are tried; in a 32-bit process on 64-bit Windows they may resolve to the
        // same folder.
        string? programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programFiles))
        {
            yield return Path.Combine(programFiles, "WireGuard", executableName);
        }

        string? programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(programFilesX86))
        {
            yield return Path.Combine(programFilesX86, "WireGuard", executableName);
        }
    }

    private static void LogMessage(MessageType messageType, string message, Exception? ex = null)
    {
        // Every message goes to the server's device log under the fixed source "RendaLia" and
        // category "Remote Access".
        Instance.RendaLiaInstance.Server.LogDeviceMessage(messageType, "RendaLia", "Remote Access", message, ex);
    }
}
