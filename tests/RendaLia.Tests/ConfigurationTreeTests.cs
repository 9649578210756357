/*
 * Tests the configuration tree kept in a SQLite database. This covers the default tree a new
 * database gets, lookups by path, writing values and node objects back, and moves, renames and
 * removals. It also covers the configuration endpoint, unknown node types, the background writers
 * after a failed flush, chunked writes, legacy file import and the blocklist table. The base class
 * supplies the database factory, the node and value services, the test server and the folder. Each
 * test loads the tree through LoadAsync and checks results by reloading or by querying the
 * database directly. ContextFactory wraps a real factory so its first calls fail, which lets a
 * writer be stopped in the pause after a failure.
 */
using BOSCommon.Data;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Node.Common;
using BOSGeneral;
using Microsoft.EntityFrameworkCore;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Web.Controllers;

namespace RendaLia.Tests;

[Collection("Server")]
public sealed class ConfigurationTreeTests : ConfigurationTreeTestBase
{
    /// <summary>
    /// Builds a fresh tree from the database on each call, so two calls give independent trees to
    /// compare.
    /// </summary>
    private Task<NodeHost> LoadAsync() => _nodes.LoadNodesAsync(_server, CancellationToken.None);

    /// <summary>
    /// Paths in the order GetNodeWithDescendants yields, which the first test expects to be the
    /// root and then each node followed by its subtree.
    /// </summary>
    private static string[] Paths(NodeHost root) => root.GetNodeWithDescendants().Select(x => x.Path).ToArray();

    [Fact]
    public async Task NewDatabaseGetsTheDefaultTreeAndLoadsItBack()
    {
        var root = await LoadAsync();

        Assert.Equal(
        [
            "", "General", @"General\Users", @"General\Users\User", @"General\Messaging", @"General\Translations",
            @"General\Templates", @"General\Files", @"General\Time", @"General\Sun", @"General\Web", @"General\API",
            "Devices", "Tasks", "Themes", @"Themes\Theme", "Areas",
        ], Paths(root));
        // The root holds a Building, and the default tree has exactly one user, an administrator.
        Assert.IsType<Building>(root.NodeObject);
        Assert.Equal(UserType.Administrator, Assert.IsType<User>(root.UsersHost.Nodes.Single().NodeObject).Privileges);

        var again = await LoadAsync();
        // The same paths and the same Guids on a second load show the tree was read back rather
        // than created again.
        Assert.Equal(Paths(root), Paths(again));
        Assert.Equal(root.GetNodeWithDescendants().Select(x => x.Guid), again.GetNodeWithDescendants().Select(x => x.Guid));
    }

    [Fact]
    public void GetNodeOnAMissingPathIsNull()
    {
        var root = new NodeHost { Name = "Building", NodeObject = new Building() };
        root.Nodes.Add(new NodeHost { Name = "General", Parent = root, NodeObject = new General() });

        // A missing path answers null rather than throwing; matching is case-sensitive unless the
        // second argument is true, so "general" finds General only then.
        Assert.Null(root.GetNode(@"General\API"));
        Assert.Null(root.GetNode("general"));
        Assert.Same(root.Nodes[0], root.GetNode("general", true));
    }

    [Fact]
    public async Task ChangedNodeValuesAndObjectsAreWrittenBack()
    {
        var root = await LoadAsync();
        var building = (Building)root.NodeObject;
        building.LastSeenBlocklistId = 42;

        // Values and node objects go through separate writers, each flushed here by hand, and the
        // reload has to combine the Values row with the object's BlocklistEnabled.
        _values.WriteValue(root, nameof(Building.LastSeenBlocklistId));
        await _values.FlushPendingDataAsync();
        // The stored object keeps the old value: 42 can only come back from the Values table.
        var writer = new NodeObjectWriteService(_factory);
        writer.MarkDirty(root.Id!.Value, new Building { BlocklistEnabled = true });
        await writer.FlushPendingDataAsync();

        var reloaded = (Building)(await LoadAsync()).NodeObject;
        Assert.Equal(42, reloaded.LastSeenBlocklistId);
        Assert.True(reloaded.BlocklistEnabled);
    }

    private async Task<string[]> ChildrenInIndexOrderAsync(long parentId)
    {
        await using var db = _factory.CreateDbContext();
        var children = await db.Nodes.Where(x => x.ParentId == parentId).OrderBy(x => x.Index).ToListAsync();
        // Sibling indices must run 0, 1, 2 and so on with no gap or repeat (three children must
        // hold 0, 1 and 2) before the names are returned in that order.
        Assert.Equal(Enumerable.Range(0, children.Count).Select(i => (uint)i), children.Select(x => x.Index));
        return children.Select(x => x.Name).ToArray();
    }

