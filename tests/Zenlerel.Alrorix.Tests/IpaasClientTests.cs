/*
 * Drives IpaasRestApiClient against the HTTP server StartIpaas brings up; service.Calls() lists
 * the requests that server accepted with method, path and JSON body, and service.ConfigFile holds
 * the agent configuration it serves. The tests pin the verb and path of each send, reading
 * configuration and status, the retrying of sends made before any server answers, refusal of a
 * wrong key, routing through a configured proxy and the self-validation heartbeat.
 */
using Flurl.Http;
using Xunit;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Common.Models.IPaas;

namespace Zenlerel.Alrorix.Tests;

/// <summary>IpaasRestApiClient against the iPaaS stand-in.</summary>
public class IpaasClientTests
{
    [Fact]
    public async Task Each_call_reaches_its_path_with_the_key_and_its_body()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var client = service.Get<IpaasRestApiClient>();
        var reader = new AlrorixReader { DeviceUid = "d1", Description = "Front" };
        var hardwareEvent = new AlrorixHardwareEvent { EventId = "h1", AdditionalDetails = new() { ["Device"] = "Front" } };

        // Each send returns true on success; the order of these calls is the order of the recorded
        // requests checked below.
        Assert.True(await client.SendAccessEvents(new SafetyMessage { events = { new AlrorixAccessEvent { EventId = "a1", BadgeId = "E1" } } }));
        Assert.True(await client.SendSecurityEvent(new ItsmMessage { securityEvent = hardwareEvent }));
        Assert.True(await client.SendCloseSecurityEvent(new ItsmMessage { securityEvent = hardwareEvent }));
        Assert.True(await client.SendReaders(new ReaderMessage { readers = { reader } }));
        Assert.True(await client.DeleteReaders(new ReaderMessage { readers = { reader } }));
        // The false flag appears in the heartbeat body as targetConnectionIsHealthy.
        var status = new AgentStatus("RUNNING", false);
        // The second argument comes out as the error's name in errors[0].
        status.AddError("Worker Status", "X Not Running", "The X is not currently running.");
        Assert.True(await client.SendHeartbeat(status));

