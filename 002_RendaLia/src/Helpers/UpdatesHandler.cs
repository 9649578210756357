/*
 * Keeps the latest update information from the cloud and installs a server update package.
 * StartAsync fetches once, then a one-shot timer refreshes every 15 minutes and rearms only after
 * each refresh, passing the data to the main node when it is a Building. InstallUpdateAsync
 * downloads the package into the app data Update folder. DownloadCompletedAsync then checks size
 * and disk space, verifies the package and stops the server before UpdateNow swaps in the new
 * version. Errors in downloading and installing are logged to the device log, not thrown.
 */
using BOSCloud.Data;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;
using BOSGeneral;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using File = System.IO.File;

namespace RendaLia.Helpers;

using OS = BOSCommon.Helpers.Hardware.OS;

public class UpdatesHandler
{
    private System.Timers.Timer mUpdateTimer;
    private string mFilename;

    public UpdateData UpdateData { get; set; }

    public UpdatesHandler()
    {
        UpdateData = new UpdateData();
    }

    public async Task StartAsync()
    {
        await RefreshUpdatesAsync();
        mUpdateTimer = new System.Timers.Timer();
        // 900000 ms is 15 minutes. With AutoReset off, the handler restarts the timer after each
        // refresh, so refreshes never overlap.
        mUpdateTimer.Interval = 900000.0;
        mUpdateTimer.AutoReset = false;
        mUpdateTimer.Elapsed += mUpdateTimer_ElapsedAsync;
        mUpdateTimer.Start();
    }

    /// <summary>
    /// Clearing the field makes a second call do nothing.
    /// </summary>
    public void Stop()
    {
        if (mUpdateTimer != null)
        {
            mUpdateTimer.Elapsed -= mUpdateTimer_ElapsedAsync;
            mUpdateTimer.Dispose();
            mUpdateTimer.Stop();
            mUpdateTimer = null;
        }
    }

