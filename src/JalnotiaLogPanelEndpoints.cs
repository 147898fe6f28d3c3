using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Jalnotia.Core.Logging.Panel.Auth;
using Jalnotia.Core.Logging.Panel.Sources;

namespace Jalnotia.Core.Logging.Panel;

/// <summary>
/// The panel endpoints: a sign-in page, one read-only page, three JSON/NDJSON
/// views over the chosen source, and a server-sent-events stream. Nothing here
/// changes what is stored.
/// </summary>
internal static class JalnotiaLogPanelEndpoints
{
    /// <summary>
    /// Shared by every JSON endpoint: camelCase names, null members left out, and enums written as
    /// their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Map(IEndpointRouteBuilder endpoints, string prefix)
    {
        // Everything lives under one group so a mount at /logs carries every
        // route, including the ones the browser builds from the page alone.
        var group = endpoints.MapGroup(prefix);

        group.MapGet("/", context => PageAsync(context, prefix, "panel.html"));
        group.MapGet("/login", context => LoginPageAsync(context, prefix));
        group.MapPost("/login", context => SignInAsync(context, prefix));
        group.MapPost("/logout", context => SignOutAsync(context, prefix));
        // This route has no GuardAsync call, so assets load for any caller, including the login
        // page before sign-in; TryRead's name checks are its only filter.
        group.MapGet("/assets/{file}", AssetAsync);
        group.MapGet("/api/context", context => ContextAsync(context, prefix));
        group.MapGet("/api/logs", context => LogsAsync(context, prefix));
        group.MapGet("/api/stream", context => StreamAsync(context, prefix));
        group.MapGet("/api/download", context => DownloadAsync(context, prefix));
        group.MapGet("/api/trace/{traceId}", (HttpContext context, string traceId)
            => TraceAsync(context, prefix, traceId));
    }

    private static async Task PageAsync(HttpContext context, string prefix, string asset)
    {
        if (!await GuardAsync(context, prefix, isApi: false).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();

        // Only the title is HTML-encoded. The prefix is inserted as is, because it comes from the
        // mount call rather than from the request.
        var html = PanelAssets.Text(asset)
            .Replace("{{title}}", System.Net.WebUtility.HtmlEncode(options.Title))
            .Replace("{{base}}", prefix);

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html).ConfigureAwait(false);
    }