        var calls = service.Calls();
        // Deleting readers uses DELETE on readersmapping, not the readers path used to send them.
        Assert.Equal(new[]
        {
            ("POST", "/ipaas/v1/ingestion/safety"), ("POST", "/ipaas/v1/ingestion/itsm"), ("POST", "/ipaas/v1/ingestion/itsm/close"),
            ("POST", "/ipaas/v1/ingestion/safety/readers"), ("DELETE", "/ipaas/v1/ingestion/safety/readersmapping"), ("POST", "/ipaas/v1/agent/heartbeat")
        }, calls.Select(c => (c.Method, c.Path)));
        Assert.Equal("E1", calls[0].Body.GetProperty("events")[0].GetProperty("BadgeId").GetString());
        Assert.Equal("Front", calls[1].Body.GetProperty("securityEvent").GetProperty("AdditionalDetails").GetProperty("Device").GetString());
        // The DELETE request still carries the readers as a JSON body.
        Assert.Equal("d1", calls[4].Body.GetProperty("readers")[0].GetProperty("DeviceUid").GetString());
        Assert.False(calls[5].Body.GetProperty("targetConnectionIsHealthy").GetBoolean());
        Assert.Equal("X Not Running", calls[5].Body.GetProperty("errors")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Configuration_and_status_are_read_and_a_missing_configuration_is_null()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var client = service.Get<IpaasRestApiClient>();

        // No configuration file exists yet, and GetConfig gives null rather than throwing.
        Assert.Null(await client.GetConfig());

        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text2\",\"filterEvents\":[\"Door*\"],\"heart_beat_frequency\":30}");
        var config = await client.GetConfig();
        Assert.Equal(("Text2", "Door*", 30), (config.badge_id_field_name, Assert.Single(config.filterEvents), config.heart_beat_frequency));
        // excludeEvents is absent from the JSON and comes back as an empty list, not null.
        Assert.Empty(config.excludeEvents);
        Assert.Equal("OK", (await client.GetIpaasStatus()).status);
    }

    [Fact]
    public async Task Sends_that_found_no_iPaaS_are_sent_again_once_it_answers()
    {
        // Binding to port 0 lets the operating system choose a free port; stopping the listener at
        // once leaves that port with nothing answering on it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        await using var service = new Harness($"--SydetixConfiguration:BaseUrl=http://127.0.0.1:{port}/", "--SydetixConfiguration:ApiKey=" + Harness.ApiKey);

        var client = service.Get<IpaasRestApiClient>();
        // Both calls start while nothing listens and are awaited only after the server is up, so
        // each must keep retrying until it succeeds.
        var posting = client.SendHeartbeat(new AgentStatus("RUNNING", true));
        var deleting = client.DeleteReaders(new ReaderMessage { readers = { new AlrorixReader { DeviceUid = "d1" } } });
        // The delay lets the first attempts fail before the server starts.
        await Task.Delay(300);
        await service.StartIpaas(port: port);

        Assert.True(await posting);
        Assert.True(await deleting);
        // Order() sorts the methods because the two retried requests may arrive in either order;
        // exactly one of each was accepted.
        Assert.Equal(new[] { "DELETE", "POST" }, service.Calls().Select(c => c.Method).Order());
    }

    [Fact]
    public async Task A_wrong_key_is_refused()
    {
        await using var service = new Harness();
        // The server expects the key "wrong", so the client's configured key is refused.
        await service.StartIpaas(key: "wrong");
        // A configuration file exists, so the nulls below come from the refusal and not from a
        // missing file.
        File.WriteAllText(service.ConfigFile, "{}");
        var client = service.Get<IpaasRestApiClient>();

        // A refused send throws FlurlHttpException with status 401, while GetConfig and
        // GetIpaasStatus give null; Calls stays empty because refused requests are not recorded.
        var refused = await Assert.ThrowsAsync<FlurlHttpException>(() => client.SendHeartbeat(new AgentStatus("RUNNING", true)));
        Assert.Equal(401, refused.StatusCode);
        Assert.Null(await client.GetConfig());
        Assert.Null(await client.GetIpaasStatus());
        Assert.Empty(service.Calls());
    }

    [Fact]
    public async Task Calls_go_through_the_configured_proxy()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        var ipaas = service.Get<Microsoft.Extensions.Configuration.IConfiguration>()["SydetixConfiguration:BaseUrl"];
        // The .invalid domain never resolves, so the heartbeat can only arrive if it goes through
        // the proxy, which is the first Harness's server.
        await using var proxied = new Harness("--SydetixConfiguration:BaseUrl=http://ipaas.invalid/", "--SydetixConfiguration:ProxyUrl=" + ipaas,
            "--SydetixConfiguration:ApiKey=" + Harness.ApiKey, "--SydetixConfiguration:ProxyUsername=user", "--SydetixConfiguration:ProxyPassword=secret");

        Assert.True(await proxied.Get<IpaasRestApiClient>().SendHeartbeat(new AgentStatus("RUNNING", true)));

        Assert.Equal("/ipaas/v1/agent/heartbeat", Assert.Single(service.Calls()).Path);
    }

    [Fact]
    public async Task Self_validation_sends_a_test_heartbeat()
    {
        await using var service = new Harness();
        await service.StartIpaas();
        File.WriteAllText(service.ConfigFile, "{\"badge_id_field_name\":\"Text1\"}");

        await service.Get<IpaasRestApiClient>().SelfValidation();

        var calls = service.Calls();
        // SelfValidation fetches the configuration first, on a path without the /ipaas prefix,
        // then sends the heartbeat.
        Assert.Equal(new[] { "/v1/agent/configuration", "/ipaas/v1/agent/heartbeat" }, calls.Select(c => c.Path));
        Assert.Equal("Not an error. Running validation", calls[1].Body.GetProperty("errors")[0].GetProperty("message").GetString());
    }
}
