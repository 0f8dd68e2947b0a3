using System.Security.Cryptography;
using System.Text;

namespace Jalnovo.Application.Security;

/// <summary>Token helpers shared by terminal pairing and approvals.</summary>
public static class SecureTokens
{
    /// <summary>A random URL-safe token; SHA-256 of it is what's stored.</summary>
    public static string New(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Hex output is uppercase, so stored hashes must be compared with this same function, not with
    /// another hex encoder.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Random decimal digits for a pairing code — "321-508" reads far better on a till than a hex blob.</summary>
    public static string Digits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));
}
