using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>Who is currently signed in where, and for how much longer.
/// <para>Opening a session on a terminal ends any that was still open there.</para>
/// <para>Expiry and idle time are judged HERE, not by the client, against the idle limit
/// from the settings.</para></summary>
public sealed class SessionKeeper(IJalnovoDb db, TimeProvider clock)
{
    /// <summary>End whatever the till was running, then stage this person's session.
    /// The caller saves it.</summary>
    public async Task<UserSession> Start(Guid userId, Guid terminalId, CancellationToken ct)
    {
        // One instant covers the ending of the old session and the start, last-seen and expiry of
        // the new one.
        var now = clock.GetUtcNow();
        // This runs and commits immediately, before the caller's save, so an earlier till session
        // ends even if that save later fails.
        await db.UserSessions
            .Where(s => s.TerminalId == terminalId && s.EndedAt == null)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.EndedAt, now)
                .SetProperty(s => s.EndReason, "replaced"), ct);

        var session = new UserSession
        {
            UserId = userId,
            TerminalId = terminalId,
            StartedAt = now,
            LastSeenAt = now,
            ExpiresAt = now + UserSession.MaxLifetime,
        };
        // Only staged here; the caller's SaveChangesAsync persists it alongside its audit row.
        db.UserSessions.Add(session);
        return session;
    }

    /// <summary>Say whether a session still has a right to the screen it is holding open —
    /// <c>null</c> when it does, otherwise the reason to send the screen back to login.
    /// A session found ended for a reason is ended in the database too. With
    /// <paramref name="refresh"/> a live session's last-seen time moves to now.</summary>
    public async Task<string?> Check(Guid sessionId, Guid userId, Guid terminalId, bool refresh, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // The read is untracked because every change below is made by direct bulk update, not
        // through the tracker.
        var session = await db.UserSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, ct);

        // Gone, or not this person's session at this till.
        if (session is null || session.UserId != userId || session.TerminalId != terminalId) return "expired";

        // The idle limit is read on every check, so a changed setting applies to sessions that are
        // already open.
        var ps = await PosSettings.Load(db, ct);
        // null means the session is still live. Otherwise the value is the reason shown to the
        // person.
        var ended = session.EndReasonAt(now, ps.IdleLimit);
        if (ended is not null)
        {
            // A session already ended keeps its original reason. Only a newly lapsed one is
            // written.
            if (session.EndedAt is null) await End(sessionId, ended, ct);
            return ended;
        }

        // Only a REAL input moves the window — never the polling timer, or a forgotten
        // computer never times out.
        if (refresh)
            await db.UserSessions.Where(s => s.Id == sessionId)
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastSeenAt, now), ct);
        // A refresh does not extend ExpiresAt, so MaxLifetime remains a hard cap.
        return null;
    }

    /// <summary>End one session, with the reason the person is shown.</summary>
    public async Task End(Guid sessionId, string reason, CancellationToken ct)
    {
        // The EndedAt == null filter makes a repeat call leave the first end time and reason
        // intact.
        var now = clock.GetUtcNow();
        await db.UserSessions.Where(s => s.Id == sessionId && s.EndedAt == null)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.EndedAt, now)
                .SetProperty(s => s.EndReason, reason), ct);
    }

    /// <summary>End every open session one user holds, on any terminal, with the given
    /// reason.</summary>
    public async Task EndAllFor(Guid userId, string reason, CancellationToken ct)
    {
        // Already-ended sessions are left untouched, so their original reasons remain.
        var now = clock.GetUtcNow();
        await db.UserSessions.Where(s => s.UserId == userId && s.EndedAt == null)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.EndedAt, now)
                .SetProperty(s => s.EndReason, reason), ct);
    }

    /// <summary>End every open session on one terminal, with the given reason.</summary>
    public async Task EndAllForTerminal(Guid terminalId, string reason, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        await db.UserSessions.Where(s => s.TerminalId == terminalId && s.EndedAt == null)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.EndedAt, now)
                .SetProperty(s => s.EndReason, reason), ct);
    }
}
