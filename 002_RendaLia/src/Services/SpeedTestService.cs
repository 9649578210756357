/*
 * Runs the server's speed test in the background. It waits for the server to start, then waits 5
 * minutes, then tests every 12 hours for as long as automatic tests are enabled. While tests are
 * disabled, the loop keeps ticking but skips each test. Enabling them cancels the current 12-hour
 * wait through _delayCts, so a test runs at once.
 */
using BOSCommon.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace RendaLia.Services
{
    public class SpeedTestService : BackgroundService
    {
        private IServer _server;
        private readonly int _initialDelayInMinutes;
        private readonly int _intervalLengthInHours;
        /// <summary>
        /// Set only while an interval wait is in progress. It is linked to the stopping token, so
        /// either stopping the service or enabling tests ends the wait.
        /// </summary>
        private CancellationTokenSource? _delayCts;

        public SpeedTestService(IServer server)
        {
            _server = server;

            _initialDelayInMinutes = 5;  // Delay to let server fully start before first speed test
            _intervalLengthInHours = 12; // Interval between speed tests
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // If the service stops before the server has started, this throws before the handler
            // is subscribed.
            await _server.StartedTask.WaitAsync(stoppingToken);
            _server.OnAutoSpeedTestChanged += OnAutoSpeedTestChanged;
            
            try
            {
                // A stop during this first delay ends ExecuteAsync with the exception, and the
                // finally block still unsubscribes.
                await Task.Delay(TimeSpan.FromMinutes(_initialDelayInMinutes), stoppingToken);
                while (!stoppingToken.IsCancellationRequested)
                {
                    await RunSpeedTestAsync(stoppingToken);
                    _delayCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    try
                    {
                        // Both kinds of cancellation are swallowed here. On a stop, the loop
                        // condition then ends the loop; on enabling, the next pass tests at once.
                        await Task.Delay(TimeSpan.FromHours(_intervalLengthInHours), _delayCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        
                    }
                    finally
                    {
                        _delayCts.Dispose();
                        _delayCts = null;
                    }
                }
            }
            finally
            {
                // Unsubscribing keeps the server from calling into a service that has stopped.
                _server.OnAutoSpeedTestChanged -= OnAutoSpeedTestChanged;
            }
        }
        
        private void OnAutoSpeedTestChanged(bool enabled)
        {
            _server.Console("Automatic SpeedTest service " + (enabled ? "enabled" : "disabled"));
            if (enabled)
            {
                // Turning automatic tests on runs one at once rather than after the rest of the 12
                // hours. A wait that has just ended has disposed its source already.
                try
                {
                    _delayCts?.Cancel(); 
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private async Task RunSpeedTestAsync(CancellationToken stoppingToken)
        {
            // Also called after a wait is cancelled by a stop, so the token is checked again
            // before testing.
            if (!_server.IsAutoSpeedTestEnabled || stoppingToken.IsCancellationRequested)
            {
                return;
            }
            await _server.SpeedTestAsync();
        }
    }
}
