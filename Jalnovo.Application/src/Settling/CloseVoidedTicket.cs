using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settling;

/// <summary>
/// Closes a ticket that's been fully voided without taking any money for it — the path for a
/// customer who ordered, changed their mind, and walked away having paid nothing. Nothing was
/// sold, so there's no ledger entry, no receipt number and no print; the ticket is simply
/// <see cref="TicketStatus.Cancelled"/> and out of the way.
///
/// Gated on the same settle permission as taking the money, because it ends the ticket the same
/// way — but it has its own setting, so a till can switch closing voided tickets off without
/// touching settling. The permission and the setting are checked independently: turning the
/// setting off refuses the action even for someone authorised to use it.
///
/// Refuses on anything that's still payable — a partly voided ticket belongs in
/// <see cref="SettleTicket"/>, with a 0 receipt if that's how the customer pays — and refuses if
/// any payment is still attached, because closing wouldn't hand that money back.
/// </summary>
public sealed class CloseVoidedTicket(
    IJalnovoDb db, TicketEditing editing, IPermissionService permissions,
    IApprovalTokenSource approval, IAuditLog audit, IPosEvents posEvents, TicketEvents events,
    TimeProvider clock)
{
    public async Task Execute(Guid ticketId, CancellationToken ct)
    {
        // Opening the edit gives this action the ticket and its transaction; both are released in
        // the finally block.
        var edit = await editing.Open(ticketId, ct);
        try
        {
            // Same authority as settling — ending a ticket is ending a ticket.
            var grant = await permissions.Require(edit.User, "ticket.settle", approval.ApprovalToken, ct);

            // The setting is checked after the permission, so a switched-off till refuses even
            // users who hold the settle permission.
            var settings = await PaymentSettings.Load(db, ct);
            if (!settings.CloseVoidedWithoutReceipt)
            {
                throw new ConflictException(
                    "Closing without a receipt is switched off. Settle it with a 0 receipt.",
                    code: "close_voided_off");
            }

            var ticket = edit.Ticket;
            // Fully voided means at least one line, no line counting and a zero total; an empty
            // ticket is refused here as well.
            if (!IsFullyVoided(ticket))
            {
                throw new ConflictException(
                    $"#{ticket.Number} still has items to pay for. Settle it instead.",
                    code: "not_fully_voided");
            }

            // Counted payments are refused even on a zero-total ticket, because closing has no
            // step that would return that money.
            if (ticket.Payments.Any(p => p.Counts))
            {
                throw new ConflictException(
                    $"#{ticket.Number} has payments. Remove them first.",
                    code: "not_fully_voided");
            }

            // Pending requests are checked after the ticket's own state, so the simpler refusals
            // are reported first.
            await SettleChecks.EnsureNoPendingRequests(db, ticket.Id, ct);

            var now = clock.GetUtcNow();
            // No receipt number, settled fields or ledger posting are set, so this ticket never
            // shows up in sales.
            ticket.Status = TicketStatus.Cancelled;
            ticket.ClearLock();
            ticket.Touch(now);

            // Open approvals for this ticket are expired inside the same transaction and are only
            // published after the commit.
            var expired = await ApprovalExpiry.ForTickets(
                db, [ticket.Id], "The ticket is no longer open.", now, ct);

            audit.Write(new AuditRecord("ticket.closed_voided", "Ticket", ticket.Id.ToString(),
                OldValue: new
                {
                    ticket.Number,
                    Status = TicketStatus.Open.ToString()
                },
                NewValue: new
                {
                    Status = nameof(TicketStatus.Cancelled),
                    Lines = ticket.Lines.Count
                },
                ApprovedByUserId: grant.ApprovedByUserId));

            await db.SaveChangesAsync(ct);
            await edit.Transaction.CommitAsync(ct);
            await events.Changed(ticket, ticket.TableId, ct);
            await ApprovalExpiry.Publish(posEvents, expired, ct);
        }
        finally
        {
            await edit.DisposeAsync();
        }
    }

    /// <summary>
    /// Everything on the ticket is voided: it has lines, none of them counts, and the total
    /// comes to zero.
    /// </summary>
    public static bool IsFullyVoided(Ticket ticket) =>
        ticket.Lines.Count > 0 && ticket.Lines.All(l => !l.Counts) && ticket.Total == 0m;
}
