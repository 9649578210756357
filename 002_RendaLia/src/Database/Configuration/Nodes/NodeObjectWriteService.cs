using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using BOSCommon.Node.Common;
using RendaLia.Helpers;
using Microsoft.EntityFrameworkCore;

namespace RendaLia.Database.Configuration.Nodes;

/// <summary>
/// Buffers node objects by host id and writes them in chunked transactions on a timer. utcNow lets
/// callers supply the clock that drives ShouldFlush; when it is null, DateTime.UtcNow is used.
/// </summary>
public class NodeObjectWriteService(IDbContextFactory<ConfigurationContext> dbContextFactory, Func<DateTime>? utcNow = null) : INodeObjectWriteService
{
    /// <summary>
    /// Database context factory
    /// </summary>
    private readonly IDbContextFactory<ConfigurationContext> _contextFactory = dbContextFactory;

    /// <summary>
    /// Clock used for flush timing
    /// </summary>
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    
    /// <summary>
    /// Thread-safe storage for dirty nodes (NodeID -> NodeBase)
    /// Since we serialize at flush time, concurrent modifications are safe
    /// </summary>
    private readonly ConcurrentDictionary<long, NodeBase> _dirtyNodes = new();
    
    /// <summary>
    /// Synchronization for preventing concurrent flushes
    /// </summary>
    private readonly SemaphoreSlim _flushSemaphore = new(1, 1);
    
    /// <summary>
    /// Timestamp of most recent enqueue (UTC ticks)
    /// </summary>
    private long _lastEnqueueTicks;

    /// <summary>
    /// Timestamp of oldest unflushed enqueue (UTC ticks)  
    /// </summary>
    private long _oldestDirtyTicks;
    
    /// <summary>
    /// Background task cancellation token
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    
    /// <summary>
    /// Background writer task
    /// </summary>
    private Task? _runningTask;

    /// <summary>
    /// Default configuration
    /// </summary>
    private readonly NodeObjectWriteConfig _defaultConfiguration = new()
    {
        TickInterval = TimeSpan.FromMilliseconds(250), // Check frequently
        QuietPeriod = TimeSpan.FromMilliseconds(500), // Quiet period before flush
        MaxPendingAge = TimeSpan.FromSeconds(5), // Force flush after 5 seconds
        ChunkSize = 500 // Process in manageable chunks
    };
    
    /// <summary>
    /// Configuration property - returns custom config or default
    /// </summary>
    public NodeObjectWriteConfig? WriterConfiguration { get; set; }

    /// <summary>
    /// Writer configuration
    /// </summary>
    private NodeObjectWriteConfig Config => WriterConfiguration ?? _defaultConfiguration;

    /// <summary>
    /// How many nodes are pending in the queue
    /// </summary>
    public int PendingCount => _dirtyNodes.Count;

    /// <summary>
    /// Enqueue a node object for later writing
    /// Serialization happens at flush time, not enqueue time
    /// </summary>
    public void MarkDirty(long hostId, NodeBase nodeObject)
    {
        // Set first update time if this is the first entry
        bool isFirstEntry = _dirtyNodes.IsEmpty;

        // Store dirty node object (serialization happens at flush time)
        _dirtyNodes[hostId] = nodeObject;

        // Track timing
        // last update too
        long now = _utcNow().Ticks;
        // The last enqueue time restarts the quiet period on every call. The oldest time is only
        // set on the first entry of a batch, so MaxPendingAge still forces a flush under steady
        // traffic.
        Interlocked.Exchange(ref _lastEnqueueTicks, now);
        
        // If this is the first enqueue, set the start time
        if (isFirstEntry)
        {
            // Mark the first entry
            Interlocked.Exchange(ref _oldestDirtyTicks, now); // oldest update too (because this is the first entry)
        }
    }

