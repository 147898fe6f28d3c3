/*
 * Drives the log panel over HTTP through the test host, covering sign-in and sign-out, the IP gate
 * and how it reads X-Forwarded-For, refusal when no account is usable, lockout, and mounting at
 * another path. Other tests call the option loader, the account store and the password hasher
 * directly, without a host. Each test starts its own host from PanelHost.Settings, which is
 * changed through environment-style keys such as PEACHLOGS_ALLOWEDIPS or section keys such as
 * JalnotiaLogs:MaxFailedAttempts.
 */
using System.Net;
using Jalnotia.Core.Logging.Panel.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace Jalnotia.Core.Logging.Panel.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignInOpensASessionAndSignOutEndsIt()
    {
        await using var host = await PanelHost.StartAsync(PanelHost.Settings());

        // A failed sign-in is answered with a redirect back to the login page, with the notice
        // form-encoded in the query, so spaces arrive as plus signs.
        using (var wrong = await host.SignInAsync(password: "wrong"))
            Assert.Equal("/logs/login?error=Wrong+username+or+password.", wrong.Headers.Location?.OriginalString);

        using (var signedIn = await host.SignInAsync())
        {
            Assert.Equal("/logs/", signedIn.Headers.Location?.OriginalString);
            // Assert.Single requires exactly one Set-Cookie header; the cookie's path is limited
            // to the mount, so the session is not sent to the rest of the site.
            var cookie = Assert.Single(signedIn.Headers.GetValues("Set-Cookie"));
            Assert.StartsWith(".JalnotiaLogs=", cookie);
            Assert.Contains("path=/logs", cookie);
        }

        // The helper takes the path below the mount, unlike the raw client calls further down,
        // which give the full /logs path.
        Assert.Equal("admin", (await host.GetJsonAsync("/api/context")).GetProperty("username").GetString());

        using (var signedOut = await host.Client.PostAsync("/logs/logout", null))
            Assert.Equal("/logs/login", signedOut.Headers.Location?.OriginalString);

        // The same client keeps its cookies, so this 401 shows that logout made the cookie
        // useless, not that the client dropped it.
        using var after = await host.Client.GetAsync("/logs/api/context");
        Assert.Equal(HttpStatusCode.Unauthorized, after.StatusCode);
    }

    [Fact]
    public async Task WithoutASessionTheApiAnswers401AndThePageRedirectsToLogin()
    {
        await using var host = await PanelHost.StartAsync(PanelHost.Settings());

        // The stream and the download are behind the session too, and like the other APIs they
        // answer 401 instead of redirecting, so a script gets a status it can act on.
        foreach (var api in new[] { "/logs/api/context", "/logs/api/logs", "/logs/api/trace/t", "/logs/api/download", "/logs/api/stream" })
        {
            using var response = await host.Client.GetAsync(api);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        // The page itself is sent to the login form instead.
        using var page = await host.Client.GetAsync("/logs/");
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        Assert.Equal("/logs/login", page.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task TheIpGateRefusesOtherAddressesAndBelievesForwardedForOnlyWhenTrusted()
    {
        // The allow-list names a documentation address; every request comes from loopback.
        var listed = ("PEACHLOGS_ALLOWEDIPS", (string?)"192.0.2.0/24");
        await using (var host = await PanelHost.StartAsync(PanelHost.Settings(listed)))
        {
            // Without trust, the header is ignored and the loopback address is checked, so even a
            // listed address in X-Forwarded-For is refused, and the login page is refused as well.
            foreach (var path in new[] { "/logs/login", "/logs/", "/logs/api/logs" })
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Add("X-Forwarded-For", "192.0.2.7");
                using var response = await host.Client.SendAsync(request);
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            }

            using var signIn = await host.SignInAsync();
            // The gate also runs before the sign-in handler, so correct credentials get 403 and
            // not a redirect.
            Assert.Equal(HttpStatusCode.Forbidden, signIn.StatusCode);
        }

        await using (var trusting = await PanelHost.StartAsync(PanelHost.Settings(listed, ("PEACHLOGS_TRUST_FORWARDED", "true"))))
        {
            // The last entry is the one the nearest proxy added.
            using var allowed = new HttpRequestMessage(HttpMethod.Get, "/logs/login");
            allowed.Headers.Add("X-Forwarded-For", "198.51.100.1, 192.0.2.7");
            Assert.Equal(HttpStatusCode.OK, (await trusting.Client.SendAsync(allowed)).StatusCode);

            using var refused = new HttpRequestMessage(HttpMethod.Get, "/logs/login");
            refused.Headers.Add("X-Forwarded-For", "192.0.2.7, 198.51.100.1");
            Assert.Equal(HttpStatusCode.Forbidden, (await trusting.Client.SendAsync(refused)).StatusCode);
        }
    }

    [Fact]
    public async Task WithNoUsableAccountThePanelAnswers503NamingTheProblem()
    {
        // A plain-text value where a hash belongs drops the only account, which leaves no usable
        // account at all.
        await using var host = await PanelHost.StartAsync(PanelHost.Settings(("PEACHLOGS_PASSWORDHASH", "hunter2")));

        foreach (var path in new[] { "/logs/login", "/logs/", "/logs/api/logs" })
        {
            using var response = await host.Client.GetAsync(path);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            var body = await response.Content.ReadAsStringAsync();
            // The body names the account and the reason, so whoever runs the panel can see what to
            // correct.
            Assert.Contains("account 'admin' was ignored: PasswordHash is not a hash", body);
        }

        using var signIn = await host.SignInAsync(password: "hunter2");
        // Signing in with the plain text that was set as the "hash" also gets 503, so no password
        // is checked while the panel is in this state.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, signIn.StatusCode);
    }

    [Fact]
    public async Task AnAddressIsLockedOutAfterMaxFailedAttemptsEvenWithTheRightPassword()
    {
        // With MaxFailedAttempts at 2, two failures are enough to lock the address out.
        await using var host = await PanelHost.StartAsync(PanelHost.Settings(("JalnotiaLogs:MaxFailedAttempts", "2")));

        using (await host.SignInAsync(password: "wrong")) { }
        // An empty username and password also counts as a failure.
        using (await host.SignInAsync(username: "", password: "")) { }

        using var locked = await host.SignInAsync();
        // StartsWith, because more text may follow the notice; the right password is refused once
        // the address is locked.
        Assert.StartsWith("/logs/login?error=Too+many+attempts.+Try+again+in+15+minutes.", locked.Headers.Location?.OriginalString);
        // No session cookie was issued during the lockout.
        using var context = await host.Client.GetAsync("/logs/api/context");
        Assert.Equal(HttpStatusCode.Unauthorized, context.StatusCode);
    }

    [Fact]
    public void AnUnknownUsernameCostsAsMuchAsAWrongPassword()
    {
        // No host here: the store is built from options directly, so only the time taken by
        // Validate is measured.
        var options = new JalnotiaLogsOptions();
        options.Accounts.Add(new JalnotiaLogsAccount { Username = "admin", PasswordHash = PanelHost.PasswordHash });
        var store = new JalnotiaLogsAccountStore(options);

        TimeSpan Time(string username)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Null(store.Validate(username, "wrong", IPAddress.Loopback));
            return watch.Elapsed;
        }

        // Both paths once first, so neither measure includes warming up.
        Time("admin");
        Time("nobody");
        var wrongPassword = Time("admin");
        var unknownUsername = Time("nobody");
        // The bound is loose, needing only more than a quarter of the wrong-password time, so
        // timer noise does not fail the test, while an unknown name that is answered with far less
        // work than a wrong password still does.
        Assert.True(unknownUsername > wrongPassword / 4, $"unknown username {unknownUsername}, wrong password {wrongPassword}");
    }

    [Fact]
    public async Task ThePanelCanBeMountedElsewhereOrAtTheRoot()
    {
        // The mount is given with spaces and without a leading slash, and the assertions show it
        // treated as /internal/logs.
        await using (var host = await PanelHost.StartAsync(PanelHost.Settings(), mount: " internal/logs/ "))
        {
            using var signIn = await host.SignInAsync();
            // SignInAsync posts to the default /logs path, which nothing serves under this mount.
            Assert.Equal(HttpStatusCode.NotFound, signIn.StatusCode);

            using var request = new HttpRequestMessage(HttpMethod.Post, "/internal/logs/login")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "admin", ["password"] = PanelHost.Password }),
            };
            using var response = await host.Client.SendAsync(request);
            Assert.Equal("/internal/logs/", response.Headers.Location?.OriginalString);
            Assert.Contains("path=/internal/logs", Assert.Single(response.Headers.GetValues("Set-Cookie")));
            Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("/internal/logs/api/context")).StatusCode);
        }

        await using (var root = await PanelHost.StartAsync(PanelHost.Settings(), mount: "/"))
        {
            using var response = await root.Client.PostAsync("/login", new FormUrlEncodedContent(
                new Dictionary<string, string> { ["username"] = "admin", ["password"] = PanelHost.Password }));
            Assert.Equal("/", response.Headers.Location?.OriginalString);
            // The semicolon makes sure the cookie path is exactly "/", with no longer path after
            // it.
            Assert.Contains("path=/;", Assert.Single(response.Headers.GetValues("Set-Cookie")));
            Assert.Equal(HttpStatusCode.OK, (await root.Client.GetAsync("/api/context")).StatusCode);
        }
    }

    [Fact]
    public async Task MappingWithoutThePanelServicesFailsAtStartup()
    {
        await using var app = WebApplication.CreateBuilder().Build();
        // Mapping without AddJalnotiaLogPanel fails at once when MapJalnotiaLogs is called, before
        // any request is served; the mount argument can be left out.
        Assert.Throws<InvalidOperationException>(() => app.MapJalnotiaLogs());
    }

    [Fact]
    public void OptionsComeFromTheSectionAndThePeachlogsVariables()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["JalnotiaLogs:Accounts:0:Username"] = "ops",
            ["JalnotiaLogs:Accounts:0:PasswordHash"] = "h1",
            ["JalnotiaLogs:AllowedIps:0"] = "10.0.0.0/8",
            ["JalnotiaLogs:SessionHours"] = "4",
            ["JalnotiaLogs:TrustForwardedFor"] = "true",
            ["JalnotiaLogs:Title"] = "Section title",
            ["JalnotiaLogs:RedisConnectionString"] = "section:6379",
            ["PEACHLOGS_USERNAME"] = "admin",
            ["PEACHLOGS_PASSWORDHASH"] = "h2",
            ["PEACHLOGS_ALLOWEDIPS"] = " 192.0.2.1 , 2001:db8::/32 ,",
            ["PEACHLOGS_SESSION_HOURS"] = "0",
            ["PEACHLOGS_TRUST_FORWARDED"] = "yes",
            ["PEACHLOGS_REQUIRE_HTTPS"] = "False",
            ["PEACHLOGS_TITLE"] = "",
            ["PEACHLOGS_REDIS_CONNECTION"] = "",
        }).Build();

        var options = JalnotiaLogsOptions.Load(config);

        // The account from the section comes first, then the one from the PEACHLOGS_USERNAME and
        // PEACHLOGS_PASSWORDHASH pair is appended after it.
        Assert.Equal(new[] { "ops:h1", "admin:h2" }, options.Accounts.Select(a => a.Username + ":" + a.PasswordHash));
        Assert.Equal(new[] { "192.0.2.1", "2001:db8::/32" }, options.AllowedIps);
        // Unparsable, zero and empty values keep what the section said; a set empty string wins.
        Assert.Equal(4, options.SessionHours);
        // "yes" is not read as a boolean, so the section's true stays.
        Assert.True(options.TrustForwardedFor);
        // "False" is read as a boolean regardless of case and overrides the section's setting.
        Assert.False(options.RequireHttps);
        // The empty title keeps the section's title, while the empty Redis connection below
        // replaces the section's value.
        Assert.Equal("Section title", options.Title);
        Assert.Equal("", options.RedisConnectionString);

        // A half-set pair makes no account.
        var half = JalnotiaLogsOptions.Load(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["PEACHLOGS_USERNAME"] = "admin" }).Build());
        Assert.Empty(half.Accounts);
    }

    [Fact]
    public void AHashVerifiesItsOwnPasswordAndNothingElse()
    {
        var hash = PanelHost.PasswordHash;

        Assert.True(JalnotiaLogsPasswordHasher.IsValidHashFormat(hash));
        Assert.True(JalnotiaLogsPasswordHasher.Verify(hash, PanelHost.Password));
        Assert.False(JalnotiaLogsPasswordHasher.Verify(hash, PanelHost.Password + " "));
        // Hashing the same password again gives a different string, and the earlier hash still
        // verifies, so the check must not compare strings.
        Assert.NotEqual(hash, JalnotiaLogsPasswordHasher.Hash(PanelHost.Password));

        // Plain text, a truncated hash and an unknown scheme id are refused rather than thrown on.
        Assert.False(JalnotiaLogsPasswordHasher.IsValidHashFormat(PanelHost.Password));
        Assert.False(JalnotiaLogsPasswordHasher.Verify(PanelHost.Password, PanelHost.Password));
        var blob = Convert.FromBase64String(hash);
        // The hash is cut to its first 20 bytes.
        Assert.False(JalnotiaLogsPasswordHasher.Verify(Convert.ToBase64String(blob[..20]), PanelHost.Password));
        blob[4] = 9;
        Assert.False(JalnotiaLogsPasswordHasher.Verify(Convert.ToBase64String(blob), PanelHost.Password));
    }
}
