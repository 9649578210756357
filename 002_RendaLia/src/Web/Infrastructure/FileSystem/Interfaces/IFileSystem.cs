/*
 * Puts file and directory operations, enumeration, and pattern or extension checks behind one
 * interface. Archive extraction receives it as a parameter on each call, so another implementation
 * can be passed in without changing that code.
 */
namespace RendaLia.Web.Infrastructure.FileSystem.Interfaces;

public interface IFileSystem
{
    //--------------------------------------------------
    // FILE OPERATIONS
    //--------------------------------------------------

    bool FileExists(string path);

    /// <summary>
    /// overwrite decides whether an existing file at destPath is replaced.
    /// </summary>
    void CopyFile(string sourcePath,
                  string destPath,
                  bool overwrite);

    /// <summary>
    /// As with CopyFile, overwrite decides whether an existing destination file is replaced.
    /// </summary>
    void MoveFile(string sourcePath,
                  string destPath,
                  bool overwrite);

    void DeleteFile(string path);

    /// <summary>
    /// A separate contract from DeleteFile; pick deliberately which deletion call a caller needs.
    /// </summary>
    void SafeDeleteFile(string path);

    Stream OpenRead(string path);

    /// <summary>
    /// bufferSize is the buffer size for the stream opened at targetPath.
    /// </summary>
    Stream OpenFileStream(string targetPath,
                          int bufferSize);

    //--------------------------------------------------
    // DIRECTORY OPERATIONS
    //--------------------------------------------------

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    /// <summary>
    /// recursive decides whether files and subdirectories below path are removed too.
    /// </summary>
    void DeleteDirectory(string path,
                         bool recursive);

    /// <summary>
    /// Takes the same recursive flag as DeleteDirectory.
    /// </summary>
    void SafeDeleteDirectory(string path,
                             bool recursive);

    //--------------------------------------------------
    // ENUMERATION
    //--------------------------------------------------

    IEnumerable<string> EnumerateFiles(string path,
                                       string searchPattern,
                                       SearchOption searchOption);

    /// <summary>
    /// Takes the same arguments as EnumerateFiles, and both return IEnumerable&lt;string&gt;.
    /// </summary>
    IEnumerable<string> GetFiles(string path,
                                 string searchPattern,
                                 SearchOption searchOption);

    //--------------------------------------------------
    // CUSTOM
    //--------------------------------------------------

    bool MatchesPattern(string filePath,
                        IEnumerable<string> patterns);

    /// <summary>
    /// Tests a path against one extension, while MatchesPattern takes a set of patterns.
    /// </summary>
    bool HasExtension(string filePath,
                      string extension);
}
