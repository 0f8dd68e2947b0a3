using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Returns the ticket detail (including lines) and the current lock holder.
/// </summary>
public sealed class GetTicket(
    IJalnovoDb db,
    ICurrentSession session,
    TicketLocks locks,
    TicketAccess access)
{
    /// <summary>
    /// Throws NotFoundException for an unknown id, and ForbiddenException when another waiter
    /// opened the ticket and this user may not see others' tickets.
    /// </summary>
    public async Task<TicketDetailDto> Execute(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();

        // AsNoTracking because the ticket is only read; Lines and Table are included so the detail
        // can be built without further loads.
        Ticket? t = await db.Tickets.AsNoTracking()
            .Include(k => k.Lines)
            .Include(k => k.Table)
            .FirstOrDefaultAsync(k => k.Id == id, ct);
        if (t is null)
            throw new NotFoundException("Ticket not found.");

        // A waiter can't open another waiter's ticket when others' tickets
        // are hidden from them. This is the access check, not the lock check.
        if (t.OpenedByUserId != user.UserId && await access.OthersHidden(user, ct))
            throw new ForbiddenException(
                "This is another waiter's table.", "ticket_not_yours");

        // Resolved only after the access check passes, so a refused caller learns nothing about
        // the lock.
        LockHolder holder = await locks.Holder(t, ct);
        return await TicketDetails.Build(db, t, holder, ct, user.UserId);
    }
}