    /// <summary>
    /// Runs on a timer thread as async void, so exceptions are caught and logged here rather than
    /// escaping.
    /// </summary>
    private async void mUpdateTimer_ElapsedAsync(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            await RefreshUpdatesAsync();
            mUpdateTimer.Start();
        }
        catch (Exception value)
        {
            OutputHelper.Debug(value.ToString());
        }
    }

    /// <summary>
    /// Any failure, including one from GetVersionType, is swallowed and leaves UpdateData as it
    /// was. On success the new data replaces it and is handed to the main node only if that node is
    /// a Building.
    /// </summary>
    private async Task RefreshUpdatesAsync()
    {
        try
        {
            string versionType = Instance.GlobalVariables.GetVersionType();
            UpdateData updatesAsync = await GetUpdatesAsync(versionType);
            UpdateData = updatesAsync;
            (Instance.RendaLiaInstance.Server.Configuration?.MainNode?.NodeObject as Building)?.UpdateUpdateData(UpdateData);
        }
        catch (Exception)
        {
        }
    }

    public async Task<UpdateData> GetUpdatesAsync(string type)
    {
        try
        {
            return await Instance.RendaLiaInstance.Server.Cloud.GetUpdatesSemanticVersion(type);
        }
        catch (Exception)
        {
            // On failure returns the current data, so the caller's assignment leaves it unchanged.
            return UpdateData;
        }
    }

    public static async Task InstallUpdateAsync(string url)
    {
        // Runs outside the try, so a URL without a version segment throws ArgumentException to the
        // caller before anything is downloaded.
        string version = GetVersionFromUrl(url);
        if (!Directory.Exists(Path.Combine(Program.AppDataDir, "Update")))
        {
            Directory.CreateDirectory(Path.Combine(Program.AppDataDir, "Update"));
        }

        Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server", "[ReceivingServerUpdate] " + version);
        try
        {
            // Saves under the URL's last segment; File.Create overwrites an earlier download of
            // the same name.
            string fileName = Path.Combine(Program.AppDataDir, "Update", Path.GetFileName(url));
            using (HttpClient client = new HttpClient())
            {
                // GetAsync buffers the whole response by default, so this 15-minute timeout covers
                // the download itself.
                client.Timeout = TimeSpan.FromMinutes(15.0);
                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    Stream streamToReadFrom = await response.Content.ReadAsStreamAsync();
                    try
                    {
                        Stream fs = File.Create(fileName);
                        try
                        {
                            await streamToReadFrom.CopyToAsync(fs);
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                await fs.DisposeAsync();
                            }
                        }

                        // Called after the file stream is disposed, so the file is complete and
                        // closed before its length is read and it is verified.
                        await DownloadCompletedAsync(version, fileName);
                    }
                    finally
                    {
                        if (streamToReadFrom != null)
                        {
                            await streamToReadFrom.DisposeAsync();
                        }
                    }
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server", "[ErrorReceivingServerUpdate]", ex);
        }
    }

    /// <summary>
    /// Returns the first slash-separated segment that parses as a semantic version, in full form
    /// including any prerelease label. Example: "updates/2.4.0-beta.1/pkg.tar.gz" gives
    /// "2.4.0-beta.1", while the segment "pkg.tar.gz" does not parse.
    /// </summary>
    private static string GetVersionFromUrl(string url)
    {
        foreach (string input in url.Split('/'))
        {
            SemanticVersion result;
            if (SemanticVersion.TryParse(input, out result))
            {
                return result.ToFullString();
            }
        }

        throw new ArgumentException("Url does not contain version.", nameof(url));
    }

    private static async Task DownloadCompletedAsync(string version, string filePath)
    {
        try
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Requires free space of three times the package size; a value of -1 from
            // GetTotalFreeSpace skips the check. Example: a 200 MB package needs 600 MB, so with
            // 500 MB free both figures are logged and the update stops.
            long num = Instance.RendaLiaInstance.Server.OS.GetTotalFreeSpace();
            long num2 = fileInfo.Length * 3;
            if (fileInfo.Length <= 0)
            {
                Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server",
                    "[ErrorRunningServerUpdate] Error downloading installer.");
                return;
            }

            if (num != -1 && num2 > num)
            {
                Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server",
                    "[ErrorRunningServerUpdate] Not enough disk space on server. Current free space on server is " +
                    num / 1048576
                    + " MB. Needed space is " + num2 / 1048576 + " MB.");
                return;
            }

            Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server",
                "[RunningServerUpdate]");
            // The server is stopped only after verification passes; a failed check leaves it
            // running.
            if (await UpdateFileNotCorruptedAsync(filePath))
            {
                await Instance.RendaLiaInstance.Server.StopAsync();
                UpdateNow(version, filePath);
            }
            else
            {
                Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server", "[ServerUpdateFailed]");
            }
        }
        catch (Exception Error)
        {
            Instance.RendaLiaInstance.Server.LogDeviceMessage(MessageType.Information, "BOSCommon", "Server", "[ErrorRunningServerUpdate]", Error);
        }
    }

    /// <summary>
    /// On Linux, runs gzip -t on the package; exit code 0, or standard error containing "OK" in any
    /// case, counts as valid. Other platforms skip the check and return true.
    /// </summary>
    private static async Task<bool> UpdateFileNotCorruptedAsync(string fileName)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            string serverDir = Instance.RendaLiaInstance.Server.GetServerDir();
            OutputHelper.Console("Checking update file.");
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                WorkingDirectory = serverDir,
                FileName = "gzip",
                RedirectStandardError = true
            };
            process.StartInfo.ArgumentList.Add("-t");
            process.StartInfo.ArgumentList.Add(fileName);
            process.Start();
            string error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            bool result = false;
            if (process.ExitCode == 0)
            {
                result = true;
            }
            else if (error.ToUpper().Contains("OK"))
            {
                result = true;
            }

            process.Dispose();
            return result;
        }

        return true;
    }

    /// <summary>
    /// On Linux, extracts into /opt/RendaLia-&lt;version&gt;, replaces /opt/RendaLia with a symlink
    /// to it and restarts the bos service through systemctl; a nonzero tar exit throws before
    /// /opt/RendaLia is touched. On other platforms, launches the bundle installer silently from
    /// the app data Update folder and exits the process.
    /// </summary>
    private static void UpdateNow(string newVersion, string filePath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            string text = "/opt/RendaLia-" + newVersion;
            string serverDir = Instance.RendaLiaInstance.Server.GetServerDir();
            Directory.CreateDirectory(text);
            OutputHelper.Console("Extracting files.");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = text;
            startInfo.FileName = "tar";
            startInfo.ArgumentList.Add("-zxvf");
            startInfo.ArgumentList.Add(filePath);
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Extracting the update failed with exit code " + process.ExitCode + ".");
                }
            }

            Directory.Delete("/opt/RendaLia", true);
            Directory.CreateSymbolicLink("/opt/RendaLia", text);
            SemanticVersion parsedVersion = SemanticVersion.Parse(newVersion);
            // Compares major.minor only. Example: 2.5.0 over 2.4.3 removes every other
            // /opt/RendaLia-* directory except the new one and the current server directory. 2.4.4
            // over 2.4.3 removes just the current server directory, unless it is /opt/RendaLia or
            // the new directory.
            if (new Version(parsedVersion.Major, parsedVersion.Minor) > new Version(Instance.GlobalVariables.InformationalVersion.Major, Instance.GlobalVariables.InformationalVersion.Minor))
            {
                DeleteLeftoverVersions(new List<string>
                {
                    text,
                    serverDir
                });
            }
            else if (serverDir != "/opt/RendaLia" && serverDir != text)
            {
                Directory.Delete(serverDir, true);
            }

            Console.WriteLine("(Re)starting RendaLia...");
            OS.StartProcessSync("systemctl", "restart bos");
        }
        else
        {
            string text2 = Instance.RendaLiaInstance.Server.GetAppDataDir();
            string text3 = "RendaLia";
            OS.StartProcessDetached(Path.Combine(text2, "Update", text3 + "Bundle.exe"), "-silent");
            Environment.Exit(0);
        }
    }

    // Removes /opt/RendaLia-* top-level version directories other than the ones to keep.
    private static void DeleteLeftoverVersions(List<string> dirsToKeep)
    {
        foreach (string dir in Directory.EnumerateDirectories("/opt", "RendaLia-*"))
        {
            // Matching against dirsToKeep is an exact string comparison of full paths.
            string fullDir = Path.GetFullPath(dir);
            if (dirsToKeep.Contains(fullDir))
            {
                continue;
            }

            // A directory that can't be deleted is logged and skipped, so the remaining
            // directories are still attempted.
            try
            {
                Directory.Delete(dir, true);
                OutputHelper.Console("Deleted old RendaLia version directory: " + dir);
            }
            catch (Exception ex)
            {
                OutputHelper.Console("Failed to delete old RendaLia version directory " + dir + ": " + ex.Message);
            }
        }
    }
}
