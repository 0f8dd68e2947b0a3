using Microsoft.AspNetCore.Mvc;
using Jalnovo.Application.Updates;

namespace Jalnovo.Api.Endpoints;

/// <summary>
/// Update endpoints, in two groups.
///
///   • /api/admin/system/… — the SERVER's own update (info, check, apply,
///     upload); gated by the group's RequireAuthorization.
///   • /api/updates/terminal/… — the TERMINAL's auto-update FEED:
///     `latest.json` (build + signature + download url), served
///     unauthenticated, and the installer bytes the client then fetches.
/// </summary>
public static class UpdateEndpoints
{
    public static void MapUpdateEndpoints(this WebApplication app)
    {
        // ----- Server update management (authorization-gated). ----------
        var group = app.MapGroup("/api/admin/system")
            .WithTags("System")
            .RequireAuthorization();

        group.MapGet("/", (ServerUpdates u, CancellationToken ct) => u.Info(ct));
        group.MapGet("/updates", (ServerUpdates u, CancellationToken ct) => u.Check(ct));
        group.MapPost("/updates/apply", async (ApplyUpdateRequest r, ServerUpdates u, CancellationToken ct) =>
        {
            await u.Apply(r, ct);
            // Returns 202 once Apply returns.
            return Results.Accepted();
        });
        group.MapPost(
            "/updates/upload",
            async (IFormFile file, bool? force, string? confirm, ServerUpdates u, CancellationToken ct) =>
            {
                await using var stream = file.OpenReadStream();
                // A missing force query value counts as false; confirm passes through as given,
                // possibly null.
                await u.Upload(stream, new ApplyUpdateRequest(force ?? false, confirm), ct);
                return Results.Accepted();
            })
            .DisableAntiforgery()
            .WithMetadata(new RequestSizeLimitAttribute(600L * 1024 * 1024));

        // ----- Terminal auto-update feed (anonymous). -------------------
        var terminal = app.MapGroup("/api/updates/terminal").WithTags("Updates");

        // The build on offer + its signature + a URL for the installer.
        // 204 when TerminalUpdateFeed.Offer has nothing to offer; only the
        // URL needs the request.
        terminal.MapGet("/latest.json", (HttpContext http, TerminalUpdateFeed feed) =>
        {
            var latest = feed.Offer(SystemEndpoints.Version);
            if (latest is null) return Results.NoContent();

            // The URL is built from the request's scheme and host, so terminals get a download
            // link on the same address they polled; Uri.EscapeDataString keeps a file name with
            // spaces or slashes inside one path segment.
            var file = $"{http.Request.Scheme}://{http.Request.Host}/api/updates/terminal/files/{Uri.EscapeDataString(latest.File)}";
            return Results.Json(new
            {
                version = latest.Version,
                notes = latest.Notes ?? "",
                pub_date = latest.PublishedAt,
                platforms = new Dictionary<string, object>
                {
                    ["windows-x86_64"] = new { signature = latest.Signature, url = file },
                },
            });
        });

        // Raw installers, range-able so the download can resume.
        terminal.MapGet("/files/{file}", (string file, ITerminalUpdateFiles files) =>
        {
            // PathOf returning null maps to 404, so unknown names never reach Results.File.
            var path = files.PathOf(file);
            return path is null
                ? Results.NotFound()
                : Results.File(path, contentType: "application/octet-stream", fileDownloadName: file, enableRangeProcessing: true);
        });
    }
}
