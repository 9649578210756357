/*
 * Receives large files in chunks and then assembles them, either as a general upload or as a data
 * file attached to a configuration node. A client first posts every chunk under one upload ID. It
 * then calls complete or upload-datafile with that ID so the storage service joins the chunks into
 * a single file. Cancellation cleans up the upload's stored data and yields status 499. Other
 * failures are logged and return 400 or 500. Assembled files get generated names, and only the
 * client's extension is kept.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BOSCommon;
using BOSCommon.Data;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSCommon.Node.Common;
using BOSCommon.Stores.Data;
using BOSCommon.Stores.Helpers;
using RendaLia.Web.Infrastructure.Uploads.Internal;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/upload")]
public class UploadController : ControllerBase
{
    private readonly IUploadStorageService _uploadStorageService;
    private readonly IServer _server;
    private readonly ILogger<UploadController> _logger;

    public UploadController(
        IUploadStorageService uploadStorageService,
        IServer server,
        ILogger<UploadController> logger
    ) {
        _uploadStorageService = uploadStorageService;
        _server = server;
        _logger = logger;
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("chunk")]
    [DisableRequestSizeLimit]
    [ProducesResponseType(200)]
    [ProducesResponseType(499)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> UploadChunkAsync(
        [FromForm] string uploadId,
        [FromForm] int chunkIndex,
        IFormFile chunk,
        CancellationToken ct = default
    ) {
        try
        {
            // The chunk index is handed to the storage service as-is. An ArgumentException thrown
            // while saving becomes a 400 below.
            await _uploadStorageService.SaveChunkAsync(uploadId, chunkIndex, chunk.OpenReadStream(), ct);
            return Ok();
        }
        catch (OperationCanceledException)
        {
            // The cleanup covers the whole upload ID, not just this chunk.
            await _uploadStorageService.CleanUpUploadAsync(uploadId);

            return StatusCode(499, "Upload cancelled by client.");
        }
        catch (ArgumentException exception)
        {
            _logger.LogWarning(exception, "Rejected upload chunk {ChunkIndex}", chunkIndex);
            return BadRequest(exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Saving upload chunk {ChunkIndex} failed", chunkIndex);
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("complete")]
    [DisableRequestSizeLimit]
    [ProducesResponseType(200)]
    [ProducesResponseType(499)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> UploadCompleteAsync(
        [FromBody] CompleteUploadRequest uploadRequest,
        CancellationToken ct = default
    ) {
        // A name such as report.csv keeps ".csv". A name without an extension gives a result that
        // ends at the timestamp.
        var fileExt = Path.GetExtension(uploadRequest.FileName);
        // The client's file name is replaced, so only its extension survives. Path.GetExtension
        // already includes the dot, and the time is written without separators.
        var newFileName = $"Upload_{Guid.NewGuid()}_{DateTime.UtcNow:yyyyMMddHHmmss}{fileExt}";

        try {
             // The with-expression copies the record and changes only FileName, so the UploadId
             // used by the catch cleanup is unchanged.
             uploadRequest = uploadRequest with { FileName = newFileName };

            // The path returned by assembly is not used here, and the assembled file is left in
            // storage.
            await _uploadStorageService.AssembleAsync(uploadRequest, ct);

            return Ok();
        }
        catch (OperationCanceledException)
        {
            await _uploadStorageService.CleanUpUploadAsync(uploadRequest.UploadId);

            return StatusCode(499, "Upload cancelled by client.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Assembling an upload failed");
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("upload-datafile")]
    [ProducesResponseType(200)]
    [ProducesResponseType(499)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> UploadDataFileAsync(
        [FromBody] UploadDataFileRequest request,
        CancellationToken ct = default
    ) {
        if (string.IsNullOrEmpty(request.UploadId))
        {
            return BadRequest("Invalid upload ID");
        }

        // Data files get a GUID name plus the original extension. The same name is used later to
        // delete the assembled file.
        var fileName = $"DataFile_{Guid.NewGuid()}{Path.GetExtension(request.Name)}";

        // This flag is set only after assembly succeeds, so the finally block deletes the
        // assembled file only when it exists. It stays false when the node is missing or assembly
        // fails.
        var revertUpload = false;

        try
        {
            var nodePath = request.NodePath ?? "";

            // The path is tried as given and then with forward slashes turned into backslashes, so
            // a/b is retried as a\b.
            var nodeHost =
                _server.Configuration.GetNode(nodePath, true) ??
                _server.Configuration.GetNode(nodePath.Replace('/', '\\'), true);

            if (nodeHost is null)
            {
                // Chunks already stored for this upload are discarded before the 404 is returned.
                await _uploadStorageService.CleanUpUploadAsync(request.UploadId);
                return NotFound("Node not found.");
            }

            var completeRequest = new CompleteUploadRequest(request.UploadId, request.TotalChunks, FileName: fileName);
            
            string filePath = await _uploadStorageService.AssembleAsync(completeRequest, ct);
            revertUpload = true;

            // The stream is scoped to the try block, so it is closed before the finally block
            // deletes the file.
            await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            nodeHost.SetDataFile(fileStream, request.Name);

            return Ok();
        }
        catch (OperationCanceledException)
        {
            await _uploadStorageService.CleanUpUploadAsync(request.UploadId);

            return StatusCode(499, "Upload cancelled by client.");
        }
        catch (ArgumentException exception)
        {
            _logger.LogWarning(exception, "Rejected data file upload for node {NodePath}", request.NodePath);
            return BadRequest(exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Data file upload for node {NodePath} failed", request.NodePath);
            return StatusCode(500, "An unexpected error occurred.");
        }
        finally
        {
            // Removes the assembled data file once the node has had its chance to read it, whether
            // that read succeeded or failed.
            if (revertUpload)
            {
                await _uploadStorageService.CleanUpUploadAsync(request.UploadId, fileName);
            }
        }
    }
}
