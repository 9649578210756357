/*
 * Releases pooled SQLite connections for the configuration database: a short-lived context
 * supplies a connection, and clearing that connection's pool closes idle pooled connections to the
 * same database.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Database.Configuration
{
    public static class ConfigurationContextFactoryExtensions
    {
        public static async Task CloseDatabaseAsync(this
               IDbContextFactory<ConfigurationContext> factory,
               CancellationToken cancellationToken)
        {
            await using var db = await factory.CreateDbContextAsync(cancellationToken);

            // The context is created only to obtain this connection object; it is disposed when
            // the method returns.
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(
                (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection());
        }
    }
}
