/*
 * Tests the import and export machinery at two levels. ImportExportTests builds the upload
 * storage, file system, operation registry and zip extraction directly over a per-test temp root,
 * and checks chunk assembly, path checks, pattern matching, single-operation rules and archive
 * safety. ImportExportServerTests builds a service provider around one shared RendaLiaMain, clears
 * and starts a new building before each test, and drives export, import, upload, backup and
 * restore through the registered services. It then compares node trees as Shape strings, in memory
 * and after reloading from the database. The restore tests also check rollback and that no file is
 * written outside the program folders.
 */
using System.IO.Compression;
using System.Text;
using BOSCommon.Database;
using BOSCommon.Docker;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Interfaces;
using Microsoft.EntityFrameworkCore;
using RendaLia.Common.Enums;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Docker;
using RendaLia.Web.Extensions;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Services.Blocklist;
using RendaLia.Web.Services.Configuration;
using RendaLia.Web.Services.Configuration.Data;
using RendaLia.Web.Services.Configuration.Import;
using RendaLia.Web.Services.Configuration.Interfaces;
using RendaLia.Web.Services.Server.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using RendaLia.Web.Infrastructure.FileSystem;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Uploads;
using RendaLia.Web.Infrastructure.Uploads.Internal;
using RendaLia.Web.Services.Operations;
using BOSCommon.Helpers.Instance;
using BOSCommon.Extensions;
using BOSCommon.Node.Common;
using BOSGeneral;
using Microsoft.AspNetCore.Mvc;
using RendaLia.Web.Controllers;
using RendaLia.Web.Infrastructure.Archives;
using RendaLia.Web.Infrastructure.Archives.Interfaces;

namespace RendaLia.Tests;

/// <summary>
/// Uploads, background operations and the archive rules, on a temp folder.
/// </summary>
public sealed class ImportExportTests : IDisposable
{
    /// <summary>
    /// Only computes paths, all below one root; for example, root "/t" gives UploadDir
    /// "/t/Temp/Upload" and DataDir "/t/App/Building/Data". No folder is created here.
    /// </summary>
    internal sealed class TempPaths(string root) : IAppPaths
    {
        public string AppDataDir => Path.Combine(root, "App");
        public string BuildingDir => Path.Combine(AppDataDir, "Building");
        public string DataDir => Path.Combine(BuildingDir, "Data");
        public string MediaDir => Path.Combine(BuildingDir, "Media");
        public string DockerDir => Path.Combine(AppDataDir, "Docker");
        public string SystemTempDir => Path.Combine(root, "Temp");
        public string UploadDir => Path.Combine(SystemTempDir, "Upload");
        public string BackupsDir => Path.Combine(root, "Backups");
    }

    /// <summary>
    /// A unique folder per test, since xUnit creates a new class instance for each test; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rendalia-ie-").FullName;
    private readonly PhysicalFileSystem _fs = new();
    private readonly TempPaths _paths;
    private readonly UploadStorageService _storage;

