using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnotia.Core.Logging.Panel;

/// <summary>
/// Two calls put the panel into an app:
/// services.AddJalnotiaLogPanel(builder.Configuration)  and  app.MapJalnotiaLogs("/logs").
/// </summary>
public static class JalnotiaLogPanelExtensions
{
    /// <summary>
    /// The cookie Path is the mount path, which is only known once the endpoints are mapped.
    /// Starts as a placeholder so services.AddJalnotiaLogPanel can be called before the mount
    /// path is known; MapJalnotiaLogs rewrites it.
    /// </summary>
    internal sealed class JalnotiaLogsMountPath
    {
        public string Value { get; set; } = "/";
    }

    public static IServiceCollection AddJalnotiaLogPanel(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // A second call finds the options already registered and returns unchanged, so the first
        // configuration wins and the cookie scheme is never added twice.
        if (services.Any(d => d.ServiceType == typeof(JalnotiaLogsOptions)))
        {
            return services;
        }

        var options = JalnotiaLogsOptions.Load(configuration);
        var mount = new JalnotiaLogsMountPath();

        services.AddSingleton(options);
        services.AddSingleton(mount);
        services.AddSingleton(new Auth.JalnotiaLogsAccountStore(options));
        services.AddSingleton(new Auth.JalnotiaLogsIpGate(options));

        // Registered as a factory so the sources are built on first resolve, not while services
        // are still being added.
        services.AddSingleton(sp => BuildSources(sp, options, configuration));

        services.AddAuthentication()
            .AddCookie(Auth.JalnotiaLogsAuthDefaults.Scheme, cookie =>
            {
                cookie.Cookie.Name = Auth.JalnotiaLogsAuthDefaults.CookieName;
                cookie.Cookie.HttpOnly = true;
                cookie.Cookie.IsEssential = true;
                cookie.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                cookie.Cookie.SecurePolicy = options.RequireHttps
                    ? Microsoft.AspNetCore.Http.CookieSecurePolicy.Always
                    : Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
                // SessionHours is clamped to one hour to one week, so 0 becomes 1 hour and 1000
                // becomes 168 hours.
                cookie.ExpireTimeSpan = TimeSpan.FromHours(Math.Clamp(options.SessionHours, 1, 24 * 7));
                // With sliding expiration an active operator keeps the session past
                // ExpireTimeSpan; only an idle gap that long ends it.
                cookie.SlidingExpiration = true;
            });

        // The mount path is read when the cookie options are built, which is after
        // MapJalnotiaLogs has set it.
        services.PostConfigure<CookieAuthenticationOptions>(
            Auth.JalnotiaLogsAuthDefaults.Scheme,
            cookie => cookie.Cookie.Path = mount.Value);

        return services;
    }

