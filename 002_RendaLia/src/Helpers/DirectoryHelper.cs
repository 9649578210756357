/*
 * Clears, moves and copies directory trees on disk. ClearDirectory empties a folder but keeps the
 * folder itself. TransferDirectory and CopyDirectory both go through the recursive MoveDirectory,
 * which moves or copies each file whose name contains none of the excluded substrings, and
 * recreates subfolders under the destination. CopyItemsAsync takes relative paths and expands
 * folders into their files through ExpandPath and IsExcluded. It then creates every destination
 * folder before copying the files in parallel through CopyFileAsync, which overwrites existing
 * targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Helpers;

public static class DirectoryHelper
{
    public static void ClearDirectory(string path, bool ignoreErrors = false)
    {
        // A missing folder is a no-op. With ignoreErrors false, the first failed delete throws and
        // stops the remaining deletes.
        if (!Directory.Exists(path)) return;
        foreach (var file in Directory.GetFiles(path))
        {
            try { File.Delete(file); }
            catch when (ignoreErrors) { }
        }
        foreach (var directory in Directory.GetDirectories(path))
        {
            try { Directory.Delete(directory, true); }
            catch when (ignoreErrors) { }
        }
    }

	/// <summary>
	/// After the move or copy, deleteDir removes srcDir recursively by default, which also deletes
	/// files that exceptFileList left behind.
	/// </summary>
	public static void TransferDirectory(string srcDir, string dstDir, List<string> exceptFileList = null, bool onlyCopy = false, bool deleteDir = true)
	{
		if (Directory.Exists(srcDir) == false) return;

		MoveDirectory(srcDir, dstDir, exceptFileList, onlyCopy);

		if (deleteDir) Directory.Delete(srcDir, true);
	}

	public static void CopyDirectory(string srcDir, string dstDir, List<string> exceptFileList)
	{
		MoveDirectory(srcDir, dstDir, exceptFileList, true);
	}

	/// <summary>
	/// dstDir itself must already exist, because only subfolders are created here. Exclusion is a
	/// case-sensitive substring match on the file name, so "log" skips "catalog.txt". Source
	/// subfolders are recreated at the destination even when they end up empty.
	/// </summary>
	public static void MoveDirectory(string srcDir, string dstDir, List<string> exceptFileList, bool onlyCopy = false)
	{
		var files = Directory.GetFiles(srcDir);
		var directories = Directory.GetDirectories(srcDir);

		// A null list means nothing is excluded.
		if (exceptFileList is null) exceptFileList = new List<string>();

		foreach (var file in files)
		{
			var fileName = Path.GetFileName(file);

			var exceptFound = false;
			foreach (var searchText in exceptFileList)
			{
				if (fileName.Contains(searchText))
				{
					exceptFound = true;
					break;
				}
			}

			if (exceptFound) continue;

			var destFile = Path.Combine(dstDir, fileName);

			// Both branches overwrite an existing file at the destination.
			if (onlyCopy) File.Copy(file, destFile, true);
			else File.Move(file, destFile, true);
		}

		foreach (var directory in directories)
		{
			var dirName = Path.GetFileName(directory);
			var destFile = Path.Combine(dstDir, dirName);
			if (!Directory.Exists(destFile)) Directory.CreateDirectory(destFile);
			MoveDirectory(directory, destFile, exceptFileList, onlyCopy);
		}
	}


    public static async Task CopyItemsAsync(
    IEnumerable<string> relativeFilePaths,
    string sourceRoot,
    string destinationRoot,
    IEnumerable<string> excludedExtensions = null,
    bool skipDir = false,
    int maxConcurrency = 8,
    CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(relativeFilePaths, nameof(relativeFilePaths));
        ArgumentNullException.ThrowIfNull(sourceRoot, nameof(sourceRoot));
        ArgumentNullException.ThrowIfNull(destinationRoot, nameof(destinationRoot));

        // Each entry becomes zero or more file paths relative to sourceRoot, and entries that
        // exist neither as a file nor as a folder drop out without error.
        var fileList = relativeFilePaths
            .SelectMany(x => ExpandPath(sourceRoot, x, excludedExtensions, skipDir))
            .ToList();

        if (fileList.Count == 0) return;

        var targetDirectories = fileList
            .Select(x => Path.GetDirectoryName(Path.Combine(destinationRoot, x)))
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct()
            .ToList();

        // All folders are created before the parallel phase, so concurrent copies never need to
        // create directories.
        foreach (var dirPath in targetDirectories!)
            Directory.CreateDirectory(dirPath);

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxConcurrency,
            CancellationToken = cancellationToken
        };

        // At most maxConcurrency copies run at once, and the token stops new copies from starting.
        await Parallel.ForEachAsync(fileList, options, async (relativeFilePath, ct) =>
        {
            await CopyFileAsync(relativeFilePath, sourceRoot, destinationRoot, ct);
        });
    }

    /// <summary>
    /// FileMode.Create creates the target or truncates an existing one. The 1 MiB buffers and the
    /// sequential, asynchronous options suit large files.
    /// </summary>
    static async Task CopyFileAsync(string relativeFilePath, string sourceRoot, string destinationRoot, CancellationToken cancellationToken)
    {
        var sourceFile = Path.Combine(sourceRoot, relativeFilePath);
        var destinationFile = Path.Combine(destinationRoot, relativeFilePath);

        await using var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var destStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);

        await sourceStream.CopyToAsync(destStream, 1024 * 1024, cancellationToken);
    }

    /// <summary>
    /// A file entry is returned as given, and folder entries are dropped when skipDir is set.
    /// Otherwise a folder becomes all of its files at any depth, made relative to rootPath. The
    /// exclusion patterns apply only to files found under folders, never to a file named directly.
    /// </summary>
    static IEnumerable<string> ExpandPath(string rootPath, string relativeFile, IEnumerable<string> excludedPatterns = null, bool skipDir = false)
    {
        var fullPath = Path.Combine(rootPath, relativeFile);

        if (Directory.Exists(fullPath))
        {
            if (skipDir) return Enumerable.Empty<string>();

            excludedPatterns = excludedPatterns ?? Enumerable.Empty<string>();

            return Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories)
                .Where(filePath => !IsExcluded(filePath, excludedPatterns))
                .Select(filePath => Path.GetRelativePath(rootPath, filePath));
        }
        if (File.Exists(fullPath)) return new[] { relativeFile };

        return Enumerable.Empty<string>();
    }

    static bool IsExcluded(string filePath, IEnumerable<string> patterns)
    {
        var fileName = Path.GetFileName(filePath);
        foreach (var pattern in patterns)
        {
            // Patterns support * and ? wildcards and match the file name only, ignoring case, so
            // "*.tmp" matches "A.TMP".
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, fileName, ignoreCase: true))
                return true;
        }
        return false;
    }
}
