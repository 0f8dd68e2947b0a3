/*
 * Holds the staff screen's records, plus a save helper that turns EF Core's save failures into the
 * editor's messages. A concurrency failure becomes a "stale" conflict, and any other update
 * failure is reported as a name or PIN that was just taken.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

public sealed record StaffRoleDto(Guid Id, string Name, bool CanUseAdminSite);

public sealed record LastLoginDto(DateTimeOffset At, string TerminalName);

public sealed record StaffMemberDto(
    Guid Id,
    string Name,
    Guid RoleId,
    string RoleName,
    bool Active,
    bool MustChangePin,
    string? AdminUserName,
    bool HasAdminPassword,
    LastLoginDto? LastLogin,
    IReadOnlyList<string> TerminalsLast7Days,
    long RowVersion);

internal static class StaffSave
{
    public static async Task Save(IJalnovoDb db, CancellationToken ct)
    {
        // DbUpdateConcurrencyException derives from DbUpdateException, so it must be caught first;
        // otherwise a stale edit would be reported as a taken name.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new ConflictException("This person was changed by someone else. Reload and try again.", "stale");
        }
        catch (DbUpdateException)
        {
            throw new Jalnovo.Domain.Common.DomainException("That name or PIN was just taken. Choose another.", "name_taken");
        }
    }
}
