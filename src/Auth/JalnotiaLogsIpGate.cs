namespace Jalnotia.Core.Logging.Panel.Auth;

using System.Net;

using Microsoft.AspNetCore.Http;

/// <summary>
/// Optional source-address allow-list (<c>JalnotiaLogs:AllowedIps</c>).
/// </summary>
/// <remarks>
/// Left empty it does nothing: every address is allowed.
/// </remarks>
public sealed class JalnotiaLogsIpGate
{
    private readonly bool _trustForwardedFor;
    private readonly List<IPNetwork> _networks = new();
    /// <param name="options">The resolved options snapshot.</param>
    public JalnotiaLogsIpGate(JalnotiaLogsOptions options)
    {
        _trustForwardedFor = options.TrustForwardedFor;

        // Entries that fail to parse are dropped, so a list whose entries all fail to parse leaves
        // the gate disabled and allows everyone.
        foreach (var entry in options.AllowedIps)
        {
            if (TryParse(entry, out var network))
            {
                _networks.Add(network);
            }
            else
            {
                JalnotiaLogDiagnostics.Report(
                    $"log panel: ignoring unparseable JalnotiaLogs:AllowedIps entry '{entry}'");
            }
        }
    }
    /// <summary>Whether an allow-list is configured at all.</summary>
    public bool IsEnabled => _networks.Count > 0;
    /// <summary>
    /// Whether an address is permitted. Always permitted when no list is configured.
    /// </summary>
    /// <param name="address">The caller address.</param>
    public bool IsAllowed(IPAddress? address)
    {
        if (_networks.Count == 0)
        {
            return true;
        }

        // With a list configured, a request with no known address is refused.
        if (address is null)
        {
            return false;
        }

        // A dual-stack socket reports IPv4 peers as ::ffff:a.b.c.d; mapping back lets them match
        // IPv4 entries.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        foreach (var network in _networks)
        {
            if (network.Contains(address))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// The address a request should be judged by.
    /// </summary>
    /// <param name="context">Current request.</param>
    /// <returns>
    /// The last <c>X-Forwarded-For</c> entry (the one added by the nearest proxy)
    /// when forwarded addresses are trusted and it parses, otherwise the socket peer.
    /// </returns>
    public IPAddress? Resolve(HttpContext context)
    {
        // Only honoured when configured, since the header is client-supplied unless a proxy
        // overwrites it.
        if (_trustForwardedFor && context.Request.Headers.TryGetValue("X-Forwarded-For", out var forwarded))
        {
            // Repeated headers are combined by taking the last header value, then its last
            // comma-separated entry.
            var last = forwarded.Count > 0 ? forwarded[forwarded.Count - 1] : null;

            // An unparseable last entry falls back to the socket peer rather than to an earlier
            // entry.
            if (last is not null
                && IPAddress.TryParse(
                    last.Split(',', StringSplitOptions.None)[^1].Trim(),
                    out var parsed))
            {
                return parsed;
            }
        }

        return context.Connection.RemoteIpAddress;
    }

    private static bool TryParse(string entry, out IPNetwork network)
    {
        if (!entry.Contains('/'))
        {
            if (IPAddress.TryParse(entry, out var single))
            {
                // A bare address becomes a single-host network: /32 for IPv4, /128 for IPv6.
                var bits = single.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
                network = new IPNetwork(single, bits);
                return true;
            }

            network = default;
            return false;
        }

        return IPNetwork.TryParse(entry, out network);
    }
}
