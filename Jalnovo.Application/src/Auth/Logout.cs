/*
 * Ends the signed-in user's session, releases the ticket locks that session held, then writes a
 * logout audit entry and saves.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;

namespace Jalnovo.Application.Auth;

// Closing a session releases the tickets it has open. See
// ReleaseTicketLocks.
public sealed class Logout(
    IJalnovoDb db,
    ICurrentSession session,
    SessionKeeper sessions,
    ReleaseTicketLocks locks,
    IAuditLog audit)
{
    public async Task Execute(CancellationToken ct)
    {
        var u = session.RequireUser();

        // A user with no session id skips both steps, but the audit entry is still written and
        // saved.
        if (u.SessionId is { } id)
        {
            await sessions.End(id, "logout", ct);
            await locks.ForSession(id, ct);
        }

        audit.Write(new AuditRecord("auth.logout")
        {
            EntityType = "User",
            EntityId = u.UserId.ToString(),
        });

        await db.SaveChangesAsync(ct);
    }
}
