/*
 * Runs as a hosted background loop that takes upload jobs from the shared queue one at a time, has
 * storage assemble each job's request, and settles the job's completion source with the assembled
 * path or the thrown exception, so the code that queued the job can await the outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using Microsoft.Extensions.Hosting;

namespace RendaLia.Web.Infrastructure.Uploads;

public class UploadProcessingService : BackgroundService
{
    private readonly IUploadQueue _queue;
    private readonly IUploadStorageService _storage;

    public UploadProcessingService(IUploadQueue queue, IUploadStorageService storage)
    {
        _queue = queue;
        _storage = storage;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var job = await _queue.DequeueAsync(stoppingToken);
            try
            {
                var assembledPath = await _storage.AssembleAsync(job.Request, stoppingToken);
                job.CompletionSource.SetResult(assembledPath);
            }
            catch (Exception ex)
            {
                job?.CompletionSource.SetException(ex);
            }
        }
    }
}
