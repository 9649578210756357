/*
 * Starts the server process. Main fixes the culture, applies the command-line switches (some of
 * which end the process), builds the web host, and then runs it either under the Windows service
 * controller or directly. Building first does per-OS chores: on Linux it installs the shell
 * config, monitor unit and network file, and on Windows it carries over old settings. It then
 * reads ports and creates the certificate in the background while services are registered, and
 * binds Kestrel only to ports that are free. HttpPort, HttpsPort, ServerCertificate and WebApp are
 * set during building and read afterwards, and every path property derives from one per-OS data
 * root.
 */
using BOSCommon;
using BOSCommon.Database;
using BOSCommon.Docker;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSGeneral;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Docker;
using RendaLia.Health;
using RendaLia.Helpers;
using RendaLia.Helpers.Updates;
using RendaLia.Http.Helpers;
using RendaLia.OS.Systemd;
using RendaLia.OS.WireGuard;
using RendaLia.Services;
using RendaLia.Web.Authentication;
using RendaLia.Web.Extensions;
using RendaLia.Web.Middleware;
using RendaLia.Web.Services.Blocklist;
using RendaLia.Web.Services.Server.Interfaces;
using RendaLia.Web.Services.TrustedNetworks;

using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System;
using System.CommandLine;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using static RendaLia.OS.WireGuard.WireGuardWindows;

namespace RendaLia;

public static class Program
{
    /// <summary>
    /// Set once the port task is joined in BuildWebAppAsync; zero until then.
    /// </summary>
    public static int HttpPort;
    public static int HttpsPort;
    /// <summary>
    /// Loaded or created as Certificate.pfx in LocalDir and bound to the HTTPS listener.
    /// </summary>
    public static System.Security.Cryptography.X509Certificates.X509Certificate2 ServerCertificate;
    /// <summary>
    /// Assigned by BuildWebAppAsync and null before it runs, so BOSService has to be constructed
    /// after building, as Main does.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.WebApplication WebApp;

    public const string BOS = "BOS";
    public const string ApplicationName = "RendaLia";
    public const string HealthCheckUri = "/api/health";

    public static async Task Main(string[] arguments)
    {
        SetSystemCulture();
        await HandleArgumentsAsync(arguments);
        await BuildWebAppAsync(arguments);

        // Only a Windows process with no interactive user is treated as started by the service
        // controller; a console on Windows and every Linux run start the host directly.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive)
        {
            // ServiceBase.Run blocks until the service stops; the host itself is started from
            // BOSService.OnStart.
            ServiceBase.Run(new BOSService(WebApp));
        }
        else
        {
            await WebApp.RunAsync();
        }
    }

    /// <summary>
    /// Builds <see cref="WebApp"/> as Main starts it, after the switches; the 001 service wrapper
    /// starts the same host through <see cref="RendaLiaMain.Load"/>.
    /// </summary>
    public static async Task BuildWebAppAsync(string[] arguments)
    {

        // Snapshot whether an existing 4.11.x installation (with its configuration
        // on the old path) is present.
        bool updatingFrom411 = File.Exists(Path.Combine(BuildingDir, "Configuration.bin"));

        if (OperatingSystem.IsLinux())
        {
            // Install the fish configuration for the comfort user, if its directory exists.
            string fishConfig = Path.Combine("/", "home", "comfort", ".config", "fish", "config.fish");
            // Installs only when the fish config directory already exists; no directory is created
            // here.
            if (Directory.Exists(Path.GetDirectoryName(fishConfig)))
            {
                // The shipped script is staged in /tmp and then moved over the existing config,
                // with overwrite on for both steps.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Helpers", "Scripts", "config.fish"),
                          "/tmp/config.fish", true);
                File.Move("/tmp/config.fish", fishConfig, true);
            }

            // Install or refresh bos-server-monitor.service, then start or restart it.
            bool monitorChanged = await Systemd.InstallServerMonitorServiceAsync();

            // On a server updated from 4.11.x, prepare the migration.
            if (updatingFrom411)
            {
                await Update411To412.PrepareLinuxAsync(CancellationToken.None);
            }

            // daemon-reload makes systemd read the unit written above before it is enabled. The
            // monitor is restarted only when its unit changed; otherwise start is used, which
            // leaves an already running monitor as it is.
            BOSCommon.Helpers.Hardware.OS.StartProcessSync("systemctl", "daemon-reload", "");
            BOSCommon.Helpers.Hardware.OS.StartProcessSync("systemctl", "enable bos-server-monitor", "");
            BOSCommon.Helpers.Hardware.OS.StartProcessSync("systemctl", monitorChanged ? "restart bos-server-monitor" : "start bos-server-monitor", "");

            // Bring the eth0 network unit up to date for this version.
            try
            {
                // Receives the unit path, a marker file in LocalDir and this build's normalized
                // version, plus two callbacks: one returns the first line of systemctl --version,
                // or an empty string if there is none, and the other runs networkctl reload.
                Network.NetworkFileUpdate.Outcome networkFileOutcome = await Network.NetworkFileUpdate.RunAsync(
                    "/etc/systemd/network/eth0.network",
                    Path.Combine(LocalDir, "NetworkFileUpdatedFor.txt"),
                    GlobalVariables.InformationalVersion.ToNormalizedString(),
                    () => BOSCommon.Helpers.Hardware.OS.StartProcessLines("systemctl", "--version", "").FirstOrDefault() ?? "",
                    () =>
                    {
                        BOSCommon.Helpers.Hardware.OS.StartProcess("networkctl", "reload", "");
                    });
                Console.WriteLine("eth0.network on this version: " + networkFileOutcome.ToString());
            }
            catch (Exception eth0Ex)
            {
                // Any exception here is only written to the console and building continues, so a
                // failing network file update does not stop the server from starting.
                Console.WriteLine("Bringing eth0.network up to date failed: " + eth0Ex);
            }
        }

