using RendaLia.Web.Infrastructure.Uploads.Internal;

namespace RendaLia.Web.Infrastructure.Uploads.Interfaces;

/// <summary>
/// Enqueue returns the tracking id while the job waits. DequeueAsync waits on an empty queue until
/// a job arrives or ct is cancelled.
/// </summary>
public interface IUploadQueue
{
    /// <summary>
    /// Enqueues an upload request and returns a backgroundTaskId for tracking.
    /// </summary>
    public Task<string> Enqueue(CompleteUploadRequest request);

    /// <summary>
    /// Waits until a job is available and returns it.
    /// </summary>
    public Task<UploadJob> DequeueAsync(CancellationToken ct);
}

/// <summary>
/// Chunks are kept per uploadId until AssembleAsync joins them. CleanUpUploadAsync removes them,
/// and also the assembled file when its name is given.
/// </summary>
public interface IUploadStorageService
{
    public Task SaveChunkAsync(string uploadId, int chunkIndex, Stream stream, CancellationToken ct);

    /// <summary>
    /// Assembles all chunks into a single file and returns the assembled path.
    /// </summary>
    public Task<string> AssembleAsync(CompleteUploadRequest request, CancellationToken ct);

    /// <summary>
    /// Deletes the upload data and optionally the assembled file.
    /// </summary>
    public Task CleanUpUploadAsync(string uploadId, string? assembledFileName = null);
}
