using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Tickets;

/// <summary>Puts a line on a ticket.</summary>
public sealed class AddLine(
    IJalnovoDb db, TicketEditing editing, IPermissionService permissions, IApprovalTokenSource approval,
    MenuPricing pricing, TicketEvents events, TimeProvider clock)
{
    public async Task<TicketDetailDto> Execute(Guid ticketId, AddLineRequest request, CancellationToken ct)
    {
        // The edit is disposed on every exit, so a throw before the commit leaves the transaction
        // uncommitted.
        await using var edit = await editing.Open(ticketId, ct);
        // Adding is taking an order.
        await permissions.Require(edit.User, "order.add", approval.ApprovalToken, ct);

        // The cost, the options and the tax are read off the menu now.
        var menu = await pricing.For(edit.TerminalId, ct);
        // The price is fixed here from the terminal's list, and the line keeps it even if the menu
        // changes later.
        var item = await menu.Price(request.MenuItemId, request.OptionIds, ct);

        var now = clock.GetUtcNow();
        // The note is cleaned before merging, so a blank note still matches a line without one.
        var (line, isNew) = TicketLines.Add(edit.Ticket, item, request.Quantity, TicketLines.CleanNote(request.Note), edit.User.UserId, edit.TerminalId, now);
        // A topped-up line is already tracked, so only a new one is added to the set.
        if (isNew)
            db.OrderLines.Add(line);
        // A line on a ticket that already has a discount changes what the discount is spread over, so
        // the shares are all made again.
        edit.Ticket.SpreadDiscount();
        edit.Ticket.Touch(now);

        // The save and the commit come before the event, so listeners never hear of a change that
        // was rolled back.
        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);
        await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);

        return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
    }
}
