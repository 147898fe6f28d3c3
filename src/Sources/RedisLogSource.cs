using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalnotia.Core.Logging.Panel;
using StackExchange.Redis;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// Reads the log streams kept in Redis, one stream per app, and MERGES them
/// into one picture. The panel never writes back.
/// </summary>
/// <remarks>
/// <code>
/// {prefix}:{app}         one event stream per app
/// {prefix}:apps          set of every app name
/// {prefix}:instances     hash of "{app}|{instance}" to "{last-seen}|{env}"
/// </code>
/// </remarks>
/// <remarks>
/// The connection is created lazily. An unavailable Redis yields empty results
/// instead of failing.
/// </remarks>
public sealed class RedisLogSource : IJalnotiaLogSource
{
    // 400ms keeps the stream live without hammering Redis for an idle log viewer.
    const int PollMs = 400;
    // Hard ceiling on a single query's scan, per app.
    const int MaxScanPerApp = 20000;
    // Page the stream in chunks instead of materialising all of it.
    const int PageSize = 500;

    readonly System.Func<IConnectionMultiplexer?> _factory;
    readonly string _prefix;
    IConnectionMultiplexer? _multiplexer;
    System.DateTime _appsRefreshedAt = System.DateTime.MinValue;
    string[] _cachedApps = System.Array.Empty<string>();

    public RedisLogSource(System.Func<IConnectionMultiplexer?> factory, string keyPrefix)
    {
        _factory = factory;
        _prefix = keyPrefix;
    }

    public string Name => "redis";

