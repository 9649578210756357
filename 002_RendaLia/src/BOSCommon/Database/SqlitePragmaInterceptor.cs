using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BOSCommon.Database;

/// <summary>
/// Sets the connection pragmas as each SQLite connection opens: write-ahead logging in general, and
/// a rollback journal with full syncs on SD-card hardware, whose cards wear under the WAL's extra writes.
/// </summary>
public class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    private readonly string _pragmas;

    public SqlitePragmaInterceptor(bool isSdCardHardware)
    {
        _pragmas = isSdCardHardware
            ? "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;"
            : "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
    }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var command = connection.CreateCommand();
        command.CommandText = _pragmas;
        command.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = _pragmas;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
