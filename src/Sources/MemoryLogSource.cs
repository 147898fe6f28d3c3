/*
 * Serves the panel from the in-memory sink, always reports itself available, and lists a single
 * app and instance taken from the options. Queries filter a full sink snapshot up to the limit.
 * Tailing polls the sink every 300 ms with a numeric cursor and emits a synthetic warning when
 * events were evicted before the follower read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalnotia.Core.Logging.Sinks;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// The rings. Always present, answers nothing older than what is already in memory, and is the whole
/// panel when nothing else is configured.
/// </summary>
public sealed class MemoryLogSource : IJalnotiaLogSource
{
    private const int PollMs = 300;

    private readonly MemoryLogSink _sink;
    private readonly JalnotiaLoggingOptions _options;

    public MemoryLogSource( MemoryLogSink sink, JalnotiaLoggingOptions options )
    {
        _sink = sink;
        _options = options;
    }

    public string Name => "memory";

    public Task<bool> IsAvailableAsync( CancellationToken cancellationToken ) => Task.FromResult( true );

    public Task<IReadOnlyList<JalnotiaLogApp>> GetAppsAsync( CancellationToken cancellationToken )
    {
        return Task.FromResult<IReadOnlyList<JalnotiaLogApp>>(
            new[]
            {
                new JalnotiaLogApp
                {
                    // Synthetic uses the same fallbacks, so its warnings carry the names this
                    // listing shows.
                    Name = _options.AppName ?? "JalnotiaCore",
                    Instances = { new JalnotiaLogInstance { Name = _options.Instance ?? Environment.MachineName, LastSeenUtc = DateTime.UtcNow, Environment = _options.Environment, Alive = true } }
                }
            } );
    }

    public Task<IReadOnlyList<JalnotiaLogEvent>> QueryAsync( LogQuery query, CancellationToken cancellationToken )
    {
        // Capacity is capped at 512 so a large limit does not preallocate a large list.
        var results = new List<JalnotiaLogEvent>( Math.Min( query.Limit, 512 ) );
        // Results are the first Limit matches, in the order Snapshot returns them.
        var snapshot = _sink.Snapshot( int.MaxValue );

        foreach( var logEvent in snapshot )
        {
            if( query.Matches( logEvent ) )
            {
                results.Add( logEvent );
                if( results.Count >= query.Limit )
                    break;
            }
        }

        return Task.FromResult<IReadOnlyList<JalnotiaLogEvent>>( results );
    }

    public async IAsyncEnumerable<JalnotiaLogTailItem> TailAsync( LogQuery query, string? cursor, [EnumeratorCancellation] CancellationToken cancellationToken )
    {
        // The cursor is the sink's own counter: an event's place in what was emitted, not in the ring,
        // so eviction moves nothing and a lap that outran the follower is measured rather than guessed.
        var next = long.TryParse( cursor, out var parsed ) ? parsed : _sink.Cursor;

        // A missing or unparseable cursor starts at the sink's current position, so only events
        // emitted after the call are followed.
        while( !cancellationToken.IsCancellationRequested )
        {
            var batch = _sink.Since( next, out var reached, out var missed );

            // The gap notice is yielded without Matches, so it appears even when the query would
            // exclude Warning events.
            if( missed > 0 )
                yield return new JalnotiaLogTailItem( Synthetic( $"the panel fell {missed} events behind the in-memory buffer; those lines are only in the file or Redis" ), reached.ToString() );

            foreach( var logEvent in batch )
            {
                if( !query.Matches( logEvent ) )
                    continue;

                // Every item in a batch carries reached, the position after the whole batch, so
                // resuming from it skips events the filter rejected instead of rereading them.
                yield return new JalnotiaLogTailItem( logEvent, reached.ToString() );
            }

            next = reached;

            try
            {
                await Task.Delay( PollMs, cancellationToken ).ConfigureAwait( false );
            }
            catch( OperationCanceledException )
            {
                // Cancellation during the delay ends the stream quietly rather than throwing to
                // the consumer.
                yield break;
            }
        }
    }

    private JalnotiaLogEvent Synthetic( string message )
    {
        return new JalnotiaLogEvent
        {
            TimestampUtc = DateTime.UtcNow,
            App = _options.AppName ?? "JalnotiaCore",
            Instance = _options.Instance ?? Environment.MachineName,
            Environment = _options.Environment ?? string.Empty,
            Level = Microsoft.Extensions.Logging.LogLevel.Warning,
            Category = "Jalnotia.Core.Logging.Panel",
            Message = message
        };
    }
}
