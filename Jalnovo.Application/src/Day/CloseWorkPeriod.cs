/*
 * Closes the open work period in one database transaction. Before any change it calls
 * DayClosing.EnsureNoOpenTickets; it then expires every pending approval request, builds the day
 * summary, marks the period closed, tries to print a day report on the closing terminal and writes
 * an audit record. Events go out only after the commit: first the close, with a logout time
 * LogoutWarning later, then the approval expiries. Execute takes the actor from the current
 * session and requires the day.open_close permission, while Close takes the actor as data and
 * returns null when no day is open, which Execute turns into a conflict.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

/// <summary>The day closed, the day report printed, and the moment remaining sessions are logged out.</summary>
public sealed record DayClosedDto(
    Guid WorkPeriodId,
    DateTimeOffset ClosedAt,
    DateTimeOffset LogoutAt,
    bool Printed,
    DaySummaryDto Summary);

public sealed class CloseWorkPeriod
{
    /// <summary>How long sessions stay alive after the day closes before they are ended.</summary>
    public static readonly TimeSpan LogoutWarning = TimeSpan.FromSeconds(60);

    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;
    private readonly IApprovalTokenSource approval;
    private readonly DaySummaries summaries;
    private readonly CashPrints prints;
    private readonly IAuditLog audit;
    private readonly IPosEvents events;
    private readonly TimeProvider clock;

    public CloseWorkPeriod(
        IJalnovoDb db,
        ICurrentSession session,
        IPermissionService permissions,
        IApprovalTokenSource approval,
        DaySummaries summaries,
        CashPrints prints,
        IAuditLog audit,
        IPosEvents events,
        TimeProvider clock)
    {
        this.db = db; this.session = session; this.permissions = permissions; this.approval = approval;
        this.summaries = summaries; this.prints = prints; this.audit = audit; this.events = events;
        this.clock = clock;
    }

    public async Task<DayClosedDto> Execute(CancellationToken ct)
    {
        var user = session.RequireUser();
        // The approval token lets another user authorise the close, and the grant's approver is
        // carried into the audit record.
        var grant = await permissions.Require(user, "day.open_close", approval.ApprovalToken, ct);
        // The user's own terminal wins; the session's terminal is the fallback, and with neither
        // the close still runs but prints nothing.
        return await Close(user.UserId, user.Name, user.TerminalId ?? session.Terminal?.TerminalId,
            grant.ApprovedByUserId, ct)
            ?? throw new ConflictException("The day isn't open.");
    }

    /// <summary>The close itself, with its actor passed in as data rather than read from the session.</summary>
    public async Task<DayClosedDto?> Close(Guid? userId, string? userName, Guid? terminalId, Guid? approvedBy, CancellationToken ct)
    {
        // With await using, returning early or throwing before the commit disposes the transaction
        // uncommitted, so no change from this call persists.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var period = await db.WorkPeriods.FirstOrDefaultAsync(w => w.IsOpen, ct);
        if (period is null) return null;

        await DayClosing.EnsureNoOpenTickets(db, ct);

        var now = clock.GetUtcNow();

        // Pending approval requests expire with the day; the expiry is published once committed.
        var pending = await db.ApprovalRequests.Where(r => r.Status == ApprovalStatus.Pending).ToListAsync(ct);
        // Expiry happens here, inside the transaction, but the results are kept so they are only
        // published after the commit.
        var resolved = pending.Select(r => ApprovalExpiry.Expire(r, "The day was closed.", now)).ToList();

        // The summary is taken before the period is marked closed and is reused for the report,
        // the audit and the result.
        var summary = await summaries.For(period.Id, ct);

        period.IsOpen = false;
        period.ClosedAt = now;
        period.ClosedByUserId = userId;
        period.ClosedTerminalId = terminalId;

        // Printed is true only with a known terminal and a non-null Print result. The report uses
        // the terminal-local times that the print callback supplies, with "-" when no user name is
        // given.
        var printed = terminalId is { } terminal
                      && await prints.Print(terminal,
                            (style, business, local) =>
                                CashSlips.DayReport(summary, business, local(period.OpenedAt), local(now), userName ?? "-", style),
                            ct) is not null;

        audit.Write(new AuditRecord(
            "day.closed", nameof(WorkPeriod), period.Id.ToString(), null,
            new { ClosedAt = period.ClosedAt, summary.Tickets, Gross = summary.Gross, summary.Net, summary.Vat,
                RequestsExpired = resolved.Count, Printed = printed },
            approvedBy));

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // For example, a close at 18:00:00 gives a LogoutAt of 18:01:00; EndSessionsAfterDayClose
        // uses the same constant to choose when to end sessions.
        var logoutAt = now + LogoutWarning;
        await events.Publish("day.closed", new { WorkPeriodId = period.Id, ClosedAt = now, LogoutAt = logoutAt }, ct);
        await ApprovalExpiry.Publish(events, resolved, ct);

        return new DayClosedDto(period.Id, now, logoutAt, printed, summary);
    }
}
