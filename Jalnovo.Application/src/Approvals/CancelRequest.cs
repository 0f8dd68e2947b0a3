/*
 * Lets the person who asked withdraw their own pending approval request. It reads the request
 * untracked and checks that the caller is the requester, then moves it from pending to cancelled
 * with Decidable.Decide's conditional update, so a request someone else has already decided ends
 * in a conflict. Once the audit record is saved, it publishes the resolution and the ticket's
 * change, then returns the refreshed list entry.
 */
using System.Text.Json;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Service;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Approvals;

/// <summary>
/// Cancelling is withdrawing something you asked for, not granting or refusing it, so it is allowed for the person who asked.
/// It still cannot touch a request somebody else has decided.
/// </summary>
public sealed class CancelRequest(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IAuditLog audit, IPosEvents events, TicketEvents ticketEvents, TimeProvider clock)
{
    public async Task<ApprovalRequestDto> Execute(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        var request = await db.ApprovalRequests.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct)
                      ?? throw new NotFoundException("Request not found.");
        if (request.RequestedByUserId != user.UserId)
            throw new ForbiddenException("Only the person who asked can cancel a request.", "own_request");
        // Decide updates only a row that is still pending, so a decision made since the read above
        // returns false here; this makes a separate IsPending check unnecessary.
        if (!await Decidable.Decide(db, request, ApprovalStatus.Cancelled, user.UserId, null, clock.GetUtcNow(), ct))
            throw new ConflictException("This request has been decided already.", "already_decided");

        audit.Write(new AuditRecord("approval.cancelled", "ApprovalRequest", id.ToString(), new { Status = ApprovalStatus.Pending.ToString() },
            new { Status = ApprovalStatus.Cancelled.ToString(), request.Summary }));
        await db.SaveChangesAsync(ct);

        // The loaded copy is untracked and still says Pending, so it is patched to match the
        // update before being published.
        request.Status = ApprovalStatus.Cancelled;
        await ApprovalExpiry.Publish(events, [ApprovalExpiry.Resolved(request, user.Name)], ct);
        await Decidable.TicketChanged(db, ticketEvents, request.TicketId, ct);
        return (await ApprovalList.Load(db, [id], user, permissions, ct)).Single();
    }
}
