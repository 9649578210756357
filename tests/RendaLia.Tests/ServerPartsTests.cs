/*
 * Tests server pieces that work apart from the host: the speed test figures, the network address
 * rules, a network file rewritten once per version, a firewall script run once per rule version,
 * start-up of the lights and button without GPIO, and the Docker create parameters. xUnit makes a
 * new instance for each test, so every test has its own temporary folder, which Dispose deletes
 * with its contents.
 */
using BOSCommon.Docker;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Services.Network;
using Docker.DotNet.Models;
using RendaLia.Docker;
using RendaLia.Helpers;
using RendaLia.Network;
using RendaLia.OS;

namespace RendaLia.Tests;

public class ServerPartsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("server-parts-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SpeedTestRunsTheBundledToolAndReadsItsFigures()
    {
        // Runs a real speed test, so it needs network access.
        var data = await SpeedTestHelper.TestSpeedInfoAsync(CancellationToken.None);

        Assert.Null(data.ErrorMessage);
        Assert.True(data.DownloadSpeedMbps > 0 && data.UploadSpeedMbps > 0);
        Assert.True(data.PingMs >= 0);
    }

    [Fact]
    public void AddressRulesOfTheNetworkSettings()
    {
        Assert.True(NetworkValidation.IsValidIPv4("192.168.1.10"));
        // Three octets are too few, and 256 exceeds what an octet can hold.
        Assert.False(NetworkValidation.IsValidIPv4("192.168.1"));
        Assert.False(NetworkValidation.IsValidIPv4("256.1.1.1"));
        Assert.True(NetworkValidation.IsValidSubnetMask("255.255.240.0"));
        Assert.False(NetworkValidation.IsValidSubnetMask("255.0.255.0"));
        Assert.False(NetworkValidation.IsValidSubnetMask("0.0.0.0"));
        // Two "::" groups make the text unparseable, so no address family is returned.
        Assert.Null(NetworkValidation.GetAddressFamily("fe80::1::2"));

        var ipv6 = new NetworkAdapterSettings { IPv6Static = true, IPv6ServerIP = "2001:db8::5", IPv6PrefixLength = 0 };
        // Throws matches exactly Exception, not a subclass; prefix length 0 is refused and 64
        // passes without throwing.
        Assert.Throws<Exception>(() => NetworkValidation.ValidateIPv6Static(ipv6));
        ipv6.IPv6PrefixLength = 64;
        NetworkValidation.ValidateIPv6Static(ipv6);
    }

    [Fact]
    public async Task NetworkFileIsStandardizedOncePerVersionAndHandEditsAreLeftAlone()
    {
        string file = Path.Combine(_dir, "eth0.network"), marker = Path.Combine(_dir, "marker", "done.txt");
        await File.WriteAllTextAsync(file, "[Match]\nName=eth0\n[Network]\nDHCP=no\nAddress=192.168.1.20/24\nGateway=192.168.1.1\nDNS=192.168.1.1\n");
        int reloads = 0;

        // First run at 4.12.0: DHCP=no is dropped, three lines go in after [Network], the address
        // lines stay, and the reload callback runs once.
        Assert.Equal(NetworkFileUpdate.Outcome.Rewritten, await NetworkFileUpdate.RunAsync(file, marker, "4.12.0", () => "systemd 252 (252.39-1)", () => reloads++));
        Assert.Equal("[Match]\nName=eth0\n[Network]\nLinkLocalAddressing=ipv4\nIPv4LLStartAddress=169.254.100.100\nIPv6AcceptRA=no\nAddress=192.168.1.20/24\nGateway=192.168.1.1\nDNS=192.168.1.1\n", await File.ReadAllTextAsync(file));
        // The same version again reports AlreadyDone with no rewrite and no reload, so reloads
        // stays at 1.
        Assert.Equal(NetworkFileUpdate.Outcome.AlreadyDone, await NetworkFileUpdate.RunAsync(file, marker, "4.12.0", () => "systemd 252", () => reloads++));
        Assert.Equal(1, reloads);

        const string handEdited = "[Match]\nName=eth0\n[Network]\n# mine\nDHCP=ipv4\n";
        await File.WriteAllTextAsync(file, handEdited);
        // A newer version meets a changed body, reports HandEdited and leaves the file exactly as
        // written.
        Assert.Equal(NetworkFileUpdate.Outcome.HandEdited, await NetworkFileUpdate.RunAsync(file, marker, "4.13.0", () => "systemd 252", () => reloads++));
        Assert.Equal(handEdited, await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task FirewallScriptRunsOncePerRuleVersionAndAHungScriptLeavesNoMarker()
    {
        string marker = Path.Combine(_dir, "Local", "IpOptionsFilterAppliedFor.txt");
        int runs = 0;
        Func<Task<string>> script = () => { runs++; return Task.FromResult("applied with nftables"); };

        // Task.Delay(-1) never ends, so the 50 ms limit throws and no marker is written, which
        // lets the next call run the script.
        await Assert.ThrowsAsync<TimeoutException>(() => IpOptionsFilter.RunOnceAsync(marker, "1", TimeSpan.FromMilliseconds(50), () => Task.Delay(-1).ContinueWith(_ => "")));
        Assert.False(File.Exists(marker));

        Assert.Equal("applied with nftables", await IpOptionsFilter.RunOnceAsync(marker, "1", TimeSpan.FromSeconds(5), script));
        // With the same version the call returns null and the script does not run; version 2 runs
        // it again, for two runs in all.
        Assert.Null(await IpOptionsFilter.RunOnceAsync(marker, "1", TimeSpan.FromSeconds(5), script));
        Assert.NotNull(await IpOptionsFilter.RunOnceAsync(marker, "2", TimeSpan.FromSeconds(5), script));
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task StatusLightsAndResetButtonStartWithoutAGpioController()
    {
        // Returns at once where the sysfs GPIO folder exists, so the test only covers machines
        // without it.
        if (Directory.Exists("/sys/class/gpio"))
        {
            return;
        }

        StatusLights.Start();
        ResetButton.Start();
        await StatusLights.StopAsync();
    }

    [Fact]
    public void ContainerPortBoundOncePerAddressFamilyIsExposedOnce()
    {
        var config = new DockerContainerConfig { ContainerName = "web", ImageSource = "web:1", PortBindings =
        [
            new DockerPortBinding { ContainerPort = 8080, HostIP = "0.0.0.0", HostPort = 8080 },
            new DockerPortBinding { ContainerPort = 8080, HostIP = "::", HostPort = 8080 },
        ] };
        // The private static builder is found by reflection; if it is renamed, the lookup returns
        // null and the test fails.
        var build = typeof(DockerContainer).GetMethod("BuildCreateParameters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var parameters = (CreateContainerParameters)build.Invoke(null, [config])!;

        // Port 8080 is exposed once as "8080/tcp", with both host bindings under that key in
        // order.
        Assert.Equal(["8080/tcp"], parameters.ExposedPorts.Keys);
        Assert.Equal(["0.0.0.0", "::"], parameters.HostConfig.PortBindings["8080/tcp"].Select(b => b.HostIP));
    }
}
