namespace BOSCommon.Helpers;

/// <summary>
/// Addresses of the maker's cloud.
/// </summary>
public static class BOSUrls
{
    /// <summary>
    /// The cloud's base address, ending in a slash: the environment variable BOS_CLOUD_URL, read on each use,
    /// or https://cloud.example/ when it is not set.
    /// </summary>
    public static string APIUrl
    {
        get
        {
            string url = Environment.GetEnvironmentVariable("BOS_CLOUD_URL");
            return string.IsNullOrWhiteSpace(url) ? "https://cloud.example/" : url.Trim().TrimEnd('/') + "/";
        }
    }
}