        // On a Windows server updated from 4.11.x, carry over the old settings.
        if (OperatingSystem.IsWindows() && updatingFrom411)
        {
            // Windows counterpart of the Linux preparation; it runs only when the old
            // configuration file was found at the start of this method.
            Update411To412.CopyOver411Settings();
        }

        // Read or create ports in parallel with certificate generation.
        var portTask = PortSettings.ReadOrCreateAsync();

        // BuildingDir must exist before SQLite opens the database file inside it; CreateDirectory
        // also creates AppDataDir on the way.
        if (Directory.Exists(BuildingDir) == false)
        {
            Directory.CreateDirectory(BuildingDir);
        }

        // The server certificate lives in LocalDir.
        var certPath = Path.Combine(LocalDir, "Certificate.pfx");
        // Certificate creation runs on the thread pool. Like the port task started above, it is
        // only awaited after hardware detection and service registration, so that work overlaps.
        var certificateTask = Task.Run(() => Certificate.CreateCertificate(certPath, "RenriLia"));

        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = arguments,
            ContentRootPath = AppContext.BaseDirectory
        });

        // Detect hardware info early to determine database journal mode
        var hardwareInfo = new HardwareInfo();
        await hardwareInfo.GetHardwareInfoAsync();
        builder.Services.AddSingleton(hardwareInfo);

        // Register the factory for singleton services
        builder.Services.AddDbContextFactory<ConfigurationContext>(options =>
        {
            // Each context from the factory opens the file under BuildingDir, for example
            // /etc/BOS/RendaLia/Building/ followed by ConfigurationContext.FileName on Linux.
            options.UseSqlite(ConnectionString);
            options.AddInterceptors(new SqlitePragmaInterceptor(hardwareInfo.IsSdCardHardware));
        });

        // Register services/multiservices
        builder.Services
            .AddSingleton<IServer, RendaLiaMain>()
            .AddSingleton<RendaLiaMain>(sp => (RendaLiaMain)sp.GetRequiredService<IServer>())
            .AddSingleton<IServerContext>(sp => (IServerContext)sp.GetRequiredService<IServer>())
            .AddSingleton<IValueService, ValueService>()
            .AddSingleton<INodeObjectWriteService, NodeObjectWriteService>()
            .AddSingleton<NodeService>()
            .AddSingleton<IBlocklistService, BlocklistService>()
            .AddSingleton<ITrustedNetworkService, TrustedNetworkService>()
            .AddSingleton<WireGuardService>()
            .AddSingleton<IWireGuardConnectionStatus>(sp => sp.GetRequiredService<WireGuardService>())
            .AddSingleton<IDockerManager, DockerManager>()
            .AddFileSystemServices()
            .AddDatabaseServices()
            .AddRepositoryServices()
            .AddConfigurationServices()
            .AddArchiveServices()
            .AddUploadsServices()
            .AddAiServices();
        // UseForwardedHeaders later applies these options, which TrustedNetworkOptions fills in.
        builder.Services.Configure<ForwardedHeadersOptions>(TrustedNetworkOptions.Configure);

        // RendaLiaMain and WireGuardService are resolved from their existing singletons so the
        // hosted service and the injected service are the same instance.
        builder.Services
        // Register the background services
            .AddHostedService<RendaLiaMain>(sp => (RendaLiaMain)sp.GetRequiredService<IServer>())
            .AddHostedService<SpeedTestService>()
            .AddHostedService<BlocklistLastBlockedFlushService>()
            .AddHostedService<WireGuardService>(sp => sp.GetRequiredService<WireGuardService>());

        // Configure log levels
        builder.Logging
            .ClearProviders()
            .AddConsole()
            .AddFilter("Microsoft.EntityFrameworkCore.Database.Command", LogLevel.Warning);

        // Joins the port task; a failure in reading or creating ports surfaces here as an
        // exception from this method.
        int httpPort, httpsPort;
        (httpPort, httpsPort) = await portTask;
        HttpPort = httpPort;
        HttpsPort = httpsPort;
        // The HTTPS listener configured below needs the certificate in place.
        ServerCertificate = await certificateTask;

        // Each port is bound on every IPv4 address; IPAddress.Any does not cover IPv6.
        var listenAddresses = new[] { IPAddress.Any };

        // Ports are probed before Kestrel binds, so a busy port drops its listener instead of
        // failing the bind. For example, with HTTP 80 taken and HTTPS 443 free, only the HTTPS
        // listener is added and a warning is printed. With both taken, the method throws and the
        // server does not start.
        bool httpAvailable = PortAvailability.IsAvailable(listenAddresses, HttpPort);
        bool httpsAvailable = PortAvailability.IsAvailable(listenAddresses, HttpsPort);

        if (!httpAvailable && !httpsAvailable)
        {
            throw new InvalidOperationException(
                $"bOS Server cannot start: neither HTTP port {HttpPort} nor HTTPS port {HttpsPort} is available.");
        }

        if (!httpAvailable)
        {
            OutputHelper.Warning($"HTTP port {HttpPort} is not available, listening on HTTPS port {HttpsPort} only.");
        }

        if (!httpsAvailable)
        {
            OutputHelper.Warning($"HTTPS port {HttpsPort} is not available, listening on HTTP port {HttpPort} only.");
        }

        // Enable Kestrel
        builder.WebHost.ConfigureKestrel(options =>
        {
            foreach (var ip in listenAddresses)
            {
                if (httpAvailable)
                {
                    options.Listen(ip, HttpPort, listenOptions =>
                    {
                        // The cleartext listener speaks HTTP/1.1 only; HTTP/2 is offered on the
                        // TLS listener, where ALPN lets clients negotiate it.
                        listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http1;
                    });
                }

                if (httpsAvailable)
                {
                    options.Listen(ip, HttpsPort, listenOptions =>
                    {
                        // ServerCertificate is read when Kestrel applies these options, and by
                        // then it has been awaited above.
                        listenOptions.UseHttps(ServerCertificate);
                        listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http1AndHttp2;
                    });
                }
            }
        });

        // Replaces Identity's default claims factory, so principals for signed-in users are built
        // by BosUserClaimsPrincipalFactory.
        builder.Services.AddScoped<Microsoft.AspNetCore.Identity.IUserClaimsPrincipalFactory<User>, BosUserClaimsPrincipalFactory>();

        // Users and roles are kept through the custom stores; the default token providers supply
        // tokens such as password reset tokens.
        builder.Services.AddIdentity<User, BosIdentityRole>()
        .AddUserStore<BosUserStore>()
        .AddRoleStore<BosRoleStore>()
        .AddDefaultTokenProviders();

        // The stock SecurityStampValidator for User is created with its dependencies from the
        // container, then wrapped together with the server instance by
        // PostponingSecurityStampValidator.
        builder.Services.AddScoped<Microsoft.AspNetCore.Identity.ISecurityStampValidator>(sp =>
            new PostponingSecurityStampValidator(
                Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<Microsoft.AspNetCore.Identity.SecurityStampValidator<User>>(sp),
                sp.GetRequiredService<IServer>()));

        builder.Services.AddAuthorization(options =>
        {
            // The Administrator policy passes only for users in the role of the same name.
            options.AddPolicy("Administrator", policy =>
                policy.RequireRole("Administrator"));
        });

        // Adds an extra scheme named RPCAuthentication beside the Identity cookie scheme that
        // AddIdentity makes the default.
        builder.Services.AddAuthentication()
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, RpcAuthenticationHandler>(
                "RPCAuthentication", null);

        builder.Services.ConfigureApplicationCookie(options =>
        {
            options.LoginPath = "/API/Account/Login";
            options.LogoutPath = "/API/Account/Logout";
            // An unauthenticated request gets 401 instead of the cookie handler's redirect to
            // LoginPath, so API callers receive a status code rather than an HTML redirect.
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
        });

        builder.Services.AddResponseCompression(options =>
        {
            // Compression also covers HTTPS responses, which ASP.NET Core leaves off by default.
            options.EnableForHttps = true;
        });

        builder.Services.AddControllers()
            .AddApplicationPart(System.Reflection.Assembly.GetExecutingAssembly())
            .AddJsonOptions(opts =>
            {
                // Converters are added in BosSerializer's order; System.Text.Json uses the first
                // converter in the list that handles a type, so that order decides overlaps.
                foreach (var c in BosSerializer.DefaultConverters)
                {
                    opts.JsonSerializerOptions.Converters.Add(c);
                }
                // Raise the 64-level default depth for large model graphs.
                opts.JsonSerializerOptions.MaxDepth = 256;
            }); //Add Controllers

        // The check result is served at HealthCheckUri once it is mapped at the end of the
        // pipeline.
        builder.Services.AddHealthChecks()
            .AddCheck<ConfigurationDbHealthCheck>("Configuration Database");

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddOpenApiDocument();

        // Enable systemd hosting
        if (OperatingSystem.IsLinux())
        {
            // Ties the host's lifetime and console log format to systemd when running as a unit;
            // outside systemd these calls have no effect.
            builder.Services.AddSystemd();
            builder.Host.UseSystemd();
        }

        // From here the registrations are fixed and services can be resolved from WebApp.Services.
        WebApp = builder.Build();

        // Check the key ring right after it exists and before the first protected
        // response.
        {
            var keyRingLogger = WebApp.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("KeyRingRepair");
            try
            {
                // Works on the default file-system key directory; any error is logged and startup
                // goes on.
                KeyRingRepair.RenameUnreadableKeys(FileSystemXmlRepository.DefaultKeyStorageDirectory, keyRingLogger);
            }
            catch (Exception ex)
            {
                keyRingLogger.LogError(ex, "Checking the key ring failed; the server starts without the check.");
            }
        }

        // First in the pipeline, so everything after it sees the client address and scheme taken
        // from forwarded headers that the trusted-network options accept.
        WebApp.UseForwardedHeaders();

        WebApp.UseResponseCompression();

        // Routing runs before the two custom middlewares, so they can see the selected endpoint;
        // the endpoint itself executes only after authorization.
        WebApp.UseRouting();

        WebApp.UseMiddleware<BlocklistMiddleware>();
        WebApp.UseMiddleware<LegacyWebServiceMiddleware>();

        // Authentication has to come before authorization so that policies see the signed-in user.
        WebApp.UseAuthentication();
        WebApp.UseAuthorization();

        WebApp.MapControllers();

        WebApp.MapHealthChecks(HealthCheckUri);
    }

    public static void SetSystemCulture()
    {
        // Drops cached culture data so it is read again from the system.
        CultureInfo.CurrentCulture.ClearCachedData();
        // Threads without a culture of their own format invariantly, for example 1.5 rather than
        // 1,5.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Root of all per-instance directories: /etc/BOS on Linux, and BOS under the roaming
    /// application data folder elsewhere.
    /// </summary>
    private static readonly string _appDataRoot = OperatingSystem.IsLinux()
        ? "/etc/BOS"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BOS");

    /// <summary>
    /// Folder of the executing assembly, computed again on each read.
    /// </summary>
    public static string ServerDir => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    private static string InstanceFolderName => ApplicationName;
    /// <summary>
    /// On Linux this gives /etc/BOS/RendaLia, so LocalDir is /etc/BOS/RendaLia/Local and
    /// BuildingDir is /etc/BOS/RendaLia/Building.
    /// </summary>
    public static string AppDataDir => Path.Combine(_appDataRoot, InstanceFolderName);
    public static string LocalDir => Path.Combine(AppDataDir, "Local");
    public static string TempDir => Path.Combine(AppDataDir, "Temp");
    /// <summary>
    /// Under the system temp path, for example /tmp/BOS/RendaLia on Linux.
    /// </summary>
    public static string SystemTempDir => Path.Combine(System.IO.Path.GetTempPath(), BOS, InstanceFolderName);
    /// <summary>
    /// Backups sit outside AppDataDir, so deleting BuildingDir leaves them in place.
    /// </summary>
    private static readonly string _backupsDir = OperatingSystem.IsLinux()
        ? "/var/lib/renrilia/backups"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "renrilia", "backups");
    public static string BackupsDir => _backupsDir;
    /// <summary>
    /// Holds the configuration database, Data and Media; --delete-building removes all of it.
    /// </summary>
    public static string BuildingDir => Path.Combine(AppDataDir, "Building");
    public static string DataDir => Path.Combine(BuildingDir, "Data");
    public static string MediaDir => Path.Combine(BuildingDir, "Media");
    public static string DockerDir => Path.Combine(AppDataDir, "Docker");
    /// <summary>
    /// Shared by the DbContext factory and --clear-blocklist, so both open the same file.
    /// </summary>
    private static string ConnectionString =>
        $"Data Source={Path.Combine(BuildingDir, ConfigurationContext.FileName)}";
    #region Arguments

    /// <summary>
    /// Called by Main before building and again by BOSService.OnStart. Switches are handled in a
    /// fixed order, and both --init and --remove-wireguard-configuration end the process, so the
    /// switches after them in that order never act.
    /// </summary>
    public static async Task HandleArgumentsAsync(string[] arguments)
    {
        // Create required variables
        var parseResult = ServerArguments.Parse(arguments);
        // Any parse error, such as an unknown switch, prints every message and exits with code 2
        // before any switch acts.
        if (parseResult.Errors.Count > 0)
        {
            foreach (var error in parseResult.Errors)
            {
                OutputHelper.Console(error.Message, "LOG");
            }
            Environment.Exit(2);
        }
        // --init
        if (parseResult.GetValue(ServerArguments.Init))
        {
            // Installs the services and exits with code 0 without building the host.
            await Systemd.InstallServicesAsync();
            Environment.Exit(0);
        }
        // --remove-wireguard-configuration
        if (parseResult.GetValue(ServerArguments.RemoveWireGuardConfiguration))
        {
            try
            {
                // Exit code 0 on success and 1 on failure let a caller tell the two outcomes
                // apart.
                await WireGuardWindows.RemoveConfigurationAsync();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                OutputHelper.Console($"Failed to remove the remote access configuration: {ex}", "ERROR");
                Environment.Exit(1);
            }
        }
        // --clear-blocklist
        if (parseResult.GetValue(ServerArguments.ClearBlocklist))
        {
            var options = new DbContextOptionsBuilder<ConfigurationContext>()
                .UseSqlite(ConnectionString).Options;
            var cdb = new ConfigurationContext(options);
            try
            {
                // Migrating first makes sure the Blocklist table exists, even on a new or older
                // database file.
                await cdb.Database.MigrateAsync();
                // ExecuteDeleteAsync deletes in one SQL statement without loading rows, so
                // SaveChangesAsync finds no tracked changes to write.
                await cdb.Blocklist.ExecuteDeleteAsync();
                await cdb.SaveChangesAsync();
                OutputHelper.Console("Blocklist cleared.", "LOG");
            }
            finally
            {
                await cdb.DisposeAsync();
            }
        }
        // --password-bypass
        if (parseResult.GetValue(ServerArguments.PasswordBypass))
        {
            // Set before the host is built, so every component that reads the flag sees it from
            // the start.
            GlobalFlags.BypassAuthentication = true;
        }
        // --delete-building
        if (parseResult.GetValue(ServerArguments.DeleteBuilding) && Directory.Exists(BuildingDir))
        {
            // Deletes the building directory with all its data and media; this runs before the
            // 4.11.x check in Main, so that check then sees no old configuration. Pooled connections
            // (--clear-blocklist leaves one) would keep serving the deleted database.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Recursive delete of everything under BuildingDir; BuildWebAppAsync recreates the
            // directory empty afterwards.
            Directory.Delete(BuildingDir, true);
            OutputHelper.Console("Building directory cleared.", "LOG");
        }
        // --prevent-messaging
        if (parseResult.GetValue(ServerArguments.PreventMessaging))
        {
            // Like the bypass flag, this is set process-wide before the host exists.
            GlobalFlags.PreventMessaging = true;
        }
    }
    #endregion Arguments
}
