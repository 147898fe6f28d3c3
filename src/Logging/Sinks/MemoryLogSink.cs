namespace Jalnotia.Core.Logging.Sinks;

/// <summary>
/// The latest events of this process in a ring of fixed capacity; the oldest is overwritten once
/// it is full. Every event is numbered in the order it was emitted, and that number, not a place
/// in the ring, is what a reader follows.
/// </summary>
/// <remarks>Thread-safe: the app emits while the panel reads.</remarks>
public sealed class MemoryLogSink
{
    private readonly object _gate = new();
    private readonly JalnotiaLogEvent[] _ring;
    private long _cursor;

    public MemoryLogSink(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _ring = new JalnotiaLogEvent[capacity];
    }

    /// <summary>How many events were ever emitted, which is also the number the next one gets.</summary>
    public long Cursor
    {
        get
        {
            lock (_gate)
            {
                return _cursor;
            }
        }
    }

    public void Emit(JalnotiaLogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        lock (_gate)
        {
            _ring[_cursor % _ring.Length] = logEvent;
            _cursor++;
        }
    }

    /// <summary>Up to <paramref name="max"/> retained events, newest first.</summary>
    public IReadOnlyList<JalnotiaLogEvent> Snapshot(int max)
    {
        lock (_gate)
        {
            var count = (int)Math.Min(Math.Min(_cursor, _ring.Length), Math.Max(max, 0));
            var result = new List<JalnotiaLogEvent>(count);
            for (var n = _cursor - 1; result.Count < count; n--)
            {
                result.Add(_ring[n % _ring.Length]);
            }

            return result;
        }
    }

    /// <summary>
    /// The retained events numbered <paramref name="next"/> and up, oldest first.
    /// </summary>
    /// <param name="next">The number of the first event wanted.</param>
    /// <param name="reached">The cursor at this moment, where the next call carries on.</param>
    /// <param name="missed">How many events from <paramref name="next"/> on were already overwritten.</param>
    public IReadOnlyList<JalnotiaLogEvent> Since(long next, out long reached, out long missed)
    {
        lock (_gate)
        {
            reached = _cursor;
            var oldest = Math.Max(0, _cursor - _ring.Length);
            var start = Math.Max(next, oldest);
            missed = Math.Max(0, oldest - Math.Max(next, 0));

            var result = new List<JalnotiaLogEvent>((int)Math.Max(0, reached - start));
            for (var n = start; n < reached; n++)
            {
                result.Add(_ring[n % _ring.Length]);
            }

            return result;
        }
    }
}
