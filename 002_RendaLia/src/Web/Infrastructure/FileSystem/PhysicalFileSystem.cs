namespace RendaLia.Web.Infrastructure.FileSystem;

using RendaLia.Web.Infrastructure.FileSystem.Interfaces;

/// <summary>
/// <see cref="IFileSystem"/> on the machine's own disk through System.IO.
/// </summary>
public sealed class PhysicalFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public void CopyFile(string sourcePath, string destPath, bool overwrite) => File.Copy(sourcePath, destPath, overwrite);

    public void MoveFile(string sourcePath, string destPath, bool overwrite) => File.Move(sourcePath, destPath, overwrite);

    /// <summary>
    /// A missing file is not an error; other failures throw.
    /// </summary>
    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// Never throws: a null path, a missing file or a failed delete are ignored.
    /// </summary>
    public void SafeDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);

    /// <summary>
    /// Creates the file, or truncates an existing one, for writing.
    /// </summary>
    public Stream OpenFileStream(string targetPath, int bufferSize) =>
        new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// Like <see cref="DeleteFile"/>, a missing directory is not an error.
    /// </summary>
    public void DeleteDirectory(string path, bool recursive)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive);
    }

    /// <summary>
    /// Never throws, like <see cref="SafeDeleteFile"/>.
    /// </summary>
    public void SafeDeleteDirectory(string path, bool recursive)
    {
        try
        {
            if (!string.IsNullOrEmpty(path)) DeleteDirectory(path, recursive);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
        Directory.EnumerateFiles(path, searchPattern, searchOption);

    public IEnumerable<string> GetFiles(string path, string searchPattern, SearchOption searchOption) =>
        Directory.GetFiles(path, searchPattern, searchOption);

    /// <summary>
    /// True when the file name (not the folders above it) matches one of the wildcard patterns,
    /// case-insensitively: "*.db*" matches "a/Data.db-wal", "?" stands for one character.
    /// </summary>
    public bool MatchesPattern(string filePath, IEnumerable<string> patterns)
    {
        string fileName = Path.GetFileName(filePath.Replace('\\', '/').TrimEnd('/'));
        return patterns.Any(pattern =>
            Regex.IsMatch(fileName,
                          "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }

    /// <summary>
    /// Compares the last extension, case-insensitively, with or without its leading dot.
    /// </summary>
    public bool HasExtension(string filePath, string extension) =>
        string.Equals(Path.GetExtension(filePath).TrimStart('.'), extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
}
