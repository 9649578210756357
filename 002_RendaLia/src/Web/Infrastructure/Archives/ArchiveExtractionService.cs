/*
 * Copies entries from an archive reader onto a file system: a single file, one folder subtree with
 * exclusion patterns, or the whole archive. Every copy creates the target's parent directory,
 * opens the entry and a target stream, and streams the bytes using an 81920-byte buffer. Folder
 * and whole-archive targets go through CombineInside, which rejects any entry that resolves
 * outside the target folder. Cancellation is checked before each entry.
 */
using RendaLia.Web.Infrastructure.Archives.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;

namespace RendaLia.Web.Infrastructure.Archives;

public sealed class ArchiveExtractionService : IArchiveExtractionService
{
	private const int BufferSize = 81920;

	public async Task ExtractFileAsync(IArchiveReader archive, IFileSystem fileSystem, string sourcePath, string targetFilePath, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		// A missing source entry is skipped silently rather than reported.
		if (!archive.Exists(sourcePath))
		{
			return;
		}

		fileSystem.CreateDirectory(Path.GetDirectoryName(targetFilePath)!);

		await using var sourceStream = archive.Open(sourcePath);
		await using var targetStream = fileSystem.OpenFileStream(targetFilePath, BufferSize);
		await sourceStream.CopyToAsync(targetStream, ct);
	}

	public async Task ExtractFolderAsync(IArchiveReader archive, IFileSystem fileSystem, string sourceFolderPath, string targetFolderPath, string[] excludeFileNamePatterns, CancellationToken ct)
	{
		var entries = archive.ListAllFiles(sourceFolderPath);
		if (entries.Count == 0)
		{
			return;
		}

		foreach (var entryPath in entries)
		{
			ct.ThrowIfCancellationRequested();

			if (fileSystem.MatchesPattern(entryPath, excludeFileNamePatterns))
			{
				continue;
			}

			// Strips the normalized folder prefix: source folder "Export" becomes "Export/", so
			// entry "Export/a/b.json" loses 7 characters and yields "a/b.json".
			var relative = entryPath
				.Substring(Normalize(sourceFolderPath).Length)
				.TrimStart('/');

			// Archive names use '/', so they are converted to the platform separator before being
			// joined under the target folder.
			var targetPath = CombineInside(targetFolderPath, relative.Replace('/', Path.DirectorySeparatorChar));

			fileSystem.CreateDirectory(Path.GetDirectoryName(targetPath)!);

			await using var sourceStream = archive.Open(entryPath);
			await using var targetStream = fileSystem.OpenFileStream(targetPath, BufferSize);
			await sourceStream.CopyToAsync(targetStream, ct);
		}
	}

	public async Task ExtractAllAsync(IArchiveReader archive, IFileSystem fileSystem, string targetFolder, CancellationToken ct)
	{
		// With ZipArchiveReader, an empty prefix lists every non-directory entry in the archive.
		var entries = archive.ListAllFiles("");
		foreach (var entryPath in entries)
		{
			ct.ThrowIfCancellationRequested();
			var targetPath = CombineInside(targetFolder, entryPath.Replace('/',Path.DirectorySeparatorChar));
			// Delegates each entry, so the existence check and directory creation repeat per file.
			await ExtractFileAsync(archive, fileSystem, entryPath, targetPath, ct);
		}
	}

	private static string Normalize(string path)
		=> path.Replace('\\', '/').TrimEnd('/') + "/";

	/// <summary>
	/// The full path of an entry below the folder; an entry that leads out of it (parent
	/// segments or a rooted name) makes the archive invalid.
	/// </summary>
	private static string CombineInside(string folder, string relative)
	{
		// The trailing separator stops a sibling such as "/out-old/x" from passing the prefix
		// check against "/out".
		var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var path = Path.GetFullPath(Path.Combine(root, relative));
		// Ordinal comparison is case-sensitive, so a path that differs from root only by letter
		// case is rejected.
		if (!path.StartsWith(root, StringComparison.Ordinal))
		{
			throw new InvalidDataException($"Archive entry leads outside its folder: {relative}");
		}

		return path;
	}
}
