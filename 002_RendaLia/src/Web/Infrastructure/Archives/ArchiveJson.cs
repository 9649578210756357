namespace RendaLia.Web.Infrastructure.Archives;

using System.Text.Json;

/// <summary>
/// Serializer options used for BOS archive JSON. Nodes can be deeply nested, so depth is raised to 258 (2 for the wrapper + 256 for nodes).
/// </summary>
internal static class ArchiveJson
{
    /// <summary>
    /// Two levels are reserved for the archive wrapper, so the total is 258.
    /// </summary>
    private const int WrapperDepth = 2;

    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        MaxDepth = 256 + WrapperDepth
    };
}
