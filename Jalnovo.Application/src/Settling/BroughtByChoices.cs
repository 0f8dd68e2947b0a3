using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Settling;

/// <summary>
/// Who the cashier asks who brought this ticket once it's time to settle.
///
/// Anyone who has worked today is a candidate — a cashier serving, a waiter taking an order —
/// because the sale is credited to them rather than to whoever happens to be put on it. Ended
/// sessions are included too, so returning to review a ticket afterwards still offers everyone.
///
/// The opener is always in the list even when they haven't signed in today — tickets can be
/// left open past a shift.
/// </summary>
public sealed class BroughtByChoices(IJalnovoDb db, ICurrentSession session, TimeProvider clock)
{
    public async Task<IReadOnlyList<BroughtByDto>> Execute(Guid ticketId, CancellationToken ct)
    {
        session.RequireUser();
        var now = clock.GetUtcNow();

        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ticketId, ct)
            ?? throw new NotFoundException("Ticket not found.");

        var day = await WorkPeriods.Current(db, ct);
        // With no open day, the last 12 hours stand in as "today".
        var since = day?.OpenedAt ?? now.AddHours(-12);

        // A session counts if it is still live or was started since the cutoff, so staff who have
        // signed out but worked today are still offered.
        var recent = await db.UserSessions.AsNoTracking()
            .Where(s => (s.EndedAt == null && s.ExpiresAt > now) || s.StartedAt >= since)
            .Select(s => s.UserId)
            .Distinct()
            .ToListAsync(ct);

        // The opener is added here even if they had no session today, and Distinct keeps them from
        // appearing twice.
        var ids = recent.Append(ticket.OpenedByUserId).Distinct().ToList();

        // Role is included because its name goes into each choice; a user with no role gets an
        // empty role name.
        var users = await db.Users.AsNoTracking()
            .Include(u => u.Role)
            .Where(u => ids.Contains(u.Id))
            .ToListAsync(ct);

        // The opener stays in the list even if they've since been disabled, because the sale
        // has to be credited to whoever actually took the order.
        return users
            .Where(u => u is { Active: true } || u.Id == ticket.OpenedByUserId)
            .OrderByDescending(u => u.Id == ticket.OpenedByUserId)
            .ThenBy(u => u.Name)
            .Select(u => new BroughtByDto(u.Id, u.Name, u.Role?.Name ?? "", u.Id == ticket.OpenedByUserId))
            .ToList();
    }
}
