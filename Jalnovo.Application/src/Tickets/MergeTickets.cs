/*
 * Merges several open tickets on one table into the oldest of them, inside a single database
 * transaction. Execute drives the steps in order: it collects and de-duplicates the ids, locks and
 * loads the tickets, then checks them. It then verifies access to each ticket, that no approval is
 * pending and that the merge permission is held, before applying the merge and writing an audit
 * record. Open approval requests on the absorbed tickets are expired before saving, and change
 * events go out only after the commit. The public helpers use the same injected database context
 * and clock, and Execute calls them within its transaction.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Merges two or more running tickets into one. The oldest keeps its number and
/// receives the others' lines; the others are merged away.
///
/// Needs the ticket.merge permission and an approval token.
/// </summary>
public sealed class MergeTickets(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ITicketDatabase tickets,
    TicketLocks locks,
    TicketAccess access,
    IAuditLog audit,
    TicketEvents events,
    TimeProvider clock)
{
    public async Task<TicketSummaryDto> Execute(MergeTicketsRequest request, CancellationToken ct)
    {
        var user = session.RequireUser();
        var ids = Ids(request);

        // Everything up to CommitAsync runs in this transaction; the finally block disposes it
        // whether or not the commit was reached.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            // 1. Lock every ticket we are about to change.
            await tickets.LockRows(ids, ct);

            // 2. Load and check.
            var found = await Load(ids, ct);
            // Check runs after LockRows and Load, so it judges the tickets as loaded once the lock
            // step has run.
            await Check(found, request, user.TerminalId, ct);

            // 3. The user must be allowed to change every one of them.
            await EnsureAllowed(user, found, ct);

            // 4. No approval request may be pending.
            await PendingRequests.EnsureNone(db, request.IntoTicketId, null, ApprovalKind.Merge, null, ct);

            // 5. The special permission.
            var grant = await permissions.Require(user, "ticket.merge", approval.ApprovalToken, ct);

            // 6. Merge, audit, commit.
            var (into, others) = Apply(found, request, user.UserId, user.TerminalId, grant.ApprovedByUserId);

            // Any of the merged-away tickets may have had requests open too.
            var expired = await ApprovalExpiry.ForTickets(
                db, [.. others.Select(k => k.Id)], "The ticket was merged into another.", clock.GetUtcNow(), ct);

            // Saving comes after ApprovalExpiry.ForTickets so whatever it changes on the context
            // is written in the same commit as the merge.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Ticket events and expiry notices are published only after the commit, so none are
            // sent for a merge that failed to save.
            await Announce(into, others, ct);
            await ApprovalExpiry.Publish(events.Events, expired, ct);
            return MoveTicket.Summary(into, user);
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    public async Task EnsureAllowed(SessionUser user, IEnumerable<Ticket> found, CancellationToken ct)
    {
        foreach (var ticket in found)
            await access.EnsureMayChange(user, ticket, ct);
    }

    public static List<Guid> Ids(MergeTicketsRequest request)
    {
        // A null TicketIds counts as empty, and the target is always added; Distinct means
        // repeating an id adds nothing. For example, TicketIds [A, A] with target A gives [A],
        // which is rejected.
        var list = (request.TicketIds ?? []).Append(request.IntoTicketId).Distinct().ToList();

        if (list.Count < 2)
            throw new DomainException("Pick at least two tickets to merge.");

        return list;
    }

    public async Task<List<Ticket>> Load(List<Guid> ids, CancellationToken ct)
    {
        var found = await db.Tickets
            .Include(k => k.Lines)
            .Include(k => k.Payments)
            .Include(k => k.Table)
            .Where(k => ids.Contains(k.Id))
            .ToListAsync(ct);

        // The ids are distinct, so a smaller count means at least one id matched no ticket.
        if (found.Count != ids.Count)
            throw new NotFoundException("Ticket not found.");

        return found;
    }

    public async Task Check(List<Ticket> found, MergeTicketsRequest request, Guid? terminalId, CancellationToken ct)
    {
        var closed = found.FirstOrDefault(k => !k.IsOpen);
        if (closed is not null)
            throw new DomainException($"#{closed.Number} is not open.");

        // Takeaway orders have no table.
        if (found.Any(k => k.TableId is null))
            throw new DomainException("Takeaway tickets can't be merged.");

        // Every table id is non-null by this point, so one distinct value means all tickets share
        // one table.
        if (found.Select(k => k.TableId).Distinct().Count() > 1)
            throw new DomainException("Only tickets on the same table can be merged.");

        // The oldest ticket is kept.
        var oldest = found.OrderBy(k => k.OpenedAt).ThenBy(k => k.Number).First();
        // Ties on OpenedAt go to the lower Number, so only one ticket qualifies even when two were
        // opened at the same moment.
        if (oldest.Id != request.IntoTicketId)
            throw new DomainException($"The oldest ticket is kept: merge into #{oldest.Number}.");

        // Only the absorbed tickets are checked; the kept ticket may carry its own discount.
        var scoped = found.FirstOrDefault(k => k.Id != oldest.Id && k.DiscountKind != null);
        if (scoped is not null)
            throw new DomainException($"#{scoped.Number} has its own discount. Remove it first, then merge.");

        await locks.EnsureFreeFor(found, terminalId, ct);
    }

    public (Ticket Into, List<Ticket> Others) Apply(
        List<Ticket> found, MergeTicketsRequest request, Guid userId, Guid? terminalId, Guid? approvedBy)
    {
        var into = found.Single(k => k.Id == request.IntoTicketId);
        var others = found.Where(k => k.Id != into.Id).OrderBy(k => k.OpenedAt).ThenBy(k => k.Number).ToList();
        // This snapshot is taken before MergeIn, so the audit's before-state holds each ticket's
        // own total, while the after-state records into.Total once the lines have moved.
        var merged = found.OrderBy(k => k.Number).Select(k => new { ticketNumber = k.Number, total = k.Total }).ToList();

        into.MergeIn(others, clock.GetUtcNow());

        audit.Write(new AuditRecord(
            "ticket.merged", nameof(Ticket), into.Id.ToString(),
            new { merged, total = merged.Sum(k => k.total) },
            new { intoNumber = into.Number, absorbed = others.Select(k => k.Number).ToList(), total = into.Total },
            approvedBy, userId, terminalId));

        return (into, others);
    }

    public async Task Announce(Ticket into, List<Ticket> others, CancellationToken ct)
    {
        // Absorbed tickets are announced first and the kept ticket last.
        foreach (var ticket in others)
            await events.Changed(ticket, ticket.TableId, ct);

        await events.Changed(into, into.TableId, ct);
    }
}

/// <summary>
/// Identifies a terminal and a user by id, with nullable names alongside.
/// </summary>
public sealed record LockDto(Guid TerminalId, string? Terminal, Guid UserId, string? User);
