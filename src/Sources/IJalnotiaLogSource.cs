namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// A backend the log panel can read from.
/// </summary>
public interface IJalnotiaLogSource
{
    /// <summary>Stable identifier used in <c>JalnotiaLogs:Source</c>.</summary>
    string Name { get; }
    /// <summary>Whether the backend is reachable right now.</summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    /// <summary>Distinct sources seen in the currently retained logs.</summary>
    public Task<IReadOnlyList<JalnotiaLogApp>> GetAppsAsync(CancellationToken cancellationToken);
    /// <summary>Returns matching events, bounded by <see cref="LogQuery.Limit"/>.</summary>
    public Task<IReadOnlyList<JalnotiaLogEvent>> QueryAsync(LogQuery query, CancellationToken cancellationToken);
    /// <summary>
    /// Every event strictly after <paramref name="cursor"/>, oldest first, for the live
    /// view.
    /// </summary>
    /// <param name="query">Filters, reusing the history view's shape.</param>
    /// <param name="cursor">
    /// Opaque high-water mark as returned by <see cref="JalnotiaLogTailItem.Cursor"/>;
    /// empty starts from now.
    /// </param>
    /// <param name="cancellationToken">Ends the stream.</param>
    public IAsyncEnumerable<JalnotiaLogTailItem> TailAsync(
        LogQuery query, string? cursor, CancellationToken cancellationToken);
}
