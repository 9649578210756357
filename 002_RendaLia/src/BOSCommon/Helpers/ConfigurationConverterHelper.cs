using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSCommon.Node.Common;

namespace BOSCommon.Helpers;

/// <summary>
/// Reads a configuration file of the versions before 4.12: the whole tree as one serialized
/// <see cref="NodeHost"/> document.
/// </summary>
public static class ConfigurationConverterHelper
{
    /// <summary>
    /// Reads the tree from a file.
    /// </summary>
    public static NodeHost LoadFromFile(IServer server, string path)
    {
        server?.Console($"Reading configuration file {path}");
        using var stream = File.OpenRead(path);
        return LoadFromStreamBin(stream, true);
    }

    /// <summary>
    /// Reads the tree from a stream, closing the stream afterwards unless
    /// <paramref name="leaveOpen"/>. Fails when the stream holds no tree.
    /// </summary>
    public static NodeHost LoadFromStreamBin(Stream stream, bool leaveOpen)
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            var root = BosSerializer.Deserialize<NodeHost>(reader.ReadToEnd())
                       ?? throw new InvalidDataException("The configuration file holds no configuration.");
            if (root.NodeObject == null) throw new InvalidDataException("The configuration file has no root node object.");

            // The document holds no parent links: they follow from the nesting.
            foreach (var node in root.GetNodeWithDescendants())
            {
                foreach (var child in node.Nodes) child.Parent = node;
            }
            return root;
        }
        finally
        {
            if (!leaveOpen) stream.Dispose();
        }
    }
}
