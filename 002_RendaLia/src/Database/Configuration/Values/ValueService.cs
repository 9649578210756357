/*
 * Buffers node value changes in memory and writes them to the configuration database in the
 * background, and loads stored values back onto a node tree at startup. WriteValue queues the
 * current property value under a "hostId/valueName" key; a periodic loop started by StartWriter
 * snapshots the queue, then updates or inserts rows chunk by chunk, each chunk in its own
 * transaction. Failed chunks and unresolved inserts go back into the queue, with a per-key counter
 * that drops an insert after too many failures. One semaphore, created by StartWriter, serializes
 * flushing and clearing, so both need StartWriter to have run first.
 */
using System.Collections.Concurrent;
using BOSCommon;
using BOSCommon.Dtos;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Node.Attributes;
using BOSCommon.Node.Common;
using BOSCommon.Object.Namespace;
using BOSGeneral;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace RendaLia.Database.Configuration.Values;

public class ValueService : IValueService
{
    private readonly IDbContextFactory<ConfigurationContext> _dbContextFactory;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Pending writes keyed "hostId/valueName"; a later write to the same key replaces the earlier
    /// one, so only the latest value per key is stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, (NodeValueDataServiceDto value, DateTime lastChanged)> _pendingData;
    /// <summary>
    /// Failed insert attempts per key, kept across flushes and removed once the key is written or
    /// dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _insertFailureCounts;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _runningTask;
    private SemaphoreSlim? _flushSemaphore;

    /// <summary>
    /// Running totals for the metrics line that OnFlushSuccess logs on every tenth flush.
    /// </summary>
    private int _totalItemsProcessed;
    private int _totalFlushes;
    private TimeSpan _totalFlushTime;

    private readonly ValueDataAccessConfig _defaultConfiguration;
    /// <summary>
    /// Stays null until StartWriter fills it with the defaults, unless it was assigned before
    /// StartWriter runs.
    /// </summary>
    public ValueDataAccessConfig ValueWriterConfiguration { get; set; }

    public ValueService(IDbContextFactory<ConfigurationContext> dbContextFactory, Func<DateTime> utcNow = null)
    {
        _dbContextFactory = dbContextFactory;
        // An injected clock lets the timestamps stored with pending values be controlled; the
        // flush timing in FlushPendingDataAsync still reads DateTime.UtcNow.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _pendingData = new();
        _insertFailureCounts = new();

        _defaultConfiguration = new()
        {
            FlushInterval = TimeSpan.FromSeconds(5),
            ChunkSize = 500,
            MaxInsertRetries = 5,
        };
    }

    /// <summary>
    /// A row whose type string cannot be resolved gets TypeResolved false and a null Value, so the
    /// caller can skip applying it without failing the load.
    /// </summary>
    private readonly record struct StoredValue(long Id, long NodeId, string Name, bool TypeResolved, object? Value);

    /// <summary>
    /// Loads every stored value row belonging to the given node ids, without tracking, and
    /// deserializes each with the type named in its own row.
    /// </summary>
    private async Task<List<StoredValue>> ReadValuesAsync(List<long> hostIds, CancellationToken token)
    {
        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(token);
        var result = new List<StoredValue>(hostIds.Count);

        await foreach (var item in dbContext.Values
                           .AsNoTracking()
                           .Where(x => hostIds.Contains(x.NodeItemId))
                           .AsAsyncEnumerable()
                           .WithCancellation(token))
        {
            var type = Reflector.ResolveTypeString(item.Type);
            result.Add(type is not null
                ? new StoredValue(item.Id, item.NodeItemId, item.Name, TypeResolved: true,
                    Value: BosSerializer.Deserialize(item.SerializedValue, type))
                : new StoredValue(item.Id, item.NodeItemId, item.Name, TypeResolved: false, Value: null));
        }

        return result;
    }

