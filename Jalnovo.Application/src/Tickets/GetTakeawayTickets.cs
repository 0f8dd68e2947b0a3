/*
 * Lists the open tickets that have no table, as summaries for the signed-in user. The user, the
 * current UTC time and the money rounding rule are read first. One database query then gathers
 * each ticket's names, line amounts, lock details and pending payments. Rows are sorted and turned
 * into DTOs in memory, and may be masked.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

public sealed class GetTakeawayTickets
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly TicketAccess _access;
    private readonly TimeProvider _clock;

    public GetTakeawayTickets(IJalnovoDb db, ICurrentSession session, TicketAccess access, TimeProvider clock)
    {
        _db = db;
        _session = session;
        _access = access;
        _clock = clock;
    }

    public async Task<IReadOnlyList<TicketSummaryDto>> Execute(CancellationToken ct)
    {
        var me = _session.RequireUser();
        // Read once, so every DTO is computed against the same instant.
        var now = _clock.GetUtcNow();
        // Loaded once and passed to every ToDto call.
        var rule = await MoneySettings.Rounding(_db, ct);

        // Lines count toward the amounts only if not voided and not cancelled, each as gross minus
        // discount. A user is flagged as involved if they opened the ticket or added any line.
        var rows = await _db.Tickets.AsNoTracking()
            .Where(k => k.TableId == null && k.Status == TicketStatus.Open)
            .Select(k => new TicketRow(
                k.Id,
                k.Number,
                k.TableId,
                k.CustomerName,
                k.OpenedByUserId,
                _db.Users.Where(u => u.Id == k.OpenedByUserId).Select(u => u.Name).FirstOrDefault(),
                k.Lines.Where(l => l.VoidedAt == null && l.Status != OrderLineStatus.Voided && l.Status != OrderLineStatus.Cancelled)
                    .Select(l => l.Gross - l.Discount).ToList(),
                k.OpenedAt,
                k.LastActivityAt,
                k.OpenedByUserId == me.UserId || k.Lines.Any(l => l.AddedByUserId == me.UserId),
                k.LockTerminalId,
                k.LockUserId,
                k.LockExpiresAt,
                _db.UserSessions.Any(s => s.Id == k.LockSessionId && s.EndedAt == null),
                _db.Terminals.Where(x => x.Id == k.LockTerminalId).Select(x => x.Name).FirstOrDefault(),
                _db.Users.Where(u => u.Id == k.LockUserId).Select(u => u.Name).FirstOrDefault(),
                k.Lines.Count(l => l.Status == OrderLineStatus.New),
                k.Payments.Where(p => p.Status == PaymentStatus.Pending).Select(p => p.Amount).ToList()))
            .ToListAsync(ct);

        // Masking checks only who opened the ticket, so a ticket opened by someone else is masked
        // even when this user added lines.
        var hidden = await _access.OthersHidden(me, ct);
        // Tickets opened at the same time are ordered by number.
        return rows.OrderBy(k => k.OpenedAt).ThenBy(k => k.Number)
            .Select(k => k.ToDto(now, rule))
            .Select(k => hidden && k.OpenedById != me.UserId ? k.Hidden() : k)
            .ToList();
    }
}
