// Stand-in for the maker's cloud: the builds it ships, read from its data file (builds.json).
using System.Text.Json;
using System.Text.Json.Nodes;
using NuGet.Versioning;

namespace CloudStandIn;

/// <summary>
/// A build the stand-in ships: its version, channel, package per runtime and installers.
/// </summary>
public sealed record Build(string Version, string Channel, Dictionary<string, string> Packages, string? ClientInstaller, string? ConfigInstaller);

/// <summary>
/// A pull-request build made on top of a release.
/// </summary>
public sealed record PullRequestBuild(int Number, string Title, string BaseVersion, string Version, Dictionary<string, string> Packages);

/// <summary>
/// The data file's content.
/// </summary>
public sealed record BuildCatalog(
    List<Build> Builds,
    List<PullRequestBuild> PullRequests,
    Dictionary<string, string> WireGuardWindows,
    Dictionary<string, JsonObject> Hardware)
{
    public static BuildCatalog Load(string path)
        => JsonSerializer.Deserialize<BuildCatalog>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
           ?? throw new InvalidDataException($"{path} holds no build catalog.");

    /// <summary>
    /// The build of exactly this version (build metadata ignored), or null.
    /// </summary>
    public Build? Find(string? version)
        => SemanticVersion.TryParse(version ?? "", out var wanted)
            ? Builds.FirstOrDefault(b => SemanticVersion.Parse(b.Version) == wanted)
            : null;

    /// <summary>
    /// The newest build for the runtime in the channel; a channel other than release also gets releases.
    /// </summary>
    public Build? Newest(string channel, string rid)
        => Builds.Where(b => b.Packages.ContainsKey(rid)
                             && (string.Equals(b.Channel, channel, StringComparison.OrdinalIgnoreCase) || b.Channel == "release"))
            .MaxBy(b => SemanticVersion.Parse(b.Version));

    /// <summary>
    /// The pull-request builds for the runtime made on top of this version, newest first.
    /// </summary>
    public IEnumerable<PullRequestBuild> PullRequestsFor(string version, string rid)
        => SemanticVersion.TryParse(version, out var wanted)
            ? PullRequests.Where(p => SemanticVersion.Parse(p.BaseVersion) == wanted && p.Packages.ContainsKey(rid))
                .OrderByDescending(p => p.Number)
            : [];
}