    /// <summary>
    /// Returns true once QuietPeriod has passed since the last enqueue, or MaxPendingAge since the
    /// oldest one. With the defaults, a node updated every 100 ms never goes quiet, so it is
    /// written after about 5 s through the age rule.
    /// </summary>
    public bool ShouldFlush()
    {
        // An empty queue never flushes, however stale the stored timestamps are.
        if (_dirtyNodes.IsEmpty)
            return false;

        // Need to flush if we hit max age or quiet period
        long now = _utcNow().Ticks;

        // check if we have a quiet period
        bool quietPeriod = (now - Interlocked.Read(ref _lastEnqueueTicks)) > Config.QuietPeriod.Ticks;
        
        // check if the oldest dirty entry is over max age 
        bool maxAge = (now - Interlocked.Read(ref _oldestDirtyTicks)) > Config.MaxPendingAge.Ticks;
        
        // either condition is sufficient to flush
        return quietPeriod || maxAge;
    }

    /// <summary>
    /// Starts background writer service
    /// </summary>
    public void StartWriter()
    {
        if (_cancellationTokenSource != null)
        {
            OutputHelper.Console("NodeObject writer service is already running", "LOG");
            return;
        }

        OutputHelper.Console("Starting NodeObject writer service...", "LOG");
        _cancellationTokenSource = new CancellationTokenSource();
        // The task is not awaited here. Its errors surface only through StopWriterAsync awaiting
        // _runningTask.
        _runningTask = RunWriterAsync(_cancellationTokenSource.Token);
    }

