/*
 * Plain data shapes for an app and its instances, as sources report them and the source set merges
 * them.
 */
using System;
using System.Collections.Generic;

namespace Jalnotia.Core.Logging.Panel.Sources;

public sealed class JalnotiaLogApp
{
    public string Name { get; set; } = string.Empty;
    public List<JalnotiaLogInstance> Instances { get; set; } = new List<JalnotiaLogInstance>();
}

public sealed class JalnotiaLogInstance
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null counts as never seen when merging.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }
    public string? Environment { get; set; }
    public bool Alive { get; set; }
}
