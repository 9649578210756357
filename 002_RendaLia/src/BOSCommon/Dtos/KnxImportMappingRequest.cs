namespace BOSCommon.Dtos;

/// <summary>
/// The KNX objects to match, and the templates the caller can create, by category (the DPT's main number).
/// </summary>
public class KnxImportMappingRequest
{
    public List<KnxImportDto> Objects { get; set; } = new();
    public Dictionary<string, List<string>> Templates { get; set; } = new();
}
