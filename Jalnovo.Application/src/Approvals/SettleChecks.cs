using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>The precondition a ticket's settlement shares before it mutates anything.</summary>
public static class SettleChecks
{
    /// <summary>
    /// Rejects settlement while a supervisor review is outstanding.
    ///
    /// A review is an instruction that has not come back yet.  Voiding, gifting or repricing a
    /// line on a ticket someone is still waiting on is overruling the request.  Close the review
    /// first; then there is nothing to settle around.
    /// </summary>
    public static async Task EnsureNoPendingRequests(IJalnovoDb db, Guid ticketId, CancellationToken ct)
    {
        // Only requests still Pending block settlement, oldest first, so the message names the
        // one waiting longest. The approver name is looked up per row and comes back null when no
        // preferred approver is set.
        var pending = await db.ApprovalRequests.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.Status == ApprovalStatus.Pending)
            .OrderBy(r => r.RequestedAt)
            .Select(r => new { r.Kind, r.Summary, To = db.Users
                .Where(u => u.Id == r.PreferredApproverId).Select(u => u.Name).FirstOrDefault() })
            .ToListAsync(ct);
        if (pending.Count == 0) return;

        var first = pending[0];
        // The text after the first " × " in the summary is taken as the line name, so "2 × Soup"
        // reads "on Soup"; summaries without it name no line.
        var line = first.Summary.Contains(" × ")
            ? first.Summary[(first.Summary.IndexOf(" × ", StringComparison.Ordinal) + 3)..]
            : null;
        var ask = ApprovalKinds.Noun(first.Kind);

        // Void, gift and price change read as "a void"; every other noun takes "the". The count
        // adds the rest, so three pending reads "(and 2 more)".
        throw new ConflictException(
            $"Waiting for {first.To ?? "a supervisor"} to approve " +
            $"{(ask is "void" or "gift" or "price change" ? "a " : "the ")}{ask}" +
            (line is null ? "" : $" on {line}") +
            (pending.Count > 1 ? $" (and {pending.Count - 1} more)" : "") + ".",
            code: "requests_pending");
    }
}
