using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>The whole PIN login, in one order: prove the terminal, verify the PIN, then
/// create the session and audit IN THAT ORDER. A rejected PIN leaves nothing behind; an
/// accepted one always has a session and always an audit row, saved together.</summary>
public sealed class PinLogin(
    IJalnovoDb db,
    ICurrentSession session,
    PinAuthenticator pins,
    SessionKeeper sessions,
    IAuditLog audit)
{
    /// <summary>
    /// Throws before anything is staged when the till is unknown or the PIN fails, so a rejected
    /// attempt writes no session and no audit row.
    /// </summary>
    public async Task<LoginResult> Execute(PinLoginRequest request, CancellationToken ct)
    {
        // Which till this is, and is this till one we have let in?
        var terminal = session.RequireTerminal();

        // The PIN itself.
        var user = await pins.Authenticate(terminal.TerminalId, request.Pin ?? "", ct);

        // Their session and the audit row, saved in one go.
        var started = await sessions.Start(user.Id, terminal.TerminalId, ct);
        // The user and till are passed explicitly because no one is signed in yet; the current
        // session cannot supply them.
        audit.Write(new AuditRecord("auth.pin_login", EntityType: nameof(User), EntityId: user.Id.ToString(),
            UserId: user.Id, TerminalId: terminal.TerminalId));
        // One save commits the new session and the audit row together. The bulk end of the till's
        // earlier session has already run by this point.
        await db.SaveChangesAsync(ct);

        // Settings are read after the save, so a settings failure cannot undo a login that has
        // already been recorded.
        var ps = await PosSettings.Load(db, ct);
        return new LoginResult(
            new SessionUser(user.Id, user.Name, user.RoleId, user.Role.Name,
                terminal.TerminalId, terminal.Name, started.Id),
            user.MustChangePin, started.ExpiresAt, ps.IdleLogoutMinutesIfOn);
    }
}