    public ImportExportTests()
    {
        _paths = new TempPaths(_root);
        _storage = new UploadStorageService(_fs, _paths);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Stores chunks[i] as the UTF-8 bytes of chunk index i under a new GUID upload id, and returns
    /// that id for a CompleteUploadRequest. It is internal static so the server tests can use it
    /// with their own storage.
    /// </summary>
    internal static async Task<string> UploadChunksAsync(IUploadStorageService storage, params string[] chunks)
    {
        var id = Guid.NewGuid().ToString();
        // Out of order on purpose: assembly follows the chunk index.
        for (int i = chunks.Length - 1; i >= 0; i--)
            await storage.SaveChunkAsync(id, i, new MemoryStream(Encoding.UTF8.GetBytes(chunks[i])), default);
        return id;
    }

    private Task<string> UploadChunksAsync(params string[] chunks) => UploadChunksAsync(_storage, chunks);

    [Fact]
    public async Task ChunksAreJoinedInIndexOrderAndTheirFolderRemoved()
    {
        var id = await UploadChunksAsync("ab", "cd", "e");
        // A total of 3 matches the three chunks saved; the assembled file must read "abcde"
        // despite the reverse write order.
        var path = await _storage.AssembleAsync(new CompleteUploadRequest(id, 3, "joined.bin"), default);

        Assert.Equal("abcde", File.ReadAllText(path));
        Assert.Equal(_paths.UploadDir, Path.GetDirectoryName(path));
        // The per-upload chunk folder, UploadDir/id, must be gone once the file has been
        // assembled.
        Assert.False(Directory.Exists(Path.Combine(_paths.UploadDir, id)));
    }

    /// <summary>
    /// Both names contain path separators, so the assembled file would not land directly in the
    /// upload folder.
    /// </summary>
    [Theory]
    [InlineData("../outside.bin")]
    [InlineData("Upload_x_01/02/2024 10:00:00..zip")]
    public async Task UploadPathCheckKeepsFilesDirectlyInTheUploadFolder(string fileName)
    {
        var id = await UploadChunksAsync("x");
        await Assert.ThrowsAsync<ArgumentException>(() => _storage.AssembleAsync(new CompleteUploadRequest(id, 1, fileName), default));
        // An upload id that climbs out of the folder is refused already when a chunk is saved.
        await Assert.ThrowsAsync<ArgumentException>(() => _storage.SaveChunkAsync("../x", 0, new MemoryStream(), default));
    }

    [Fact]
    public void WildcardPatternsMatchTheFileNameOnly()
    {
        // Patterns are tested against the last path segment only: "Data.db-wal" matches "*.db*".
        Assert.True(_fs.MatchesPattern("RendaLia/Building/Data/g/Data.db-wal", ["*.bin", "*.db*"]));
        // Here only the folder "x.db" would match; the file name "readme.txt" does not, so the
        // result is false.
        Assert.False(_fs.MatchesPattern("x.db/readme.txt", ["*.db*"]));
        // The extension check ignores case, so ".DB" matches ".db".
        Assert.True(_fs.HasExtension("a/b.DB", ".db"));
    }

    /// <summary>
    /// An empty service collection supplies just a scope factory. Together with the system clock, a
    /// fresh ApplicationLifetime and null loggers, that is enough to construct the registry without
    /// a host.
    /// </summary>
    private static BackgroundOperationRegistry NewRegistry(IFileSystem fs) =>
        new(new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(), fs, TimeProvider.System,
            new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), NullLogger<BackgroundOperationRegistry>.Instance);

    [Fact]
    public async Task OperationRunsToSucceededItsResultIsTakenOnceAndASecondStartIsRefused()
    {
        using var registry = NewRegistry(_fs);
        var release = new TaskCompletionSource();
        var result = Path.Combine(_root, "result.zip");
        // The job blocks on the TaskCompletionSource, so it stays Running while the next
        // assertions run; its return value is the path of the result file.
        var id = registry.Start(async (_, _) => { await release.Task; File.WriteAllText(result, "r"); return result; });

        Assert.Equal(OperationState.Running, registry.GetStatus(id)!.State);
        // While one operation runs, starting another throws OperationConflictException.
        Assert.Throws<OperationConflictException>(() => registry.Start((_, _) => Task.FromResult<string?>(null)));

        release.SetResult();
        await registry.GetCompletion(id)!;
        // Success reports progress 100 and no error message.
        Assert.Equal(new OperationStatus(OperationState.Succeeded, 100, null), registry.GetStatus(id));
        Assert.True(registry.TryTakeResultFile(id, out var file, out var deleteWhenSent));
        Assert.Equal(result, file);
        Assert.True(deleteWhenSent);
        // The result can be taken once only: the first take hands over the path marked for
        // deletion after sending, and a second take fails.
        Assert.False(registry.TryTakeResultFile(id, out _, out _));
    }

    [Fact]
    public void ValidatorAcceptsBackupImportAndLegacyKindsByExtension()
    {
        var validator = new ConfigurationFileValidator();
        Assert.True(validator.IsValidBackupFileExtention("b.CCBACKUP"));
        Assert.False(validator.IsValidBackupFileExtention("e.ccexport"));
        Assert.True(validator.IsValidImportFileExtention("e.ccexport"));
        Assert.True(validator.IsValidLegacyFileExtention("old.backup"));
        Assert.False(validator.IsValidImportFileExtention("old.backup"));
        Assert.True("old.backup".IsLegacyBackup());
        Assert.False("Configuration.bin".IsLegacyBackup());
    }

    [Fact]
    public async Task ExtractAllRefusesAnEntryLeadingOutOfTheTargetFolder()
    {
        // The zip is written to memory with leaveOpen true, so the reader can use the same stream.
        // AppDataDir is root/App, so "../outside.txt" would resolve to root/outside.txt, which is
        // checked below.
        var zip = new MemoryStream();
        using (var writer = new ZipArchive(zip, ZipArchiveMode.Create, true))
            writer.CreateEntry("../outside.txt");
        using var archive = new ZipArchiveReader(zip);
        await Assert.ThrowsAsync<InvalidDataException>(() => new ArchiveExtractionService().ExtractAllAsync(archive, _fs, _paths.AppDataDir, default));
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
    }
}

