/*
 * Tests the log store against SQLite files in a temp folder. The constructor points the static
 * server instance at a TestServer on that folder and creates the log tables synchronously, because
 * xUnit constructors cannot await; Dispose disconnects first and then deletes the folder. Debug
 * items can be read back at once, while Admin, Devices and Users items are awaited through Until
 * before they are queried.
 */
using BOSCommon.Data;
using BOSCommon.Helpers.Hardware;
using BOSCommon.Helpers.Instance;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;
using BOSCommon.Node.Common;
using RendaLia.Database.Logs;

namespace RendaLia.Tests;

[Collection("Server")]
public class LogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("logtests").FullName;
    private readonly Log _log = new Log();

    public LogTests()
    {
        RendaLiaInstance.Server = new TestServer(_dir);
        _log.EnsureCreatedAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _log.DisconnectDatabase();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Only SearchText is set, so there are no time bounds; null means no search.
    /// </summary>
    private static LogFilter Search(string text) => new LogFilter { SearchText = text };

    /// <summary>
    /// Admin, Devices and Users items are written in the background: waits until the query sees them.
    /// </summary>
    private static async Task<List<T>> Until<T>(Func<List<T>> query, int count)
    {
        for (int i = 0; i < 100 && query().Count < count; i++)
        {
            await Task.Delay(50);
        }
        return query();
    }

    [Fact]
    public async Task LoggedMessagesComeBackNewestFirstAndFilteredBySearch()
    {
        _log.AddItem(new DebugLog(DebugLogSourceType.Server, "/house/living", "Lamp", "switched on"));
        _log.AddItem(new DebugLog(DebugLogSourceType.Controller, "/house/kitchen", "Heater", "off"));
        // Heater was added last, so it comes first.
        Assert.Equal(["Heater", "Lamp"], _log.GetDebugLogMessages(Search(null)).Select(x => x.Name));
        // "type:" limits the term to the source type, and the partial "contr" matches Controller.
        Assert.Equal("Heater", Assert.Single(_log.GetDebugLogMessages(Search("type:contr"))).Name);
        // The free word matches without regard to case, and the quoted phrase is matched as one
        // piece.
        Assert.Equal("Lamp", Assert.Single(_log.GetDebugLogMessages(Search("HOUSE \"switched on\""))).Name);
        // Each term must match: the name lamp and the path kitchen never occur in the same row.
        Assert.Empty(_log.GetDebugLogMessages(Search("name:lamp path:kitchen")));

        _log.AddItem(new DevicesLog { Device = "KNX gateway", Message = "connected" });
        // The first device row is awaited before the second is added, so their order is settled.
        await Until(() => _log.GetDeviceLogMessages(Search(null)), 1);
        _log.AddItem(new DevicesLog { Device = "Sonos", Message = "connection lost" });
        Assert.Equal(["Sonos", "KNX gateway"], (await Until(() => _log.GetDeviceLogMessages(Search(null)), 2)).Select(x => x.Device));
        Assert.Equal("KNX gateway", Assert.Single(_log.GetDeviceLogMessages(Search("device:knx connect"))).Device);

        _log.AddItem(new AdminLog { SourceType = AdminLogSourceType.Attack, User = "guest", Message = "wrong password" });
        Assert.Single(await Until(() => _log.GetAdminLogMessages(Search("attack")), 1));
        // "attack" as free text matches the source type, but prefixed with "user:" it only
        // searches the user column, where "guest" does not match.
        Assert.Empty(_log.GetAdminLogMessages(Search("user:attack")));
        // An end time an hour ago excludes the row just written.
        Assert.Empty(_log.GetAdminLogMessages(new LogFilter { EndTime = DateTime.Now.AddHours(-1) }));
    }

    [Fact]
    public void SearchTextPrefixesOnlyTheGivenColumns()
    {
        // With the columns user and message allowed, "User:bob" maps to user without regard to
        // case, "12:30" stays whole with an empty column name, and the quotes are stripped from
        // "door open".
        LogFilter filter = Search("User:bob 12:30 message:\"door open\"");
        filter.SetSearchCriteria(filter.SearchText, ["user", "message"]);
        Assert.Equal(["user=bob", "=12:30", "message=door open"], filter.ColumnFilters.Select(x => $"{x.ColumnName}={x.ColumnValue}"));
    }

    [Fact]
    public async Task RowsPastTheLimitAreTrimmedOldestFirst()
    {
        foreach (string message in new[] { "first", "second", "third" })
        {
            // With a limit of 2, the third insert removes "first", the oldest row.
            await _log.Admin.AddItemAndDeleteExceedingAsync(new AdminLog { Message = message }, 2, CancellationToken.None);
        }
        Assert.Equal(["third", "second"], _log.GetAdminLogMessages(Search(null)).Select(x => x.Message));
    }

    [Fact]
    public async Task ClearMessageLogEmptiesOnlyTheNamedTable()
    {
        _log.AddItem(new DebugLog(DebugLogSourceType.Program, "/", "start", "ok"));
        _log.AddItem(new UsersLog { SourceType = UserLogSourceType.Login, User = "bob" });
        await Until(() => _log.GetUsersLogMessages(Search(null)), 1);
        // The Users row is awaited and pending writes are flushed, so the clear below cannot race
        // a background write.
        await _log.FlushAsync(CancellationToken.None);

        // An unknown table name must not throw and must not touch the other tables.
        await _log.ClearMessageLogAsync("NoSuchTable", CancellationToken.None);
        await _log.ClearMessageLogAsync(_log.Debug.Table, CancellationToken.None);

        Assert.Empty(_log.GetDebugLogMessages(Search(null)));
        Assert.Single(_log.GetUsersLogMessages(Search(null)));
    }

    [Fact]
    public async Task ADisconnectedTableRefusesWritesUntilReconnected()
    {
        // While disconnected, a write throws InvalidOperationException; after ConnectDatabase the
        // same write succeeds.
        _log.DisconnectDatabase();
        await Assert.ThrowsAsync<InvalidOperationException>(() => _log.Users.AddItemAsync(new UsersLog(), CancellationToken.None));
        _log.ConnectDatabase();
        await _log.Users.AddItemAsync(new UsersLog(), CancellationToken.None);
        Assert.Single(_log.GetUsersLogMessages(Search(null)));
    }
}
