using System.Runtime.Versioning;
using BOSCommon.Helpers.Hardware;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Values;
using Microsoft.EntityFrameworkCore;
using System.Net;
using Microsoft.Win32;

namespace RendaLia.Helpers.Updates;

using OS = BOSCommon.Helpers.Hardware.OS;

/// <summary>
/// Migrations from the 4.11 release that must run on the first startup of 4.12, before anything else touches
/// the application data directory.
/// </summary>
[Obsolete("This code was created specifically for the very first update from 4.11 to 4.12. It should be removed in later versions of 4.12 or 4.13.")]
public static class Update411To412
{
    /// <summary>
    /// Prepares a Linux 4.11 installation for running 4.12: disables and stops the bOS Watchdog, and configures
    /// passwordless sudo for restarting the server.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static async Task PrepareLinuxAsync(CancellationToken ct)
    {
        // Disabled before it is stopped, so nothing restarts the watchdog while 4.12 takes over.
        OS.StartProcessSync("systemctl", "disable bos-watchdog");
        OS.StartProcessSync("systemctl", "stop bos-watchdog");
        await ConfigurePasswordlessSudoAsync(ct);
    }

    /// <summary>
    /// Copies the server settings file the installer created for a 4.11 server service to the current
    /// installation directory.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void CopyOver411Settings()
    {
        // The path where the 4.11 installer left its settings file.
        string legacyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "RenriLia", "bOS Server");
        string source = Path.Combine(legacyDir, "Settings.json");
        if (!File.Exists(source))
        {
            return;
        }

        try
        {
            // A failed copy is only logged, and 4.12 starts with its own settings.
            File.Copy(source, Path.Combine(Program.ServerDir, "Settings.json"), overwrite: true);
            OutputHelper.Console($"Copied the 4.11 server settings from {source}.", "LOG");
        }
        catch (Exception ex)
        {
            OutputHelper.Console($"Could not copy the 4.11 server settings from {source}: {ex.Message}", "LOG");
        }
    }

    /// <summary>
    /// Removes leftover 'Data.bin' files from the device directories, and the directories left empty.
    /// </summary>
    public static void RemoveLeftoverBinFiles(string dataDir, CancellationToken token)
    {
        if (!Directory.Exists(dataDir))
        {
            return;
        }
        // Only visible, accessible entries count. A directory holding nothing but hidden files
        // counts as empty, and Directory.Delete then throws, which is logged.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
            IgnoreInaccessible = true,
        };
        int removed = 0;
        foreach (string deviceDir in Directory.EnumerateDirectories(dataDir, "*", options))
        {
            // Cancellation is checked between directories and is not caught by the per-directory
            // handler.
            token.ThrowIfCancellationRequested();
            try
            {
                string binFile = Path.Combine(deviceDir, "Data.bin");
                if (File.Exists(binFile))
                {
                    File.Delete(binFile);
                    removed++;
                }
                // Only deletes the directory when Data.bin was its sole content, or when it was
                // already empty.
                if (!Directory.EnumerateFileSystemEntries(deviceDir, "*", options).Any())
                {
                    Directory.Delete(deviceDir);
                }
            }
            catch (Exception ex)
            {
                OutputHelper.Console($"Could not clean up leftover data in {deviceDir}: {ex.Message}", "LOG");
            }
        }
        if (removed > 0)
        {
            OutputHelper.Console($"Removed {removed} leftover Data.bin files.", "LOG");
        }
    }

    /// <summary>
    /// Migrates the blocklist from the old 'Security.db' SQLite database into the new configuration database, and
    /// deletes the old database file afterwards.
    /// </summary>
    public static async Task MigrateSecurityDbAsync(IDbContextFactory<ConfigurationContext> configurationContextFactory, CancellationToken token)
    {
        string securityDbPath = Path.Combine(Program.AppDataDir, "Security.db");
        if (!File.Exists(securityDbPath))
        {
            return;
        }

        // A plain DbContext with no model is enough, since the rows are read through raw SQL.
        var options = new DbContextOptionsBuilder().UseSqlite($"Data Source={securityDbPath}").Options;
        var items = new List<BlocklistItem>();
        await using (var ctx = new DbContext(options))
        {
            // The whole table is buffered before anything is written.
            await foreach (var logItem in ctx.Database.SqlQueryRaw<BOSCommon.Security.Data.BruteForceLog>(
                               "SELECT * FROM BruteForceLogs").AsAsyncEnumerable().WithCancellation(token))
            {
                items.Add(new BlocklistItem
                {
                    Address = new IPAddress(logItem.Address),
                    LastBlockedUtc = logItem.DateTime,
                });
            }

            await using (var context = await configurationContextFactory.CreateDbContextAsync(token))
            {
                await context.Blocklist.AddRangeAsync(items, token);
                await context.SaveChangesAsync(token);
            }

            // The old data is dropped only once the copied rows are saved, so a failed save keeps it.
            await ctx.Database.EnsureDeletedAsync(token);
        }

        // Also removes the file in case EnsureDeleted left it behind. Delete does nothing when the
        // file is absent.
        File.Delete(securityDbPath);

        // Also delete the write-ahead log and shared memory files.
        string shmFile = securityDbPath + "-shm";
        if (File.Exists(shmFile))
        {
            File.Delete(shmFile);
        }
        string walFile = securityDbPath + "-wal";
        if (File.Exists(walFile))
        {
            File.Delete(walFile);
        }
    }

    /// <summary>
    /// Allows the comfort user to restart the server with sudo without a password, as its shell's bos-restart does.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static async Task ConfigurePasswordlessSudoAsync(CancellationToken ct)
    {
        string user = "comfort";
        string path = $"/etc/sudoers.d/90-{user}-nopasswd";
        try
        {
            await File.WriteAllTextAsync(path, $"{user} ALL=(root) NOPASSWD: /usr/bin/systemctl restart bos\n", ct);
            // Mode 0440, since sudo ignores drop-in files that are writable.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.GroupRead); // 440
        }
        catch (Exception e)
        {
            // Failing here is not fatal, and the upgrade goes on without passwordless sudo.
            await Console.Error.WriteLineAsync(e.Message);
        }
    }
}
