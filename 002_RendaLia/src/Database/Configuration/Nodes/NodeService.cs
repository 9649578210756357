using Microsoft.EntityFrameworkCore;
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Interfaces;
using BOSCommon.Node.Common;
using BOSCommon.Node.SpecialNodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Helpers;
using System.Linq;
using System.Text.Json;
using BOSCommon.Node.Attributes;
using BOSGeneral;
using NORSAVANTheme.Nodes;

namespace RendaLia.Database.Configuration.Nodes;

public class NodeService
{
    private readonly IDbContextFactory<ConfigurationContext> dao;
    private readonly IValueService dap;

    public NodeService(IDbContextFactory<ConfigurationContext> dbContextFactory, IValueService valueService)
    {
        dao = dbContextFactory;
        dap = valueService;
    }

    /// <summary>
    /// Load the structural information from the Database
    /// </summary>
    /// <exception cref="Exception"></exception>
    public async Task<NodeHost> LoadNodesAsync(IServer server, CancellationToken token)
    {
        await using var db = await dao.CreateDbContextAsync(token);

        //Load all Node Item into memory
        var nodes = await db.Nodes.AsNoTracking().ToListAsync(token);

        // An empty node table means a first start: the database is created or imported from the
        // old binary file, then read again through the same context.
        if (nodes.Count == 0)
        {
            await CreateNewConfigurationDbAsync(token);
            nodes = await db.Nodes.AsNoTracking().ToListAsync(token);
        }

        //Load all node Base and create NodeHosts and constructs the tree
        var allHosts = nodes.Select(x => (host: x.GetNodeHost(), parentId: x.ParentId, index: x.Index)).ToList();

        // Exactly one node without a parent must exist; zero or several roots yield a default host
        // here, so the load stops instead of building a partial tree.
        var mainHost = allHosts.SingleOrDefault(x => x.parentId == null).host ??
                       throw new Exception("There was an error loading the Building node, unexpected number of main nodes is available.");

        mainHost.ConstructTree(allHosts);

        //Prepare all Nodes and collect all mapping objects
        await mainHost.InitServerAsync(server: server, nodeHost: null);
        // Values are read after InitServerAsync so every node object exists before its stored
        // values are applied to it.
        await dap.ReadAndSetValuesAsync(mainHost, token);

        return mainHost;
    }

    private async Task CreateNewConfigurationDbAsync(CancellationToken token)
    {
        OutputHelper.Console("Checking for existing bin Configuration.", "LOG");
        // The old file is deleted only after its tree is imported, so a failed migration or import
        // leaves it for the next start.
        var mainHost = CheckForBinaryConfiguration();
        //Create virgin Database
        await using var db = await dao.CreateDbContextAsync(token);
        await db.Database.MigrateAsync(token);

        //Add all Configuration entries to database
        await db.SaveChangesAsync(token);

        //If there was no old configuration, create a new one.
        if (mainHost == null)
        {
            OutputHelper.Console("Creating new configuration.", "LOG");
            if (!Directory.Exists(Program.BuildingDir)) Directory.CreateDirectory(Program.BuildingDir);

            //Remove all existing Items, so none other are in place
            if (Directory.Exists(Program.DataDir))
                Directory.Delete(Program.DataDir, true);
            if (Directory.Exists(Program.MediaDir))
                Directory.Delete(Program.MediaDir, true);
            await CreateNewConfigurationStructureAsync(token);
        }
        else
        {
            // The imported tree is written as a whole, including every child and its values, in
            // one transaction.
            await AddNewNodeAsync(mainHost, token);
            File.Delete(Path.Combine(Program.BuildingDir, "Configuration.bin"));
        }
    }



    /// <summary>
    /// A null configuration leaves the database untouched; otherwise the schema is migrated before
    /// the tree is written so the tables exist.
    /// </summary>
    public async Task UploadConfigurationAsync(NodeHost? configuration, CancellationToken token)
    {
        if (configuration == null) return;
        //Create virgin Database
        await using var db = await dao.CreateDbContextAsync(token);
        await db.Database.MigrateAsync(token);

        //Add all Configuration entries to database
        await db.SaveChangesAsync(token);

        await AddNewNodeAsync(configuration, token);
    }

