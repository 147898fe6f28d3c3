namespace Jalnotia.Core.Logging;

/// <summary>
/// Where the logging code reports its own problems. Standard error rather than a logger, since a
/// logger may be the very thing that is broken.
/// </summary>
public static class JalnotiaLogDiagnostics
{
    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromMinutes(1);
    private static readonly Dictionary<string, DateTime> LastReported = new();

    public static void Report(string message)
        => Console.Error.WriteLine($"{DateTime.UtcNow:O} Jalnotia.Core.Logging: {message}");

    /// <summary>
    /// For problems that repeat on every poll: the first report of a key is written, and further
    /// ones are dropped until a minute has passed.
    /// </summary>
    public static void ReportThrottled(string key, string message)
    {
        var now = DateTime.UtcNow;
        lock (LastReported)
        {
            if (LastReported.TryGetValue(key, out var last) && now - last < ThrottleWindow)
            {
                return;
            }

            LastReported[key] = now;
        }

        Report(message);
    }
}
