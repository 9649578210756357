/*
 * Keeps a blocklist of IP addresses in memory, backed by the database Blocklist table, and turns
 * repeated failed attempts from one address into a block. Lookups read a dictionary whose
 * reference is swapped whole under _sync after each change, so readers take no lock.
 * RecordBlockedRequest throttles sightings of blocked addresses and queues them on a channel.
 * FlushLastBlockedUpdatesAsync coalesces the queue per id, writes it in one transaction and then
 * refreshes the cache, so queued times reach the database and cache only when it runs. ReloadAsync
 * rebuilds the cache from the database and resets the throttle and failure state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BOSGeneral;
using RendaLia.Common.Configuration;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Values;
using ComponentsCommon.Database.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PendingLastBlockedUpdate = RendaLia.Web.Services.Blocklist.BlocklistEntry;

namespace RendaLia.Web.Services.Blocklist
{
    /// <summary>
    /// Each database access creates and disposes its own context from the factory, so the service
    /// holds no context between calls.
    /// </summary>
    public class BlocklistService(IDbContextFactory<ConfigurationContext> dbContextFactory)
        : IBlocklistService
    {
        /// <summary>
        /// Sightings closer than this to the last recorded or queued time are not queued: with the
        /// last time at t, a sighting at t+20s is dropped and one at t+40s is queued.
        /// </summary>
        private static readonly TimeSpan MinimumLastBlockedUpdateInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Failures count toward a block only within one minute of the first failure of the current
        /// count, because decrements keep the start timestamp.
        /// </summary>
        private static readonly TimeSpan FailedAttemptWindow = TimeSpan.FromMinutes(1);
        private readonly object _sync = new();
        /// <summary>
        /// Per blocklist id, the newest time already queued or written. It stops repeat queueing
        /// between flushes, because cached entries only get new times when a flush or
        /// AddOrUpdateAsync runs.
        /// </summary>
        private readonly ConcurrentDictionary<long, DateTime> _lastQueuedLastBlockedUtc = new();
        /// <summary>
        /// Unbounded, so TryWrite does not fail for lack of space, and several threads may read and
        /// write.
        /// </summary>
        private readonly Channel<PendingLastBlockedUpdate> _pendingLastBlockedUpdates =
            Channel.CreateUnbounded<PendingLastBlockedUpdate>(
                new UnboundedChannelOptions { SingleReader = false, AllowSynchronousContinuations = false });
        /// <summary>
        /// Never mutated after it is published. Writers copy it under _sync and assign a new
        /// dictionary, and volatile lets lock-free readers see the latest reference.
        /// </summary>
        private volatile Dictionary<IPAddress, BlocklistEntry> _entriesByAddress = new();
        /// <summary>
        /// A new count starts at this value and each further failure in the window decrements it.
        /// Reaching 0 blocks, so the ninth failure within the window triggers the block.
        /// </summary>
        public const uint FailedAttemptMaxCount = 8;
        // key: Remote IP address, value: Remaining attempts and timestamp of the last attempt (from AUTh requests w/o tokens)
        // When the remaining attempts reach 0, the IP address is added to the Blocklist
        private readonly ConcurrentDictionary<IPAddress, (uint, DateTime)> _failedAttempts = new();

        public async Task ReloadAsync(CancellationToken cancellationToken)
        {
            // Load from the database
            ConfigurationContext cdb = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            try // finally: cdb.DisposeAsync
            {
                // AsNoTracking, since the rows are only copied into entries.
                List<BlocklistItem> entities = await cdb.Blocklist.AsNoTracking()
                    .ToListAsync(cancellationToken);
                Dictionary<IPAddress, BlocklistEntry> entriesByAddress = new();
                foreach (BlocklistItem blocklistItem in entities)
                {
                    BlocklistEntry entry = new(
                        blocklistItem.Id,
                        Normalize(blocklistItem.Address),
                        blocklistItem.LastBlockedUtc);
                    // Rows whose addresses normalize to the same key collapse to one entry that
                    // keeps the newest LastBlockedUtc; on a tie the later row wins.
                    if (!entriesByAddress.TryGetValue(entry.Address, out BlocklistEntry existing)
                        || entry.LastBlockedUtc >= existing.LastBlockedUtc)
                    {
                        entriesByAddress[entry.Address] = entry;
                    }
                }

                lock (_sync)
                {
                    // The new map replaces the old one at once, so readers see either the whole
                    // old or the whole new blocklist.
                    _entriesByAddress = entriesByAddress;
                }
                // Throttle and failure state are reset after the swap, so throttling restarts from
                // the reloaded times and all counts start over.
                _lastQueuedLastBlockedUtc.Clear();
                _failedAttempts.Clear();
            }
            finally
            {
                await cdb.DisposeAsync();
            }
        }

        public bool TryGetBlockedAddress(IPAddress address, out BlocklistEntry entry)
        {
            // A null address is reported as not blocked instead of being passed to Normalize.
            if (address == null)
            {
                entry = default;
                return false;
            }

            // Reads the current snapshot without locking. The entry's LastBlockedUtc is the cached
            // time, which only flushes and AddOrUpdateAsync change.
            return _entriesByAddress.TryGetValue(Normalize(address), out entry);
        }

        public void RecordBlockedRequest(BlocklistEntry entry, DateTime lastBlockedUtc)
        {
            // First gate, against the cached time in the entry the caller holds.
            if (lastBlockedUtc - entry.LastBlockedUtc < MinimumLastBlockedUpdateInterval)
            {
                return;
            }

            while (true)
            {
                // Second gate, against the time already queued for this id, which can be newer
                // than the cached one.
                if (_lastQueuedLastBlockedUtc.TryGetValue(entry.Id, out DateTime queuedLastBlockedUtc))
                {
                    if (lastBlockedUtc - queuedLastBlockedUtc < MinimumLastBlockedUpdateInterval)
                    {
                        return;
                    }

                    // Compare-and-swap: if another thread changed the queued time since it was
                    // read, the loop retries with the new value, so only one of two racing
                    // sightings is queued.
                    if (!_lastQueuedLastBlockedUtc.TryUpdate(
                        entry.Id,
                        lastBlockedUtc,
                        queuedLastBlockedUtc))
                    {
                        continue;
                    }

                    _pendingLastBlockedUpdates.Writer.TryWrite(new PendingLastBlockedUpdate(
                        entry.Id,
                        entry.Address,
                        lastBlockedUtc));
                    return;
                }

                // No time is queued yet, so TryAdd claims the slot. If another thread added first,
                // the loop goes back and checks against that thread's time.
                if (_lastQueuedLastBlockedUtc.TryAdd(entry.Id, lastBlockedUtc))
                {
                    break;
                }
            }

            _pendingLastBlockedUpdates.Writer.TryWrite(new PendingLastBlockedUpdate(
                entry.Id,
                entry.Address,
                lastBlockedUtc));
        }

        /// <summary>
        /// Record a failed attempt (e.g. struggling with missing Token in requests),
        /// if the max count is reached, add the IP address to the Blocklist
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>True if the IP is in the Blocklist</returns>
        public async Task<bool> RecordFailedAttemptAsync(IPAddress ip, CancellationToken cancellationToken)
        {
            // Mapped and plain IPv4 forms share one counter.
            IPAddress normalizedIp = Normalize(ip);
            uint attempt;
            // The lock keeps the read and the write of a count together, so concurrent failures
            // for one address are each counted.
            lock (_failedAttempts)
            {
                // A count older than FailedAttemptWindow, or no count at all, starts over instead
                // of decrementing.
                if (_failedAttempts
                    .TryGetValue(normalizedIp, out (uint Attempt, DateTime TimeStampUtc) failed)
                    && DateTime.UtcNow - failed.TimeStampUtc < FailedAttemptWindow)
                {
                    // Decrease the remaining attempts
                    attempt = failed.Attempt - 1;
                    // The start timestamp is kept, so the window runs from the first failure, not
                    // the latest.
                    _failedAttempts[normalizedIp] = (attempt, failed.TimeStampUtc);
                }
                else
                {
                    // Start a new count
                    attempt = FailedAttemptMaxCount;
                    _failedAttempts[normalizedIp] = (attempt, DateTime.UtcNow);
                }
            }

            // Only the failure that brings the count exactly to 0 adds the block and returns true.
            if (attempt == 0)
            {
                await AddOrUpdateAsync(normalizedIp, cancellationToken);
                return true;
            }

            return false;
        }

        public async Task AddOrUpdateAsync(IPAddress address, CancellationToken cancellationToken)
        {
            // Looked up by the normalized address so the row matches the cache key.
            IPAddress normalizedAddress = Normalize(address);
            DateTime lastBlockedUtc = DateTime.UtcNow;
            ConfigurationContext cdb = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            try // finally: cdb.DisposeAsync
            {
                // SingleOrDefaultAsync throws if more than one row has this address.
                BlocklistItem? item = await cdb.Blocklist
                    .SingleOrDefaultAsync(x => x.Address == normalizedAddress, cancellationToken);
                if (item is not null)
                {
                    item.LastBlockedUtc = lastBlockedUtc;
                }
                else
                {
                    item = new BlocklistItem
                    {
                        Address = normalizedAddress,
                        LastBlockedUtc = lastBlockedUtc
                    };
                    await cdb.Blocklist.AddAsync(item, cancellationToken);
                }

                await cdb.SaveChangesAsync(cancellationToken);
                // The cache is updated only after SaveChangesAsync succeeds. The Id is read after
                // saving, so a newly added row's store-generated key is available.
                UpsertCacheEntry(new BlocklistEntry(item.Id, normalizedAddress, lastBlockedUtc));
                // Marks this time as queued, so RecordBlockedRequest queues no update within the
                // interval after the block just written.
                _lastQueuedLastBlockedUtc[item.Id] = lastBlockedUtc;
            }
            finally
            {
                await cdb.DisposeAsync();
            }
        }

        public async Task FlushLastBlockedUpdatesAsync(CancellationToken cancellationToken)
        {
            // Draining first means an empty queue opens no database context.
            Dictionary<long, PendingLastBlockedUpdate> updatesById = DrainPendingLastBlockedUpdates();
            if (updatesById.Count == 0)
            {
                return;
            }

            ConfigurationContext cdb = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            try // finally: cdb.DisposeAsync
            {
                // All updates commit together or none do. Drained updates are not put back if this
                // part throws.
                await using IDbContextTransaction transaction = await cdb.Database
                    .BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken);
                foreach (PendingLastBlockedUpdate update in updatesById.Values)
                {
                    // ExecuteUpdateAsync runs directly in the database and bumps Version for each
                    // row. An id whose row was deleted matches no row.
                    await cdb.Blocklist
                        .Where(x => x.Id == update.Id)
                        .ExecuteUpdateAsync(
                            setters => setters
                                .SetProperty(
                                    x => x.LastBlockedUtc,
                                    update.LastBlockedUtc)
                                .SetProperty(
                                    x => x.Version,
                                    x => x.Version + 1),
                            cancellationToken);
                }
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                await cdb.DisposeAsync();
            }

            // The cache is refreshed only after the commit, in a copied map, and only for entries
            // whose id had a pending update.
            lock (_sync)
            {
                Dictionary<IPAddress, BlocklistEntry> entriesByAddress = new(_entriesByAddress);
                foreach ((IPAddress address, BlocklistEntry entry) in entriesByAddress)
                {
                    if (updatesById.TryGetValue(entry.Id, out PendingLastBlockedUpdate update))
                    {
                        entriesByAddress[address] = entry with { LastBlockedUtc = update.LastBlockedUtc };
                    }
                }
                _entriesByAddress = entriesByAddress;
            }
        }

        public async Task DeleteAsync(
            IReadOnlyCollection<long> ids,
            CancellationToken cancellationToken)
        {
            ConfigurationContext cdb = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            try
            {
                // A null or empty id set deletes every row. It then clears the cache, the throttle
                // map and the queued updates, so none of them are written afterward.
                if (ids == null || ids.Count == 0)
                {
                    await cdb.Blocklist.ExecuteDeleteAsync(cancellationToken);
                    ClearCache();
                    _lastQueuedLastBlockedUtc.Clear();
                    DrainPendingLastBlockedUpdates();
                    return;
                }

                // Only the listed ids are deleted, and their cache entries and queued times are
                // dropped. Updates already in the channel for these ids stay there, and when
                // flushed they match no row.
                await cdb.Blocklist.Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
                RemoveCacheEntries(ids);
                foreach (long id in ids)
                {
                    _lastQueuedLastBlockedUtc.TryRemove(id, out _);
                }
            }
            finally
            {
                await cdb.DisposeAsync();
            }
        }

        private Dictionary<long, PendingLastBlockedUpdate> DrainPendingLastBlockedUpdates()
        {
            Dictionary<long, PendingLastBlockedUpdate> updatesById = new();
            while (_pendingLastBlockedUpdates.Reader.TryRead(out PendingLastBlockedUpdate update))
            {
                // Keeps one update per id, the one with the newest time; on a tie the later-read
                // one wins.
                if (!updatesById.TryGetValue(update.Id, out PendingLastBlockedUpdate existing)
                    || update.LastBlockedUtc >= existing.LastBlockedUtc)
                {
                    updatesById[update.Id] = update;
                }
            }
            return updatesById;
        }

        private void UpsertCacheEntry(BlocklistEntry entry)
        {
            lock (_sync)
            {
                Dictionary<IPAddress, BlocklistEntry> entriesByAddress = new(_entriesByAddress);
                // Iterates the old snapshot while editing the copy. If this id was cached under
                // another address, that entry is removed so one id maps to one address; the loop
                // stops at the first such entry.
                foreach ((IPAddress address, BlocklistEntry existing) in _entriesByAddress)
                {
                    if (existing.Id == entry.Id && !address.Equals(entry.Address))
                    {
                        entriesByAddress.Remove(address);
                        break;
                    }
                }

                entriesByAddress[entry.Address] = entry;
                _entriesByAddress = entriesByAddress;
            }
        }

        private void RemoveCacheEntry(IPAddress address)
        {
            lock (_sync)
            {
                Dictionary<IPAddress, BlocklistEntry> entriesByAddress = new(_entriesByAddress);
                entriesByAddress.Remove(address);
                _entriesByAddress = entriesByAddress;
            }
        }

        private void RemoveCacheEntries(IEnumerable<long> ids)
        {
            lock (_sync)
            {
                // The id set makes each lookup in the loop constant time.
                HashSet<long> removedIds = new(ids);
                Dictionary<IPAddress, BlocklistEntry> entriesByAddress = new(_entriesByAddress);
                foreach ((IPAddress address, BlocklistEntry entry) in _entriesByAddress)
                {
                    if (removedIds.Contains(entry.Id))
                    {
                        entriesByAddress.Remove(address);
                    }
                }
                _entriesByAddress = entriesByAddress;
            }
        }

        private void ClearCache()
        {
            lock (_sync)
            {
                // A new empty map is published instead of clearing the shared one, which readers
                // may still be using.
                _entriesByAddress = new Dictionary<IPAddress, BlocklistEntry>();
            }
        }

        private static IPAddress Normalize(IPAddress address)
        {
            // An IPv4-mapped IPv6 address becomes its IPv4 form, and other addresses are returned
            // unchanged.
            return address.IsIPv4MappedToIPv6
                ? address.MapToIPv4()
                : address;
        }

        /// <summary>
        /// Throws if the server, its configuration or its NodeObject is null, or if NodeObject is
        /// not a Building.
        /// </summary>
        public static bool BlocklistEnabled(BOSCommon.Interfaces.IServer server) =>
            (server?.Configuration?.NodeObject as Building ?? throw new Exception(
                "Configuration has not loaded yet")).BlocklistEnabled;
    }
}
