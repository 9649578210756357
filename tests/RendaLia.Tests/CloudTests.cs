using System.Net;
using BOSCommon.Dtos;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using RendaLia.Cloud;
using RendaLia.OS.WireGuard;
using RendaLia.Web.Controllers;
using RendaLia.Web.Services.KnxImportAI;

namespace RendaLia.Tests;

/// <summary>
/// Starts the cloud stand-in on a free loopback port with a build catalog of its own and points BOS_CLOUD_URL at it.
/// </summary>
public sealed class CloudStandInFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cloud-tests-").FullName;
    private WebApplication _app;
    private string _previousUrl;

    public async Task InitializeAsync()
    {
        string version = BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString();
        string data = Path.Combine(_dir, "builds.json");
        // This build has a client installer and no config installer.
        await File.WriteAllTextAsync(data, $$"""
            { "builds": [ { "version": "{{version}}", "channel": "release", "packages": { "linux-x64": "https://downloads.example/p.tar.gz" },
                            "clientInstaller": "https://downloads.example/{{version}}/BOSClientSetup.msi" } ],
              "pullRequests": [], "wireGuardWindows": {}, "hardware": {} }
            """);
        _app = CloudApp.Create(["--urls", "http://127.0.0.1:0", "--Data", data, "--Outbox", Path.Combine(_dir, "outbox")]);
        await _app.StartAsync();
        _previousUrl = Environment.GetEnvironmentVariable("BOS_CLOUD_URL");
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", _app.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("BOS_CLOUD_URL", _previousUrl);
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}

public class CloudTests : IClassFixture<CloudStandInFixture>
{
    private static KnxImportDto Knx(string address, string name, string dpt, string path = "House/Kitchen")
        => new() { Address = address, Name = name, Dpt = dpt, Path = path };

    [Fact]
    public async Task InstallerLinksAreFoundOrNotFoundForThisBuild()
    {
        var controller = new UrlsController(NullLogger<UrlsController>.Instance);

        var client = Assert.IsType<OkObjectResult>(await controller.GetClientInstallerUrlAsync());
        Assert.EndsWith("/BOSClientSetup.msi", (string)client.Value);
        Assert.IsType<NotFoundObjectResult>(await controller.GetConfigInstallerUrlAsync());
    }

    [Fact]
    public async Task LicenceRegistrationIsRefusedAndTheServerStaysUnlicensed()
    {
        var license = new ServerLicense();
        bool changed = false;
        license.OnLicenseChanged += () => changed = true;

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

        var result = Assert.IsType<OkObjectResult>((await controller.MatchKnxDevicesAsync(request, default)).Result);
        var response = Assert.IsType<KnxImportMappingResponse>(result.Value);

        var light = response.Suggestions.Single(s => s.Address == "1/1/1");
        Assert.Equal(("1/1/2", "Light"), (light.StatusAddress, light.Template));
        Assert.Equal("", response.Suggestions.Single(s => s.Address == "1/1/3").StatusAddress);
        Assert.Equal("2/1/1", Assert.Single(response.Statuses).Address);

        var empty = await controller.MatchKnxDevicesAsync(new KnxImportMappingRequest(), default);
        Assert.IsType<BadRequestObjectResult>(empty.Result);
    }

    [Fact]
    public async Task KnxMatchingAnswers502WhenTheCloudFails()
    {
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

        Assert.True(WireGuardConnectionHelper.IsConnected(output, "serverKey=", now, maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected(output, "serverKey=", now.AddMinutes(10), maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected("serverKey=\t0\n", "serverKey=", now, maxAge));
        Assert.False(WireGuardConnectionHelper.IsConnected(output, "missingKey=", now, maxAge));
    }

    private sealed class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status));
    }
}
