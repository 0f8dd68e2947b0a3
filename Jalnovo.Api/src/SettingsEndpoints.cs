/*
 * Maps the routes for branding, office settings, the logo, receipt previews, training mode and
 * file downloads. The brand route carries only the TerminalApp CORS policy, and the file route
 * adds no authorization at all. The settings group requires the OfficeAdmin licence feature, while
 * the training group requires only authorization. The GET receipt preview builds the same
 * ReceiptPreviewRequest as the POST, but from query values parsed by ParseValues. Files are looked
 * up in the database through JalnovoDbContext, and their bytes are streamed from IFileStorage.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Api.Platform;
using Jalnovo.Application.Files;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Api.Endpoints;

public static class SettingsEndpoints
{
    public static void MapSettingsEndpoints(this WebApplication app)
    {
        // Public: the terminal applies the names on first paint, before anyone is signed in.
        app.MapGet("/api/brand", (GetBrand brand, CancellationToken ct) => brand.Execute(ct))
            .WithTags("Settings").RequireCors("TerminalApp");

        var admin = app.MapGroup("/api/admin/settings").WithTags("Settings").RequireAuthorization()
            .RequiresLicence(LicensedFeature.OfficeAdmin);

        admin.MapGet("/", (GetSettings get, CancellationToken ct) => get.Execute(ct));
        admin.MapPut("/", (UpdateSettingsRequest request, UpdateSettings update, CancellationToken ct) => update.Execute(request, ct));
        admin.MapGet("/history", (SettingsHistory history, CancellationToken ct) => history.Execute(ct));

        admin.MapPost("/logo", async (IFormFile file, LogoCommands logo, CancellationToken ct) =>
        {
            // await using disposes the upload stream when the handler ends, after Upload has been
            // awaited, so Upload must finish reading the stream before it returns.
            await using var stream = file.OpenReadStream();
            return await logo.Upload(new LogoUpload(file.FileName, file.ContentType, file.Length, stream), ct);
        }).DisableAntiforgery();
        admin.MapDelete("/logo", (LogoCommands logo, CancellationToken ct) => logo.Remove(ct));
        admin.MapGet("/logo/print.png", async (int? paper, LogoPrintPreview preview, CancellationToken ct) =>
        {
            // The paper width falls back to 80 when the query omits it, and a null image from the
            // preview becomes a 404.
            var png = await preview.Execute(paper ?? 80, ct);
            return png is null ? Results.NotFound() : Results.File(png, "image/png");
        });

        admin.MapPost("/receipt-preview", (ReceiptPreviewRequest request, ReceiptPreview preview, CancellationToken ct) =>
            preview.Execute(request, ct));
        admin.MapGet("/receipt-preview", (int? width, string? values, ReceiptPreview preview, CancellationToken ct) =>
            preview.Execute(new ReceiptPreviewRequest(width ?? 42, ParseValues(values)), ct));

        var training = app.MapGroup("/api/admin/training").WithTags("Settings").RequireAuthorization();

        training.MapGet("/", (TrainingAdmin t, CancellationToken ct) => t.Status(ct));
        training.MapPut("/terminals/{id:guid}", (Guid id, SetTrainingRequest r, TrainingAdmin t, CancellationToken ct) => t.SetTerminal(id, r, ct));
        training.MapPost("/clear", (TrainingAdmin t, CancellationToken ct) => t.Clear(ct));

        app.MapGet("/files/{id:guid}", async (Guid id, JalnovoDbContext db, IFileStorage files, CancellationToken ct) =>
        {
            // The query excludes rows flagged IsPrivate, so a private file id gets the same 404 as
            // an unknown id. AsNoTracking is used because the entity is only read.
            var meta = await db.StoredFiles.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id && !f.IsPrivate, ct);
            var stream = meta is null ? null : files.Open(id);
            // The null-forgiving meta! is sound because the stream is non-null only when meta was
            // found. Range requests are turned off for these downloads.
            return stream is null ? Results.NotFound() : Results.File(stream, meta!.ContentType, enableRangeProcessing: false);
        }).WithTags("Settings");
    }

    /// <summary>
    /// Returns null for empty or whitespace input, so the preview receives no override values. Text
    /// that is not a JSON object makes the deserializer throw, and that error is rethrown as a
    /// DomainException carrying a readable message.
    /// </summary>
    private static Dictionary<string, JsonElement>? ParseValues(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json); }
        catch (JsonException) { throw new DomainException("The preview values must be a JSON object of setting keys."); }
    }
}
