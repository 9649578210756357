using BOSCommon.Node.Common;
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Services.Configuration.Import;

/// <summary>
/// An export archive's node tree rebuilt from its nodes file, with its media and data entries.
/// </summary>
public class ImportData
{
    /// <summary>The imported tree's top node, not yet linked to any configuration.</summary>
    public NodeHost SourceNode { get; init; }

    /// <summary>The imported nodes by the id they had where they were exported.</summary>
    public IReadOnlyDictionary<long, NodeHost> NodesByExportedId { get; init; }

    public List<MediaFileDto> MediaFiles { get; init; } = new();
    public List<DataFileDto> DataFiles { get; init; } = new();
}
