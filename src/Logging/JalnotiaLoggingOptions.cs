namespace Jalnotia.Core.Logging;

/// <summary>Who is logging: the names the memory sink's events are listed under.</summary>
public sealed class JalnotiaLoggingOptions
{
    public string? AppName { get; set; }

    public string? Instance { get; set; }

    public string? Environment { get; set; }
}
