using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RendaLia.Web.Services.Blocklist
{
    /// <summary>
    /// Writes the throttled last-blocked times of blocked requests back to the database once a
    /// period, and a last time when the host stops.
    /// </summary>
    public class BlocklistLastBlockedFlushService(
        IBlocklistService blocklistService,
        ILogger<BlocklistLastBlockedFlushService> logger) : BackgroundService
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using PeriodicTimer timer = new(FlushInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    await FlushAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Times queued since the last tick are written once more as the host stops, also when the
        /// loop above never got to run.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            await FlushAsync(CancellationToken.None);
        }

        /// <summary>
        /// A failed flush is logged and the next period tries again with what is queued then.
        /// </summary>
        private async Task FlushAsync(CancellationToken cancellationToken)
        {
            try
            {
                await blocklistService.FlushLastBlockedUpdatesAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Writing the blocklist's last-blocked times failed.");
            }
        }
    }
}
