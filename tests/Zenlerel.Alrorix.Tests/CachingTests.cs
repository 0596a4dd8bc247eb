/*
 * Exercises IPacsCacher.ProcessCaching: each test empties the database, fills Harness.Server with
 * personnel or doors, calls SaveServer, runs one or more caching passes and reads the Cardholder
 * or Reader table back. The cardholder tests pin incremental fetching by LastModifiedTime, a full
 * reload after a recache request, the CacheCardholders switch and that a database error reaches
 * the caller. The reader tests pin the New, Existing and Deleted statuses and when sentTime is
 * cleared so that a row is sent again.
 */
using Xunit;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Models.Database;
using ZenlerelLib.CCure;

namespace Zenlerel.Alrorix.Tests;

/// <summary>PacsCacher over the CCure stand-in.</summary>
public class CachingTests
{
    /// <summary>
    /// Text1 holds the value the cacher stores as AlrorixCardholderId, as the assertions below
    /// show; LastModifiedTime decides whether an incremental pass fetches the record.
    /// </summary>
    private static Personnel Person(string guid, string text1, DateTime modified) =>
        new() { GUID = guid, LastModifiedTime = modified, Properties = { ["Text1"] = text1 } };

    [Fact]
    public async Task Cardholders_are_cached_incrementally_and_fully_again_after_a_recache_request()
    {
        await using var service = new Harness();
        var db = await service.EmptyDatabase();
        // Two days back, so that a change stamped one day ahead is clearly newer than the newest
        // cached time.
        var t0 = DateTime.UtcNow.AddDays(-2);
        service.Server.Personnel.Add(Person("p1", "E1", t0));
        service.Server.Personnel.Add(Person("p2", "E2", t0));
        // Edits to Server only reach the caching pass after SaveServer, which is why every change
        // below is followed by it.
        service.SaveServer();

        await service.Get<IPacsCacher>().ProcessCaching();
        // The ORDER BY fixes the row order, so the array comparison is stable.
        var cached = await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder ORDER BY InternalCardholderId");
        Assert.Equal(new[] { "E1", "E2" }, cached.Select(c => c.AlrorixCardholderId));

        // Only people changed since the newest cached time come back; a changed id is updated.
        service.Server.Personnel[0] = Person("p1", "E1-new", DateTime.UtcNow.AddDays(1));
        // p2 keeps its old time t0, which is not newer than the newest cached time, so this edit
        // is skipped until the full recache below.
        service.Server.Personnel[1].Properties["Text1"] = "E2-ignored";
        service.SaveServer();
        await service.Get<IPacsCacher>().ProcessCaching();
        cached = await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder ORDER BY InternalCardholderId");
        Assert.Equal(new[] { "E1-new", "E2" }, cached.Select(c => c.AlrorixCardholderId));

        // A recache request clears the table and fetches everyone, once.
        await service.Get<SydetixDbClient>().SetRecacheCardholders(1);
        await service.Get<IPacsCacher>().ProcessCaching();
        cached = await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder ORDER BY InternalCardholderId");
        Assert.Equal(new[] { "E1-new", "E2-ignored" }, cached.Select(c => c.AlrorixCardholderId));
        Assert.Equal("0", Assert.Single(await db.GetAsync<AlrorixKeys>("SELECT * FROM AlrorixKeys")).Value);
    }

    [Fact]
    public async Task A_database_failure_while_caching_cardholders_reaches_the_caller()
    {
        await using var service = new Harness();
        var db = await service.EmptyDatabase();
        // With the table renamed, any Cardholder query raises SqliteException; the finally block
        // renames it back even when the assertion fails.
        await db.ExecuteAsync("ALTER TABLE Cardholder RENAME TO CardholderAway");
        try
        {
            await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => service.Get<IPacsCacher>().ProcessCaching());
        }
        finally
        {
            await db.ExecuteAsync("ALTER TABLE CardholderAway RENAME TO Cardholder");
        }
    }

    [Fact]
    public async Task Cardholders_are_not_cached_when_caching_is_off()
    {
        // The argument sets CacheCardholders to false through configuration.
        await using var service = new Harness("--CacheCardholders=false");
        var db = await service.EmptyDatabase();
        service.Server.Personnel.Add(Person("p1", "E1", DateTime.UtcNow));
        service.SaveServer();

        await service.Get<IPacsCacher>().ProcessCaching();

        // The table stays empty although the person has a current time, so the pass skipped
        // cardholders entirely.
        Assert.Empty(await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder"));
    }

    [Fact]
    public async Task Readers_are_added_renamed_deleted_and_restored()
    {
        await using var service = new Harness();
        var db = await service.EmptyDatabase();
        service.Server.Doors.Add(new Door { GUID = "d1", Name = "Front" });
        service.Server.Doors.Add(new Door { GUID = "d2", Name = "Back" });
        service.SaveServer();

        // Caches, snapshots the rows keyed by DeviceUid, then stamps sentTime on every row as if
        // all had been delivered. The snapshot is taken before the stamp, so a null SentTime in it
        // means this pass reset the row to be sent again.
        async Task<Dictionary<string, AlrorixReader>> CacheAndMarkSent()
        {
            await service.Get<IPacsCacher>().ProcessCaching();
            var readers = (await db.GetAsync<AlrorixReader>("SELECT * FROM Reader")).ToDictionary(r => r.DeviceUid);
            await db.ExecuteAsync("UPDATE Reader SET sentTime = @now", new { now = DateTime.UtcNow });
            return readers;
        }

        var readers = await CacheAndMarkSent();
        // A door seen for the first time gives status New.
        Assert.All(readers.Values, r => Assert.Equal("New", r.Status));

        service.Server.Doors[0].Name = "Front door";
        // The rename keeps d1 at New and clears its sentTime; the removal marks d2 Deleted and
        // clears its sentTime, so both go out again.
        service.Server.Doors.RemoveAt(1);
        service.SaveServer();
        readers = await CacheAndMarkSent();
        Assert.Equal(("Front door", "New"), (readers["d1"].Description, readers["d1"].Status));
        Assert.Null(readers["d1"].SentTime);
        Assert.Equal("Deleted", readers["d2"].Status);
        Assert.Null(readers["d2"].SentTime);

        // Adding d2 back with the same GUID restores it; neither door changed since the last
        // stamp, so both end as Existing.
        service.Server.Doors.Add(new Door { GUID = "d2", Name = "Back" });
        service.SaveServer();
        readers = await CacheAndMarkSent();
        Assert.Equal("Existing", readers["d1"].Status);
        Assert.Equal("Existing", readers["d2"].Status);
    }

    [Fact]
    public async Task Readers_stay_when_the_server_returns_none()
    {
        await using var service = new Harness();
        var db = await service.EmptyDatabase();
        service.Server.Doors.Add(new Door { GUID = "d1", Name = "Front" });
        service.SaveServer();
        await service.Get<IPacsCacher>().ProcessCaching();

        // An empty door list from the server is not read as every door deleted: the reader keeps
        // status New.
        service.Server.Doors.Clear();
        service.SaveServer();
        await service.Get<IPacsCacher>().ProcessCaching();

        Assert.Equal("New", Assert.Single(await db.GetAsync<AlrorixReader>("SELECT * FROM Reader")).Status);
    }
}
