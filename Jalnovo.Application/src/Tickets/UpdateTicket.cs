/*
 * Sets a ticket's note and customer name in an editing session opened by editing.Open, after
 * requiring "order.add" with no approval token. A null field is left as it is; a given one is
 * trimmed, length-checked and stored. It then saves, commits, raises the change event and returns
 * the caller's view of the ticket.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Tickets;

/// <summary>Sets the ticket's note and its customer name.</summary>
public sealed class UpdateTicket(IJalnovoDb db, TicketEditing editing, IPermissionService permissions, TicketEvents events)
{
    public async Task<TicketDetailDto> Execute(Guid ticketId, UpdateTicketRequest request, CancellationToken ct)
    {
        await using var edit = await editing.Open(ticketId, ct);
        await permissions.Require(edit.User, "order.add", null, ct);

        if (request.Note != null)
        {
            var text = request.Note.Trim();
            // The length is checked after trimming, so surrounding spaces don't count toward the
            // limit.
            if (text.Length > Domain.Service.Ticket.MaxNoteLength)
                throw new DomainException($"A ticket note can be at most {Domain.Service.Ticket.MaxNoteLength} characters.");
            // A blank note is stored as an empty string, not null, unlike the customer name below.
            edit.Ticket.Note = text;
        }

        // An empty customer name clears it.
        if (request.CustomerName != null)
        {
            var name = request.CustomerName.Trim();
            if (name.Length > Domain.Service.Ticket.MaxCustomerNameLength)
                throw new DomainException($"The customer name can be at most {Domain.Service.Ticket.MaxCustomerNameLength} characters.");
            edit.Ticket.CustomerName = name.Length == 0 ? null : name;
        }

        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);
        // The event is raised only after the commit, so it never reports a change that was not
        // stored.
        await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);

        return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
    }
}
