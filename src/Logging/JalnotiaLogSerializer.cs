using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnotia.Core.Logging;

/// <summary>
/// The one JSON form of an event, shared by the files, the Redis entries and the panel's own
/// answers: camelCase names, null members left out, and the level written as its name.
/// </summary>
public static class JalnotiaLogSerializer
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // An explicit null for a non-null member (eg "message": null) makes the line unreadable
        // rather than an event that fails later when it is searched.
        RespectNullableAnnotations = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One line of JSON: the serializer escapes line breaks inside values, so the result can be an
    /// NDJSON line or an SSE data field as it is.
    /// </summary>
    public static string Serialize(JalnotiaLogEvent logEvent)
        => JsonSerializer.Serialize(logEvent, Json);

    /// <summary>The event a line holds, or null for a line that is not one.</summary>
    public static JalnotiaLogEvent? Deserialize(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<JalnotiaLogEvent>(line, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
