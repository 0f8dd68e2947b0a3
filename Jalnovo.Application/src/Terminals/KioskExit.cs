using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Terminals;

/// <summary>
/// Lets a till leave kiosk mode: an admin-site user types their password on it. The same check
/// and throttle as the admin-site sign-in, and an audit line saying which till was left.
/// </summary>
public sealed class KioskExit(IJalnovoDb db, AdminLogin login, ICurrentSession session, IAuditLog audit)
{
    public async Task Execute(AdminLoginRequest request, string? ip, CancellationToken ct)
    {
        var admin = await login.Execute(request, ct, ip);
        // A till that isn't paired yet can be left too; then no terminal is named.
        var terminalId = session.Terminal?.TerminalId;
        audit.Write(new AuditRecord("terminal.kiosk_exit", "Terminal", terminalId?.ToString(), null, new { ip },
            null, admin.UserId, terminalId));
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>Which terminal this device is paired as, for the till to show and check on start.
/// A device without a valid token is told it isn't a registered terminal.</summary>
public sealed class GetDeviceInfo(ICurrentSession session)
{
    public Task<DeviceTerminal> Execute(CancellationToken ct) => Task.FromResult(session.RequireTerminal());
}
