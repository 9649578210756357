namespace BOSCommon.Dtos;

/// <summary>
/// A node value waiting to be written: its name, declared type and the value taken from the node.
/// </summary>
public record NodeValueDataServiceDto(string Name, Type ValueType, object Value);
