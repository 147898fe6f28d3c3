using System.Collections.Concurrent;
using System.Reflection;

namespace Jalnotia.Core.Logging.Panel;

/// <summary>
/// The panel front end, embedded in the panel assembly so consuming a NuGet
/// package needs nothing else on the file system. Read by manifest name rather
/// than by path, so the same code runs from an IDE build and from CI without
/// guessing where the build tree happens to sit.
/// </summary>
internal static class PanelAssets
{
    private const string Root = "Jalnotia.Core.Logging.Panel.Assets.";

    private static readonly ConcurrentDictionary<string, string> Cache = new();
    private static readonly Assembly Assembly = typeof(PanelAssets).Assembly;

    /// <summary>
    /// Used for the pages the panel cannot run without, where a missing asset should fail loudly
    /// instead of serving an empty page.
    /// </summary>
    public static string Text(string file)
        => Read(file) ?? throw new InvalidOperationException($"panel asset '{file}' is missing from the assembly");

    public static bool TryRead(string file, out string content, out string contentType)
    {
        content = string.Empty;
        contentType = "text/plain";

        // Separators and ".." are refused before any lookup, so a route value can only name a file
        // directly under Root; manifest names join folders with dots, so a path-shaped value has
        // nothing legitimate to match.
        if (file.Contains('/') || file.Contains('\\') || file.Contains(".."))
            return false;

        var loaded = Read(file);
        if (loaded is null)
            return false;

        content = loaded;
        // The type comes from the extension alone, compared lower-case, so "app.JS" is served as
        // JavaScript; anything unlisted goes out as UTF-8 plain text.
        contentType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".html" => "text/html; charset=utf-8",
            ".svg" => "image/svg+xml",
            _ => "text/plain; charset=utf-8",
        };
        return true;
    }

    /// <summary>
    /// GetOrAdd keeps whatever the factory returns for the life of the process, so each asset is
    /// read from the assembly at most about once, and an edited resource is only picked up after a
    /// restart.
    /// </summary>
    private static string? Read(string file)
        => Cache.GetOrAdd(file, static name =>
        {
            using var stream = Assembly.GetManifestResourceStream(Root + name);
            if (stream is null)
                return null!;

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        });
}
