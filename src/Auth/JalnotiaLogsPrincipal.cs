namespace Jalnotia.Core.Logging.Panel.Auth;

using System.Security.Claims;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

/// <summary>Builds the cookie principal for an authenticated operator.</summary>
internal static class JalnotiaLogsPrincipal
{
    /// <summary>
    /// Creates a cookie principal.
    /// </summary>
    /// <param name="account">The operator account.</param>
    /// <remarks>
    /// Kept deliberately small - it is carried in the cookie on every request.
    /// </remarks>
    public static ClaimsPrincipal Create(JalnotiaLogsAccount account)
    {
        // Passing the scheme as authentication type marks the identity as authenticated.
        var identity = new ClaimsIdentity(JalnotiaLogsAuthDefaults.Scheme);

        // ClaimsIdentity uses ClaimTypes.Name for Identity.Name, so UsernameAsync reads the
        // username back through it.
        identity.AddClaim(
            new Claim(ClaimTypes.Name, account.Username));

        if (!string.IsNullOrWhiteSpace(account.DisplayName))
        {
            identity.AddClaim(new Claim("display_name", account.DisplayName));
        }

        return new ClaimsPrincipal(identity);
    }
    /// <summary>
    /// The signed-in username for a request, or <c>null</c> when there is none.
    /// </summary>
    /// <remarks>
    /// Only the panel's own scheme is consulted, so no other sign-in stands in for it.
    /// </remarks>
    /// <param name="context">Current request.</param>
    public static async Task<string?> UsernameAsync(HttpContext context)
    {
        // Authenticates against the panel scheme explicitly rather than the app's default scheme.
        var result = await context.AuthenticateAsync(JalnotiaLogsAuthDefaults.Scheme);
        return result.Succeeded ? result.Principal?.Identity?.Name : null;
    }
}
