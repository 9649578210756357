/*
 * Pairs an assembly request with the task source that reports its result.
 */
namespace RendaLia.Web.Infrastructure.Uploads.Internal;

public class UploadJob
{
    public required CompleteUploadRequest             Request         { get; set; }
    public required TaskCompletionSource<string> CompletionSource { get; set; }
}
