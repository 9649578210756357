/*
 * Runs a bundled speed test CLI and turns its JSON result into a SpeedTestData with ping, download
 * and upload figures. TestSpeedInfoAsync resolves the binary for the current OS and architecture,
 * then makes up to three runs: the first lets the CLI choose a server, and later ones use server
 * IDs fetched on demand from the CLI's server listing (text form, then JSON form), each tried
 * once. Every CLI call goes through RunCliAsync, which kills the process tree on cancellation and
 * throws on a nonzero exit code. Failures are gathered per attempt and reported through
 * ErrorMessage rather than thrown.
 */
using BOSCommon.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Helpers;

public abstract class SpeedTestHelper
{
    // How many server IDs we're allowed to try in total, including the initial
    // run that lets speedtest pick a server itself.
    private const int MaxAttempts = 3;

    // Holds the last error message raised when trying to fetch the list of
    // alternative servers, so a useful diagnostic can be reported to the caller.
    private static string _lastAlternativeServersError;

    /// <summary>
    /// Always returns a SpeedTestData and never throws. On success ErrorMessage is null; otherwise
    /// it holds a per-attempt failure summary, a cancellation notice or the text of an unexpected
    /// exception, such as a missing binary reported by GetSpeedTestPath.
    /// </summary>
    public static async Task<SpeedTestData> TestSpeedInfoAsync(CancellationToken token)
    {
        SpeedTestData speedTestData = new SpeedTestData();
        try
        {
            string speedTestPath = GetSpeedTestPath();

            // Collects one exception per failed attempt; only their messages end up in
            // ErrorMessage.
            List<Exception> failures = new List<Exception>();

            // Lazily loaded once we need a fallback after the initial run fails.
            List<int> alternativeServerIds = new List<int>();
            // Server IDs are kept as their invariant-culture strings so that no server is forced
            // more than once across attempts.
            HashSet<string> usedServerIds = new HashSet<string>();
            int nextAlternativeIndex = 0;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Attempt 1 lets speedtest-cli pick the nearest/best server itself:
                //   speedtest --accept-license --accept-gdpr -f json -u Mbps
                //
                // Attempts 2+ pull in the list of alternative server IDs on demand and
                // force a specific server:
                //   speedtest --accept-license --accept-gdpr -f json -u Mbps -s <server-id>
                string serverId = null;
                if (attempt > 1)
                {
                    // The server listing is requested only once the cached IDs are used up, so
                    // attempt 2 triggers the lookup and attempt 3 normally reuses its result. If
                    // the lookup yields nothing, serverId stays null and the attempt runs with
                    // automatic server choice again.
                    if (nextAlternativeIndex >= alternativeServerIds.Count)
                    {
                        foreach (int part in await TryGetAlternativeServerIdsAsync(speedTestPath, token))
                        {
                            if (!alternativeServerIds.Contains(part))
                            {
                                alternativeServerIds.Add(part);
                            }
                        }
                    }

                    // Takes the next untried ID and advances the index. Example: a lookup
                    // returning 101 and 202 gives attempt 2 server 101 and attempt 3 server 202.
                    while (nextAlternativeIndex < alternativeServerIds.Count)
                    {
                        List<int> ids = alternativeServerIds;
                        int index2 = nextAlternativeIndex++;
                        int num = ids[index2];
                        string text = num.ToString(CultureInfo.InvariantCulture);
                        if (usedServerIds.Add(text))
                        {
                            serverId = text;
                            break;
                        }
                    }
                }

                try
                {
                    string jsonOutput = await RunSpeedTestAsync(speedTestPath, serverId, token);
                    // Blank output counts as a failed attempt. Output that fails to parse throws
                    // from SpeedTestResults, is recorded by the catch below, and the loop moves on
                    // to the next attempt.
                    if (!string.IsNullOrWhiteSpace(jsonOutput))
                    {
                        SpeedTestResults(jsonOutput, speedTestData);
                        speedTestData.ErrorMessage = null;
                        return speedTestData;
                    }

                    failures.Add(new InvalidOperationException(
                        $"Attempt {attempt}{FormatServerSuffix(serverId)}: no output from Speedtest CLI."));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not counted as an attempt failure; it leaves the loop and
                    // reaches the outer handler, which reports it.
                    throw;
                }
                catch (Exception ex)
                {
                    failures.Add(new InvalidOperationException(
                        $"Attempt {attempt}{FormatServerSuffix(serverId)}: {ex.Message}", ex));
                }
            }

            // The static lookup error is reset at each lookup, so it describes the most recent
            // server listing request; it is appended only when set.
            string optionalDiagnostics = string.IsNullOrEmpty(_lastAlternativeServersError)
                ? string.Empty
                : " [alternative-server lookup: " + _lastAlternativeServersError + "]";

            // Example: three failures produce "Speed test failed after 3 attempt(s): Attempt 1
            // (auto server): ... | Attempt 2 (server 101): ... | Attempt 3 (server 202): ...".
            speedTestData.ErrorMessage = failures.Count == 0
                ? "No output from Speedtest CLI. Check internet connection." + optionalDiagnostics
                : "Speed test failed after " + failures.Count + " attempt(s): "
                  + string.Join(" | ", failures.Select(f => f.Message))
                  + optionalDiagnostics;
        }
        catch (OperationCanceledException)
        {
            speedTestData.ErrorMessage = "Speed test was cancelled.";
        }
        catch (Exception ex)
        {
            speedTestData.ErrorMessage = $"An error occurred while running the speed test: {ex}";
        }

