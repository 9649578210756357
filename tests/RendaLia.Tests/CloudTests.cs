/*
 * Runs the server's cloud code against CloudApp started in-process on a loopback port, so each
 * test makes real HTTP calls answered from a build catalog written for this class. The tests cover
 * installer links, pull-request builds, update checks, revert, remote access without a licence,
 * licence registration and KNX matching. CloudStandInFixture writes the catalog, starts the app
 * and points BOS_CLOUD_URL at it before any test of the class runs. Afterwards it restores the
 * variable and removes its folder. Each test sets RendaLiaInstance.Server to its own TestServer,
 * and some swap its Cloud for PeerOnlyCloud. The last tests call helpers directly with no cloud.
 */
using System.Net;
using System.Runtime.InteropServices;
using BOSCloud.Data;
using BOSCommon.Data;
using BOSCommon.Dtos;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using BOSGeneral;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RendaLia.Cloud;
using RendaLia.Helpers;
using RendaLia.Helpers.Updates;
using RendaLia.OS.WireGuard;
using RendaLia.Web.Controllers;
using RendaLia.Web.Services.KnxImportAI;
using RendaLia.Web.Services.TrustedNetworks;

namespace RendaLia.Tests;

/// <summary>
/// Starts the cloud stand-in on a free loopback port with a build catalog of its own and points BOS_CLOUD_URL at it.
/// </summary>
public sealed class CloudStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// One temp folder per fixture holds the catalog and the outbox; DisposeAsync deletes it
    /// recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cloud-tests-").FullName;
    private WebApplication _app;
    private string _previousUrl;

    public async Task InitializeAsync()
    {
        // The catalog's only build and the pull request's base both use the running build's
        // version, so Find and PullRequestsFor, which compare semantic versions, match whatever
        // version the test assembly reports.
        string version = GlobalVariables.GetBosBuildVersionString();
        // Runtime id as the catalog keys its packages, e.g. x64 on Linux gives "linux-x64" and
        // Arm64 on Windows "win-arm64"; Newest and PullRequestsFor skip any entry without a
        // package under this exact key.
        string rid = $"{(OperatingSystem.IsLinux() ? "linux" : "win")}-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}";
        string data = Path.Combine(_dir, "builds.json");
        // This build has a client installer and no config installer, and one pull-request build on top of it.
        await File.WriteAllTextAsync(data, $$"""
            { "builds": [ { "version": "{{version}}", "channel": "release", "packages": { "{{rid}}": "https://downloads.example/{{version}}/p.tar.gz" },
                            "clientInstaller": "https://downloads.example/{{version}}/BOSClientSetup.msi" } ],
              "pullRequests": [ { "number": 7, "title": "Fix", "baseVersion": "{{version}}", "version": "{{version}}-pr.7",
                                  "packages": { "{{rid}}": "https://downloads.example/pr7/p.tar.gz" } } ],
              "wireGuardWindows": {}, "hardware": {} }
            """);
        // Port 0 lets the OS choose a free port; the Data and Outbox switches reach
        // CloudApp.Create as configuration keys of the same names, and the catalog file is reread
        // on every request.
        _app = CloudApp.Create(["--urls", "http://127.0.0.1:0", "--Data", data, "--Outbox", Path.Combine(_dir, "outbox")]);
        await _app.StartAsync();
        // Kept so DisposeAsync puts back whatever the process had before.
        _previousUrl = Environment.GetEnvironmentVariable("BOS_CLOUD_URL");
        // Read after StartAsync, so Urls holds the single address actually bound, port included.
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", _app.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", _previousUrl);
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}

