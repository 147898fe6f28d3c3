namespace Jalnotia.Core.Logging.Panel.Auth;

using System.Collections.Concurrent;
using System.Net;

/// <summary>
/// Configuration-backed operator account store plus the per-IP lockout ledger.
/// </summary>
/// <remarks>
/// The lockout ledger is in memory and therefore per-instance.
/// </remarks>
public sealed class JalnotiaLogsAccountStore
{
    /// <summary>
    /// Options are read once here; later changes to the bound options do not reach lockout
    /// thresholds or accounts.
    /// </summary>
    private readonly JalnotiaLogsOptions _options;
    /// <summary>
    /// Usernames match case-insensitively, so "Admin" and "admin" are one account and the later
    /// entry wins.
    /// </summary>
    private readonly Dictionary<string, JalnotiaLogsAccount> _accounts =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the address text, with every address-less caller sharing the single "unknown" entry
    /// and its lockout.
    /// </summary>
    private readonly ConcurrentDictionary<string, Attempts> _failures =
        new();
    /// <summary>Checked in place of an unknown username's hash, so it pays for PBKDF2 too.</summary>
    private static readonly string UnknownUserHash = JalnotiaLogsPasswordHasher.Hash(Guid.NewGuid().ToString());
    /// <param name="options">The resolved options snapshot.</param>
    public JalnotiaLogsAccountStore(JalnotiaLogsOptions options)
    {
        _options = options;

        var problems = new List<string>();

        foreach (var account in options.Accounts)
        {
            if (string.IsNullOrWhiteSpace(account.Username))
            {
                problems.Add("an account with no Username was ignored");
                continue;
            }

            if (!JalnotiaLogsPasswordHasher.IsValidHashFormat(account.PasswordHash))
            {
                problems.Add(
                    $"account '{account.Username}' was ignored: PasswordHash is not a hash. "
                    + "Generate one with JalnotiaLogsPasswordHasher.Hash(password) - a plaintext "
                    + "password is never accepted here.");
                continue;
            }

            // Indexer assignment, not Add, so a duplicate username overwrites instead of throwing
            // at startup.
            _accounts[account.Username] = account;
        }

        Problems = problems;

        foreach (var problem in problems)
        {
            JalnotiaLogDiagnostics.Report($"log panel config: {problem}");
        }

        if (_accounts.Count == 0)
        {
            JalnotiaLogDiagnostics.Report(
                "log panel has no usable accounts and will serve 503. Configure "
                + "JalnotiaLogs:Accounts (or PEACHLOGS_USERNAME / PEACHLOGS_PASSWORDHASH).");
        }
    }
    /// <summary>Problems found at configuration time.</summary>
    public IReadOnlyList<string> Problems { get; }
    /// <summary>Whether any account is usable.</summary>
    public bool IsConfigured => _accounts.Count > 0;
    /// <summary>How many usable accounts were loaded.</summary>
    public int AccountCount => _accounts.Count;
    /// <summary>
    /// Whether calls for an address are burning attempts. Callers should check this
    /// BEFORE calling <see cref="Validate"/> so a locked address is turned away
    /// without paying for a password hash.
    /// </summary>
    /// <param name="address">The caller address.</param>
    /// <param name="remaining">Time until the lockout lifts.</param>
    public bool IsLockedOut(IPAddress? address, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        var key = address?.ToString() ?? "unknown";

        // Below the threshold nothing is locked, and a count at or above MaxFailedAttempts locks
        // regardless of age until the window passes.
        if (!_failures.TryGetValue(key, out var record) || record.Count < _options.MaxFailedAttempts)
        {
            return false;
        }

        // The window runs from the most recent failure, so each failure while locked would push
        // the lift time out again.
        var until = record.Last.AddMinutes(_options.LockoutMinutes);

        if (DateTime.UtcNow >= until)
        {
            // An expired lockout clears the whole counter, giving the address a fresh
            // MaxFailedAttempts.
            _failures.TryRemove(key, out _);
            return false;
        }

        remaining = until - DateTime.UtcNow;
        return true;
    }
    /// <summary>
    /// Verifies a username/password pair, tracking failures per caller address.
    /// Never discloses which half of the pair was wrong.
    /// </summary>
    /// <param name="username">Supplied username.</param>
    /// <param name="password">Supplied password.</param>
    /// <param name="address">Caller address used for the lockout ledger.</param>
    /// <returns>The matching account, or <c>null</c>.</returns>
    public JalnotiaLogsAccount? Validate(string? username, string? password, IPAddress? address)
    {
        var key = address?.ToString() ?? "unknown";

        // Blank input still counts as a failure so empty submissions cannot probe without cost.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            RecordFailure(key);
            return null;
        }

        // An unknown username and a wrong password take the same path, so the response does not
        // reveal which was wrong; '|' runs both halves, so an unknown username pays for PBKDF2 too.
        if (!_accounts.TryGetValue(username, out var account)
            | !JalnotiaLogsPasswordHasher.Verify(account?.PasswordHash ?? UnknownUserHash, password))
        {
            RecordFailure(key);
            return null;
        }

        // A success wipes the address's failure history entirely.
        _failures.TryRemove(key, out _);
        return account;
    }

    private void RecordFailure(string key)
    {
        // Each failure restamps Last with the current time, so the lockout window tracks the
        // latest attempt.
        _failures.AddOrUpdate(
            key,
            _ => new Attempts(1, DateTime.UtcNow),
            (_, existing) => new Attempts(existing.Count + 1, DateTime.UtcNow));
    }

    /// <summary>A failure counter with the time of its most recent failure.</summary>
    private readonly record struct Attempts(int Count, DateTime Last);
}
