/*
 * Starts the built server as a child dotnet process to check its health and address answers on
 * both ports, its stop on SIGTERM and the exit codes of its switches, and runs the argument
 * handler in this process against the building database. A fixture hosts the program in this
 * process once for ServerCoreTests. All three classes are in the Server collection, which xUnit
 * runs one test at a time, so they do not race for Settings.json, the building folder or the
 * ports.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BOSCommon.Helpers;
using BOSCommon.Log.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Values;
using RendaLia.Database.Logs;
using RendaLia.Helpers;

namespace RendaLia.Tests;

/// <summary>
/// The built server (RendaLia.dll in the test output) run as a process, and its switches; data under /etc/BOS/RendaLia.
/// </summary>
[Collection("Server")]
public sealed class ServerStartTests
{
    /// <summary>
    /// libc kill sends a chosen signal; Process.Kill would send SIGKILL and skip the graceful stop
    /// under test.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// Writes Settings.json beside RendaLia.dll with two free ports and returns them.
    /// </summary>
    internal static (int Http, int Https) WriteSettings()
    {
        // Drawn below the ephemeral range (from 32768), where the other tests' listeners and
        // connections take their ports, so none takes one before the server binds it.
        int Free(int other)
        {
            // Draws until a port differs from the other one and is free on the any-address;
            // Free(0) excludes nothing, because 0 is never drawn.
            while (true)
                if (Random.Shared.Next(20000, 32000) is var port && port != other && PortAvailability.IsAvailable([IPAddress.Any], port))
                    return port;
        }
        var http = Free(0);
        var ports = (http, Free(http));
        // With $$ the single braces are literal JSON and the doubled ones interpolate, giving for
        // example {"HttpPort":24567,"HttpsPort":28001}.
        File.WriteAllText(SettingsPath, $$"""{"HttpPort":{{ports.Item1}},"HttpsPort":{{ports.Item2}}}""");
        return ports;
    }

    internal static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "Settings.json");

    private static Process Start(params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.ArgumentList.Add("RendaLia.dll");
        arguments.ToList().ForEach(info.ArgumentList.Add);
        return Process.Start(info)!;
    }

    [Fact]
    public async Task BuiltServerAnswersHealthAndItsAddressesOnBothPortsAndStopsCleanlyOnSigterm()
    {
        var (http, https) = WriteSettings();
        var started = DateTime.Now;
        using var server = Start();
        var output = new StringBuilder();
        // The handler runs on another thread, so appends are locked; the gathered text becomes the
        // failure message below.
        server.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        // The callback accepts every certificate, so the HTTPS requests succeed whatever
        // certificate the server presents.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            string health = null;
            // Up to 240 tries with 250 ms after each refused connection, about a minute; it ends
            // early once health answers or the process has exited.
            for (int i = 0; i < 240 && health == null && !server.HasExited; i++)
            {
                try { health = await client.GetStringAsync($"http://127.0.0.1:{http}{Program.HealthCheckUri}"); }
                catch (HttpRequestException) { await Task.Delay(250); }
            }
            Assert.True(health == "Healthy", output.ToString());
            Assert.Equal("Healthy", await client.GetStringAsync($"https://127.0.0.1:{https}{Program.HealthCheckUri}"));
            var status = JsonDocument.Parse(await client.GetStringAsync($"https://127.0.0.1:{https}/")).RootElement;
            Assert.Equal($"http://127.0.0.1:{http}", status.GetProperty("HttpAddress").GetString());
            Assert.Equal($"https://127.0.0.1:{https}", status.GetProperty("HttpsAddress").GetString());

            // Signal 15 is SIGTERM; kill returns 0 when the signal was sent.
            Assert.Equal(0, kill(server.Id, 15));
            await server.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            // Exit code 0 within 30 seconds means the host stopped on its own.
            Assert.Equal(0, server.ExitCode);
            var info = JsonSerializer.Deserialize<StartupInfo>(File.ReadAllText(Path.Combine(Program.AppDataDir, "StartupInfo.json")));
            // The stop time must follow the start time, which must follow the moment the test
            // launched the process.
            Assert.True(info.LastStartTime >= started && info.LastStopTime >= info.LastStartTime);
        }
        finally
        {
            // Kills the whole process tree if a step failed before exit, and removes Settings.json
            // so the next test writes its own.
            if (!server.HasExited) server.Kill(true);
            File.Delete(SettingsPath);
        }
    }

    /// <summary>
    /// Each switch ends the process: an unknown one with 2, the failed remote access removal with 1
    /// and --init with 0, each printing the given text.
    /// </summary>
    [Theory]
    [InlineData("--no-such-switch", 2, "Unrecognized command or argument '--no-such-switch'")]
    [InlineData("--remove-wireguard-configuration", 1, "Failed to remove the remote access configuration")]
    [InlineData("--init", 0, "Creating the bos.service")]
    public async Task ExitingSwitchesEndTheProcessWithTheirCode(string argument, int exitCode, string printed)
    {
        using var process = Start(argument);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Reading starts before the wait, so a full stdout pipe cannot stall the child while
            // the test waits for it to exit; one 60 second token bounds both.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            Assert.Equal(exitCode, process.ExitCode);
            Assert.Contains(printed, await output);
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }
    }

    [Fact]
    public async Task SwitchesClearTheBlocklistSetTheFlagsAndDeleteTheBuilding()
    {
        // The connection string Program opens the building's database with (pooled).
        var options = new DbContextOptionsBuilder<ConfigurationContext>()
            .UseSqlite($"Data Source={Path.Combine(Program.BuildingDir, ConfigurationContext.FileName)}").Options;
        // The folder must exist before Migrate; the seeded row gives --clear-blocklist something
        // to remove.
        Directory.CreateDirectory(Program.BuildingDir);
        await using (var db = new ConfigurationContext(options))
        {
            await db.Database.MigrateAsync();
            db.Blocklist.Add(new BlocklistItem { Address = IPAddress.Parse("203.0.113.5"), LastBlockedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // The global flags are saved and restored, because other tests in this process read them.
        var (bypass, prevent) = (GlobalFlags.BypassAuthentication, GlobalFlags.PreventMessaging);
        try
        {
            await Program.HandleArgumentsAsync(["--clear-blocklist", "--password-bypass", "--prevent-messaging"]);
            await using (var db = new ConfigurationContext(options)) Assert.False(await db.Blocklist.AnyAsync());
            Assert.True(GlobalFlags.BypassAuthentication && GlobalFlags.PreventMessaging);

            await Program.HandleArgumentsAsync(["--delete-building"]);
            Assert.False(Directory.Exists(Program.BuildingDir));
            // The server then opens a new database, not the deleted one a pooled connection still holds.
            Directory.CreateDirectory(Program.BuildingDir);
            // A new file has no tables, so sqlite_master is empty; AS Value names the column that
            // SqlQueryRaw<string> maps to.
            await using (var db = new ConfigurationContext(options)) Assert.Empty(await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master").ToListAsync());
        }
        finally
        {
            (GlobalFlags.BypassAuthentication, GlobalFlags.PreventMessaging) = (bypass, prevent);
            // The pooled connections are released before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Program.BuildingDir, true);
        }
    }
}

/// <summary>
/// Starts the program's host in this process the way the Windows service wrapper does (<see cref="RendaLiaMain.Load"/>).
/// </summary>
public sealed class ProgramHostFixture : IDisposable
{
    private readonly RendaLiaMain _service = new();

    /// <summary>
    /// Settings are written first because Load starts the host; Server is the RendaLiaMain that the
    /// running host resolves from its services.
    /// </summary>
    public ProgramHostFixture()
    {
        ServerStartTests.WriteSettings();
        _service.Load();
        Server = Program.WebApp.Services.GetRequiredService<RendaLiaMain>();
    }

    public RendaLiaMain Server { get; }

    public void Dispose()
    {
        _service.Close();
        File.Delete(ServerStartTests.SettingsPath);
    }
}

/// <summary>
/// The class fixture gives every test here the same running host, built once and disposed after the
/// last test.
/// </summary>
[Collection("Server")]
public sealed class ServerCoreTests(ProgramHostFixture host) : IClassFixture<ProgramHostFixture>
{
    [Fact]
    public async Task SpeedTestFiguresAreRecordedInTheDevicesLog()
    {
        // Matches device log entries for the speed test from this moment on.
        var filter = new LogFilter { SearchText = "device:\"speed test\"", StartTime = DateTime.Now };
        await host.Server.SpeedTestAsync();

        var log = new Log();
        // The entry may arrive after SpeedTestAsync returns, so this polls up to 100 times at 50
        // ms, about five seconds.
        for (int i = 0; i < 100 && log.GetDeviceLogMessages(filter).Count == 0; i++) await Task.Delay(50);
        Assert.Matches(@"^Information: Ping [\d.]+ ms, download [\d.]+ Mbit/s, upload [\d.]+ Mbit/s$", Assert.Single(log.GetDeviceLogMessages(filter)).Message);
        log.DisconnectDatabase();
    }

    [Fact]
    public async Task SmartHomeEndpointsAnswerCallersWithoutCredentialsWith401()
    {
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Program.HttpPort}/") };
        foreach (var path in new[] { "api/google/SmartHome", "api/Alexa/AlexaV3" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(path, new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public void ToggleMessagingFlipsTheFlagAndReportsWhetherMessagingIsOn()
    {
        // The toggle reports whether messaging is on afterwards: if prevented is false, the flag
        // becomes true and false is returned, so each return equals the flag as it was before that
        // call.
        bool prevented = GlobalFlags.PreventMessaging;
        try
        {
            Assert.Equal(prevented, host.Server.ToggleMessaging());
            Assert.Equal(!prevented, GlobalFlags.PreventMessaging);
            Assert.Equal(!prevented, host.Server.ToggleMessaging());
        }
        finally
        {
            GlobalFlags.PreventMessaging = prevented;
        }
    }
}
