// Stand-in for the maker's cloud, which cannot be had: a small minimal API serving exactly the routes the
// server calls, answering from its data file (builds.json) and from the request. It registers no licence.
// Start: dotnet run --project stubs/cloud --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class CloudApp
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>
    /// Builds the stand-in. Settings: Data (the build catalog, builds.json beside the program by default) and
    /// Outbox (where messages it is asked to send are stored, a folder in the temp directory by default).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        string dataPath = app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "builds.json");
        string outbox = app.Configuration["Outbox"] ?? Path.Combine(Path.GetTempPath(), "bos-cloud-standin", "outbox");
        BuildCatalog Catalog() => BuildCatalog.Load(dataPath);

        var api = app.MapGroup("/api/rendalia");

        // Registration always refuses: this stand-in issues no licence, so every server stays unlicensed.
        api.MapPost("RegisterController", (JsonObject license) => Results.Problem(
            statusCode: StatusCodes.Status403Forbidden,
            title: $"The cloud stand-in registers no licence (server {license["ID"] ?? license["id"]}, machine '{license["MachineID"] ?? license["machineId"]}')."));

        api.MapGet("GetUpdatesSemanticVersion", (string semanticVersion, string type, string rid) =>
            Catalog().Newest(type, rid) is { } build
                ? Results.Ok(new { version = build.Version, url = build.Packages[rid], name = "" })
                : Results.NotFound($"No {type} build for {rid}."));

        api.MapGet("GetClientInstallerUrl", (string version) => InstallerUrl(Catalog().Find(version)?.ClientInstaller));
        api.MapGet("GetConfigInstallerUrl", (string version) => InstallerUrl(Catalog().Find(version)?.ConfigInstaller));

        api.MapGet("GetHardwareData", (string id) =>
            Catalog().Hardware.TryGetValue(id, out var data) ? Results.Ok(data) : Results.NotFound($"No hardware data for server {id}."));

        api.MapPost("SendEmail", (JsonObject message) => Store(outbox, "email", message));
        api.MapPost("SendNotificationAndroid", (JsonObject message) => Store(outbox, "android", message));
        api.MapPost("SendNotificationiOS", (JsonObject message) => Store(outbox, "ios", message));
        api.MapPost("SyncAPIAccesses", (JsonObject accesses) => Store(outbox, "api-accesses", accesses));

        api.MapGet("GetLatestPullRequests", (string version, string rid) =>
            Results.Ok(Catalog().PullRequestsFor(version, rid)
                .Select(p => new { version = p.Version, url = p.Packages[rid], name = $"#{p.Number} {p.Title}" })));

        api.MapPost("MatchKnxObjects", (KnxMatchRequest request) =>
        {
            var (suggestions, statuses) = KnxMatcher.Match(request);
            return Results.Ok(new { suggestions, statuses });
        });

        var wireGuard = app.MapGroup("/api/RendaLiaWireGuard");

        // Only a licensed server gets peer settings; the stand-in licenses none (see RegisterController).
        wireGuard.MapPost("GetPeerSettings", (PeerSettingsRequest request) =>
            request.ServerId <= 0 || string.IsNullOrWhiteSpace(request.MachineId) || string.IsNullOrWhiteSpace(request.PublicKey)
                ? Results.BadRequest("serverId, machineId and publicKey are required.")
                : Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: $"Server {request.ServerId} is not licensed for remote access."));

        wireGuard.MapGet("GetWindowsInstallUrl", (string architecture) =>
            Catalog().WireGuardWindows.TryGetValue(architecture.ToLowerInvariant(), out var url)
                ? Results.Ok(url)
                : Results.NotFound($"No WireGuard installer for {architecture}."));

        return app;
    }

    private static IResult InstallerUrl(string? url)
        => string.IsNullOrEmpty(url) ? Results.NotFound() : Results.Ok(url);

    /// <summary>
    /// Keeps a message the stand-in cannot deliver as a file in the outbox and says where.
    /// </summary>
    private static IResult Store(string outbox, string kind, JsonObject body)
    {
        Directory.CreateDirectory(outbox);
        string file = Path.Combine(outbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{kind}-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, body.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return Results.Ok(new { success = true, status = $"Stored in the stand-in's outbox as {Path.GetFileName(file)}." });
    }

    /// <summary>
    /// A server's request for its remote access peer settings.
    /// </summary>
    public sealed record PeerSettingsRequest(int ServerId, string MachineId, string PublicKey);
}
