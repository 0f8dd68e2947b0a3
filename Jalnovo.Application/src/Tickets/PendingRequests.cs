using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Keeps a ticket from holding approval requests that would contradict one that is already waiting,
/// and says what is waiting if it would.
/// </summary>
public static class PendingRequests
{
    /// <summary>
    /// Will a new request of this kind on this ticket or line clash with one that is already waiting?
    /// A line-by-line ask clashes with any pending request on the same line; a whole-ticket ask clashes
    /// with a pending whole-ticket request of the same kind. The request <paramref name="except"/> is ignored.
    /// </summary>
    public static async Task EnsureNone(IJalnovoDb db, Guid ticketId, Guid? lineId, ApprovalKind kind, Guid? except, CancellationToken ct)
    {
        // AsNoTracking because the rows are only read to decide whether to refuse. The first match
        // is enough, since only one summary is shown.
        var pending = await db.ApprovalRequests.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.Status == ApprovalStatus.Pending && r.Id != except)
            .Where(r => lineId != null ? r.OrderLineId == lineId : (r.OrderLineId == null && r.Kind == kind && lineId == null))
            .Select(r => new { r.Kind, r.Summary })
            .FirstOrDefaultAsync(ct);

        // Throwing rather than returning a flag means the caller stops before anything on the
        // ticket is changed.
        if (pending != null)
        {
            throw new ConflictException($"{pending.Summary} is waiting for approval. Wait for the decision, or cancel the request first.", code: "request_pending");
        }
    }

    /// <summary>
    /// Refuses to go on while any request on this line is waiting for approval.
    /// </summary>
    public static async Task EnsureNoneOnLine(IJalnovoDb db, Guid ticketId, Guid lineId, CancellationToken ct)
    {
        // Unlike EnsureNone, the kind is not considered and no request is excepted: any pending
        // request on the line blocks.
        var pending = await db.ApprovalRequests.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.OrderLineId == lineId && r.Status == ApprovalStatus.Pending)
            .Select(r => r.Summary)
            .FirstOrDefaultAsync(ct);

        if (pending != null)
        {
            throw new ConflictException($"{pending} is waiting for approval. Wait for the decision, or cancel the request first.", code: "request_pending");
        }
    }
}
