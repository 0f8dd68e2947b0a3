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
            await ApprovalExpiry.Publish(events, resolved, ct);
        }
        catch (DbUpdateConcurrencyException) { /* someone else decided it a moment ago; they cleaned up */ }
    }
}