        return speedTestData;
    }

    /// <summary>
    /// Labels an attempt in failure messages: null or empty gives " (auto server)", and "101" gives
    /// " (server 101)".
    /// </summary>
    private static string FormatServerSuffix(string serverId)
    {
        return string.IsNullOrEmpty(serverId) ? " (auto server)" : " (server " + serverId + ")";
    }

    /// <summary>
    /// Maps process architecture and OS to the bundled binary name: Linux on Arm, Arm64 and X64,
    /// and Windows only on X64. Any other combination throws NotSupportedException, and a missing
    /// file throws FileNotFoundException; both surface in TestSpeedInfoAsync's ErrorMessage.
    /// </summary>
    private static string GetSpeedTestPath()
    {
        Architecture processArchitecture = RuntimeInformation.ProcessArchitecture;
        string file = null;
        switch (processArchitecture)
        {
            case Architecture.Arm:
                if (OperatingSystem.IsLinux())
                {
                    file = "speedtest-linux-armhf";
                }
                break;
            case Architecture.Arm64:
                if (OperatingSystem.IsLinux())
                {
                    file = "speedtest-linux-aarch64";
                }
                break;
            case Architecture.X64:
                if (OperatingSystem.IsLinux())
                {
                    file = "speedtest-linux-x86_64";
                }
                else if (OperatingSystem.IsWindows())
                {
                    file = "speedtest-x86_64.exe";
                }

                break;
        }

        if (file == null)
        {
            throw new NotSupportedException(
                $"Unsupported architecture and OS combination: {processArchitecture} on {RuntimeInformation.OSDescription}.");
        }

        string fileName = file;
        // Example: on 64-bit Linux the result is <base
        // directory>/Helpers/Tools/speedtest-linux-x86_64, resolved against the application base
        // directory rather than the working directory.
        string path = Path.Combine("Helpers", "Tools", fileName);
        string speedTestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        if (!File.Exists(speedTestPath))
        {
            throw new FileNotFoundException("Speedtest CLI executable not found.", speedTestPath);
        }

        if (OperatingSystem.IsLinux())
        {
            EnsureExecutable(speedTestPath);
        }

        return speedTestPath;
    }

    // Makes sure the tool binary carries the executable bit for user, group and others.
    private static void EnsureExecutable(string path)
    {
        try
        {
            UnixFileMode mode = File.GetUnixFileMode(path);
            // ORs in the three execute bits and keeps the rest. For example, mode 0644 becomes
            // 0755, while a file already at 0755 is left untouched because mode equals required.
            UnixFileMode required = (mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute)
                                    | UnixFileMode.OtherExecute;
            if (mode != required)
            {
                File.SetUnixFileMode(path, required);
            }
        }
        catch (Exception ex)
        {
            // Wraps the failure so the message names the binary path; it ends up in ErrorMessage
            // through TestSpeedInfoAsync's outer catch.
            throw new InvalidOperationException(
                "Failed to set executable bit on Speedtest CLI '"
                + path + "': " + ex.Message, ex);
        }
    }

    private static Task<string> RunSpeedTestAsync(string speedTestPath, string serverId, CancellationToken token)
    {
        string arguments = "--accept-license --accept-gdpr -f json -u Mbps";
        if (!string.IsNullOrWhiteSpace(serverId))
        {
            arguments = arguments + " -s " + serverId;
        }

        return RunCliAsync(speedTestPath, arguments, token);
    }

    /// <summary>
    /// Fills the three measurements from the result JSON. Invalid JSON throws JsonException and a
    /// missing property throws KeyNotFoundException; the caller records both as a failed attempt.
    /// Ping latency is rounded to two decimals.
    /// </summary>
    private static void SpeedTestResults(string jsonOutput, SpeedTestData speedTestData)
    {
        using (JsonDocument jsonDocument = JsonDocument.Parse(jsonOutput))
        {
            JsonElement rootElement = jsonDocument.RootElement;
            speedTestData.PingMs = Math.Round(rootElement.GetProperty("ping").GetProperty("latency").GetDouble(), 2);
            // speedtest-cli JSON reports bandwidth in bytes/sec; divide by 125000 to get Mbps.
            speedTestData.DownloadSpeedMbps = Math.Round(rootElement.GetProperty("download").GetProperty("bandwidth")
                .GetInt64() / 125000.0, 2);
            // Uses the same conversion as download. For example, 6,250,000 bytes/sec gives
            // 6,250,000 / 125,000 = 50.00 Mbps.
            speedTestData.UploadSpeedMbps = Math.Round(rootElement.GetProperty("upload").GetProperty("bandwidth")
                .GetInt64() / 125000.0, 2);
        }
    }

    /// <summary>
    /// Returns the IDs from the first listing form that yields any, or an empty list. Only
    /// cancellation propagates; every other problem is recorded in _lastAlternativeServersError.
    /// </summary>
    private static async Task<List<int>> TryGetAlternativeServerIdsAsync(string speedTestPath, CancellationToken token)
    {
        // Reset per lookup so errors from an earlier call are not reported as current.
        _lastAlternativeServersError = null;

        // The text-mode `--servers` output is parsed first: a table whose rows start with the server ID.
        try
        {
            string textOutput = await RunCliAsync(speedTestPath, "--accept-license --accept-gdpr --servers", token);
            List<int> ids = ParseServerIdsFromText(textOutput);
            if (ids.Count > 0)
            {
                return ids;
            }

            _lastAlternativeServersError = "text-mode --servers returned no parseable server IDs";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _lastAlternativeServersError = "text-mode --servers failed: " + ex.Message;
        }

        // Fallback: try the JSON form of `--servers` before giving up.
        try
        {
            string jsonOutput = await RunCliAsync(
                speedTestPath, "--accept-license --accept-gdpr --servers -f json", token);
            List<int> ids = ParseServerIdsFromJson(jsonOutput);
            if (ids.Count > 0)
            {
                return ids;
            }

            // Appended with " | " so the reported diagnostic carries the reasons for both forms.
            _lastAlternativeServersError += " | json --servers returned no parseable server IDs";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _lastAlternativeServersError = _lastAlternativeServersError + " | json --servers failed: " + ex.Message;
        }

        return new List<int>();
    }

    /// <summary>
    /// Ignores everything up to and including the first line containing "====", then takes the
    /// leading integer of each later line. Example: "  12345  Some ISP  Some City" yields 12345,
    /// and output without a "====" line yields an empty list.
    /// </summary>
    private static List<int> ParseServerIdsFromText(string textOutput)
    {
        List<int> ids = new List<int>();
        if (string.IsNullOrWhiteSpace(textOutput))
        {
            return ids;
        }

        string[] lines = textOutput.Split('\n');

        bool inClosestSection = false;
        foreach (string rawLine in lines)
        {
            // Strips the carriage return left by splitting on '\n', so CRLF output parses too.
            string line = rawLine.TrimEnd('\r');

            if (!inClosestSection)
            {
                if (line.Contains("===="))
                {
                    inClosestSection = true;
                }

                continue;
            }

            // Inside the server table. Lines that don't begin with a numeric server ID are skipped.
            string trimmed = line.TrimStart();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // The ID ends at the first space, because the aligned columns are space-separated.
            int splitIndex = trimmed.IndexOf(' ');
            // A line with no space at all, such as a lone number, is skipped.
            if (splitIndex <= 0)
            {
                continue;
            }

            if (int.TryParse(trimmed.Substring(0, splitIndex),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int serverId))
            {
                ids.Add(serverId);
            }
        }

        return ids;
    }

    /// <summary>
    /// Accepts either a top-level array or an object with a "servers" array, taking each element's
    /// "id" as a number or a numeric string. Example: {"servers":[{"id":101},{"id":"202"}]} yields
    /// 101 and 202. Invalid JSON throws, and the caller records it.
    /// </summary>
    private static List<int> ParseServerIdsFromJson(string jsonOutput)
    {
        List<int> ids = new List<int>();
        if (string.IsNullOrWhiteSpace(jsonOutput))
        {
            return ids;
        }

        using (JsonDocument doc = JsonDocument.Parse(jsonOutput))
        {
            JsonElement root = doc.RootElement;
            JsonElement servers;
            if (root.ValueKind == JsonValueKind.Array)
            {
                servers = root;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("servers", out JsonElement s))
            {
                servers = s;
            }
            else
            {
                return ids;
            }

            if (servers.ValueKind != JsonValueKind.Array)
            {
                return ids;
            }

            foreach (JsonElement server in servers.EnumerateArray())
            {
                if (!server.TryGetProperty("id", out JsonElement idEl))
                {
                    continue;
                }

                // Non-integer or out-of-range numbers such as 1.5 fail TryGetInt32, and the entry
                // is skipped.
                if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out int idValue))
                {
                    ids.Add(idValue);
                }
                else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out int parsed))
                {
                    ids.Add(parsed);
                }
            }

            return ids;
        }
    }

    /// <summary>
    /// Runs the CLI once with the given arguments and returns its standard output. A nonzero exit
    /// code throws InvalidOperationException carrying both output streams; cancellation kills the
    /// process tree and throws OperationCanceledException.
    /// </summary>
    private static async Task<string> RunCliAsync(string speedTestPath, string arguments, CancellationToken token)
    {
        // The tool's own directory is both the working directory and the HOME fallback.
        // GetDirectoryName returns null only for a root path, hence the current-directory
        // fallback.
        string toolDirectory = Path.GetDirectoryName(speedTestPath) ?? Environment.CurrentDirectory;

        ProcessStartInfo processStartInfo = new ProcessStartInfo
        {
            FileName = speedTestPath,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = toolDirectory
        };

        // Make sure the environment variables the CLI reads at startup are populated,
        // falling back to defaults where the current process has none.
        EnsureEnv(processStartInfo, "HOME", toolDirectory);
        EnsureEnv(processStartInfo, "TMPDIR", "/tmp");
        EnsureEnv(processStartInfo, "LANG", "C.UTF-8");
        EnsureEnv(processStartInfo, "LC_ALL", "C.UTF-8");
        EnsureEnv(processStartInfo, "TERM", "dumb");

        using Process process = new Process();
        process.StartInfo = processStartInfo;
        // Registered before Start, so cancellation at any point kills the process tree. Errors
        // inside the callback, such as HasExited on a process not yet started, are swallowed.
        await using CancellationTokenRegistration _ = token.Register(delegate
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        });
        process.Start();
        // Both streams are read concurrently before waiting for exit, so a child that fills one
        // pipe cannot block while the other is drained.
        Task<string> readStdOutTask = process.StandardOutput.ReadToEndAsync(token);
        Task<string> readStdErrTask = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        string output = await readStdOutTask;
        string error = await readStdErrTask;
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Speedtest CLI '{speedTestPath} {arguments}' exited with code {process.ExitCode}. " +
                $"StdErr: {(string.IsNullOrWhiteSpace(error) ? "<empty>" : error.Trim())}. " +
                $"StdOut: {(string.IsNullOrWhiteSpace(output) ? "<empty>" : output.Trim())}");
        }

        return output;
    }

    /// <summary>
    /// Keeps a non-empty value already set on psi; otherwise copies the current process's value;
    /// otherwise uses the fallback. Example: with LANG unset everywhere, the child gets C.UTF-8.
    /// </summary>
    private static void EnsureEnv(ProcessStartInfo psi, string name, string fallback)
    {
        if (psi.Environment.ContainsKey(name) && !string.IsNullOrEmpty(psi.Environment[name]))
        {
            return;
        }

        string existing = Environment.GetEnvironmentVariable(name);
        psi.Environment[name] = string.IsNullOrEmpty(existing) ? fallback : existing;
    }
}
