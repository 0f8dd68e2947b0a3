using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

/// <summary>
/// Writes off an open ticket that nothing was ever rung onto. <see cref="DeleteTicket"/> needs a
/// ticket to be totally empty — <i>every</i> line voided — so one that was opened, named and then
/// walked away from stays open, and eventually comes up on the Z report. Closing the day with
/// that ticket still open leaves the day unable to close at all.
/// </summary>
public sealed class CloseEmptyTicket(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, ITicketDatabase tickets, IAuditLog audit, IPosEvents events,
    TicketEvents ticketEvents, TimeProvider clock)
{
    public async Task Execute(Guid id, CancellationToken ct)
    {
        var caller = session.RequireUser();
        // The check runs before the transaction is opened, so an unapproved caller never takes row
        // locks.
        var grant = await permissions.Require(caller, "day.open_close", approval.ApprovalToken, ct);

        // The row lock is taken inside the transaction and before the read, so a concurrent
        // ring-up or payment cannot land between the emptiness checks and the void.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await tickets.LockRows([id], ct);

        var ticket = await db.Tickets.Include(t => t.Lines).Include(t => t.Payments)
            .FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new NotFoundException("Ticket not found.");

        if (!ticket.IsOpen)
            throw new DomainException($"#{ticket.Number} is no longer open.");

        // "Empty" is exactly what DeleteTicket means by it, except an open ticket hasn't been
        // printed and kitchen has nothing to hear.
        if (ticket.Lines.Any(l => l.Counts) || ticket.Total != 0m)
            throw new DomainException(
                $"#{ticket.Number} still has items on it. Settle it, or void them first.", code: "not_empty");
        // Payments are checked separately from lines because a ticket can hold a payment with no
        // items, and voiding it would drop that money from the day.
        if (ticket.Payments.Any(p => p.Counts))
            throw new DomainException(
                $"#{ticket.Number} has payments. Remove them first.", code: "not_empty");

        var now = clock.GetUtcNow();

        ticket.Status = TicketStatus.Cancelled;
        ticket.ClearLock();
        ticket.Touch(now);

        // Pending approvals tied to this ticket are expired in the same transaction, so they never
        // outlive the open status they depended on.
        var expired = await ApprovalExpiry.ForTickets(
            db, [ticket.Id], "The ticket is no longer open.", now, ct);

        audit.Write(new AuditRecord("ticket.closed_empty", nameof(Ticket), ticket.Id.ToString(),
            OldValue: new { ticket.Number, Status = nameof(TicketStatus.Open) },
            NewValue: new { Status = nameof(TicketStatus.Cancelled) },
            ApprovedByUserId: grant.ApprovedByUserId));

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Events go out only after commit, so other screens never see a void that was rolled back.
        await ticketEvents.Changed(ticket, ticket.TableId, ct);
        await ApprovalExpiry.Publish(events, expired, ct);
    }
}
