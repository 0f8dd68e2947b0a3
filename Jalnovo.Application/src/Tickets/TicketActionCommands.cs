using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// The four line actions: void, gift, change a price, and a whole-ticket
/// discount.
///
/// Every action is the same shape: open the ticket, make sure no request is
/// waiting on it, check the permission, write the action, save, commit,
/// announce. Only the action itself differs, so that is the one part each
/// caller supplies.
/// </summary>
public sealed class TicketActionCommands(
    IJalnovoDb db, TicketEditing editing, IPermissionService permissions,
    IApprovalTokenSource approval, TicketActions actions, TicketEvents events)
{
    public Task<TicketDetailDto> Void(Guid ticketId, Guid lineId, VoidLineRequest r,
        CancellationToken ct) =>
        Run(ticketId, lineId, ApprovalKind.Void,
            (ticket, actor) => actions.Void(ticket, lineId, r, actor, ct), ct);

    public Task<TicketDetailDto> Gift(Guid ticketId, Guid lineId, GiftLineRequest r,
        CancellationToken ct) =>
        Run(ticketId, lineId, ApprovalKind.Gift,
            (ticket, actor) => actions.Gift(ticket, lineId, r, actor, ct), ct);

    public Task<TicketDetailDto> ChangePrice(Guid ticketId, Guid lineId,
        ChangePriceRequest r, CancellationToken ct) =>
        Run(ticketId, lineId, ApprovalKind.PriceChange,
            (ticket, actor) => actions.ChangePrice(ticket, lineId, r, actor, ct), ct);

    public Task<TicketDetailDto> Discount(Guid ticketId, DiscountRequest r,
        CancellationToken ct) =>
        Run(ticketId, null, ApprovalKind.Discount,
            (ticket, actor) => actions.Discount(ticket, r, actor, ct), ct);

    /// <param name="approvalKind">
    /// The action being asked for. A request queued for another kind of action
    /// on this line is a different thing and must not stop this one.
    /// </param>
    private async Task<TicketDetailDto> Run(Guid ticketId, Guid? lineId,
        ApprovalKind approvalKind, Func<Ticket, TicketActor, Task> act,
        CancellationToken ct)
    {
        var edit = await editing.Open(ticketId, ct);
        try
        {
            // A request already waiting for this same kind of action stops this one before any
            // permission is asked, so the same line is not acted on twice while a supervisor
            // decides.
            await PendingRequests.EnsureNone(db, ticketId, lineId, approvalKind, null, ct);

            var grant = await permissions.Require(
                edit.User, ApprovalKinds.Permission(approvalKind),
                approval.ApprovalToken, ct);
            // With no approver on the grant, the person acting counts as their own approver.
            var approverId = grant.ApprovedByUserId ?? edit.User.UserId;
            // The name is looked up only when someone else approved; otherwise the session already
            // holds it.
            var approverName = approverId == edit.User.UserId
                ? edit.User.Name
                : await Users.Name(db, approverId, ct);

            await act(edit.Ticket, new TicketActor(
                edit.User.UserId, edit.User.Name, edit.TerminalId,
                approverId, approverName));

            // Save before commit so the changes are inside the transaction, and announce only
            // after commit so listeners never see work that could still roll back.
            await db.SaveChangesAsync(ct);
            await edit.Transaction.CommitAsync(ct);
            await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);
            return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
        }
        finally
        {
            // Runs on every path, including a throw before commit, so an uncommitted transaction
            // is disposed rather than left open.
            await edit.DisposeAsync();
        }
    }
}
