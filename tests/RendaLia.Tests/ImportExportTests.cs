using System.Text;
using Microsoft.Extensions.DependencyInjection;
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

namespace RendaLia.Tests;

[Collection("Server")]
public sealed class ImportExportTests : IDisposable
{
    private sealed class TempPaths(string root) : IAppPaths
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

    private async Task<string> UploadChunksAsync(params string[] chunks)
    {
        var id = Guid.NewGuid().ToString();
        // Out of order on purpose: assembly follows the chunk index.
        for (int i = chunks.Length - 1; i >= 0; i--)
            await _storage.SaveChunkAsync(id, i, new MemoryStream(Encoding.UTF8.GetBytes(chunks[i])), default);
        return id;
    }

    [Fact]
    public async Task ChunksAreJoinedInIndexOrderAndTheirFolderRemoved()
    {
        var id = await UploadChunksAsync("ab", "cd", "e");
        var path = await _storage.AssembleAsync(new CompleteUploadRequest(id, 3, "joined.bin"), default);

        Assert.Equal("abcde", File.ReadAllText(path));
        Assert.Equal(_paths.UploadDir, Path.GetDirectoryName(path));
        Assert.False(Directory.Exists(Path.Combine(_paths.UploadDir, id)));
    }

    [Theory]
    [InlineData("../outside.bin")]
    [InlineData("Upload_x_01/02/2024 10:00:00..zip")]
    public async Task UploadPathCheckKeepsFilesDirectlyInTheUploadFolder(string fileName)
    {
        var id = await UploadChunksAsync("x");
        await Assert.ThrowsAsync<ArgumentException>(() => _storage.AssembleAsync(new CompleteUploadRequest(id, 1, fileName), default));
        await Assert.ThrowsAsync<ArgumentException>(() => _storage.SaveChunkAsync("../x", 0, new MemoryStream(), default));
    }

    [Fact]
    public void WildcardPatternsMatchTheFileNameOnly()
    {
        Assert.True(_fs.MatchesPattern("RendaLia/Building/Data/g/Data.db-wal", ["*.bin", "*.db*"]));
        Assert.False(_fs.MatchesPattern("x.db/readme.txt", ["*.db*"]));
        Assert.True(_fs.HasExtension("a/b.DB", ".db"));
    }

    private static BackgroundOperationRegistry NewRegistry(IFileSystem fs) =>
        new(new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(), fs, TimeProvider.System,
            new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), NullLogger<BackgroundOperationRegistry>.Instance);

    [Fact]
    public async Task OperationRunsToSucceededItsResultIsTakenOnceAndASecondStartIsRefused()
    {
        using var registry = NewRegistry(_fs);
        var release = new TaskCompletionSource();
        var result = Path.Combine(_root, "result.zip");
        var id = registry.Start(async (_, _) => { await release.Task; File.WriteAllText(result, "r"); return result; });

        Assert.Equal(OperationState.Running, registry.GetStatus(id)!.State);
        Assert.Throws<OperationConflictException>(() => registry.Start((_, _) => Task.FromResult<string?>(null)));

        release.SetResult();
        await registry.GetCompletion(id)!;
        Assert.Equal(new OperationStatus(OperationState.Succeeded, 100, null), registry.GetStatus(id));
        Assert.True(registry.TryTakeResultFile(id, out var file, out var deleteWhenSent));
        Assert.Equal(result, file);
        Assert.True(deleteWhenSent);
        Assert.False(registry.TryTakeResultFile(id, out _, out _));
    }

    [Fact]
    public async Task CompleteAndUploadDatafileAssembleChunkedUploads()
    {
        var root = new NodeHost { Name = "Building", NodeObject = new Building() };
        var general = new NodeHost { Name = "General", Parent = root, NodeObject = new General(), Guid = Guid.NewGuid() };
        root.Nodes.Add(general);
        var server = new TestServer(_paths.AppDataDir) { Configuration = root };
        RendaLiaInstance.Server = server;
        var controller = new UploadController(_storage, server, NullLogger<UploadController>.Instance);

        Assert.IsType<OkResult>(await controller.UploadCompleteAsync(new CompleteUploadRequest(await UploadChunksAsync("P", "K"), 2, "my.ccbackup")));
        Assert.Equal("PK", File.ReadAllText(Assert.Single(Directory.GetFiles(_paths.UploadDir, "Upload_*.ccbackup"))));

        var id = await UploadChunksAsync("da", "ta");
        Assert.IsType<OkResult>(await controller.UploadDataFileAsync(new UploadDataFileRequest(id, 2, null, "general", "notes.txt")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(_paths.DataDir, general.Guid.ToString(), "notes.txt")));
        Assert.Empty(Directory.GetFiles(_paths.UploadDir, "DataFile_*"));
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
}
