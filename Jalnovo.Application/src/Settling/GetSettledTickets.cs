/*
 * Lists the current work period's settled tickets for a user holding ticket.settle, newest receipt
 * first, with each settling cashier's name looked up in one batch query.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settling;

/// <summary>
/// The business day's settled tickets, each with the cashier who settled it: the day's receipt record.
/// </summary>
public sealed class GetSettledTickets(IJalnovoDb db, ICurrentSession session, IPermissionService permissions)
{
    public async Task<IReadOnlyList<SettledTicketDto>> Execute(CancellationToken ct)
    {
        var actor = session.RequireUser();
        // Only an explicit Allowed passes; any other permission value is refused.
        if (await permissions.Check(actor, "ticket.settle", ct) != PermissionValue.Allowed)
        {
            throw new PermissionDeniedException("ticket.settle");
        }

        var day = await WorkPeriods.Current(db, ct);
        // With no current work period the result is simply empty.
        if (day is null)
        {
            return [];
        }

        var settled = await db.Tickets.AsNoTracking()
            .Include(k => k.Table)
            .Include(k => k.Payments)
            .Include(k => k.Lines)
            .Where(k => k.Status == TicketStatus.Settled && k.WorkPeriodId == day.Id)
            .ToListAsync(ct);

        // Tickets with no SettledByUserId are dropped and duplicates removed, so the user query
        // fetches each cashier once.
        var cashierIds = settled.Select(k => k.SettledByUserId).OfType<Guid>().Distinct().ToList();
        var cashiers = await db.Users.AsNoTracking()
            .Where(u => cashierIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // Only Final payments count toward the listed payment types; a missing receipt number
        // shows as 0, an unknown cashier as "?", and a missing SettledAt falls back to
        // LastActivityAt.
        return settled
            .OrderByDescending(k => k.ReceiptNumber)
            .Select(k => new SettledTicketDto(
                k.Id, k.ReceiptNumber ?? 0, k.Number, TicketPrints.Where(k), k.AmountDue,
                k.Payments.Where(p => p.Status == PaymentStatus.Final).Select(p => p.Type.ToString()).Distinct().ToList(),
                k.SettledByUserId is { } by ? cashiers.GetValueOrDefault(by, "?") : "?",
                k.SettledAt ?? k.LastActivityAt))
            .ToList();
    }
}
