namespace RendaLia.Web.Infrastructure.Database;

using Microsoft.Data.Sqlite;
using RendaLia.Web.Infrastructure.Database.Interfaces;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;

/// <summary>
/// Creates SQLite backup snapshots using Microsoft.Data.Sqlite.
/// </summary>
public sealed class DatabaseSnapshotService : IDatabaseSnapshotService
{
    private const int BusyTimeoutMilliseconds = 5000;

    private const string PragmaSql = "PRAGMA quick_check;";

    private const string PragmaOkResult = "ok";

    /// <summary>
    /// File system implementation injected through DI.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Initializes the service.
    /// </summary>
    public DatabaseSnapshotService(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Creates a snapshot of a SQLite database file.
    /// </summary>
    /// <param name="sourceDbPath">Source database file.</param>
    /// <param name="destinationPath">Snapshot file to create.</param>
    /// <param name="withSafetyCheck">Whether the snapshot should run a PRAGMA <c>quick_check</c> after it is written.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="NotADatabaseException">
    /// Thrown when <paramref name="sourceDbPath"/> is not a database.
    /// </exception>
    public async Task<string> CreateDbSnapshotAsync(string sourceDbPath, string destinationPath, bool withSafetyCheck, CancellationToken ct)
    {
        // Cancellation before any file is opened leaves nothing behind to clean up.
        ct.ThrowIfCancellationRequested();

        try
        {
            string? failure = await BackupAndCheckAsync(sourceDbPath, destinationPath, withSafetyCheck, ct);
            if (failure is not null)
            {
                // A snapshot that fails quick_check is deleted so no corrupt file is left where a
                // good one is expected.
                _fileSystem.SafeDeleteFile(destinationPath);
                throw new InvalidOperationException($"Snapshot of '{sourceDbPath}' failed integrity check: {failure}");
            }

            return destinationPath;
        }
        catch (OperationCanceledException)
        {
            // Partial snapshot files are removed on cancellation and on SQLite errors before the
            // exception moves on.
            _fileSystem.SafeDeleteFile(destinationPath);
            throw;
        }
        catch (SqliteException ex)
        {
            _fileSystem.SafeDeleteFile(destinationPath);
            // SQLite error code 26 (SQLITE_NOTADB) means the source is not a database; other codes
            // become a general failure.
            if (ex.SqliteErrorCode == 26) // 26 == not a DB file
            {
                throw new NotADatabaseException("File for a snapshot is not a database file.");
            }
            throw new InvalidOperationException($"Db backup failed from '{sourceDbPath}' to '{destinationPath}'", ex);
        }
    }

    /// <summary>
    /// Opens source and destination, copies source to destination and, when requested, runs PRAGMA quick_check.
    /// </summary>
    private static async Task<string?> BackupAndCheckAsync(string sourceDbPath, string destinationPath, bool withSafetyCheck, CancellationToken ct)
    {
        await using SqliteConnection source = new($"Data Source={sourceDbPath}");
        // Pooling is off for the destination so its file handle is released on dispose and the
        // file can be deleted or moved right after.
        await using SqliteConnection dest = new($"Data Source={destinationPath};Pooling=False");
        await source.OpenAsync(ct);
        await dest.OpenAsync(ct);
        
        if (withSafetyCheck)
        {
            // The busy timeout is only set when checking, letting the copy wait up to 5000 ms on a
            // locked database instead of failing at once.
            await ExecuteAsync(source, $"PRAGMA busy_timeout={BusyTimeoutMilliseconds};", ct);
            await ExecuteAsync(dest, $"PRAGMA busy_timeout={BusyTimeoutMilliseconds};", ct);
        }

        // BackupDatabase is synchronous and does not observe the cancellation token.
        source.BackupDatabase(dest);

        if (!withSafetyCheck) return null;

        await using SqliteCommand check = dest.CreateCommand();
        check.CommandText = PragmaSql;
        string? result = (string?)await check.ExecuteScalarAsync(ct);
        // Returns null on success; otherwise the quick_check text, or a fixed message when it
        // returned nothing.
        return string.Equals(result, PragmaOkResult, StringComparison.OrdinalIgnoreCase) ? null : result ?? "no result from quick_check";
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct);
    }
}
