namespace BOSCommon.Node.Attributes;

/// <summary>
/// Marks a node object property as a node value: a value that changes while the server runs and
/// is kept in the Values table of the configuration database when it persists.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class NodeValueAttribute(bool persistToDatabase = true) : Attribute
{
    public bool PersistToDatabase { get; } = persistToDatabase;
}
