using System.Text.Json.Nodes;
using BOSCommon.Dtos;

namespace RendaLia.Web.Services.Configuration.Data;

/// <summary>
/// What an export archive holds besides its files: the nodes in tree order (root first), their
/// values, and which nodes have a media file or a data folder.
/// </summary>
public class ExportData
{
    public List<NodeItemTreeDto> Nodes { get; set; } = new();
    public List<ValueItemDto> Values { get; set; } = new();
    public List<MediaFileDto> MediaFiles { get; set; } = new();
    public List<DataFileDto> DataFiles { get; set; } = new();
}

/// <summary>
/// A node's media file, by its path relative to the building folder.
/// </summary>
public class MediaFileDto
{
    public long NodeItemId { get; set; }
    public string RelativeMediaPath { get; set; }
}

/// <summary>
/// A node with a data folder (Building/Data/{NodeItemGuid}).
/// </summary>
public class DataFileDto
{
    public long NodeItemId { get; set; }
    public Guid NodeItemGuid { get; set; }
}

/// <summary>
/// One stored node value, kept as the JSON it is stored in.
/// </summary>
public class ValueItemDto
{
    public long NodeItemId { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public JsonNode SerializedValue { get; set; }
}
