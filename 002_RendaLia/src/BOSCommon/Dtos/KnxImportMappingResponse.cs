namespace BOSCommon.Dtos;

/// <summary>
/// The checked matching: controls with their status objects, and status objects standing on their own.
/// </summary>
public class KnxImportMappingResponse
{
    public List<KnxImportSuggestionDto> Suggestions { get; set; } = new();
    public List<KnxImportSuggestionDto> Statuses { get; set; } = new();
}