    private async Task DeleteValuesAsync(List<long> valuesId, CancellationToken token)
    {
        // Nothing to delete, so no context is opened.
        if (valuesId.Count == 0) return;

        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(token);
        // Deletes run in batches of 500 ids; for 1200 ids this issues three deletes of 500, 500
        // and 200, each executed directly in the database without loading the rows.
        for (var i = 0; i < valuesId.Count; i += 500)
        {
            var chunk = valuesId.Skip(i).Take(500).ToList();
            await dbContext.Values.Where(x => chunk.Contains(x.Id)).ExecuteDeleteAsync(token);
        }
    }

    /// <summary>
    /// Applies stored values to the in-memory tree and removes rows whose value name no longer
    /// exists on its node.
    /// </summary>
    public async Task ReadAndSetValuesAsync(NodeHost root, CancellationToken token)
    {
        // Nodes without an id are left out, as they cannot have stored rows.
        var hostsById = root.GetNodeWithDescendants().Where(x => x.Id.HasValue).ToDictionary(x => x.Id!.Value);
        var hostIds = new List<long>(hostsById.Keys.Count);
        hostIds.AddRange(hostsById.Keys);

        var storedValues = await ReadValuesAsync(hostIds, token);
        var valuesToDelete = new List<long>();

        foreach (var storedValue in storedValues)
        {
            // Rows for nodes outside this tree are left untouched.
            if (!hostsById.TryGetValue(storedValue.NodeId, out var host)) continue;
            // A placeholder for an unresolved node object is skipped, so its stored values are
            // neither applied nor deleted.
            if (host.NodeObject is EmptyNode { UnresolvedNodeObject: not null }) continue;

            // SingleOrDefault throws if two node values share the same name.
            var nodeValueData = host.NodeObject.NodeValues.SingleOrDefault(y => y.Name == storedValue.Name);
            if (nodeValueData == null)
            {
                OutputHelper.Console($"ValueService: Value {storedValue.Name} for node {storedValue.NodeId} not found in memory, will delete from database", "LOG");
                valuesToDelete.Add(storedValue.Id);
                continue;
            }

            // Rows with an unresolved type are kept in the database but not applied.
            if (storedValue.TypeResolved)
            {
                nodeValueData.SetValueViaPropertyInfo(storedValue.Value!);
                nodeValueData.ValueChanged(storedValue.Value);
            }
        }

        await DeleteValuesAsync(valuesToDelete, token);
    }

    /// <summary>
    /// Starting twice has no effect; the first running loop keeps going.
    /// </summary>
    public void StartWriter()
    {
        ValueWriterConfiguration ??= _defaultConfiguration;

        if (_cancellationTokenSource is not null)
        {
            OutputHelper.Console("value writer service is already running", "LOG");
            return;
        }

        OutputHelper.Console($"Starting value writer service", "LOG");

        // A fresh semaphore is created on each start, replacing any one left from an earlier
        // start.
        _flushSemaphore?.Dispose();
        _flushSemaphore = new SemaphoreSlim(1, 1);

        _cancellationTokenSource = new CancellationTokenSource();
        // The loop is not awaited here; StopWriterAsync awaits it.
        _runningTask = RunWriterAsync(_cancellationTokenSource.Token);
    }

