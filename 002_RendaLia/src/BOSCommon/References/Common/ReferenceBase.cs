using BOSCommon.Node.Object;

namespace BOSCommon.References.Common;

/// <summary>
/// A reference from one node to another; its Host is the node that holds the reference.
/// </summary>
public abstract class ReferenceBase : HostObject
{
}
