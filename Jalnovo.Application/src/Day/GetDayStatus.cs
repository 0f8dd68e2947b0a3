/*
 * Reports, for a user holding day.open_close, whether a work period is open. When it is, the
 * report also gives who opened it, what DayClosing.Blockers returns, and the day summary. The
 * summary is computed only when nothing blocks the close. All reads here are no-tracking, so
 * nothing is changed.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

/// <summary>Whether the business day is open, and everything that keeps it from closing.</summary>
public sealed record DayStatusDto(
    bool Open,
    Guid? WorkPeriodId,
    DateTimeOffset? OpenedAt,
    string? OpenedBy,
    DayBlockersDto Blockers,
    DaySummaryDto? Summary);

public sealed class GetDayStatus
{
    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;
    private readonly DaySummaries summaries;

    public GetDayStatus(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, DaySummaries summaries)
    {
        this.db = db;
        this.session = session;
        this.permissions = permissions;
        this.summaries = summaries;
    }

    public async Task<DayStatusDto> Execute(CancellationToken ct)
    {
        var user = session.RequireUser();
        // Only an exact Allowed passes, and unlike closing, no approval token is consulted.
        if (await permissions.Check(user, "day.open_close", ct) != PermissionValue.Allowed)
            throw new PermissionDeniedException("day.open_close");

        var day = await db.WorkPeriods.AsNoTracking().FirstOrDefaultAsync(w => w.IsOpen, ct);
        // With no open day, the blocker lists are empty rather than null, so callers can always
        // read them.
        if (day is null)
            return new DayStatusDto(false, null, null, null, new DayBlockersDto([], [], []), null);

        // The opener's name is null if no user matches the stored id.
        var opener = await db.Users.AsNoTracking().Where(u => u.Id == day.OpenedByUserId).Select(u => u.Name).FirstOrDefaultAsync(ct);
        var blockers = await DayClosing.Blockers(db, ct);
        // When blocked, the summary is left null and never computed.
        return new DayStatusDto(true, day.Id, day.OpenedAt, opener, blockers,
            blockers.Blocked ? null : await summaries.For(day.Id, ct));
    }
}
