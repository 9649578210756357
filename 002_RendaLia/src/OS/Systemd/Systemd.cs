/*
 * Writes the unit files for the bos and bos-server-monitor services and copies the monitor script
 * into /opt. It then has systemd reload its units and enable both services.
 * RestartNorsavanServices restarts the two services and ends the current process.
 * ReplaceIfChangedAsync is the shared write path: it skips identical content and writes through a
 * sibling ".new" file that is then moved over the target. Its result tells the monitor install
 * whether the script or the unit changed.
 */
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers;
using BOSCommon.Log.Common;

namespace RendaLia.OS.Systemd;

using OS = BOSCommon.Helpers.Hardware.OS;

// Installs the systemd services that keep norsaVan Server running independently of a
// login session.
public static class Systemd
{
    public static async Task InstallServicesAsync()
    {
        // Without this directory nothing is written or enabled; only a message is printed.
        if (Directory.Exists("/etc/systemd/system"))
        {
            await InstallNORSAVANServiceAsync();
            await InstallServerMonitorServiceAsync();

            Console.WriteLine("Reloading and enabling services...");
            // The reload comes after both unit files are written, so systemd sees the new units
            // before they are enabled.
            OS.StartProcessSync("systemctl", "daemon-reload");
            OS.StartProcessSync("systemctl", "enable bos");
            OS.StartProcessSync("systemctl", "enable bos-server-monitor");
        }
        else
        {
            Console.WriteLine("Systemd not installed.");
        }
    }

    public static void RestartNorsavanServices()
    {
        Console.WriteLine("(Re)starting norsaVan Server Monitor...");
        OS.StartProcessSync("systemctl", "restart bos-server-monitor");

        Console.WriteLine("(Re)starting norsaVan Server...");
        OS.StartProcessSync("systemctl", "restart bos");
        // The process exits with code 0 after issuing both restarts, so this method never returns
        // to its caller.
        Environment.Exit(0);
    }

    private static async Task InstallNORSAVANServiceAsync()
    {
        Console.WriteLine("Creating the bos.service");

        // Unlike the monitor unit, this unit is written straight to its final path on every call,
        // whether or not the content differs.
        StreamWriter norsavanWriter = new("/etc/systemd/system/bos.service");
        await using (norsavanWriter)
        {
            string unit = "\n[Unit]\nDescription=norsaVan Service\n\n[Service]\nType=notify\nExecStart=/opt/RendaLia/RendaLia\nRestart=always\nRestartSec=30\n\n[Install]\nWantedBy=multi-user.target\n";
            await norsavanWriter.WriteAsync(unit);
        }
    }

    public static async Task<bool> InstallServerMonitorServiceAsync()
    {
        Console.WriteLine("Creating the bos-server-monitor.service");

        string scriptPath = Path.Combine(AppContext.BaseDirectory, "Helpers", "Scripts", "bos-server-monitor.sh");
        // The copy lands at /opt/bos-server-monitor.sh, which is the path the unit's ExecStart
        // runs.
        string monitorPath = Path.Combine("/", "opt", Path.GetFileName(scriptPath));
        bool scriptChanged = await ReplaceIfChangedAsync(monitorPath, await File.ReadAllTextAsync(scriptPath));

        string unit = ServerMonitorUnit(Instance.GlobalVariables.InformationalVersion);
        bool unitChanged = await ReplaceIfChangedAsync("/etc/systemd/system/bos-server-monitor.service", unit);
        // Both replacements have already run before this line, so the result reports a change in
        // either file.
        return scriptChanged || unitChanged;
    }

    // The monitor script receives the installed release through its environment.
    public static string ServerMonitorUnit(NuGet.Versioning.SemanticVersion serverVersion)
    {
        // Only major and minor are exported; for example, version 3.7.2 becomes
        // NORSAVAN_VERSION=3.7.
        return $"\n[Unit]\nDescription=norsaVan Server Monitor Service\n\n[Service]\nEnvironment=NORSAVAN_VERSION={serverVersion.Major}.{serverVersion.Minor}\nExecStart=/bin/bash /opt/bos-server-monitor.sh\nRestart=always\nRestartSec=30\n\n[Install]\nWantedBy=multi-user.target\n";
    }

    // Prevent the running service from reading a partially written unit or script
    // mid-restart. Returns whether the content changed, so a caller can reload.
    public static async Task<bool> ReplaceIfChangedAsync(string path, string content)
    {
        // The whole file is compared with the new content as strings; an identical file is neither
        // touched nor reported as changed.
        if (File.Exists(path) && await File.ReadAllTextAsync(path) == content)
            return false;

        // The temporary file sits beside the target in the same directory, so the move replaces
        // the target in a single step.
        string newPath = path + ".new";
        await File.WriteAllTextAsync(newPath, content);
        File.Move(newPath, path, overwrite: true);
        return true;
    }
}
