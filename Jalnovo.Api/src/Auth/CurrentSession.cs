using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Security;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Api.Auth;

/// <summary>
/// Who the request acts as: the signed-in user (session token or admin cookie) and the paired terminal that
/// sent it. The terminal alone never signs anyone in. Outside a request both are null.
/// </summary>
public sealed class CurrentSession(IHttpContextAccessor http) : ICurrentSession, IApprovalTokenSource
{
    /// <summary>The device token a paired terminal sends on every request.</summary>
    public const string DeviceHeader = "X-Device-Token";
    /// <summary>A supervisor's one-time approval token, sent with the action it approves.</summary>
    public const string ApprovalHeader = "X-Approval-Token";
    public const string DeviceKey = "jalnovo.device";

    public SessionUser? User => http.HttpContext is { } c ? SessionClaims.User(c.User) : null;

    public DeviceTerminal? Terminal => http.HttpContext?.Items[DeviceKey] as DeviceTerminal;

    public string? ApprovalToken => http.HttpContext?.Request.Headers[ApprovalHeader].FirstOrDefault() is { Length: > 0 } t ? t : null;

    /// <summary>Finds the terminal the request's device token belongs to (on the live-event hub, the
    /// <c>device</c> query), and puts the scope's database into that terminal's training mode.</summary>
    public static async Task ResolveDevice(HttpContext context, Func<Task> next)
    {
        var token = context.Request.Headers[DeviceHeader].FirstOrDefault();
        if (string.IsNullOrEmpty(token) && context.Request.Path.StartsWithSegments(Live.PosHub.Path))
            token = context.Request.Query["device"].FirstOrDefault();
        if (!string.IsNullOrEmpty(token))
        {
            var db = context.RequestServices.GetRequiredService<JalnovoDbContext>();
            var hash = SecureTokens.Hash(token);
            var device = await db.Terminals.AsNoTracking()
                .Where(t => t.DeviceTokenHash == hash && t.RevokedAt == null)
                .Select(t => new DeviceTerminal(t.Id, t.Name, t.TrainingMode))
                .FirstOrDefaultAsync(context.RequestAborted);
            if (device is not null)
            {
                context.Items[DeviceKey] = device;
                db.TrainingMode = device.Training;
            }
        }
        await next();
    }
}
