/*
 * Maps the backup HTTP routes: a status read under /api/backups, and under /api/admin/backups the
 * list, settings, manual run, download, inspect and restore routes, each of which passes its work
 * to BackupAdmin resolved per request. The route bodies only adapt request data to those calls and
 * shape the responses.
 */
using System.Security.Claims;
using Jalnovo.Api.Platform;
using Jalnovo.Application.Backups;

namespace Jalnovo.Api.Endpoints;

public static class BackupEndpoints
{
    /// <summary>
    /// Body for the inspect route, which carries only the password because the backup name comes
    /// from the route.
    /// </summary>
    public sealed record PasswordRequest(string Password);

    public static void MapBackupEndpoints(this WebApplication app)
    {
        // Signed-in staff read the status. The admin routes are grouped so authorization
        // is applied once rather than on each route.
        app.MapGet("/api/backups/status", (BackupStatus status) => status.Get()).WithTags("Backups").RequireAuthorization();

        var admin = app.MapGroup("/api/admin/backups").WithTags("Backups").RequireAuthorization();
        admin.MapGet("/", (BackupAdmin b, CancellationToken ct) => b.List(ct));
        admin.MapGet("/settings", (BackupAdmin b, CancellationToken ct) => b.Settings(ct));
        admin.MapPut("/settings", (SaveBackupSettingsRequest r, BackupAdmin b, CancellationToken ct) => b.SaveSettings(r, ct));
        admin.MapPost("/", (BackupAdmin b, CancellationToken ct) => b.RunNow(ct));
        admin.MapGet("/{name}/download", async (string name, BackupAdmin b, CancellationToken ct) =>
        {
            var path = await b.Download(name, ct);
            // The route name becomes the download file name, and range processing lets a client
            // resume or fetch part of a large backup.
            return Results.File(path, "application/octet-stream", name, enableRangeProcessing: true);
        });
        admin.MapPost("/{name}/inspect", (string name, PasswordRequest r, BackupAdmin b, CancellationToken ct) => b.Inspect(name, r.Password, ct))
            .ReadsOnly();
        admin.MapPost("/{name}/restore", async (string name, RestoreRequest r, BackupAdmin b, CancellationToken ct) =>
        {
            await b.Restore(r with { Name = name }, ct); // The route controls which file is restored — a mismatched body can't redirect it
            return Results.NoContent();
        }).ReadsOnly();
    }
}
