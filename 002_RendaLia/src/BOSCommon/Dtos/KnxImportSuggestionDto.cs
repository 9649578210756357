namespace BOSCommon.Dtos;

/// <summary>
/// One suggested object: its group address, the address of its status object (empty when none) and its template.
/// </summary>
public class KnxImportSuggestionDto
{
    public string Address { get; set; }
    public string StatusAddress { get; set; }
    public string Template { get; set; }
}
