/*
 * Packs one configuration node and its whole subtree into an archive written to the caller's
 * stream. Pending node writes, and value writes when values are included, are flushed first, so
 * the repository reads see them. Two loaders fill one shared ExportData: the node loader fills
 * Nodes, MediaFiles and DataFiles, and the value loader fills only Values. Nodes are then put in
 * breadth-first order, and the archive receives metadata, nodes, values, media files, per-node
 * data directories and, for subtrees holding container-type nodes, the container setup directory.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BOSCommon;
using BOSCommon.Dtos;
using BOSCommon.Helpers.Namespace;
using BOSCommon.Interfaces;
using RendaLia.Database;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Helpers;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Helpers;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using RendaLia.Web.Services.Configuration.Data;
using Microsoft.EntityFrameworkCore;
using NodeHost = BOSCommon.Node.Common.NodeHost;

namespace RendaLia.Web.Services.Configuration;



public class ConfigurationExportService(
    IConfigurationRepository configurationRepository,
    IAppPaths appPaths,
    IFileSystem fileSystem,
    IArchiveFactory archiveFactory,
    RendaLia.Database.Configuration.Values.IValueService valueService,
    IServer rendaLia,
    INodeObjectWriteService nodeWriteService)
    : Interfaces.IConfigurationExportService
{
    

    public async Task WriteExportAsync(long hostId, string comment, bool includeValues, Stream outputStream,
        CancellationToken ct = default)
    {
        OutputHelper.Console("Starting export creation", "LOG");
        // Flushing before PrepareExportDataAsync lets the repository query see changes still held
        // in memory; without it the archive could miss recent edits.
        await nodeWriteService.FlushPendingDataAsync();
        if (includeValues)
        {
            await valueService.FlushPendingDataAsync();
        }
        var exportData = await PrepareExportDataAsync(hostId, includeValues, ct);
        var archive = archiveFactory.OpenWrite(outputStream);
        try
        {
            // A null result, when hostId is not in the in-memory tree, gives metadata a null path
            // and skips the container files below.
            var exportedNode = rendaLia.Configuration.FindNodeInDescendants(hostId);
            var metadata = ConfigurationHelper.CreateExportMetadata(comment, includeValues, exportedNode?.Path);
            await archive.WriteJsonAsync("metadata.json", metadata, ct);
            await archive.WriteJsonAsync(ZipFileConstants.NodesFile, exportData.Nodes, ct);
            // Values is empty when includeValues is false or no value parsed, so the values file
            // is then left out of the archive.
            if (exportData.Values.Any())
            {
                await archive.WriteJsonAsync(ZipFileConstants.ValuesFile, exportData.Values, ct);
            }

            await AddMediaToArchiveAsync(archive, exportData, ct);
            await AddDataToArchiveAsync(archive, exportData, ct);

            if (exportedNode != null && ContainsContainerNode(exportedNode))
            {
                // Container setup files are written under "RendaLia", with paths relative to the
                // app data directory.
                await CopyDirectoryToArchiveAsync(archive, appPaths.DockerDir, appPaths.AppDataDir, "RendaLia", [], ct);
            }
            OutputHelper.Console("Export creation completed successfully", "LOG");
        }
        finally
        {
            // The archive is disposed on success and on failure, so its entries are finished or
            // released either way.
            archive?.Dispose();
        }
    }
    
    /// <summary>
    /// Returns the same data the export writes, with Nodes already in tree order, without creating
    /// an archive.
    /// </summary>
    public async Task<ExportData> PrepareExportDataAsync(long hostId, bool includeValues, CancellationToken ct)
    {

        var subtreeIds = await configurationRepository.GetSubtreeIdsAsync(hostId, ct);
        var exportData = await GatherExportDataAsync(subtreeIds, includeValues, ct);
        
        SortNodesInTreeOrder(exportData.Nodes, hostId);

        return exportData;
        
    }

    /// <summary>
    /// Reorders nodes breadth-first from rootId, with siblings sorted by Index; for example, root 1
    /// with children 3 (Index 1) and 2 (Index 0), where 2 has child 5, gives 1, 2, 3, 5. Nodes not
    /// reachable from the root through ParentId links are dropped. If the root is missing, the list
    /// is left unchanged.
    /// </summary>
    private static void SortNodesInTreeOrder(List<NodeItemTreeDto> nodes, long rootId)
    {
        if (nodes.Count == 0)
        {
            return;
        }
        
        // Nodes without a ParentId never enter this map, so one of them is kept only if it is the
        // root.
        var childrenByParent = nodes
            .Where(n => n.ParentId.HasValue) 
            .GroupBy(n => n.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.Index).ToList());
        
        var root = nodes.FirstOrDefault(n => n.Id == rootId);
        if (root == null) return;
        
        var sorted = new List<NodeItemTreeDto>(nodes.Count);
        var queue = new Queue<long>();

        sorted.Add(root);
        queue.Enqueue(rootId);
        
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!childrenByParent.TryGetValue(id, out var children)) continue; // -> no children
            foreach (var child in children)
            {
                sorted.Add(child);
                queue.Enqueue(child.Id);
            }
        }
        
        // Rewriting the list in place keeps the reference already held by ExportData, so callers
        // see the new order.
        nodes.Clear();
        nodes.AddRange(sorted);
    }
    
    private async Task<ExportData> GatherExportDataAsync(SortedSet<long> nodeIds, bool includeValues, 
        CancellationToken ct)
    {
        OutputHelper.Debug("Gathering export data");

        var exportData = new ExportData();

        // Both loaders start before either is awaited, so they may run at the same time; each adds
        // to its own lists in the shared ExportData.
        var nodesTask = LoadNodesAsync(nodeIds, exportData, ct);
        var valuesTask = includeValues ? LoadValuesAsync(nodeIds, exportData, ct) : Task.CompletedTask;

        await Task.WhenAll(nodesTask, valuesTask);
        
        
        OutputHelper.Debug("Export data gathered");
        return exportData;
    }

    /// <summary>
    /// Writes the media manifest, then copies each listed file from the building directory into the
    /// archive's building folder under the same relative path. A missing file is logged and skipped
    /// but stays listed in the manifest.
    /// </summary>
    private async Task AddMediaToArchiveAsync(IArchiveWriter archive, ExportData exportData, CancellationToken ct)
    {
        OutputHelper.Debug("Adding media data to archive");
        if (exportData.MediaFiles.Any())
        {
            OutputHelper.Debug("Writing media file");
            await archive.WriteJsonAsync(ZipFileConstants.MediaFile, exportData.MediaFiles, ct);
            
            OutputHelper.Debug("Copying media files to archive");
            foreach (var mediaFile in exportData.MediaFiles)
            {
                ct.ThrowIfCancellationRequested();
                var sourceMediaFile = Path.Combine(appPaths.BuildingDir, mediaFile.RelativeMediaPath);
                if (fileSystem.FileExists(sourceMediaFile))
                {
                    await archive.WriteFileAsync(Path.Combine(ZipFileConstants.BuildingDir, mediaFile.RelativeMediaPath),
                        sourceMediaFile, ct);
                }
                else
                {
                    OutputHelper.Warning($"Media file not found or is a directory: {sourceMediaFile}");
                }
            }
        }

        OutputHelper.Debug("Media data added to archive");
    }

    private async Task AddDataToArchiveAsync(IArchiveWriter archive, ExportData exportData, CancellationToken ct)
    {
        OutputHelper.Debug("Adding data data to archive");
        if (!exportData.DataFiles.Any())
        {
            return;
        }
        OutputHelper.Debug("Writing data file");
        await archive.WriteJsonAsync(ZipFileConstants.DataFile, exportData.DataFiles, ct);

        OutputHelper.Debug("Copying data files to archive");
        foreach (var dataFile in exportData.DataFiles)
        {
            ct.ThrowIfCancellationRequested();
            // The source is the node's Guid folder under DataDir. Archive paths are taken relative
            // to BuildingDir, not DataDir, so if DataDir is BuildingDir/data, a file
            // data/<guid>/a.json lands under the archive's building folder as data/<guid>/a.json.
            var sourcePath = Path.Combine(appPaths.DataDir, dataFile.NodeItemGuid.ToString());
            if (fileSystem.DirectoryExists(sourcePath))
            {
                // Files matching "*.db*" are left out of the copy.
                await CopyDirectoryToArchiveAsync(archive, sourcePath, appPaths.BuildingDir, ZipFileConstants.BuildingDir, ["*.db*"], ct);
            }
            else
            {
                OutputHelper.Warning($"Data directory not found: {sourcePath}");
            }
        }
        OutputHelper.Debug("Data data added to archive");
    }

    /// <summary>
    /// True when the node or any descendant has a type whose info sets RequiresDocker; a type with
    /// no info counts as false.
    /// </summary>
    private static bool ContainsContainerNode(NodeHost node)
    {
        return node.GetNodeWithDescendants().Any(descendant =>
            NamespaceBrowser.GetNodeTypeInfo(descendant.NodeObject.TypeString)?.RequiresDocker == true);
    }

    /// <summary>
    /// Copies every file below sourceDirectory, recursively, except those matching excludePatterns.
    /// Each archive entry path is the file's path relative to sourceRelativeDirectory, prefixed
    /// with destinationRelativeDirectory. A missing source directory is logged and the method
    /// returns without copying.
    /// </summary>
    private async Task CopyDirectoryToArchiveAsync(IArchiveWriter archive, string sourceDirectory, 
        string sourceRelativeDirectory, string destinationRelativeDirectory, string[] excludePatterns,
         CancellationToken ct)
    {
        OutputHelper.Debug("Started with copying directory to archive");
       
        if (!fileSystem.DirectoryExists(sourceDirectory))
        {
            OutputHelper.Warning($"Source directory not found: {sourceDirectory}");
            return;
        }

        var files = fileSystem.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
        
        
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            if (fileSystem.MatchesPattern(file, excludePatterns))
            {
                continue;
            }
            
            // For example, with sourceRelativeDirectory /app and file /app/docker/compose.yml,
            // relativePath is docker/compose.yml, and the entry becomes
            // RendaLia/docker/compose.yml when the destination is "RendaLia".
            var relativePath = Path.GetRelativePath(sourceRelativeDirectory, file);
            var destinationRelativePath = Path.Combine(destinationRelativeDirectory, relativePath);
            await archive.WriteFileAsync(destinationRelativePath, file, ct);
        }
        
        OutputHelper.Debug("Copying directory to archive completed");
    }
    
    /// <summary>
    /// Streams the nodes for the given ids and maps each one to a tree DTO. A media entry is
    /// recorded only when MediaPath is not blank, and a data entry only when the node's Guid
    /// directory exists at load time, so the data copy step later checks again.
    /// </summary>
    private async Task LoadNodesAsync(
        SortedSet<long> nodeIds, 
        ExportData exportData,
        CancellationToken ct)
    {
        OutputHelper.Debug("Loading nodes information");
        await foreach (var node in configurationRepository.GetNodesAsync(nodeIds, ct))
        {
            var nodeTree = ConfigurationHelper.MapToTreeNodeDto(node);
            exportData.Nodes.Add(nodeTree);

            if (!string.IsNullOrWhiteSpace(node.MediaPath))
            {
                exportData.MediaFiles.Add(new MediaFileDto
                {
                    NodeItemId = node.Id,
                    RelativeMediaPath = node.MediaPath
                });
            }

            var dataPath = Path.Combine(appPaths.DataDir, node.Guid.ToString());
            if (fileSystem.DirectoryExists(dataPath))
            {
                exportData.DataFiles.Add(new DataFileDto
                {
                    NodeItemId = node.Id,
                    NodeItemGuid = node.Guid
                });
            }
        }
        OutputHelper.Debug("Nodes information loaded");
    }

    /// <summary>
    /// Streams stored values for the subtree and parses each serialized value into a JsonNode. Text
    /// that parses to null, such as the literal null, is skipped with a warning. Malformed JSON is
    /// logged and skipped, so one bad value does not stop the export.
    /// </summary>
    private async Task LoadValuesAsync(
        SortedSet<long> nodeIds, 
        ExportData exportData,
        CancellationToken ct)
    {
        OutputHelper.Debug("Loading values information");
        await foreach (var value in configurationRepository.GetValuesForNodesAsync(nodeIds, ct))
        {
            try
            {
                // storing as JsonNode to avoid loading/deserializing objects
                // which can take a lot of memory
                var serializedDataNode = JsonNode.Parse(value.SerializedValue);
                if (serializedDataNode == null)
                {
                    OutputHelper.Warning($"Unable to deserialize value {value.Name} for node {value.NodeItemId}");
                    continue;
                }
                
                exportData.Values.Add(new ValueItemDto
                {
                    NodeItemId = value.NodeItemId,
                    Name = value.Name,
                    Type = value.Type,
                    SerializedValue = serializedDataNode
                });
            }
            catch (JsonException ex)
            {
                OutputHelper.Exception(ex, $"Failed to parse value {value.Name} for node {value.NodeItemId}");
            }
        }
        OutputHelper.Debug("Values information loaded");
    }
}
