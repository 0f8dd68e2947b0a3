using System.Security.Cryptography;
using System.Text;
using Jalnovo.Application.Security;

namespace Jalnovo.Infrastructure.Security;

/// <summary>
/// PBKDF2-SHA256 over the peppered secret, with a salt of its own per hash, kept as
/// <c>pbkdf2$iterations$salt$hash</c>. The lookup is an HMAC of the PIN under the pepper: the same PIN
/// always gives the same value, and without the pepper the value says nothing.
/// </summary>
public sealed class PinHasher(ServerSecrets secrets) : IPinHasher
{
    private const string Scheme = "pbkdf2";
    private const int Iterations = 100_000;

    public string Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(Derive(secret, salt, Iterations))}";
    }

    public bool Verify(string secret, string hash)
    {
        // Anything not in this hasher's form (an empty hash, a row never given a PIN) matches nothing.
        var parts = (hash ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out var iterations) || iterations < 1)
            return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Derive(secret, Convert.FromBase64String(parts[2]), iterations), Convert.FromBase64String(parts[3]));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public string Lookup(string pin) =>
        Convert.ToHexString(HMACSHA256.HashData(secrets.PinPepper, Encoding.UTF8.GetBytes("lookup:" + pin)));

    private byte[] Derive(string secret, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(HMACSHA256.HashData(secrets.PinPepper, Encoding.UTF8.GetBytes("hash:" + secret)),
            salt, iterations, HashAlgorithmName.SHA256, 32);
}
