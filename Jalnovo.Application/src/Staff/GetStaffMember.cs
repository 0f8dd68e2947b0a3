/*
 * Returns one staff member's row for the signed-in actor. StaffAccess first requires the
 * staff.manage permission and supplies role tiers. The user is then read untracked with their role
 * and built into a row by StaffQueries at the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

public sealed class GetStaffMember
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly System.TimeProvider _clock;

    public GetStaffMember(IJalnovoDb db, StaffAccess access, System.TimeProvider clock)
    {
        _db = db;
        _access = access;
        _clock = clock;
    }

    public async System.Threading.Tasks.Task<StaffMemberDto> Execute(System.Guid id, System.Threading.CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var tiers = await _access.RoleTiers(ct);

        var user = await _db.Users.AsNoTracking().Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == id, ct);
        // A person above the actor's reach gets the same not-found error as a missing id, so the
        // actor cannot tell that they exist.
        if (user is null || !StaffRules.CanManage(actor.Tier, tiers.GetValueOrDefault(user.RoleId)))
            throw new NotFoundException("Staff member not found.");

        var rows = await StaffQueries.Rows(_db, new[] { user }, _clock.GetUtcNow(), ct);
        return rows[0];
    }
}
