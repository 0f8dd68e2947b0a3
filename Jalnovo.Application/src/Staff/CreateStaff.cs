/*
 * Creates one staff User: the actor and an assignable role are resolved, and the name and starting
 * PIN are checked, before the User is built. A role that can use the admin site also gives the
 * User a password hash and a user name. The User and its audit entry are written by one
 * StaffSave.Save, then read back through StaffQueries.Rows so the reply pairs the list's row shape
 * with the plain starting PIN.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

// Every staff member is a User. One whose role can use the admin site also gets
// a user name and password for it; one without cannot, so nothing else is asked
// of them.
public sealed class CreateStaff
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly PinRules _pins;
    private readonly IPinHasher _hasher;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    public CreateStaff(
        IJalnovoDb db,
        StaffAccess access,
        PinRules pins,
        IPinHasher hasher,
        IAuditLog audit,
        TimeProvider clock)
    {
        _db = db;
        _access = access;
        _pins = pins;
        _hasher = hasher;
        _audit = audit;
        _clock = clock;
    }

    public async Task<StaffSaved> Execute(CreateStaffRequest request, CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var role = await _access.RequireAssignableRole(actor, request.RoleId, ct);
        var name = await _access.ValidName(request.Name, null, ct);
        // A missing StartingPin becomes an empty string and still goes through Check, with no user
        // id because none exists yet; the same string is applied and returned.
        var pin = request.StartingPin ?? "";
        await _pins.Check(pin, null, ct);

        var user = new User { Name = name, NormalizedName = User.Normalize(name), RoleId = role.Id, Role = role, MustChangePin = true };
        _pins.Apply(user, pin);

        if (role.CanUseAdminSite)
        {
            // This throw, like every check above it, comes before the user is added, so a rejected
            // request leaves nothing to save.
            if (string.IsNullOrEmpty(request.AdminPassword))
            {
                throw new DomainException("Set an admin-site password for this role.", "password_required");
            }

            StaffAccess.CheckPassword(request.AdminPassword);
            user.PasswordHash = _hasher.Hash(request.AdminPassword);
            user.UserName = await _access.NewUserName(name, ct);
        }

        _db.Users.Add(user);
        _audit.Write(StaffAccess.Audit("staff.created", user, null, StaffAccess.AuditView(user, role.Name), actor));

        await StaffSave.Save(_db, ct);

        // Rows yields one row per input user in input order, so [0] is this user.
        var member = (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
        return new StaffSaved(member, pin);
    }
}