    public async Task StopWriterAsync()
    {
        if (_cancellationTokenSource is null)
        {
            OutputHelper.Console("Value writer service is not running", "LOG");
            return;
        }

        OutputHelper.Console("Stopping value writer service", "LOG");

        // Cancellation ends the loop in RunWriterAsync, which then performs a final flush before
        // its task completes.
        await _cancellationTokenSource.CancelAsync();

        try
        {
            if (_runningTask is not null)
            {
                // Waits at most 10 seconds; a flush that takes longer raises TimeoutException and
                // the task is left running.
                await _runningTask.WaitAsync(TimeSpan.FromSeconds(10));
            }
        }
        catch (TimeoutException)
        {
            OutputHelper.Console("Value writer service did not stop within timeout period", "LOG");
        }
        catch (OperationCanceledException)
        {
            OutputHelper.Console("Value writer service stopped successfully", "LOG");
        }
        finally
        {
            // Clearing the source lets StartWriter start a new loop later.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private async Task RunWriterAsync(CancellationToken cancellationToken)
    {
        OutputHelper.Console($"Value writer service started with config: FlushInterval={ValueWriterConfiguration.FlushInterval}", "LOG");

        using var timer = new PeriodicTimer(ValueWriterConfiguration.FlushInterval);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The first flush happens one interval after start, e.g. 5 seconds with the
                // defaults.
                await timer.WaitForNextTickAsync(cancellationToken);
                await FlushPendingDataAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                OutputHelper.Exception(ex, "Error in value writer service main loop");
                try
                {
                    // After an unexpected error the loop waits 10 seconds before the next tick,
                    // unless stopped meanwhile.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        OutputHelper.Console("Shutting down value writer service - performing final flush", "LOG");
        // Runs without a token so the pending data is written even after cancellation.
        await FlushPendingDataAsync();
    }

    public void WriteValue(NodeHost host, string valueName)
    {
        if (host is null) return;

        // Single throws if the node has no value, or more than one, with this name.
        var nodeValueData = host.NodeObject.NodeValues.Single(x => x.Name == valueName);
        // Only values marked for persistence with a readable and writable property are queued,
        // since loading needs to set them back.
        if (!nodeValueData.Attribute.PersistToDatabase || !nodeValueData.PropertyInfo.CanRead || !nodeValueData.PropertyInfo.CanWrite) return;
        if (!host.Id.HasValue) return;
        // The property is read now, so the queued value is the one current at the time of this
        // call.
        UpdateValue($"{host.Id}/{valueName}", new NodeValueDataServiceDto(nodeValueData.Name, nodeValueData.ValueType, nodeValueData.PropertyInfo.GetValue(host.NodeObject)!));
    }

    private void UpdateValue(string key, NodeValueDataServiceDto valueDataServiceDto)
    {
        _pendingData.AddOrUpdate(key, _ => (valueDataServiceDto, _utcNow()),
            (_, _) => (valueDataServiceDto, _utcNow()));
    }

    public async Task FlushPendingDataAsync()
    {
        // An empty queue returns before the started check, so calling this before StartWriter only
        // throws when data is pending.
        if (_pendingData.IsEmpty) return;
        if (_flushSemaphore is null) throw new InvalidOperationException("ValueService not started.");
        try
        {
            await _flushSemaphore.WaitAsync();

            var flushStart = DateTime.UtcNow;
            // Entries taken here leave the queue; anything written afterwards waits for the next
            // flush.
            var snapshot = TakeSnapshot();
            if (snapshot.Length == 0) return;

            OutputHelper.Debug($"Value writer: Flushing {snapshot.Length} items to database");

            await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
            // One context is shared by all chunks of this flush.
            await ProcessSnapshotInChunksAsync(dbContext, snapshot);

            OnFlushSuccess(snapshot.Length, DateTime.UtcNow - flushStart);
        }
        finally
        {
            _flushSemaphore.Release();
        }
    }

    private async Task ProcessSnapshotInChunksAsync(
        ConfigurationContext dbContext,
        KeyValuePair<string, (NodeValueDataServiceDto value, DateTime lastChanged)>[] snapshot)
    {
        // With a chunk size of 500 and 1200 items, offsets are 0, 500 and 1000, logged as chunks
        // 1, 2 and 3, the last holding 200 items.
        for (var offset = 0; offset < snapshot.Length; offset += ValueWriterConfiguration.ChunkSize)
        {
            var chunk = snapshot.Skip(offset).Take(ValueWriterConfiguration.ChunkSize).ToArray();

            try
            {
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                try
                {
                    var result = await ProcessChunkAsync(dbContext, chunk);
                    await transaction.CommitAsync();
                    OutputHelper.Debug($"Value writer: Chunk {offset / ValueWriterConfiguration.ChunkSize + 1}: {result.UpdatedCount} updated, {result.InsertedCount} inserted, {result.UnchangedCount} unchanged, {result.RequeuedCount} requeued, {result.DroppedCount} dropped, {result.InvalidCount} invalid");
                }
                catch (Exception)
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Detach entities so failed data does not linger in the context
                dbContext.ChangeTracker.Clear();

                // TryAdd does not overwrite, so a newer value queued for the key since the
                // snapshot wins over the failed one.
                foreach (var kvp in chunk) _pendingData.TryAdd(kvp.Key, kvp.Value);
                OutputHelper.Exception(ex, $"Value writer: Chunk {offset / ValueWriterConfiguration.ChunkSize + 1} failed - data queued for retry");
            }
        }
    }

    private async Task<ChunkResult> ProcessChunkAsync(
        ConfigurationContext dbContext,
        IEnumerable<KeyValuePair<string, (NodeValueDataServiceDto value, DateTime lastChanged)>> chunk)
    {
        // Work per chunk: parse keys, load existing rows in one query, then compare, update or
        // prepare inserts, and save once.
        var result = new ChunkResult();
        var itemsToInsert = new List<ValueItem>();
        var nodeCache = new Dictionary<long, NodeItem>();

        // Parse keys and collect node IDs first
        var parsedItems = new List<(string key, long hostId, string valueName, NodeValueDataServiceDto valueDataRecord, DateTime lastChanged)>();
        foreach (var (key, (valueDataServiceDto, lastChanged)) in chunk)
        {
            // Keys that cannot be parsed are counted as invalid and not requeued.
            var parsed = ParseKey(key);
            if (parsed is null)
            {
                OutputHelper.Console("Value writer: Invalid key format: " + key, "LOG");
                result.InvalidCount++;
                continue;
            }

            parsedItems.Add((key, parsed.Value.hostId, parsed.Value.valueName, valueDataServiceDto, lastChanged));
        }

        // Get existing values for all keys in this chunk
        var hostIds = parsedItems.Select(x => x.hostId).Distinct().ToList();
        // All rows of the involved nodes are loaded and tracked, so changing SerializedValue below
        // marks them for update.
        var existingValues = await dbContext.Values
            .Where(v => hostIds.Contains(v.NodeItemId))
            .ToDictionaryAsync(v => ((long)v.NodeItemId, (string)v.Name), v => v);

        // Process each item using dictionary lookup
        foreach (var (key, hostId, valueName, valueDataRecord, lastChanged) in parsedItems)
        {
            result.ProcessedCount++;

            string jsonValue;
            try
            {
                // A value that cannot be serialized is counted as invalid and dropped from this
                // flush.
                jsonValue = BosSerializer.Serialize(valueDataRecord.Value);
            }
            catch (Exception)
            {
                OutputHelper.Console("Error Serializing " + valueDataRecord.Name, "LOG");
                result.InvalidCount++;
                continue;
            }

            if (existingValues.TryGetValue((hostId, valueName), out var existingValue))
            {
                // Successful write, so reset fail count
                _insertFailureCounts.TryRemove(key, out _);

                // Update existing value if serialized value changed
                if (existingValue.SerializedValue == jsonValue)
                {
                    result.UnchangedCount++;
                    continue;
                }

                existingValue.SerializedValue = jsonValue;
                result.UpdatedCount++;
            }
            else
            {
                // Insert new value
                var itemToInsert = await PrepareInsertItemAsync(dbContext, nodeCache, hostId, valueName, jsonValue, valueDataRecord);
                if (itemToInsert is not null)
                {
                    itemsToInsert.Add(itemToInsert);
                    _insertFailureCounts.TryRemove(key, out _);
                }
                else
                {
                    // No node row exists for this host id, so the insert cannot be built.
                    RequeueOrDropFailedInsert(key, valueDataRecord, lastChanged, result);
                }
            }
        }

        // Bulk insert new items
        if (itemsToInsert.Count > 0)
        {
            await dbContext.Values.AddRangeAsync(itemsToInsert);
        }

        // Save all changes in one go
        if (result.UpdatedCount > 0 || itemsToInsert.Count > 0)
        {
            // SaveChanges runs only when something changed; the enclosing transaction commits it.
            await dbContext.SaveChangesAsync();
        }

        result.InsertedCount = itemsToInsert.Count;
        return result;
    }

    private void RequeueOrDropFailedInsert(
        string key,
        NodeValueDataServiceDto valueDataServiceDto,
        DateTime lastChanged,
        ChunkResult result)
    {
        // Counts this failure for the key; the first failure yields 1.
        var failedAttempts = _insertFailureCounts.AddOrUpdate(
            key,
            1,
            (_, current) => current + 1);

        var maxRetries = ValueWriterConfiguration?.MaxInsertRetries
                         ?? _defaultConfiguration.MaxInsertRetries;

        // With MaxInsertRetries 5, failures 1 to 4 requeue the value and the fifth drops it and
        // resets the counter.
        if (failedAttempts >= maxRetries)
        {
            _insertFailureCounts.TryRemove(key, out _);
            result.DroppedCount++;
            OutputHelper.Console(
                $"Value writer service: dropping {key} after {failedAttempts} failed insert attempts",
                "LOG");
            return;
        }

        result.RequeuedCount++;
        // TryAdd keeps a newer queued value for the same key instead of this one.
        _pendingData.TryAdd(key, (valueDataServiceDto, lastChanged));
    }

    private async Task<ValueItem?> PrepareInsertItemAsync(
        ConfigurationContext dbContext,
        Dictionary<long, NodeItem> nodeCache,
        long hostId,
        string valueName,
        string jsonValue,
        NodeValueDataServiceDto valueDataServiceDto)
    {
        // Node rows are cached per chunk, so several new values for one host cost a single lookup.
        if (!nodeCache.TryGetValue(hostId, out var nodeItem))
        {
            nodeItem = await dbContext.Nodes.SingleOrDefaultAsync(x => x.Id == hostId);
            if (nodeItem is null)
            {
                OutputHelper.Console($"Value writer service: node not found for {hostId}/{valueName}", "LOG");
                return null;
            }
            nodeCache[hostId] = nodeItem;
        }

        // The row stores the type name so ReadValuesAsync can deserialize it later.
        return new ValueItem
        {
            NodeItem = nodeItem,
            NodeItemId = nodeItem.Id,
            Name = valueName,
            Type = Reflector.GetTypeString(valueDataServiceDto.ValueType),
            SerializedValue = jsonValue,
        };
    }

    private void OnFlushSuccess(int itemCount, TimeSpan duration)
    {
        _totalItemsProcessed += itemCount;
        _totalFlushes++;
        _totalFlushTime += duration;

        OutputHelper.Debug($"Value writer: Successfully flushed {itemCount} items in {duration.TotalMilliseconds:F1}ms");

        // Every tenth flush logs averages; e.g. 10 flushes taking 250 ms in total give 25.0 ms per
        // flush.
        if (_totalFlushes % 10 == 0)
        {
            var avgFlushTime = _totalFlushTime.TotalMilliseconds / _totalFlushes;
            OutputHelper.Debug($"Value writer: Metrics: {_totalItemsProcessed} items total, {_totalFlushes} flushes, avg {avgFlushTime:F1}ms per flush");
        }
    }

    private KeyValuePair<string, (NodeValueDataServiceDto value, DateTime lastChanged)>[] TakeSnapshot()
    {
        var snapshot = _pendingData.ToArray();

        foreach (var item in snapshot)
        {
            // Removes an entry only when the key still maps to an equal value, so an entry
            // replaced with a different value or timestamp after ToArray stays queued.
            _pendingData.TryRemove(item);
        }
        return snapshot;
    }

    private (long hostId, string valueName)? ParseKey(string key)
    {
        // Splits at the first slash only: "42/Speed" gives (42, "Speed"), "42/a/b" gives (42,
        // "a/b"), and "abc/x" or a key without a slash gives null.
        var parts = key.Split('/', 2);
        if (parts.Length != 2 || !long.TryParse(parts[0], out var hostId))
            return null;

        return (hostId, parts[1]);
    }

    public async Task ClearPendingDataAsync()
    {
        if (_flushSemaphore is null) throw new InvalidOperationException("ValueService not started.");
        // Holding the semaphore keeps the clear from running during a flush, so queued values are
        // either written or discarded as a whole.
        await _flushSemaphore.WaitAsync();
        try
        {
            var count = _pendingData.Count;
            _pendingData.Clear();
            OutputHelper.Debug($"Cleared {count} pending items without saving to database");
        }
        finally
        {
            _flushSemaphore.Release();
        }
    }
}