    /// <summary>
    /// The sources are resolved once, when the source set is first requested, so services
    /// registered after this extension has returned are still seen.
    /// </summary>
    private static Sources.JalnotiaLogSourceSet BuildSources(
        IServiceProvider services,
        JalnotiaLogsOptions options,
        IConfiguration configuration)
    {
        var sources = new List<Sources.IJalnotiaLogSource>();

        // One multiplexer shared with anything else in the app. Connecting a second one
        // to the same endpoint is legal but pointless, and it doubles the TLS handshake
        // and the idle connections. Only fall back to our own connection when no shared
        // one is available or a panel connection string is configured.
        var connection = options.RedisConnectionString
                         ?? configuration["JalnotiaLogging:Redis:ConnectionString"]
                         ?? configuration.GetConnectionString("Redis");

        var existing = services.GetService<StackExchange.Redis.IConnectionMultiplexer>();
        StackExchange.Redis.IConnectionMultiplexer? own = null;
        var connecting = new Lock();

        StackExchange.Redis.IConnectionMultiplexer? Multiplexer()
        {
            // A configured panel connection string always wins over the app's multiplexer;
            // otherwise the shared one is used.
            if (existing is not null && options.RedisConnectionString is null)
            {
                return existing;
            }
            // Connects lazily on first use and caches the result; a failed connect returns null
            // and is tried again on the next call. Concurrent first calls wait for the one connect.
            lock (connecting)
            {
                return own ??= TryConnect(connection);
            }
        }

        // The Redis source is added even when the connection may later fail, so the panel lists it
        // and the reader sees a null multiplexer.
        if (existing is not null || !string.IsNullOrWhiteSpace(connection))
        {
            sources.Add(new Sources.RedisLogSource(Multiplexer, options.RedisKeyPrefix));
        }

        var fileSink = services.GetService<Jalnotia.Core.Logging.Sinks.FileLogSink>();
        if (fileSink is not null)
        {
            // A sink in this process wins, and the directory variable is then ignored.
            sources.Add(new Sources.FileLogSource(fileSink.Directory));
        }
        else
        {
            // The file output can be enabled from outside the code, in which case the
            // panel is on another machine or in another process.
            var directory = configuration["PEACHLOGS_FILE_DIRECTORY"];
            if (!string.IsNullOrEmpty(directory))
            {
                sources.Add(new Sources.FileLogSource(directory));
            }
        }

        var memorySink = services.GetService<Jalnotia.Core.Logging.Sinks.MemoryLogSink>();
        var loggingOptions = services.GetService<JalnotiaLoggingOptions>();
        // The memory source needs both the sink and its options; either one alone adds nothing.
        if (memorySink is not null && loggingOptions is not null)
        {
            sources.Add(new Sources.MemoryLogSource(memorySink, loggingOptions));
        }

        if (sources.Count == 0)
        {
            JalnotiaLogDiagnostics.Report(
                "log panel has no sources: no Redis connection, no log directory and no in-process " +
                "shipper. It will render, and it will be empty.");
        }

        return new Sources.JalnotiaLogSourceSet(sources);
    }

    private static StackExchange.Redis.IConnectionMultiplexer? TryConnect(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            var options = StackExchange.Redis.ConfigurationOptions.Parse(connectionString);

            // A panel is a reader, so it must come up even when the log store is down.
            // Failing here would take the panel's own login pages down with it.
            options.AbortOnConnectFail = false;
            // Three seconds, so a down store delays the first read only briefly.
            options.ConnectTimeout = 3000;

            return StackExchange.Redis.ConnectionMultiplexer.Connect(options);
        }
        catch (Exception ex)
        {
            JalnotiaLogDiagnostics.Report($"log panel could not connect to Redis: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Mounts the panel under the given path. `/logs` is only the default, so the panel can live
    /// behind a reverse proxy under any prefix, eg MapJalnotiaLogs("/internal/logs").
    /// </summary>
    public static IEndpointRouteBuilder MapJalnotiaLogs(
        this IEndpointRouteBuilder endpoints,
        string path = "/logs")
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // The panel needs the services this extension registers. Without them the app would
        // start and then answer every request with a 500, which is a far worse failure to find
        // than a thrown exception at startup.
        if (endpoints.ServiceProvider.GetService<JalnotiaLogsOptions>() is null)
        {
            throw new InvalidOperationException(
                "MapJalnotiaLogs needs the panel services. Call builder.Services.AddJalnotiaLogPanel(builder.Configuration) first.");
        }

        var mount = Normalize(path);

        // The router gets an empty mount for the root, but a cookie Path must not be empty, so it
        // becomes "/".
        endpoints.ServiceProvider.GetRequiredService<JalnotiaLogsMountPath>().Value = mount.Length == 0 ? "/" : mount;

        // Maps the endpoints with the normalized mount path.
        JalnotiaLogPanelEndpoints.Map(endpoints, mount);

        return endpoints;
    }

    private static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path == "/")
        {
            return string.Empty;
        }

        // Surrounding whitespace and slashes are removed and one leading slash added, eg " logs/ "
        // becomes "/logs" and "//" becomes empty.
        path = "/" + path.Trim().Trim('/');
        return path == "/" ? string.Empty : path;
    }
}
