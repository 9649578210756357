using RendaLia.Common.Enums;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Internal;
using RendaLia.Web.Services.Configuration;
using RendaLia.Web.Services.Configuration.Data;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Operations;

namespace RendaLia.Web.Controllers;

/// <summary>
/// Starts export, backup, import, upload and restore as background operations in
/// <see cref="BackgroundOperationRegistry"/> and serves their status, result file and cancellation.
/// Each start answers <see cref="OperationStartedResponse"/>, or 409 while another operation runs.
/// Uploaded files arrive through <c>api/upload/chunk</c> first.
/// </summary>
[ApiController]
[Route("api/import-export")]
[Authorize(Policy = "Administrator")]
public class ImportExportController(BackgroundOperationRegistry operations, BackupProgressTracker backupProgress, IAppPaths appPaths) : ControllerBase
{
    /// <summary>Exports the subtree under a node (values only when asked) as an archive, fetched through the result route.</summary>
    [HttpPost("export/{hostId:long}")]
    public IActionResult Export(long hostId, [FromQuery] string? comment, [FromQuery] bool includeValues = false) =>
        Start(async (services, ct) =>
        {
            Directory.CreateDirectory(appPaths.SystemTempDir);
            var path = Path.Combine(appPaths.SystemTempDir, $"{ZipFileConstants.TempExportFilePrefix}_{Guid.NewGuid()}.ccexport");
            try
            {
                await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    await services.GetRequiredService<IConfigurationExportService>().WriteExportAsync(hostId, comment ?? string.Empty, includeValues, output, ct);
                return path;
            }
            catch
            {
                System.IO.File.Delete(path);
                throw;
            }
        });

    /// <summary>Writes a backup of the whole server under the backups folder; it stays there when the building keeps backups.</summary>
    [HttpPost("backup")]
    public IActionResult Backup([FromQuery] string? comment, [FromQuery] BackupType type = BackupType.Manual) =>
        Start(async (services, ct) => await services.GetRequiredService<IConfigurationBackupService>().CreateBackupAsync(type, comment, ct),
              () => backupProgress.Percent,
              HttpContext.RequestServices.GetRequiredService<IConfigurationBackupService>().KeepsBackupsOnServer);

    /// <summary>Imports an uploaded export archive under a node of the running configuration.</summary>
    [HttpPost("import")]
    public IActionResult Import([FromBody] ImportFromUploadRequest request) =>
        Start(async (services, ct) =>
        {
            await services.GetRequiredService<IConfigurationImportService>().ImportFromUploadAsync(request, ct);
            return null;
        });

    /// <summary>Replaces the whole configuration with an uploaded export archive.</summary>
    [HttpPost("upload")]
    public IActionResult Upload([FromBody] CompleteUploadRequest request) =>
        Start(async (services, ct) =>
        {
            await services.GetRequiredService<IConfigurationImportService>().UploadFromUploadAsync(request, ct);
            return null;
        });

    /// <summary>Replaces the whole configuration with an uploaded legacy configuration file or backup.</summary>
    [HttpPost("upload-legacy")]
    public IActionResult UploadLegacy([FromBody] CompleteUploadRequest request) =>
        Start(async (services, ct) =>
        {
            await services.GetRequiredService<IConfigurationImportService>().UploadLegacyFromUploadAsync(request, ct);
            return null;
        });

    /// <summary>Restores an uploaded backup, rolling back to the newest pre-restore backup on error unless told not to.</summary>
    [HttpPost("restore")]
    public IActionResult Restore([FromBody] CompleteUploadRequest request, [FromQuery] bool rollbackOnError = true) =>
        Start(async (services, ct) =>
        {
            await services.GetRequiredService<IConfigurationRestoreService>().RestoreFromUploadAsync(request, rollbackOnError, ct);
            return null;
        });

    /// <summary>State, percent and error of an operation; 404 once it is unknown or forgotten.</summary>
    [HttpGet("operations/{id:guid}")]
    public IActionResult GetStatus(Guid id) =>
        operations.GetStatus(id) is { } status
            ? Ok(new OperationStatusResponse(status.State.ToString(), status.Percent, status.Error))
            : NotFound();

    /// <summary>The result file of a succeeded operation, handed out once.</summary>
    [HttpGet("operations/{id:guid}/result")]
    public IActionResult GetResult(Guid id)
    {
        if (!operations.TryTakeResultFile(id, out var path, out var deleteWhenSent)) return NotFound();
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                                    deleteWhenSent ? FileOptions.DeleteOnClose | FileOptions.Asynchronous : FileOptions.Asynchronous);
        return File(stream, ZipFileConstants.ZipContentType, Path.GetFileName(path));
    }

    /// <summary>Cancels a running operation or drops a finished one.</summary>
    [HttpDelete("operations/{id:guid}")]
    public IActionResult Cancel(Guid id) => operations.Cancel(id) ? NoContent() : NotFound();

    private IActionResult Start(Func<IServiceProvider, CancellationToken, Task<string?>> work, Func<int>? percent = null, bool keepResultFile = false)
    {
        try
        {
            return Ok(new OperationStartedResponse(operations.Start(work, percent, keepResultFile)));
        }
        catch (OperationConflictException exception)
        {
            return Conflict(exception.Message);
        }
    }
}
