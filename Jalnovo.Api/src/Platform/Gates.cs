using Jalnovo.Application.Backups;
using Jalnovo.Application.Setup;
using Jalnovo.Application.Updates;

namespace Jalnovo.Api.Platform;

/// <summary>The checks every request passes before its route: a restore in progress, a terminal too old to
/// talk to this server, and a setup not finished yet.</summary>
public static class Gates
{
    /// <summary>The setup wizard's session cookie (SetupEndpoints).</summary>
    public const string SetupCookie = "quavaren";

    /// <summary>What stays open while setup is unfinished: the wizard itself, the health light and brand, and
    /// what a terminal needs to pair and update.</summary>
    private static readonly string[] OpenDuringSetup =
        ["/api/setup", "/api/health", "/api/brand", "/api/terminals/pairing", "/api/updates"];

    private static bool IsHealth(PathString path) => path.StartsWithSegments("/health") || path.StartsWithSegments("/api/health");

    public static async Task Check(HttpContext context, Func<Task> next)
    {
        var services = context.RequestServices;
        var path = context.Request.Path;
        context.Response.Headers[TerminalVersions.ServerHeader] = Endpoints.SystemEndpoints.Version;

        if (services.GetRequiredService<MaintenanceGate>().Message is { } restoring && !IsHealth(path))
        {
            await Refuse(context, StatusCodes.Status503ServiceUnavailable, restoring, "maintenance");
            return;
        }

        if (TerminalVersions.TooOld(context.Request.Headers[TerminalVersions.Header].FirstOrDefault())
            && !path.StartsWithSegments("/api/updates"))
        {
            await Refuse(context, StatusCodes.Status426UpgradeRequired,
                "This terminal needs an update before it can work with the server.", TerminalVersions.UpdateRequiredCode);
            return;
        }

        // Until setup is finished, the rest of the API answers only inside a live setup session.
        if (!services.GetRequiredService<SetupGate>().IsComplete && path.StartsWithSegments("/api")
            && !OpenDuringSetup.Any(p => path.StartsWithSegments(p))
            && !await services.GetRequiredService<SetupFlow>().IsSession(context.Request.Cookies[SetupCookie], context.RequestAborted))
        {
            await Refuse(context, StatusCodes.Status403Forbidden, "Finish setting up the server first.", "setup_required");
            return;
        }

        await next();
    }

    private static Task Refuse(HttpContext context, int status, string message, string code)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error = message, code });
    }
}