    private static NodeHost? CheckForBinaryConfiguration()
    {
        var oldConfigPath =
            Path.Combine(Program.BuildingDir, "Configuration.bin");
        // Without the legacy file this returns null, which tells the caller to build the default
        // structure.
        if (File.Exists(oldConfigPath))
        {
            var oldConfig =
                ConfigurationConverterHelper.LoadFromFile(BOSCommon.Helpers.Instance.RendaLiaInstance.Server, oldConfigPath);
            return oldConfig;
        }

        return null;
    }

    public async Task InitConfigurationAsync(IServer server, NodeHost host)
    {
        //Temporary to fix broken templates
        OutputHelper.Console("Checking templates...", "LOG");
        // Both nodes are required; without them the server cannot prepare templates or media, so
        // startup fails here with a clear message.
        Templates templates = host.TemplatesHost.NodeObject as Templates
                              ?? throw new Exception("Templates node is missing.");
        templates.InitTemplates();

        Media media = host.FilesHost.NodeObject as Media
                      ?? throw new Exception("Media node is missing.");
        media.InitMedia();

        //Prepare all Nodes and collect all mapping objects
        await host.InitServerAsync(server, host);
    }

    /// <summary>
    /// Adds a NodeHost and all of its (only new) Childs to the Database
    /// </summary>
    /// <param name="host"></param>
    /// <param name="token"></param>
    public async Task<long> AddNewNodeAsync(NodeHost host, CancellationToken token, bool isInserted = false)
    {
        await using var db = await dao.CreateDbContextAsync(token);

        await using var transaction = await db.Database.BeginTransactionAsync(token);

        // Automatic detection is off, so any tracked change made in this context has to be
        // followed by an explicit DetectChanges before saving.
        db.ChangeTracker.AutoDetectChangesEnabled = false; //Make it faster bby

        long id;
        try
        {
            id = await AddNewNodeInternalAsync(host, db, isInserted);

            await transaction.CommitAsync(token);
        }
        catch (Exception e)
        {
            await transaction.RollbackAsync(token);
            throw;
        }

        // Values queued by WriteValue during the insert are written only after the commit, so a
        // rollback leaves no values for nodes that were never stored.
        await dap.FlushPendingDataAsync();

        return id;
    }

    private async Task<long> AddNewNodeInternalAsync(NodeHost host, ConfigurationContext db, bool isInserted = false)
    {
        var nodeItemFromHost = new NodeItem(host);

        if (isInserted)
        {
            if (!nodeItemFromHost.ParentId.HasValue)
                throw new InvalidOperationException("Cannot insert root node.");

            // Siblings at or after the new index move up by one before the node is added. With
            // siblings 0,1,2 and index 1, the old 1 and 2 become 2 and 3.
            UpdateIndices(db, nodeItemFromHost.ParentId.Value, shift: 1, start: nodeItemFromHost.Index);
            db.ChangeTracker.DetectChanges();
        }

        await db.AddAsync(nodeItemFromHost);
        // Saving at once produces the generated Id, which the children need as their ParentId.
        await db.SaveChangesAsync();
        host.Id = nodeItemFromHost.Id;
        // Detaching keeps the context small during deep recursion; with detection off the entity
        // would not be saved again anyway.
        db.Entry(nodeItemFromHost).State = EntityState.Detached;

        foreach (var child in host.Nodes)
        {
            if (child.NodeObject is Translations translations)
                //Fix potential issues with old configurations
                translations.OnBinToJsonUpgrade();

            // The child's parent link is set before its NodeItem is built, so the new row receives
            // the parent id assigned just above.
            child.Parent = host;

            // Children are added with isInserted false, so each keeps the index it already has in
            // the tree.
            await AddNewNodeInternalAsync(child, db);
        }

        //Save the value
        foreach (var nodeValueInfo in host.NodeObject.NodeValues)
        {
            dap.WriteValue(host, nodeValueInfo.Name);
        }

        return nodeItemFromHost.Id;
    }

