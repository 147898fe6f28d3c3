using Microsoft.Extensions.Logging;

namespace Jalnotia.Core.Logging.Panel.Sources;

/// <param name="Event">The log event.</param>
/// <param name="Cursor">A point the next read may resume from.</param>
public sealed record JalnotiaLogTailItem(JalnotiaLogEvent Event, string Cursor);
