/*
 * Builds the staff screen: the people the actor may manage and the roles the actor may assign. All
 * users and all roles are loaded, then filtered in memory against a tier map read once per call.
 * The visible people are turned into rows by StaffQueries at the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

public sealed class ListStaff
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly System.TimeProvider _clock;

    public ListStaff(IJalnovoDb db, StaffAccess access, System.TimeProvider clock)
    {
        _db = db;
        _access = access;
        _clock = clock;
    }

    public async System.Threading.Tasks.Task<StaffListDto> Execute(System.Threading.CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var tiers = await _access.RoleTiers(ct);

        var people = await _db.Users.AsNoTracking().Include(u => u.Role).ToListAsync(ct);
        // Sorting descending on Active puts active people (true) before inactive ones.
        var visible = people
            .Where(u => StaffRules.CanManage(actor.Tier, tiers.GetValueOrDefault(u.RoleId)))
            .OrderByDescending(u => u.Active)
            .ThenBy(u => u.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Roles with a listed system key sort in this order and roles with no key come after them.
        // A key that is not in the array gets IndexOf -1 and sorts before waiter.
        string[] order = ["waiter", "cashier", "supervisor", "admin"];
        var roles = await _db.Roles.AsNoTracking().ToListAsync(ct);
        var assignable = roles
            .OrderBy(r => r.SystemKey is null ? order.Length : System.Array.IndexOf(order, r.SystemKey))
            .ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
            .Where(r => StaffRules.CanAssign(actor.Tier, tiers.GetValueOrDefault(r.Id)))
            .Select(r => new StaffRoleDto(r.Id, r.Name, r.CanUseAdminSite))
            .ToList();

        var rows = await StaffQueries.Rows(_db, visible, _clock.GetUtcNow(), ct);
        return new StaffListDto(rows, assignable);
    }
}
