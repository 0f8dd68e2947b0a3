using System.Text.Json;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Jalnovo.Application.Approvals;

/// <summary>
/// A supervisor accepts an approval request.
/// </summary>
public sealed class ApproveRequest(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions, ITicketDatabase tickets, ApprovalActions actions, IAuditLog audit, IPosEvents events, TicketEvents ticketEvents,
    TimeProvider clock)
{
    public async Task<ApprovalRequestDto> Execute(Guid id, CancellationToken ct, ApproveRequestDto? body = null)
    {
        var approver = session.RequireUser();
        var request = await Decidable.Load(db, permissions, approver, id, ct);
        var now = clock.GetUtcNow();

        // A request nobody decided in time, or whose ticket has closed, is expired rather than
        // approved: the same two rules ExpireApprovals applies.
        var expiry = (await PosSettings.Load(db, ct)).ApprovalExpiry;
        var lapsed = request.RequestedAt <= now - expiry ? ApprovalExpiry.TimedOut
            : !await db.Tickets.AnyAsync(k => k.Id == request.TicketId && k.Status == TicketStatus.Open, ct)
                ? ApprovalExpiry.TicketClosed : null;
        if (lapsed is not null)
        {
            await ExpireBecause(id, lapsed, ct);
            throw new ConflictException(lapsed, "request_expired");
        }

        // Whether a voided drink was poured is the approver's to say; it goes to stock with the void.
        if (body?.WasPoured is { } poured && request.Kind == ApprovalKind.Void)
            request.PayloadJson = ApprovalActions.Serialize(
                ApprovalActions.Payload<VoidLineRequest>(request.PayloadJson) with { WasPoured = poured });

        AfterApproval after;
        List<ResolvedApproval> mergedAway;
        await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
        {
            await tickets.LockRows(ApprovalActions.TicketIds(request.Kind, request.TicketId, request.PayloadJson), ct);
            // Only this update decides; false means another decider won since Load.
            if (!await Decidable.Decide(db, request, ApprovalStatus.Approved, approver.UserId, null, now, ct))
                throw new ConflictException("Someone else has decided this request already.", "already_decided");
            // The request keeps the approver's answer, where the list reads it back.
            if (body?.WasPoured is not null && request.Kind == ApprovalKind.Void)
                await db.ApprovalRequests.Where(r => r.Id == id).ExecuteUpdateAsync(u => u.SetProperty(r => r.PayloadJson, request.PayloadJson), ct);

            // The action is done in the requester's name, from their terminal, with this approver on it.
            var requester = await Users.Name(db, request.RequestedByUserId, ct);
            after = await actions.Apply(request, new TicketActor(
                request.RequestedByUserId, requester, request.TerminalId, approver.UserId, approver.Name, request.Id), ct);

            // Requests still waiting on tickets merged away can no longer be acted on.
            mergedAway = await ApprovalExpiry.ForTickets(db, after.MergedAway, ApprovalExpiry.TicketMerged, now, ct);

            audit.Write(new AuditRecord("approval.approved", "ApprovalRequest", id.ToString(), new { Status = ApprovalStatus.Pending.ToString() },
                new { Status = ApprovalStatus.Approved.ToString(), request.Summary }, approver.UserId));
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }

        // Told only after commit. The untracked copy is patched to what the update wrote.
        request.Status = ApprovalStatus.Approved;
        await ApprovalExpiry.Publish(events, [ApprovalExpiry.Resolved(request, approver.Name), .. mergedAway], ct);
        if (after.MovedFromTableId is { } from)
            await ticketEvents.Changed(after.Changed[0], from, ct);
        // The first changed ticket is the one kept, so it is announced last and has the final word.
        foreach (var ticket in Enumerable.Reverse(after.Changed))
            await ticketEvents.Changed(ticket, ticket.TableId, ct);
        return (await ApprovalList.Load(db, [id], approver, permissions, ct)).Single();
    }

    /// <summary>Reads a lazily-expired request as expired instead of failing the request around it.
    /// Only a still-pending request it has left is expired; one already decided is left alone. The
    /// change is saved on its own because the decision that found it out is about to throw.</summary>
    private async Task ExpireBecause(Guid id, string reason, CancellationToken ct)
    {
        (db as DbContext)?.ChangeTracker.Clear();
        // Clearing the tracker first keeps stale tracked entities from the failed decision out of
        // this save. Only a row still pending is loaded, so an already decided request is left
        // untouched.
        var timedOut = await db.ApprovalRequests.FirstOrDefaultAsync(r => r.Id == id && r.Status == ApprovalStatus.Pending, ct);
        if (timedOut is null) return;
        var resolved = ApprovalExpiry.Expire(timedOut, reason, clock.GetUtcNow());
        // The audit record is written before the save, so a concurrency failure below leaves no
        // expiry persisted and the event is not published.
        audit.Write(new AuditRecord("approval.expired", "ApprovalRequest", id.ToString(), null, new { timedOut.Summary, reason }));
        try
        {
            // Publishing comes only after a successful save, so live screens never hear of an
            // expiry that was not stored.
            await db.SaveChangesAsync(ct);
            await ApprovalExpiry.Publish(events, [resolved], ct);
        }
        catch (DbUpdateConcurrencyException) { /* someone else decided it a moment ago; they cleaned up */ }
    }
}
