/*
 * Takes configuration files from completed uploads. Legacy and current formats are uploaded
 * through separate calls, and ImportFromUploadAsync takes its own request type.
 */
using RendaLia.Web.Infrastructure.Uploads.Internal;
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Services.Configuration.Interfaces;

public interface IConfigurationImportService
{
    Task UploadLegacyFromUploadAsync(CompleteUploadRequest request,
                                     CancellationToken ct = default);

    Task UploadFromUploadAsync(CompleteUploadRequest request,
                               CancellationToken ct = default);
    Task ImportFromUploadAsync(ImportFromUploadRequest request,
                               CancellationToken ct = default);
}
