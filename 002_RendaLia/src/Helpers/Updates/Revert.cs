using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using BOSCommon.Helpers.Hardware;
using Microsoft.Win32;
using NuGet.Versioning;
using BOSCommon;

namespace RendaLia.Helpers.Updates;

using OS = BOSCommon.Helpers.Hardware.OS;

/// <summary>
/// Restores the previous installation on a downgrade. The backup is made when going from 4.11 to 4.12, and the
/// downgrade reverses it by putting the backed-up 4.11 directories back in place.
/// </summary>
[Obsolete("This code was created specifically to roll back from 4.11 to 4.12. It should be removed in laterversions of 4.12 or 4.13.")]
public static class Revert
{
    // File system (and bos.service) paths are always Linux-style, regardless of where this code runs.
    private const string AppDataDir = "/etc/BOS/RendaLia";
    /// <summary>
    /// Held out of the app data tree so deleting AppDataDir during a restore never removes the
    /// backup with it.
    /// </summary>
    private const string AppDataBackupDir = "/etc/BOS/RendaLia-old";
    private const string InstallDir = "/opt/RendaLia";
    private const string BosServiceFile = "/etc/systemd/system/bos.service";

    /// <summary>The bos.service unit file as shipped with 4.11.</summary>
    private const string BosService411 =
        """

        [Unit]
        Description=bOS Service

        [Service]
        ExecStart=/opt/dotnet/dotnet /opt/RendaLia/RendaLiaApp.dll
        Restart=always
        RestartSec=30

        [Install]
        WantedBy=multi-user.target

        """;

    /// <summary>
    /// The installer's 'BundleUpgradeCode' - identifies the installed bOS Server bundle in the registry.
    /// </summary>
    private const string ServerUpgradeCode = "{1557EEAD-D811-4AF0-8436-44D169EEDBD8}";

