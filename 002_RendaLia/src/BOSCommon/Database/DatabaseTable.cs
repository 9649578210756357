using BOSCommon.Log.Filters;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace BOSCommon.Database;

/// <summary>
/// One table of a database, reached through a fresh context per operation (<see cref="GetDb"/>).
/// While disconnected the table refuses to write, and its file is left without open connections.
/// </summary>
public abstract class DatabaseTable<T> where T : DbItemBase, IDbItem, new()
{
    private string _table;

    /// <summary>
    /// True between <see cref="ConnectDatabases"/> and <see cref="DisconnectDatabases"/>; new tables start connected.
    /// </summary>
    protected bool Connected { get; private set; } = true;

    /// <summary>
    /// The table's name in the database, as the context's model maps the row type.
    /// </summary>
    public string Table
    {
        get
        {
            if (_table == null)
            {
                using DbContext db = GetDb();
                _table = db.Model.FindEntityType(typeof(T))?.GetTableName() ?? typeof(T).Name;
            }
            return _table;
        }
    }

    /// <summary>
    /// A new context on the table's database; the caller disposes it.
    /// </summary>
    public abstract DbContext GetDb();

    public virtual async Task AddItemAsync(T item, CancellationToken cancellationToken)
    {
        EnsureConnected();
        using DbContext db = GetDb();
        db.Set<T>().Add(item);
        await db.SaveChangesAsync(cancellationToken);
    }

    public virtual async Task AddItemsAsync(List<T> items, CancellationToken cancellationToken)
    {
        EnsureConnected();
        using DbContext db = GetDb();
        db.Set<T>().AddRange(items);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The newest rows first, paged by the filter's offset and limit.
    /// </summary>
    public virtual List<T> GetItemsFiltered(LogFilter filter)
    {
        using DbContext db = GetDb();
        return db.Set<T>().AsNoTracking().OrderByDescending(x => x.ID).Skip(filter.Offset).Take(filter.Limit).ToList();
    }

    /// <summary>
    /// Keeps the newest <paramref name="rowsLimit"/> rows and deletes the older ones. Age is the order of
    /// writing (the key), which a clock set back cannot disturb.
    /// </summary>
    public virtual async Task DeleteExceedingByTimeAsync(int rowsLimit, CancellationToken cancellationToken)
    {
        EnsureConnected();
        using DbContext db = GetDb();
        long newestToDelete = await db.Set<T>().OrderByDescending(x => x.ID).Skip(rowsLimit).Select(x => x.ID).FirstOrDefaultAsync(cancellationToken);
        if (newestToDelete > 0)
        {
            await db.Set<T>().Where(x => x.ID <= newestToDelete).ExecuteDeleteAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates the database file and its tables if they do not exist yet.
    /// </summary>
    public virtual async Task EnsureCreatedAsync(CancellationToken cancellationToken)
    {
        EnsureConnected();
        await DatabaseCreation.Lock.WaitAsync(cancellationToken);
        try
        {
            using DbContext db = GetDb();
            await db.Database.EnsureCreatedAsync(cancellationToken);
        }
        finally
        {
            DatabaseCreation.Lock.Release();
        }
    }

    /// <summary>
    /// Deletes every row of the table.
    /// </summary>
    public virtual async Task ClearAsync(CancellationToken cancellationToken)
    {
        EnsureConnected();
        using DbContext db = GetDb();
        await db.Set<T>().ExecuteDeleteAsync(cancellationToken);
    }

    public virtual void ConnectDatabases()
    {
        Connected = true;
    }

    /// <summary>
    /// Stops writes and closes the pooled connections to the table's file, so the file can be copied or replaced.
    /// </summary>
    public virtual void DisconnectDatabases()
    {
        Connected = false;
        using DbContext db = GetDb();
        if (db.Database.GetDbConnection() is SqliteConnection connection)
        {
            SqliteConnection.ClearPool(connection);
        }
    }

    private void EnsureConnected()
    {
        if (false == Connected)
        {
            throw new InvalidOperationException($"The database of table {typeof(T).Name} is disconnected.");
        }
    }
}

/// <summary>
/// Creating tables is serialised across all tables, because the tables of one file are created together.
/// </summary>
internal static class DatabaseCreation
{
    internal static readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);
}
