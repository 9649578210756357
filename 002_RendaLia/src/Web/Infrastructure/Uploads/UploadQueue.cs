/*
 * Hands assembly requests to a consumer in first-in, first-out order. Enqueue returns a task that
 * completes only when the consumer sets the job's completion source. The semaphore counts queued
 * jobs, so DequeueAsync waits until one is there.
 */
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Internal;
using System.Collections.Concurrent;

namespace RendaLia.Web.Infrastructure.Uploads;

public class UploadQueue: IUploadQueue
{
    private readonly ConcurrentQueue<UploadJob> _queue = new();
    private readonly SemaphoreSlim              _signal = new(0);

    public Task<string> Enqueue(CompleteUploadRequest request)
    {
        TaskCompletionSource<string> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        UploadJob                    job = new()
                                           {
                                               Request          = request,
                                               CompletionSource = tcs,
                                           };

        // Adding the job before releasing the semaphore means a woken waiter always finds this job
        // in the queue.
        _queue.Enqueue(job);
        _signal.Release();

        return tcs.Task;
    }

    public async Task<UploadJob> DequeueAsync(CancellationToken ct)
    {
        await _signal.WaitAsync(ct);
        _queue.TryDequeue(out UploadJob? job);

        return job!;
    }
}