    /// <summary>
    /// Finds the 4.11 version a backup should be restored from - the highest installed '/opt/RendaLia-4.11.x'
    /// directory.
    /// <para>Returns <c>null</c> when there is no such backup.</para>
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static string? FindRevertVersion()
    {
        // For "/opt/RendaLia" this is "RendaLia-", so the search matches siblings such as
        // "/opt/RendaLia-4.11.3".
        string dirPrefix = Path.GetFileName(InstallDir) + '-';
        return Directory.EnumerateDirectories(Path.GetDirectoryName(InstallDir)!, dirPrefix + "4.11.*")
            .Select(dir =>
            {
                string dirName = Path.GetFileName(dir);
                // Strips the prefix: "RendaLia-4.11.3" yields "4.11.3".
                return dirName[dirPrefix.Length..];
            })
            .Where(version => SemanticVersion.TryParse(version, out _))
            .OrderByDescending(SemanticVersion.Parse)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reverts to the given 4.11 version by restoring the directories backed up when upgrading to 4.12.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static async Task To411Async(string targetVersion, CancellationToken ct)
    {
        // App data goes first because it throws before deleting anything when the backup is
        // missing, which leaves the install untouched.
        RestoreAppData();
        RestoreInstallDirectory(targetVersion);
        await RestoreServiceFileAsync(ct);

        // Runs after the 4.11 service file is in place, so the 4.11 watchdog finds a matching
        // install when it starts.
        SwitchFromServerMonitorToWatchdog();

        // Restarting bos normally ends this process as well, so this is the last step.
        OS.StartProcessSync("systemctl", "restart bos");
    }

    /// <summary>
    /// Puts the 4.11 app data directory back in place instead of the current one.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static void RestoreAppData()
    {
        // Check it up front so a failed downgrade cannot start by deleting the current app data.
        if (!Directory.Exists(AppDataBackupDir))
        {
            throw new DirectoryNotFoundException("Cannot downgrade: backup directory '/etc/BOS/RendaLia-old' does not exist.");
        }

        // Directory.Move fails when the target exists, so the current app data has to be removed
        // first.
        if (Directory.Exists(AppDataDir))
        {
            Directory.Delete(AppDataDir, recursive: true);
        }

        Directory.Move(AppDataBackupDir, AppDataDir);
    }

    /// <summary>
    /// Puts the 4.11 installation directory back in place instead of the current one.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static void RestoreInstallDirectory(string targetVersion)
    {
        // The version string is joined as given, so it has to match the directory suffix exactly,
        // as FindRevertVersion returns it.
        string backupDir = InstallDir + '-' + targetVersion;
        if (!Directory.Exists(backupDir))
        {
            throw new DirectoryNotFoundException($"Cannot downgrade: install directory '{backupDir}' does not exist.");
        }

        // Throws if InstallDir is missing. The backup check above only guards against deleting
        // without a replacement.
        Directory.Delete(InstallDir, recursive: true);
        Directory.Move(backupDir, InstallDir);
        // If this process ran from somewhere other than InstallDir, that directory is removed too,
        // so only the restored 4.11 tree remains.
        if (Program.ServerDir != InstallDir)
        {
            Directory.Delete(Program.ServerDir, recursive: true);
        }
    }

    /// <summary>
    /// Overwrites the unit with the 4.11 text. The daemon-reload is needed so systemd picks up the
    /// change before the restart.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static async Task RestoreServiceFileAsync(CancellationToken ct)
    {
        await File.WriteAllTextAsync(BosServiceFile, BosService411, ct);
        OS.StartProcessSync("systemctl", "daemon-reload");
    }

    /// <summary>
    /// Swaps the server monitor service for the bOS Watchdog to match the 4.11 installation.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static void SwitchFromServerMonitorToWatchdog()
    {
        // Disable then stop keeps the monitor from being started again once it has stopped.
        OS.StartProcessSync("systemctl", "disable bos-server-monitor");
        OS.StartProcessSync("systemctl", "stop bos-server-monitor");
        OS.StartProcessSync("systemctl", "enable bos-watchdog.service");
        OS.StartProcessSync("systemctl", "start bos-watchdog.service");
    }

    /// <summary>The backup directory on Windows - the counterpart of <see cref="AppDataBackupDir"/>.</summary>
    public static string WindowsBackupDir => Program.AppDataDir + "-old";

    /// <summary>
    /// Reads the version the backup was taken from, or <c>null</c> if there is no backup or the version is not 4.11.
    /// </summary>
    public static string? FindWindowsRevertVersion(string backupDir)
    {
        // The file is expected to be an object with a "CurrentVersion" string. If it is missing,
        // GetProperty throws instead of returning null.
        string infoPath = Path.Combine(backupDir, "BackupInfo.json");
        if (!File.Exists(infoPath))
        {
            return null;
        }

        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(infoPath));
        string? version = document.RootElement.GetProperty("CurrentVersion").GetString();
        // Only a parseable 4.11.x is accepted. A null version becomes "" and fails to parse.
        return SemanticVersion.TryParse(version ?? "", out var semver) && semver is { Major: 4, Minor: 11 } ? version : null;
    }

    /// <summary>
    /// Prepares the Windows revert: checks that a backup of the requested version exists, then does the rest in
    /// the background.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void To411Windows(string targetVersion)
    {
        // A null result never equals a non-null target, so a missing backup and a version mismatch
        // both throw here, before any background work starts.
        if (targetVersion != FindWindowsRevertVersion(WindowsBackupDir))
        {
            throw new InvalidOperationException($"Cannot revert: there is no backup of version '{targetVersion}'.");
        }

        // fire and forget
        _ = Task.Run(() => To411WindowsInBackgroundAsync(targetVersion));
    }

