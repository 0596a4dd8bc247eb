using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using IpaasServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Workers;
using ZenlerelLib.CCure;

// Every test shares the one SQLite file beside the test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlerel.Alrorix.Tests;

/// <summary>
/// The service as Program joins it, over a CCure data file of the test's own and, when asked, the
/// iPaaS stand-in on a free loopback port.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public const string ApiKey = "test-key";

    private readonly List<string> _settings;
    private readonly string _folder = Directory.CreateTempSubdirectory("alrorix-").FullName;
    private IHost _host;
    private WebApplication _ipaas;

    public Harness(params string[] settings)
    {
        _settings = new List<string> { "--pacsConfig:DataFile=" + DataFile, "--CardholderIdField=Text1", "--CacheCardholders=true" };
        _settings.AddRange(settings);
        SaveServer();
    }

    public CCureServerData Server { get; } = new();
    public string DataFile => Path.Combine(_folder, "ccure.json");
    public string RecordFile => Path.Combine(_folder, "ipaas.jsonl");
    public string ConfigFile => Path.Combine(_folder, "agent-config.json");

    public ILifetimeScope Scope => (_host ??= Program.CreateHost(_settings.ToArray())).Services.GetAutofacRoot();

    public T Get<T>() => Scope.Resolve<T>();

    public void SaveServer() => File.WriteAllText(DataFile, JsonConvert.SerializeObject(Server));

    /// <summary>Creates the schema if needed and empties every table.</summary>
    public async Task<IDataService> EmptyDatabase()
    {
        var db = Get<IDataService>();
        await db.InitPacsDatabase();
        foreach (var table in new[] { "AlrorixConfig", "AccessEvent", "HardwareEvent", "Reader", "Cardholder", "AlrorixKeys" })
        {
            await db.ExecuteAsync("DELETE FROM " + table);
        }
        return db;
    }

    /// <summary>Starts the iPaaS stand-in with the given key (on a free port unless given) and points the settings at it.</summary>
    public async Task StartIpaas(string key = ApiKey, int port = 0)
    {
        _ipaas = IpaasStandIn.Build(new[] { "--urls", "http://127.0.0.1:" + port, "--ApiKey", ApiKey, "--RecordFile", RecordFile, "--ConfigFile", ConfigFile });
        await _ipaas.StartAsync();
        _settings.Add("--SydetixConfiguration:BaseUrl=" + _ipaas.Urls.First() + "/");
        _settings.Add("--SydetixConfiguration:ApiKey=" + key);
    }

    /// <summary>The calls the iPaaS stand-in recorded, in order.</summary>
    public List<(string Method, string Path, JsonElement Body)> Calls() =>
        !File.Exists(RecordFile)
            ? new()
            : File.ReadAllLines(RecordFile).Select(line => JsonDocument.Parse(line).RootElement).Select(r =>
            {
                var body = r.GetProperty("body").GetString();
                return (r.GetProperty("method").GetString(), r.GetProperty("path").GetString(),
                    string.IsNullOrEmpty(body) ? default : JsonDocument.Parse(body).RootElement);
            }).ToList();

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    public async ValueTask DisposeAsync()
    {
        _host?.Dispose();
        if (_ipaas != null)
        {
            await _ipaas.DisposeAsync();
        }
        Directory.Delete(_folder, true);
    }
}
