namespace BOSCommon.Dtos;

/// <summary>
/// A KNX group object from an imported project: its group address, name, place in the project tree and DPT.
/// </summary>
public class KnxImportDto
{
    public string Address { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string Dpt { get; set; }
}
