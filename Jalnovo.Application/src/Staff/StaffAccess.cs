/*
 * Authorizes and validates staff management. RequireActor checks the session and the staff.manage
 * permission and attaches the actor's own tier. The other methods compare that tier with a
 * target's tier to decide who may be loaded and which roles may be given. RoleTiers queries the
 * database on each call, so each check uses the role permissions as they are at that moment. The
 * class also validates names and passwords, numbers admin-site usernames until they are unique,
 * refuses to leave no active Admin, and shapes audit records without credentials.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

/// <summary>
/// The one place that answers "may you manage this person?". Read on every operation,
/// never trusted from the caller.
/// </summary>
public sealed record StaffActor(SessionUser User, StaffTier Tier, PermissionGrant Grant);

public sealed class StaffAccess
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;

    public StaffAccess(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
        IApprovalTokenSource approval)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _approval = approval;
    }

    /// <summary>Authenticates and authorizes staff management, returning who the actor is.</summary>
    public async System.Threading.Tasks.Task<StaffActor> RequireActor(System.Threading.CancellationToken ct)
    {
        var user = _session.RequireUser();
        // The grant is kept on the actor so that Audit can record who approved the action.
        var grant = await _permissions.Require(user, "staff.manage", _approval.ApprovalToken, ct);
        var tiers = await RoleTiers(ct);
        return new StaffActor(user, tiers.GetValueOrDefault(user.RoleId), grant);
    }

    /// <summary>Every role's tier, read fresh.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<System.Guid, StaffTier>>
        RoleTiers(System.Threading.CancellationToken ct)
    {
        // A tier is derived, never stored (see StaffRules.TierOf).
        var managing = await _db.RolePermissions.AsNoTracking()
            .Where(p => p.PermissionKey == "staff.manage" && p.Value != PermissionValue.NotAllowed)
            .Select(p => p.RoleId).ToListAsync(ct);

        var roles = await _db.Roles.AsNoTracking()
            .Select(r => new { r.Id, r.SystemKey }).ToListAsync(ct);
        // A role counts as managing when any of its staff.manage permission rows has a value other
        // than NotAllowed. TierOf combines that with the role's system key. Roles absent from this
        // map fall to the default enum value wherever GetValueOrDefault is used.
        return roles.ToDictionary(r => r.Id,
            r => StaffRules.TierOf(r.SystemKey, managing.Contains(r.Id)));
    }

    /// <summary>
    /// Loads a person the actor is allowed to manage, or refuses.
    /// </summary>
    public async System.Threading.Tasks.Task<User> LoadManageable(StaffActor actor, System.Guid userId,
        long rowVersion, System.Threading.CancellationToken ct)
    {
        // Unlike the other reads here, this one is tracked, so changes the caller makes to the
        // returned user can be saved.
        var user = await _db.Users.Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new NotFoundException("Staff member not found.");

        var target = (await RoleTiers(ct)).GetValueOrDefault(user.RoleId);
        if (!StaffRules.CanManage(actor.Tier, target))
        {
            // A supervisor is not told that anyone above standard staff exists.
            if (actor.Tier == StaffTier.Manager &&
                target != StaffTier.Staff && user.Id != actor.User.UserId)
                throw new NotFoundException("Staff member not found.");
            // Reached when the refused actor is not a Manager, or is a Manager whose target is
            // standard staff or the Manager themselves.
            throw new ForbiddenException(
                "You can only manage waiters and cashiers.", "staff_not_manageable");
        }

        if (user.RowVersion != rowVersion)
            throw new ConflictException(
                "This person was changed by someone else. Reload and try again.", "stale");
        // The early check gives a readable conflict message. Setting the original value to the
        // client's version makes any concurrency check on RowVersion during save compare against
        // what the client saw, so a change made after this load still fails.
        _db.Entry(user).Property(u => u.RowVersion).OriginalValue = rowVersion;
        return user;
    }

    /// <summary>The role must exist in this tenant and be one the actor may assign.</summary>
    public async System.Threading.Tasks.Task<Role> RequireAssignableRole(StaffActor actor, System.Guid roleId,
        System.Threading.CancellationToken ct)
    {
        // An unknown role id is reported as a validation error, not as not found.
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.Id == roleId, ct)
            ?? throw new DomainException("Choose a role.");
        var tiers = await RoleTiers(ct);
        if (!StaffRules.CanAssign(actor.Tier, tiers.GetValueOrDefault(role.Id)))
            throw new ForbiddenException(
                "You can't give someone that role.", "role_not_assignable");
        return role;
    }

    public const int MinNameLength = 2;
    public const int MaxNameLength = 40;
    public const int MinPasswordLength = 10;

    /// <summary>
    /// Trims and checks a name, which must be unique among staff.
    /// </summary>
    public async System.Threading.Tasks.Task<string> ValidName(string name, System.Guid? exceptUserId,
        System.Threading.CancellationToken ct)
    {
        // A null name becomes empty and fails the length check. For example, "  Al " trims to
        // "Al", whose length of 2 is accepted.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length < MinNameLength || trimmed.Length > MaxNameLength)
            throw new DomainException($"The name must be {MinNameLength} to {MaxNameLength} characters.", "name_invalid");

        var normalized = User.Normalize(trimmed);
        // Uniqueness is judged on the normalized form. exceptUserId leaves out the person being
        // renamed; when it is null, every user is compared.
        if (await _db.Users.AnyAsync(u => u.NormalizedName == normalized && u.Id != exceptUserId, ct))
            throw new DomainException($"There is already someone called {trimmed}. Use a different name.", "name_taken");
        return trimmed;
    }

    public static void CheckPassword(string password)
    {
        if (password.Length < MinPasswordLength)
            throw new DomainException(
                $"The admin-site password must be at least {MinPasswordLength} characters.", "password_too_short");
    }

    /// <summary>An admin-site username derived from the name, numbered until unique.</summary>
    public async System.Threading.Tasks.Task<string> NewUserName(string name, System.Threading.CancellationToken ct)
    {
        // Each whitespace character becomes a dot, so "Ana Maria" gives "ana.maria". If that name
        // is taken, the loop tries "ana.maria2", then "ana.maria3", and so on, with one query per
        // attempt.
        var baseName = new string(name.Trim().ToLowerInvariant().Select(c => char.IsWhiteSpace(c) ? '.' : c).ToArray());
        var candidate = baseName;
        var n = 2;
        while (await _db.Users.AnyAsync(u => u.UserName == candidate, ct))
        {
            candidate = baseName + n;
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// Refuses to leave no active Admin.
    /// </summary>
    public async System.Threading.Tasks.Task EnsureNotLastAdmin(User target, System.Threading.CancellationToken ct)
    {
        var tiers = await RoleTiers(ct);
        // Only an active user in an Admin-tier role can be the last Admin.
        if (tiers.GetValueOrDefault(target.RoleId) != StaffTier.Admin || !target.Active)
            return;

        // Counts the other active users in any role whose tier is Admin. Zero means the target is
        // the only one left.
        var adminRoles = tiers.Where(t => t.Value == StaffTier.Admin).Select(t => t.Key).ToList();
        var others = await _db.Users.CountAsync(
            u => u.Active && u.Id != target.Id && adminRoles.Contains(u.RoleId), ct);
        if (others == 0)
            throw new DomainException("There must be at least one active Admin.", "last_admin");
    }

    /// <summary>
    /// The audited view of a person never includes a credential.
    /// </summary>
    public static object AuditView(User u, string roleName) =>
        new { u.Name, Role = roleName, u.Active, u.MustChangePin, u.UserName, HasAdminSitePassword = u.PasswordHash is not null };

    /// <summary>
    /// The entity id is the user's Guid as a string, and the approver comes from the actor's
    /// permission grant.
    /// </summary>
    public static AuditRecord Audit(string action, User u, object? before, object? after, StaffActor actor) =>
        new(action, nameof(User), u.Id.ToString(), before, after, actor.Grant.ApprovedByUserId);
}
