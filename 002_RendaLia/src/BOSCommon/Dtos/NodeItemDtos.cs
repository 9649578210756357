namespace BOSCommon.Dtos;

/// <summary>
/// One stored node as GET /api/configuration returns it.
/// </summary>
public class NodeItemConfigDto
{
    public long Id { get; set; }
    public long? ParentId { get; set; }
    public uint Index { get; set; }
    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Notes { get; set; }
    public JsonElement NodeObjectSerialized { get; set; }
    public string MediaPath { get; set; }
    public bool HasReferencesInError { get; set; }
}

/// <summary>
/// One stored node of an exported subtree, with the type name of its node object.
/// </summary>
public class NodeItemTreeDto
{
    public long Id { get; set; }
    public long? ParentId { get; set; }
    public uint Index { get; set; }
    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Notes { get; set; }
    public string NodeObjectType { get; set; }
    public JsonElement NodeObjectSerialized { get; set; }
    public string MediaPath { get; set; }
}
