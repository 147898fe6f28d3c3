namespace Jalnotia.Core.Logging.Panel.Auth;

using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Identifiers for the standalone log-panel authentication.
/// </summary>
public static class JalnotiaLogsAuthDefaults
{
    /// <summary>Authentication scheme name.</summary>
    public const string Scheme = "JalnotiaLogs";

    /// <summary>
    /// Cookie name, deliberately distinct from the host app session cookie so the two
    /// can be cleared independently.
    /// </summary>
    public const string CookieName = ".JalnotiaLogs";
}