    /// <summary>
    /// The sign-in page. It is the one panel page reachable without an account,
    /// so it still applies the IP gate - an address that cannot reach the panel
    /// gets no login page either - and it says plainly when sign-in itself is
    /// the problem rather than bouncing the browser back to the same place.
    /// </summary>
    private static async Task LoginPageAsync(HttpContext context, string prefix)
    {
        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var store = context.RequestServices.GetRequiredService<JalnotiaLogsAccountStore>();
        var gate = context.RequestServices.GetRequiredService<JalnotiaLogsIpGate>();

        // Same order as GuardAsync: the address check runs before the configuration check, so a
        // refused address never sees which accounts are missing.
        if (!gate.IsAllowed(gate.Resolve(context)))
        {
            await DenyAsync(context).ConfigureAwait(false);
            return;
        }

        if (!store.IsConfigured)
        {
            await NotConfiguredAsync(context, store).ConfigureAwait(false);
            return;
        }

        // The message arrives on the query string, so it is encoded before it
        // goes into the page.
        var notice = context.Request.Query["error"].ToString();

        var html = PanelAssets.Text("login.html")
            .Replace("{{title}}", System.Net.WebUtility.HtmlEncode(options.Title))
            .Replace("{{base}}", prefix)
            .Replace("{{error}}", System.Net.WebUtility.HtmlEncode(notice));

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks a username and password and opens a session. The address that
    /// made the attempt is handed to the account store, and an address that is
    /// locked out is sent back to the login page with the time left to wait.
    /// </summary>
    private static async Task SignInAsync(HttpContext context, string prefix)
    {
        var store = context.RequestServices.GetRequiredService<JalnotiaLogsAccountStore>();
        var gate = context.RequestServices.GetRequiredService<JalnotiaLogsIpGate>();
        var ip = gate.Resolve(context);

        if (!gate.IsAllowed(ip))
        {
            await DenyAsync(context).ConfigureAwait(false);
            return;
        }

        if (!store.IsConfigured)
        {
            await NotConfiguredAsync(context, store).ConfigureAwait(false);
            return;
        }

        // The lockout is checked before the form is read, so a locked-out address gets no password
        // comparison at all.
        if (store.IsLockedOut(ip, out var retryIn))
        {
            // The minutes are truncated and then one is added, so the wait shown never
            // undershoots: 4m30s left shows 5, and 20s left shows 1.
            context.Response.Redirect(
                $"{prefix}/login?error=Too+many+attempts.+Try+again+in+{(int)retryIn.TotalMinutes + 1}+minutes.");
            return;
        }

        var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
        // The address goes to Validate as well, so failed attempts are counted against it; that
        // count is what IsLockedOut reads above.
        var account = store.Validate(form["username"], form["password"], ip);

        if (account is null)
        {
            context.Response.Redirect(prefix + "/login?error=Wrong+username+or+password.");
            return;
        }

        // The scheme name must match the cookie scheme the host registered. A non-persistent
        // cookie ends the session when the browser closes.
        await context.SignInAsync(
            JalnotiaLogsAuthDefaults.Scheme,
            JalnotiaLogsPrincipal.Create(account),
            new AuthenticationProperties { IsPersistent = false })
            .ConfigureAwait(false);

        // An empty prefix means the panel sits at the site root, so the redirect goes to "/"
        // rather than to an empty path.
        context.Response.Redirect(prefix.Length == 0 ? "/" : prefix + "/");
    }

    private static async Task SignOutAsync(HttpContext context, string prefix)
    {
        await context.SignOutAsync(JalnotiaLogsAuthDefaults.Scheme).ConfigureAwait(false);
        context.Response.Redirect(prefix + "/login");
    }

    private static async Task AssetAsync(HttpContext context, string file)
    {
        if (!PanelAssets.TryRead(file, out var content, out var contentType))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = contentType;
        // Assets carry no version. Telling the browser to hold on to them would
        // leave an updated panel calling JavaScript that no longer matches its
        // own markup.
        context.Response.Headers.CacheControl = "no-cache";
        await context.Response.WriteAsync(content).ConfigureAwait(false);
    }

    private static async Task ContextAsync(HttpContext context, string prefix)
    {
        if (!await GuardAsync(context, prefix, isApi: true).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var sources = context.RequestServices.GetRequiredService<JalnotiaLogSourceSet>();

        var chosen = await sources.ChooseAsync(context.RequestAborted).ConfigureAwait(false);

        var apps = await sources.GetAppsAsync(context.RequestAborted).ConfigureAwait(false);
        // Blank environments are dropped and case-only duplicates merged, so "Prod" and "prod"
        // show as one entry, ordered without regard to case.
        var environments = apps.SelectMany(a => a.Instances)
                               .Select(i => i.Environment)
                               .Where(e => !string.IsNullOrWhiteSpace(e))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                               .ToArray();

        // ChooseAsync may return null; currentSource is then omitted from the output, because the
        // serializer leaves out null members.
        await WriteJsonAsync(context, new
        {
            title = options.Title,
            username = await JalnotiaLogsPrincipal.UsernameAsync(context).ConfigureAwait(false),
            currentSource = chosen?.Name,
            sources = sources.All.Select(s => s.Name).ToArray(),
            apps,
            environments,
            defaultPageSize = options.DefaultPageSize,
            maxPageSize = options.MaxPageSize,
        }).ConfigureAwait(false);
    }

    private static async Task LogsAsync(HttpContext context, string prefix)
    {
        if (!await GuardAsync(context, prefix, isApi: true).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var sources = context.RequestServices.GetRequiredService<JalnotiaLogSourceSet>();
        var query = LogQuery.FromRequest(context.Request, options.DefaultPageSize, options.MaxPageSize);

        var source = await sources.ChooseAsync(context.RequestAborted).ConfigureAwait(false);
        if (source is null)
        {
            // A missing source is answered with an empty list and a 200 rather than an error, so
            // the page can still render.
            await WriteJsonAsync(context, new { source = (string?)null, events = Array.Empty<JalnotiaLogEvent>() })
                .ConfigureAwait(false);
            return;
        }

        var events = await source.QueryAsync(query, context.RequestAborted).ConfigureAwait(false);

        await WriteJsonAsync(context, new
        {
            source = source.Name,
            count = events.Count,
            truncated = events.Count >= query.Limit,
            events,
        }).ConfigureAwait(false);
    }

    private static async Task TraceAsync(HttpContext context, string prefix, string traceId)
    {
        if (!await GuardAsync(context, prefix, isApi: true).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var sources = context.RequestServices.GetRequiredService<JalnotiaLogSourceSet>();

        var source = await sources.ChooseAsync(context.RequestAborted).ConfigureAwait(false);
        if (source is null)
        {
            await WriteJsonAsync(context, new { events = Array.Empty<JalnotiaLogEvent>() }).ConfigureAwait(false);
            return;
        }

        // A trace has no paging, so it is capped at the largest page; a trace with more records
        // than MaxPageSize comes back incomplete.
        var query = new LogQuery { TraceId = traceId, Limit = options.MaxPageSize };
        var events = await source.QueryAsync(query, context.RequestAborted).ConfigureAwait(false);

        await WriteJsonAsync(context, new
        {
            source = source.Name,
            traceId,
            events = events.OrderBy(e => e.TimestampUtc).ToList(),
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Exports what a query matches as newline-delimited JSON, using the same
    /// JSON that capture wrote in the first place. The full page size is the
    /// ceiling, which keeps an export a deliberate act rather than an accident.
    /// </summary>
    private static async Task DownloadAsync(HttpContext context, string prefix)
    {
        if (!await GuardAsync(context, prefix, isApi: true).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var sources = context.RequestServices.GetRequiredService<JalnotiaLogSourceSet>();
        // The default and the ceiling are both MaxPageSize, so an export without a limit gets the
        // largest page, and a larger limit is capped.
        var query = LogQuery.FromRequest(context.Request, options.MaxPageSize, options.MaxPageSize);

        var source = await sources.ChooseAsync(context.RequestAborted).ConfigureAwait(false);

        // The headers are set before the source check, so with no source the browser still
        // receives a named, empty download rather than an error.
        context.Response.ContentType = "application/x-ndjson";
        context.Response.Headers.ContentDisposition =
            $"attachment; filename=\"peachlogs-{DateTime.UtcNow:yyyyMMdd-HHmmss}.ndjson\"";

        if (source is null)
            return;

        var events = await source.QueryAsync(query, context.RequestAborted).ConfigureAwait(false);

        // One serialized record per line, oldest first, written as it goes instead of being
        // buffered into one string.
        foreach (var evt in events.OrderBy(e => e.TimestampUtc))
            await context.Response.WriteAsync(JalnotiaLogSerializer.Serialize(evt) + "\n").ConfigureAwait(false);
    }

    /// <summary>
    /// Live records as server-sent events. One event is emitted per record with
    /// the record's cursor as the event id, so a client that reconnects after a
    /// dropped connection resumes from <c>Last-Event-ID</c> rather than from
    /// scratch.
    /// </summary>
    private static async Task StreamAsync(HttpContext context, string prefix)
    {
        if (!await GuardAsync(context, prefix, isApi: true).ConfigureAwait(false))
            return;

        var options = context.RequestServices.GetRequiredService<JalnotiaLogsOptions>();
        var sources = context.RequestServices.GetRequiredService<JalnotiaLogSourceSet>();
        var query = LogQuery.FromRequest(context.Request, options.DefaultPageSize, options.MaxPageSize);

        // These headers must be set before the first write; once the body has started they can no
        // longer change.
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers.Connection = "keep-alive";
        // Without this a reverse proxy in front of the panel will buffer the
        // stream and the records arrive in lumps instead of as they happen.
        context.Response.Headers["X-Accel-Buffering"] = "no";

        // With response buffering left on, flushes might not reach the client, and the stream
        // would stall until the buffer filled.
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        var source = await sources.ChooseAsync(context.RequestAborted).ConfigureAwait(false);
        if (source is null)
        {
            // A line starting with a colon is an SSE comment, so EventSource clients skip it and
            // fire no event.
            await context.Response.WriteAsync(": no log source available\n\n").ConfigureAwait(false);
            await context.Response.Body.FlushAsync().ConfigureAwait(false);
            return;
        }

        // The browser's reconnect header takes precedence; the query value only serves a first
        // connection that asks to resume from a known point.
        var cursor = context.Request.Headers["Last-Event-ID"].ToString();
        if (string.IsNullOrEmpty(cursor))
            cursor = context.Request.Query["cursor"].ToString();

        // SSE clients reconnect automatically and browsers send no request body
        // that could say "I have gone". A dropped connection is the common case,
        // so the stream has to notice one and stop rather than relying on the
        // tail never being cancelled.
        using var writeLock = new SemaphoreSlim(1, 1);
        // Linked to RequestAborted so that either the client leaving or the finally block below
        // stops both the tail and the heartbeat.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);

        // Started without awaiting; it runs alongside the record loop and shares the write lock
        // with it.
        var heartbeat = HeartbeatAsync(context, writeLock, stopping.Token);

        try
        {
            await WriteEventAsync(context, writeLock, "ready", $"{{\"source\":\"{source.Name}\"}}", null, stopping.Token)
                .ConfigureAwait(false);

            await foreach (var item in source
                .TailAsync(query, string.IsNullOrEmpty(cursor) ? null : cursor, stopping.Token)
                .ConfigureAwait(false))
            {
                // The record's cursor is sent as the event id, and that id is what the browser
                // sends back as Last-Event-ID.
                await WriteEventAsync(
                    context, writeLock, "log",
                    JalnotiaLogSerializer.Serialize(item.Event), item.Cursor, stopping.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The browser went away, which is normal for a long-lived stream.
        }
        finally
        {
            // Cancel first, then wait for the heartbeat, so it never writes to the response after
            // this handler has returned.
            stopping.Cancel();
            try { await heartbeat.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// SSE comments sent on a timer so proxies and browsers do not give up on an
    /// idle connection. A write that fails is the signal the client has gone.
    /// </summary>
    private static async Task HeartbeatAsync(
        HttpContext context, SemaphoreSlim writeLock, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // At 15 seconds between pings an idle stream still sends something well inside the
                // usual proxy idle timeouts.
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                await WriteRawAsync(context, writeLock, ": ping\n\n", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException)
            {
                break;
            }
        }
    }

    private static Task WriteEventAsync(
        HttpContext context, SemaphoreSlim writeLock, string name, string data, string? id, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        // Without an id line the browser keeps its previous Last-Event-ID, so events without a
        // cursor, such as "ready", do not reset the resume point.
        if (!string.IsNullOrEmpty(id))
            sb.Append("id: ").Append(id).Append('\n');
        sb.Append("event: ").Append(name).Append('\n');
        // SSE ends a data field at a newline, so the data passed in has to be a single line; the
        // blank line after it closes the event.
        sb.Append("data: ").Append(data).Append("\n\n");

        return WriteRawAsync(context, writeLock, sb.ToString(), cancellationToken);
    }

    /// <summary>
    /// The record pump and the heartbeat share one response body, so a write
    /// must not be interleaved with the other or an event could be spliced into
    /// the middle of another.
    /// </summary>
    private static async Task WriteRawAsync(
        HttpContext context, SemaphoreSlim writeLock, string text, CancellationToken cancellationToken)
    {
        // The wait observes the token, so a writer that is cancelled while queued behind the other
        // never writes at all.
        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await context.Response.WriteAsync(text, cancellationToken).ConfigureAwait(false);
            await context.Response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Lets a signed-in reader through and turns everyone else away. It sits at
    /// the head of the panel page and every API endpoint, and applies the IP
    /// gate before anything else.
    ///
    /// An API call with no session gets a 401 rather than a redirect: the
    /// browser is following fetches, and answering a fetch with an HTML login
    /// page just turns into a confusing JSON parse failure one layer up.
    /// </summary>
    private static async Task<bool> GuardAsync(HttpContext context, string prefix, bool isApi)
    {
        var store = context.RequestServices.GetRequiredService<JalnotiaLogsAccountStore>();
        var gate = context.RequestServices.GetRequiredService<JalnotiaLogsIpGate>();

        if (!gate.IsAllowed(gate.Resolve(context)))
        {
            await DenyAsync(context).ConfigureAwait(false);
            return false;
        }

        if (!store.IsConfigured)
        {
            await NotConfiguredAsync(context, store).ConfigureAwait(false);
            return false;
        }

        // Reached only after the address and configuration checks pass; a session alone never gets
        // past the IP gate.
        if (await JalnotiaLogsPrincipal.UsernameAsync(context).ConfigureAwait(false) is not null)
            return true;

        if (isApi)
        {
            // The 401 has no body. The page script decides what to show, for example by sending
            // the reader back to the login page.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return false;
        }

        context.Response.Redirect(prefix + "/login");
        return false;
    }

    private static async Task DenyAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync("Not allowed from this address.").ConfigureAwait(false);
    }

    /// <summary>
    /// Closed rather than open when nothing is configured. Naming what was
    /// looked at - especially a variable that was set but not a usable account -
    /// is what makes the panel's failure mode usable when the account is the
    /// thing that is broken.
    /// </summary>
    private static async Task NotConfiguredAsync(HttpContext context, JalnotiaLogsAccountStore store)
    {
        // 503 with a plain-text explanation, so both a person and a health probe can see the panel
        // is up but refusing to serve.
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.ContentType = "text/plain; charset=utf-8";

        var sb = new StringBuilder("The log panel has no usable accounts, so it is not serving.\n\n");
        sb.AppendLine("Configure JalnotiaLogs:Accounts with a Username and a PasswordHash");
        sb.AppendLine("(or the flat PEACHLOGS_USERNAME / PEACHLOGS_PASSWORDHASH pair in a container).");
        sb.AppendLine("Generate the hash with Jalnotia.Core.Logging.Panel.Auth.JalnotiaLogsPasswordHasher.Hash(password).");

        if (store.Problems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("What was found:");
            foreach (var problem in store.Problems)
                sb.Append(" - ").AppendLine(problem);
        }

        await context.Response.WriteAsync(sb.ToString()).ConfigureAwait(false);
    }

    private static Task WriteJsonAsync(HttpContext context, object payload)
    {
        context.Response.ContentType = "application/json; charset=utf-8";
        // Serialized in full before anything is written, so a serializer failure happens before
        // any body has been sent.
        return context.Response.WriteAsync(JsonSerializer.Serialize(payload, Json));
    }
}
