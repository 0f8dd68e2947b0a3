/*
 * Edits a staff member's role, name and, optionally, admin-site password in one request, audited
 * as a single before/after pair and saved once. The role is touched only when the requested one
 * differs, the name is revalidated every time, and an empty password leaves the stored one alone.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

public sealed class UpdateStaff
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly IPinHasher _hasher;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    public UpdateStaff(IJalnovoDb db, StaffAccess access, IPinHasher hasher, IAuditLog audit, TimeProvider clock)
    {
        _db = db;
        _access = access;
        _hasher = hasher;
        _audit = audit;
        _clock = clock;
    }

    public async Task<StaffMemberDto> Execute(Guid id, UpdateStaffRequest request, CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var user = await _access.LoadManageable(actor, id, request.RowVersion, ct);
        var before = StaffAccess.AuditView(user, user.Role.Name);

        if (request.RoleId != user.RoleId)
        {
            if (user.Id == actor.User.UserId)
            {
                throw new ForbiddenException("You can't change your own role. Ask another admin.", "own_role");
            }

            var role = await _access.RequireAssignableRole(actor, request.RoleId, ct);

            // Losing the only active admin in any way, this included, is "no".
            var tiers = await _access.RoleTiers(ct);
            // Only a move into an Admin-tier role skips the last-admin check; a role missing from
            // the tier map gets the enum's default value, and the check runs unless that default
            // is Admin.
            if (tiers.GetValueOrDefault(role.Id) != StaffTier.Admin)
            {
                await _access.EnsureNotLastAdmin(user, ct);
            }

            user.RoleId = role.Id;
            user.Role = role;
        }

        user.Name = await _access.ValidName(request.Name, user.Id, ct);
        // ValidName checks uniqueness against the normalised name, so it moves with the name.
        user.NormalizedName = User.Normalize(user.Name);

        var adminPasswordSet = false;

        if (!string.IsNullOrEmpty(request.AdminPassword))
        {
            // The role checked here is the one just assigned above, so a role change and a
            // password can be sent in the same request.
            if (!user.Role.CanUseAdminSite)
            {
                throw new DomainException("This role does not use the admin site.");
            }

            StaffAccess.CheckPassword(request.AdminPassword);
            user.PasswordHash = _hasher.Hash(request.AdminPassword);
            // An existing user name is kept; one is made only if the user has none yet.
            user.UserName ??= await _access.NewUserName(user.Name, ct);

            // Setting a password also clears the failed-attempt count and any lockout.
            user.FailedAttempts = 0;
            user.LockedUntil = null;

            adminPasswordSet = true;
        }

        var after = StaffAccess.AuditView(user, user.Role.Name);

        // adminPasswordSet records whether a password was set in this request.
        _audit.Write(StaffAccess.Audit(
            "staff.updated", user, before, new { after, adminPasswordSet }, actor));

        await StaffSave.Save(_db, ct);

        return (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
    }
}
