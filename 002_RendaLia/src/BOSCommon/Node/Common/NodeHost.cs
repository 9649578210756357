namespace BOSCommon.Node.Common;

/// <summary>
/// One node of the configuration tree.
/// </summary>
public class NodeHost
{
}