/// <summary>
/// Shares the xUnit collection with the other server tests so none of them run in parallel while
/// this class swaps the static server and the process-wide BOS_CLOUD_URL.
/// </summary>
[Collection("Server")]
public class CloudTests : IClassFixture<CloudStandInFixture>
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test starts with its own empty Building
    /// and its own CloudClient.
    /// </summary>
    private readonly TestServer _server = new(Path.GetTempPath()) { Configuration = new() { NodeObject = new Building() }, Cloud = new CloudClient() };

    public CloudTests(CloudStandInFixture fixture)
    {
        // The fixture parameter makes xUnit start the cloud before this runs; the static instance
        // is how the code under test finds this test's server.
        RendaLiaInstance.Server = _server;
    }

    /// <summary>
    /// Kitchen path by default; the matching test passes House/Feedback to get an object answered
    /// as an unpaired status.
    /// </summary>
    private static KnxImportDto Knx(string address, string name, string dpt, string path = "House/Kitchen")
        => new() { Address = address, Name = name, Dpt = dpt, Path = path };

    [Fact]
    public async Task InstallerLinksAreFoundOrNotFoundForThisBuild()
    {
        var controller = new UrlsController(NullLogger<UrlsController>.Instance);

        // The catalog gives this build a clientInstaller, so the URL ends in the MSI name; with no
        // configInstaller, InstallerUrl answers 404, which shows up here as NotFoundObjectResult.
        var client = Assert.IsType<OkObjectResult>(await controller.GetClientInstallerUrlAsync());
        Assert.EndsWith("/BOSClientSetup.msi", (string)client.Value);
        Assert.IsType<NotFoundObjectResult>(await controller.GetConfigInstallerUrlAsync());
    }

    [Fact]
    public async Task PullRequestBuildsComeFromTheCloudAnd500WhenItIsDown()
    {
        var builds = Assert.IsType<OkObjectResult>(await new UpdatesController(_server).GetPullRequestBuildsAsync());
        // PullRequestsFor yields the one pull request based on this version, whose own version
        // carries the -pr.7 suffix.
        Assert.EndsWith("-pr.7", Assert.Single((List<UpdateData>)builds.Value).Version);

        string url = Environment.GetEnvironmentVariable("BOS_CLOUD_URL");
        // The unreachable address is in place only while the controller is constructed, and the
        // working URL is restored before the call. The 500 below is therefore expected from the
        // address the controller took when it was built, and later tests are not affected.
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", "http://127.0.0.1:1/");
        var controller = new UpdatesController(_server);
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", url);

        Assert.Equal(500, Assert.IsType<ObjectResult>(await controller.GetPullRequestBuildsAsync()).StatusCode);
        // The failure is expected to leave exactly one debug log entry on the test server.
        Assert.Single(_server.DebugLogs);
    }

    [Fact]
    public async Task UpdatesHandlerHandsTheCloudsUpdateToTheBuilding()
    {
        var handler = new UpdatesHandler();
        // Newest accepts release builds whatever channel is asked for, so the catalog's single
        // release build becomes the building's update for any type the handler requests.
        await handler.StartAsync();
        handler.Stop();

        var building = (Building)_server.Configuration.NodeObject;
        Assert.Equal(GlobalVariables.GetBosBuildVersionString(), building.UpdateVersion);
        Assert.EndsWith("/p.tar.gz", building.UpdateUrl);

        // A refresh the cloud fails keeps the update it gave before.
        _server.Cloud = new PeerOnlyCloud();
        // PeerOnlyCloud throws HttpRequestException from GetUpdatesSemanticVersion.
        await handler.StartAsync();
        handler.Stop();
        Assert.Equal(GlobalVariables.GetBosBuildVersionString(), building.UpdateVersion);
    }

    [Fact]
    public void RevertVersionIsTheHighest411InstallationOrNull()
    {
        var controller = new UpdatesController(_server);
        // With none of the directories below present, the result is null.
        Assert.Null(Assert.IsType<JsonResult>(controller.GetRevertVersion()).Value);

        // 4.11.10 must win over 4.11.9, so versions compare as numbers and not as text, and the
        // 4.12.0 directory is no 4.11 installation. These are real directories under /opt, removed
        // in finally even when the assertion fails.
        string[] dirs = ["/opt/RendaLia-4.11.9", "/opt/RendaLia-4.11.10", "/opt/RendaLia-4.12.0-old"];
        try
        {
            foreach (string dir in dirs) Directory.CreateDirectory(dir);
            Assert.Equal("4.11.10", Assert.IsType<JsonResult>(controller.GetRevertVersion()).Value);
        }
        finally
        {
            foreach (string dir in dirs) Directory.Delete(dir);
        }
    }

    [Fact]
    public async Task RevertNeedsAVersionAndHandsItToTheServer()
    {
        var controller = new UpdatesController(_server);

        // An empty version is refused with 400; a valid one is passed on and recorded once in
        // TestServer.Reverts.
        Assert.IsType<BadRequestObjectResult>(await controller.RevertAsync("", default));
        Assert.IsType<OkResult>(await controller.RevertAsync("4.11.10", default));
        Assert.Equal(["4.11.10"], _server.Reverts);
    }

    [Fact]
    public async Task RemoteAccessStaysOffWithoutALicence()
    {
        var options = Options.Create(new ForwardedHeadersOptions());
        // The trusted network service writes into the same options instance the test checks, so
        // any network it trusts shows up in KnownNetworks.
        var service = new WireGuardService(new HardwareInfo(), new TrustedNetworkService(options));

        await service.StartAsync(default);
        // Half a second for the background loop to run; it is expected to still be waiting, as the
        // cloud refuses every licence.
        await Task.Delay(500);

        // Still waiting for a licence: nothing installed, the peer network not trusted, not connected.
        Assert.False(service.ExecuteTask.IsCompleted);
        Assert.DoesNotContain(options.Value.KnownNetworks, n => n.Prefix.Equals(IPAddress.Parse("100.80.0.1")));
        Assert.False(service.IsConnected);
        await service.StopAsync(default);
    }

    [Fact]
    public async Task StoppingRemoteAccessDistrustsThePeerNetworksASyncTrusted()
    {
        var options = Options.Create(new ForwardedHeadersOptions());
        var service = new WireGuardService(new HardwareInfo(), new TrustedNetworkService(options));
        _server.Cloud = new PeerOnlyCloud();

        await service.SyncConfigurationAsync(new FakeWireGuard(), default);
        Assert.Contains(options.Value.KnownNetworks, n => n.Prefix.Equals(IPAddress.Parse("100.80.0.0")));

        // Stopped while it waits for a licence.
        await service.StartAsync(default);
        await Task.Delay(500);
        // Stopping the service while it waits must also remove the network the earlier sync
        // trusted.
        await service.StopAsync(default);
        Assert.DoesNotContain(options.Value.KnownNetworks, n => n.Prefix.Equals(IPAddress.Parse("100.80.0.0")));
    }

    [Fact]
    public async Task LicenceRegistrationIsRefusedAndTheServerStaysUnlicensed()
    {
        var license = new ServerLicense();
        bool changed = false;
        license.OnLicenseChanged += () => changed = true;

        // CloudApp's RegisterController answers 403 to every registration, so RegisterAsync
        // returns false, remote access stays disabled and OnLicenseChanged is never raised.
        Assert.False(await license.RegisterAsync(new CloudClient()));
        Assert.False(license.License.RaHubWireGuardEnabled);
        Assert.False(changed);
    }

    [Fact]
    public async Task KnxMatchingPairsControlsWithStatusObjectsFromTheRequest()
    {
        var controller = new AiController(new KnxAiService(new HttpClient()));
        var request = new KnxImportMappingRequest
        {
            Objects = [Knx("1/1/1", "Light ceiling", "1.001"), Knx("1/1/2", "Light ceiling status", "1.001"),
                Knx("1/1/3", "Dimming value", "5.001"), Knx("2/1/1", "Temperature", "9.001", "House/Feedback")],
            Templates = new() { ["1"] = ["Socket", "Light"] },
        };

        // Traced through KnxMatcher: control 1/1/1 pairs with status 1/1/2 (same group 1/1, same
        // DPT 1.001, sub-address distance 1), and its name contains Light but not Socket, so
        // template index 1 comes back as "Light". Control 1/1/3 has DPT 5.001, which no status
        // shares, so its status address is empty. Status 2/1/1 is in another group, stays unused
        // and is answered among the statuses.
        var result = Assert.IsType<OkObjectResult>((await controller.MatchKnxDevicesAsync(request, default)).Result);
        var response = Assert.IsType<KnxImportMappingResponse>(result.Value);

        var light = response.Suggestions.Single(s => s.Address == "1/1/1");
        Assert.Equal(("1/1/2", "Light"), (light.StatusAddress, light.Template));
        Assert.Equal("", response.Suggestions.Single(s => s.Address == "1/1/3").StatusAddress);
        Assert.Equal("2/1/1", Assert.Single(response.Statuses).Address);

        // A request with no objects is refused with 400.
        var empty = await controller.MatchKnxDevicesAsync(new KnxImportMappingRequest(), default);
        Assert.IsType<BadRequestObjectResult>(empty.Result);
    }

    [Fact]
    public async Task KnxMatchingAnswers502WhenTheCloudFails()
    {
        // Every call answers 503, which the controller is expected to turn into 502.
        var failing = new HttpClient(new StatusHandler(HttpStatusCode.ServiceUnavailable));
        var controller = new AiController(new KnxAiService(failing));

        var result = await controller.MatchKnxDevicesAsync(new KnxImportMappingRequest { Objects = [Knx("1/1/1", "Light", "1.001")] }, default);

        Assert.Equal(502, Assert.IsType<ObjectResult>(result.Result).StatusCode);
    }

    [Fact]
    public void SanitizerRejectsBadPairings()
    {
        var objects = new[] { Knx("1/1/1", "A", "1.001"), Knx("1/1/2", "B", "1.001"), Knx("1/1/3", "C", "5.001"), Knx("1/1/4", "D", "1.001") };
        KnxImportSuggestionDto S(string address, string status) => new() { Address = address, StatusAddress = status, Template = "" };

        // Of the six suggestions, "1/1" lacks a third part, 9/9/9 is not among the objects, 1/1/1
        // names itself as status, and 1/1/3 has DPT 5.001 against 1.001. " 1/1/4 " survives with
        // its spaces gone. 1/1/2 goes because it is already 1/1/4's status.
        var result = KnxResponseSanitizer.Sanitize(
            [S("1/1", ""), S("9/9/9", ""), S("1/1/1", "1/1/1"), S("1/1/1", "1/1/3"), S(" 1/1/4 ", "1/1/2"), S("1/1/2", "")],
            objects, KnxAiService.DeriveCategory, new Dictionary<string, HashSet<string>>());

        // Malformed, unknown, self-paired and DPT-mismatched suggestions go; a control taken as a status goes too.
        Assert.Equal(["1/1/4"], result.Select(s => s.Address));
        Assert.Equal("1/1/2", result[0].StatusAddress);
    }

    [Fact]
    public void HandshakeOutputCountsOnlyARecentHandshakeOfTheExpectedPeer()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var maxAge = TimeSpan.FromMinutes(5);
        string output = "serverKey=\t1699999900\notherKey=\t1700000000\n";

        // The clock reads 1,700,000,000 s, so serverKey's handshake at 1,699,999,900 is 100 s old,
        // inside the 300 s limit. Ten minutes later it is 700 s old and fails. A handshake time of
        // 0 counts as none, and otherKey's fresh handshake does not count for a key absent from
        // the output.
        Assert.True(WireGuardConnectionHelper.IsConnected(output, "serverKey=", now, maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected(output, "serverKey=", now.AddMinutes(10), maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected("serverKey=\t0\n", "serverKey=", now, maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected(output, "missingKey=", now, maxAge));
    }

    /// <summary>A cloud that gives peer settings and fails every update request.</summary>
    private sealed class PeerOnlyCloud : ICloud
    {
        /// <summary>
        /// Not expected to be called by these tests.
        /// </summary>
        public Task<string?> GetWireGuardWindowsInstallUrlAsync(string architecture) => throw new NotSupportedException();
        public Task<WireGuardPeerSettingsResponse> GetWireGuardPeerSettingsAsync(string key)
            => Task.FromResult(new WireGuardPeerSettingsResponse { ServerPublicKey = "server", AllowedIps = "100.80.0.0/16" });
        /// <summary>
        /// Every update request fails as a network error would.
        /// </summary>
        public Task<UpdateData> GetUpdatesSemanticVersion(string type) => throw new HttpRequestException("down");
    }

    /// <summary>
    /// Reports WireGuard installed, keys present and the interface up without touching the system,
    /// and is never connected.
    /// </summary>
    private sealed class FakeWireGuard : IWireGuard
    {
        public string PublicKey => "key";
        public bool IsInstalled() => true;
        public Task InstallAsync() => Task.CompletedTask;
        public Task<bool> EnsureKeysAsync() => Task.FromResult(true);
        public Task ApplyConfigAsync(WireGuardPeerSettingsResponse settings) => Task.CompletedTask;
        public Task<bool> EnsureInterfaceUpAsync() => Task.FromResult(true);
        public Task<bool> IsConnectedAsync(string key, DateTimeOffset now, TimeSpan maxAge) => Task.FromResult(false);
        public Task ChangeListenPortAsync() => Task.CompletedTask;
        public Task DisableAsync() => Task.CompletedTask;
    }

    private sealed class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        /// <summary>
        /// No network involved: every request gets an empty response with the given status.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status));
    }
}
