using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;

namespace Jalnovo.Api.Platform;

/// <summary>Turns the application's exceptions into JSON problems: the message to show as <c>error</c>, a
/// stable <c>code</c> the page can act on, and the exception's own fields.</summary>
public static class Errors
{
    public static async Task Handle(HttpContext context, Func<Task> next)
    {
        try
        {
            await next();
        }
        catch (Exception e) when (Map(e) is { } problem && !context.Response.HasStarted)
        {
            context.Response.Clear();
            context.Response.StatusCode = problem.Status;
            await context.Response.WriteAsJsonAsync(problem.Body);
        }
    }

    private sealed record Problem(int Status, object Body);

    private static Problem? Map(Exception e) => e switch
    {
        FieldErrorsException f => new(400, new { error = f.Message, code = "invalid_fields", errors = f.Errors }),
        DomainException d => new(400, new { error = d.Message, code = d.Code }),
        NotFoundException n => new(404, new { error = n.Message, code = "not_found" }),
        OpenTicketsException o => new(409, new { error = o.Message, code = o.Code, tickets = o.Tickets, shifts = o.Shifts }),
        ConflictException c => new(409, new { error = c.Message, code = c.Code }),
        DbUpdateConcurrencyException => new(409, new { error = "Someone else changed this first. Reload and try again.", code = "stale" }),
        ForbiddenException f => new(403, new { error = f.Message, code = f.Code }),
        PermissionDeniedException p => new(403, new { error = p.Message, code = "permission_denied", permission = p.PermissionKey }),
        ApprovalRequiredException a => new(428, new { error = a.Message, code = "approval_required", permission = a.PermissionKey }),
        LoginRejectedException r => new(401, new { error = r.Message, code = "login_rejected", attemptsLeft = r.AttemptsLeft }),
        LoginLockedException l => new(423, new { error = l.Message, code = "login_locked", until = l.Until }),
        UnauthenticatedException u => new(401, new { error = u.Message, code = "unauthenticated" }),
        PrinterTransportException p => new(502, new { error = p.Message, code = "printer_unreachable" }),
        BadHttpRequestException b => new(b.StatusCode, new { error = "The request couldn't be read.", code = "bad_request" }),
        _ => null,
    };
}
