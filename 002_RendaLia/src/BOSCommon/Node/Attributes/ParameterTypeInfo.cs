namespace BOSCommon.Node.Attributes;

/// <summary>
/// One parameter of a node function callable by RPC: its name and assembly-qualified type name.
/// </summary>
public class ParameterTypeInfo(string name, string type)
{
    public string Name { get; } = name;
    public string Type { get; } = type;
}