    [SupportedOSPlatform("windows")]
    private static async Task To411WindowsInBackgroundAsync(string targetVersion)
    {
        BOSCommon.Helpers.Instance.RendaLiaInstance.Server.LogDeviceMessage(
            BOSCommon.Log.Common.MessageType.Information, "BOSCommon", "Server", "[ReceivingServerUpdate] " + targetVersion);
        try
        {
            // Looked up before anything is downloaded or stopped, so a missing bundle fails while
            // the server is still running.
            string uninstall412 = FindBundleQuietUninstallString();
            string installerPath = await DownloadInstallerAsync(targetVersion);

            // For "RendaLiaSetup-4.11.3.msi" the log is "RendaLiaSetup-4.11.3.log" in the same
            // temp directory.
            string installLogPath = Path.ChangeExtension(installerPath, ".log");

            BOSCommon.Helpers.Instance.RendaLiaInstance.Server.LogDeviceMessage(
                BOSCommon.Log.Common.MessageType.Information, "BOSCommon", "Server", "[RunningServerUpdate]");
            // Stopped before the detached command starts, so the uninstall and directory swap do
            // not race the running server.
            await BOSCommon.Helpers.Instance.RendaLiaInstance.Server.StopAsync();

            // Detached, since the uninstall stops this very service: uninstall 4.12, put the 4.11 data back,
            // then install 4.11.
            OS.StartProcessDetached(
                "cmd.exe",
                $"""
                 /c "start "" /wait {uninstall412} & rmdir /s /q "{Program.AppDataDir}" & ren "{WindowsBackupDir}" RendaLia & start "" /wait msiexec /i "{installerPath}" /qn ALLUSERS=1 /norestart /l*v "{installLogPath}""
                 """);
            // Exits at once so the uninstaller can remove this service's files. Failures after
            // this point are never logged here.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // A failure anywhere before the detach lands here, and the server keeps running 4.12.
            BOSCommon.Helpers.Instance.RendaLiaInstance.Server.LogDeviceMessage(
                BOSCommon.Log.Common.MessageType.Error, "BOSCommon", "Server", "[ErrorReceivingServerUpdate]", ex);
        }
    }

    /// <summary>Finds the installed bOS Server bundle's silent uninstall command in the Windows registry.</summary>
    [SupportedOSPlatform("windows")]
    private static string FindBundleQuietUninstallString()
    {
        // Normally the 32-bit installer registers in the 32-bit view on the 64-bit OS, but check both.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // Not every registry view has to contain this key, so a missing one is skipped.
            using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null)
            {
                continue;
            }
            foreach (string subKeyName in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(subKeyName);
                // BundleUpgradeCode is a multi-string value. The first entry whose value holds the
                // code and that has a quiet uninstall command wins.
                if (entry?.GetValue("BundleUpgradeCode") is string[] upgradeCodes
                    && upgradeCodes.Contains(ServerUpgradeCode, StringComparer.OrdinalIgnoreCase)
                    && entry.GetValue("QuietUninstallString") is string uninstallString)
                {
                    return uninstallString;
                }
            }
        }
        throw new InvalidOperationException("Cannot revert: the installed bOS Server bundle was not found.");
    }

    /// <summary>Downloads the given version's installer to the system temp directory.</summary>
    [SupportedOSPlatform("windows")]
    private static async Task<string> DownloadInstallerAsync(string version)
    {
        Directory.CreateDirectory(Program.SystemTempDir);
        string installerPath = Path.Combine(Program.SystemTempDir, $"RendaLiaSetup-{version}.msi");
        // A long timeout because the MSI is large. There is no caller token, so nothing can cancel
        // the download.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using var response = await client.GetAsync(
            $"https://downloads.example/bosbuild/{version}/RendaLiaSetup.msi",
            HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
        response.EnsureSuccessStatusCode();
        // Overwrites an installer left by an earlier attempt.
        await using var fileStream = File.Create(installerPath);
        await response.Content.CopyToAsync(fileStream, CancellationToken.None);
        return installerPath;
    }
}
