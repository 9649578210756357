using BOSCommon.Helpers.Serialization;
using BOSCommon.Node.Common;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Services.Configuration.Import;

/// <summary>
/// Copies an imported tree's media files, data folders and node values out of the archive.
/// </summary>
public class ImportDataProcessor(IFileSystem fileSystem, IArchiveExtractionService extractionService, IAppPaths appPaths)
{
    /// <summary>
    /// Media files keep their path below the building folder; each data folder goes under the
    /// Guid its node has now; then the values are set (<see cref="ProcessValuesAsync"/>).
    /// </summary>
    public async Task ProcessAsync(IArchiveReader archive, ImportData importData, NodeHost topNode, ImportActionEnum action, CancellationToken ct)
    {
        var buildingDir = Path.GetFullPath(appPaths.BuildingDir);
        foreach (var media in importData.MediaFiles)
        {
            var target = Path.GetFullPath(Path.Combine(buildingDir, media.RelativeMediaPath));
            // A path leading out of the building folder is not written.
            if (!target.StartsWith(buildingDir + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            await extractionService.ExtractFileAsync(archive, fileSystem, Path.Combine(ZipFileConstants.BuildingDir, media.RelativeMediaPath), target, ct);
        }

        foreach (var data in importData.DataFiles)
        {
            var host = importData.NodesByExportedId[data.NodeItemId];
            await extractionService.ExtractFolderAsync(archive, fileSystem, Path.Combine(ZipFileConstants.DataDir, data.NodeItemGuid.ToString()),
                                                       Path.Combine(appPaths.DataDir, host.Guid.ToString()), ["*.db*"], ct);
        }

        await ProcessValuesAsync(archive, importData, topNode, action, ct);
    }

    /// <summary>
    /// Sets the archive's values on the imported nodes found below <paramref name="configuration"/>
    /// (by Guid after an upload, which reloads the tree) and reports each as changed. Values of
    /// names or nodes that no longer exist are skipped.
    /// </summary>
    public async Task ProcessValuesAsync(IArchiveReader archive, ImportData importData, NodeHost configuration, ImportActionEnum action, CancellationToken ct)
    {
        var values = await ImportDataLoader.ReadAsync<ValueItemDto>(archive, ZipFileConstants.ValuesFile, ct);
        var byGuid = configuration.GetNodeWithDescendants().GroupBy(n => n.Guid).ToDictionary(g => g.Key, g => g.First());
        foreach (var value in values)
        {
            ct.ThrowIfCancellationRequested();
            if (!importData.NodesByExportedId.TryGetValue(value.NodeItemId, out var imported) || !byGuid.TryGetValue(imported.Guid, out var host)) continue;
            var info = host.NodeObject?.NodeValues.FirstOrDefault(v => v.Name == value.Name);
            if (info == null || value.SerializedValue == null) continue;

            var type = Reflector.ResolveTypeString(value.Type) ?? info.ValueType;
            var deserialized = BosSerializer.Deserialize(value.SerializedValue.ToJsonString(), type);
            info.SetValueViaPropertyInfo(deserialized);
            info.ValueChanged(deserialized);
        }
    }
}
