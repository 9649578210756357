using BOSCommon.Dtos;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Node.Common;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Services.Configuration.Import;

/// <summary>
/// Reads what <see cref="ConfigurationExportService"/> wrote back into a node tree.
/// </summary>
public class ImportDataLoader
{
    /// <summary>
    /// Rebuilds the exported nodes (new nodes without ids) and returns the one exported as
    /// <paramref name="sourceId"/> with everything below it, or the export's top node when no node
    /// had that id. A non-empty <paramref name="sourceName"/> renames the returned node.
    /// </summary>
    public async Task<ImportData> LoadAsync(IArchiveReader archive, long sourceId, string? sourceName, CancellationToken ct)
    {
        var nodes = await ReadAsync<NodeItemTreeDto>(archive, ZipFileConstants.NodesFile, ct);
        if (nodes.Count == 0) throw new UserFacingException("The export file holds no nodes.");

        var hosts = nodes.ToDictionary(n => n.Id, n => new NodeHost { Guid = n.Guid, Name = n.Name, Notes = n.Notes, NodeObject = ReadNodeObject(n) });
        foreach (var node in nodes.Where(n => n.ParentId is { } p && hosts.ContainsKey(p)).OrderBy(n => n.Index))
        {
            var parent = hosts[node.ParentId!.Value];
            hosts[node.Id].Parent = parent;
            parent.Nodes.Add(hosts[node.Id]);
        }

        var source = hosts.GetValueOrDefault(sourceId) ?? hosts[nodes[0].Id];
        source.Parent?.Nodes.Remove(source);
        source.Parent = null;
        if (!string.IsNullOrWhiteSpace(sourceName)) source.Name = sourceName;

        var inTree = source.GetNodeWithDescendants().ToHashSet();
        var byId = hosts.Where(h => inTree.Contains(h.Value)).ToDictionary(h => h.Key, h => h.Value);
        return new ImportData
        {
            SourceNode = source,
            NodesByExportedId = byId,
            MediaFiles = (await ReadAsync<MediaFileDto>(archive, ZipFileConstants.MediaFile, ct)).Where(m => byId.ContainsKey(m.NodeItemId)).ToList(),
            DataFiles = (await ReadAsync<DataFileDto>(archive, ZipFileConstants.DataFile, ct)).Where(d => byId.ContainsKey(d.NodeItemId)).ToList(),
        };
    }

    /// <summary>
    /// A JSON list entry of the archive; empty when the archive has no such entry.
    /// </summary>
    internal static async Task<List<T>> ReadAsync<T>(IArchiveReader archive, string entry, CancellationToken ct)
    {
        if (!archive.Exists(entry)) return new List<T>();
        await using var stream = archive.Open(entry);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, ArchiveJson.Options, ct) ?? new List<T>();
    }

    /// <summary>
    /// A node object whose type this server does not have is kept as an <see cref="EmptyNode"/>
    /// holding its JSON, as the configuration database does.
    /// </summary>
    private static NodeBase ReadNodeObject(NodeItemTreeDto node)
    {
        var json = node.NodeObjectSerialized.GetRawText();
        try
        {
            return BosSerializer.Deserialize<NodeBase>(json) ?? new EmptyNode { UnresolvedNodeObject = json };
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return new EmptyNode { UnresolvedNodeObject = json };
        }
    }
}
