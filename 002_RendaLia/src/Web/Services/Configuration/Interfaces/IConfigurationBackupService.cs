/*
 * Makes backups tagged with a BackupType and an optional comment, either returning a string or
 * writing to a stream.
 */
using RendaLia.Common.Enums;
using RendaLia.Web.Infrastructure.Archives.Interfaces;

namespace RendaLia.Web.Services.Configuration.Interfaces;

public interface IConfigurationBackupService
{
    Task<string> CreateBackupAsync(BackupType backupType, string? comment, CancellationToken ct);
    Task WriteBackupAsync(BackupType backupType, string? comment, Stream output, CancellationToken ct);

    bool KeepsBackupsOnServer { get; }
}
