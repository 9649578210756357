using BOSCommon.Node.Common;

namespace BOSCommon.Node.Object;

/// <summary>
/// An object that lives in a node of the configuration tree.
/// </summary>
public abstract class HostObject
{
    /// <summary>
    /// The node holding this object; set when the object is put into a node.
    /// </summary>
    [JsonIgnore]
    public NodeHost Host { get; internal set; }
}
