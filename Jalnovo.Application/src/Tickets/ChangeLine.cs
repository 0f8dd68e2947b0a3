using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>Changes or cancels a line that has not printed yet.</summary>
public sealed class ChangeLine(
    IJalnovoDb db, TicketEditing editing, IPermissionService permissions, IApprovalTokenSource approval,
    IAuditLog audit, TicketEvents events, TimeProvider clock)
{
    public async Task<TicketDetailDto> Quantity(Guid ticketId, Guid lineId, ChangeLineRequest request, CancellationToken ct)
    {
        // A negative quantity is refused before the ticket is opened; zero goes on to the
        // cancellation.
        if (request.Quantity < 0)
            throw new DomainException("The quantity can't be below 0.");

        await using var edit = await editing.Open(ticketId, ct);

        // At zero an unprinted line leaves the ticket (a cancellation); any other quantity replaces
        // the line's quantity.
        var line = NewLine(edit.Ticket, lineId);

        // A line with a request still waiting on an approval is not changed meanwhile.
        await PendingRequests.EnsureNoneOnLine(db, ticketId, lineId, ct);

        // Zero needs the cancel permission and writes an audit entry, not the one for adding.
        if (request.Quantity == 0)
            await Cancel(edit, line, ct);
        else
        {
            // A gift keeps its quantity: only cancelling it (0) is left to the buttons.
            if (!line.IsChangeable)
                throw new DomainException($"{line.Name} is a gift. Its quantity can't be changed.");
            // Setting another quantity, higher or lower, counts as taking an order.
            await permissions.Require(edit.User, "order.add", approval.ApprovalToken, ct);
            // The check runs again here for the top end, as a quantity over 999 passes the check
            // above.
            TicketLines.CheckQuantity(request.Quantity);
            line.SetQuantity(request.Quantity);
        }

        return await Save(edit, ct);
    }

    public async Task<TicketDetailDto> Remove(Guid ticketId, Guid lineId, CancellationToken ct)
    {
        await using var edit = await editing.Open(ticketId, ct);
        // The line is found and checked before the pending check, so a printed or missing line
        // fails first.
        var line = NewLine(edit.Ticket, lineId);
        await PendingRequests.EnsureNoneOnLine(db, ticketId, lineId, ct);
        await Cancel(edit, line, ct);

        return await Save(edit, ct);
    }

    /// <summary>Only a line not printed yet is taken off. A printed one is changed with a void.</summary>
    private static OrderLine NewLine(Ticket ticket, Guid lineId)
    {
        // A line id from another ticket is reported as not found here.
        var line = ticket.Lines.FirstOrDefault(l => l.Id == lineId)
            ?? throw new NotFoundException("That line is not on this ticket.");
        return line.Status switch
        {
            OrderLineStatus.New => line,
            OrderLineStatus.Printed => throw new DomainException($"{line.Name} is already printed. Printed items are changed with a void."),
            _ => throw new DomainException($"{line.Name} was already taken off."),
        };
    }

    private async Task Cancel(EditableTicket edit, OrderLine line, CancellationToken ct)
    {
        // The grant is kept so the audit entry can name who approved it.
        var grant = await permissions.Require(edit.User, "order.cancel_unprinted", approval.ApprovalToken, ct);
        // The line stays on the ticket, marked cancelled, so it is kept for the audit trail and
        // the totals can leave it out.
        line.Status = OrderLineStatus.Cancelled;
        line.CancelledAt = clock.GetUtcNow();
        line.CancelledByUserId = edit.User.UserId;
        // The quantity and gross recorded are those at cancellation, read before any later change.
        audit.Write(new AuditRecord("order.cancelled_unprinted", "Ticket", edit.Ticket.Id.ToString(),
            new { Number = edit.Ticket.Number, Name = line.Name, Options = line.Options, Quantity = line.Quantity, Amount = line.Gross },
            null, grant.ApprovedByUserId));
    }

    private async Task<TicketDetailDto> Save(EditableTicket edit, CancellationToken ct)
    {
        // What changed — a quantity, a line that left the bill — asks the discount to be spread again,
        // or a share would stand at a line that is no longer the one it was made for.
        edit.Ticket.SpreadDiscount();
        edit.Ticket.Touch(clock.GetUtcNow());
        // One save holds the line change and the audit record, committed together.
        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);
        await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);
        return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
    }
}
