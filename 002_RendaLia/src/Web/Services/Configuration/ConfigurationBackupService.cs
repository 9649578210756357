/*
 * Builds configuration backup archives. Pending node and value writes are flushed and export data
 * is gathered first. The archive then receives metadata, a log database snapshot, a configuration
 * database snapshot, every file under the media, data and docker directories, and JSON exports.
 * CreateBackupAsync writes into a ".tmp" file beside the target, moves it into place and then
 * prunes older archives. Progress comes from a byte total counted up front, against which each
 * archived source file's size is added.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using BOSCommon.Dtos;
using BOSCommon.Enums;
using RendaLia.Commands.Backup;
using RendaLia.Common.Enums;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Database.Histories;
using RendaLia.Database.Logs;
using RendaLia.Helpers;
using RendaLia.Web.Helpers;
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.Backup;
using RendaLia.Web.Infrastructure.Database.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using RendaLia.Web.Services.Configuration.Data;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Server.Interfaces;
using BOSCommon.Interfaces;

namespace RendaLia.Web.Services.Configuration
{
    /// <summary>
    /// Depends on one shared BackupProgressTracker and on two byte counters held in instance
    /// fields, which WriteBackupToFileAsync resets at the start of each file backup.
    /// </summary>
    public class ConfigurationBackupService : IConfigurationBackupService
    {
        #region Constructors

        public ConfigurationBackupService(IServerContext serverContext, IConfigurationRepository configurationRepository,
            IDatabaseSnapshotService dbSnapshotService,
            IAppPaths appPaths, IFileSystem fileSystem, IArchiveFactory archiveFactory, IValueService valueService,
            IConfigurationExportService configurationExportService, INodeObjectWriteService nodeWriteService, BOSCommon.Docker.IDockerManager dockerManager,
            BackupProgressTracker progressTracker, IServer server)
        {
            _serverContext = serverContext;
            _configurationRepository = configurationRepository;
            _dbSnapshotService = dbSnapshotService;
            _appPaths = appPaths;
            _fileSystem = fileSystem;
            _archiveFactory = archiveFactory;
            _valueService = valueService;
            _configurationExportService = configurationExportService;
            _nodeWriteService = nodeWriteService;
            _dockerManager = dockerManager;
            _progressTracker = progressTracker;
            _server = server;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Used when there is no Building or its BackupsToKeep is null; any configured count is
        /// clamped to the range 1 to MaxBackupsToKeep.
        /// </summary>
        private const int DefaultBackupsToKeep = 3;
        private const int MaxBackupsToKeep = 50;
        /// <summary>
        /// Whether this server keeps backup files locally.
        /// </summary>
        public bool KeepsBackupsOnServer => Building?.KeepBackupsOnServer ?? true;

        /// <summary>
        /// Read in two places: AddLogFileAsync snapshots this file, and CountTotalBackupBytes
        /// counts it.
        /// </summary>
        private string LogFilePath => Path.Combine(_appPaths.AppDataDir, LogContext.FileName);
        private readonly IServerContext _serverContext;
        private readonly IConfigurationRepository _configurationRepository;
        private readonly IDatabaseSnapshotService _dbSnapshotService;
        private readonly IAppPaths _appPaths;
        private readonly IFileSystem _fileSystem;
        private readonly IArchiveFactory _archiveFactory;
        private readonly IValueService _valueService;
        private readonly IConfigurationExportService _configurationExportService;
        private readonly INodeObjectWriteService _nodeWriteService;
        private readonly BOSCommon.Docker.IDockerManager _dockerManager;
        private readonly BackupProgressTracker _progressTracker;
        /// <summary>
        /// Both counters are set by WriteBackupToFileAsync; WriteBackupAsync called on its own does
        /// not reset them, so ReportFileBackedUp then works from whatever values they already hold.
        /// </summary>
        private long _totalBytes;
        private long _backedUpBytes;
        private readonly BOSCommon.Interfaces.IServer _server;

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Creates a backup of the current server configuration.
        /// </summary>
        public async Task<string> CreateBackupAsync(BackupType backupType, string comment, CancellationToken ct)
        {
            // The finally resets the tracker to 0 after success, failure or cancellation alike.
            try
            {
                var filePath = BuildBackupFilePath(backupType);
                await WriteBackupToFileAsync(filePath, backupType, comment, ct);
                // Passing the new path keeps it out of the deletion candidates and counts it as
                // one of the kept archives.
                CleanupOldBackups(filePath);
                return filePath;
            }
            finally
            {
                _progressTracker.Percent = 0;
            }
        }

        /// <summary>
        /// Creates a backup of the current server configuration writing directly to a stream.
        /// </summary>
        /// <param name="backupType">Type of backup</param>
        /// <param name="comment">Optional comment for the backup</param>
        /// <param name="outputStream">Stream to write the backup to</param>
        /// <param name="ct">Cancellation token</param>
        public async Task WriteBackupAsync(BackupType backupType, string comment, Stream outputStream, CancellationToken ct = default)
        {
            OutputHelper.Console("Starting backup creation", "LOG");

            // Flushing before the export is prepared means writes still held in memory are
            // included in the exported nodes and values.
            await _nodeWriteService.FlushPendingDataAsync();
            await _valueService.FlushPendingDataAsync();

            ExportData exportData = new ExportData();
            BOSCommon.Dtos.ConfigurationMetadataBackupDto meatadata;
            // Any failure here is swallowed, cancellation included, and exportData keeps its
            // freshly constructed state, so the archive is still written.
            try
            {
                var rootNodeId = await _configurationRepository.GetRootNodeIdAsync(ct);
                exportData = await _configurationExportService.PrepareExportDataAsync(rootNodeId, true, ct);
            }
            catch
            {
                OutputHelper.Warning("Failed to prepare export data, backup will be created without nodes and values");
            }
            // The archive writer is disposed when the method exits, after the last JSON entry.
            using var archive = _archiveFactory.OpenWrite(outputStream);

            // Metadata.
            meatadata = ConfigurationHelper.CreateBackupMetadata(backupType, _serverContext, _dockerManager.Containers, comment);
            await archive.WriteJsonAsync("metadata.json", meatadata, ct);

            // Log.
            await AddLogFileAsync(archive, ct);

            // Configuration database.
            await AddDatabaseAsync(archive, ct);

            // Media, Data and Docker directories.
            await AddDirectoryAsync(archive, _appPaths.MediaDir, ct);
            await AddDirectoryAsync(archive, _appPaths.DataDir, ct);
            await AddDirectoryAsync(archive, _appPaths.DockerDir, ct);

            // Nodes and Values.
            await archive.WriteJsonAsync(ZipFileConstants.NodesFile, exportData.Nodes, ct);

            // The values entry is written only when there are values, while the nodes, media and
            // data entries are always written.
            if (exportData.Values.Any())
            {
                await archive.WriteJsonAsync(ZipFileConstants.ValuesFile, exportData.Values, ct);
            }

            await archive.WriteJsonAsync(ZipFileConstants.MediaFile, exportData.MediaFiles, ct);
            await archive.WriteJsonAsync(ZipFileConstants.DataFile, exportData.DataFiles, ct);

            OutputHelper.Console("Backup creation completed successfully", "LOG");
        }

        private async System.Threading.Tasks.Task AddLogFileAsync(IArchiveWriter archive, System.Threading.CancellationToken ct)
        {
            OutputHelper.Debug("Adding log file to backup");
            string tempLog = null;
            try
            {
                // A missing log file is skipped without an error.
                if (!_fileSystem.FileExists(LogFilePath))
                {
                    OutputHelper.Console($"Log file not found, skipping", "LOG");
                    return;
                }
                // The log is archived from a snapshot taken with the safety check on, not from the
                // live file.
                tempLog = await CreateDatabaseCopyAsync(LogFilePath, "log", true, ct);
                await archive.WriteFileAsync(Path.Combine("RendaLia", LogContext.FileName), tempLog, ct);
                ReportFileBackedUp(LogFilePath);
                OutputHelper.Debug("Added log file to backup");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the whole backup stops, but any other failure is
                // only logged and the archive is written without the log.
                throw;
            }
            catch (Exception ex)
            {
                OutputHelper.Exception(ex, "Failed to add log file to backup");
            }
            finally
            {
                // tempLog stays null when the file was missing or the snapshot failed, so there is
                // nothing to delete.
                if (tempLog != null)
                {
                    _fileSystem.SafeDeleteFile(tempLog);
                }
            }
        }

        /// <summary>
        /// Unlike the log, a failure here is not caught, so it propagates and aborts the backup.
        /// </summary>
        private async Task AddDatabaseAsync(IArchiveWriter archive, CancellationToken ct)
        {
            OutputHelper.Debug("Adding database to backup");
            string? tempDb = null;

            try
            {
                // The entry goes under ZipFileConstants.BuildingDir rather than the "RendaLia"
                // prefix that the directory files use.
                var sourceFile = Path.Combine(_appPaths.BuildingDir, ConfigurationContext.FileName);
                tempDb = await CreateDatabaseCopyAsync(sourceFile, "configuration", true, ct);

                OutputHelper.Debug("Writing database to backup");
                await archive.WriteFileAsync(Path.Combine(ZipFileConstants.BuildingDir, ConfigurationContext.FileName), tempDb, ct);
                ReportFileBackedUp(sourceFile);
                OutputHelper.Debug("Database added to backup");
            }
            finally
            {
                // Runs even when the snapshot failed, in which case tempDb is still null.
                _fileSystem.SafeDeleteFile(tempDb);
            }
        }

        private async System.Threading.Tasks.Task AddDirectoryAsync(IArchiveWriter archive, string directoryPath, System.Threading.CancellationToken ct)
        {
            OutputHelper.Debug("Adding dircetory " + directoryPath + " to backup");
            // Missing directories are skipped, matching CountTotalBackupBytes, which also ignores
            // them.
            if (!_fileSystem.DirectoryExists(directoryPath))
            {
                OutputHelper.Console($"Directory not found, skipping: {directoryPath}", "LOG");
                return;
            }

            foreach (var file in _fileSystem.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                // Cancellation is checked before each file, so a large directory can be stopped
                // between files.
                ct.ThrowIfCancellationRequested();

                // Entry names are taken relative to the app data folder, so media, data and docker
                // files keep their layout under "RendaLia" in the archive.
                var relativePath = Path.GetRelativePath(_appPaths.AppDataDir, file);
                var entryName = Path.Combine("RendaLia", relativePath);
                // Names matching "*.db*" are filtered: for example "x.db" is snapshotted, while
                // "x.db-wal" or "x.db-shm" fails the ".db" extension test and is skipped entirely.
                if (_fileSystem.MatchesPattern(entryName, new[] { "*.db*" }))
                {
                    if (!_fileSystem.HasExtension(entryName, ".db"))
                    {
                        continue;
                    }
                    try
                    {
                        await CopyDataDbIntoBackupAsync(archive, file, entryName, ct);
                    }
                    catch (NotADatabaseException)
                    {
                        await archive.WriteFileAsync(entryName, file, ct);
                    }
                }
                else
                {
                    await archive.WriteFileAsync(entryName, file, ct);
                }
                // Progress uses the size of the source file, not of the archived copy; skipped
                // companion files are never reported, so the percentage can end below the counted
                // total.
                ReportFileBackedUp(file);
            }
            OutputHelper.Debug("Dircetory " + directoryPath + " added to backup");
        }

        /// <summary>
        /// Callers own the returned temp file and must delete it.
        /// </summary>
        private async Task<string> CreateDatabaseCopyAsync(string sourceFile, string prefix, bool withSafetyCheck, CancellationToken ct)
        {
            OutputHelper.Debug($"Creating database copy for {prefix}");
            // The GUID keeps concurrent copies apart, for example "configuration_<guid>.db" in the
            // system temp folder.
            var outputPath = Path.Combine(Path.GetTempPath(), $"{prefix}_{Guid.NewGuid()}.db");
            _fileSystem.CreateDirectory(Path.GetDirectoryName(outputPath));
            // Clears any file already at the path before the snapshot service writes there.
            _fileSystem.DeleteFile(outputPath);

            // The safety check is on for the log and configuration databases and off for databases
            // found in the data directories.
            await _dbSnapshotService.CreateDbSnapshotAsync(sourceFile, outputPath, withSafetyCheck, ct);
            OutputHelper.Debug($"Database copy for {prefix} created");
            return outputPath;
        }

        /// <summary>
        /// The snapshot is removed in the finally even when writing the entry fails;
        /// NotADatabaseException from the snapshot step reaches the caller.
        /// </summary>
        public async Task CopyDataDbIntoBackupAsync(IArchiveWriter archive, string sourceFile, string entryName, CancellationToken ct)
        {
            var tempDb = await CreateDatabaseCopyAsync(sourceFile, "data_log", false, ct);
            try
            {
                await archive.WriteFileAsync(entryName, tempDb, ct);
            }
            finally
            {
                _fileSystem.SafeDeleteFile(tempDb);
            }
        }

        private async Task WriteBackupToFileAsync(string filePath, BackupType backupType, string comment, CancellationToken ct)
        {
            // Write to a temporary file first
            var tempPath = filePath + ".tmp";

            try
            {
                // The total is counted before writing so ReportFileBackedUp has a denominator.
                _totalBytes = CountTotalBackupBytes();
                _backedUpBytes = 0;

                _fileSystem.CreateDirectory(Path.GetDirectoryName(filePath));
                // FileShare.None stops other readers from opening the half-written archive.
                await using (var writeStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await WriteBackupAsync(backupType, comment, writeStream, ct);
                    // Flush(true) pushes the data to disk before the move, so the final name only
                    // ever points at a complete file.
                    writeStream.Flush(true);
                }

                // Move the completed temp file to the final location
                _fileSystem.MoveFile(tempPath, filePath, overwrite: false);
            }
            catch (Exception)
            {
                // Catches everything, cancellation included, deletes the partial temp file and
                // rethrows.
                OutputHelper.Warning("Failed to create backup.");

                _fileSystem.SafeDeleteFile(tempPath);
                throw;
            }
        }

        /// <summary>
        /// Keeps the newest configured number of backup archives and removes older ones.
        /// </summary>
        /// <param name="newBackup">
        /// The archive that was just created; it is excluded from the deletion
        /// candidates and counts as one of the kept archives.
        /// Pass <see langword="null"/> when no archive is pending.
        /// </param>
        public void CleanupOldBackups(string? newBackup = null)
        {
            // No backup directory means there is nothing to prune.
            if (!_fileSystem.DirectoryExists(_appPaths.BackupsDir))
            {
                return;
            }

            // Temp files older than one hour are removed as well.
            var tempFiles = Directory.EnumerateFiles(_appPaths.BackupsDir, "*.tmp")
                .Select(f => new FileInfo(f))
                .Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1));

            // Every non-".tmp" file in the directory counts, not only ".ccbackup" files. With 3
            // kept and a new backup given, the two newest others survive: of five older files, the
            // three oldest are deleted.
            var olderBackups = Directory.EnumerateFiles(_appPaths.BackupsDir)
                .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Where(f => newBackup == null ||
                            !string.Equals(f, newBackup, StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(OlderBackupsToKeep(newBackup != null))
                .Concat(tempFiles);

            // The query is evaluated lazily here; a failed delete is logged and the loop moves on
            // to the next file.
            foreach (var file in olderBackups)
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                    OutputHelper.Warning($"Failed to delete old backup file: {file.FullName}");
                }
            }
        }

        /// <summary>
        /// The number of older archives cleanup must leave behind: the configured
        /// count (minus one when the new archive is kept), or none when backups
        /// are not kept on this server.
        /// </summary>
        private int OlderBackupsToKeep(bool newBackupKept)
        {
            // When backups are not kept on the server, every older archive is deleted; a new
            // archive passed in is still excluded, so it remains.
            if (!KeepsBackupsOnServer)
            {
                return 0;
            }

            // Example: a configured 0 becomes 1 and 80 becomes 50. With the new archive kept, that
            // leaves 0 or 49 older archives respectively.
            var backupsToKeep = System.Math.Clamp(
                Building?.BackupsToKeep ?? DefaultBackupsToKeep, 1, MaxBackupsToKeep);
            return newBackupKept ? backupsToKeep - 1 : backupsToKeep;
        }

        /// <summary>
        /// Null when there is no configuration or its node object is not a Building, which leads to
        /// the defaults: keep backups on the server, and keep 3.
        /// </summary>
        private BOSGeneral.Building? Building => _server.Configuration?.NodeObject as BOSGeneral.Building;

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Sums the same sources that WriteBackupAsync archives, with a missing file or directory
        /// counting as 0.
        /// </summary>
        private long CountTotalBackupBytes()
        {
            var dbPath = Path.Combine(_appPaths.BuildingDir, ConfigurationContext.FileName);
            long total = GetFileSize(LogFilePath) + GetFileSize(dbPath);

            if (_fileSystem.DirectoryExists(_appPaths.MediaDir))
                foreach (var file in _fileSystem.EnumerateFiles(_appPaths.MediaDir, "*", SearchOption.AllDirectories))
                    total += GetFileSize(file);

            if (_fileSystem.DirectoryExists(_appPaths.DataDir))
                foreach (var file in _fileSystem.EnumerateFiles(_appPaths.DataDir, "*", SearchOption.AllDirectories))
                    total += GetFileSize(file);

            if (_fileSystem.DirectoryExists(_appPaths.DockerDir))
                foreach (var file in _fileSystem.EnumerateFiles(_appPaths.DockerDir, "*", SearchOption.AllDirectories))
                    total += GetFileSize(file);

            return total;
        }

        private void ReportFileBackedUp(string filePath)
        {
            _backedUpBytes += GetFileSize(filePath);
            // A zero total, for example when every source is missing, would divide by zero, so the
            // percentage is left unchanged.
            if (_totalBytes == 0) return;
            // For example, 750 of 1000 bytes gives 75; the cap holds the value at 99 during the
            // run, and CreateBackupAsync resets it to 0 afterwards.
            var percent = (int)((double)_backedUpBytes / _totalBytes * 100);
            _progressTracker.Percent = Math.Min(percent, 99);
        }

        private static long GetFileSize(string path)
        {
            var info = new FileInfo(path);
            // A file that no longer exists counts as 0 bytes rather than throwing.
            return info.Exists ? info.Length : 0;
        }

        /// <summary>
        /// Uses UTC, so archive names sort by creation time regardless of the server's time zone.
        /// </summary>
        private string BuildBackupFilePath(BackupType backupType) => Path.Combine(_appPaths.BackupsDir, BackupFileName(backupType, DateTime.UtcNow));

        /// <summary>
        /// Name of an automatically created backup for the given backup type.
        /// </summary>
        /// <param name="backupType">The backup type.</param>
        /// <param name="utcNow">The UTC time the backup is created at.</param>
        /// <returns>The archive file name, without any directory.</returns>
        public static string BackupFileName(BackupType backupType, DateTime utcNow) => $"{utcNow:yyyyMMddHHmmss}_{backupType}.ccbackup";

        /// <summary>
        /// Search pattern for the automatically created backups of the given type.
        /// </summary>
        public static string BackupFilePattern(BackupType backupType) => $"*_{backupType}.ccbackup";

        #endregion Private Methods
    }
}
