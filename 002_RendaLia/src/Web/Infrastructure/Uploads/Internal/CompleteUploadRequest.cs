/*
 * Carries the upload id, chunk count and file name needed to assemble an upload, copied from an
 * ImportFromUploadRequest.
 */
using RendaLia.Web.Services.Configuration.Data;

namespace RendaLia.Web.Infrastructure.Uploads.Internal;

public record CompleteUploadRequest(string UploadId, int TotalChunks, string FileName)
{
    public static CompleteUploadRequest From(ImportFromUploadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return new CompleteUploadRequest(request.UploadId, request.TotalChunks, request.FileName);
    }
}
