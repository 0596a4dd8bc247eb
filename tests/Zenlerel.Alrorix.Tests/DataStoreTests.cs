/*
 * Checks the SQLite data service the Harness builds. The first test reads the schema EmptyDatabase
 * leaves, then runs insert, update, query, execute and delete on one Reader row; the second stores
 * a hardware event and reads back its AdditionalDetails.
 */
using Xunit;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models.Database;

namespace Zenlerel.Alrorix.Tests;

/// <summary>The SQLite store.</summary>
public class DataStoreTests
{
    [Fact]
    public async Task Sqlite_store_creates_the_schema_and_inserts_queries_updates_and_deletes()
    {
        await using var service = new Harness();
        await service.EmptyDatabase();
        // The cast only succeeds if the data service also implements IDataCommand<object>; it is
        // used here for QueryAsync, InsertAsync, UpdateAsync and DeleteAsync.
        var store = (IDataCommand<object>)service.Get<IDataService>();

        // sqlite_sequence is SQLite's own table of AUTOINCREMENT counters, so it is excluded and
        // only the application tables are compared, in name order.
        var tables = await store.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence' ORDER BY 1");
        Assert.Equal(new[] { "AccessEvent", "AlrorixConfig", "AlrorixKeys", "Cardholder", "HardwareEvent", "Reader" }, tables);

        var reader = new AlrorixReader { DeviceUid = "d1", ReaderId = "", Description = "Front", Status = "New", LastImportTime = DateTime.UtcNow };
        // InsertAsync returns the new key and also writes it into reader.ID, which UpdateAsync and
        // DeleteAsync then use to find the row.
        var id = await store.InsertAsync(reader);
        Assert.Equal(id, reader.ID);

        reader.Description = "Front door";
        Assert.True(await store.UpdateAsync(reader));
        var stored = Assert.Single(await store.GetAsync<AlrorixReader>("SELECT * FROM Reader WHERE ID = @id", new { id }));
        Assert.Equal("Front door", stored.Description);
        Assert.Null(stored.SentTime);

        // ExecuteAsync returns the number of rows changed: the single Reader row gives 1.
        Assert.Equal(1, await store.ExecuteAsync("UPDATE Reader SET sentTime = @now", new { now = DateTime.UtcNow }));
        Assert.NotNull(Assert.Single(await store.QueryAsync<AlrorixReader>("SELECT * FROM Reader")).SentTime);

        Assert.True(await store.DeleteAsync(reader));
        // The row is already gone, so the second delete reports false.
        Assert.False(await store.DeleteAsync(reader));
        Assert.Empty(await store.QueryAsync<AlrorixReader>("SELECT * FROM Reader"));
    }

    [Fact]
    public async Task Hardware_event_details_round_trip_through_the_details_column()
    {
        await using var service = new Harness();
        var store = await service.EmptyDatabase();
        var hardwareEvent = new AlrorixHardwareEvent
        {
            Type = "t", EventId = "e", DeviceUid = "d", PanelId = "", EventText = "Door Forced",
            AdditionalDetails = new() { ["Description"] = "Door Forced", ["TroubleCode"] = -1 }
        };

        await store.InsertAsync(hardwareEvent);

        var stored = Assert.Single(await store.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent"));
        Assert.Equal("Door Forced", stored.AdditionalDetails["Description"]);
        // The stored -1 comes back as a long, not the int that was written, so code reading
        // AdditionalDetails must not assume the written type.
        Assert.Equal(-1L, stored.AdditionalDetails["TroubleCode"]);
    }
}
