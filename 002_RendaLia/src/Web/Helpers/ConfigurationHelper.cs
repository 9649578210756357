using BOSCommon.Dtos;
using RendaLia.Common.Enums;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Web.Services.Server.Interfaces;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using BOSCommon.Commands;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Hardware;

namespace RendaLia.Web.Helpers;

public static class ConfigurationHelper
{
    // Parse options for the node JSON stored in NodeItem.SerializedNodeObject; the depth limit is 256.
    private static readonly JsonDocumentOptions _nodeObjectParseOptions = new () { MaxDepth = 256 };

    /// <summary>
    /// Throws JsonException if the stored text is not valid JSON or nests deeper than 256.
    /// </summary>
    private static JsonElement ParseNodeObject(string serializedNodeObject)
    {
        // The document is not disposed, since the returned element still refers to it.
        var nodeObjectDocument = JsonDocument.Parse(serializedNodeObject, _nodeObjectParseOptions);
        return nodeObjectDocument.RootElement;
    }

    /// <summary>
    /// Maps a NodeItem holding a serialized node into its configuration export DTO, parsing the stored node JSON
    /// into a node element.
    /// </summary>
    public static NodeItemConfigDto MapToConfigNodeDto(NodeItem node)
    {
        // Note: HasReferencesInError is an in-memory flag on the live BOSNode, not a DB column, hence do lookup.
        bool hasErrors = BOSCommon.Helpers.Instance.RendaLiaInstance
            .Server.Configuration.FindNodeInDescendants(node.Id)?.ReferencesInError.Count > 0;

        return new NodeItemConfigDto
        {
            Id = node.Id,
            ParentId = node.ParentId,
            Index = node.Index,
            Guid = node.Guid,
            Name = node.Name,
            Notes = node.Notes,
            NodeObjectSerialized = ParseNodeObject(node.SerializedNodeObject),
            MediaPath = node.MediaPath ?? string.Empty,
            HasReferencesInError = hasErrors
        };
    }

    /// <summary>
    /// Maps a NodeItem holding a serialized node into its tree DTO, parsing the stored node JSON once into an
    /// element and carrying both it and the node's type. Unlike the config DTO, the tree has no hasReferencesInError
    /// flag, and MediaPath defaults to an empty string when null.
    /// </summary>
    public static NodeItemTreeDto MapToTreeNodeDto(NodeItem node)
    {
        // TreeNode needs both the node element and its type, read off the parsed "$type" property, without walking the JSON twice.
        JsonElement nodeObjectSerialized = ParseNodeObject(node.SerializedNodeObject);

        return new NodeItemTreeDto
        {
            Id = node.Id,
            ParentId = node.ParentId,
            Index = node.Index,
            Guid = node.Guid,
            Name = node.Name,
            Notes = node.Notes,
            NodeObjectType = nodeObjectSerialized.GetProperty("$type").GetString(),
            NodeObjectSerialized = nodeObjectSerialized,
            MediaPath = node.MediaPath ?? string.Empty
        };
    }
    
    /// <summary>
    /// Builds the metadata for an export.
    /// </summary>
    public static ExportConfigurationMetadataDto CreateExportMetadata(string comment, bool includeValues, string exportedNodePath)
    {
        return new ExportConfigurationMetadataDto
        {
            Comment = comment,
            ValuesIncluded = includeValues,
            ExportedNodePath = exportedNodePath
        };
    }

    /// <summary>
    /// Builds the metadata for a configuration backup. Server and controller info is captured from the current
    /// server context; hardware and linux fields are only filled in when the hardware type is known.
    /// </summary>
    public static ConfigurationMetadataBackupDto CreateBackupMetadata(BackupType backupType, IServerContext serverContext, IEnumerable<BOSCommon.Docker.DockerContainerConfig> containers, string comment)
    {
        // Hardware, distro and version fields are filled only when the hardware type is known;
        // otherwise they are -1 or an empty string.
        bool isTopLevelLinuxServer = serverContext.HardwareInfo.HardwareType != HardwareInfo.HardwareTypeEnum.Unknown;

        return new ConfigurationMetadataBackupDto
        {
            ServerName = serverContext.ServerName,
            LicenseId = serverContext.LicenseId,
            BackupType = backupType.ToString(),
            ControllerSerial = serverContext.ControllerSerial,
            ControllerType = serverContext.ControllerType,
            HardwareVersion = isTopLevelLinuxServer ? serverContext.HardwareInfo.HardwareVersion : -1,
            IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux),
            LinuxDistro = isTopLevelLinuxServer ? serverContext.HardwareInfo.LinuxDistro.ToString() : "",
            LinuxVersion = isTopLevelLinuxServer ? serverContext.HardwareInfo.LinuxVersion : -1,
            Containers = containers.Select(container => new ContainerMetadataBackupDto
            {
                Name = container.ContainerName,
                Image = container.ImageSource
            }).ToList(),
            Comment = comment
        };
    }

    /// <summary>
    /// The comment records the running build version and the target version, one per line.
    /// </summary>
    public static string BuildPreUpdateComment(string updateVersion)
    {
        return $"Backup made before server update.\nCurrent version: {BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString()}\nUpdate version: {updateVersion}";
    }

    public static string BuildPreRevertComment(string revertVersion)
    {
        return $"Backup made before reverting to a previous version.\nCurrent version: {BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString()}\nRevert version: {revertVersion}";
    }
}
