/*
 * Runs the login, blocklist, RPC and messaging controllers on a Kestrel host on a free loopback
 * port. The host registers the services, identity, authentication and middleware the way the
 * server does, over a small tree with an admin user, an enabled RPC node and a lamp.
 * InitializeAsync seeds the database with one blocked address and the tree, loads the blocklist
 * and starts the host; each test then sends HTTP requests, with X-Forwarded-For setting the client
 * address. The tests cover cookies, the nine-failure block rule, blocklist listing and seen marks,
 * the 403 and 503 gates, throttled last-blocked writes and RPC round trips.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using BOSCommon.Data;
using BOSCommon.Dtos;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using BOSCommon.ValueTypes;
using BOSGeneral;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Web.Authentication;
using RendaLia.Web.Controllers;
using RendaLia.Web.Middleware;
using RendaLia.Web.Services.Blocklist;
using RendaLia.Web.Services.Server.Interfaces;
using RendaLia.Web.Services.TrustedNetworks;

namespace RendaLia.Tests;

/// <summary>
/// A device node with a value and a function, for the RPC calls.
/// </summary>
public sealed class Lamp : NodeBase
{
    /// <summary>
    /// Level carries no attribute; RPC reads and sets it by name.
    /// </summary>
    public int Level { get; set; }
    /// <summary>
    /// Example: ("Ann", 2) gives "Hello Ann Hello Ann".
    /// </summary>
    public string Greet(CMString name, int times) => string.Join(" ", Enumerable.Repeat($"Hello {name}", times));
}

/// <summary>
/// The login, blocklist, RPC and messaging endpoints on a Kestrel host set up as Program.2.cs sets it up.
/// </summary>
[Collection("Server")]
public sealed class UsersBlocklistTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rendalia-users-").FullName;
    /// <summary>
    /// The same TestServer is registered as the host's IServer and set as RendaLiaInstance.Server.
    /// </summary>
    private readonly TestServer _server = new(Path.GetTempPath());
    /// <summary>
    /// Tests switch BlocklistEnabled directly; each test gets a new instance, so the change does
    /// not carry over.
    /// </summary>
    private readonly Building _building = new() { BlocklistEnabled = true };
    private WebApplication _app;
    private HttpClient _client;
    private IDbContextFactory<ConfigurationContext> _factory;
    private IBlocklistService _blocklist;

    /// <summary>
    /// Links the host to its parent in both directions; a null parent makes it the root.
    /// </summary>
    private static NodeHost Add(NodeHost parent, string name, NodeBase node)
    {
        var host = new NodeHost { Name = name, Parent = parent, NodeObject = node, Guid = Guid.NewGuid() };
        parent?.Nodes.Add(host);
        return host;
    }

    public async Task InitializeAsync()
    {
        var root = Add(null, "Building", _building);
        var general = Add(root, "General", new General());
        var user = new User { Username = "Admin", Privileges = UserType.Administrator };
        user.SetPasswordFromUnhashed("secret");
        Add(Add(general, "Users", new Users()), "Admin", user);
        Add(Add(general, "API", new API()), "RPC", new RPC { Enabled = true, Username = "rpc", Password = "pw" });
        Add(Add(root, "Devices", new Devices()), "Lamp", new Lamp { Level = 5 });
        _server.Configuration = root;
        RendaLiaInstance.Server = _server;

        var builder = WebApplication.CreateBuilder();
        // Port 0 lets Kestrel pick a free port; the real address is read from Urls after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        // Pooling is off, so the database file is closed when contexts end and the folder can be
        // deleted.
        builder.Services.AddDbContextFactory<ConfigurationContext>(o => o.UseSqlite($"Data Source={Path.Combine(_dir, ConfigurationContext.FileName)};Pooling=False"));
        // The keys for the auth cookie live in memory only.
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        // From here on as Program.2.cs registers them.
        builder.Services
            .AddSingleton<IServer>(_server)
            .AddSingleton<IServerContext>(sp => (IServerContext)sp.GetRequiredService<IServer>())
            .AddSingleton<IBlocklistService, BlocklistService>()
            .AddSingleton<INodeObjectWriteService, NodeObjectWriteService>()
            .AddHostedService<BlocklistLastBlockedFlushService>()
            .Configure<ForwardedHeadersOptions>(TrustedNetworkOptions.Configure);
        builder.Services.AddScoped<IUserClaimsPrincipalFactory<User>, BosUserClaimsPrincipalFactory>();
        builder.Services.AddIdentity<User, BosIdentityRole>().AddUserStore<BosUserStore>().AddRoleStore<BosRoleStore>().AddDefaultTokenProviders();
        builder.Services.AddScoped<ISecurityStampValidator>(sp => new PostponingSecurityStampValidator(
            ActivatorUtilities.CreateInstance<SecurityStampValidator<User>>(sp), sp.GetRequiredService<IServer>()));
        builder.Services.AddAuthorization(o => o.AddPolicy("Administrator", p => p.RequireRole("Administrator")));
        builder.Services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, RpcAuthenticationHandler>("RPCAuthentication", null);
        // Unauthenticated API calls get 401 instead of a redirect, which the tests assert.
        builder.Services.ConfigureApplicationCookie(o => o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; });
        builder.Services.AddControllers().AddApplicationPart(typeof(AccountController).Assembly)
            .AddJsonOptions(o => { foreach (var c in BosSerializer.DefaultConverters) o.JsonSerializerOptions.Converters.Add(c); });
        _app = builder.Build();
        // Forwarded headers come first, so the blocklist and login see the X-Forwarded-For
        // address. The blocklist runs before authentication, so a blocked address is refused even
        // with valid credentials.
        _app.UseForwardedHeaders();
        _app.UseRouting();
        _app.UseMiddleware<BlocklistMiddleware>();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapControllers();

        _factory = _app.Services.GetRequiredService<IDbContextFactory<ConfigurationContext>>();
        await using (var db = _factory.CreateDbContext())
        {
            await db.Database.MigrateAsync();
            db.Blocklist.Add(new BlocklistItem { Address = IPAddress.Parse("198.51.100.7"), LastBlockedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var values = new ValueService(_factory);
        values.StartWriter();
        // The tree is stored from the root down while a writer runs, and the writer is stopped
        // once the tree is stored.
        await new NodeService(_factory, values).AddNewNodeAsync(root, CancellationToken.None);
        await values.StopWriterAsync();
        _blocklist = _app.Services.GetRequiredService<IBlocklistService>();
        // What RendaLiaMain does as the server starts.
        await _blocklist.ReloadAsync(CancellationToken.None);
        // The blocklist is reloaded before start, so the first request already meets the seeded
        // address.
        await _app.StartAsync();
        _client = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        // Stopping the host also stops its hosted flush service before the folder is deleted.
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Sends a request as if from <paramref name="from"/>: the loopback client stands in as its proxy.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object body = null, string from = null, string basic = null)
    {
        // The body is serialized with its runtime type, so a string goes out as a JSON string and
        // a long id as a JSON number.
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body, body.GetType()) };
        if (from != null) request.Headers.Add("X-Forwarded-For", from);
        // The credentials are "user:password" in Base64, as the Basic scheme sends them.
        if (basic != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)));
        return _client.SendAsync(request);
    }

    private Task<HttpResponseMessage> LoginAsync(string name, string password, string from = null) =>
        SendAsync(HttpMethod.Post, "api/account/login", new LoginDto { UserName = name, Password = password }, from);

    /// <summary>
    /// A copy of the server's serializer options that also ignores the case of property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(BosSerializer.Options) { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the blocklist entries and keeps only their ids, in the order returned.
    /// </summary>
    private async Task<long[]> IdsAsync(string url) => (await _client.GetFromJsonAsync<List<BlocklistDto>>(url, Json)).Select(x => x.Id).ToArray();

    [Fact]
    public async Task LoginSetsTheCookieAndRepeatedWrongPasswordsBlockTheAddress()
    {
        // Without the cookie, the blocklist API answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "api/blocklist")).StatusCode);
        // "admin" matches the Admin user despite its case.
        var login = await LoginAsync("admin", "secret");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application="));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "api/blocklist")).StatusCode);
        // After logout the same client is refused again, so the cookie was cleared.
        await SendAsync(HttpMethod.Post, "api/account/logout");
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "api/blocklist")).StatusCode);

        // Eight failures within the window are allowed, the ninth blocks the address.
        for (var i = 0; i < 8; i++) Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("admin", "wrong", "203.0.113.5")).StatusCode);
        // No attack is logged while the eight failures stay below the limit.
        Assert.Empty(_server.ConfigLog);
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("admin", "wrong", "203.0.113.5")).StatusCode);
        Assert.Equal((AdminLogSourceType.Attack, "Brute force attack 203.0.113.5."), Assert.Single(_server.ConfigLog));
        // Now even the right password from that address gets 403, while another address still
        // signs in.
        Assert.Equal(HttpStatusCode.Forbidden, (await LoginAsync("admin", "secret", "203.0.113.5")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await LoginAsync("admin", "secret", "203.0.113.6")).StatusCode);
    }

    [Fact]
    public async Task PasswordBypassSignsInAnyExistingUserName()
    {
        GlobalFlags.BypassAuthentication = true;
        try
        {
            // With the bypass on, any password signs in an existing name, whatever its case; an
            // unknown name still gets 401.
            Assert.Equal(HttpStatusCode.OK, (await LoginAsync("ADMIN", "anything")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync("nobody", "anything")).StatusCode);
        }
        finally
        {
            GlobalFlags.BypassAuthentication = false;
        }
    }

    [Fact]
    public async Task BlocklistEndpointsAddListMarkSeenAndDelete()
    {
        await LoginAsync("admin", "secret");
        // The body is the address as a JSON string.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "api/blocklist", "192.0.2.1")).StatusCode);
        await SendAsync(HttpMethod.Post, "api/blocklist", "192.0.2.2");
        var all = await _client.GetFromJsonAsync<List<BlocklistDto>>("api/blocklist", Json);
        // The list runs newest first, so the seeded address comes last; first, second and third
        // name the ids from oldest to newest.
        Assert.Equal(["192.0.2.2", "192.0.2.1", "198.51.100.7"], all.Select(x => x.Address.ToString()));
        var (first, second, third) = (all[2].Id, all[1].Id, all[0].Id);
        // The unseen list runs oldest first.
        Assert.Equal([first, second, third], await IdsAsync("api/blocklist/unseen"));

        // Seen only moves forward.
        await SendAsync(HttpMethod.Post, "api/blocklist/seen", second);
        // Marking the older first entry as seen after second still answers 204 and does not bring
        // second back.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Post, "api/blocklist/seen", first)).StatusCode);
        Assert.Equal([third], await IdsAsync("api/blocklist/unseen"));
        _building.BlocklistEnabled = false;
        // With the blocklist off, nothing counts as unseen.
        Assert.Empty(await IdsAsync("api/blocklist/unseen"));

        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Delete, $"api/blocklist?ids={first}&ids={third}")).StatusCode);
        Assert.Equal([second], await IdsAsync("api/blocklist"));
        Assert.False(_blocklist.TryGetBlockedAddress(IPAddress.Parse("192.0.2.2"), out _));
        // Without ids, the delete clears the whole list.
        await SendAsync(HttpMethod.Delete, "api/blocklist");
        Assert.Empty(await IdsAsync("api/blocklist"));
    }

    [Fact]
    public async Task BlockedAddressGets403WhileTheBlocklistIsOnAndEverythingButHealthWaitsWhileLoading()
    {
        // Loaded from the database at start, and matched in its IPv4-mapped form too.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "api/account/logout", from: "::ffff:198.51.100.7")).StatusCode);
        _building.BlocklistEnabled = false;
        // With BlocklistEnabled false, the same address passes.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "api/account/logout", from: "198.51.100.7")).StatusCode);

        _server.ConfigurationLoading = true;
        var loading = await SendAsync(HttpMethod.Post, "api/account/logout");
        // While the configuration loads, requests get 503 with Retry-After set to 2 seconds.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, loading.StatusCode);
        Assert.Equal("2", loading.Headers.RetryAfter!.ToString());
        // Health is not held back by the loading gate; this host maps no health endpoint, so the
        // call ends in 404 rather than 503.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "api/health")).StatusCode);
    }

    [Fact]
    public async Task FailuresCountWithinTheWindowOnlyAndBlockOnce()
    {
        var ip = IPAddress.Parse("203.0.113.9");
        // Eight failures return false, the ninth returns true because it blocks, and a tenth
        // returns false because the address is blocked only once.
        for (var i = 0; i < 8; i++) Assert.False(await _blocklist.RecordFailedAttemptAsync(ip));
        Assert.True(await _blocklist.RecordFailedAttemptAsync(ip));
        Assert.False(await _blocklist.RecordFailedAttemptAsync(ip));

        // A count whose first failure is older than the window starts again.
        var other = IPAddress.Parse("203.0.113.10");
        // _failedAttempts maps an address to its count and the time of its first failure;
        // reflection seeds a count whose first failure is two minutes old.
        var attempts = (System.Collections.Concurrent.ConcurrentDictionary<IPAddress, (uint, DateTime)>)typeof(BlocklistService)
            .GetField("_failedAttempts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(_blocklist)!;
        attempts[other] = (1, DateTime.UtcNow.AddMinutes(-2));
        Assert.False(await _blocklist.RecordFailedAttemptAsync(other));
        // The next failure starts a new count and leaves the address unblocked.
        Assert.False(_blocklist.TryGetBlockedAddress(other, out _));
    }

    [Fact]
    public async Task LastBlockedTimesAreThrottledAndWrittenBackAtStop()
    {
        Assert.True(_blocklist.TryGetBlockedAddress(IPAddress.Parse("198.51.100.7"), out var entry));
        // Times are recorded at +20 s, +31 s and +51 s after the stored one. The first and third
        // come too soon after the last kept time and are dropped, so only +31 s is kept.
        var later = entry.LastBlockedUtc.AddSeconds(31);
        _blocklist.RecordBlockedRequest(entry, entry.LastBlockedUtc.AddSeconds(20));
        _blocklist.RecordBlockedRequest(entry, later);
        _blocklist.RecordBlockedRequest(entry, later.AddSeconds(20));

        var flush = new BlocklistLastBlockedFlushService(_blocklist, NullLogger<BlocklistLastBlockedFlushService>.Instance);
        await flush.StartAsync(CancellationToken.None);
        // Stopping the flush service writes the kept time back to the database.
        await flush.StopAsync(CancellationToken.None);

        await using var db = _factory.CreateDbContext();
        var item = await db.Blocklist.SingleAsync(x => x.Id == entry.Id);
        // The row holds the kept time and Version 1, and the cache keeps the same time.
        Assert.Equal((later, 1L), (item.LastBlockedUtc, item.Version));
        Assert.True(_blocklist.TryGetBlockedAddress(entry.Address, out var cached));
        Assert.Equal(later, cached.LastBlockedUtc);
    }

    [Fact]
    public async Task RpcGetSetAndCallRoundTripAndBadCredentialsAreRefusedAndCounted()
    {
        // Object and value names match regardless of case, and the value comes back as its text.
        var get = await SendAsync(HttpMethod.Post, "API/RPC/GetValue", new { ObjectName = @"devices\lamp", ValueName = "Level" }, basic: "rpc:pw");
        Assert.Equal("5", await get.Content.ReadAsStringAsync());
        var set = await SendAsync(HttpMethod.Post, "API/RPC/SetValue", new { ObjectName = @"Devices\Lamp", ValueName = "level", Value = "7" }, basic: "rpc:pw");
        Assert.Equal("7", await set.Content.ReadAsStringAsync());
        Assert.Equal(7, ((Lamp)_server.Configuration.GetNode(@"Devices\Lamp")!.NodeObject).Level);
        // The arguments are JSON texts, "\"Ann\"" and "2", and the result is JSON, so the greeting
        // arrives quoted.
        var call = await SendAsync(HttpMethod.Post, "API/RPC/CallFunction", new { ObjectName = @"Devices\Lamp", FunctionName = "Greet", Value = new[] { "\"Ann\"", "2" } }, basic: "rpc:pw");
        Assert.Equal("\"Hello Ann Hello Ann\"", await call.Content.ReadAsStringAsync());
        var admin = (User)_server.Configuration.GetNode(@"General\Users\Admin")!.NodeObject;
        var before = admin.Password;
        // Here an RPC call runs SetPasswordFromUnhashed on the admin user node.
        await SendAsync(HttpMethod.Post, "API/RPC/CallFunction", new { ObjectName = @"General\Users\Admin", FunctionName = "SetPasswordFromUnhashed", Value = new[] { "\"new\"" } }, basic: "rpc:pw");
        // What SetValue and CallFunction changed is in the database once the writer has flushed.
        await _app.Services.GetRequiredService<INodeObjectWriteService>().FlushPendingDataAsync();
        // Reads a node's stored object back from its database row, found by the node's Id.
        async Task<NodeBase> StoredAsync(string path)
        {
            await using var db = _factory.CreateDbContext();
            var id = _server.Configuration.GetNode(path)!.Id;
            return (await db.Nodes.SingleAsync(x => x.Id == id)).GetNodeHost().NodeObject;
        }
        Assert.Equal(7, ((Lamp)await StoredAsync(@"Devices\Lamp")).Level);
        Assert.NotEqual(before, admin.Password);
        Assert.Equal(admin.Password, ((User)await StoredAsync(@"General\Users\Admin")).Password);

        var request = new { ObjectName = @"Devices\Lamp", ValueName = "Level" };
        // Nine wrong RPC logins from one address each get 401, and the ninth blocks the address,
        // so the right password is then refused with 403.
        for (var i = 0; i < 9; i++) Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Post, "API/RPC/GetValue", request, "203.0.113.20", "rpc:nope")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "API/RPC/GetValue", request, "203.0.113.20", "rpc:pw")).StatusCode);
    }

    [Fact]
    public async Task ToggleMessagingFlipsTheFlagForAnAdministrator()
    {
        var before = GlobalFlags.PreventMessaging;
        try
        {
            // Toggling needs a signed-in administrator; without a cookie the call gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Post, "api/server/toggle-messaging")).StatusCode);
            await LoginAsync("admin", "secret");
            var response = await SendAsync(HttpMethod.Post, "api/server/toggle-messaging");
            // The reply tells whether messaging is on now.
            Assert.Equal(before, await response.Content.ReadFromJsonAsync<bool>());
            Assert.Equal(!before, GlobalFlags.PreventMessaging);
        }
        finally
        {
            GlobalFlags.PreventMessaging = before;
        }
    }
}
