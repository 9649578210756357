/*
 * Exports configuration for a host id, with optional values, to a stream or as ExportData.
 */
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Services.Configuration.Interfaces;

public interface IConfigurationExportService
{
    Task WriteExportAsync(long hostId, string comment, bool includeValues, Stream outputStream, CancellationToken ct);
    Task<ExportData> PrepareExportDataAsync(long hostId, bool includeValues, CancellationToken ct);
}