    [Fact]
    public async Task MoveRenameAndRemoveKeepSiblingIndicesContiguous()
    {
        var root = await LoadAsync();
        long Id(string path) => root.GetNode(path)!.Id!.Value;
        var general = Id("General");

        // Moving Time within General to index 1 shifts Messaging through Files up by one and
        // leaves Users at 0.
        await _nodes.MoveNodeAsync(Id(@"General\Time"), general, 1);
        Assert.Equal(["Users", "Time", "Messaging", "Translations", "Templates", "Files", "Sun", "Web", "API"], await ChildrenInIndexOrderAsync(general));

        // Sun goes to index 0 under the root, pushing General to 1; removing Messaging closes its
        // gap, and the rename keeps Sources in Web's place.
        await _nodes.MoveNodeAsync(Id(@"General\Sun"), root.Id!.Value, 0);
        await _nodes.RemoveNodeAsync(Id(@"General\Messaging"));
        await _nodes.RenameNodeAsync(Id(@"General\Web"), "Sources");
        Assert.Equal(["Users", "Time", "Translations", "Templates", "Files", "Sources", "API"], await ChildrenInIndexOrderAsync(general));
        Assert.Equal(["Sun", "General", "Devices", "Tasks", "Themes", "Areas"], await ChildrenInIndexOrderAsync(root.Id!.Value));

        // The root itself cannot be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _nodes.RemoveNodeAsync(root.Id!.Value));
    }

    [Fact]
    public async Task GetConfigurationFlushesAndReturnsEveryNode()
    {
        var root = await LoadAsync();
        RendaLiaInstance.Server = _server;
        _server.Configuration = root;
        var writer = new NodeObjectWriteService(_factory);
        // Left pending on purpose: BlocklistEnabled shows true in the answer only if the endpoint
        // flushes it first.
        writer.MarkDirty(root.Id!.Value, new Building { BlocklistEnabled = true });

        var nodes = new List<BOSCommon.Dtos.NodeItemConfigDto>();
        await foreach (var node in new ConfigurationController(_factory, writer).GetConfigurationAsync()) nodes.Add(node);

        // Sorted Guids compare as a whole: every node appears exactly once, in any order.
        Assert.Equal(root.GetNodeWithDescendants().Select(x => x.Guid).Order(), nodes.Select(x => x.Guid).Order());
        var building = nodes.Single(x => x.ParentId == null).NodeObjectSerialized;
        // The serialized object carries its type name under $type.
        Assert.Equal("BOSGeneral.Building", building.GetProperty("$type").GetString());
        Assert.True(building.GetProperty(nameof(Building.BlocklistEnabled)).GetBoolean());
    }

    [Fact]
    public async Task UnknownStoredNodeTypeLoadsAsEmptyNodeAndIsSavedBackUnchanged()
    {
        // A type name that resolves to no loaded type.
        const string stored = """{"$type":"Gone.Gadget, Gone","Speed":3}""";
        var root = await LoadAsync();
        await using (var db = _factory.CreateDbContext())
        {
            db.Nodes.Add(new NodeItem { Name = "Gadget", ParentId = root.GetNode("Devices")!.Id, Guid = Guid.NewGuid(), SerializedNodeObject = stored });
            await db.SaveChangesAsync();
        }

        var gadget = (await LoadAsync()).GetNode(@"Devices\Gadget")!;
        // Such a node loads as EmptyNode holding the stored JSON verbatim, and writing it back
        // must store the identical string.
        Assert.Equal(stored, Assert.IsType<EmptyNode>(gadget.NodeObject).UnresolvedNodeObject);

        var writer = new NodeObjectWriteService(_factory);
        writer.MarkDirty(gadget.Id!.Value, gadget.NodeObject);
        await writer.FlushPendingDataAsync();
        await using var check = _factory.CreateDbContext();
        Assert.Equal(stored, (await check.Nodes.SingleAsync(x => x.Id == gadget.Id)).SerializedNodeObject);
    }

    /// <summary>Contexts on the test database; the first <c>Failures</c> calls fail as an unreachable database would.</summary>
    private sealed class ContextFactory(Func<ConfigurationContext> create, int failures = 0) : IDbContextFactory<ConfigurationContext>
    {
        /// <summary>
        /// Shared with the writer's background loop. Interlocked.Decrement counts down on every
        /// call, so with failures at 1 the first call takes it to 0 and throws, while later calls
        /// reach -1 and below and get a real context.
        /// </summary>
        public int Failures = failures;
        public ConfigurationContext CreateDbContext() => Interlocked.Decrement(ref Failures) >= 0 ? throw new IOException("database unavailable") : create();
    }

    /// <summary>
    /// Returns once the counter is no longer positive, that is once the last failing call has
    /// happened.
    /// </summary>
    private static async Task WaitForFailureAsync(ContextFactory factory) { while (factory.Failures > 0) await Task.Delay(20); }

