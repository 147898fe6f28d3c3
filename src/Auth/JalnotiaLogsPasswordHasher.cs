namespace Jalnotia.Core.Logging.Panel.Auth;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// PBKDF2-SHA512 password hashing, dependency-free.
/// </summary>
/// <remarks>
/// <para>
/// Every parameter is inside the hash string, so the PBKDF2 figures can be raised later
/// without breaking old hashes.
/// </para>
/// Hash format: one format-marker byte, a network-order UInt32 scheme id, a
/// network-order UInt32 iteration count, a network-order UInt32 salt length, the
/// salt bytes, then the subkey - base64 encoded.
/// </remarks>
public static class JalnotiaLogsPasswordHasher
{
    private const byte FormatMarker = 1;

    private const int SaltBytes = 16;

    private const int SubkeyBytes = 32;

    /// <summary>OWASP-recommended minimum for PBKDF2-HMAC-SHA512.</summary>
    private const int Iterations = 210000;

    /// <summary>Scheme ids stored in the hash.</summary>
    private const uint PrfSha512 = 2;
    /// <summary>
    /// Hashes a password for storage in configuration.
    /// </summary>
    /// <param name="password">Plaintext password.</param>
    /// <returns>The opaque hash string to store in <c>JalnotiaLogs:Accounts</c>.</returns>
    public static string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var subkey = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA512, SubkeyBytes);

        // Header is 13 bytes: marker at 0, scheme id at 1, iterations at 5, salt length at 9; salt
        // starts at 13. With 16-byte salt and 32-byte subkey the blob is 61 bytes.
        var blob = new byte[1 + 4 + 4 + 4 + salt.Length + subkey.Length];
        blob[0] = FormatMarker;

        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(1), PrfSha512);
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(5), (uint)Iterations);
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(9), (uint)salt.Length);
        salt.CopyTo(blob.AsSpan(13));
        subkey.CopyTo(blob.AsSpan(13 + salt.Length));

        return Convert.ToBase64String(blob);
    }
    /// <summary>
    /// Whether a configured value looks like a hash rather than a plaintext mistake.
    /// </summary>
    /// <remarks>
    /// This is what stops a plaintext password sitting in <c>appsettings.json</c>:
    /// a value of the wrong shape is rejected outright rather than being hashed and
    /// compared, so an operator cannot quietly run with one.
    /// </remarks>
    /// <param name="candidate">The configured <c>PasswordHash</c> value.</param>
    public static bool IsValidHashFormat(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // Values decoding to more than 512 bytes fail TryFromBase64String and are treated as not a
        // hash.
        Span<byte> buffer = stackalloc byte[512];

        if (!Convert.TryFromBase64String(candidate, buffer, out var decoded))
        {
            return false;
        }

        // Only the marker and a minimum length are checked here; header fields are validated in
        // Verify.
        return decoded >= 14 && buffer[0] == FormatMarker;
    }
    /// <summary>
    /// Constant-time verification.
    /// </summary>
    /// <param name="hash">Stored hash from configuration.</param>
    /// <param name="password">Supplied password.</param>
    /// <returns><c>true</c> when the password matches; <c>false</c> on any malformation.</returns>
    /// <remarks>
    /// Malformed input returns <c>false</c> rather than throwing so a bad
    /// configuration value degrades to a denied login.
    /// </remarks>
    public static bool Verify(string? hash, string? password)
    {
        // Re-checks the format so malformed stored values return false before any header read.
        if (string.IsNullOrEmpty(password) || !IsValidHashFormat(hash))
        {
            return false;
        }

        byte[] blob;

        try
        {
            blob = Convert.FromBase64String(hash!);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            var prf = BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(1));
            var iterations = (int)BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(5));
            // A salt length above int.MaxValue casts to a negative number and is rejected by the
            // bounds check below.
            var saltLength = (int)BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(9));

            // Requires at least one subkey byte after the salt, so the subkey length is always
            // positive.
            if (saltLength < 8 || iterations < 1 || blob.Length <= 13 + saltLength)
            {
                return false;
            }

            // Stored scheme ids are read back as written, so hashes using SHA1 or SHA256 ids still
            // verify.
            var algorithm = prf switch
            {
                0 => HashAlgorithmName.SHA1,
                1 => HashAlgorithmName.SHA256,
                PrfSha512 => HashAlgorithmName.SHA512,
                _ => default,
            };

            if (algorithm == default)
            {
                return false;
            }

            var salt = blob.AsSpan(13, saltLength).ToArray();
            var expected = blob.AsSpan(13 + saltLength).ToArray();

            // Uses the stored iteration count and subkey length, which is what lets old hashes
            // keep verifying after the constants change.
            var actual = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, iterations, algorithm, expected.Length);

            // Fixed-time comparison so timing does not reveal how many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            return false;
        }
    }
}
