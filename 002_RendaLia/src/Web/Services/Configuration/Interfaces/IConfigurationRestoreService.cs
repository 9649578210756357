/*
 * Restores configuration from a completed upload; rollbackOnError is passed in by the caller.
 */
using RendaLia.Web.Infrastructure.Uploads.Internal;

namespace RendaLia.Web.Services.Configuration.Interfaces;

public interface IConfigurationRestoreService
{
    Task RestoreFromUploadAsync(CompleteUploadRequest uploadRequest, bool rollbackOnError, CancellationToken ct);
}
