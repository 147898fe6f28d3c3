/*
 * Holds one set of log filters, which FromRequest builds from an HTTP query string and Matches
 * applies to each event. Matches runs the field checks first and only then falls back to
 * MatchesText, which searches the message, exception, category and property values. FromRequest
 * drops blank or unparseable parameters, so missing input leaves that filter off rather than
 * failing the request.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// The filters a panel asks of a source.
/// One shape for memory, the file channel, file and Redis - whatever can't be answered server-side
/// is added here too, so the client filters and the server filters never describe two different things.
/// </summary>
public sealed class LogQuery
{
    public string[]? Apps { get; set; }
    public string? Instance { get; set; }
    public string? Environment { get; set; }
    public LogLevel MinLevel { get; set; } = LogLevel.Trace;
    public string? Text { get; set; }
    public string? Category { get; set; }
    public string? TraceId { get; set; }
    public string? CorrelationId { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int Limit { get; set; } = 500;

    /// <summary>The predicate every source applies once it has its candidates.</summary>
    public bool Matches( JalnotiaLogEvent logEvent )
    {
        // LogLevel values are ordered, so a MinLevel of Warning rejects Information and passes
        // Error and Critical.
        if( logEvent.Level < MinLevel )
            return false;

        // A null or empty Apps list means any app; otherwise the app must equal one entry,
        // ignoring case.
        if( Apps?.Length > 0 && !Apps.Contains( logEvent.App, StringComparer.OrdinalIgnoreCase ) )
            return false;

        if( !string.IsNullOrEmpty( Instance ) && !string.Equals( Instance, logEvent.Instance, StringComparison.OrdinalIgnoreCase ) )
            return false;

        if( !string.IsNullOrEmpty( Environment ) && !string.Equals( Environment, logEvent.Environment, StringComparison.OrdinalIgnoreCase ) )
            return false;

        // Category is a substring match, unlike the exact matches for instance, trace and
        // correlation ids.
        if( !string.IsNullOrEmpty( Category ) && logEvent.Category.IndexOf( Category, StringComparison.OrdinalIgnoreCase ) < 0 )
            return false;

        if( !string.IsNullOrEmpty( TraceId ) && !string.Equals( TraceId, logEvent.TraceId, StringComparison.OrdinalIgnoreCase ) )
            return false;

        if( !string.IsNullOrEmpty( CorrelationId ) && !string.Equals( CorrelationId, logEvent.CorrelationId, StringComparison.OrdinalIgnoreCase ) )
            return false;

        // Both bounds are inclusive, so an event stamped exactly at From or To is kept.
        if( From.HasValue && logEvent.TimestampUtc < From.Value )
            return false;

        if( To.HasValue && logEvent.TimestampUtc > To.Value )
            return false;

        return MatchesText( logEvent );
    }

    private bool MatchesText( JalnotiaLogEvent logEvent )
    {
        if( string.IsNullOrEmpty( Text ) )
            return true;

        if( logEvent.Message.IndexOf( Text, StringComparison.OrdinalIgnoreCase ) >= 0 )
            return true;

        // A null exception or property value makes the comparison false, so the search falls
        // through to the next check.
        if( logEvent.Exception?.IndexOf( Text, StringComparison.OrdinalIgnoreCase ) >= 0 )
            return true;

        if( logEvent.Category.IndexOf( Text, StringComparison.OrdinalIgnoreCase ) >= 0 )
            return true;

        if( logEvent.Properties is null )
            return false;

        foreach( var kv in logEvent.Properties )
        {
            if( kv.Value?.IndexOf( Text, StringComparison.OrdinalIgnoreCase ) >= 0 )
                return true;
        }

        return false;
    }

    /// <summary>
    /// Turn the query string into a query. Unparseable values are ignored rather than
    /// failing the request - a panel that errored because someone typed "minutes=ten"
    /// has traded an empty result for no result at all.
    /// </summary>
    public static LogQuery FromRequest( HttpRequest request, int defaultLimit, int maxLimit )
    {
        // Blank parameters become null through Trim and Split, which leaves the matching filter
        // off.
        var query = new LogQuery
        {
            Apps = Split( request.Query[ "app" ] ),
            Instance = Trim( request.Query[ "instance" ] ),
            Environment = Trim( request.Query[ "env" ] ),
            Text = Trim( request.Query[ "q" ] ),
            Category = Trim( request.Query[ "category" ] ),
            TraceId = Trim( request.Query[ "trace" ] ),
            CorrelationId = Trim( request.Query[ "correlation" ] ),
            Limit = defaultLimit
        };

        if( Enum.TryParse<LogLevel>( request.Query[ "level" ], ignoreCase: true, out var level ) )
            query.MinLevel = level;

        // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal converts
        // one with an offset, so From and To compare against UTC timestamps.
        if( DateTime.TryParse( request.Query[ "from" ], null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var from ) )
            query.From = from;

        if( DateTime.TryParse( request.Query[ "to" ], null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var to ) )
            query.To = to;

        // minutes wins over from when both are given: minutes=15 sets From to fifteen minutes
        // before now, and zero or negative values are ignored.
        if( int.TryParse( request.Query[ "minutes" ], out var minutes ) && minutes > 0 )
            query.From = DateTime.UtcNow.AddMinutes( -minutes );

        if( int.TryParse( request.Query[ "limit" ], out var limit ) && limit > 0 )
            query.Limit = limit;

        // Clamping runs after all overrides, so limit=5000 with maxLimit 1000 gives 1000, and a
        // defaultLimit of 0 becomes 1; Math.Clamp throws if maxLimit is below 1.
        query.Limit = Math.Clamp( query.Limit, 1, maxLimit );

        return query;
    }

    private static string? Trim( string? value ) => string.IsNullOrWhiteSpace( value ) ? null : value.Trim();

    private static string[]? Split( Microsoft.Extensions.Primitives.StringValues values )
    {
        // Each repeated value may hold a comma list: app=a,b&app=B yields a and b, with whitespace
        // trimmed and case-insensitive duplicates removed.
        var result = values.SelectMany( v => ( v ?? string.Empty ).Split( ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries ) )
            .Distinct( StringComparer.OrdinalIgnoreCase )
            .ToArray();

        // An empty result becomes null, which Matches treats as no app filter.
        return result.Length > 0 ? result : null;
    }
}
