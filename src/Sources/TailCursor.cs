using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <summary>
/// The JSON document that rides in a tail cursor: one position per app (a
/// stream id, or a file position), Base64-encoded.
/// </summary>
/// <remarks>
/// Each app is tracked independently, so an app the panel learns about
/// mid-tail gets <em>seeded</em> at its current tail — never read from the
/// stream's start.
/// </remarks>
internal static class TailCursor
{
    public static Dictionary<string, string> Parse(string? cursor)
    {
        // Names compare case-insensitively, matching the app lookup in RedisLogSource.
        var positions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null or blank cursor means a fresh tail: every app is seeded at its newest entry.
        if (string.IsNullOrWhiteSpace(cursor)) return positions;

        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (parsed is not null)
                foreach (var pair in parsed) positions[pair.Key] = pair.Value;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // An unreadable cursor is treated as empty: every app is seeded
            // at its newest entry.
        }

        return positions;
    }

    /// <summary>
    /// The dictionary is serialized whole on every call, so the cursor's size grows with the number
    /// of apps tracked.
    /// </summary>
    public static string Write(Dictionary<string, string> positions)
    {
        var json = JsonSerializer.Serialize(positions);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }
}
