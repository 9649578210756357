using System.Text.Json.Serialization;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Node.Common;
using BOSGeneral;
using RendaLia.Helpers;

namespace RendaLia.Database.Configuration.Nodes;

/// <summary>
/// Represents a node in the database tree.
/// </summary>
public record NodeItem
{
    /// <summary>
    /// Primary key.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Foreign key to parent node.
    /// Null for root nodes.
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Navigation property to parent node.
    /// </summary>
    [JsonIgnore]
    public NodeItem? Parent { get; set; }

    /// <summary>
    /// The unique identifier for this node.
    /// </summary>
    public Guid Guid { get; set; }

    /// <summary>
    /// The name of this node.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Notes for this node.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// The path to the media file, if any.
    /// </summary>
    public string? MediaPath { get; set; }

    /// <summary>
    /// Sort order within the parent.
    /// </summary>
    public uint Index { get; set; }

    /// <summary>
    /// The serialized NodeObject.
    /// </summary>
    public string? SerializedNodeObject { get; set; }

    public NodeItem()
    {

    }

    public NodeItem(string name, NodeBase nodeBase, NodeItem parent, uint index)
    {
        Name = name;
        Parent = parent;
        Index = index;
        SerializedNodeObject = SerializeNodeObject(nodeBase);
        // New items start with empty notes and media path and get a fresh Guid, not one copied
        // from the node object.
        Notes = "";
        MediaPath = "";
        Guid = Guid.NewGuid();
    }

    public NodeItem(NodeHost host)
    {
        // A host without a parent becomes a root row with a null ParentId.
        ParentId = host.Parent?.Id;
        Guid = host.Guid;
        Notes = host.Notes;
        Name = host.Name;
        // Only media-file objects carry a path; every other object stores an empty string rather
        // than null.
        MediaPath = (host.NodeObject as IMediaFile)?.Path as string ?? "";
        // The host index is cast to uint, so a negative index would wrap to a large value.
        Index = (uint)host.Index;
        SerializedNodeObject = SerializeNodeObject(host.NodeObject);
    }

    /// <summary>
    /// Serializes a node object. Unresolvable types retain their
    /// original serialized form; everything else round-trips.
    /// </summary>
    internal static string SerializeNodeObject(NodeBase nodeObject)
    {
        // A placeholder hands back the exact stored text, so data for a type that cannot be loaded
        // survives being saved again.
        if (nodeObject is EmptyNode { UnresolvedNodeObject: { } retained })
        {
            return retained;
        }

        return BosSerializer.Serialize(nodeObject);
    }

    /// <summary>
    /// Converts this NodeItem back into a NodeHost with the unserialized NodeObject.
    /// </summary>
    public NodeHost GetNodeHost()
    {
        // Falls back to the placeholder only when deserialization returns null; an exception
        // thrown by the serializer propagates unchanged.
        var nodeObject = BosSerializer.Deserialize<NodeBase>(SerializedNodeObject)
                         ?? CreateUnresolvedTypePlaceholder();

        // Reached when the stored type resolves but still yields no object, so the row cannot be
        // loaded at all.
        if (nodeObject == null)
        {
            throw new InvalidOperationException($"Node {this.Id} ('{this.Name}') has no deserializable node object.");
        }

        return new NodeHost
        {
            Id = this.Id,
            Guid = this.Guid,
            Name = this.Name,
            Notes = this.Notes,
            NodeObject = nodeObject
        };
    }

    /// <summary>
    /// Returns an EmptyNode placeholder when the stored type is no longer
    /// available, retaining the original serialized object for round-trips.
    /// </summary>
    private EmptyNode? CreateUnresolvedTypePlaceholder()
    {
        using var document = System.Text.Json.JsonDocument.Parse(this.SerializedNodeObject!, new System.Text.Json.JsonDocumentOptions { MaxDepth = 256 });
        // A null result means no unavailable type was found, so the caller reports the node as not
        // deserializable.
        var unsupportedType = UnresolvedNodePlaceholder.GetUnresolvableType(document.RootElement);

        if (unsupportedType == null)
        {
            return null;
        }

        // The load continues with a warning instead of failing, so one missing type does not block
        // the whole tree.
        OutputHelper.Warning($"Node {this.Id} ('{this.Name}'): type '{unsupportedType}' is not available, loaded as an empty node.");
        return new EmptyNode { UnresolvedNodeObject = this.SerializedNodeObject! };
    }
}
