using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// A staff member — the cashier/desk login. Identified by name, signs in with a 4–6 digit PIN
/// to access the POS. Carries a role; the role drives what they may do.
/// The PIN is stored hashed, never in plaintext.
/// </summary>
public class User : VersionedEntity
{
    public string Name { get; set; } = "";
    /// <summary>Trimmed and upper-cased (see <see cref="Normalize"/>) — the login key.</summary>
    public string NormalizedName { get; set; } = "";
    /// <summary>Hash of the PIN digits.</summary>
    public string PinHash { get; set; } = "";
    /// <summary>The indexed PIN fingerprint used to find the user at sign-in.</summary>
    public string? PinLookup { get; set; } = "";
    /// <summary>How many digits the PIN has — interactive keypads render this many cells.</summary>
    public int PinLength { get; set; } = 6;
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public bool Active { get; set; } = true;
    public bool MustChangePin { get; set; }
    public string? ExternalRef { get; set; }

    /// <summary>Login identity: name and/or email.</summary>
    public string? UserName { get; set; }
    public string? PasswordHash { get; set; }
    /// <summary>
    /// These are per-user counters, separate from LoginLockout, which counts PinFailure rows per
    /// terminal.
    /// </summary>
    public int FailedAttempts { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }

    /// <summary>
    /// Normalizing uses invariant upper-casing, so " ab " and "AB" give the same login key whatever
    /// the server's culture.
    /// </summary>
    public static string Normalize(string name) => name.Trim().ToUpperInvariant();
}
