/*
 * Stores uploaded chunks as numbered part files in a per-upload folder under the upload directory,
 * then joins them into one file next to that folder. SaveChunkAsync is called for each index, and
 * AssembleAsync is called once parts 0 to TotalChunks - 1 exist. CleanUpUploadAsync removes
 * whatever remains. ChunkFolder and PathInUploadFolder keep every path they build inside the
 * upload directory.
 */
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Interfaces;
using RendaLia.Web.Infrastructure.Uploads.Internal;

namespace RendaLia.Web.Infrastructure.Uploads;

public class UploadStorageService: IUploadStorageService
{
    private readonly IFileSystem _fileSystem;
    private readonly IAppPaths   _appPaths;

    public UploadStorageService(IFileSystem fileSystem, IAppPaths appPaths)
    {
        _fileSystem = fileSystem;
        _appPaths   = appPaths;
    }

    public async Task SaveChunkAsync(string uploadId, int chunkIndex, Stream stream, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string tempFolder = ChunkFolder(uploadId);

        if(!_fileSystem.DirectoryExists(tempFolder))
        {
            _fileSystem.CreateDirectory(tempFolder);
        }

        // FileMode.Create below overwrites an existing part, so sending an index again replaces
        // its earlier part.
        string chunkPath = Path.Combine(tempFolder, $"{chunkIndex}.part");

        try
        {
            await using FileStream fs = new(chunkPath,
                                            FileMode.Create,
                                            FileAccess.Write,
                                            FileShare.None,
                                            1048576,
                                            true);
            await stream.CopyToAsync(fs, ct);
        }
        catch(Exception)
        {
            // Removes the partial part so that a failed or cancelled copy leaves no truncated
            // chunk for assembly, and the exception still reaches the caller.
            _fileSystem.SafeDeleteFile(chunkPath);

            throw;
        }
    }

    public async Task<string> AssembleAsync(CompleteUploadRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string tempFolder = ChunkFolder(request.UploadId);
        string upDir      = _appPaths.UploadDir;
        string finalPath  = PathInUploadFolder(request.FileName);

        if(!_fileSystem.DirectoryExists(upDir))
        {
            _fileSystem.CreateDirectory(upDir);
        }

        await using FileStream finalStream = new(finalPath,
                                                 FileMode.Create,
                                                 FileAccess.Write,
                                                 FileShare.None,
                                                 1048576,
                                                 true);

        // Chunks are appended in index order. If a part is missing, opening it throws, and the
        // partly written final file and the chunk folder stay in place for CleanUpUploadAsync.
        for(int i = 0; i < request.TotalChunks; i++)
        {
            string chunkPath = Path.Combine(tempFolder, $"{i}.part");

            await using FileStream chunkStream = new(chunkPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            await chunkStream.CopyToAsync(finalStream, ct);
        }

        _fileSystem.SafeDeleteDirectory(tempFolder, true);

        return finalPath;
    }

    public Task CleanUpUploadAsync(string uploadId, string? assembledFileName = null)
    {
        string tempFolder = ChunkFolder(uploadId);

        _fileSystem.SafeDeleteDirectory(tempFolder, true);

        // The assembled name goes through the same containment check, so cleanup throws rather
        // than delete outside the upload directory.
        if(assembledFileName != null)
        {
            string finalPath = PathInUploadFolder(assembledFileName);

            _fileSystem.SafeDeleteFile(finalPath);
        }

        return Task.CompletedTask;
    }

    private string ChunkFolder(string uploadId)
    {
        // Format "D" accepts only the hyphenated 36-character form, so the id is always one path
        // segment with no separators or dots.
        if(!Guid.TryParseExact(uploadId, "D", out _))
        {
            throw new ArgumentException("An upload id must be a GUID.", nameof(uploadId));
        }

        return Path.Combine(_appPaths.UploadDir, uploadId);
    }

    private string PathInUploadFolder(string fileName)
    {
        string baseDir     = Path.GetFullPath(_appPaths.UploadDir);
        string combined    = Path.Combine(baseDir, fileName);
        string fullPath    = Path.GetFullPath(combined);
        string? parentPath = Path.GetDirectoryName(fullPath);

        // For UploadDir /data/up, "a.csv" has parent /data/up and passes. "../a.csv" resolves to
        // /data/a.csv, and "sub/a.csv" has parent /data/up/sub, so both are rejected, as is a
        // rooted name, which Path.Combine returns unchanged. Trimming the separator lets a
        // trailing slash in the setting still match.
        if(!string.Equals(parentPath, Path.TrimEndingDirectorySeparator(baseDir), StringComparison.Ordinal))
        {
            throw new ArgumentException("An uploaded file must be assembled in the upload folder.",
                                        nameof(fileName));
        }

        return fullPath;
    }
}
