/*
 * Gives the panel a file source: a temporary directory with NDJSON files for two apps, named the
 * way FileLogSink names its files, read through PEACHLOGS_FILE_DIRECTORY. One file holds a line
 * that is not an event. Each test starts a signed-in host on that directory and checks search,
 * trace, download and the live stream through the HTTP API. Lines appended during a test are what
 * the stream is expected to deliver. Dispose removes the directory with everything written into
 * it.
 */
using System.Net;
using Jalnotia.Core.Logging.Sinks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging.Panel.Tests;

public sealed class FileSourceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory with the same
    /// three files.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("panel-files-").FullName;

    public FileSourceTests()
    {
        Write("api-20261212.ndjson", Event("2026-12-12T10:00:00Z", "api", LogLevel.Information, "api started", trace: "t1"));
        // The second file has two events with a line between them that is not an event, which
        // checks that one bad line does not hide the events after it.
        Write("api-20261213.ndjson",
            Event("2026-12-13T10:05:00Z", "api", LogLevel.Error, "api failed", trace: "t1", exception: "System.Exception: boom"),
            "not an event",
            Event("2026-12-13T10:06:00Z", "api", LogLevel.Debug, "api debug"));
        Write("worker-20261211.ndjson", Event("2026-12-11T09:00:00Z", "worker", LogLevel.Warning, "worker slow", correlation: "c1"));
    }

    /// <summary>
    /// Builds one NDJSON line with the shared serializer, with the instance and environment derived
    /// from the app name, so each line matches what a sink would write.
    /// </summary>
    internal static string Event(string time, string app, LogLevel level, string message,
        string? trace = null, string? exception = null, string? correlation = null)
        => JalnotiaLogSerializer.Serialize(new JalnotiaLogEvent
        {
            TimestampUtc = DateTime.Parse(time).ToUniversalTime(),
            App = app,
            Instance = app + "-1",
            Environment = "prod",
            Category = "Tests",
            Level = level,
            Message = message,
            TraceId = trace,
            Exception = exception,
            CorrelationId = correlation,
        });

    /// <summary>
    /// AppendAllLines creates a missing file and otherwise extends the existing one, the way a
    /// running sink adds to its file.
    /// </summary>
    private void Write(string file, params string[] lines)
        => File.AppendAllLines(Path.Combine(_directory, file), lines);

    private Task<PanelHost> StartAsync()
        => PanelHost.StartSignedInAsync(PanelHost.Settings(("PEACHLOGS_FILE_DIRECTORY", _directory)));

    [Fact]
    public async Task ContextListsTheAppsNamedByTheFiles()
    {
        await using var host = await StartAsync();

        var context = await host.GetJsonAsync("/api/context");

        Assert.Equal("file", context.GetProperty("currentSource").GetString());
        Assert.Equal(new[] { "api", "worker" }, context.GetProperty("apps").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task LogsAreFilteredAndUnreadableLinesSkipped()
    {
        await using var host = await StartAsync();

        // "ten" is not a number, so no time window applies and all three api events come back
        // newest first: 10:06 on the 13th, 10:05, then the 12th.
        Assert.Equal(new[] { "api debug", "api failed", "api started" }, await host.MessagesAsync("/api/logs?app=api&minutes=ten"));
        // The level is a minimum and is read regardless of case, so Warning and Error pass while
        // Debug and Information do not; the result is sorted before comparing, so it does not
        // depend on the order events are read across files.
        Assert.Equal(new[] { "api failed", "worker slow" }, (await host.MessagesAsync("/api/logs?level=warning")).Order());
        // "boom" appears only in the exception text, and matching ignores case.
        Assert.Equal(new[] { "api failed" }, await host.MessagesAsync("/api/logs?q=BOOM"));
        Assert.Equal(new[] { "worker slow" }, await host.MessagesAsync("/api/logs?correlation=c1"));
        // The upper bound equals the failure's timestamp and includes it, while 10:06 falls
        // outside the range.
        Assert.Equal(new[] { "api failed" }, await host.MessagesAsync("/api/logs?from=2026-12-13T10:00:00&to=2026-12-13T10:05:00"));

        // Three api events match, so a limit of 2 keeps the two newest and sets truncated.
        var page = await host.GetJsonAsync("/api/logs?app=api&limit=2");
        Assert.Equal(2, page.GetProperty("count").GetInt32());
        Assert.True(page.GetProperty("truncated").GetBoolean());
        // The second of the kept events, newest first, is the 10:05 failure, with its level
        // written as a name.
        Assert.Equal("Error", page.GetProperty("events")[1].GetProperty("level").GetString());
    }

    [Fact]
    public async Task TraceGathersItsRecordsOldestFirst()
    {
        await using var host = await StartAsync();

        // Trace t1 spans two days' files, and its records are merged oldest first.
        Assert.Equal(new[] { "api started", "api failed" }, await host.MessagesAsync("/api/trace/t1"));
    }

    [Fact]
    public async Task DownloadIsAnNdjsonAttachmentOldestFirst()
    {
        await using var host = await StartAsync();

        // A minimum level of Information leaves out the Debug line.
        using var response = await host.Client.GetAsync("/logs/api/download?app=api&level=Information");

        Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("attachment; filename=\"peachlogs-", response.Content.Headers.ContentDisposition?.ToString());
        var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "api started", "api failed" }, lines.Select(l => JalnotiaLogSerializer.Deserialize(l)!.Message));
        // Each downloaded line is in the shared serialized form, with the level written as its
        // name.
        Assert.Contains("\"level\":\"Information\"", lines[0]);
    }

    [Fact]
    public async Task StreamDeliversALineWrittenAfterItOpenedAndResumesFromItsId()
    {
        await using var host = await StartAsync();

        // The writes happen only after the stream has opened; the Debug line is filtered out, so
        // the first event delivered is the Warning.
        var (id, first) = await host.NextLiveEventAsync("?level=Warning", () =>
        {
            Write("api-20261213.ndjson",
                Event("2026-12-13T11:00:00Z", "api", LogLevel.Debug, "quiet"),
                Event("2026-12-13T11:00:01Z", "api", LogLevel.Warning, "live one"));
            return Task.CompletedTask;
        });
        Assert.Equal("live one", first.GetProperty("message").GetString());

        // Written while no one listens: a reconnect with the last id picks up exactly here.
        Write("api-20261213.ndjson", Event("2026-12-13T11:00:02Z", "api", LogLevel.Error, "while away"));
        // Passing the id received earlier makes the stream carry on after "live one", so the event
        // written while no one was listening is the next one delivered.
        var (_, resumed) = await host.NextLiveEventAsync("?level=Warning", () => Task.CompletedTask, id);
        Assert.Equal("while away", resumed.GetProperty("message").GetString());
    }

    [Fact]
    public async Task StreamFollowsEveryAppAndReadsOnAcrossADayRollover()
    {
        await using var host = await StartAsync();

        // An empty query follows every app; the helper waits for three events.
        var events = await host.LiveEventsAsync("", () =>
        {
            Write("worker-20261211.ndjson", Event("2026-12-13T11:00:00Z", "worker", LogLevel.Warning, "worker live"));
            // The end of api's day and the start of its next, both before the source polls again.
            Write("api-20261213.ndjson", Event("2026-12-13T23:59:59Z", "api", LogLevel.Warning, "api last of the day"));
            // A file for the next day appears, and its line is delivered too, so the stream
            // follows new files as well as the ones it started with.
            Write("api-20261214.ndjson", Event("2026-12-14T00:00:00Z", "api", LogLevel.Warning, "api first of the next"));
            return Task.CompletedTask;
        }, 3);

        // Sorted, because events from different files have no fixed arrival order.
        Assert.Equal(new[] { "api first of the next", "api last of the day", "worker live" },
            events.Select(e => e.Data.GetProperty("message").GetString()).Order());
    }

    [Fact]
    public async Task ASinkInThisProcessWinsOverTheDirectoryVariable()
    {
        // A folder inside the test's own, which the source does not descend into.
        var other = Directory.CreateDirectory(Path.Combine(_directory, "sink")).FullName;
        // The directory named by the variable still holds the api and worker files, but only the
        // sink's file is read.
        File.WriteAllLines(Path.Combine(other, "sink-20261213.ndjson"), new[] { Event("2026-12-13T10:00:00Z", "sink", LogLevel.Information, "from the sink") });
        await using var host = await PanelHost.StartSignedInAsync(
            PanelHost.Settings(("PEACHLOGS_FILE_DIRECTORY", _directory)),
            services => services.AddSingleton(new FileLogSink(other)));

        Assert.Equal(new[] { "from the sink" }, await host.MessagesAsync("/api/logs"));
    }

    [Fact]
    public async Task WithNoSourceTheApiAnswersEmpty()
    {
        // An empty directory is no source, and a memory sink without its options adds none.
        await using var host = await PanelHost.StartSignedInAsync(
            PanelHost.Settings(("PEACHLOGS_FILE_DIRECTORY", Directory.CreateDirectory(Path.Combine(_directory, "empty")).FullName)),
            services => services.AddSingleton(new MemoryLogSink(8)));

        var context = await host.GetJsonAsync("/api/context");
        // No currentSource, yet "file" is still listed among the sources.
        Assert.False(context.TryGetProperty("currentSource", out _));
        Assert.Equal(new[] { "file" }, context.GetProperty("sources").EnumerateArray().Select(s => s.GetString()));
        Assert.Empty(await host.MessagesAsync("/api/logs"));
        Assert.Empty(await host.Client.GetStringAsync("/logs/api/download"));
        // The stream answers with a single SSE comment and then ends, instead of staying open with
        // nothing to follow.
        Assert.Equal(": no log source available\n\n", await host.Client.GetStringAsync("/logs/api/stream"));
    }

    /// <summary>
    /// Recursive, since some tests create subfolders.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);
}
