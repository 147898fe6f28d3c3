/*
 * Tests the panel's Redis log source against a live Redis server named in an environment variable,
 * with each instance writing under a fresh key prefix so tests never read each other's data. The
 * constructor connects, and the prefix is used both for the keys the tests seed and for the
 * panel's RedisKeyPrefix setting through StartAsync. Dispose deletes every key under that prefix.
 * Tests seed an apps set, per-app streams and an instances hash, then start a signed-in PanelHost
 * and check /api/context, /api/logs and /api/stream. The last test points Redis at a closed port
 * to show the panel falling back to its file source.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Jalnotia.Core.Logging.Panel.Tests;

/// <summary>
/// Against the real redis-server that .ci/run starts and names in JALNOTIA_TEST_REDIS, each test
/// under a key prefix of its own, writing the layout RedisLogSource documents.
/// </summary>
public sealed class RedisSourceTests : IDisposable
{
    private readonly string _address;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and xUnit builds a new instance for each
    /// test, so every test gets its own prefix.
    /// </summary>
    private readonly string _prefix = "paneltest-" + Guid.NewGuid().ToString("N");
    private readonly ConnectionMultiplexer _redis;
    private readonly IDatabase _db;

    public RedisSourceTests()
    {
        // A missing variable fails the test in its constructor rather than skipping it.
        _address = Environment.GetEnvironmentVariable("JALNOTIA_TEST_REDIS")
            ?? throw new InvalidOperationException("JALNOTIA_TEST_REDIS must name the test Redis server (host:port); .ci/run starts one");
        _redis = ConnectionMultiplexer.Connect(_address);
        _db = _redis.GetDatabase();
    }

    /// <summary>
    /// Both settings point the panel at the same server and prefix that the test writes under.
    /// </summary>
    private Task<PanelHost> StartAsync() => PanelHost.StartSignedInAsync(PanelHost.Settings(
        ("PEACHLOGS_REDIS_CONNECTION", _address), ("JalnotiaLogs:RedisKeyPrefix", _prefix)));

    /// <summary>
    /// The app name goes into a set, so repeated calls add it once. The event is appended under the
    /// field "event", and the stream id Redis assigns is returned so tests can match it against the
    /// record's id.
    /// </summary>
    private async Task<RedisValue> AddAsync(string app, string time, LogLevel level, string message)
    {
        await _db.SetAddAsync(_prefix + ":apps", app);
        return await _db.StreamAddAsync(_prefix + ":" + app, "event", FileSourceTests.Event(time, app, level, message));
    }

    [Fact]
    public async Task ContextTellsAliveFromDownInstancesAndListsTheirEnvironments()
    {
        // Names that differ only in case are one app.
        await _db.SetAddAsync(_prefix + ":apps", new RedisValue[] { "worker", "WORKER" });
        // Values are "ticks|environment". The assertions expect the current web-1 to be alive, and
        // both web-2 (five minutes old) and web-3 (unparsable) to be down.
        await _db.HashSetAsync(_prefix + ":instances", new HashEntry[]
        {
            new("web|web-1", $"{DateTime.UtcNow.Ticks}|prod"),
            new("web|web-2", $"{DateTime.UtcNow.AddMinutes(-5).Ticks}|staging"),
            new("web|web-3", "not a time"),
        });
        await using var host = await StartAsync();

        var context = await host.GetJsonAsync("/api/context");

        Assert.Equal("redis", context.GetProperty("currentSource").GetString());
        var apps = context.GetProperty("apps").EnumerateArray().ToDictionary(a => a.GetProperty("name").GetString()!);
        // Lower-casing the keys keeps the assertion from depending on which spelling of worker the
        // panel reports.
        Assert.Equal(new[] { "web", "worker" }, apps.Keys.Select(k => k.ToLowerInvariant()));
        var alive = apps["web"].GetProperty("instances").EnumerateArray()
            .ToDictionary(i => i.GetProperty("name").GetString()!, i => i.GetProperty("alive").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["web-1"] = true, ["web-2"] = false, ["web-3"] = false }, alive);
        Assert.Equal(new[] { "prod", "staging" }, context.GetProperty("environments").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task LogsMergeTheAppsNewestFirstAndHonourTheFilters()
    {
        await AddAsync("web", "2026-12-13T10:00:00Z", LogLevel.Information, "web a");
        await AddAsync("worker", "2026-12-13T10:01:00Z", LogLevel.Warning, "worker b");
        var newestId = await AddAsync("web", "2026-12-13T10:02:00Z", LogLevel.Error, "web c");
        // This entry holds no event JSON, and the expected results show it is left out rather than
        // failing the request.
        await _db.StreamAddAsync(_prefix + ":web", "event", "not an event");
        await using var host = await StartAsync();

        Assert.Equal(new[] { "web c", "worker b", "web a" }, await host.MessagesAsync("/api/logs"));
        Assert.Equal(new[] { "worker b" }, await host.MessagesAsync("/api/logs?app=worker"));
        // Warning keeps Warning and above: the Error "web c" and the Warning "worker b", newest
        // first.
        Assert.Equal(new[] { "web c", "worker b" }, await host.MessagesAsync("/api/logs?level=Warning"));
        Assert.Equal(new[] { "web c" }, await host.MessagesAsync("/api/logs?limit=1"));

        // Each record carries its stream id.
        var newest = (await host.GetJsonAsync("/api/logs")).GetProperty("events")[0];
        Assert.Equal(newestId.ToString(), newest.GetProperty("id").GetString());
    }

    [Fact]
    public async Task StreamDeliversAnEntryAddedAfterItOpenedAndNotAgainAfterAResume()
    {
        await AddAsync("web", "2026-12-13T10:00:00Z", LogLevel.Information, "old");
        await using var host = await StartAsync();

        // The returned id is the SSE id of "live", which is used to resume below.
        var (id, first) = await host.NextLiveEventAsync("", () => AddAsync("web", "2026-12-13T11:00:00Z", LogLevel.Information, "live"));
        Assert.Equal("live", first.GetProperty("message").GetString());

        // This entry is added while no stream is open. Resuming with Last-Event-ID must deliver it
        // and not repeat "live", and the write callback adds nothing.
        await AddAsync("web", "2026-12-13T11:00:01Z", LogLevel.Information, "while away");
        var (_, resumed) = await host.NextLiveEventAsync("", () => Task.CompletedTask, id);
        Assert.Equal("while away", resumed.GetProperty("message").GetString());
    }

    [Fact]
    public async Task APanelWhoseRedisIsClosedStartsAndFallsBackToTheNextSource()
    {
        // A port that was just free on loopback: nothing listens there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port. Stopping the listener releases it, so connections
        // there are refused.
        listener.Start();
        var closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var directory = Directory.CreateTempSubdirectory("panel-fallback-").FullName;
        File.WriteAllLines(Path.Combine(directory, "api-20261213.ndjson"),
            new[] { FileSourceTests.Event("2026-12-13T10:00:00Z", "api", LogLevel.Information, "from a file") });
        try
        {
            await using var host = await PanelHost.StartSignedInAsync(PanelHost.Settings(
                ("PEACHLOGS_REDIS_CONNECTION", $"127.0.0.1:{closed}"), ("PEACHLOGS_FILE_DIRECTORY", directory)));

            var context = await host.GetJsonAsync("/api/context");
            // Redis stays listed even though it cannot be reached, but the current source becomes
            // the file source.
            Assert.Equal(new[] { "redis", "file" }, context.GetProperty("sources").EnumerateArray().Select(s => s.GetString()));
            Assert.Equal("file", context.GetProperty("currentSource").GetString());
            Assert.Equal(new[] { "from a file" }, await host.MessagesAsync("/api/logs"));
        }
        finally
        {
            // The directory is removed even when an assertion fails. The host is already disposed
            // by then, because its await using scope ends inside the try.
            Directory.Delete(directory, recursive: true);
        }
    }

    public void Dispose()
    {
        // Keys are matched only on the first endpoint, which covers the single test server.
        var server = _redis.GetServer(_redis.GetEndPoints()[0]);
        foreach (var key in server.Keys(pattern: _prefix + ":*"))
            _db.KeyDelete(key);
        _redis.Dispose();
    }
}
