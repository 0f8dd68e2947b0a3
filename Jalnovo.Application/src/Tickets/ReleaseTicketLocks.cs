using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

// Ticket locks belong to a sitting: they are stamped with the open sitting's id (Ticket.LockSessionId).
// Two paths keep locks honest: <see cref="ForSession"/> drops the locks a sitting holds when it closes, and
// <see cref="Stale"/> drops any lock whose sitting is gone or ended, or whose LockExpiresAt has passed.
public sealed class ReleaseTicketLocks
{
    private readonly IJalnovoDb db;
    private readonly TicketEvents events;
    private readonly TimeProvider clock;

    public ReleaseTicketLocks(IJalnovoDb db, TicketEvents events, TimeProvider clock)
    {
        this.db = db;
        this.events = events;
        this.clock = clock;
    }

    // Frees every ticket this sitting still has a pick on. Each ticket is cleared only while it is still locked by
    // this sitting, and every released ticket emits the Locked(null) event its clients paint from.
    public async Task ForSession(Guid sessionId, CancellationToken ct)
    {
        var lockedNow = await db.Tickets.AsNoTracking().Where(k => k.LockSessionId == sessionId).Select(k => new { k.Id, k.TableId }).ToListAsync(ct);

        // Each update re-checks LockSessionId, so a ticket re-picked by another sitting after the
        // read is left alone; a result of 1 means this call cleared it, so the event fires once.
        foreach (var lockRow in lockedNow)
            if (await db.Tickets.Where(k => k.Id == lockRow.Id && k.LockSessionId == sessionId).ExecuteUpdateAsync(UnlockTicket.Clear, ct) == 1)
            {
                // Tell the clients to forget the pick.
                await events.Lock(lockRow.Id, lockRow.TableId, null, ct);
            }
    }

    // Self-heal: clears locks whose lock has expired or whose sitting is no longer open. Pulls the live lock rows,
    // loads each DISTINCT referenced sitting once and asks <see cref="UserSession.EndReasonAt"/> about it.
    // Returns how many were released.
    public async Task<int> Stale(CancellationToken ct)
    {
        // now read first so the EndReasonAt checks below see an IdleAt no newer than when the row was read.
        var now = clock.GetUtcNow();

        var locks = await db.Tickets.AsNoTracking()
            .Where(k => k.LockSessionId != null)
            .Select(k => new { k.Id, k.TableId, k.LockSessionId, k.LockExpiresAt })
            .ToListAsync(ct);

        // Skips the sitting lookup and the settings load when nothing is locked.
        if (locks.Count == 0) return 0;

        // A lock with no expiry, or whose session is missing from the lookup, is treated as stale. EndReasonAt is
        // evaluated in-process on the loaded sessions.
        var sessionIds = locks.Select(h => h.LockSessionId!.Value).Distinct().ToList();

        // One query covers all referenced sittings; an id not found here makes its locks stale.
        var sessions = await db.UserSessions.AsNoTracking()
            .Where(s => sessionIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        // Loaded once per run so every sitting is judged against the same idle limit.
        var idleLimit = (await PosSettings.Load(db, ct)).IdleLimit;

        var staleLocks = locks
            .Where(h => h.LockExpiresAt == null || h.LockExpiresAt <= now
                || !sessions.TryGetValue(h.LockSessionId!.Value, out var sitting) || sitting.EndReasonAt(now, idleLimit) != null)
            .ToList();

        var released = 0;
        foreach (var lockRow in staleLocks)
        {
            var sessionId = lockRow.LockSessionId;
            // Matching on both id and the sitting read earlier means a ticket that was freed or
            // re-locked by another sitting since the read updates zero rows, so it is neither
            // counted nor announced.
            if (await db.Tickets.Where(k => k.Id == lockRow.Id && k.LockSessionId == sessionId).ExecuteUpdateAsync(UnlockTicket.Clear, ct) == 1)
            {
                // Only rows this call cleared are counted; a concurrent ForSession that wins the
                // race keeps the count from double-counting.
                released++;
                await events.Lock(lockRow.Id, lockRow.TableId, null, ct);
            }
        }

        return released;
    }
}
