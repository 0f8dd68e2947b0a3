/*
 * Turns approval request rows into display records for the current user, either from a set of ids
 * or from rows already loaded. User names, terminal names and tickets (with their tables) are each
 * fetched in one batched query keyed by id. The permission for each distinct kind is checked once
 * and reused for every row of that kind.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

internal static class ApprovalList
{
    public static async Task<List<ApprovalRequestDto>> Load(
        IJalnovoDb db, IReadOnlyCollection<Guid> ids,
        SessionUser me, IPermissionService permissions, CancellationToken ct)
    {
        // Ids with no matching row are simply left out, and the result does not follow the order
        // of ids.
        var rows = await db.ApprovalRequests.AsNoTracking().Where(r => ids.Contains(r.Id)).ToListAsync(ct);
        return await ToDtos(db, rows, me, permissions, ct);
    }

    public static async Task<List<ApprovalRequestDto>> ToDtos(
        IJalnovoDb db, List<ApprovalRequest> rows, SessionUser me, IPermissionService permissions, CancellationToken ct)
    {
        // Requesters and deciders are merged into one id list so a single query returns every name
        // needed.
        var userIds = rows.Select(r => r.RequestedByUserId).Concat(
            rows.Where(r => r.DecidedByUserId is not null).Select(r => r.DecidedByUserId!.Value)).Distinct().ToList();
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var terminalIds = rows.Select(r => r.TerminalId).Distinct().ToList();
        var terminals = await db.Terminals.AsNoTracking().Where(t => terminalIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var ticketIds = rows.Select(r => r.TicketId).Distinct().ToList();
        var tickets = await db.Tickets.AsNoTracking().Include(k => k.Table)
            .Where(k => ticketIds.Contains(k.Id)).ToDictionaryAsync(k => k.Id, ct);

        var allowed = new Dictionary<ApprovalKind, bool>();
        foreach (var kind in rows.Select(r => r.Kind).Distinct())
            allowed[kind] = await permissions.Check(me, ApprovalKinds.Permission(kind), ct) == PermissionValue.Allowed;

        return rows.Select(r =>
        {
            // Every row's ticket must have been loaded, because the indexer throws if the key is
            // missing.
            var k = tickets[r.TicketId];
            var mine = r.RequestedByUserId == me.UserId;
            return new ApprovalRequestDto(
                r.Id, r.Kind.ToString(), r.Status.ToString(),
                r.TicketId, k.Number, TicketPrints.Where(k),
                r.OrderLineId, r.Summary, r.Amount, r.Reason,
                r.RequestedByUserId, users.GetValueOrDefault(r.RequestedByUserId, "?"),
                terminals.GetValueOrDefault(r.TerminalId, "?"),
                r.RequestedAt,
                r.PreferredApproverId, r.PreferredApproverId == me.UserId, mine,
                r.IsPending && !mine && allowed[r.Kind],
                r.DecidedByUserId is Guid d ? users.GetValueOrDefault(d, "?") : null,
                r.DecidedAt, r.DecisionNote,
                r.Kind == ApprovalKind.Void ? ApprovalActions.Payload<VoidLineRequest>(r.PayloadJson).WasPoured : null);
        }).ToList();
    }
}
