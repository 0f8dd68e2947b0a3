using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>Who's logged in right now and could therefore approve something of this kind — the picker's source.</summary>
public sealed class Approvers(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions, TimeProvider clock)
{
    /// <summary>
    /// Users with a live session who can decide <paramref name="kind"/>, the caller excluded
    /// (you don't ask your own question back).
    /// </summary>
    public async Task<List<ApproverDto>> Execute(ApprovalKind kind, CancellationToken ct)
    {
        var me = session.RequireUser();
        return await LoggedIn(kind, me.UserId, ct);
    }

    /// <summary>
    /// Whether <paramref name="userId"/> is on that list as the request's requester would see it;
    /// <paramref name="requesterId"/> is the one left out.
    /// </summary>
    public async Task<bool> CanDecide(Guid userId, ApprovalKind kind, Guid requesterId, CancellationToken ct)
        => (await LoggedIn(kind, requesterId, ct)).Any(a => a.UserId == userId);

    /// <summary>
    /// Live sessions of active users allowed to decide the kind, excluding one user, sorted by
    /// name.
    /// </summary>
    private async Task<List<ApproverDto>> LoggedIn(ApprovalKind kind, Guid except, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var settings = await PosSettings.Load(db, ct);
        var idle = settings.IdleLimit;

        // Filters that translate to SQL run in the query; the idle check runs in memory after
        // loading.
        var sessions = await db.UserSessions.AsNoTracking()
            .Where(s => s.EndedAt == null && s.ExpiresAt > now && s.UserId != except)
            .ToListAsync(ct);
        // EndReasonAt, not "ExpiresAt < now": a short idle limit has to count.
        sessions = sessions.Where(s => s.EndReasonAt(now, idle) is null).ToList();

        // A user with several live sessions is counted once here.
        var userIds = sessions.Select(s => s.UserId).Distinct().ToList();
        // Inactive users are dropped even if a session is still live.
        var users = await db.Users.AsNoTracking().Include(u => u.Role)
            .Where(u => userIds.Contains(u.Id) && u.Active).ToListAsync(ct);

        var terminalIds = sessions.Select(s => s.TerminalId).Distinct().ToList();
        var terminals = await db.Terminals.AsNoTracking().Where(t => terminalIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        var result = new List<ApproverDto>();
        foreach (var user in users.OrderBy(u => u.Name))
        {
            // Permission is checked as that user would hold it, built from their role rather than
            // the caller's.
            var who = new SessionUser(user.Id, user.Name, user.RoleId, user.Role.Name, null, "");
            if (await permissions.Check(who, ApprovalKinds.Permission(kind), ct) != PermissionValue.Allowed)
                continue;

            // With several sessions, the terminal shown is the one most recently seen; First
            // cannot fail since the user came from these sessions.
            var s = sessions.Where(s => s.UserId == user.Id).OrderByDescending(s => s.LastSeenAt).First();
            result.Add(new ApproverDto(user.Id, user.Name, user.Role.Name,
                terminals.GetValueOrDefault(s.TerminalId, "?")));
        }
        return result;
    }
}
