using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>
/// Expires every pending approval request that can no longer be acted on: one left waiting past
/// <see cref="PosSettings.ApprovalExpiry"/>, or one whose ticket is no longer open.
/// </summary>
public sealed class ExpireApprovals
{
    private readonly IJalnovoDb _db;
    private readonly IPosEvents _events;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    /// <summary>Binds the service to the shared resources it reads and writes.</summary>
    public ExpireApprovals(IJalnovoDb db, IPosEvents events, IAuditLog audit, TimeProvider clock)
    {
        _db = db;
        _events = events;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>Expires every overdue pending request, answering how many it now is.</summary>
    /// <returns>The number of requests expired; zero when there was nothing to do or another writer beat this run to a row.</returns>
    /// <remarks>
    /// A concurrency miss on the save yields zero, and nothing is published for that run.
    /// </remarks>
    public async Task<int> Run(CancellationToken ct)
    {
        // Taking the time once keeps the cutoff, each expiry stamp and the reason test on the same
        // instant.
        var now = _clock.GetUtcNow();
        var settings = await PosSettings.Load(_db, ct);

        // With an expiry of 15 minutes and now at 10:00, anything requested at 9:45 or earlier is
        // overdue.
        var cutoff = now - settings.ApprovalExpiry;

        var overdue = await _db.ApprovalRequests
            .Where(r => r.Status == ApprovalStatus.Pending)
            .Where(r => r.RequestedAt <= cutoff ||
                        !_db.Tickets.Any(k => k.Id == r.TicketId && k.Status == TicketStatus.Open))
            .ToListAsync(ct);

        if (overdue.Count == 0)
        {
            return 0;
        }

        var expired = new List<ResolvedApproval>();
        foreach (var request in overdue)
        {
            // The wait rule is checked first, so a request that is both overdue and on a closed
            // ticket is reported as not decided in time.
            var reason = request.RequestedAt <= cutoff
                ? "No one decided in time."
                : "The ticket is no longer open.";

            expired.Add(ApprovalExpiry.Expire(request, reason, now));

            // Audit entries are only queued here and are saved with the expiries.
            _audit.Write(new AuditRecord(
                Action: "approval.expired",
                EntityType: nameof(ApprovalRequest),
                EntityId: request.Id.ToString(),
                OldValue: null,
                NewValue: new { request.Summary, Reason = reason },
                TerminalId: request.TerminalId,
                UserId: request.RequestedByUserId));
        }

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Someone decided one of these at the same moment; their row already carries the truer answer.
            return 0;
        }

        // Publishing happens only after the save succeeds, so listeners never hear of an expiry
        // that was rolled back by a concurrency miss.
        await ApprovalExpiry.Publish(_events, expired, ct);
        return expired.Count;
    }
}