    string AppsKey => _prefix + ":apps";
    string InstancesKey => _prefix + ":instances";
    string StreamKey(string app) => _prefix + ":" + app;

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The connection is built on first use and reused; a factory that throws a Redis or
            // dispose error reads as unavailable rather than failing the caller.
            _multiplexer ??= _factory();
            return Task.FromResult(_multiplexer is not null && _multiplexer.IsConnected);
        }
        catch (RedisException) { return Task.FromResult(false); }
        catch (System.ObjectDisposedException) { return Task.FromResult(false); }
    }

    public async Task<IReadOnlyList<JalnotiaLogApp>> GetAppsAsync(CancellationToken cancellationToken)
    {
        var database = Database();
        if (database is null) return System.Array.Empty<JalnotiaLogApp>();

        RedisValue[] names;
        HashEntry[] registry;
        try
        {
            names = await database.SetMembersAsync(AppsKey).ConfigureAwait(false);
            // The instance registry is how "this replica is down" gets rendered.
            registry = await database.HashGetAllAsync(InstancesKey).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (ex is RedisException or System.TimeoutException)
        {
            // An outage after the connected check also reads as no apps, like every other read here.
            JalnotiaLogDiagnostics.ReportThrottled("panel-redis-apps", $"log panel could not list apps: {ex.Message}");
            return System.Array.Empty<JalnotiaLogApp>();
        }

        // App names compare case-insensitively, so names differing only by case collapse into one
        // entry.
        var byName = names
            .Select(n => n.ToString())
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(n => n, n => new JalnotiaLogApp { Name = n }, System.StringComparer.OrdinalIgnoreCase);

        foreach (var entry in registry)
        {
            // Registry keys split at the first '|', so the app part can't contain '|' but the
            // instance part can. A key with no '|' or an empty app part is skipped.
            var split = entry.Name.ToString().IndexOf('|');
            if (split <= 0) continue;
            var app = entry.Name.ToString()[..split];
            var id = entry.Name.ToString()[(split + 1)..];

            // An instance whose app is absent from the apps set still gets an entry, so a live
            // replica shows even before its app is registered.
            if (!byName.TryGetValue(app, out var record))
            {
                record = new JalnotiaLogApp { Name = app };
                byName[app] = record;
            }

            // value is "<last-seen>|<env>"; the environment part may be missing.
            var raw = entry.Value.ToString();
            var valueSplit = raw.IndexOf('|');
            var lastSeenPart = valueSplit < 0 ? raw : raw[..valueSplit];
            var environment = valueSplit < 0 ? (string?)null : raw[(valueSplit + 1)..];
            // The last-seen number is read as DateTime ticks in UTC, not Unix milliseconds; an
            // unparsable value leaves last-seen null and the instance is never alive.
            System.DateTime? lastSeen = long.TryParse(lastSeenPart, out var ticks)
                ? new System.DateTime(ticks, System.DateTimeKind.Utc)
                : null;

            record.Instances.Add(new JalnotiaLogInstance
            {
                Name = id,
                LastSeenUtc = lastSeen,
                Environment = string.IsNullOrWhiteSpace(environment) ? null : environment,
                // "Alive" means seen within the last 60 seconds. Anything staler
                // is shown as down.
                Alive = lastSeen.HasValue
                    && System.DateTime.UtcNow - lastSeen.Value < System.TimeSpan.FromSeconds(60),
            });
        }

        return byName.Values.OrderBy(a => a.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<JalnotiaLogEvent>> QueryAsync(LogQuery query, CancellationToken cancellationToken)
    {
        var database = Database();
        if (database is null) return System.Array.Empty<JalnotiaLogEvent>();

        // Without explicit apps the list is always re-read, since a search should see every app
        // that exists right now.
        var apps = query.Apps is { Length: > 0 } wanted
            ? wanted
            : await ResolveAppsAsync(database, force: true).ConfigureAwait(false);

        // Collect every app's newest matches, then interleave them by time.
        var collected = new List<JalnotiaLogEvent>(query.Limit);
        foreach (var app in apps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            collected.AddRange(await ScanAsync(database, app, query, cancellationToken).ConfigureAwait(false));
        }

        // Each app contributes at most Limit matches, so taking the newest Limit across apps is
        // exact; for example, three apps with limit 100 merge up to 300 events and keep 100.
        return collected.OrderByDescending(e => e.TimestampUtc).Take(query.Limit).ToList();
    }

    /// <summary>
    /// Walk a stream newest-first, keeping matches, until the limit or the
    /// scan ceiling is reached.
    /// </summary>
    /// <remarks>
    /// Filtering happens here, in the panel — Redis can't filter a stream by
    /// field value. That is the reason NO query is allowed to run unbounded.
    /// </remarks>
    async Task<List<JalnotiaLogEvent>> ScanAsync(IDatabase database, string app, LogQuery query, CancellationToken cancellationToken)
    {
        var matches = new List<JalnotiaLogEvent>();
        var key = StreamKey(app);
        RedisValue max = "+";
        var scanned = 0;

        // The ceiling is checked per page, so up to MaxScanPerApp + PageSize - 1 entries may be
        // read; for example, 20,499 in the worst case.
        while (matches.Count < query.Limit && scanned < MaxScanPerApp)
        {
            cancellationToken.ThrowIfCancellationRequested();

            StreamEntry[] page;
            try
            {
                page = await database.StreamRangeAsync(key, "-", max, PageSize, Order.Descending).ConfigureAwait(false);
            }
            catch (RedisException ex)
            {
                JalnotiaLogDiagnostics.ReportThrottled("panel-redis-read", $"log panel could not read {key}: {ex.Message}");
                // A read failure ends this app's scan but keeps the matches already found, so one
                // broken stream doesn't empty the whole result.
                break;
            }
            catch (System.TimeoutException ex)
            {
                JalnotiaLogDiagnostics.ReportThrottled("panel-redis-read", $"log panel could not read {key}: {ex.Message}");
                break;
            }

            if (page.Length == 0) break;
            scanned += page.Length;

            foreach (var item in page)
            {
                var evt = Parse(item);
                if (evt is null || !query.Matches(evt)) continue;
                matches.Add(evt);
                if (matches.Count >= query.Limit) break;
            }

            // A short page means we reached the start of the stream.
            if (page.Length < PageSize) break;

            // Step back by one tick of the id so the next page starts strictly
            // before the last entry — an exclusive bound, done by hand.
            max = Previous(page[^1].Id);
        }

        return matches;
    }

    /// <summary>
    /// The cursor is the id of the newest thing already shown; everything
    /// strictly after it is new. Stream ids sort chronologically.
    ///
    /// The cursor holds one position per app (see <see cref="TailCursor"/>):
    /// apps without a position are seeded at their newest id and never replayed.
    /// </summary>
    public async IAsyncEnumerable<JalnotiaLogTailItem> TailAsync(LogQuery query, string? cursor, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var database = Database();
        if (database is null) yield break;

        var positions = TailCursor.Parse(cursor);
        var explicitApps = query.Apps is { Length: > 0 };
        var lastAppsRefresh = System.DateTime.MinValue;

        while (!cancellationToken.IsCancellationRequested)
        {
            // The app list is refreshed at most every 10 seconds; the first pass always forces a
            // refresh because lastAppsRefresh starts at MinValue.
            var apps = explicitApps
                ? query.Apps!
                : await ResolveAppsAsync(database, System.DateTime.UtcNow - lastAppsRefresh > System.TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            if (!explicitApps) lastAppsRefresh = System.DateTime.UtcNow;

            // Seed any stream the client hasn't positioned in: its current tail,
            // so the viewer starts at "now" — per app.
            foreach (var app in apps)
            {
                // Positions carried in the cursor win over seeding, so a resumed tail continues
                // exactly where the client left off.
                if (positions.ContainsKey(app)) continue;
                positions[app] = await LastIdAsync(database, StreamKey(app)).ConfigureAwait(false);
            }

            var streamPositions = new List<StreamPosition>(positions.Count);
            foreach (var app in apps)
                streamPositions.Add(new StreamPosition(StreamKey(app), positions[app]));

            RedisStream[] ready;
            try
            {
                ready = streamPositions.Count == 0
                    ? System.Array.Empty<RedisStream>()
                    : await database.StreamReadAsync(streamPositions.ToArray(), PageSize).ConfigureAwait(false);
            }
            catch (RedisException ex)
            {
                JalnotiaLogDiagnostics.ReportThrottled("panel-redis-tail", $"log panel tail failed: {ex.Message}");
                ready = System.Array.Empty<RedisStream>();
            }
            catch (System.TimeoutException ex)
            {
                JalnotiaLogDiagnostics.ReportThrottled("panel-redis-tail", $"log panel tail failed: {ex.Message}");
                ready = System.Array.Empty<RedisStream>();
            }

            var emitted = false;
            foreach (var stream in ready)
            {
                var appKey = stream.Key.ToString();
                // Stream keys are turned back into app names by removing the prefix, so positions
                // stay keyed the same way as in seeding.
                if (appKey.StartsWith(_prefix + ":", System.StringComparison.Ordinal))
                    appKey = appKey[(_prefix.Length + 1)..];

                foreach (var entry in stream.Entries)
                {
                    // Advance past every entry, kept or dropped — otherwise
                    // filtered-out entries would be read again on every poll.
                    positions[appKey] = entry.Id.ToString();

                    var evt = Parse(entry);
                    if (evt is null || !query.Matches(evt)) continue;

                    emitted = true;
                    // Every yielded item carries the full cursor as of that entry, so a client
                    // resuming from any item skips everything up to it.
                    yield return new JalnotiaLogTailItem(evt, TailCursor.Write(positions));
                }
            }

            // After a poll that emitted something, the next read starts at once so a backlog
            // drains without waiting; delays happen only on quiet polls.
            if (emitted) continue;

            // Cancelling during the wait ends the enumeration quietly instead of throwing out of
            // the tail.
            try { await System.Threading.Tasks.Task.Delay(PollMs, cancellationToken).ConfigureAwait(false); }
            catch (System.OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Pick up new apps without restarting the panel. Unless forced, the
    /// cached list is reused for 10s.
    /// </summary>
    async Task<string[]> ResolveAppsAsync(IDatabase database, bool force)
    {
        if (!force && System.DateTime.UtcNow - _appsRefreshedAt < System.TimeSpan.FromSeconds(10))
            return _cachedApps;

        try
        {
            var names = await database.SetMembersAsync(AppsKey).ConfigureAwait(false);
            _cachedApps = names.Select(n => n.ToString()).Where(n => !string.IsNullOrEmpty(n)).ToArray();
            _appsRefreshedAt = System.DateTime.UtcNow;
        }
        catch (RedisException ex) { JalnotiaLogDiagnostics.ReportThrottled("panel-redis-apps", $"log panel could not list apps: {ex.Message}"); }
        catch (System.TimeoutException ex) { JalnotiaLogDiagnostics.ReportThrottled("panel-redis-apps", $"log panel could not list apps: {ex.Message}"); }
        return _cachedApps;
    }

    /// <summary>
    /// A stream's newest id — the tail starts here, so opening the viewer
    /// shows "now" instead of replaying retention.
    /// </summary>
    static async Task<string> LastIdAsync(IDatabase database, RedisKey key)
    {
        try
        {
            var last = await database.StreamRangeAsync(key, "-", "+", 1, Order.Descending).ConfigureAwait(false);
            // "0-0" for an empty or unreadable stream means the first entry ever added will be
            // read.
            return last.Length == 0 ? "0-0" : last[0].Id.ToString();
        }
        catch (RedisException) { return "0-0"; }
        catch (System.TimeoutException) { return "0-0"; }
    }

    static JalnotiaLogEvent? Parse(StreamEntry entry)
    {
        if (entry.Values.Length == 0) return null;
        // Only the first field's value is read; it holds the serialized event.
        var evt = JalnotiaLogSerializer.Deserialize(entry.Values[0].Value.ToString());
        if (evt is null) return null;
        evt.Id = entry.Id.ToString();
        return evt;
    }

    /// <summary>
    /// The id strictly before <paramref name="id"/> — exclusive upper bound.
    /// Falls back to "-" (before everything) when there's no earlier id.
    /// </summary>
    static RedisValue Previous(RedisValue id)
    {
        var raw = id.ToString();
        var dash = raw.IndexOf('-');
        // Returning "-" for a malformed id makes the next range start at the stream's first entry.
        if (dash <= 0
            || !long.TryParse(raw.AsSpan(0, dash), out var ms)
            || !ulong.TryParse(raw.AsSpan(dash + 1), out var seq))
            return "-";

        // Stream ids are "<ms>-<seq>". For example, 1700-5 steps to 1700-4, and 1700-0 steps to
        // 1699-18446744073709551615, the largest id in the previous millisecond.
        if (seq > 0) return string.Create(null, stackalloc char[32], $"{ms}-{seq - 1}");
        if (ms > 0) return string.Create(null, stackalloc char[32], $"{ms - 1}-{ulong.MaxValue}");
        return "-";
    }

    IDatabase? Database()
    {
        try
        {
            _multiplexer ??= _factory();
            if (_multiplexer is null || !_multiplexer.IsConnected) return null;
            // Returns null while disconnected, so every caller turns an outage into an empty
            // result.
            return _multiplexer.GetDatabase();
        }
        catch (RedisException) { return null; }
        catch (System.ObjectDisposedException) { return null; }
    }
}
