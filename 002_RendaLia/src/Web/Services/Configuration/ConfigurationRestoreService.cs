/*
 * Restores the server from an uploaded backup archive. RestoreFromUploadAsync assembles the upload
 * into a uniquely named temporary file and validates it while the configuration still runs. It
 * then stops the configuration and can pick the newest pre-restore backup as a rollback source.
 * After that, RestoreBackupAsync cleans the server directory and extracts the archive. On failure
 * the rollback backup is extracted instead, or, if there is none, the directory is cleaned for a
 * fresh start; either path ends in a UserFacingException. The configuration is started again and
 * the temporary file deleted whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BOSCommon.Interfaces;
using RendaLia.Common.Enums;
using RendaLia.Helpers;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Internal;

namespace RendaLia.Web.Services.Configuration
{
    public class ConfigurationRestoreService : IConfigurationRestoreService
    {
        private readonly IAppPaths _appPaths;
        private readonly IFileSystem _fileSystem;
        private readonly IServer _rendaLia;
        private readonly IConfigurationFileValidator _fileValidator;
        private readonly IArchiveFactory _archiveFactory;
        private readonly IArchiveExtractionService _extractionService;
        private readonly IUploadStorageService _uploadStorageService;

        public ConfigurationRestoreService(IAppPaths appPaths, IFileSystem fileSystem, IServer rendaLia, IConfigurationFileValidator fileValidator, IArchiveFactory archiveFactory, IArchiveExtractionService extractionService, IUploadStorageService uploadStorage)
        {
            _appPaths = appPaths;
            _fileSystem = fileSystem;
            _rendaLia = rendaLia;
            _fileValidator = fileValidator;
            _archiveFactory = archiveFactory;
            _extractionService = extractionService;
            _uploadStorageService = uploadStorage;
        }

        public async Task RestoreFromUploadAsync(CompleteUploadRequest request, bool rollbackOnError, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // The generated name, Restore_<guid>_<UTC time as yyyyMMddHHmmss>.zip, replaces the
            // client's name for the assembled file.
            var normalized = request with { FileName = $"Restore_{Guid.NewGuid()}_{DateTime.UtcNow:yyyyMMddHHmmss}.zip" };

            var filePath = await _uploadStorageService.AssembleAsync(normalized, ct);

            try
            {
                // Validation comes before the stop, so an invalid backup is rejected with the
                // configuration still running, and only the temporary file is removed.
                ValidateBackup(filePath);

                await _rendaLia.StopConfigurationAsync();

                try
                {
                    // The rollback source is chosen before the restore touches anything. If
                    // rollbackOnError is false or no backup matches, a failure falls back to a
                    // fresh configuration.
                    var rollbackBackupPath = rollbackOnError ? FindMostRecentPreRestoreBackupPath() : null;

                    await RestoreBackupAsync(filePath, rollbackBackupPath, ct);
                }
                finally
                {
                    OutputHelper.Console("Starting configuration after restore");

                    await _rendaLia.StartConfigurationAsync();
                }
            }
            finally
            {
                _fileSystem.SafeDeleteFile(filePath);
            }
        }

        private async Task RestoreBackupAsync(string filePath, string? rollbackBackupPath, CancellationToken ct = default)
        {
            OutputHelper.Console("Starting backup restore");

            if (!_fileSystem.FileExists(filePath))
                throw new FileNotFoundException("Backup file not found.", filePath);

            try
            {
                await _rendaLia.CleanUpServerDirectoryForRestoreAsync(ct);
                await ExtractBackupAsync(filePath, ct);
                OutputHelper.Console("Backup restore extracted successfully");
            }
            catch (Exception ex)
            {
                // The recovery runs to its end even when the restore was cancelled, so it does
                // not take the caller's token.
                if (string.IsNullOrEmpty(rollbackBackupPath))
                {
                    OutputHelper.Warning("Restore failed — no backup was created, starting with a fresh configuration");
                    await RecoverWithFreshConfigurationAsync(ex, CancellationToken.None);
                }
                else
                {
                    OutputHelper.Warning("Restore failed — attempting rollback");
                    await TryRollbackAsync(rollbackBackupPath, ex, CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Returns the pre-restore backup whose file name sorts last, searching only the top level
        /// of the backups folder. Returns null when the folder is missing or holds no match.
        /// </summary>
        private string? FindMostRecentPreRestoreBackupPath()
        {
            if (!_fileSystem.DirectoryExists(_appPaths.BackupsDir))
                return null;

            var preRestorePattern = ConfigurationBackupService.BackupFilePattern(BackupType.PreRestore);

            return _fileSystem
                .EnumerateFiles(_appPaths.BackupsDir, preRestorePattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(Path.GetFileName)
                .FirstOrDefault();
        }

        private void ValidateBackup(string filePath)
        {
            using var fileStream = _fileSystem.OpenRead(filePath);
            using var archive = _archiveFactory.OpenRead(fileStream);
            _fileValidator.ValidateBackupContent(archive);
        }

        /// <summary>
        /// The container directory is emptied only when the archive brings container entries. A
        /// backup without them leaves existing container data in place.
        /// </summary>
        private async Task ExtractBackupAsync(string filePath, CancellationToken ct)
        {
            await using var fileStream = _fileSystem.OpenRead(filePath);
            using var archive = _archiveFactory.OpenRead(fileStream);
            if (archive.ListAllFiles(ZipFileConstants.DockerDir).Count > 0)
                _fileSystem.DeleteDirectory(_appPaths.DockerDir, recursive: true);

            // Only the archive's "RendaLia" folder is extracted, into the application data
            // directory.
            await _extractionService.ExtractFolderAsync(archive, _fileSystem, "RendaLia", _appPaths.AppDataDir, [], ct);
        }

        /// <summary>
        /// The success path throws too. The when filter lets that UserFacingException pass
        /// unwrapped, while a failure of cleanup or extraction is combined with the original error
        /// in an AggregateException.
        /// </summary>
        private async Task TryRollbackAsync(string rollbackBackupPath, Exception originalEx, CancellationToken ct)
        {
            try
            {
                await _rendaLia.CleanUpServerDirectoryForRestoreAsync(ct);
                await ExtractBackupAsync(rollbackBackupPath, ct);

                OutputHelper.Warning("Rollback successful");
                throw new UserFacingException("Restore failed. Rollback restored successfully.", originalEx);
            }
            catch (Exception rollbackEx) when (rollbackEx is not UserFacingException)
            {
                OutputHelper.Exception(rollbackEx, "Rollback failed after restore failure");
                var msg = "Restore failed and rollback also failed. System may be in an inconsistent state.";
                var aggregateEx = new AggregateException(msg, originalEx, rollbackEx);
                throw new UserFacingException(msg, aggregateEx);
            }
        }

        /// <summary>
        /// A cleanup failure is only logged. The caller still receives the same exception wrapping
        /// the original error.
        /// </summary>
        private async Task RecoverWithFreshConfigurationAsync(Exception originalEx, CancellationToken ct)
        {
            try
            {
                await _rendaLia.CleanUpServerDirectoryForRestoreAsync(ct);
            }
            catch (Exception cleanupEx)
            {
                OutputHelper.Exception(cleanupEx, "Cleanup failed after failed restore");
            }

            throw new UserFacingException("Restore failed. The server will start with a fresh configuration.", originalEx);
        }
    }
}
