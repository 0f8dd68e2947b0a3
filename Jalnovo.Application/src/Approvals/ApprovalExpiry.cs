using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Events;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>
/// What a decided request becomes, for everyone who asked to hear about it.
///
/// A request ends in exactly one of two ways: a supervisor decides it, or the thing it was a
/// request about stops being open.  Both end here and answer the same way.
/// </summary>
public sealed record ResolvedApproval(
    Guid RequestId,
    ApprovalKind Kind,
    Guid TicketId,
    ApprovalStatus Status,
    Guid RequestedByUserId,
    string? DecidedBy,
    string? Note);

/// <summary>The few ways a request stops being open without anybody deciding it.</summary>
public static class ApprovalExpiry
{
    // Reasons the cashier reads back.
    public const string TimedOut = "No one decided in time.";
    public const string TicketMerged = "The ticket was merged into another.";
    public const string TicketClosed = "The ticket is no longer open.";

    /// <summary>Expires every request still waiting on these tickets.</summary>
    public static async Task<List<ResolvedApproval>> ForTickets(
        IJalnovoDb db, IReadOnlyCollection<Guid> ticketIds, string note,
        DateTimeOffset now, CancellationToken ct)
    {
        // Tracked on purpose: Expire mutates these entities, and the caller's save persists the
        // change. Requests already decided are left untouched.
        var requests = await db.ApprovalRequests
            .Where(r => ticketIds.Contains(r.TicketId) && r.Status == ApprovalStatus.Pending)
            .ToListAsync(ct);

        return requests.Select(r => Expire(r, note, now)).ToList();
    }

    /// <summary>Status only: nobody decided, so there is no-one to name.</summary>
    public static ResolvedApproval Expire(ApprovalRequest request, string note, DateTimeOffset now)
    {
        // Expired requests carry DecidedAt and a note just like decided ones, so the announcement
        // reads the same either way.
        request.Status = ApprovalStatus.Expired;
        request.DecidedAt = now;
        request.DecisionNote = note;
        return Resolved(request, decidedBy: null);
    }

    /// <summary>
    /// Status and note are read from the entity, so it must already hold its final state when this
    /// is called.
    /// </summary>
    public static ResolvedApproval Resolved(ApprovalRequest r, string? decidedBy) => new(
        r.Id, r.Kind, r.TicketId, r.Status, r.RequestedByUserId, decidedBy, r.DecisionNote);

    public static async Task Publish(IPosEvents events,
        IEnumerable<ResolvedApproval> resolved, CancellationToken ct)
    {
        // One event per request, awaited in order; a failed publish stops the rest.
        foreach (var r in resolved)
            await events.Publish("approval.resolved",
                new { requestId = r.RequestId, kind = r.Kind.ToString(), r.TicketId,
                      status = r.Status.ToString(), r.RequestedByUserId,
                      decidedBy = r.DecidedBy, note = r.Note }, ct);
    }
}
