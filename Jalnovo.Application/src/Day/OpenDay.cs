/*
 * Opens the day by creating the single open work period, and reads which one is open. Execute
 * checks that a user is signed in and holds the open/close permission, refuses when a period is
 * already open, then adds the period and an audit record and saves them. Only after the save
 * succeeds does it publish "day.opened" and return the new period's id, opening time and opener.
 * WorkPeriods.Current reads the open period without tracking it.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

public sealed record WorkPeriodDto(
    Guid Id,
    DateTimeOffset OpenedAt,
    Guid OpenedByUserId);

/// <summary>Open the day — the one place a work period is made.</summary>
public sealed class OpenDay
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;
    private readonly TimeProvider _clock;

    public OpenDay(
        IJalnovoDb db,
        ICurrentSession session,
        IPermissionService permissions,
        IApprovalTokenSource approval,
        IAuditLog audit,
        IPosEvents events,
        TimeProvider clock)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _approval = approval;
        _audit = audit;
        _events = events;
        _clock = clock;
    }

    public async Task<WorkPeriodDto> Execute(CancellationToken ct)
    {
        var user = _session.RequireUser();
        // The returned grant carries ApprovedByUserId, which is written into the audit record
        // below.
        var grant = await _permissions.Require(user, "day.open_close", _approval.ApprovalToken, ct);

        // Our own message when a day is already open; the unique index on
        // IsOpen is what closes the race between two till computers.
        if (await _db.WorkPeriods.AnyAsync(w => w.IsOpen, ct))
            throw new ConflictException("The day is already open.");

        var period = new WorkPeriod
        {
            OpenedAt = _clock.GetUtcNow(),
            BusinessDate = await BusinessDates.Today(_db, _clock, ct),
            OpenedByUserId = user.UserId,
            OpenedTerminalId = user.TerminalId ?? _session.Terminal?.TerminalId,
        };
        _db.WorkPeriods.Add(period);

        _audit.Write(new AuditRecord(
            "day.opened", "WorkPeriod", period.Id.ToString(),
            NewValue: new { period.OpenedAt },
            ApprovedByUserId: grant.ApprovedByUserId));

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
        {
            throw new ConflictException("The day is already open.");
        }

        // Publishing happens only after a successful save, so listeners never hear of a day that
        // was not stored.
        await _events.Publish("day.opened", new { period.Id, period.OpenedAt }, ct);

        return new WorkPeriodDto(period.Id, period.OpenedAt, period.OpenedByUserId);
    }
}

public static class WorkPeriods
{
    /// <summary>The open day, or null when the shop is closed.</summary>
    public static Task<WorkPeriodDto?> Current(IJalnovoDb db, CancellationToken ct) =>
        db.WorkPeriods.AsNoTracking()
            .Where(w => w.IsOpen)
            .Select(w => new WorkPeriodDto(w.Id, w.OpenedAt, w.OpenedByUserId))
            .FirstOrDefaultAsync(ct);
}
