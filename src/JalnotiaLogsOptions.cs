using Microsoft.Extensions.Configuration;

namespace Jalnotia.Core.Logging.Panel;

/// <summary>
/// Everything a standalone panel needs, and all of it has to be settable from the
/// environment. A log viewer most often runs in its own container with nothing but
/// environment variables, and a host that wires sinks in code has no way to pass a
/// connection string, a directory or an account in.
///
/// Read from the <c>JalnotiaLogs</c> section and from plain <c>PEACHLOGS_*</c> variables.
/// </summary>
public sealed class JalnotiaLogsOptions
{
    public const string SectionName = "JalnotiaLogs";

    /// <summary>
    /// Whether <c>X-Forwarded-For</c> is believed when it names the caller. It must be
    /// off while the panel is reachable directly, because then the header is whatever
    /// the caller chose and an IP allow-list reads nothing but that choice.
    ///
    /// Only turn it on when a proxy you control overwrites the header.
    /// </summary>
    public bool TrustForwardedFor { get; set; }

    /// <summary>
    /// A Redis connection string for the standalone host. When set, the panel uses its own
    /// connection rather than one shared with the app.
    /// </summary>
    public string? RedisConnectionString { get; set; }

    /// <summary>
    /// Accounts. An empty list means no one can log in, which is the right outcome when
    /// the configuration is wrong, rather than a silent default account somewhere.
    /// </summary>
    public List<JalnotiaLogsAccount> Accounts { get; set; } = new();

    /// <summary>
    /// IPv4 or IPv6 addresses, or CIDR ranges. Empty means no restriction, and the
    /// passwords are the whole defence, so a panel reachable from the public internet
    /// belongs behind this list rather than behind better passwords.
    /// </summary>
    public List<string> AllowedIps { get; set; } = new();

    /// <summary>Secure cookies. Needs HTTPS in front of the panel, which a LAN install may not have.</summary>
    public bool RequireHttps { get; set; } = true;

    /// <summary>How long a login stays valid.</summary>
    public int SessionHours { get; set; } = 8;

    /// <summary>Failed logins before an account is locked.</summary>
    public int MaxFailedAttempts { get; set; } = 5;

    public int LockoutMinutes { get; set; } = 15;

    /// <summary>Heading shown on the panel, so several installs on one network can be told apart.</summary>
    public string Title { get; set; } = "Jalnotia logs";

    /// <summary>Rows shown per page.</summary>
    public int DefaultPageSize { get; set; } = 500;

    public int MaxPageSize { get; set; } = 5000;

    /// <summary>Redis key prefix, so several services can share one log store and one panel.</summary>
    public string RedisKeyPrefix { get; set; } = "peachlogs";

    /// <summary>
    /// Reads the environment-level settings. The option binder only sees the section,
    /// so the simple variables and the list forms are added here on top of it.
    /// </summary>
    public static JalnotiaLogsOptions Load(IConfiguration config)
    {
        var options = new JalnotiaLogsOptions();
        // Section values are bound first; the variables below then override or add to them.
        config.GetSection(SectionName).Bind(options);

        // A single account, for the common case of one operator. Both values are required
        // so a half-set variable never creates a working account with a missing half.
        var username = config["PEACHLOGS_USERNAME"];
        var hash = config["PEACHLOGS_PASSWORDHASH"];
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(hash))
        {
            // This account is appended to any accounts from the section, so both forms can be used
            // together.
            options.Accounts.Add(new JalnotiaLogsAccount { Username = username, PasswordHash = hash! });
        }

        var allowed = config["PEACHLOGS_ALLOWEDIPS"];
        if (!string.IsNullOrWhiteSpace(allowed))
        {
            options.AllowedIps = allowed
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }

        // An unparsable value keeps the section value instead of turning the setting off.
        options.TrustForwardedFor = GetBool(config, "PEACHLOGS_TRUST_FORWARDED", options.TrustForwardedFor);
        options.RequireHttps = GetBool(config, "PEACHLOGS_REQUIRE_HTTPS", options.RequireHttps);
        // Zero, negative or unparsable values keep the earlier value. No upper bound applies here;
        // the cookie setup clamps it.
        options.SessionHours = GetInt(config, "PEACHLOGS_SESSION_HOURS", options.SessionHours);

        // An empty title variable is ignored so the heading never goes blank.
        options.Title = config["PEACHLOGS_TITLE"] is { Length: > 0 } t ? t : options.Title;
        // Any non-null value replaces the section value, including an empty string.
        options.RedisConnectionString = config["PEACHLOGS_REDIS_CONNECTION"] ?? options.RedisConnectionString;

        return options;
    }

    private static int GetInt(IConfiguration config, string key, int fallback) =>
        int.TryParse(config[key], out var value) && value > 0 ? value : fallback;

    private static bool GetBool(IConfiguration config, string key, bool fallback) =>
        bool.TryParse(config[key], out var value) ? value : fallback;
}

public sealed class JalnotiaLogsAccount
{
    public string Username { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string? DisplayName { get; set; }
}
