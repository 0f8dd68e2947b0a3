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
/// A supervisor refuses an approval request. Nothing is applied, so a rejected discount leaves the ticket unchanged; the
/// cashier sees the reason in the same feed the request arrived through, so the refusal is not a separate thing to go and look for.
/// </summary>
public sealed class RejectRequest(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IAuditLog audit, IPosEvents events, TicketEvents ticketEvents, TimeProvider clock)
{
    public async Task<ApprovalRequestDto> Execute(Guid id, RejectApprovalRequestDto dto, CancellationToken ct)
    {
        var approver = session.RequireUser();
        // The note is normalised before anything else so the same value reaches the row, the audit
        // record and the event.
        var note = ActionReasons.Note(dto?.Note);
        var request = await Decidable.Load(db, permissions, approver, id, ct);
        // Load already rejected non-pending requests, but that check can race; only this update
        // decides, and false means another decider won.
        if (!await Decidable.Decide(db, request, ApprovalStatus.Rejected, approver.UserId, note, clock.GetUtcNow(), ct))
            throw new ConflictException("Someone else has decided this request already.", "already_decided");

        audit.Write(new AuditRecord("approval.rejected", "ApprovalRequest", id.ToString(), new { Status = ApprovalStatus.Pending.ToString() },
            new { Status = ApprovalStatus.Rejected.ToString(), request.Summary, note }));
        await db.SaveChangesAsync(ct);

        // The untracked copy is updated to match what was just written, because the event is built
        // from it.
        request.Status = ApprovalStatus.Rejected;
        request.DecisionNote = note;
        await ApprovalExpiry.Publish(events, [ApprovalExpiry.Resolved(request, approver.Name)], ct);
        await Decidable.TicketChanged(db, ticketEvents, request.TicketId, ct);
        return (await ApprovalList.Load(db, [id], approver, permissions, ct)).Single();
    }
}