    /// <summary>
    /// Removes a NodeHost from the Database
    /// </summary>
    /// <param name="nodeId"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task RemoveNodeAsync(long nodeId)
    {
        await using var db = await dao.CreateDbContextAsync();

        // Throws if the id is unknown. Only the node's own row is removed here; its descendants
        // are not touched by this method.
        var nodeToDelete = await db.Nodes.SingleAsync(x => x.Id == nodeId);

        if (nodeToDelete.ParentId is { } parentId)
        {
            db.Nodes.Remove(nodeToDelete);
            // The siblings after the gap move down by one. Removing index 1 out of 0,1,2,3 turns 2
            // and 3 into 1 and 2.
            UpdateIndices(db, parentId, shift: -1, start: nodeToDelete.Index);
        }
        else
        {
            throw new InvalidOperationException("Cannot remove the root node.");
        }

        await db.SaveChangesAsync();
    }


    /// <summary>
    /// Renames a Host
    /// </summary>
    /// <param name="hostId"></param>
    /// <param name="newName"></param>
    /// <returns></returns>
    public async Task RenameNodeAsync(long hostId, string newName)
    {
        await using var db = await dao.CreateDbContextAsync();
        var nodeItemFromHost = await db.Nodes.SingleAsync(x => x.Id == hostId);

        nodeItemFromHost.Name = newName;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Changes the Notes of a Host
    /// </summary>
    /// <param name="hostId"></param>
    /// <param name="text"></param>
    /// <returns></returns>
    public async Task UpdateNotesAsync(long hostId, string text)
    {
        await using var db = await dao.CreateDbContextAsync();
        var nodeItemFromHost = await db.Nodes.SingleAsync(x => x.Id == hostId);

        nodeItemFromHost.Notes = text;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Updates the Media Path of a Host
    /// </summary>
    /// <param name="hostId"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public async Task UpdateMediaPathAsync(long hostId, string? path)
    {
        await using var db = await dao.CreateDbContextAsync();
        var nodeItemFromHost = await db.Nodes.SingleAsync(x => x.Id == hostId);

        // A null or empty path is stored as an empty string; any other path is stored relative to
        // the building folder.
        var relativePath = string.IsNullOrEmpty(path)
            ? "" //Workaround for <MediaPath></MediaPath> in Config file as it results in a null not an empty string
            : Path.GetRelativePath(Program.BuildingDir, path);

        //Check for no changed values
        if (nodeItemFromHost.MediaPath == relativePath) return;

        nodeItemFromHost.MediaPath = relativePath;

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Creates a new NodeItem in the Database and returns it
    /// </summary>
    /// <param name="name"></param>
    /// <param name="nodeBase"></param>
    /// <param name="parent"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public async Task<NodeItem> AddNodeToDbAsync(string name, NodeBase nodeBase, NodeItem? parent, CancellationToken token)
    {
        await using var context = await dao.CreateDbContextAsync(token);
        //Workaround of weird EF Core bug. Only way to make it work is to manual try attaching and have this ref type
        NodeItem? attachedParent = null;
        if (parent != null)
        {
            context.Attach(parent);
            attachedParent = parent;
        }

        // The new node always goes at the end: its index equals the number of siblings, so no
        // existing sibling has an index at or above it and the shift moves nothing.
        var index = attachedParent == null
            ? 0
            : (uint)await context.Nodes.CountAsync(n => n.ParentId == attachedParent.Id);

        if (parent != null)
            UpdateIndices(context, parent.Id, shift: 1, start: index);

        var newNodeItem = new NodeItem(name, nodeBase, attachedParent, index);
        await context.Nodes.AddAsync(newNodeItem, token);
        await context.SaveChangesAsync(token);
        return newNodeItem;
    }


    /// <summary>
    /// Move a NodeHost from one Parent to the other or changes the index without parent change
    /// </summary>
    /// <param name="hostId"></param>
    /// <param name="parentId"></param>
    /// <param name="newIndex"></param>
    /// <returns></returns>
    public async Task MoveNodeAsync(long hostId, long parentId, uint newIndex)
    {
        await using var db = await dao.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            var nodeToMove = await db.Nodes.SingleAsync(x => x.Id == hostId);

            if (nodeToMove.ParentId == null) throw new InvalidOperationException("Cannot move root node");
            var oldParentId = nodeToMove.ParentId.Value;
            var oldIndex = nodeToMove.Index;

            // The moving node is parked at uint.MaxValue so the range queries below do not catch
            // it, and it never shares an index with a sibling during the intermediate saves.
            nodeToMove.Index = uint.MaxValue;

            if (oldParentId == parentId)
            {
                // Moving down from 1 to 3 shifts the nodes at 2 and 3 to 1 and 2; moving up from 3
                // to 1 shifts 1 and 2 to 2 and 3. The node itself is then given newIndex.
                if (newIndex > oldIndex)
                    UpdateIndices(db, parentId, shift: -1, start: oldIndex + 1, end: newIndex + 1);
                else if (newIndex < oldIndex)
                    UpdateIndices(db, parentId, shift: 1, start: newIndex, end: oldIndex);
            }
            else
            {
                UpdateIndices(db, oldParentId, shift: -1, start: oldIndex);
                UpdateIndices(db, parentId, shift: 1, start: newIndex);
                // Both sibling lists are saved before the parent changes, so the new parent
                // already has a gap at newIndex.
                await db.SaveChangesAsync();

                nodeToMove.ParentId = parentId;
            }

            await db.SaveChangesAsync();

            nodeToMove.Index = newIndex;

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Shifts the Index of each child of parentId in the range [start, end) by the given amount.
    /// Without start the range begins at zero; without end it has no upper limit.
    /// </summary>
    private void UpdateIndices(ConfigurationContext db, long parentId, int shift, uint? start = null, uint? end = null)
    {
        IQueryable<NodeItem> query = start switch
        {
            null => db.Nodes.Where(x => x.ParentId == parentId && x.Index < end),
            not null when end == null => db.Nodes.Where(x => x.ParentId == parentId && x.Index >= start),
            _ => db.Nodes.Where(x => x.ParentId == parentId && x.Index >= start && x.Index < end)
        };

        foreach (var node in query)
        {
            var newIndex = (long)node.Index + shift;
            // A result below zero or above uint.MaxValue leaves that node unchanged instead of
            // wrapping around.
            if (newIndex >= 0 && newIndex <= uint.MaxValue)
            {
                node.Index = (uint)newIndex;
            }
        }
    }

    /// <summary>
    /// Creates the default Configuration Structure
    /// </summary>
    /// <param name="token"></param>
    public async Task CreateNewConfigurationStructureAsync(CancellationToken token)
    {
        // Each call adds the node as the last child of its parent, so the order of these calls
        // sets the sibling indices in the default tree.
        var buildingHostItems = await AddNodeToDbAsync("Building", new Building(), null, token);

        var generalHost = await AddNodeToDbAsync("General", new General(), buildingHostItems, token);

        var userNodeItemHost = await AddNodeToDbAsync("Users", new Users(), generalHost, token);
        var user = new User() {Privileges = BOSCommon.Data.UserType.Administrator, Username = "User"};
        await AddNodeToDbAsync("User", user, userNodeItemHost, token);

        await AddNodeToDbAsync("Messaging", new Messaging(), generalHost, token);
        await AddNodeToDbAsync("Translations", new Translations(), generalHost, token);
        await AddNodeToDbAsync("Templates", new Templates(), generalHost, token);
        await AddNodeToDbAsync("Files", new Media(), generalHost, token);
        await AddNodeToDbAsync("Time", new Time(), generalHost, token);
        await AddNodeToDbAsync("Sun", new Sun(), generalHost, token);
        await AddNodeToDbAsync("Web", new Sources(), generalHost, token);
        await AddNodeToDbAsync("API", new API(), generalHost, token);


        //Building
        await AddNodeToDbAsync("Devices", new Devices(), buildingHostItems, token);
        await AddNodeToDbAsync("Tasks", new Tasks(), buildingHostItems, token);
        
        var themesHostItem = await AddNodeToDbAsync("Themes", new Themes(), buildingHostItems, token);
        await AddNodeToDbAsync("Theme", new MainNode(), themesHostItem, token);

        await AddNodeToDbAsync("Areas", new Areas(), buildingHostItems, token);
    }
}
