using BOSCommon.Node.Common;

namespace RendaLia.Web.Services.Configuration.Import;

/// <summary>
/// Links an imported tree into the running configuration as the import action says.
/// </summary>
public class ImportActionApplier
{
    /// <summary>
    /// Returns the node the imported tree now hangs from. Added or replacing nodes are copies, so
    /// each gets a new Guid; an upload keeps the archive's Guids (the tree is the whole configuration).
    /// </summary>
    public NodeHost Apply(NodeHost target, ImportData importData, ImportActionEnum action)
    {
        var source = importData.SourceNode;
        if (action == ImportActionEnum.Upload) return source;

        foreach (var node in source.GetNodeWithDescendants()) node.Guid = Guid.NewGuid();
        switch (action)
        {
            case ImportActionEnum.Add:
                target.Nodes.Add(source);
                source.Parent = target;
                break;
            case ImportActionEnum.Replace:
                var parent = target.Parent ?? throw new UserFacingException("The top node of the configuration cannot be replaced.");
                parent.Nodes[parent.Nodes.IndexOf(target)] = source;
                source.Parent = parent;
                target.Parent = null;
                break;
            default:
                throw new UserFacingException($"Unknown import action {action}.");
        }
        return source;
    }
}
