/*
 * Copies a database to a destination path, with an optional safety check, and returns a string.
 */
namespace RendaLia.Web.Infrastructure.Database.Interfaces;

public interface IDatabaseSnapshotService
{
    Task<string> CreateDbSnapshotAsync(
        string sourceDbPath,
        string destionationPath,
        bool withSafetyCheck,
        CancellationToken ct);
}
