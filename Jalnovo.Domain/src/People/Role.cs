using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// A named set of permissions, assigned to staff. A role carries rows in
/// <see cref="RolePermission"/>, one per permission key.
/// </summary>
public class Role : VersionedEntity
{
    public string Name { get; set; } = "";
    /// <summary>Stable key for built-in roles (e.g. "admin", "supervisor", "waiter") — null for staff-designed roles.</summary>
    public string? SystemKey { get; set; }
    /// <summary>
    /// For a role with no SystemKey, StaffRules.TierOf treats it as Manager when it can manage
    /// staff, and otherwise as Staff.
    /// </summary>
    public List<RolePermission> Permissions { get; set; } = [];

    /// <summary>May sign in to HQ. The POS lets anyone sign in (they work tickets), so this gates the HQ
    /// site itself — instead of a hard-coded role whitelist, so a new role sees the right screens.</summary>
    public bool CanUseAdminSite { get; set; }
}