/// <summary>
/// Export, import, backup and restore through the services Program.2.cs registers, on the real
/// <see cref="RendaLiaMain"/> and the program's own folders.
/// </summary>
[Collection("Server")]
public sealed class ImportExportServerTests : IAsyncLifetime
{
    /// <summary>
    /// Used only by the upload controller test's TempPaths; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rendalia-ies-").FullName;
    /// <summary>
    /// One provider per test instance, disposed in DisposeAsync after the building has stopped.
    /// </summary>
    private readonly ServiceProvider _services = BuildServices();
    private readonly IServiceScope _scope;
    private readonly RendaLiaMain _main;

    public ImportExportServerTests()
    {
        _scope = _services.CreateScope();
        _main = Get<RendaLiaMain>();
    }

    /// <summary>
    /// What the server core and these services need, registered as Program.2.cs registers them.
    /// </summary>
    private static ServiceProvider BuildServices()
    {
        var hardwareInfo = new HardwareInfo();
        var services = new ServiceCollection().AddSingleton(hardwareInfo);
        services.AddDbContextFactory<ConfigurationContext>(options => options
            .UseSqlite($"Data Source={Path.Combine(Program.BuildingDir, ConfigurationContext.FileName)}")
            .AddInterceptors(new SqlitePragmaInterceptor(hardwareInfo.IsSdCardHardware)));
        // RendaLiaMain is registered once as IServer, and the RendaLiaMain and IServerContext
        // registrations resolve to that same instance, so every service shares one server core.
        return services
            .AddSingleton<IServer, RendaLiaMain>()
            .AddSingleton<RendaLiaMain>(sp => (RendaLiaMain)sp.GetRequiredService<IServer>())
            .AddSingleton<IServerContext>(sp => (IServerContext)sp.GetRequiredService<IServer>())
            .AddSingleton<IValueService, ValueService>()
            .AddSingleton<INodeObjectWriteService, NodeObjectWriteService>()
            .AddSingleton<NodeService>()
            .AddSingleton<IBlocklistService, BlocklistService>()
            .AddSingleton<IDockerManager, DockerManager>()
            .AddFileSystemServices().AddDatabaseServices().AddRepositoryServices().AddConfigurationServices()
            .AddArchiveServices().AddUploadsServices()
            .AddLogging().AddSingleton<IHostApplicationLifetime>(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance))
            .BuildServiceProvider();
    }

    /// <summary>
    /// Resolves from the test's single scope, so scoped services are the same instance throughout
    /// one test.
    /// </summary>
    private T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Each test starts on a new building.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The static instance is pointed at this server core before the configuration directory is
        // cleared and the configuration is started, so each test begins on a new building.
        RendaLiaInstance.Server = _main;
        await _main.ClearConfigurationDirectoryAsync(default);
        await _main.StartConfigurationAsync();
    }

    public async Task DisposeAsync()
    {
        // The building is stopped while its services still exist; only then are the scope and the
        // provider disposed.
        await _main.StopConfigurationAsync();
        _scope.Dispose();
        await _services.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Names, node types, the one persisted value and the order of a subtree.
    /// </summary>
    private static string Shape(NodeHost host) =>
        $"{host.Name}:{host.NodeObject.GetType().Name}{(host.NodeObject is Building b ? "=" + b.LastSeenBlocklistId : "")}[{string.Join(",", host.Nodes.Select(Shape))}]";

    /// <summary>
    /// Adds Areas\Wing (with Floor and Meter, which holds a value) to the running building and its database.
    /// </summary>
    private async Task<NodeHost> AddWingAsync()
    {
        // The wing is linked to Areas in memory first; AddNewNodeAsync then stores it. The Meter's
        // value 42 shows up in Shape, which proves persisted values survive.
        var areas = _main.Configuration.GetNode("Areas");
        var wing = new NodeHost { Name = "Wing", Guid = Guid.NewGuid(), NodeObject = new Areas(), Parent = areas };
        foreach (var (name, node) in new (string, NodeBase)[] { ("Floor", new Devices()), ("Meter", new Building { LastSeenBlocklistId = 42 }) })
            wing.Nodes.Add(new NodeHost { Name = name, Guid = Guid.NewGuid(), NodeObject = node, Parent = wing });
        areas.Nodes.Add(wing);
        await Get<NodeService>().AddNewNodeAsync(wing, default);
        return wing;
    }

    /// <summary>
    /// The whole file is stored as chunk 0 under a new id, and the request gives it as one chunk
    /// named "file.zip".
    /// </summary>
    private async Task<CompleteUploadRequest> UploadAsync(byte[] file)
    {
        var id = Guid.NewGuid().ToString();
        await Get<IUploadStorageService>().SaveChunkAsync(id, 0, new MemoryStream(file), default);
        return new CompleteUploadRequest(id, 1, "file.zip");
    }

    /// <summary>
    /// Stopping and starting rebuilds the tree from the database, so tests can check what was
    /// actually stored.
    /// </summary>
    private async Task ReloadAsync()
    {
        await _main.StopConfigurationAsync();
        await _main.StartConfigurationAsync();
    }

    [Fact]
    public async Task CompleteAndUploadDatafileAssembleChunkedUploads()
    {
        // The controller gets a storage over the temp root but the real server core, so uploads
        // stay outside the program folders while data files reach the real DataDir.
        var paths = new ImportExportTests.TempPaths(_root);
        var storage = new UploadStorageService(new PhysicalFileSystem(), paths);
        var controller = new UploadController(storage, _main, NullLogger<UploadController>.Instance);

        // The chunks "P" and "K" must be joined and renamed into the upload folder as
        // Upload_*.ccbackup, holding "PK".
        Assert.IsType<OkResult>(await controller.UploadCompleteAsync(new CompleteUploadRequest(await ImportExportTests.UploadChunksAsync(storage, "P", "K"), 2, "my.ccbackup")));
        Assert.Equal("PK", File.ReadAllText(Assert.Single(Directory.GetFiles(paths.UploadDir, "Upload_*.ccbackup"))));

        // The data file must land in DataDir under the General node's Guid, with no DataFile_*
        // file left in the upload folder.
        var id = await ImportExportTests.UploadChunksAsync(storage, "da", "ta");
        Assert.IsType<OkResult>(await controller.UploadDataFileAsync(new UploadDataFileRequest(id, 2, null, "general", "notes.txt")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(Program.DataDir, _main.Configuration.GetNode("General").Guid.ToString(), "notes.txt")));
        Assert.Empty(Directory.GetFiles(paths.UploadDir, "DataFile_*"));
    }

    [Fact]
    public async Task ExportedSubtreeImportedUnderAnotherNodeIsTheSameAlsoAfterAReload()
    {
        var wing = await AddWingAsync();
        var export = new MemoryStream();
        await Get<IConfigurationExportService>().WriteExportAsync(wing.Id!.Value, "", true, export, default);
        var import = Get<IConfigurationImportService>();
        async Task ImportAsync(NodeHost target, ImportActionEnum action)
        {
            var upload = await UploadAsync(export.ToArray());
            await import.ImportFromUploadAsync(new ImportFromUploadRequest
                { UploadId = upload.UploadId, TotalChunks = 1, FileName = "w.ccexport", TargetId = target.Id!.Value, SourceId = wing.Id!.Value, ImportAction = action });
        }

        // Added as the last child of Tasks; then a copy replaces the first Wing in its place.
        await ImportAsync(_main.Configuration.GetNode("Tasks"), ImportActionEnum.Add);
        // Targeting the wing itself with Replace puts the imported copy in its place, so Areas
        // ends up with one child.
        await ImportAsync(wing, ImportActionEnum.Replace);
        // For the wing from AddWingAsync, Shape(wing) is
        // "Wing:Areas[Floor:Devices[],Meter:Building=42[]]", and Tasks must hold just that one
        // child. Guids are not part of Shape, so copies compare equal.
        var expected = $"Tasks:Tasks[{Shape(wing)}]";
        // Pass 0 checks the in-memory tree, and the increment then reloads. Pass 1 checks the
        // reloaded tree, and the loop reloads once more before it ends.
        for (int reload = 0; reload < 2; reload++, await ReloadAsync())
        {
            Assert.Equal(expected, Shape(_main.Configuration.GetNode("Tasks")));
            var areas = _main.Configuration.GetNode("Areas");
            Assert.Equal(Shape(wing), Shape(Assert.Single(areas.Nodes)));
            // The node under Areas has a new Guid, which shows it is the imported copy and not the
            // original wing.
            Assert.NotEqual(wing.Guid, areas.Nodes[0].Guid);
        }
    }

    [Fact]
    public async Task BackupWrittenAndRestoredGivesBackTheBuilding()
    {
        // The data file sits under DataDir in the wing's Guid folder, so the backup must carry it
        // with the node.
        var wing = await AddWingAsync();
        var dataFile = Path.Combine(Program.DataDir, wing.Guid.ToString(), "notes.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(dataFile)!);
        File.WriteAllText(dataFile, "n");
        var building = Shape(_main.Configuration);
        var backup = new MemoryStream();
        // The backup is written to memory; the building is then cleared, and the next assertion
        // confirms the tree really changed.
        await Get<IConfigurationBackupService>().WriteBackupAsync(BackupType.Manual, null, backup, default);

        await _main.StopConfigurationAsync();
        await _main.ClearConfigurationDirectoryAsync(default);
        await _main.StartConfigurationAsync();
        Assert.NotEqual(building, Shape(_main.Configuration));

        // The restore must bring back the tree shape, the wing's original Guid and the data file
        // contents.
        await Get<IConfigurationRestoreService>().RestoreFromUploadAsync(await UploadAsync(backup.ToArray()), false, default);
        Assert.Equal(building, Shape(_main.Configuration));
        Assert.Equal(wing.Guid, _main.Configuration.GetNode("Areas\\Wing").Guid);
        Assert.Equal("n", File.ReadAllText(dataFile));
    }

    /// <summary>
    /// Cancels the caller's token at the moment the restore opens the archive for reading, then
    /// delegates; writing is left untouched.
    /// </summary>
    private sealed class CancellingArchiveFactory(IArchiveFactory inner, CancellationTokenSource cancel) : IArchiveFactory
    {
        public IArchiveReader OpenRead(Stream input) { cancel.Cancel(); return inner.OpenRead(input); }
        public IArchiveWriter OpenWrite(Stream output) => inner.OpenWrite(output);
    }

    /// <summary>
    /// A file where the building folder goes, the same when the caller cancels once the archive
    /// is opened, or an entry leading out of the data folder.
    /// </summary>
    [Theory]
    [InlineData("RendaLia/Building", false)]
    [InlineData("RendaLia/Building", true)]
    [InlineData("RendaLia/../outside.txt", false)]
    public async Task FailedRestoreRollsBackToTheNewestPreRestoreBackup(string entry, bool cancelled)
    {
        // Flow: add a wing, take a pre-restore backup through the controller, restore a broken
        // archive, then expect the rollback error message and the original tree. The cases are a
        // file where the building folder goes, the same with a cancelled token, and an entry
        // leading out of the data folder.
        await AddWingAsync();
        var building = Shape(_main.Configuration);
        // The pre-restore backup a client takes through the backup route before it restores.
        var controller = new ImportExportController(Get<BackgroundOperationRegistry>(), Get<BackupProgressTracker>(), Get<IAppPaths>())
            { ControllerContext = new() { HttpContext = new DefaultHttpContext { RequestServices = _scope.ServiceProvider } } };
        // Backup starts a background operation; its id is awaited on the same registry before the
        // backup file is looked for.
        var started = (OperationStartedResponse)Assert.IsType<OkObjectResult>(controller.Backup(null, BackupType.PreRestore)).Value!;
        await Get<BackgroundOperationRegistry>().GetCompletion(started.Id)!;
        // Exactly one pre-restore backup is expected; the finally block deletes it so later tests
        // in the collection also find just one.
        var preRestore = Assert.Single(Directory.GetFiles(Program.BackupsDir, "*_PreRestore.ccbackup"));
        try
        {
            // It holds the database entry, so it passes the check, but its file "Building" cannot
            // be written where the restore has just made the building folder.
            var broken = new MemoryStream();
            using (var zip = new ZipArchive(broken, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry($"RendaLia/Building/{ConfigurationContext.FileName}");
                zip.CreateEntry(entry);
            }

            var upload = await UploadAsync(broken.ToArray());
            using var cancel = new CancellationTokenSource();
            // Only the cancelled case builds the service by hand with the cancelling factory;
            // otherwise the token is never cancelled.
            var restore = cancelled
                ? new ConfigurationRestoreService(Get<IAppPaths>(), Get<IFileSystem>(), _main, Get<IConfigurationFileValidator>(),
                    new CancellingArchiveFactory(Get<IArchiveFactory>(), cancel), Get<IArchiveExtractionService>(), Get<IUploadStorageService>())
                : Get<IConfigurationRestoreService>();
            var error = await Assert.ThrowsAsync<UserFacingException>(() => restore.RestoreFromUploadAsync(upload, true, cancel.Token));
            Assert.Equal("Restore failed. Rollback restored successfully.", error.Message);
            Assert.Equal(building, Shape(_main.Configuration));
            // The entry "RendaLia/../outside.txt" must not have produced a file next to
            // AppDataDir.
            Assert.False(File.Exists(Path.Combine(Program.AppDataDir, "..", "outside.txt")));
        }
        finally
        {
            File.Delete(preRestore);
        }
    }

    [Fact]
    public async Task UploadedBuildingOfAnotherInstallationLeavesItsUserWithoutPassword()
    {
        // The root's Id exports the whole building; clearing afterwards makes the export another
        // installation's.
        var export = new MemoryStream();
        await Get<IConfigurationExportService>().WriteExportAsync(_main.Configuration.Id!.Value, "", false, export, default);
        // On a new building the exported one is another installation's.
        await _main.StopConfigurationAsync();
        await _main.ClearConfigurationDirectoryAsync(default);
        await _main.StartConfigurationAsync();

        await Get<IConfigurationImportService>().UploadFromUploadAsync(await UploadAsync(export.ToArray()));
        // After the upload, the imported user must have no password.
        Assert.Null(((User)_main.Configuration.GetNode("General\\Users\\User").NodeObject).Password);
    }

    [Fact]
    public async Task FailedUploadOfAFileThatIsNoConfigurationKeepsTheBuilding()
    {
        // Two invalid inputs: plain text given as a legacy file, and a zip whose nodes.json holds
        // an empty list. Both must throw UserFacingException and leave the tree as it was.
        await AddWingAsync();
        var building = Shape(_main.Configuration);
        var noNodes = new MemoryStream();
        using (var zip = new ZipArchive(noNodes, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("Export/nodes.json").Open()))
                writer.Write("[]");

        var import = Get<IConfigurationImportService>();
        await Assert.ThrowsAsync<UserFacingException>(async () => await import.UploadLegacyFromUploadAsync(await UploadAsync("no configuration"u8.ToArray())));
        await Assert.ThrowsAsync<UserFacingException>(async () => await import.UploadFromUploadAsync(await UploadAsync(noNodes.ToArray())));
        Assert.Equal(building, Shape(_main.Configuration));
    }

    /// <summary>
    /// A node that runs a container.
    /// </summary>
    public sealed class ContainerNode : NodeBase
    {
        /// <summary>
        /// The container config stays null in the test; only the node type matters for the import.
        /// </summary>
        public DockerContainerConfig? Container { get; set; }
    }

    [Fact]
    public async Task ImportOfAContainerNodeKeepsTheContainerFoldersOfOtherNodes()
    {
        // A Camera node with its own container folder, DockerDir/camera, is exported. Another
        // folder, DockerDir/other, is created only after the export; importing the camera under
        // Tasks must leave both folders' files as they were.
        var areas = _main.Configuration.GetNode("Areas");
        var camera = new NodeHost { Name = "Camera", Guid = Guid.NewGuid(), NodeObject = new ContainerNode(), Parent = areas };
        areas.Nodes.Add(camera);
        await Get<NodeService>().AddNewNodeAsync(camera, default);
        var own = Path.Combine(Program.DockerDir, "camera", "setup.yml");
        var other = Path.Combine(Program.DockerDir, "other", "data.db");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(own)!);
            File.WriteAllText(own, "c");
            var export = new MemoryStream();
            await Get<IConfigurationExportService>().WriteExportAsync(camera.Id!.Value, "", false, export, default);
            // Another node's container writes its data after the export.
            Directory.CreateDirectory(Path.GetDirectoryName(other)!);
            File.WriteAllText(other, "o");

            var upload = await UploadAsync(export.ToArray());
            await Get<IConfigurationImportService>().ImportFromUploadAsync(new ImportFromUploadRequest
                { UploadId = upload.UploadId, TotalChunks = 1, FileName = "c.ccexport", TargetId = _main.Configuration.GetNode("Tasks").Id!.Value, SourceId = camera.Id!.Value });
            Assert.Equal("o", File.ReadAllText(other));
            Assert.Equal("c", File.ReadAllText(own));
        }
        finally
        {
            // The whole Docker folder is removed so later tests start without container files.
            Directory.Delete(Program.DockerDir, true);
        }
    }
}
