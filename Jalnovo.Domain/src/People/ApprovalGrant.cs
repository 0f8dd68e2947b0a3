using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// A supervisor's one-time sign-off for a single restricted action (e.g. edit prices).
/// The supervisor enters their PIN, the server returns a short-lived token, the cashier carries
/// the token into the API call, which the server confirms and consumes.
///
/// Stored as a hash (the caller's raw token is the secret); expires after a minute and spends on use;
/// scoped to the permission and authorising user.
/// </summary>
public class ApprovalGrant : Entity
{
    /// <summary>How long a grant stays usable.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Only the hash of the caller's token is kept, so the stored value is not the token itself.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string PermissionKey { get; set; } = "";
    public Guid ApprovedByUserId { get; set; }
    public Guid? TerminalId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// IsUsable compares with a strict greater-than, so at the exact expiry instant the grant is
    /// already unusable.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Any non-null value makes the grant unusable, whatever the time or permission.
    /// </summary>
    public DateTimeOffset? UsedAt { get; set; }
    public Guid? UsedByUserId { get; set; }

    /// <summary>True when the grant is live, unspent, and scoped to this action.</summary>
    public bool IsUsable(string permissionKey, DateTimeOffset now) =>
        UsedAt is null && ExpiresAt > now && PermissionKey == permissionKey;
}
