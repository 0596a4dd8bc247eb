/*
 * Tests the PACS client's live listeners, historic queries and connection state. Each test puts
 * events into Harness.Server; Connected saves them, empties the database, subscribes the
 * SydetixDbClient to the client for both event kinds and validates the connection, so that
 * starting a listener pushes events through the subscriber into the AccessEvent or HardwareEvent
 * table. Harness arguments switch on sending denied events or choose the cardholder id field, and
 * a fetched agent configuration can set the hardware filter. Access events are stored
 * asynchronously, so StoredAccessEvents polls for them, while hardware events are read at once.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Export.Pacs.Ccure9000;
using Zenlerel.Alrorix.Workers.Processors;
using ZenlerelLib.CCure;
using ZenlerelLib.PublishSubscribe;

namespace Zenlerel.Alrorix.Tests;

/// <summary>The CCure client's live and historic events and its connection.</summary>
public class PacsEventTests
{
    /// <summary>
    /// BadgeId and PersonnelGuid are built from the id, so "a1" gives "b-a1" and "p-a1"; the door
    /// defaults to "door-1", and a CardNumber badge property is set only when cardNumber is given.
    /// </summary>
    private static AccessEvent Access(string id, bool granted, string door = "door-1", object cardNumber = null) => new()
    {
        EventUId = id, AccessGranted = granted, BadgeId = "b-" + id, DoorGuid = door, PersonnelGuid = "p-" + id,
        UtcTime = DateTime.UtcNow, Direction = AccessDirection.Exit,
        Badge = new Badge { Properties = cardNumber == null ? new() : new() { ["CardNumber"] = cardNumber } }
    };

    /// <summary>
    /// The notification names the device "Server Room", which the stored event shows as
    /// AdditionalDetails["Device"].
    /// </summary>
    private static StatusChangeEvent Status(string text) => new()
    {
        DeviceUId = "door-2", DeviceId = "2", EventText = text, Description = text, CommunicationStatus = CommunicationStatus.Online,
        Notification = new Notification { MessageObjects = { new MessageObject { ClassType = "Door", Name = "Server Room" } } }
    };

    /// <summary>Subscribes the database client to the PACS client as the start does.</summary>
    private static CCureClient Subscribed(Harness service)
    {
        var client = service.Get<CCureClient>();
        var dbClient = service.Get<SydetixDbClient>();
        // The database client is given the PACS client's name before any event can arrive.
        dbClient.SetSystemName(client.Name);
        // The database client implements both subscriber interfaces, and the casts choose which
        // one each Subscribe call registers.
        client.Subscribe((ISubscriber<AlrorixAccessEvent>)dbClient);
        client.Subscribe((ISubscriber<AlrorixHardwareEvent>)dbClient);
        return client;
    }

    /// <summary>Saves the server data, empties the database and connects the subscribed client.</summary>
    private static async Task<(IDataService, CCureClient)> Connected(Harness service)
    {
        // The server data is saved first so the client sees these events once it connects.
        service.SaveServer();
        var db = await service.EmptyDatabase();
        var client = Subscribed(service);
        // The connection is validated before any listener starts; the last test shows a listener
        // started without it.
        client.ValidateConnection();
        return (db, client);
    }

    private static async Task<List<AlrorixAccessEvent>> StoredAccessEvents(IDataService db, int count)
    {
        List<AlrorixAccessEvent> stored = null;
        // Polls until at least count rows exist, then waits 300 ms and reads again, so that late
        // rows which should not have been stored still show up in the assertions.
        await Harness.Until(() => (stored = db.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent ORDER BY EventId").Result).Count >= count);
        await Task.Delay(300);
        return await db.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent ORDER BY EventId");
    }

    [Fact]
    public async Task Granted_live_access_events_are_stored_and_denied_ones_are_not()
    {
        await using var service = new Harness();
        service.Server.AccessEvents.AddRange(new[] { Access("a1", true), Access("a2", false), Access("a3", true) });
        var (db, client) = await Connected(service);

        client.StartAccessEventListener();

        // Only a1 and a3 are granted; the wait after two rows would also catch a2 if it were
        // stored.
        var stored = await StoredAccessEvents(db, 2);
        Assert.Equal(new[] { "a1", "a3" }, stored.Select(e => e.EventId));
        // The Direction value is stored as its name, "Exit".
        Assert.Equal(("Ccure9000", "b-a1", "p-a1", "door-1", "Exit"), (stored[0].Type, stored[0].BadgeId, stored[0].CardholderUid, stored[0].DeviceUid, stored[0].Direction));
        // A newly stored event has not been sent, so SentTime is null.
        Assert.Null(stored[0].SentTime);
        Assert.True(client.IsAccessEventListenerOnline);
    }

    [Fact]
    public async Task Denied_access_events_are_stored_and_recovered_when_all_are_sent()
    {
        await using var service = new Harness("--SendAllAccessEvents=true");
        service.Server.AccessEvents.AddRange(new[] { Access("a1", true), Access("a2", false) });
        service.Server.HistoricAccessEvents.Add(new HistoricAccessEvent { GUID = "h-denied", AccessGranted = false, UtcTime = DateTime.UtcNow.AddHours(-1) });
        var (db, client) = await Connected(service);

        client.StartAccessEventListener();

        Assert.Equal(new[] { "a1", "a2" }, (await StoredAccessEvents(db, 2)).Select(e => e.EventId));
        // With SendAllAccessEvents on, a denied historic event is returned as well; a later test
        // shows one left out when the option is off.
        Assert.Equal("h-denied", Assert.Single(client.GetHistoricAccessEvents()).EventId);
    }

    [Fact]
    public async Task Starting_the_access_listener_again_listens_again()
    {
        await using var service = new Harness();
        service.Server.AccessEvents.Add(Access("a1", true));
        var (db, client) = await Connected(service);
        client.StartAccessEventListener();
        await StoredAccessEvents(db, 1);

        service.Server.AccessEvents.Add(Access("a2", true));
        service.SaveServer();
        // Starting the listener a second time picks up events saved after the first start.
        client.StartAccessEventListener();

        Assert.Equal(new[] { "a1", "a2" }, (await StoredAccessEvents(db, 2)).Select(e => e.EventId));
    }

    [Fact]
    public async Task A_badge_property_as_cardholder_id_drops_events_whose_badge_lacks_it_and_events_without_a_door_are_dropped()
    {
        // The cardholder id is read from the badge's CardNumber property.
        await using var service = new Harness("--CardholderIdField=Badge.CardNumber");
        // a1 has no CardNumber and a2 has no door, so only a3 is kept.
        service.Server.AccessEvents.AddRange(new[] { Access("a1", true), Access("a2", true, door: null, cardNumber: 2), Access("a3", true, cardNumber: 3) });
        var (db, client) = await Connected(service);

        client.StartAccessEventListener();

        Assert.Equal("a3", Assert.Single(await StoredAccessEvents(db, 1)).EventId);
    }

    [Fact]
    public async Task Live_hardware_events_are_stored_with_their_details()
    {
        await using var service = new Harness();
        service.Server.StatusChangeEvents.Add(Status("Door Held Open"));
        var (db, client) = await Connected(service);

        client.StartHardwareEventListener();

        // The table is read at once without polling, so the event must already be stored when
        // StartHardwareEventListener returns.
        var stored = Assert.Single(await db.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent"));
        Assert.Equal(("Ccure9000", "door-2", "2", "Door Held Open"), (stored.Type, stored.DeviceUid, stored.DeviceId, stored.EventText));
        // The communication status is stored as its name, "Online".
        Assert.Equal("Online", stored.AdditionalDetails["CommunicataionStatus"]);
        Assert.Equal("Server Room", stored.AdditionalDetails["Device"]);
        Assert.True(client.IsHardwareEventListenerOnline);
    }

    /// <summary>
    /// The patterns match the text "Door Held Open" case-sensitively, with * standing for any text
    /// at either end: "*Held*" matches but "*held*" does not, and a pattern without a trailing *
    /// must reach the end of the text, so "Door Held" fails. "Nothing" never matches, so one
    /// matching pattern in the list is enough.
    /// </summary>
    [Theory]
    [InlineData("*Held*", true)]
    [InlineData("*Open", true)]
    [InlineData("Door*", true)]
    [InlineData("Door Held Open", true)]
    [InlineData("*held*", false)]
    [InlineData("*Held", false)]
    [InlineData("Held*", false)]
    [InlineData("Door Held", false)]
    public async Task Hardware_event_filter_patterns_match_the_event_text(string pattern, bool stored)
    {
        await using var service = new Harness();
        service.Server.StatusChangeEvents.Add(Status("Door Held Open"));
        var (db, client) = await Connected(service);
        // The filter is set after connecting and before the listener starts.
        client.HardwareEventFilter = new List<string> { "Nothing", pattern };

        client.StartHardwareEventListener();

        Assert.Equal(stored ? 1 : 0, (await db.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent")).Count);
    }

    [Fact]
    public async Task The_fetched_agent_configuration_filters_the_live_hardware_events()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text1\",\"filterEvents\":[\"Door*\"]}");
        service.Server.StatusChangeEvents.AddRange(new[] { Status("Panel Comm Lost"), Status("Door Forced Open") });
        var (db, client) = await Connected(service);

        // Process applies filterEvents from the fetched configuration as the hardware filter, so
        // "Panel Comm Lost" is dropped before the listener starts.
        await service.Get<AlrorixConfigProcessor>().Process();
        client.StartHardwareEventListener();

        Assert.Equal("Door Forced Open", Assert.Single(await db.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent")).EventText);
    }

    [Fact]
    public async Task Historic_events_come_from_the_window_granted_access_and_state_changes_only()
    {
        await using var service = new Harness();
        var now = DateTime.UtcNow;
        service.Server.HistoricAccessEvents.AddRange(new[]
        {
            new HistoricAccessEvent { GUID = "h-old", AccessGranted = true, UtcTime = now.AddHours(-5) },
            new HistoricAccessEvent { GUID = "h-granted", AccessGranted = true, UtcTime = now.AddHours(-1), BadgeId = "b", DoorGuid = "door-1", Direction = AccessDirection.Entry },
            new HistoricAccessEvent { GUID = "h-denied", AccessGranted = false, UtcTime = now.AddHours(-1) },
            new HistoricAccessEvent { GUID = "h-recent", AccessGranted = true, UtcTime = now.AddMinutes(-5) },
        });
        service.Server.JournalEvents.AddRange(new[]
        {
            new JournalEvent { GUID = "j1", Description = "objectchangedstate", PrimaryObjectIdentity = "door-1", EventText = "Door Open", MessageUTC = now.AddHours(-1) },
            new JournalEvent { GUID = "j2", Description = "OperatorLogin", MessageUTC = now.AddHours(-1) },
        });
        service.SaveServer();
        var client = service.Get<CCureClient>();
        client.ValidateConnection();

        // h-denied is dropped as not granted; h-old, five hours back, is also left out although
        // startDate is a day back, so the day alone does not bound what is returned.
        var access = client.GetHistoricAccessEvents(startDate: now.AddDays(-1));
        Assert.Equal(new[] { "h-granted", "h-recent" }, access.Select(e => e.EventId));
        Assert.Equal(("b", "door-1", "Entry"), (access[0].BadgeId, access[0].DeviceUid, access[0].Direction));
        // With a max event time half an hour back, only h-recent, five minutes back, is newer.
        var since = client.GetHistoricAccessEvents(new List<AlrorixMaxEventTime> { new() { maxEventTime = now.AddMinutes(-30) } }, now.AddDays(-1));
        Assert.Equal("h-recent", Assert.Single(since).EventId);

        // Only the journal entry described as objectchangedstate becomes a hardware event; its
        // PrimaryObjectIdentity becomes DeviceUid.
        var hardware = Assert.Single(client.GetHistoricHardwareEvents());
        Assert.Equal(("j1", "door-1", "Door Open"), (hardware.EventId, hardware.DeviceUid, hardware.EventText));
    }

    [Fact]
    public async Task Connection_test_reports_the_state_and_a_lost_server()
    {
        await using var service = new Harness();
        var client = service.Get<CCureClient>();

        // The result is read through JObject so its properties can be read by name; no listener
        // has started yet, so the access listener reports offline.
        var online = JObject.FromObject(await client.TestConnection());
        Assert.True(online.Value<bool>("IsApiOnline"));
        Assert.False(online.Value<bool>("IsAccessEventListenerOnline"));

        // With the server data file deleted the server is lost: the test reports failure,
        // GetReaders returns an empty list and IsApiOnline turns false.
        File.Delete(service.DataFile);
        var lost = JObject.FromObject(await client.TestConnection());
        Assert.False(lost.Value<bool>("Success"));
        Assert.Empty(client.GetReaders());
        Assert.False(client.IsApiOnline);
    }

    [Fact]
    public async Task A_listener_that_fails_to_start_reconnects_and_then_delivers()
    {
        await using var service = new Harness();
        var db = await service.EmptyDatabase();
        service.Server.AccessEvents.Add(Access("a1", true));
        service.SaveServer();
        var client = Subscribed(service);

        client.StartAccessEventListener(); // not connected yet: the listener reports an error
        Assert.False(client.IsAccessEventListenerOnline);

        // Without any further call, the listener reconnects and the event still arrives, after
        // which both the listener and the API report online.
        Assert.Equal("a1", Assert.Single(await StoredAccessEvents(db, 1)).EventId);
        Assert.True(client.IsAccessEventListenerOnline);
        Assert.True(client.IsApiOnline);
    }
}
