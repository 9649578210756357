/*
 * Read-only queries over the stored configuration tree: the root id, a subtree's ids, and streams
 * of nodes and their values.
 */
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using System.Collections.Generic;

namespace RendaLia.Web.Infrastructure.Repositories.Interfaces;

public interface IConfigurationRepository
{
    Task<long> GetRootNodeIdAsync(CancellationToken ct);
    /// <summary>
    /// A SortedSet holds each id once, in ascending order.
    /// </summary>
    Task<SortedSet<long>> GetSubtreeIdsAsync(long id, CancellationToken ct);
    Task<NodeItem?> GetNodeByIdAsync(long id, CancellationToken ct);
    IAsyncEnumerable<NodeItem> GetAllNodesAsync(CancellationToken ct);
    IAsyncEnumerable<NodeItem> GetNodesAsync(IEnumerable<long> nodeIds, CancellationToken ct);
    IAsyncEnumerable<ValueItem> GetValuesForNodesAsync(IEnumerable<long> nodeIds, CancellationToken ct);
}
