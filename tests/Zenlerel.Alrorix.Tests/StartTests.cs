/*
 * Runs the whole service start the way Program does, against a seeded database, a configuration
 * file and server-side doors, personnel and events. It waits until every upload path has been
 * called and a heartbeat with no errors has arrived, then stops the service. It then checks the
 * endpoints that were reached, the badge value sent for the access event, the single stored
 * configuration row, and that every registered worker is stopped.
 */
using Xunit;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Workers;
using ZenlerelLib.CCure;
using ZenlerelLib.Workers;

namespace Zenlerel.Alrorix.Tests;

/// <summary>The start, as Program.Main runs it, against the stand-ins.</summary>
public class StartTests
{
    [Fact]
    public async Task The_service_starts_sends_everything_and_stops()
    {
        // One-second intervals for all four workers let their first ticks land well inside the
        // wait below.
        await using var service = new Harness("--HeartbeatWorker:IntervalInSeconds=1", "--QueueToSydetixWorker:IntervalInSeconds=1",
            "--ReaderWorker:IntervalInSeconds=1", "--AlrorixConfigWorker:IntervalInSeconds=1");
        await service.StartIpaas();
        var db = await service.EmptyDatabase();
        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text1\"}");
        service.Server.Doors.Add(new Door { GUID = "door-1", Name = "Front" });
        service.Server.Personnel.Add(new Personnel { GUID = "p1", LastModifiedTime = DateTime.UtcNow, Properties = { ["Text1"] = "E1" } });
        service.Server.AccessEvents.Add(new AccessEvent { EventUId = "a1", AccessGranted = true, DoorGuid = "door-1", PersonnelGuid = "p1", BadgeId = "4711", UtcTime = DateTime.UtcNow });
        service.Server.StatusChangeEvents.Add(new StatusChangeEvent { DeviceUId = "door-1", EventText = "Door Held Open" });
        service.SaveServer();

        await Program.StartAsync(service.Scope);
        string[] Paths() => service.Calls().Select(c => c.Path).Distinct().ToArray();
        // The five distinct paths are readers, ITSM, configuration, safety and heartbeat. Waiting
        // for an error-free heartbeat also means every worker reported itself running.
        await Harness.Until(() => Paths().Length == 5 && service.Calls().Any(c => c.Path.EndsWith("heartbeat") && c.Body.GetProperty("errors").GetArrayLength() == 0), 30);
        await Program.StopAsync(service.Scope);

        Assert.Contains("/ipaas/v1/ingestion/safety/readers", Paths());
        Assert.Contains("/ipaas/v1/ingestion/itsm", Paths());
        Assert.Contains("/v1/agent/configuration", Paths());
        var sent = service.Calls().First(c => c.Path == "/ipaas/v1/ingestion/safety").Body.GetProperty("events")[0];
        // "E1" is personnel p1's Text1 property, which the configuration file names as the badge
        // field. It replaces the raw badge 4711 carried by the access event.
        Assert.Equal("E1", sent.GetProperty("BadgeId").GetString());
        Assert.Single(await db.GetAsync<AlrorixConfig>("SELECT * FROM AlrorixConfig"));
        Assert.All(service.Get<IEnumerable<IWorker>>(), w => Assert.False(w.IsRunning()));
    }
}
