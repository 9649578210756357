using NuGet.Versioning;

namespace BOSCommon.Helpers.Instance;

/// <summary>
/// The version of this build, read from the assembly's informational version.
/// </summary>
public static class GlobalVariables
{
    public static SemanticVersion InformationalVersion { get; } = SemanticVersion.Parse(
        typeof(GlobalVariables).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion);

    /// <summary>
    /// The version with its pre-release label but without build metadata.
    /// </summary>
    public static string GetBosBuildVersionString() => InformationalVersion.ToNormalizedString();

    /// <summary>
    /// The release channel: the pre-release label's first part ("beta" for 4.12.0-beta.3), "release" without one.
    /// </summary>
    public static string GetVersionType() =>
        InformationalVersion.IsPrerelease ? InformationalVersion.ReleaseLabels.First().ToLowerInvariant() : "release";
}
