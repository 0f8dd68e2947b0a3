/*
 * Prints a settled ticket's receipt again on the caller's terminal and records an audit entry. The
 * checks run in order: a terminal is present, the permission is granted (possibly through an
 * approval token), and the ticket exists and is settled. Only after all of them is a print job
 * requested.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settling;

/// <summary>
/// Prints a settled ticket's receipt again. Permission ticket.reprint, authorised up front.
/// The ticket must be settled. Needs this terminal's receipt printer configured.
/// </summary>
public sealed class ReprintReceipt(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, TicketPrints prints, IAuditLog audit)
{
    public async Task Execute(Guid ticketId, CancellationToken ct)
    {
        var actor = session.RequireUser();
        // Users signed in without a terminal are refused before the permission check.
        var terminalId = actor.TerminalId
            ?? throw new ForbiddenException("Receipts are printed from a terminal.", "terminal_required");
        var grant = await permissions.Require(actor, "ticket.reprint", approval.ApprovalToken, ct);

        var ticket = await db.Tickets.AsNoTracking()
            .Include(k => k.Lines).Include(k => k.Table).Include(k => k.Payments)
            .FirstOrDefaultAsync(k => k.Id == ticketId, ct) ?? throw new NotFoundException("Ticket not found.");
        if (ticket.Status != TicketStatus.Settled)
        {
            throw new DomainException($"#{ticket.Number} isn't settled yet.");
        }

        // A null job means this terminal has no receipt printer, and the request fails with code
        // no_printer.
        var job = await prints.Receipt(ticket, terminalId, true, ct)
            ?? throw new DomainException("This terminal has no receipt printer. Set one in the admin site under Terminals and printers.", code: "no_printer");
        // The audit entry carries the ticket and receipt numbers, the job Id and the approving
        // user from the grant.
        audit.Write(new AuditRecord("ticket.receipt_reprinted", nameof(Ticket), ticket.Id.ToString(),
            null, new { Number = ticket.Number, Receipt = ticket.ReceiptNumber, Job = job.Id }, grant.ApprovedByUserId));
        // The ticket was read untracked, so this save leaves it unchanged.
        await db.SaveChangesAsync(ct);
    }
}
