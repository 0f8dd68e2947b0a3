using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>Says who is editing a ticket and whether the asker may edit it too.</summary>
public sealed record TicketLockState(bool Editable, LockDto? HeldBy, string? Message);

/// <summary>
///     Takes the edit lock when someone opens a ticket to change it. The lock runs for a
///     set lifetime from each claim. The statement checks that the row is still the one
///     just read, so two tablets racing for it get one winner.
/// </summary>
public sealed class LockTicket(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    TicketLocks locks, TicketAccess access, TicketEvents events, TimeProvider clock)
{
    /// <summary>Claims the lock for this terminal, or says who holds it.</summary>
    public async Task<TicketLockState> Execute(Guid id, CancellationToken ct)
    {
        // The terminal and session are both needed: the session is what the lock row records and
        // compares.
        var user = session.RequireUser();
        var terminalId = user.TerminalId
                         ?? throw new ForbiddenException("Tickets are opened on a terminal.",
                             "terminal_required");
        var sessionId = user.SessionId
                        ?? throw new ForbiddenException("Tickets are opened on a terminal.",
                            "terminal_required");

        // Taking the lock needs the right to add to orders.
        await permissions.Require(user, "order.add", null, ct);

        // At most three tries; each losing try re-reads the ticket, so three lost races end in the
        // conflict below.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Read without tracking because the write below goes straight to the database and no
            // tracked copy should linger.
            var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id, ct)
                         ?? throw new NotFoundException("Ticket not found.");
            if (!ticket.IsOpen)
                return new TicketLockState(false, null, $"#{ticket.Number} is no longer open.");

            // Another waiter's ticket: there is nothing here to hold.
            if (!await access.MayChange(user, ticket, ct))
            {
                // Where others' tickets are hidden, even knowing the ticket exists is refused
                // rather than shown read-only.
                if (await access.OthersHidden(user, ct))
                    throw new ForbiddenException("This is another waiter's table.",
                        "ticket_not_yours");
                return new TicketLockState(false, null,
                    $"#{ticket.Number} is {await access.OwnerName(ticket, ct)}'s ticket. You can view it but not change it.");
            }

            var holder = await locks.Holder(ticket, ct);
            // A lock held by this same terminal is taken again and its expiry pushed out, as
            // below.
            if (holder is not null && holder.TerminalId != terminalId)
                return new TicketLockState(false, ToDto(holder), holder.ReadOnlyMessage);

            var now = clock.GetUtcNow();
            // The lock runs its full lifetime from this claim, so each reopen renews it.
            var expires = now + Ticket.LockLifetime;

            // A new holder has to be announced: the old holder's tablet has to learn it is
            // read-only, and promptly. Taking our own lock again is the common case and says
            // nothing.
            var sameUser = holder is not null && holder.UserId == user.UserId;
            // The guard compares on the session last read, including null when nobody held it, so
            // a claim made since then makes this update touch no rows.
            var seenSession = ticket.LockSessionId;

            // The compare-and-swap pins the exact lock we just read, so two racing takers
            // resolve to exactly one winner.
            var taken = await db.Tickets
                .Where(k => k.Id == id && k.LockSessionId == seenSession)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(k => k.LockTerminalId, terminalId)
                    .SetProperty(k => k.LockUserId, user.UserId)
                    .SetProperty(k => k.LockSessionId, sessionId)
                    .SetProperty(k => k.LockExpiresAt, expires), ct);
            // One row means this claim won; zero means the lock changed since the read.
            if (taken == 1)
            {
                // A terminal without a name is shown as an empty string.
                LockHolder mine = new(terminalId, user.TerminalName ?? "", user.UserId, user.Name);
                // Only a change of user is announced; the same user reclaiming, even from another
                // session, sends no event.
                if (!sameUser) await events.Lock(id, ticket.TableId, mine, ct);
                return new TicketLockState(true, ToDto(mine), null);
            }
            // Lost the race: someone else's guard no longer matched. Re-read and reassess;
            // bounded so a pathological hot ticket can't spin forever.
        }

        throw new ConflictException("Someone else is opening this ticket. Try again.");
    }

    internal static LockDto ToDto(LockHolder h) =>
        new(h.TerminalId, h.TerminalName, h.UserId, h.UserName);
}