    /// <summary>
    /// Stops background writer service and performs final flush
    /// </summary>
    public async Task StopWriterAsync()
    {
        if (_cancellationTokenSource == null)
        {
            OutputHelper.Console("NodeObject writer service is not running", "LOG");
            return;
        }

        OutputHelper.Console("Stopping NodeObject writer service", "LOG");

        // Signal cancellation
        await _cancellationTokenSource.CancelAsync();

        // If the writer does not finish within 10 s, the timeout is logged and the task is left
        // running. Its state is still reset, so StartWriter can then launch a second loop.
        try
        {
            // Wait for background task to complete its final flush
            if (_runningTask != null)
            {
                // Give it time to do final flush
                await _runningTask.WaitAsync(TimeSpan.FromSeconds(10));
            }
        }
        catch (TimeoutException)
        {
            OutputHelper.Console("NodeObject writer service did not stop within timeout period", "LOG");
        }
        catch (OperationCanceledException)
        {
            OutputHelper.Console("NodeObject writer service stopped successfully", "LOG");
        }
        finally
        {
            // Resetting to null is what allows StartWriter to run again after a stop.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
    
    /// <summary>
    /// Background service main loop
    /// </summary>
    private async Task RunWriterAsync(CancellationToken cancellationToken)
    {
        OutputHelper.Console($"NodeObject writer service started: Tick={Config.TickInterval}, Quiet={Config.QuietPeriod}, MaxAge={Config.MaxPendingAge}", "LOG");

        // The tick interval is read once at start. Changes to WriterConfiguration after this only
        // affect QuietPeriod, MaxPendingAge and ChunkSize.
        PeriodicTimer timer = new(Config.TickInterval);
        
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Wait for next timer tick
                    await timer.WaitForNextTickAsync(cancellationToken);

                    // Check if we should flush based on timing
                    if (this.ShouldFlush())
                    {
                        // When this flush fails, the main loop logs the error and waits 10 s
                        // before ticking again. Cancellation during that wait ends the loop
                        // through the final flush below.
                        await this.FlushPendingDataAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    // expected when the service is stopping
                    break;
                }
                catch (Exception ex)
                {
                    OutputHelper.Exception(ex, "Error in NodeObject writer service main loop");

                    // Wait before retrying to avoid tight error loops
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            // Final flush when shutting down
            OutputHelper.Console("Shutting down NodeObject writer service - performing final flush", "LOG");
            // This runs after cancellation, so anything still pending is written before the task
            // completes. It does not check the timing rules.
            await this.FlushPendingDataAsync();
        }
        finally
        {
            timer.Dispose();
        }
    }
    
    /// <summary>
    /// Flush all pending data to database
    /// </summary>
    public async Task FlushPendingDataAsync()
    {
        // Wait to acquire semaphore - ensures only one flush operation runs at a time
        await _flushSemaphore.WaitAsync();
        // The release in finally keeps the semaphore from staying held when a flush fails.
        // Otherwise every later flush and the final shutdown flush would block.
        try
        {
            // Take a snapshot of current data
            KeyValuePair<long, NodeBase>[] dirtyNodesSnapshot = this.TakeSnapshot();
            if (dirtyNodesSnapshot.Length == 0)
            {
                return;
            }
            
            OutputHelper.Debug($"NodeObject writer: flushing {dirtyNodesSnapshot.Length} nodes");
            
            // Serialize all nodes to JSON
            var serializedNodes = new List<(long hostId, NodeBase nodeBase, string serializedNodeObject)>(dirtyNodesSnapshot.Length);
            foreach ((long hostId, NodeBase nodeBase) in dirtyNodesSnapshot)
            {
                try
                {
                    string serialized = NodeItem.SerializeNodeObject(nodeBase);
                    serializedNodes.Add((hostId, nodeBase, serialized));
                }
                catch (Exception ex)
                {
                    // Re-queue failed serialization
                    _dirtyNodes.TryAdd(hostId, nodeBase);
                    OutputHelper.Exception(ex, $"NodeObject writer: failed to serialize node {hostId} - queued for retry");
                }
            }

            // Process data in chunks to manage memory and transaction size
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Process each chunk independently
            for (int offset = 0; offset < serializedNodes.Count; offset += Config.ChunkSize)
            {
                // Each chunk holds at most ChunkSize items. With 1200 nodes and ChunkSize 500,
                // this gives ranges of 500, 500 and 200, numbered chunks 1 to 3 in the log.
                List<(long hostId, NodeBase nodeBase, string serializedNodeObject)> chunk = serializedNodes.GetRange(offset, 
                    Math.Min(Config.ChunkSize, serializedNodes.Count - offset));
                
                try
                {
                    // Process chunk in explicit transaction
                    await using var transaction = await context.Database.BeginTransactionAsync();
                    try
                    {
                        // Get existing nodes
                        List<long> chunkHostIds = chunk.Select(x => x.hostId).ToList();
                        var existingRecords = await context.Nodes
                            .Where(n => chunkHostIds.Contains(n.Id))
                            .ToDictionaryAsync(n => n.Id);
                        
                        // Update: Update SerializedNodeObject on existing records
                        foreach ((long hostId, _, string serializedNodeObject) in chunk)
                        {
                            // Only rows that already exist are updated. A host id with no row is
                            // dropped silently and is not re-queued.
                            if (existingRecords.TryGetValue(hostId, out NodeItem? existingRecord))
                            {
                                existingRecord.SerializedNodeObject = serializedNodeObject;
                            }
                        }
                        
                        // Save changes
                        await context.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // Roll back the failed chunk
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // The context is reused for the next chunk, so the failed chunk's changes are
                    // detached here and not saved again along with it.
                    context.ChangeTracker.Clear();

                    // Re-queue the entire chunk that failed
                    foreach ((long hostId, NodeBase nodeBase, _) in chunk)
                    {
                        // As with serialization failures, TryAdd keeps any newer object enqueued
                        // during the flush.
                        _dirtyNodes.TryAdd(hostId, nodeBase);
                    }
                    OutputHelper.Exception(ex, $"NodeObject writer: chunk {offset / Config.ChunkSize + 1} failed - queued for retry");
                }
            }
        }
        finally
        {
            _flushSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Thread-safe snapshot creation
    /// </summary>
    private KeyValuePair<long, NodeBase>[] TakeSnapshot()
    {
        // ToArray copies the entries at one point in time. Writes that land after it stay queued
        // for the next flush.
        KeyValuePair<long, NodeBase>[] snapshot = _dirtyNodes.ToArray();
        
        // Clear dirty data that was included in snapshot
        foreach (var kvp in snapshot)
        {
            // This removes the entry only when both key and value still match the snapshot. A node
            // replaced by MarkDirty since the copy keeps its newer value in the queue.
            _dirtyNodes.TryRemove(kvp);
        }
        
        return snapshot;
    }

    /// <summary>
    /// Clear all pending data without flushing
    /// </summary>
    public void ClearPendingData()
    {
        int pendingCount = _dirtyNodes.Count;

        // The timestamps are not reset here. The next MarkDirty sees an empty queue and sets them
        // afresh.
        _dirtyNodes.Clear();
        
        if (pendingCount > 0)
        {
            OutputHelper.Debug($"NodeObject writer: cleared {pendingCount} pending nodes without saving");
        }
    }
}
