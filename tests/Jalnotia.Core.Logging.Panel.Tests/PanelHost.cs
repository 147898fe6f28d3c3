using System.Net;
using System.Text.Json;
using Jalnotia.Core.Logging.Panel.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging.Panel.Tests;

/// <summary>
/// The panel hosted as the example hosts it, on a loopback port of its own, with a client that
/// keeps the session cookie and does not follow redirects.
/// </summary>
internal sealed class PanelHost : IAsyncDisposable
{
    public const string Password = "correct horse";

    // One hash for every test: PBKDF2 is slow on purpose.
    public static readonly string PasswordHash = JalnotiaLogsPasswordHasher.Hash(Password);

    private readonly WebApplication _app;

    private PanelHost(WebApplication app, string mount)
    {
        _app = app;
        Mount = mount;
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri(app.Urls.First()),
        };
    }

    public string Mount { get; }

    public HttpClient Client { get; }

    /// <summary>One usable account over plain HTTP, plus the given settings.</summary>
    public static Dictionary<string, string?> Settings(params (string Key, string? Value)[] extra)
    {
        var settings = new Dictionary<string, string?>
        {
            ["PEACHLOGS_USERNAME"] = "admin",
            ["PEACHLOGS_PASSWORDHASH"] = PasswordHash,
            ["PEACHLOGS_REQUIRE_HTTPS"] = "false",
        };
        foreach (var (key, value) in extra)
            settings[key] = value;
        return settings;
    }

    public static async Task<PanelHost> StartAsync(
        IDictionary<string, string?> settings, string mount = "/logs", Action<IServiceCollection>? services = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Configuration.AddInMemoryCollection(settings);
        services?.Invoke(builder.Services);
        builder.Services.AddJalnotiaLogPanel(builder.Configuration);

        var app = builder.Build();
        app.MapJalnotiaLogs(mount);
        await app.StartAsync();
        return new PanelHost(app, mount);
    }

    public static async Task<PanelHost> StartSignedInAsync(
        IDictionary<string, string?> settings, Action<IServiceCollection>? services = null)
    {
        var host = await StartAsync(settings, services: services);
        using var response = await host.SignInAsync();
        Assert.Equal(host.Mount + "/", response.Headers.Location?.OriginalString);
        return host;
    }

    public Task<HttpResponseMessage> SignInAsync(string username = "admin", string password = Password)
        => Client.PostAsync(Mount + "/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
        }));

    public async Task<JsonElement> GetJsonAsync(string path)
    {
        using var response = await Client.GetAsync(Mount + path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>The messages of /api/logs or /api/trace, in the order given.</summary>
    public async Task<string[]> MessagesAsync(string path)
        => (await GetJsonAsync(path)).GetProperty("events").EnumerateArray()
            .Select(e => e.GetProperty("message").GetString()!).ToArray();

    /// <summary>
    /// Opens /api/stream and waits for "ready". A fresh tail starts at the end of what exists when it
    /// first polls, right after "ready" is sent, so <paramref name="write"/> is called a second later;
    /// then the first "log" event is returned.
    /// </summary>
    public async Task<(string? Id, JsonElement Data)> NextLiveEventAsync(
        string query, Func<Task> write, string? lastEventId = null)
        => (await LiveEventsAsync(query, write, 1, lastEventId))[0];

    /// <summary>As <see cref="NextLiveEventAsync"/>, for the first <paramref name="count"/> "log" events.</summary>
    public async Task<List<(string? Id, JsonElement Data)>> LiveEventsAsync(
        string query, Func<Task> write, int count, string? lastEventId = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, Mount + "/api/stream" + query);
        if (lastEventId is not null)
            request.Headers.Add("Last-Event-ID", lastEventId);

        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token));

        var events = new List<(string? Id, JsonElement Data)>();
        string? id = null, name = null;
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
        {
            if (line.StartsWith("id: ")) id = line[4..];
            else if (line.StartsWith("event: ")) name = line[7..];
            else if (line.StartsWith("data: ") && name == "ready")
            {
                await Task.Delay(1000, timeout.Token);
                await write();
            }
            else if (line.StartsWith("data: ") && name == "log")
            {
                events.Add((id, JsonDocument.Parse(line[6..]).RootElement.Clone()));
                if (events.Count == count)
                    return events;
            }
        }

        throw new InvalidOperationException("the stream ended without a log event");
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.DisposeAsync();
    }
}
