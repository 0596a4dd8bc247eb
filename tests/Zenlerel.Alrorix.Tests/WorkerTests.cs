/*
 * Exercises the processors and workers resolved from the service scope, against an emptied
 * database and a recording iPaaS endpoint. The queue and reader processors are checked for what
 * they send and what they mark as sent. The heartbeat is checked for how it reflects the PACS
 * listeners and the other workers, and the config processor for storage and cardholder clearing.
 * The worker base classes are checked for on/off switching, runs after a stop, a missing interval
 * and nightly scheduling.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Export.Pacs.Ccure9000;
using Zenlerel.Alrorix.Workers;
using Zenlerel.Alrorix.Workers.Base;
using Zenlerel.Alrorix.Workers.Processors;
using ZenlerelLib.CCure;

namespace Zenlerel.Alrorix.Tests;

/// <summary>The processors and workers as Program registers them.</summary>
public class WorkerTests
{
    /// <summary>
    /// Builds a queued access event whose BadgeId is the raw value "raw". The queue processor is
    /// expected to send the cached cardholder id in its place.
    /// </summary>
    private static AlrorixAccessEvent Access(string id, string cardholder) => new()
    {
        Type = "Ccure9000", EventId = id, BadgeId = "raw", CardholderUid = cardholder, DeviceUid = "door-1", Direction = "Entry",
        ArrivalTime = DateTime.UtcNow, ReceivedTime = DateTime.UtcNow
    };

    private static AlrorixHardwareEvent Hardware(string id) => new()
    {
        Type = "Ccure9000", EventId = id, DeviceUid = "door-1", PanelId = "", EventText = "Door Forced", AdditionalDetails = new()
    };

    /// <summary>
    /// Seeds one cached cardholder mapping (p1 to E1), an access event for p9, which has no
    /// mapping, one access event for p1, and two hardware events. None of them has a sent time yet.
    /// </summary>
    private static async Task Queue(IDataService db)
    {
        await db.InsertAsync(new AlrorixCardholder { InternalCardholderId = "p1", AlrorixCardholderId = "E1", LastModifiedTime = DateTime.UtcNow });
        await db.InsertAsync(Access("a-unknown", "p9"));
        await db.InsertAsync(Access("a1", "p1"));
        await db.InsertAsync(Hardware("h1"));
        await db.InsertAsync(Hardware("h2"));
    }

    [Fact]
    public async Task Queue_processor_sends_the_queued_events_and_marks_them_sent()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var db = await service.EmptyDatabase();
        await Queue(db);

        await service.Get<QueueToSydetixProcessor>().Process();

        var calls = service.Calls();
        // All sendable access events go in one batched safety call, followed by one ITSM call per
        // hardware event, in queue order.
        Assert.Equal(new[] { "/ipaas/v1/ingestion/safety", "/ipaas/v1/ingestion/itsm", "/ipaas/v1/ingestion/itsm" }, calls.Select(c => c.Path));
        // Only a1 goes out, because p9 has no cached cardholder. Even so, the check below finds no
        // access event left with sentTime null.
        var sent = Assert.Single(calls[0].Body.GetProperty("events").EnumerateArray());
        Assert.Equal(("a1", "E1"), (sent.GetProperty("EventId").GetString(), sent.GetProperty("BadgeId").GetString()));
        Assert.Equal(new[] { "h1", "h2" }, calls.Skip(1).Select(c => c.Body.GetProperty("securityEvent").GetProperty("EventId").GetString()));
        Assert.Empty(await db.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent WHERE sentTime IS NULL"));
        Assert.Empty(await db.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent WHERE sentTime IS NULL"));

        // A second pass finds nothing queued, so the recorded call count stays at three.
        await service.Get<QueueToSydetixProcessor>().Process();
        Assert.Equal(3, service.Calls().Count);
    }

    [Fact]
    public async Task Queued_events_stay_unsent_when_the_iPaaS_refuses_them()
    {
        await using var service = new Harness();
        await service.StartIpaas(key: "wrong");
        var db = await service.EmptyDatabase();
        await Queue(db);

        await service.Get<QueueToSydetixProcessor>().Process();

        // After refused calls, both access events and both hardware events still have sentTime
        // null and remain queued.
        Assert.Equal(2, (await db.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent WHERE sentTime IS NULL")).Count);
        Assert.Equal(2, (await db.GetAsync<AlrorixHardwareEvent>("SELECT * FROM HardwareEvent WHERE sentTime IS NULL")).Count);
    }

    [Fact]
    public async Task Reader_processor_sends_new_readers_and_deletes_removed_ones()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var db = await service.EmptyDatabase();
        service.Server.Doors.AddRange(new[] { new Door { GUID = "d1", Name = "Front" }, new Door { GUID = "d2", Name = "Back" } });
        service.SaveServer();

        // The first pass posts both doors as readers.
        await service.Get<ReaderProcessor>().Process();
        // Removing d2 makes the next pass send a mapping delete that lists only d2.
        service.Server.Doors.RemoveAt(1);
        service.SaveServer();
        await service.Get<ReaderProcessor>().Process();
        // A third pass over unchanged doors sends nothing, so exactly two calls are recorded.
        await service.Get<ReaderProcessor>().Process();

        var calls = service.Calls();
        Assert.Equal(new[] { ("POST", "/ipaas/v1/ingestion/safety/readers"), ("DELETE", "/ipaas/v1/ingestion/safety/readersmapping") }, calls.Select(c => (c.Method, c.Path)));
        Assert.Equal(new[] { "d1", "d2" }, calls[0].Body.GetProperty("readers").EnumerateArray().Select(r => r.GetProperty("DeviceUid").GetString()));
        Assert.Equal("d2", Assert.Single(calls[1].Body.GetProperty("readers").EnumerateArray()).GetProperty("DeviceUid").GetString());
        // Every stored reader, including ones no longer present, ends up with a sent time.
        Assert.Empty(await db.GetAsync<AlrorixReader>("SELECT * FROM Reader WHERE sentTime IS NULL"));
    }

    [Fact]
    public async Task Heartbeat_is_healthy_only_while_the_PACS_and_every_other_worker_run()
    {
        // Six-hundred-second intervals keep the other workers from ticking during the test. They
        // only need to report themselves as running.
        await using var service = new Harness("--QueueToSydetixWorker:WorkerOn=true", "--ReaderWorker:WorkerOn=true", "--AlrorixConfigWorker:WorkerOn=true",
            "--QueueToSydetixWorker:IntervalInSeconds=600", "--ReaderWorker:IntervalInSeconds=600", "--AlrorixConfigWorker:IntervalInSeconds=600");
        await service.StartIpaas();
        await service.EmptyDatabase();
        var client = service.Get<CCureClient>();
        // The connection check and both event listeners must be up for the heartbeat to report the
        // target as healthy.
        client.ValidateConnection();
        client.StartAccessEventListener();
        client.StartHardwareEventListener();
        await service.Get<QueueToSydetixIntervalWorker>().StartWorker();
        await service.Get<ReaderIntervalWorker>().StartWorker();
        await service.Get<AlrorixConfigWorker>().StartWorker();

        await service.Get<HeartbeatProcesor>().Process();
        // Stopping one worker before the second heartbeat makes that heartbeat unhealthy.
        await service.Get<ReaderIntervalWorker>().StopWorker();
        await service.Get<HeartbeatProcesor>().Process();

        var heartbeats = service.Calls().Where(c => c.Path == "/ipaas/v1/agent/heartbeat").Select(c => c.Body).ToList();
        Assert.True(heartbeats[0].GetProperty("targetConnectionIsHealthy").GetBoolean());
        Assert.Equal(0, heartbeats[0].GetProperty("errors").GetArrayLength());
        Assert.False(heartbeats[1].GetProperty("targetConnectionIsHealthy").GetBoolean());
        // The error list names the stopped worker first, followed by a "General" entry.
        Assert.Equal(new[] { "ReaderIntervalWorker Not Running", "General" },
            heartbeats[1].GetProperty("errors").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Config_worker_stores_the_fetched_configuration_and_a_changed_badge_field_clears_the_cardholders()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var db = await service.EmptyDatabase();
        await db.InsertAsync(new AlrorixCardholder { InternalCardholderId = "p1", AlrorixCardholderId = "E1", LastModifiedTime = DateTime.UtcNow });
        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text1\",\"submit_frequency\":10}");

        await service.Get<AlrorixConfigProcessor>().Process();
        // With no configuration stored yet, the first run stores Text1 and keeps the cached
        // cardholder.
        Assert.Single(await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder"));
        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text9\",\"submit_frequency\":20}");
        // Changing the badge field from Text1 to Text9 clears the cardholder cache and stores the
        // new submit frequency of 20.
        await service.Get<AlrorixConfigProcessor>().Process();

        Assert.Empty(await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder"));
        // A single row of type agentConfig means a later run replaces the stored configuration
        // rather than adding another row.
        Assert.Equal("agentConfig", Assert.Single(await db.GetAsync<AlrorixConfig>("SELECT * FROM AlrorixConfig")).type);
        var stored = await service.Get<Zenlerel.Alrorix.Common.Integrations.SydetixDbClient>().GetConfig();
        Assert.Equal(("Text9", 20), (stored.badge_id_field_name, stored.submit_frequency));

        // The same badge field again keeps the cardholders cached since.
        await db.InsertAsync(new AlrorixCardholder { InternalCardholderId = "p1", AlrorixCardholderId = "E1", LastModifiedTime = DateTime.UtcNow });
        // The file still names Text9, the same as the stored field, so the newly inserted
        // cardholder survives.
        await service.Get<AlrorixConfigProcessor>().Process();
        Assert.Single(await db.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder"));

        // A configuration that can't be stored fails the run.
        await db.ExecuteAsync("ALTER TABLE AlrorixConfig RENAME TO AlrorixConfigAway");
        // Renaming the table makes storing fail with a SQLite error. The finally block renames it
        // back even if the assertion fails.
        try
        {
            await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => service.Get<AlrorixConfigProcessor>().Process());
        }
        finally
        {
            await db.ExecuteAsync("ALTER TABLE AlrorixConfigAway RENAME TO AlrorixConfig");
        }
    }

    [Fact]
    public async Task Workers_start_only_when_on_run_on_their_interval_and_follow_a_changed_setting()
    {
        // With WorkerOn set to false, StartWorker has to leave the worker stopped even though an
        // interval is set.
        await using var service = new Harness("--HeartbeatWorker:WorkerOn=false", "--HeartbeatWorker:IntervalInSeconds=1");
        await service.StartIpaas();
        var worker = service.Get<HeartbeatIntervalWorker>();
        int Heartbeats() => service.Calls().Count(c => c.Path == "/ipaas/v1/agent/heartbeat");

        await worker.StartWorker();
        Assert.False(worker.IsRunning());

        // Writing the setting into IConfiguration and calling ConfigChanged starts the worker
        // without recreating it.
        service.Get<IConfiguration>()["HeartbeatWorker:WorkerOn"] = "true";
        await worker.ConfigChanged();
        Assert.True(worker.IsRunning());
        // At least two heartbeats show the one-second interval repeating, not just a single first
        // run.
        await Harness.Until(() => Heartbeats() >= 2, 10);

        service.Get<IConfiguration>()["HeartbeatWorker:WorkerOn"] = "false";
        await worker.ConfigChanged();
        Assert.False(worker.IsRunning());
        // After switching off, waiting longer than one interval shows that no heartbeat tick is
        // still pending.
        var sent = Heartbeats();
        await Task.Delay(1500);
        Assert.Equal(sent, Heartbeats());
    }

    [Fact]
    public async Task A_run_that_ends_after_the_worker_stopped_schedules_no_other()
    {
        await using var service = new Harness("--HeartbeatWorker:WorkerOn=true", "--HeartbeatWorker:IntervalInSeconds=1");
        await service.StartIpaas();
        var worker = service.Get<HeartbeatIntervalWorker>();
        await worker.StartWorker();
        await worker.StopWorker();

        // A run started after StopWorker must not schedule another one, so the call count stays
        // fixed across the next interval.
        await worker.RunAsync();

        var sent = service.Calls().Count;
        await Task.Delay(1500);
        Assert.Equal(sent, service.Calls().Count);
    }

    [Fact]
    public async Task A_run_without_an_interval_ends_and_frees_the_next_run()
    {
        // An empty interval value leaves the worker with no interval to reschedule on.
        await using var service = new Harness("--HeartbeatWorker:WorkerOn=true", "--HeartbeatWorker:IntervalInSeconds=");
        await service.StartIpaas();
        var worker = service.Get<HeartbeatIntervalWorker>();
        await worker.StartWorker();

        // Two direct runs in a row must both go through, so the first run has to release whatever
        // blocks an overlapping run.
        await worker.RunAsync();
        await worker.RunAsync();

        // The count uses "at least" because StartWorker may already have sent a heartbeat of its
        // own.
        Assert.True(service.Calls().Count >= 2);
        await worker.StopWorker();
    }

    /// <summary>
    /// A subclass that exposes NightlyWorkerBase scheduling, with a configuration that is always on
    /// and a RunTime set by the test.
    /// </summary>
    private class NightlyWorker : NightlyWorkerBase<HeartbeatProcesor>
    {
        public NightlyWorker(IConfigHandler<RootConfig> configHandler, ILifetimeScope scope)
            : base(NullLogger<NightlyWorkerBase<HeartbeatProcesor>>.Instance, configHandler, scope)
        {
        }

        public DateTime RunTime { get; set; }

        protected override WorkerConfig GetFromConfig(RootConfig config) => new() { WorkerOn = true, RunTime = RunTime };

        public double NextStart()
        {
            // Rebuilds _workerConfig from the current RunTime so that GetNextStartTime uses the
            // value the test just set.
            _workerConfig = GetFromConfig(_config);
            return GetNextStartTime();
        }
    }

    [Fact]
    public async Task Nightly_worker_runs_next_at_its_time_of_day()
    {
        await using var service = new Harness();
        var worker = new NightlyWorker(service.Get<IConfigHandler<RootConfig>>(), service.Scope);

        // Two hours ahead gives about 7,200,000 ms. Two hours past rolls over to the next day,
        // about 79,200,000 ms (22 hours). The 5-second margin allows for time passing while the
        // test runs.
        worker.RunTime = DateTime.Now.AddHours(2);
        Assert.InRange(worker.NextStart(), TimeSpan.FromHours(2).TotalMilliseconds - 5000, TimeSpan.FromHours(2).TotalMilliseconds);
        worker.RunTime = DateTime.Now.AddHours(-2);
        Assert.InRange(worker.NextStart(), TimeSpan.FromHours(22).TotalMilliseconds - 5000, TimeSpan.FromHours(22).TotalMilliseconds);
    }
}
