using System.Net;

namespace RendaLia.Web.Services.Blocklist
{
    /// <summary>
    /// Blocked-address checks run against in-memory lists that ReloadAsync rebuilds from storage.
    /// This is why TryGetBlockedAddress is synchronous while changes go through async database
    /// calls. RecordBlockedRequest is also synchronous. FlushLastBlockedUpdatesAsync persists the
    /// most recently observed timestamps, so they reach storage only when a flush runs. DeleteAsync
    /// takes persisted entry ids, not addresses. RecordFailedAttemptAsync returns true only when
    /// the attempt creates a new block. A false result means no block was added.
    /// </summary>
    public interface IBlocklistService
    {
        /// <summary>
        /// Reloads the in-memory blocklists from persistent storage.
        /// </summary>
        /// <param name="cancellationToken">Cancels the reload operation.</param>
        /// <returns>A task that completes when the cache has been rebuilt.</returns>
        Task ReloadAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Determines whether the specified address is currently blocked.
        /// </summary>
        /// <param name="address">The remote IP address to check.</param>
        /// <param name="entry">The matching blocklist entry when the address is blocked.</param>
        /// <returns><c>true</c> when the address is blocked; otherwise, <c>false</c>.</returns>
        bool TryGetBlockedAddress(IPAddress address, out BlocklistEntry entry);

        /// <summary>
        /// Adds or updates a manually blocked address.
        /// </summary>
        /// <param name="address">The address to block.</param>
        /// <param name="cancellationToken">Cancels the database request.</param>
        /// <returns>A task that completes after the address has been stored.</returns>
        Task AddOrUpdateAsync(IPAddress address, CancellationToken cancellationToken = default);

        /// <summary>
        /// Records that a request from a blocked address was observed.
        /// </summary>
        /// <param name="entry">The blocked entry that matched the request.</param>
        /// <param name="lastBlockedUtc">The UTC timestamp of the blocked request.</param>
        void RecordBlockedRequest(BlocklistEntry entry, DateTime lastBlockedUtc);

        /// <summary>
        /// Persists the most recently observed blocked request timestamps.
        /// </summary>
        /// <param name="cancellationToken">Cancels the flush operation.</param>
        /// <returns>A task that completes after the timestamps have been flushed.</returns>
        Task FlushLastBlockedUpdatesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Deletes blocklist entries.
        /// </summary>
        /// <param name="ids">The persisted entry ids to delete.</param>
        /// <param name="cancellationToken">Cancels the database request.</param>
        /// <returns>A task that completes after the entries have been deleted.</returns>
        Task DeleteAsync(IReadOnlyCollection<long> ids, CancellationToken cancellationToken = default);

        /// <summary>
        /// Records a failed authentication attempt.
        /// </summary>
        /// <param name="ip">The failing remote IP address.</param>
        /// <param name="cancellationToken">Cancels the database write.</param>
        /// <returns><c>true</c> when the attempt resulted in a new block; otherwise, <c>false</c>.</returns>
        Task<bool> RecordFailedAttemptAsync(IPAddress ip, CancellationToken cancellationToken = default);
    }
}
