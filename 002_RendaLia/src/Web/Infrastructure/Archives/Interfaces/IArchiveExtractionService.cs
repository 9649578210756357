/*
 * Copies archive entries onto a file system at three sizes: one entry, one folder with name
 * exclusions, or the whole archive.
 */
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;

namespace RendaLia.Web.Infrastructure.Archives.Interfaces;

public interface IArchiveExtractionService
{
    /// <summary>
    /// The archive and the file system are passed in on each call rather than held, so one service
    /// can work with any archive and target.
    /// </summary>
    Task ExtractFileAsync(IArchiveReader archive,
                          IFileSystem fileSystem,
                          string sourcePath,
                          string targetFilePath,
                          CancellationToken ct);
    Task ExtractFolderAsync(IArchiveReader archive,
                            IFileSystem fileSystem,
                            string sourceFolderPath,
                            string targetFolderPath,
                            string[] excludeFileNamePatterns,
                            CancellationToken ct);
    Task ExtractAllAsync(IArchiveReader archive,
                         IFileSystem fileSystem,
                         string targetFolderPath,
                         CancellationToken ct);
}
