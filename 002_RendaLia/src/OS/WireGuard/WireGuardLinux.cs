/*
 * Runs the remote access tunnel on Linux as a WireGuard link named wgbos0. The key pair, the peer
 * configuration and the interface address live as files in a WireGuard folder under the app data
 * directory, and the link is always rebuilt from those files. EnsureKeysAsync must succeed before
 * ApplyConfigAsync, which throws without both keys. ApplyConfigAsync rewrites the files and
 * deletes the link when they change, and EnsureInterfaceUpAsync then creates the link, loads it
 * with wg and ip, and adds the routes.
 */
using System.Runtime.Versioning;
using BOSCloud.Data;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;

namespace RendaLia.OS.WireGuard;

using OS = BOSCommon.Helpers.Hardware.OS;

/// <summary>
/// The Linux remote access tunnel, driven with the `wg` and `ip` commands; the counterpart of WireGuardWindows.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class WireGuardLinux : IWireGuard
{
    private const string _interfaceName = "wgbos0";
    private const string _wgExecutableName = "wg";
    /// <summary>
    /// Used only to choose the package manager in InstallAsync.
    /// </summary>
    private readonly HardwareInfo _hardwareInfo;
    /// <summary>
    /// Filled by EnsureKeysAsync from the private key file and written into the configuration as
    /// PrivateKey.
    /// </summary>
    private string _privateKey;

    public WireGuardLinux(HardwareInfo hardwareInfo)
    {
        _hardwareInfo = hardwareInfo;
    }

    /// <summary>
    /// Null until EnsureKeysAsync has read the key files; it then holds the trimmed contents of the
    /// public key file.
    /// </summary>
    public string PublicKey { get; private set; }

    private static string WireGuardDir => Path.Combine(Instance.RendaLiaInstance.Server.GetAppDataDir(), "WireGuard");
    private static string ConfigPath => Path.Combine(WireGuardDir, $"{_interfaceName}.conf");
    private static string AddressPath => Path.Combine(WireGuardDir, $"{_interfaceName}.address");
    private static string PrivateKeyPath => Path.Combine(WireGuardDir, "privatekey");
    private static string PublicKeyPath => Path.Combine(WireGuardDir, "publickey");

    /// <summary>
    /// False when no line of the `wg --version` output mentions "wireguard", ignoring case, which
    /// includes the case where the command prints nothing.
    /// </summary>
    public bool IsInstalled()
        => OS.StartProcessLines(_wgExecutableName, "--version").Any(line => line.Contains("wireguard", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Installs the WireGuard tools with the distribution's package manager.
    /// </summary>
    public async Task InstallAsync()
    {
        // Arch uses pacman. --needed skips a package that is already current, and --noconfirm
        // keeps the install from waiting for an answer.
        if (_hardwareInfo.LinuxDistro == HardwareInfo.LinuxDistroEnum.Arch)
        {
            await OS.StartProcessAndReadOutputAsync("pacman", "-S --noconfirm --needed wireguard-tools");
            return;
        }

        // Any other distribution gets apt-get. The package lists are refreshed first so the
        // install can find wireguard-tools. The output of both commands is discarded.
        await OS.StartProcessAndReadOutputAsync("apt-get", "update");
        await OS.StartProcessAndReadOutputAsync("apt-get", "install -y wireguard-tools");
    }

    public async Task<bool> EnsureKeysAsync()
    {
        // Both keys are already in memory, so no file is read again.
        if (!string.IsNullOrEmpty(PublicKey) && !string.IsNullOrEmpty(_privateKey))
        {
            return true;
        }

        Directory.CreateDirectory(WireGuardDir);
        // If either key file is missing, a whole new pair is made, which replaces a private key
        // that was still present and changes PublicKey.
        if (!File.Exists(PrivateKeyPath) || !File.Exists(PublicKeyPath))
        {
            LogMessage(MessageType.Information, "Generating remote access credentials.");
            string privateKey = await OS.StartProcessAndReadOutputAsync(_wgExecutableName, "genkey");
            // The public key is derived from the private key just created, which is passed to `wg
            // pubkey`.
            string publicKey = await OS.StartProcessAndReadOutputAsync(_wgExecutableName, "pubkey", privateKey);
            // Empty output means wg produced no key. Nothing is written, so the next call tries
            // again.
            if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(publicKey))
            {
                return false;
            }

            // The private key file is left readable and writable by its owner only. The public key
            // file keeps the default mode.
            await WritePrivateFileAsync(PrivateKeyPath, privateKey);
            await File.WriteAllTextAsync(PublicKeyPath, publicKey);
        }

        // Both keys are read back and trimmed of the newline that wg prints, so they come out the
        // same whether they were just created or already existed.
        _privateKey = (await File.ReadAllTextAsync(PrivateKeyPath)).Trim();
        PublicKey = (await File.ReadAllTextAsync(PublicKeyPath)).Trim();
        return !string.IsNullOrEmpty(PublicKey) && !string.IsNullOrEmpty(_privateKey);
    }

    /// <summary>
    /// Writes the peer settings; a running tunnel takes a changed configuration at once, an unchanged one only
    /// the cloud's current endpoint.
    /// </summary>
    public async Task ApplyConfigAsync(WireGuardPeerSettingsResponse requiredPeerSettings)
    {
        if (string.IsNullOrEmpty(PublicKey) || string.IsNullOrEmpty(_privateKey))
        {
            throw new InvalidOperationException("Keys must be generated and read before applying config.");
        }

        // The text is in `wg setconf` format, which takes no Address line. For that reason the
        // interface address is kept in its own file and set with ip.
        string requiredConfig = $"""
            [Interface]
            PrivateKey = {_privateKey}

            [Peer]
            PublicKey = {requiredPeerSettings.ServerPublicKey}
            Endpoint = {requiredPeerSettings.Endpoint}
            AllowedIPs = {requiredPeerSettings.AllowedIps}
            PersistentKeepalive = {requiredPeerSettings.PersistentKeepalive}

            """;
        // Both files are compared with the new text exactly, without trimming. A difference of any
        // kind, even in whitespace, counts as a change.
        string existingConfig = File.Exists(ConfigPath) ? await File.ReadAllTextAsync(ConfigPath) : null;
        string existingAddress = File.Exists(AddressPath) ? await File.ReadAllTextAsync(AddressPath) : null;
        if (existingConfig == requiredConfig && existingAddress == requiredPeerSettings.InterfaceAddress)
        {
            // Nothing has changed. A running link only has the peer's endpoint set again, while a
            // link that is down is left for EnsureInterfaceUpAsync to build from the unchanged
            // files.
            if (IsInterfaceUp())
            {
                await OS.StartProcessAndReadOutputAsync(_wgExecutableName, $"set {_interfaceName} peer {requiredPeerSettings.ServerPublicKey} endpoint {requiredPeerSettings.Endpoint}");
            }
            return;
        }

        // After a change the link is deleted, so the tunnel stays down until
        // EnsureInterfaceUpAsync builds it again.
        LogMessage(MessageType.Information, "Writing the remote access configuration.");
        await WritePrivateFileAsync(ConfigPath, requiredConfig);
        await File.WriteAllTextAsync(AddressPath, requiredPeerSettings.InterfaceAddress);
        if (InterfaceExists())
        {
            // The old address and routes go with the link; EnsureInterfaceUpAsync builds it anew.
            await OS.StartProcessAndReadOutputAsync("ip", $"link delete dev {_interfaceName}");
        }
    }

    public async Task<bool> EnsureInterfaceUpAsync()
    {
        // A link that is already up is assumed to match the files, since ApplyConfigAsync deletes
        // the link whenever the files change.
        if (IsInterfaceUp())
        {
            return true;
        }
        if (!File.Exists(ConfigPath) || !File.Exists(AddressPath))
        {
            return false;
        }

        // A link that exists but is down is reused rather than added a second time.
        if (!InterfaceExists())
        {
            await OS.StartProcessAndReadOutputAsync("ip", $"link add dev {_interfaceName} type wireguard");
        }
        // setconf replaces the link's whole WireGuard configuration with the file. The path is
        // quoted in case it contains spaces.
        await OS.StartProcessAndReadOutputAsync(_wgExecutableName, $"setconf {_interfaceName} \"{ConfigPath}\"");
        // "address replace" does not fail when the address is already assigned. The file's text is
        // trimmed before use.
        await OS.StartProcessAndReadOutputAsync("ip", $"address replace {(await File.ReadAllTextAsync(AddressPath)).Trim()} dev {_interfaceName}");
        await OS.StartProcessAndReadOutputAsync("ip", $"link set up dev {_interfaceName}");

        // The peer's networks are reached through the tunnel.
        string allowedIps = File.ReadAllLines(ConfigPath).FirstOrDefault(line => line.StartsWith("AllowedIPs", StringComparison.Ordinal))?.Split('=', 2)[1] ?? "";
        foreach (string network in allowedIps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            await OS.StartProcessAndReadOutputAsync("ip", $"route replace {network} dev {_interfaceName}");
        }

        // The commands' outputs are not checked, so success is judged only by whether the link now
        // shows as up.
        return IsInterfaceUp();
    }

    public Task<bool> IsConnectedAsync(string expectedServerPublicKey, DateTimeOffset currentTime, TimeSpan maximumHandshakeAge)
        => WireGuardConnectionHelper.IsConnectedAsync(_wgExecutableName, _interfaceName, expectedServerPublicKey, currentTime, maximumHandshakeAge);

    /// <summary>
    /// With listen port 0 the system picks a new random port.
    /// </summary>
    public Task ChangeListenPortAsync()
        => OS.StartProcessAndReadOutputAsync(_wgExecutableName, $"set {_interfaceName} listen-port 0");

    public async Task DisableAsync()
    {
        // If there is no link there is nothing to stop. The files are kept, so
        // EnsureInterfaceUpAsync can rebuild the tunnel later.
        if (!InterfaceExists())
        {
            return;
        }

        LogMessage(MessageType.Information, "Stopping the remote access connection.");
        await OS.StartProcessAndReadOutputAsync("ip", $"link delete dev {_interfaceName}");
        // The link is checked again after the delete, because the command's own result is not
        // inspected.
        if (InterfaceExists())
        {
            throw new InvalidOperationException($"The remote access interface '{_interfaceName}' could not be removed.");
        }
    }

    /// <summary>
    /// Checks for the link's sysfs entry, so no process has to be started.
    /// </summary>
    private static bool InterfaceExists()
        => Directory.Exists(Path.Combine("/sys/class/net", _interfaceName));

    /// <summary>
    /// The link's flags, e.g. &lt;POINTOPOINT,NOARP,UP,LOWER_UP&gt;, hold UP once it is set up.
    /// </summary>
    private static bool IsInterfaceUp()
        => InterfaceExists() && Regex.IsMatch(OS.StartProcess("ip", $"-o link show dev {_interfaceName}"), @"<[^>]*\bUP\b[^>]*>");

    /// <summary>
    /// The owner-only mode is set after the text has been written.
    /// </summary>
    private static async Task WritePrivateFileAsync(string path, string text)
    {
        await File.WriteAllTextAsync(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Messages go to the server's device log, with "RendaLia" as the source and "Remote Access" as
    /// the device.
    /// </summary>
    private static void LogMessage(MessageType messageType, string message, Exception? ex = null)
        => Instance.RendaLiaInstance.Server.LogDeviceMessage(messageType, "RendaLia", "Remote Access", message, ex);
}
