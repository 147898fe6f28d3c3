using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// Every store the panel can read, held in priority order.
/// The panel picks between them; everything else in this assembly is one of these or talks to one.
/// </summary>
public sealed class JalnotiaLogSourceSet
{
    private readonly IReadOnlyList<IJalnotiaLogSource> _sources;

    public JalnotiaLogSourceSet( IEnumerable<IJalnotiaLogSource> sources )
    {
        _sources = sources.ToList();
    }

    public IReadOnlyList<IJalnotiaLogSource> All => _sources;

    /// <summary>
    /// Returns the first available source in priority order, or null when none answers.
    /// </summary>
    public async Task<IJalnotiaLogSource?> ChooseAsync( CancellationToken cancellationToken )
    {
        foreach( var source in _sources )
        {
            if( await source.IsAvailableAsync( cancellationToken ).ConfigureAwait( false ) )
                return source;
        }

        return null;
    }

    /// <summary>
    /// Union the instances every available store knows about, so the grid lists everything a fleet
    /// has written - not just what this router has in memory.
    /// </summary>
    public async Task<IReadOnlyList<JalnotiaLogApp>> GetAppsAsync( CancellationToken cancellationToken )
    {
        var merged = new Dictionary<string, JalnotiaLogApp>( StringComparer.OrdinalIgnoreCase );

        foreach( var source in _sources )
        {
            // Unavailable stores are skipped rather than failing the list, so one unreachable
            // store only hides its own instances.
            if( !await source.IsAvailableAsync( cancellationToken ).ConfigureAwait( false ) )
                continue;

            foreach( var app in await source.GetAppsAsync( cancellationToken ).ConfigureAwait( false ) )
            {
                if( !merged.TryGetValue( app.Name, out var existing ) )
                {
                    // The first store to name an app owns the stored object, and later stores'
                    // instances are merged into it, mutating that object.
                    merged[ app.Name ] = app;
                    continue;
                }

                foreach( var instance in app.Instances )
                {
                    var match = existing.Instances.FirstOrDefault( i => string.Equals( i.Name, instance.Name, StringComparison.OrdinalIgnoreCase ) );

                    if( match is null )
                        existing.Instances.Add( instance );
                    else if( instance.LastSeenUtc > match.LastSeenUtc )
                    {
                        match.LastSeenUtc = instance.LastSeenUtc;
                        match.Alive = instance.Alive;
                        // Environment is only filled in when missing, so a value from a
                        // higher-priority store is never overwritten.
                        match.Environment ??= instance.Environment;
                    }
                }
            }
        }

        // Sorted by name ignoring case so the grid order does not depend on which store answered
        // first.
        return merged.Values.OrderBy( a => a.Name, StringComparer.OrdinalIgnoreCase ).ToList();
    }
}
