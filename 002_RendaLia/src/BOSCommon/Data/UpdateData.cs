namespace BOSCommon.Data;

/// <summary>
/// The update the cloud offers this server.
/// </summary>
public class UpdateData
{
    /// <summary>The build's semantic version.</summary>
    public string Version { get; set; }

    /// <summary>Where the build's package for this server's runtime is downloaded.</summary>
    public string Url { get; set; }

    /// <summary>What the build is, e.g. a pull request's title; empty for a release.</summary>
    public string Name { get; set; }
}
