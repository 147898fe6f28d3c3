using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging;

/// <summary>
/// One log record, the same in every store: a line of an NDJSON file, the first field of a Redis
/// stream entry, or an item of the in-memory ring.
/// </summary>
public sealed class JalnotiaLogEvent
{
    /// <summary>The store's own id for the record where it has one, eg a Redis stream id.</summary>
    public string? Id { get; set; }

    public DateTime TimestampUtc { get; set; }

    public string App { get; set; } = string.Empty;

    public string Instance { get; set; } = string.Empty;

    public string Environment { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public LogLevel Level { get; set; }

    public string Message { get; set; } = string.Empty;

    public string? Exception { get; set; }

    public string? TraceId { get; set; }

    public string? CorrelationId { get; set; }

    public Dictionary<string, string?>? Properties { get; set; }
}
