/*
 * Gives the panel a memory source: a MemoryLogSink of capacity 4 and JalnotiaLoggingOptions, both
 * registered as singletons, as an app would register them. Events emitted before the host starts
 * stay in the sink and are read through the API. The later tests check how the retained events are
 * searched and how the stream's ids follow the sink's event numbers, including a resume that the
 * ring has already overrun.
 */
using Jalnotia.Core.Logging.Sinks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging.Panel.Tests;

public class MemorySourceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty ring.
    /// </summary>
    private readonly MemoryLogSink _sink = new(4);

    private void Emit(string message, LogLevel level = LogLevel.Information, string? trace = null, int minute = 0)
        => _sink.Emit(new JalnotiaLogEvent
        {
            TimestampUtc = new DateTime(2026, 12, 13, 10, minute, 0, DateTimeKind.Utc),
            App = "shop",
            Instance = "shop-1",
            Environment = "test",
            Category = "Shop.Orders",
            Level = level,
            Message = message,
            TraceId = trace,
        });

    // The app registers its sink and its logging options; the panel finds both.
    private Task<PanelHost> StartAsync() => PanelHost.StartSignedInAsync(PanelHost.Settings(), services =>
    {
        services.AddSingleton(_sink);
        // These names are what the context lists for the app, its instance and its environment.
        services.AddSingleton(new JalnotiaLoggingOptions { AppName = "shop", Instance = "shop-1", Environment = "test" });
    });

    [Fact]
    public async Task ContextListsThisProcessAsAlive()
    {
        await using var host = await StartAsync();

        var context = await host.GetJsonAsync("/api/context");

        Assert.Equal("memory", context.GetProperty("currentSource").GetString());
        var instance = context.GetProperty("apps")[0].GetProperty("instances")[0];
        Assert.Equal("shop-1", instance.GetProperty("name").GetString());
        Assert.True(instance.GetProperty("alive").GetBoolean());
        Assert.Equal(new[] { "test" }, context.GetProperty("environments").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task LogsTraceAndDownloadReadTheRetainedEvents()
    {
        // Five into a ring of four: the oldest is gone.
        Emit("overwritten", minute: 0);
        Emit("order placed", trace: "t9", minute: 1);
        Emit("payment failed", LogLevel.Error, trace: "t9", minute: 2);
        Emit("order shipped", trace: "t9", minute: 3);
        Emit("stock low", LogLevel.Warning, minute: 4);
        await using var host = await StartAsync();

        // Five events into four slots: the cursor is 5 and the oldest retained number is 1, so
        // "overwritten" (number 0) is gone, and the rest come back newest first.
        Assert.Equal(new[] { "stock low", "order shipped", "payment failed", "order placed" }, await host.MessagesAsync("/api/logs"));
        Assert.Equal(new[] { "stock low", "payment failed" }, await host.MessagesAsync("/api/logs?level=Warning"));
        // The text and the category both match regardless of case, and "orders" is found inside
        // "Shop.Orders".
        Assert.Equal(new[] { "order shipped" }, await host.MessagesAsync("/api/logs?q=SHIPPED&category=orders"));
        Assert.Empty(await host.MessagesAsync("/api/logs?category=billing"));
        // The trace id matches regardless of case, and the trace lists its records oldest first.
        Assert.Equal(new[] { "order placed", "payment failed", "order shipped" }, await host.MessagesAsync("/api/trace/T9"));

        var download = await host.Client.GetStringAsync("/logs/api/download?trace=t9&limit=2");
        // Three events carry t9; the limit keeps the two newest, and the download writes them
        // oldest first.
        Assert.Equal(new[] { "payment failed", "order shipped" },
            download.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JalnotiaLogSerializer.Deserialize(l)!.Message));
    }

    [Fact]
    public async Task StreamDeliversAnEventEmittedAfterItOpened()
    {
        Emit("before");
        await using var host = await StartAsync();

        var (id, data) = await host.NextLiveEventAsync("?app=shop", () =>
        {
            Emit("after");
            return Task.CompletedTask;
        });

        Assert.Equal("after", data.GetProperty("message").GetString());
        // "before" is number 0 and "after" number 1, so the cursor after it is 2; the id is the
        // number to carry on from, not the event's own number.
        Assert.Equal("2", id);
    }

    [Fact]
    public async Task AResumeThatTheRingOutranIsToldHowManyEventsItMissed()
    {
        for (var i = 0; i < 7; i++)
            Emit("event " + i);
        await using var host = await StartAsync();

        // Seven events leave the cursor at 7 with numbers 3 to 6 retained; resuming from 1 gives
        // missed = 3 - 1 = 2.
        var (id, data) = await host.NextLiveEventAsync("", () => Task.CompletedTask, lastEventId: "1");

        Assert.Equal("Warning", data.GetProperty("level").GetString());
        Assert.Contains("fell 2 events behind", data.GetProperty("message").GetString());
        // The first item delivered is a Warning reporting the gap, and it carries id 7, the
        // cursor, so a later reconnect carries on from there.
        Assert.Equal("7", id);
    }
}
