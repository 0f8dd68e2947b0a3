/*
 * Load reads a request untracked and refuses it if it is missing, is the decider's own, is not
 * permitted for its kind, or is no longer pending. Decide then makes the real change as one
 * conditional update, and TicketChanged announces the ticket afterwards. Load's pending check only
 * fails early; a race between deciders is settled by Decide's filter.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Approvals;

/// <summary>The part of accepting, refusing and withdrawing a request that every decision has to get right: the thing must exist, must not be the
/// decider's own, must actually be pending once this has moved, and then has to fire everything that was watching it.</summary>
internal static class Decidable
{
    public static async Task<ApprovalRequest> Load(IJalnovoDb db, IPermissionService permissions, SessionUser approver, Guid id, CancellationToken ct)
    {
        var request = await db.ApprovalRequests.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct)
                      ?? throw new NotFoundException("Request not found.");
        if (request.RequestedByUserId == approver.UserId)
            throw new ForbiddenException("You can't approve your own request. Ask a supervisor.", "own_request");
        if (await permissions.Check(approver, ApprovalKinds.Permission(request.Kind), ct) != PermissionValue.Allowed)
            throw new PermissionDeniedException(ApprovalKinds.Permission(request.Kind));
        if (!request.IsPending)
            throw new ConflictException($"This request is already {request.Status.ToString().ToLowerInvariant()}.", "already_decided");
        return request;
    }

    /// <summary>
    /// The update matches only while the row is still Pending, so of two concurrent deciders at
    /// most one gets a count of 1 and true. The other gets false. RowVersion is incremented in the
    /// same statement.
    /// </summary>
    public static async Task<bool> Decide(IJalnovoDb db, ApprovalRequest request, ApprovalStatus status, Guid by, string? note, DateTimeOffset now, CancellationToken ct) =>
        await db.ApprovalRequests
            .Where(r => r.Id == request.Id && r.Status == ApprovalStatus.Pending)
            .ExecuteUpdateAsync(u => u
                .SetProperty(r => r.Status, status)
                .SetProperty(r => r.DecidedByUserId, by)
                .SetProperty(r => r.DecidedAt, now)
                .SetProperty(r => r.DecisionNote, note)
                .SetProperty(r => r.RowVersion, r => r.RowVersion + 1), ct) == 1;

    public static async Task TicketChanged(IJalnovoDb db, TicketEvents events, Guid ticketId, CancellationToken ct)
    {
        // A ticket that no longer exists is skipped rather than failing a decision that has
        // already been saved.
        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(k => k.Id == ticketId, ct);
        if (ticket is not null) await events.Changed(ticket, ticket.TableId, ct);
    }
}
