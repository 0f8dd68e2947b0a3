namespace Jalnovo.Application.Security;

/// <summary>Hashes PINs and admin-site passwords. <see cref="Hash"/> is salted and slow and is
/// checked with <see cref="Verify"/>; <see cref="Lookup"/> is deterministic, so the one user a PIN
/// belongs to is found by an indexed equality and two people can't hold the same PIN.</summary>
public interface IPinHasher
{
    string Hash(string secret);
    bool Verify(string secret, string hash);
    string Lookup(string pin);
}