    [Fact]
    public async Task NodeWriterStoppedInThePauseAfterAFailedFlushStillWritesWhatIsPending()
    {
        var root = await LoadAsync();
        var factory = new ContextFactory(_factory.CreateDbContext, failures: 1);
        // 20 ms ticks; the first flush fails and leaves the writer in its pause.
        var writer = new NodeObjectWriteService(factory) { WriterConfiguration = new() { TickInterval = TimeSpan.FromMilliseconds(20), ChunkSize = 500 } };
        writer.MarkDirty(root.Id!.Value, new Building());
        writer.StartWriter();
        await WaitForFailureAsync(factory);

        // Marked during the pause; StopWriterAsync must still write this newer object for the
        // reload to see BlocklistEnabled true.
        writer.MarkDirty(root.Id!.Value, new Building { BlocklistEnabled = true });
        await writer.StopWriterAsync();
        Assert.True(((Building)(await LoadAsync()).NodeObject).BlocklistEnabled);
    }

    [Fact]
    public async Task ValueWriterStoppedInThePauseAfterAFailedFlushStillWritesWhatIsPending()
    {
        var root = await LoadAsync();
        var factory = new ContextFactory(_factory.CreateDbContext, failures: 1);
        var values = new ValueService(factory) { ValueWriterConfiguration = new() { FlushInterval = TimeSpan.FromMilliseconds(20), ChunkSize = 500 } };
        values.StartWriter();
        values.WriteValue(root, nameof(Building.LastSeenBlocklistId));
        await WaitForFailureAsync(factory);

        ((Building)root.NodeObject).LastSeenBlocklistId = 42;
        // Same for values: the second write of 42 happens in the pause and must reach the database
        // when the writer stops.
        values.WriteValue(root, nameof(Building.LastSeenBlocklistId));
        await values.StopWriterAsync();
        Assert.Equal(42, ((Building)(await LoadAsync()).NodeObject).LastSeenBlocklistId);
    }

    [Fact]
    public async Task ANodeWriteChunkThatFailsLeavesTheLaterChunksToBeWritten()
    {
        var root = await LoadAsync();
        await using (var db = _factory.CreateDbContext())
            await db.Database.ExecuteSqlRawAsync("CREATE TRIGGER RootRefused BEFORE UPDATE ON Nodes WHEN OLD.ParentId IS NULL BEGIN SELECT RAISE(ABORT, 'refused'); END");
        // A chunk size of 1 puts each node in a chunk of its own.
        var writer = new NodeObjectWriteService(_factory) { WriterConfiguration = new() { ChunkSize = 1 } };
        writer.MarkDirty(root.Id!.Value, new Building { BlocklistEnabled = true });
        writer.MarkDirty(root.GetNode(@"General\Users\User")!.Id!.Value, new User { Username = "Anna" });

        await writer.FlushPendingDataAsync();
        Assert.Equal("Anna", ((User)(await LoadAsync()).GetNode(@"General\Users\User")!.NodeObject).Username);
        // The user's chunk is written despite the root's failure, and the root's change stays
        // pending as the single entry left.
        Assert.Equal(1, writer.PendingCount);
    }

    [Fact]
    public async Task LegacyConfigurationFileIsKeptUntilItsImportSucceeds()
    {
        // An empty Nodes table sends LoadNodesAsync to the legacy file.
        await using (var db = _factory.CreateDbContext()) await db.Nodes.ExecuteDeleteAsync();
        var legacy = Path.Combine(Program.BuildingDir, "Configuration.bin");
        Directory.CreateDirectory(Program.BuildingDir);
        await File.WriteAllTextAsync(legacy, BosSerializer.Serialize(new NodeHost { Name = "Old", NodeObject = new Building() }));
        // The same database file opened read-only and without connection pooling, so the import's
        // writes fail.
        var readOnly = new ContextFactory(() => new(new DbContextOptionsBuilder<ConfigurationContext>()
            .UseSqlite($"Data Source={Path.Combine(_dir, ConfigurationContext.FileName)};Mode=ReadOnly;Pooling=False").Options));
        try
        {
            await Assert.ThrowsAnyAsync<Exception>(() => new NodeService(readOnly, _values).LoadNodesAsync(_server, CancellationToken.None));
            // A failed import leaves the legacy file in place.
            Assert.True(File.Exists(legacy));

            // With the normal factory the import succeeds: the root named Old comes from the file,
            // which is then deleted.
            Assert.Equal("Old", (await LoadAsync()).Name);
            Assert.False(File.Exists(legacy));
        }
        finally { File.Delete(legacy); }
    }

    [Fact]
    public async Task MigratedDatabaseHasTheBlocklistThatClearBlocklistEmpties()
    {
        await using var db = _factory.CreateDbContext();
        db.Blocklist.Add(new BlocklistItem { Address = System.Net.IPAddress.Parse("192.0.2.9"), LastBlockedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        // Version starts at 0 for a new row, so one increment gives 1.
        await db.Blocklist.ExecuteUpdateAsync(s => s.SetProperty(x => x.Version, x => x.Version + 1));
        Assert.Equal(1, await db.Blocklist.Select(x => x.Version).SingleAsync());

        // What --clear-blocklist does.
        await db.Database.MigrateAsync();
        // Migrating an already migrated database keeps the table, and the delete then empties it.
        await db.Blocklist.ExecuteDeleteAsync();
        Assert.False(await db.Blocklist.AnyAsync());
    }
}
