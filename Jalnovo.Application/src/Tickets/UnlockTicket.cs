/*
 * Releases a ticket's lock when the current user's terminal holds it, nulling every lock field in
 * one bulk update and then raising a lock event with a null holder. A user without a terminal, a
 * missing ticket or a lock held elsewhere ends the call silently.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Tickets;

public sealed class UnlockTicket
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly TicketEvents _events;

    public UnlockTicket(IJalnovoDb db, ICurrentSession session, TicketEvents events)
    {
        _db = db;
        _session = session;
        _events = events;
    }

    public async Task Execute(Guid id, CancellationToken ct)
    {
        var user = _session.RequireUser();
        if (user.TerminalId is not { } terminalId)
            return;

        var ticket = await _db.Tickets
            .AsNoTracking()
            .Where(k => k.Id == id)
            .Select(k => new { k.TableId, k.LockTerminalId })
            .FirstOrDefaultAsync(ct);

        if (ticket is null || ticket.LockTerminalId != terminalId)
            return;

        // Repeating the terminal check here leaves alone a lock another terminal took after the
        // read; n is then 0 and no event fires.
        var n = await _db.Tickets.Where(k => k.Id == id && k.LockTerminalId == terminalId)
            .ExecuteUpdateAsync(u => Clear(u), ct);

        if (n == 1)
            await _events.Lock(id, ticket.TableId, null, ct);
    }

    /// <summary>
    /// Nulls the terminal, user, session and expiry lock columns together in one update.
    /// </summary>
    internal static void Clear(
        Microsoft.EntityFrameworkCore.Query.UpdateSettersBuilder<Jalnovo.Domain.Service.Ticket> u) =>
        u.SetProperty(k => k.LockTerminalId, (Guid?)null)
         .SetProperty(k => k.LockUserId, (Guid?)null)
         .SetProperty(k => k.LockSessionId, (Guid?)null)
         .SetProperty(k => k.LockExpiresAt, (DateTimeOffset?)null);
}
