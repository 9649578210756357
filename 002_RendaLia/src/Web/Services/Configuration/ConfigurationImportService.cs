/*
 * Runs the three ways an uploaded configuration archive reaches the server: an import that grafts
 * an exported subtree onto an existing node, a full upload that replaces the running
 * configuration, and a legacy upload of a binary configuration or of a backup archive holding one.
 * Each public entry gives the request a unique temporary path and has the upload storage service
 * assemble the file there. It then runs its operation and deletes the file afterwards. Full and
 * legacy uploads stop the configuration, clear its directory only after the new data has loaded,
 * and restart it in every case; their failures pass through HandleFailedUploadAsync. An import
 * changes the node tree through the loader, applier and processor and then stores it through the
 * node service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BOSCommon.Common;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Namespace;
using BOSCommon.Object.Namespace;
using BOSCommon.Interfaces;
using RendaLia.Helpers;
using RendaLia.Web.Services.Configuration.Data;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Configuration.Import;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Internal;
using BOSGeneral;
using BOSCommon.Node.Common;
using RendaLia.Database.Configuration.Nodes;

namespace RendaLia.Web.Services.Configuration
{
    public class ConfigurationImportService : IConfigurationImportService
    {
        private readonly IServer _rendaLia;
        private readonly IAppPaths _appPaths;
        private readonly IFileSystem _fileSystem;
        private readonly IConfigurationFileValidator _fileValidator;
        private readonly IArchiveFactory _archiveFactory;
        private readonly IArchiveExtractionService _extractionService;
        private readonly IUploadStorageService _uploadStorageService;
        private readonly ImportDataLoader _dataLoader;
        private readonly ImportActionApplier _actionApplier;
        private readonly ImportDataProcessor _dataProcessor;
        private readonly NodeService _nodeService;

        public ConfigurationImportService(IServer rendaLia, IAppPaths appPaths, IFileSystem fileSystem, IConfigurationFileValidator fileValidator, IArchiveFactory archiveFactory, IArchiveExtractionService extractionService, IUploadStorageService uploadStorageService, NodeService nodeService)
        {
            _rendaLia = rendaLia;
            _appPaths = appPaths;
            _fileSystem = fileSystem;
            _fileValidator = fileValidator;
            _archiveFactory = archiveFactory;
            _extractionService = extractionService;
            _uploadStorageService = uploadStorageService;
            _nodeService = nodeService;
            // The loader, applier and processor are built here rather than received; the processor
            // shares this service's file system, extraction service and paths.
            _dataLoader = new ImportDataLoader();
            _actionApplier = new ImportActionApplier();
            _dataProcessor = new ImportDataProcessor(_fileSystem, _extractionService, _appPaths);
        }

        /// <summary>
        /// The request is turned into an upload request only for assembling the file. The original
        /// request still reaches ImportAsync, because it carries the target, source and import
        /// action.
        /// </summary>
        public async Task ImportFromUploadAsync(ImportFromUploadRequest request, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // The client's file name is replaced by a path such as <UploadDir>/Import_<guid>.zip,
            // so concurrent uploads do not share a temporary file.
            var normalized = CompleteUploadRequest.From(request) with { FileName = GetUploadTempName("Import") };
            await ProcessUploadedFileAsync(normalized, async path =>
            {
                await ImportAsync(path, request, ct);
            }, ct);
        }

        public async Task UploadFromUploadAsync(CompleteUploadRequest request, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            var normalized = request with { FileName = GetUploadTempName("Upload") };
            await ProcessUploadedFileAsync(normalized, async path =>
            {
                await UploadAsync(path, ct);
            }, ct);
        }

        public async Task UploadLegacyFromUploadAsync(CompleteUploadRequest request, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Whether the upload is a backup is read from the client's file name here, before that
            // name is replaced by a generated .zip path that would no longer tell.
            var isBackup = request.FileName.IsLegacyBackup();

            var normalized = request with { FileName = GetUploadTempName("UploadLegacy") };
            await ProcessUploadedFileAsync(normalized, async path =>
            {
                await UploadLegacyAsync(path, isBackup, ct);
            }, ct);
        }

        /// <summary>
        /// Assembles the upload into the temporary file named by the request and hands its path to
        /// the operation. The file is deleted after the operation whether it succeeds or throws; an
        /// exception from AssembleAsync propagates before any deletion here.
        /// </summary>
        private async Task ProcessUploadedFileAsync(CompleteUploadRequest request, Func<string, Task> operation, CancellationToken ct)
        {
            var path = await _uploadStorageService.AssembleAsync(request, ct);
            await ExecuteAndCleanupAsync(path, operation);
        }

        /// <summary>
        /// The target is looked up and the archive validated before anything changes, so a missing
        /// target or an invalid archive leaves the configuration untouched.
        /// </summary>
        private async Task ImportAsync(string filePath, ImportFromUploadRequest request, CancellationToken ct = default)
        {
            OutputHelper.Console($"Starting import for target {request.TargetId} with action {request.ImportAction}");

            var target = _rendaLia.Configuration.FindNodeInDescendants(request.TargetId);
            if (target == null)
            {
                OutputHelper.Warning($"Target node {request.TargetId} not found");
                throw new UserFacingException("The specified target node was not found in the current configuration.");
            }

            await using var fileStream = _fileSystem.OpenRead(filePath);

            using var archive = _archiveFactory.OpenRead(fileStream);

            _fileValidator.ValidateExportContent(archive);

            var importData = await _dataLoader.LoadAsync(archive, request.SourceId, request.SourceName, ct);

            // Container data on disk is replaced only when some imported node type requires
            // Docker. Only a Replace import stops the target first; other actions leave it running
            // while the container folders the archive brings are swapped.
            if (ImportsContainerNode(importData))
            {
                if (request.ImportAction is ImportActionEnum.Replace)
                    await target.NodeStopAsync();

                await ReplaceContainerDataAsync(archive, ct, onlyArchiveFolders: true);
            }

            // Apply builds the tree to be stored according to the action and returns its top node.
            // The processor then works on that same node, so both run before the database write.
            var topNode = _actionApplier.Apply(target, importData, request.ImportAction);

            await _dataProcessor.ProcessAsync(archive, importData, topNode, request.ImportAction, ct);

            // A replaced target leaves the database first (its children by the cascade), as its
            // name may be the imported one's; the imported tree and its values are stored at the
            // index it took.
            if (request.ImportAction is ImportActionEnum.Replace)
                await _nodeService.RemoveNodeAsync(target.Id!.Value);
            await _nodeService.AddNewNodeAsync(topNode, ct, isInserted: true);

            OutputHelper.Console($"Successfully imported configuration for target {request.TargetId}");
        }

        /// <summary>
        /// Validation runs while the server is still running, so an invalid archive stops nothing.
        /// </summary>
        private async Task UploadAsync(string filePath, CancellationToken ct)
        {
            OutputHelper.Console("Starting upload of configuration template");

            await using var fileStream = _fileSystem.OpenRead(filePath);

            using var archive = _archiveFactory.OpenRead(fileStream);

            _fileValidator.ValidateExportContent(archive);

            // Read before the stop, so the GUID compared below is that of the configuration being
            // replaced.
            var currentConfigurationGuid = _rendaLia.Configuration.Guid;
            var uploadSucceeded = false;
            var cleared = false;
            ImportData? importData = null;

            // The stop comes before the try. An exception here propagates directly, with the
            // directory untouched and no restart from the finally block.
            await _rendaLia.StopConfigurationAsync();

            try
            {
                importData = await _dataLoader.LoadAsync(archive, 1, null, ct);

                // A configuration with a different GUID comes from another installation. Its users'
                // passwords are cleared, as a new building's user has none yet.
                if (currentConfigurationGuid != importData.SourceNode.Guid)
                    ResetPasswords(importData.SourceNode);

                // The directory is cleared only after the archive data has loaded. After a load
                // failure HandleFailedUploadAsync leaves it as it was.
                cleared = true;
                await _rendaLia.ClearConfigurationDirectoryAsync(ct);

                // The new configuration is written into the emptied directory first; then the
                // media, data and container folders from the archive are extracted into their own
                // directories.
                await _rendaLia.UploadConfigurationAsync(importData.SourceNode, ct);

                await _extractionService.ExtractFolderAsync(archive, _fileSystem, ZipFileConstants.MediaDir, _appPaths.MediaDir, [], ct);

                await _extractionService.ExtractFolderAsync(archive, _fileSystem, ZipFileConstants.DataDir, _appPaths.DataDir, ["*.db*"], ct);

                // Without onlyArchiveFolders the whole container directory is replaced, as the
                // uploaded configuration takes the place of every node.
                await ReplaceContainerDataAsync(archive, ct);

                uploadSucceeded = true;
            }
            catch (Exception ex)
            {
                await HandleFailedUploadAsync(ex, cleared, ct);
            }
            finally
            {
                // Runs after a success or after HandleFailedUploadAsync throws. After a failure
                // past the clear, the server starts on the cleared directory.
                await _rendaLia.StartConfigurationAsync();
            }

            // Values are processed only after a successful upload and after the restart in
            // finally, against the configuration now running. A failure there is reported
            // separately and does not undo the upload.
            if (uploadSucceeded && importData != null)
                await TryProccessValuesAsync(archive, importData, _rendaLia.Configuration, ImportActionEnum.Upload, ct);

            OutputHelper.Console("Successfully uploaded configuration template");
        }

        /// <summary>
        /// An archive without a Docker folder leaves the existing container data untouched.
        /// Otherwise the whole directory is deleted first, so no stale files survive alongside the
        /// extracted ones; with <paramref name="onlyArchiveFolders"/> (an import) only the folders
        /// the archive brings are, as the others hold the container data of other nodes.
        /// </summary>
        private async Task ReplaceContainerDataAsync(IArchiveReader archive, CancellationToken ct, bool onlyArchiveFolders = false)
        {
            if (archive.ListAllFiles(ZipFileConstants.DockerDir).Count == 0)
                return;

            if (!onlyArchiveFolders)
                _fileSystem.DeleteDirectory(_appPaths.DockerDir, recursive: true);
            else
            {
                // Both sides of the prefix test are full paths. Example: entries
                // RendaLia/Docker/app1/a, RendaLia/Docker/app1/b and RendaLia/Docker/app2/c give
                // the distinct paths <dockerDir>/app1 and <dockerDir>/app2, and each is deleted
                // once. The appended separator keeps the directory itself, or a sibling whose name
                // only starts with the same text, from passing.
                var dockerDir = Path.GetFullPath(_appPaths.DockerDir);
                // Each entry is "RendaLia/Docker/<folder>/...". A folder leading out of the
                // container directory is not deleted.
                foreach (var folder in archive.ListAllFiles(ZipFileConstants.DockerDir).Select(f => Path.GetFullPath(Path.Combine(dockerDir, f.Split('/')[2]))).Distinct())
                    if (folder.StartsWith(dockerDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        _fileSystem.DeleteDirectory(folder, recursive: true);
            }

            // Extraction follows the deletions in both modes, so the archive's folders land where
            // the old ones were removed.
            await _extractionService.ExtractFolderAsync(archive, _fileSystem, ZipFileConstants.DockerDir, _appPaths.DockerDir, [], ct);
        }

        /// <summary>
        /// True if the source node or any descendant has a type whose info requires Docker. A type
        /// with no registered info counts as not requiring it.
        /// </summary>
        private static bool ImportsContainerNode(ImportData importData)
        {
            return importData.SourceNode
                .GetNodeWithDescendants()
                .Any(node => NamespaceBrowser.GetNodeTypeInfo(node.NodeObject.TypeString)?.RequiresDocker == true);
        }

        /// <summary>
        /// With isBackup the upload must be an archive containing Building/Configuration.bin. That
        /// check runs before the stop, so a malformed backup leaves the server running.
        /// </summary>
        private async Task UploadLegacyAsync(string filePath, bool isBackup, CancellationToken ct)
        {
            OutputHelper.Console("Starting upload of legacy configuration template");
            const string expectedConfigPath = "Building/Configuration.bin";

            await using var fileStream = _fileSystem.OpenRead(filePath);

            if (isBackup)
            {
                using var archive = _archiveFactory.OpenRead(fileStream);
                if (!archive.Exists(expectedConfigPath))
                    throw new UserFacingException("Format of legacy configuration template is invalid.");
            }

            var currentConfigurationGuid = _rendaLia.Configuration.Guid;
            var cleared = false;

            await _rendaLia.StopConfigurationAsync();

            try
            {
                Stream configStream = fileStream;
                IArchiveReader? archive = null;
                var isArchive = false;

                // If the stream does not open as an archive holding the expected entry, it is read
                // as the binary configuration itself; the position reset undoes whatever the
                // archive attempt had consumed.
                try
                {
                    archive = _archiveFactory.OpenRead(fileStream);

                    configStream = archive.Open(expectedConfigPath);
                    isArchive = true;
                }
                catch
                {
                    fileStream.Position = 0;
                }

                // Loading comes before the clear, so an unreadable configuration leaves the
                // directory as it was.
                var configuration = ConfigurationConverterHelper.LoadFromStreamBin(configStream, false);

                cleared = true;
                await _rendaLia.ClearConfigurationDirectoryAsync(ct);

                // Unlike UploadAsync, the GUID check here follows the clear. A configuration from
                // another installation again has its users' passwords cleared.
                if (currentConfigurationGuid != configuration.Guid)
                    ResetPasswords(configuration);

                await _rendaLia.UploadConfigurationAsync(configuration, ct);

                // Media and data folders come only from an archive; a raw binary upload brings the
                // configuration alone.
                if (isArchive && archive != null)
                {
                    await _extractionService.ExtractFolderAsync(archive, _fileSystem, "Building/Media", _appPaths.MediaDir, [], ct);

                    await _extractionService.ExtractFolderAsync(archive, _fileSystem, "Building/Data", _appPaths.DataDir, ["*.db*", "*.bin"], ct);
                }
            }
            catch (Exception ex)
            {
                await HandleFailedUploadAsync(ex, cleared, ct);
            }
            finally
            {
                await _rendaLia.StartConfigurationAsync();
            }

            OutputHelper.Console("Successfully uploaded configuration template");
        }

        /// <summary>
        /// Example: "Upload" gives &lt;UploadDir&gt;/Upload_&lt;new guid&gt;.zip.
        /// </summary>
        private string GetUploadTempName(string actionType)
        {
            return Path.Combine(_appPaths.UploadDir, $"{actionType}_{Guid.NewGuid()}.zip");
        }

        private async Task ExecuteAndCleanupAsync(string filePath, Func<string, Task> operation)
        {
            try
            {
                await operation(filePath);
            }
            finally
            {
                _fileSystem.SafeDeleteFile(filePath);
            }
        }

        /// <summary>
        /// Always throws. Before the directory was cleared nothing was replaced, so it is left as
        /// it was. If the cleanup succeeds, the original error is wrapped. If the cleanup
        /// also fails, both errors are wrapped in an AggregateException and the caller is warned
        /// that the state may be inconsistent.
        /// </summary>
        private async Task HandleFailedUploadAsync(Exception originalEx, bool cleared, CancellationToken ct)
        {
            if (!cleared)
                throw new UserFacingException("Upload failed. The configuration is unchanged.", originalEx);

            try
            {
                // Clears again, removing whatever the failed upload had written, so the restart in
                // the caller's finally block finds an empty directory.
                await _rendaLia.ClearConfigurationDirectoryAsync(ct);
            }
            catch (Exception cleanupEx)
            {
                OutputHelper.Exception(cleanupEx, "Failed to clean up after failed upload");
                const string msg = "Upload failed and cleaning up failed import state also failed. System may be in an inconsistent state.";
                var aggregateEx = new AggregateException(msg, originalEx, cleanupEx);
                throw new UserFacingException(msg, aggregateEx);
            }

            OutputHelper.Console($"Upload failed. New configuration is loaded.");
            throw new UserFacingException("Upload failed. New configuration is loaded.", originalEx);
        }

        /// <summary>
        /// Clears the password of every User under the node, as a new building's user has none.
        /// Nodes that match the type string but hold no User object are skipped.
        /// </summary>
        private void ResetPasswords(NodeHost sourceNode)
        {
            // Users are found among the node's descendants by the type string that Reflector gives
            // for User.
            var users = sourceNode.GetDescendantsOfType(Reflector.GetTypeString(typeof(User)));
            foreach (var user in users)
            {
                if (user.NodeObject is User userObj)
                    userObj.SetPasswordFromHashed(null);
            }
        }

        /// <summary>
        /// Runs the value processing that UploadAsync performs once the server has restarted. A
        /// failure is logged and rethrown with a message telling the caller that the upload itself
        /// stands.
        /// </summary>
        private async Task TryProccessValuesAsync(
            IArchiveReader archive,
            ImportData importData,
            NodeHost configuration,
            ImportActionEnum upload,
            CancellationToken ct)
        {
            try
            {
                await _dataProcessor.ProcessValuesAsync(archive, importData, _rendaLia.Configuration, ImportActionEnum.Upload, ct);
            }
            catch (Exception ex)
            {
                OutputHelper.Exception(ex, "Error proccessing values after upload.");
                throw new UserFacingException("Configuration upload succeeded, but processing values after upload failed. Configuration is uploaded and running, but some values may not be properly processed.", ex);
            }
        }
    }
}
