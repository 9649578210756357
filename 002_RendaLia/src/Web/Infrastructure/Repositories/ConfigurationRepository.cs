using System.Runtime.CompilerServices;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Values;
using RendaLia.Web.Infrastructure.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using RendaLia.Database.Configuration.Nodes;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace RendaLia.Web.Infrastructure.Repositories;

public class ConfigurationRepository : IConfigurationRepository
{
    private readonly IDbContextFactory<ConfigurationContext> _contextFactory;

    public ConfigurationRepository(IDbContextFactory<ConfigurationContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<long> GetRootNodeIdAsync(CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // Exactly one node may have no parent; SingleOrDefaultAsync throws if several do, and the
        // null-coalescing throw covers an empty table. The cast to long? is what lets "no row" be
        // told apart from id 0.
        return await context.Nodes.AsNoTracking()
            .Where(x => x.ParentId == null).Select(x => (long?)x.Id)
            .SingleOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Root node not found");
    }

    public async Task<NodeItem?> GetNodeByIdAsync(long id, CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.Nodes.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Gets all descendant node IDs under a specific root node (including the root itself).
    /// Uses recursive CTE to build the full hierarchy tree.
    /// </summary>
    /// <param name="rootNodeId">The root node ID to start from</param>
    /// <returns>Set of node IDs in the subtree</returns>
    public async Task<SortedSet<long>> GetSubtreeIdsAsync(long rootNodeId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Verify root node exists
        if (!await context.Nodes.AsNoTracking().AnyAsync(x => x.Id == rootNodeId, ct))
        {
            throw new InvalidOperationException($"Node with ID {rootNodeId} not found");
        }

        // Use SQL recursive CTE to get all descendants,
        // since recursive LINQ queries are not supported
        var sql = @"
        WITH RECURSIVE NodeHierarchy AS (
            -- Anchor: Start with root node
            SELECT Id, ParentId
            FROM Nodes
            WHERE Id = {0}

            UNION ALL

            -- Recursive: Get all descendants
            SELECT n.Id, n.ParentId
            FROM Nodes n
            INNER JOIN NodeHierarchy nh ON n.ParentId = nh.Id
        )
        SELECT Id FROM NodeHierarchy
        ORDER BY Id";

        // The {0} placeholder becomes a DbParameter bound to rootNodeId, not text spliced into the
        // SQL. SqlQueryRaw<long> maps the single column named Id; renaming it in the final SELECT
        // would break the mapping.
        var nodeIds = await context.Database
            .SqlQueryRaw<long>(sql, rootNodeId)
            .ToListAsync(ct);

        var result = new SortedSet<long>();
        
        foreach (var nodeId in nodeIds)
        {
            result.Add(nodeId);
        }
        
        return result;
    }

    /// <summary>
    /// Streams nodes asynchronously to avoid memory pressure when processing large datasets.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Async enumerable of nodes</returns>
    public async IAsyncEnumerable<NodeItem> GetAllNodesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // The context stays open for the whole enumeration, so the caller holds a database
        // connection until it finishes iterating.
        await foreach (var node in context.Nodes.AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            yield return node;
        }
    }

    /// <summary>
    /// Gets multiple nodes by their IDs.
    /// Uses batching to avoid query parameter limits.
    /// </summary>
    public async IAsyncEnumerable<NodeItem> GetNodesAsync(IEnumerable<long> nodeIds, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Materialised once so the length check and the batch slicing see the same ids even when
        // the caller passes a lazy or single-pass sequence. Duplicate ids are not removed here.
        var nodeIdsArray = nodeIds as long[] ?? nodeIds.ToArray();
        if (nodeIdsArray.Length == 0)
            yield break;

        // One context is shared by all batches and lives until enumeration completes or is
        // disposed, so a caller that stops early still releases it.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        // Each batch becomes at most 500 parameters in the IN list. Example: 1,234 ids give three
        // queries of 500, 500 and 234 ids.
        const int batchSize = 500;
        for (int i = 0; i < nodeIdsArray.Length; i += batchSize)
        {
            var batch = nodeIdsArray[i..Math.Min(i + batchSize, nodeIdsArray.Length)];
            
            // Rows come back in database order per batch, not in the order of nodeIdsArray, and
            // ids with no matching node are silently skipped.
            await foreach (var node in context.Nodes
                .AsNoTracking()
                .Where(x => batch.Contains(x.Id))
                .AsAsyncEnumerable()
                .WithCancellation(ct))
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Gets all values for the specified nodes in one query (avoids N+1).
    /// Uses batching to avoid query parameter limits.
    /// </summary>
    public async IAsyncEnumerable<ValueItem> GetValuesForNodesAsync(IEnumerable<long> nodeIds, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var nodeIdsArray = nodeIds as long[] ?? nodeIds.ToArray();
        if (nodeIdsArray.Length == 0)
            yield break;

        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        const int batchSize = 500;
        for (int i = 0; i < nodeIdsArray.Length; i += batchSize)
        {
            var batch = nodeIdsArray[i..Math.Min(i + batchSize, nodeIdsArray.Length)];
            
            // A node can yield many values; results are grouped by batch, not sorted by node.
            await foreach (var value in context.Values
                .AsNoTracking()
                .Where(x => batch.Contains(x.NodeItemId))
                .AsAsyncEnumerable()
                .WithCancellation(ct))
            {
                yield return value;
            }
        }
    }
}
