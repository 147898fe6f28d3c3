namespace Jalnotia.Core.Logging.Sinks;

/// <summary>
/// The file output of this process: a directory of NDJSON files named
/// <c>{app}-{yyyyMMdd}[-{n}].ndjson</c>, one serialized event a line. Registered as a singleton,
/// it tells the panel where to read.
/// </summary>
public sealed class FileLogSink
{
    public FileLogSink(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }
}
