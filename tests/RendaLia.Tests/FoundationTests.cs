/*
 * Covers three foundations of the server: parsing command-line switches, resolving the client IP
 * from the connection and the X-Forwarded-For header, and reading the port settings file. xUnit
 * does not run tests of the same "Server" collection in parallel, so the file and static-instance
 * changes here do not overlap with the other tests that share that collection.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using RendaLia.Helpers;
using RendaLia.Helpers.Web;

namespace RendaLia.Tests;

[Collection("Server")]
public class FoundationTests
{
    [Fact]
    public void UnknownSwitchIsAParseErrorAndKnownSwitchesAreFlags()
    {
        // An unknown switch must produce at least one error rather than being silently ignored.
        Assert.NotEmpty(ServerArguments.Parse(["--no-such-switch"]).Errors);

        var parsed = ServerArguments.Parse(["--password-bypass", "--prevent-messaging"]);
        Assert.Empty(parsed.Errors);
        // Switches that were passed read as true; a known switch that was not passed, such as
        // Init, reads as false.
        Assert.True(parsed.GetValue(ServerArguments.PasswordBypass));
        Assert.False(parsed.GetValue(ServerArguments.Init));
    }

    /// <summary>
    /// Builds a bare DefaultHttpContext with the given connection address. The header is only set
    /// when a value is given, so tests can cover the case with no header at all.
    /// </summary>
    private static HttpContext Request(string remote, string? forwardedFor = null)
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
        if (forwardedFor != null)
        {
            context.Request.Headers["X-Forwarded-For"] = forwardedFor;
        }
        return context;
    }

    [Fact]
    public void ForwardedHeadersAreTrustedOnlyFromLoopback()
    {
        // The entry the local proxy appended counts, not the one the client sent.
        Assert.Equal(IPAddress.Parse("10.0.0.1"), ContextHelpers.GetIpFromContext(Request("127.0.0.1", "203.0.113.7, 10.0.0.1")));
        // The connection is not loopback here, so the header's address is ignored even though it
        // parses, and the connection address is returned.
        Assert.Equal(IPAddress.Parse("198.51.100.2"), ContextHelpers.GetIpFromContext(Request("198.51.100.2", "203.0.113.7")));
        // An unparsable forwarded value falls back to the connection address.
        Assert.Equal(IPAddress.Loopback, ContextHelpers.GetIpFromContext(Request("127.0.0.1", "not-an-ip")));
    }

    [Fact]
    public void OnlyIPv4MappedAddressesAreMappedToIPv4()
    {
        Assert.Equal(IPAddress.Parse("192.0.2.5"), ContextHelpers.GetIpFromContext(Request("::ffff:192.0.2.5")));
        Assert.Equal(IPAddress.Parse("2001:db8::1"), ContextHelpers.GetIpFromContext(Request("2001:db8::1")));
    }

    [Fact]
    public async Task PortSettingsReadsTheFileAndGivesTheDefaultsWhenItIsMissingOrMalformed()
    {
        // The file is deleted first so the missing-file path runs. The second call then expects
        // the defaults again from whatever state the first call left behind.
        var path = Path.Combine(Program.ServerDir, "Settings.json");
        try
        {
            File.Delete(path);
            Assert.Equal((80, 443), await PortSettings.ReadOrCreateAsync());
            Assert.Equal((80, 443), await PortSettings.ReadOrCreateAsync());

            await File.WriteAllTextAsync(path, """{"HttpPort":8081,"HttpsPort":8444}""");
            Assert.Equal((8081, 8444), await PortSettings.ReadOrCreateAsync());

            // A half-written file gives the defaults, also before the server core has started.
            BOSCommon.Helpers.Instance.RendaLiaInstance.Server = null;
            // With Server cleared on the line above, the defaults must come without a running
            // server core, for a file cut off mid-value.
            await File.WriteAllTextAsync(path, """{"HttpPort":""");
            Assert.Equal((80, 443), await PortSettings.ReadOrCreateAsync());
        }
        finally
        {
            // Removed even on failure, so later tests in the collection do not read these ports.
            File.Delete(path);
        }
    }
}
